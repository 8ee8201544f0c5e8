// Zamiennik biblioteki IntegrationClients (producenta, niedostępnej w rejestrach): klient API Baselinker
// (stand-in for the Baselinker client) — POST method + parameters z X-BLToken, strony, limit na minutę; tylko wywoływane składowe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IntegrationClients.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationClients.Baselinker
{
    public sealed class BaselinkerClientOptions
    {
        public ILogSink LogSink { get; set; }
        /// <summary>Pełny adres connector.php.</summary>
        public string Endpoint { get; set; } = "https://api.baselinker.com/connector.php";
        /// <summary>Limit zapytań na minutę (limit Baselinkera: 100); 0 = bez limitu.</summary>
        public int RequestsPerMinute { get; set; } = 100;
    }

    /// <summary>Odpowiedź <c>status: ERROR</c> Baselinkera.</summary>
    public class BaselinkerApiException : Exception
    {
        public string Method { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }

        public BaselinkerApiException(string method, string errorCode, string errorMessage)
            : base("Baselinker " + method + ": " + (errorCode ?? "błąd") + (string.IsNullOrEmpty(errorMessage) ? "" : " - " + errorMessage))
        {
            Method = method;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }

    public sealed class GetOrdersRequest
    {
        [JsonProperty("order_id")] public long? OrderId { get; set; }
        [JsonProperty("status_id")] public int? StatusId { get; set; }
        [JsonProperty("date_confirmed_from")] public long? DateConfirmedFrom { get; set; }
    }

    public sealed class GetInvoicesRequest
    {
        [JsonProperty("order_id")] public long? OrderId { get; set; }
    }

    public sealed class BlOrder
    {
        [JsonProperty("order_id")] public long OrderId { get; set; }
        [JsonProperty("order_status_id")] public int OrderStatusId { get; set; }
        [JsonProperty("date_confirmed")] public long DateConfirmed { get; set; }
        [JsonProperty("date_add")] public long DateAdd { get; set; }
        [JsonProperty("date_in_status")] public long DateInStatus { get; set; }
        [JsonProperty("currency")] public string Currency { get; set; }
        [JsonProperty("payment_done")] public decimal PaymentDone { get; set; }
        [JsonProperty("payment_method")] public string PaymentMethod { get; set; }
        [JsonProperty("payment_method_cod")] public string PaymentMethodCod { get; set; }
        [JsonProperty("delivery_method")] public string DeliveryMethod { get; set; }
        [JsonProperty("delivery_price")] public decimal DeliveryPrice { get; set; }
        [JsonProperty("delivery_point_id")] public string DeliveryPointId { get; set; }
        [JsonProperty("delivery_point_name")] public string DeliveryPointName { get; set; }
        [JsonProperty("delivery_point_address")] public string DeliveryPointAddress { get; set; }
        [JsonProperty("delivery_point_postcode")] public string DeliveryPointPostcode { get; set; }
        [JsonProperty("delivery_point_city")] public string DeliveryPointCity { get; set; }
        [JsonProperty("user_login")] public string UserLogin { get; set; }
        [JsonProperty("order_source")] public string OrderSource { get; set; }
        [JsonProperty("order_source_id")] public int OrderSourceId { get; set; }
        [JsonProperty("shop_order_id")] public long ShopOrderId { get; set; }
        [JsonProperty("external_order_id")] public string ExternalOrderId { get; set; }
        [JsonProperty("want_invoice")] public string WantInvoice { get; set; }
        [JsonProperty("delivery_fullname")] public string DeliveryFullname { get; set; }
        [JsonProperty("delivery_company")] public string DeliveryCompany { get; set; }
        [JsonProperty("delivery_address")] public string DeliveryAddress { get; set; }
        [JsonProperty("delivery_city")] public string DeliveryCity { get; set; }
        [JsonProperty("delivery_postcode")] public string DeliveryPostcode { get; set; }
        [JsonProperty("delivery_country_code")] public string DeliveryCountryCode { get; set; }
        [JsonProperty("phone")] public string Phone { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("invoice_nip")] public string InvoiceNip { get; set; }
        [JsonProperty("invoice_fullname")] public string InvoiceFullname { get; set; }
        [JsonProperty("invoice_company")] public string InvoiceCompany { get; set; }
        [JsonProperty("invoice_address")] public string InvoiceAddress { get; set; }
        [JsonProperty("invoice_city")] public string InvoiceCity { get; set; }
        [JsonProperty("invoice_postcode")] public string InvoicePostcode { get; set; }
        [JsonProperty("invoice_country_code")] public string InvoiceCountryCode { get; set; }
        [JsonProperty("user_comments")] public string UserComments { get; set; }
        [JsonProperty("products")] public List<BlOrderProduct> Products { get; set; }

        // Daty z czasów unix (bez nazw JSON — nie trafiają do kolumn blOrders).
        [JsonIgnore] public DateTimeOffset? DateConfirmedUtc => Czas(DateConfirmed);
        [JsonIgnore] public DateTimeOffset? DateAddUtc => Czas(DateAdd);
        [JsonIgnore] public DateTimeOffset? DateInStatusUtc => Czas(DateInStatus);

        private static DateTimeOffset? Czas(long unix) => unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix) : (DateTimeOffset?)null;
    }

    public sealed class BlOrderProduct
    {
        [JsonProperty("order_product_id")] public long OrderProductId { get; set; }
        [JsonProperty("product_id")] public string ProductId { get; set; }
        [JsonProperty("sku")] public string Sku { get; set; }
        [JsonProperty("ean")] public string Ean { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("quantity")] public int Quantity { get; set; }
        [JsonProperty("price_brutto")] public decimal PriceBrutto { get; set; }
        [JsonProperty("tax_rate")] public decimal TaxRate { get; set; }
        [JsonProperty("attributes")] public string Attributes { get; set; }
    }

    public sealed class BlOrderStatus
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>Źródło zamówień: typ (shop, personal, allegro…), id konta źródła i jego nazwa.</summary>
    public sealed class BlOrderSource
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class BlCourier
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    public sealed class BlInvoice
    {
        [JsonProperty("invoice_id")] public long InvoiceId { get; set; }
    }

    public sealed class BlJournalEntry
    {
        [JsonProperty("log_id")] public long LogId { get; set; }
        [JsonProperty("log_type")] public int LogType { get; set; }
        [JsonProperty("order_id")] public long OrderId { get; set; }
        [JsonProperty("object_id")] public long ObjectId { get; set; }
        [JsonProperty("date")] public long Date { get; set; }
    }

    public sealed class BlPackage
    {
        [JsonProperty("package_id")] public long PackageId { get; set; }
        [JsonProperty("courier_package_nr")] public string CourierPackageNr { get; set; }
        [JsonProperty("courier_inner_number")] public string CourierInnerNumber { get; set; }
        [JsonProperty("courier_code")] public string CourierCode { get; set; }
        [JsonProperty("courier_other_name")] public string CourierOtherName { get; set; }
        [JsonProperty("tracking_status")] public int TrackingStatus { get; set; }
        [JsonProperty("tracking_status_date")] public long TrackingStatusDate { get; set; }
        [JsonProperty("tracking_delivery_days")] public int TrackingDeliveryDays { get; set; }
    }

    public sealed class BlInventoryProduct
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("parent_id")] public long ParentId { get; set; }
        [JsonProperty("sku")] public string Sku { get; set; }
        [JsonProperty("ean")] public string Ean { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>Stan per magazyn BL (np. "bl_1").</summary>
        [JsonProperty("stock")] public Dictionary<string, decimal> Stock { get; set; }
        /// <summary>Cena per id grupy cen.</summary>
        [JsonProperty("prices")] public Dictionary<string, decimal> Prices { get; set; }
    }

    public sealed class BlPriceGroup
    {
        [JsonProperty("price_group_id")] public long PriceGroupId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>"standard" albo "dependent" (ceny liczone przez BL z grupy źródłowej).</summary>
        [JsonProperty("price_group_type")] public string PriceGroupType { get; set; }
        [JsonProperty("source_price_group_id")] public long? SourcePriceGroupId { get; set; }
        [JsonIgnore] public bool IsDependent => PriceGroupType == "dependent";
    }

    public sealed class BlUpdateOutcome
    {
        /// <summary>Ostrzeżenia Baselinkera per id produktu (produkty nie zapisane).</summary>
        public Dictionary<long, string> Warnings { get; } = new Dictionary<long, string>();
    }

    public sealed class BaselinkerClient : IDisposable
    {
        private const int ZamowienNaStrone = 100, WpisowNaStrone = 100, ProduktowNaStrone = 1000, ProduktowNaZapis = 1000;

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Decimal,
            DateParseHandling = DateParseHandling.None,
        };

        private readonly string _token;
        private readonly BaselinkerClientOptions _opcje;
        private readonly HttpClient _http;
        private readonly LimitNaMinute _limit;

        public BaselinkerClient(string token, BaselinkerClientOptions options, HttpMessageHandler handler)
        {
            _token = token;
            _opcje = options ?? new BaselinkerClientOptions();
            _http = new HttpClient(handler ?? new HttpClientHandler());
            _limit = new LimitNaMinute(_opcje.RequestsPerMinute);
        }

        public void Dispose() => _http.Dispose();

        public async Task<List<BlOrderStatus>> GetOrderStatusListAsync() =>
            Lista<BlOrderStatus>(await WywolajAsync("getOrderStatusList", null).ConfigureAwait(false), "statuses");

        /// <summary>Źródła spłaszczone z postaci <c>sources: {typ: {id: nazwa}}</c>.</summary>
        public async Task<List<BlOrderSource>> GetOrderSourcesAsync()
        {
            var zrodla = (await WywolajAsync("getOrderSources", null).ConfigureAwait(false))["sources"] as JObject;
            return (zrodla?.Properties() ?? Enumerable.Empty<JProperty>())
                .SelectMany(typ => (typ.Value as JObject)?.Properties().Select(z => new BlOrderSource { Type = typ.Name, Id = z.Name, Name = (string)z.Value })
                    ?? Enumerable.Empty<BlOrderSource>())
                .ToList();
        }

        public async Task<List<BlCourier>> GetCouriersListAsync() =>
            Lista<BlCourier>(await WywolajAsync("getCouriersList", null).ConfigureAwait(false), "couriers");

        public async Task<List<BlPriceGroup>> GetInventoryPriceGroupsAsync() =>
            Lista<BlPriceGroup>(await WywolajAsync("getInventoryPriceGroups", null).ConfigureAwait(false), "price_groups");

        /// <summary>Wpisy dziennika po <paramref name="lastLogId"/> (strony po 100), najwyżej <paramref name="limit"/>;
        /// zwraca też id ostatniego pobranego wpisu (albo <paramref name="lastLogId"/>, gdy nic nie przyszło).</summary>
        public async Task<(List<BlJournalEntry> Entries, long LastLogId)> GetJournalAllAsync(long lastLogId, List<int> logTypes, int limit)
        {
            var wpisy = new List<BlJournalEntry>();
            while (wpisy.Count < limit)
            {
                long przed = lastLogId;
                var parametry = new JObject { ["last_log_id"] = lastLogId };
                if (logTypes != null && logTypes.Count > 0) parametry["logs_types"] = new JArray(logTypes);
                var strona = Lista<BlJournalEntry>(await WywolajAsync("getJournalList", parametry).ConfigureAwait(false), "logs");
                foreach (var w in strona.OrderBy(w => w.LogId).Take(limit - wpisy.Count))
                {
                    wpisy.Add(w);
                    lastLogId = Math.Max(lastLogId, w.LogId);
                }
                if (strona.Count < WpisowNaStrone || lastLogId == przed) break;
            }
            return (wpisy, lastLogId);
        }

        public async Task SetOrderFieldsAsync(long orderId, Dictionary<string, object> fields)
        {
            var parametry = JObject.FromObject(fields);
            parametry["order_id"] = orderId;
            await WywolajAsync("setOrderFields", parametry).ConfigureAwait(false);
        }

        public Task SetOrderStatusAsync(long orderId, int statusId) =>
            WywolajAsync("setOrderStatus", new { order_id = orderId, status_id = statusId });

        public async Task<List<BlInvoice>> GetInvoicesAsync(GetInvoicesRequest req) =>
            Lista<BlInvoice>(await WywolajAsync("getInvoices", req).ConfigureAwait(false), "invoices");

        public async Task<long> AddInvoiceAsync(long orderId, long? seriesId) =>
            (long)(await WywolajAsync("addInvoice", new { order_id = orderId, series_id = seriesId }).ConfigureAwait(false))["invoice_id"];

        /// <summary>Plik faktury (PDF) jako base64 z prefiksem "data:", z numerem faktury z ERP.</summary>
        public Task AddOrderInvoiceFileAsync(long invoiceId, byte[] file, string externalNumber) =>
            WywolajAsync("addOrderInvoiceFile", new { invoice_id = invoiceId, file = "data:" + Convert.ToBase64String(file), external_invoice_number = externalNumber });

        public async Task<List<BlOrder>> GetOrdersAsync(GetOrdersRequest req) =>
            Lista<BlOrder>(await WywolajAsync("getOrders", req).ConfigureAwait(false), "orders");

        /// <summary>Zamówienia strona po stronie (po 100, wg date_confirmed): następna strona od date_confirmed ostatniego + 1,
        /// najwyżej <paramref name="maxStron"/> stron.</summary>
        public async Task<List<BlOrder>> GetAllOrdersAsync(GetOrdersRequest req, int maxStron)
        {
            var wszystkie = new List<BlOrder>();
            var strona = new GetOrdersRequest { OrderId = req.OrderId, StatusId = req.StatusId, DateConfirmedFrom = req.DateConfirmedFrom };
            for (int i = 0; i < maxStron; i++)
            {
                var porcja = await GetOrdersAsync(strona).ConfigureAwait(false);
                wszystkie.AddRange(porcja);
                if (porcja.Count < ZamowienNaStrone) break;
                strona.DateConfirmedFrom = porcja.Max(o => o.DateConfirmed) + 1;
            }
            return wszystkie;
        }

        public async Task<List<BlPackage>> GetOrderPackagesAsync(long orderId) =>
            Lista<BlPackage>(await WywolajAsync("getOrderPackages", new { order_id = orderId }).ConfigureAwait(false), "packages");

        /// <summary>Cały katalog z wariantami: strony po 1000 aż do niepełnej.</summary>
        public async Task<List<BlInventoryProduct>> GetAllInventoryProductsAsync(string inventoryId)
        {
            var wszystkie = new List<BlInventoryProduct>();
            for (int strona = 1; ; strona++)
            {
                var odp = await WywolajAsync("getInventoryProductsList",
                    new { inventory_id = Id(inventoryId), page = strona, include_variants = true }).ConfigureAwait(false);
                var porcja = (odp["products"] as JObject)?.Properties().Select(p => p.Value.ToObject<BlInventoryProduct>()).ToList()
                    ?? new List<BlInventoryProduct>();
                wszystkie.AddRange(porcja);
                if (porcja.Count < ProduktowNaStrone) return wszystkie;
            }
        }

        public Task<BlUpdateOutcome> UpdateInventoryProductsStockWithWarningsAsync(string inventoryId, Dictionary<long, IDictionary<string, int>> products) =>
            ZapiszProduktyAsync("updateInventoryProductsStock", inventoryId, products);

        public Task<BlUpdateOutcome> UpdateInventoryProductsPricesWithWarningsAsync(string inventoryId, Dictionary<long, IDictionary<string, decimal>> products) =>
            ZapiszProduktyAsync("updateInventoryProductsPrices", inventoryId, products);

        /// <summary>Zapis stanów/cen porcjami po 1000 produktów; ostrzeżenia wszystkich porcji razem.</summary>
        private async Task<BlUpdateOutcome> ZapiszProduktyAsync<T>(string metoda, string inventoryId, Dictionary<long, IDictionary<string, T>> produkty)
        {
            var wynik = new BlUpdateOutcome();
            foreach (var porcja in produkty.Chunk(ProduktowNaZapis))
            {
                var odp = await WywolajAsync(metoda, new { inventory_id = Id(inventoryId), products = porcja.ToDictionary(p => p.Key, p => p.Value) })
                    .ConfigureAwait(false);
                if (odp["warnings"] is JObject ostrzezenia)
                    foreach (var w in ostrzezenia.Properties()) wynik.Warnings[long.Parse(w.Name, CultureInfo.InvariantCulture)] = w.Value.ToString();
            }
            return wynik;
        }

        private static long Id(string tekst) => long.Parse(tekst, NumberStyles.Integer, CultureInfo.InvariantCulture);

        private static List<T> Lista<T>(JObject odp, string pole) => odp[pole]?.ToObject<List<T>>() ?? new List<T>();

        /// <summary>Jedno wywołanie connector.php; <c>status: ERROR</c> → <see cref="BaselinkerApiException"/>.</summary>
        private async Task<JObject> WywolajAsync(string metoda, object parametry)
        {
            string json = parametry == null ? "{}" : JsonConvert.SerializeObject(parametry, Json);
            using var zadanie = new HttpRequestMessage(HttpMethod.Post, _opcje.Endpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["method"] = metoda, ["parameters"] = json }),
            };
            zadanie.Headers.Add("X-BLToken", _token);
            var (status, tresc) = await Wywolanie.WyslijAsync(_http, zadanie, metoda, "method=" + metoda + "&parameters=" + json,
                _opcje.LogSink, new[] { _token }, _limit).ConfigureAwait(false);
            JObject odp = null;
            try { odp = JsonConvert.DeserializeObject<JToken>(tresc ?? "", Json) as JObject; }
            catch (JsonException) { }
            if (odp == null) throw new ApiTransportException(metoda + ": odpowiedź HTTP " + status + " nie jest obiektem JSON");
            if ((string)odp["status"] != "SUCCESS")
                throw new BaselinkerApiException(metoda, (string)odp["error_code"], (string)odp["error_message"]);
            return odp;
        }
    }
}
