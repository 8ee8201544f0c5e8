// Zamiennik biblioteki IntegrationClients (producenta, niedostępnej w rejestrach): klient API magazynu
// EasyShip WMS (stand-in for the Easyship client) — logowanie tokenem, tworzenie i wyszukiwanie zamówień.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IntegrationClients.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationClients.Easyship
{
    public sealed class EasyshipOrder
    {
        public int Id { get; set; }
        /// <summary>NEW po utworzeniu, REALIZED po realizacji pozycji w magazynie, SHIPPED po nadaniu paczki.</summary>
        public string Status { get; set; }
        public string CompanyName { get; set; }
        public string OrderNb { get; set; }
        public string OrderType { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverCompany { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string CountryCode { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        public string Courier { get; set; }
        public string Reference { get; set; }
        public string Remarks { get; set; }
        public string AdditionalCustomerNb { get; set; }
        public string StockLocation { get; set; }
        public string FReservationAllowed { get; set; }
        public string Location { get; set; }
        public string OrderDocJson { get; set; }
        public string CodValue { get; set; }
        public string CodCurrency { get; set; }
        public string TrackingNumber { get; set; }
        public string TrackingUrl { get; set; }
        public List<EasyshipOrderLine> EspOrderLines { get; set; }
    }

    public sealed class EasyshipOrderLine
    {
        public string Item { get; set; }
        public string Index { get; set; }
        public string Description { get; set; }
        public double Qty { get; set; }
        public string ExtLineIdent { get; set; }
        public string OrderType { get; set; }
        public double RealizedQty { get; set; }
        public string Batch { get; set; }
        public string ExpDate { get; set; }
        public string SerialNumbers { get; set; }
    }

    /// <summary>Odpowiedź z błędem HTTP (StatusCode) albo brak połączenia (StatusCode 0).</summary>
    public class EasyshipApiException : Exception
    {
        public int StatusCode { get; }
        public string RawBody { get; }

        public EasyshipApiException(string operation, int statusCode, string rawBody, string message = null)
            : base("Easyship " + operation + ": " + (statusCode == 0 ? "" : "HTTP " + statusCode + " - ")
                   + (message ?? OdpowiedzApi.Komunikat(rawBody) ?? "brak treści"))
        {
            StatusCode = statusCode;
            RawBody = rawBody;
        }
    }

    public sealed class EasyshipClient
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly HttpClient _http;
        private readonly string _login;
        private readonly string _haslo;
        private string _token;

        /// <summary>Wpis do dziennika wywołującego: (komunikat, poziom; 4 = szczegóły, 2 = błąd).</summary>
        public Action<string, int> LogHook { get; set; }

        public EasyshipClient(string baseUrl, string login, string password)
        {
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            _login = login;
            _haslo = password;
        }

        public Task<List<EasyshipOrder>> CreateOrderAsync(List<EasyshipOrder> orders, bool sendToWms, string location) =>
            WyslijAsync<List<EasyshipOrder>>("api/Orders/Create/Order", new { SendToWms = sendToWms, Location = location, Orders = orders },
                "CREATE_ORDER");

        public async Task<IEnumerable<EasyshipOrder>> GetOrdersSqlAsync(EasyshipOrder filter) =>
            await WyslijAsync<List<EasyshipOrder>>("api/Orders/Get/Orders/Sql", filter, "GET_ORDERS_SQL").ConfigureAwait(false)
            ?? new List<EasyshipOrder>();

        /// <summary>POST z tokenem; logowanie przed pierwszym wywołaniem i ponownie raz po 401.</summary>
        private async Task<T> WyslijAsync<T>(string sciezka, object tresc, string operacja)
        {
            string json = JsonConvert.SerializeObject(tresc, Json);
            for (int proba = 0; ; proba++)
            {
                if (_token == null || proba > 0) await ZalogujAsync().ConfigureAwait(false);
                var (status, odp) = await PostAsync(sciezka, json, operacja, _token).ConfigureAwait(false);
                if (status == 401 && proba == 0) continue;
                if (status >= 400) throw new EasyshipApiException(operacja, status, odp);
                return OdpowiedzApi.Czytaj<T>(odp, operacja, Json);
            }
        }

        private async Task ZalogujAsync()
        {
            _token = null;
            var (status, odp) = await PostAsync("api/Account/Login", JsonConvert.SerializeObject(new { Login = _login, Password = _haslo }),
                "LOGIN", null).ConfigureAwait(false);
            if (status >= 400) throw new EasyshipApiException("LOGIN", status, odp);
            _token = (string)OdpowiedzApi.Czytaj<JObject>(odp, "LOGIN", Json)?["Token"]
                     ?? throw new EasyshipApiException("LOGIN", status, odp, "odpowiedź bez tokenu");
        }

        private async Task<(int Status, string Body)> PostAsync(string sciezka, string json, string operacja, string token)
        {
            var zadanie = new HttpRequestMessage(HttpMethod.Post, sciezka)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            if (token != null) zadanie.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                return await Wywolanie.WyslijAsync(_http, zadanie, operacja, "POST " + sciezka + "\n" + json, new LogDoHooka(this),
                    new[] { _haslo, _token }).ConfigureAwait(false);
            }
            catch (ApiTransportException ex)
            {
                throw new EasyshipApiException(operacja, 0, null, "brak połączenia (" + (ex.InnerException ?? ex).Message + ")");
            }
        }

        /// <summary>Wpis ApiLogEntry jako jedna linia dla LogHook.</summary>
        private sealed class LogDoHooka : ILogSink
        {
            private readonly EasyshipClient _klient;
            public LogDoHooka(EasyshipClient klient) { _klient = klient; }

            public void Log(ApiLogEntry e) => _klient.LogHook?.Invoke("Easyship " + e.Operation + ": "
                + (e.StatusCode?.ToString() ?? "brak odpowiedzi") + ", " + e.ElapsedMs + " ms"
                + (e.Error == null ? "" : ", błąd: " + e.Error) + " | " + Przytnij(e.Request) + " | "
                + Przytnij(e.Response), e.Error == null ? 4 : 2);

            private static string Przytnij(string s) => s == null || s.Length <= 2000 ? s : s.Substring(0, 2000) + "...";
        }
    }
}
