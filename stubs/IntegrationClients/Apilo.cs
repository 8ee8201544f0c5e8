// Zamiennik biblioteki IntegrationClients (producenta, niedostępnej w rejestrach): klient REST Apilo
// (stand-in for the Apilo client) — tokeny OAuth przez ITokenStore, tylko metody wywoływane w src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IntegrationClients.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace IntegrationClients.Apilo
{
    public sealed class ApiloClientOptions
    {
        /// <summary>Adres instancji z /rest/ na końcu, np. https://firma.apilo.com/rest/</summary>
        public string BaseUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public ILogSink LogSink { get; set; }
        /// <summary>Limit żądań na minutę; 0 = bez limitu.</summary>
        public int RequestsPerMinute { get; set; }
    }

    public class ApiloApiException : Exception
    {
        public string Operation { get; }
        public int HttpStatus { get; }
        public string ApiMessage { get; }

        public ApiloApiException(string operation, int httpStatus, string apiMessage)
            : base("Apilo " + operation + ": HTTP " + httpStatus + (string.IsNullOrEmpty(apiMessage) ? "" : " - " + apiMessage))
        {
            Operation = operation;
            HttpStatus = httpStatus;
            ApiMessage = apiMessage;
        }
    }

    /// <summary>Brak ważnego tokenu: kod autoryzacji i refresh token nie istnieją albo zostały odrzucone.</summary>
    public class ApiloAuthException : Exception
    {
        public ApiloAuthException(string message) : base(message) { }
    }

    public sealed class ApiloOrdersQuery
    {
        public int? Status { get; set; }
        public DateTimeOffset? UpdatedAfter { get; set; }
    }

    public sealed class ApiloCreateShipmentRequest
    {
        public string IdExternal { get; set; }
        public string Tracking { get; set; }
        public int? CarrierProviderId { get; set; }
        public DateTimeOffset? PostDate { get; set; }
    }

    public sealed class ApiloOrder
    {
        public string Id { get; set; }
        public int Status { get; set; }
        public string IdExternal { get; set; }
        public bool IsInvoice { get; set; }
        public string CustomerLogin { get; set; }
        public int PaymentStatus { get; set; }
        public int PaymentType { get; set; }
        public string OriginalCurrency { get; set; }
        public decimal OriginalAmountTotalPaid { get; set; }
        public int PlatformAccountId { get; set; }
        public DateTimeOffset? OrderedAt { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
        public ApiloAddress AddressCustomer { get; set; }
        public ApiloAddress AddressDelivery { get; set; }
        public ApiloAddress AddressInvoice { get; set; }
        public List<ApiloOrderItem> OrderItems { get; set; }
        public List<ApiloOrderNote> OrderNotes { get; set; }
    }

    public sealed class ApiloOrderItem
    {
        public int Id { get; set; }
        /// <summary>1 = towar, 2 = doliczona usługa (transport, pobranie).</summary>
        public int Type { get; set; }
        public string Sku { get; set; }
        public string Ean { get; set; }
        public string OriginalName { get; set; }
        public int Quantity { get; set; }
        public decimal OriginalPriceWithTax { get; set; }
        public string Tax { get; set; }
        public string Unit { get; set; }
        public int? ProductId { get; set; }
    }

    public sealed class ApiloAddress
    {
        public string Name { get; set; }
        public string CompanyName { get; set; }
        public string CompanyTaxNumber { get; set; }
        public string StreetName { get; set; }
        public string StreetNumber { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    public sealed class ApiloOrderNote
    {
        /// <summary>1 = wiadomość klienta, 2 = notatka wewnętrzna.</summary>
        public int Type { get; set; }
        public string Comment { get; set; }
    }

    public sealed class ApiloShipment
    {
        public int Id { get; set; }
        public string Tracking { get; set; }
        public int? CarrierProviderId { get; set; }
        public string Media { get; set; }
    }

    public sealed class ApiloMapItem
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }

    public sealed class ApiloIdentity
    {
        public int ClientId { get; set; }
        public string Name { get; set; }
    }

    public sealed class ApiloDocument
    {
        public int Id { get; set; }
        public int Type { get; set; }
    }

    public sealed class ApiloClient : IDisposable
    {
        /// <summary>Typ dokumentu Apilo nadawany fakturom (słownik api/orders/documents/map/).</summary>
        private const int TypFaktura = 1;
        private const int RozmiarStrony = 512;

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        };

        private readonly ApiloClientOptions _opcje;
        private readonly ITokenStore _magazyn;
        private readonly HttpClient _http;
        private readonly LimitNaMinute _limit;
        private readonly SemaphoreSlim _blokadaTokenu = new SemaphoreSlim(1, 1);
        private TokenSet _tokeny;
        private string _odrzucony;

        public ApiloClient(ApiloClientOptions options, ITokenStore tokenStore, HttpMessageHandler handler)
        {
            _opcje = options;
            _magazyn = tokenStore;
            _http = new HttpClient(handler ?? new HttpClientHandler());
            _http.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/");
            _limit = new LimitNaMinute(options.RequestsPerMinute);
        }

        public void Dispose() => _http.Dispose();

        public async Task<ApiloIdentity> WhoAmIAsync()
        {
            var j = await WyslijAsync<JObject>(HttpMethod.Get, "api/whoami/", null, "whoami").ConfigureAwait(false);
            return (j?["content"]?.FirstOrDefault() ?? j)?.ToObject<ApiloIdentity>();
        }

        public Task<List<ApiloMapItem>> GetStatusMapAsync() => MapaAsync("orders/status");
        public Task<List<ApiloMapItem>> GetPaymentTypeMapAsync() => MapaAsync("orders/payment");
        public Task<List<ApiloMapItem>> GetCarrierMapAsync() => MapaAsync("orders/carrier");
        public Task<List<ApiloMapItem>> GetCarrierAccountMapAsync() => MapaAsync("orders/carrier-account");
        public Task<List<ApiloMapItem>> GetPlatformMapAsync() => MapaAsync("orders/platform");
        public Task<List<ApiloMapItem>> GetDocumentTypeMapAsync() => MapaAsync("orders/documents");

        private async Task<List<ApiloMapItem>> MapaAsync(string slownik) =>
            await WyslijAsync<List<ApiloMapItem>>(HttpMethod.Get, "api/" + slownik + "/map/", null, slownik + "/map")
                .ConfigureAwait(false) ?? new List<ApiloMapItem>();

        /// <summary>Wszystkie zamówienia spełniające warunki, strona po stronie (najwyżej maxStron stron).</summary>
        public async Task<List<ApiloOrder>> GetAllOrdersAsync(ApiloOrdersQuery query, int maxStron)
        {
            var wynik = new List<ApiloOrder>();
            string filtr = "sort=updatedAtAsc&limit=" + RozmiarStrony;
            if (query?.Status != null) filtr += "&orderStatus=" + query.Status.Value;
            if (query?.UpdatedAfter != null)
                filtr += "&updatedAfter=" + Uri.EscapeDataString(query.UpdatedAfter.Value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture));
            for (int strona = 0; strona < Math.Max(1, maxStron); strona++)
            {
                var odp = await WyslijAsync<StronaZamowien>(HttpMethod.Get, "api/orders/?" + filtr + "&offset=" + wynik.Count,
                    null, "orders").ConfigureAwait(false);
                if (odp?.Orders == null || odp.Orders.Count == 0) break;
                wynik.AddRange(odp.Orders);
                if (wynik.Count >= odp.TotalCount) break;
            }
            return wynik;
        }

        /// <summary>Zmienia status zamówienia; false gdy Apilo niczego nie zmieniło (updates=0 albo 304).</summary>
        public async Task<bool> UpdateOrderStatusAsync(string orderId, int status)
        {
            var j = await WyslijAsync<JObject>(HttpMethod.Put, Zamowienie(orderId) + "status/",
                new { id = orderId, status }, "orders/status").ConfigureAwait(false);
            return (int?)j?["updates"] > 0;
        }

        public Task AddOrderNoteAsync(string orderId, int type, string comment) =>
            WyslijAsync<JObject>(HttpMethod.Post, Zamowienie(orderId) + "note/", new { type, comment }, "orders/note");

        public async Task<List<ApiloShipment>> GetOrderShipmentsAsync(string orderId) =>
            await WyslijAsync<List<ApiloShipment>>(HttpMethod.Get, Zamowienie(orderId) + "shipment/", null, "orders/shipment")
                .ConfigureAwait(false) ?? new List<ApiloShipment>();

        public Task<ApiloShipment> CreateOrderShipmentAsync(string orderId, ApiloCreateShipmentRequest request) =>
            WyslijAsync<ApiloShipment>(HttpMethod.Post, Zamowienie(orderId) + "shipment/", request, "orders/shipment/create");

        /// <summary>Wysyła plik dokumentu (api/media/) i dołącza go do zamówienia jako fakturę.</summary>
        public async Task<ApiloDocument> AddOrderInvoiceAsync(string orderId, string idExternal, string number,
            decimal priceWithoutTax, decimal priceWithTax, string currency, byte[] file, string fileName)
        {
            var tresc = new ByteArrayContent(file);
            tresc.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            tresc.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileName };
            var media = await WyslijAsync<JObject>(HttpMethod.Post, "api/media/", tresc, "media",
                "(plik " + fileName + ", " + file.Length + " B)").ConfigureAwait(false);
            return await WyslijAsync<ApiloDocument>(HttpMethod.Post, Zamowienie(orderId) + "documents/", new
            {
                idExternal, number, priceWithTax, priceWithoutTax, currency, currencyValue = 1m, type = TypFaktura,
                media = (string)media?["uuid"],
            }, "orders/documents").ConfigureAwait(false);
        }

        private static string Zamowienie(string orderId) => "api/orders/" + Uri.EscapeDataString(orderId) + "/";

        private IEnumerable<string> Sekrety() =>
            new[] { _opcje.ClientSecret, _tokeny?.AccessToken, _tokeny?.RefreshToken, _tokeny?.AuthCode };

        /// <summary>Wywołanie API z tokenem; na 401 jedna ponowna próba z odnowionym tokenem.</summary>
        private async Task<T> WyslijAsync<T>(HttpMethod metoda, string sciezka, object tresc, string operacja, string opisTresci = null)
        {
            for (int proba = 0; ; proba++)
            {
                string token = await TokenAsync().ConfigureAwait(false);
                var zadanie = new HttpRequestMessage(metoda, sciezka);
                zadanie.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                zadanie.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                string opis = metoda + " " + sciezka;
                if (tresc is HttpContent zawartosc)
                {
                    zadanie.Content = zawartosc;
                    opis += " " + opisTresci;
                }
                else if (tresc != null)
                {
                    string json = JsonConvert.SerializeObject(tresc, Json);
                    zadanie.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    opis += "\n" + json;
                }
                var (status, odp) = await Wywolanie.WyslijAsync(_http, zadanie, operacja, opis, _opcje.LogSink, Sekrety(), _limit)
                    .ConfigureAwait(false);
                if (status == 401 && proba == 0)
                {
                    _odrzucony = token;
                    continue;
                }
                if (status == 401) throw new ApiloAuthException("Apilo odrzuciło token dostępu (" + operacja + "): " + OdpowiedzApi.Komunikat(odp));
                if (status >= 400) throw new ApiloApiException(operacja, status, OdpowiedzApi.Komunikat(odp));
                return OdpowiedzApi.Czytaj<T>(odp, operacja, Json);
            }
        }

        /// <summary>Ważny token dostępu: z magazynu, odnowiony refresh tokenem albo wymieniony za kod autoryzacji.</summary>
        private async Task<string> TokenAsync()
        {
            await _blokadaTokenu.WaitAsync().ConfigureAwait(false);
            try
            {
                // Magazyn czytany ponownie, gdy token z pamięci nie nadaje się (np. nowy kod autoryzacji w bazie).
                if (!Wazny(_tokeny)) _tokeny = _magazyn.Load() ?? new TokenSet();
                var t = _tokeny;
                if (Wazny(t)) return t.AccessToken;
                if (!string.IsNullOrEmpty(t.RefreshToken) && (t.RefreshExpiresUtc == null || t.RefreshExpiresUtc > DateTime.UtcNow)
                    && await WymienAsync("refresh_token", t.RefreshToken).ConfigureAwait(false))
                    return _tokeny.AccessToken;
                if (!string.IsNullOrEmpty(t.AuthCode) && await WymienAsync("authorization_code", t.AuthCode).ConfigureAwait(false))
                    return _tokeny.AccessToken;
                throw new ApiloAuthException("brak ważnego tokenu Apilo (kod autoryzacji brak lub odrzucony, refresh token wygasły "
                    + "lub odrzucony) - wpisz nowy kod autoryzacji aplikacji z panelu Apilo (Ikn_AuthCode).");
            }
            finally { _blokadaTokenu.Release(); }
        }

        private bool Wazny(TokenSet t) => !string.IsNullOrEmpty(t?.AccessToken) && t.AccessToken != _odrzucony
                                           && (t.AccessExpiresUtc == null || t.AccessExpiresUtc > DateTime.UtcNow.AddMinutes(1));

        /// <summary>POST auth/token/; true i zapis nowych tokenów, false gdy Apilo odrzuciło kod/token.</summary>
        private async Task<bool> WymienAsync(string grantType, string token)
        {
            var zadanie = new HttpRequestMessage(HttpMethod.Post, "auth/token/");
            zadanie.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(_opcje.ClientId + ":" + _opcje.ClientSecret)));
            string json = JsonConvert.SerializeObject(new { grantType, token });
            zadanie.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var (status, odp) = await Wywolanie.WyslijAsync(_http, zadanie, "auth/token", "POST auth/token/\n" + json,
                _opcje.LogSink, Sekrety(), _limit).ConfigureAwait(false);
            if (status == 400 || status == 401 || status == 403) return false;
            if (status >= 300) throw new ApiloApiException("auth/token", status, OdpowiedzApi.Komunikat(odp));
            var nowe = OdpowiedzApi.Czytaj<OdpowiedzTokenu>(odp, "auth/token", Json);
            if (string.IsNullOrEmpty(nowe?.AccessToken)) throw new ApiTransportException("auth/token: odpowiedź bez accessToken");
            _tokeny = new TokenSet
            {
                AccessToken = nowe.AccessToken,
                AccessExpiresUtc = nowe.AccessTokenExpireAt?.UtcDateTime,
                RefreshToken = nowe.RefreshToken,
                RefreshExpiresUtc = nowe.RefreshTokenExpireAt?.UtcDateTime,
                AuthCode = grantType == "authorization_code" ? null : _tokeny?.AuthCode,
            };
            _magazyn.Save(_tokeny);
            return true;
        }

        private sealed class OdpowiedzTokenu
        {
            public string AccessToken { get; set; }
            public DateTimeOffset? AccessTokenExpireAt { get; set; }
            public string RefreshToken { get; set; }
            public DateTimeOffset? RefreshTokenExpireAt { get; set; }
        }

        private sealed class StronaZamowien
        {
            public List<ApiloOrder> Orders { get; set; }
            public int TotalCount { get; set; }
        }
    }
}
