// Zastępczy serwer API Baselinker (stand-in for the Baselinker service) pod /baselinker/connector.php: stan w pamięci
// z sekcji "baselinker" pliku seed — zamówienia (filtr, strony), dziennik, statusy, pola, faktury (plik base64), paczki, katalog.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class Baselinker
    {
        public static void Mapuj(WebApplication app, JObject seed)
        {
            var s = new Stan(seed);
            app.MapPost("/baselinker/connector.php", async c =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
                JObject odp;
                lock (s) odp = s.Obsluz(c.Request.Headers["X-BLToken"], form["method"], form["parameters"]);
                await JsonHttp.Odpowiedz(c, (200, odp));
            });
        }

        private sealed class BladBl : Exception
        {
            public readonly string Kod;
            public BladBl(string kod, string komunikat) : base(komunikat) { Kod = kod; }
        }

        private sealed class Stan
        {
            private const int ZamowienNaStrone = 100, WpisowNaStrone = 100, ProduktowNaStrone = 1000;
            private const int LogFaktura = 7, LogEdycja = 16, LogStatus = 18;

            private readonly string _token;
            private readonly JObject _seed;
            private readonly List<JObject> _zamowienia, _paczki, _dziennik, _faktury, _katalogi;
            private readonly Dictionary<string, Func<JObject, JObject>> _metody;

            public Stan(JObject seed)
            {
                _seed = seed;
                _token = (string)seed["token"];
                _zamowienia = Obiekty("orders");
                _paczki = Obiekty("packages");
                _dziennik = Obiekty("journal");
                _faktury = Obiekty("invoices");
                _katalogi = Obiekty("inventories");
                // Czasy w seed są z chwili "czas_seed"; przesunięcie do chwili startu utrzymuje dane "świeże".
                long przesun = seed["czas_seed"] == null ? 0 : Teraz - (long)seed["czas_seed"];
                foreach (var (lista, pola) in new[] { (_zamowienia, new[] { "date_add", "date_confirmed", "date_in_status" }),
                    (_dziennik, new[] { "date" }), (_paczki, new[] { "tracking_status_date" }) })
                    foreach (var o in lista)
                        foreach (var p in pola)
                            if (L(o, p) > 0) o[p] = L(o, p) + przesun;

                // getOrders applies only order_id, status_id and date_confirmed_from and also
                // returns unconfirmed orders; Baselinker also takes filters such as date_from,
                // id_from or get_unconfirmed_orders, and by default it leaves out unconfirmed
                // orders.
                _metody = new Dictionary<string, Func<JObject, JObject>>
                {
                    ["getOrderStatusList"] = p => new JObject { ["statuses"] = _seed["statuses"] ?? new JArray() },
                    ["getOrderSources"] = p => new JObject { ["sources"] = _seed["sources"] ?? new JObject() },
                    ["getCouriersList"] = p => new JObject { ["couriers"] = _seed["couriers"] ?? new JArray() },
                    // Konto bez grup cen (bez modułu magazynu BL, brak "price_groups" w danych) — błąd metody.
                    ["getInventoryPriceGroups"] = p => new JObject { ["price_groups"] = _seed["price_groups"]
                        ?? throw new BladBl("ERROR_NO_ACCESS", "No access to price groups of the BaseLinker storage") },
                    ["getOrders"] = p => new JObject
                    {
                        ["orders"] = new JArray(_zamowienia
                            .Where(o => Pasuje(p, "order_id", o) && Pasuje(p, "status_id", o, "order_status_id")
                                && L(o, "date_confirmed") >= (N(p, "date_confirmed_from") ?? 0))
                            .OrderBy(o => L(o, "date_confirmed")).ThenBy(o => L(o, "order_id")).Take(ZamowienNaStrone)),
                    },
                    ["getJournalList"] = p =>
                    {
                        var typy = (p["logs_types"] as JArray)?.Select(t => t.Value<long>()).ToList();
                        return new JObject
                        {
                            ["logs"] = new JArray(_dziennik
                                .Where(w => L(w, "log_id") > (N(p, "last_log_id") ?? 0)
                                    && (typy == null || typy.Count == 0 || typy.Contains(L(w, "log_type"))))
                                .OrderBy(w => L(w, "log_id")).Take(WpisowNaStrone)),
                        };
                    },
                    ["setOrderFields"] = UstawPola,
                    ["setOrderStatus"] = p =>
                    {
                        var o = Zamowienie(p);
                        long status = Wymagane(p, "status_id");
                        if (!(_seed["statuses"] ?? new JArray()).Any(x => L((JObject)x, "id") == status))
                            throw new BladBl("ERROR_STATUS_NOT_FOUND", "Order status " + status + " does not exist");
                        if (L(o, "order_status_id") != status)
                        {
                            o["order_status_id"] = status;
                            o["date_in_status"] = Teraz;
                            Zapisz(LogStatus, L(o, "order_id"), status);
                        }
                        return new JObject();
                    },
                    ["getInvoices"] = p => new JObject
                    {
                        ["invoices"] = new JArray(_faktury.Where(f => Pasuje(p, "order_id", f)).OrderBy(f => L(f, "invoice_id"))),
                    },
                    ["addInvoice"] = p =>
                    {
                        // series_id, which Baselinker requires for addInvoice, is ignored, and the
                        // invoice keeps only its id and order, with no number or amounts.
                        long zamowienie = L(Zamowienie(p), "order_id"), id = NoweId(_faktury, "invoice_id");
                        _faktury.Add(new JObject { ["invoice_id"] = id, ["order_id"] = zamowienie });
                        Zapisz(LogFaktura, zamowienie, id);
                        return new JObject { ["invoice_id"] = id };
                    },
                    ["addOrderInvoiceFile"] = p =>
                    {
                        long id = Wymagane(p, "invoice_id");
                        var faktura = _faktury.FirstOrDefault(f => L(f, "invoice_id") == id)
                            ?? throw new BladBl("ERROR_INVOICE_NOT_FOUND", "Invoice " + id + " not found");
                        string plik = (string)p["file"] ?? "";
                        try { Convert.FromBase64String(plik.StartsWith("data:") ? plik.Substring(5) : throw new FormatException()); }
                        catch (FormatException) { throw new BladBl("ERROR_FILE", "The file must be base64 with the \"data:\" prefix"); }
                        // The file only has to decode as base64 and is then discarded, so only
                        // external_invoice_number is stored; Baselinker attaches the file to the
                        // invoice.
                        faktura["external_invoice_number"] = (string)p["external_invoice_number"] ?? "";
                        return new JObject();
                    },
                    ["getOrderPackages"] = p =>
                    {
                        long id = L(Zamowienie(p), "order_id");
                        return new JObject { ["packages"] = new JArray(_paczki.Where(x => L(x, "order_id") == id).OrderBy(x => L(x, "package_id"))) };
                    },
                    ["getInventoryProductsList"] = p =>
                    {
                        // Filters such as filter_id, filter_ean or filter_name are ignored and
                        // each product is returned whole, unlike Baselinker, which applies them
                        // and returns a reduced record for each product.
                        int strona = (int)Math.Max(1, N(p, "page") ?? 1);
                        return new JObject
                        {
                            ["products"] = new JObject(Produkty(p).OrderBy(x => L(x, "id"))
                                .Skip((strona - 1) * ProduktowNaStrone).Take(ProduktowNaStrone)
                                .Select(x => new JProperty(L(x, "id").ToString(), x))),
                        };
                    },
                    ["updateInventoryProductsStock"] = p =>
                    {
                        var magazyny = (Katalog(p)["warehouses"] ?? new JArray()).Select(m => (string)m).ToList();
                        // Only warnings are returned, without the counter of updated products that
                        // Baselinker also sends.
                        return Aktualizuj(p, "stock", m => magazyny.Contains(m) ? null : "Warehouse " + m + " does not exist");
                    },
                    ["updateInventoryProductsPrices"] = p => Aktualizuj(p, "prices", g =>
                    {
                        var grupa = (_seed["price_groups"] ?? new JArray()).FirstOrDefault(x => L((JObject)x, "price_group_id").ToString() == g);
                        return grupa == null ? "Price group " + g + " does not exist"
                            : (string)grupa["price_group_type"] == "dependent" ? "Price group " + g + " is dependent" : null;
                    }),
                };
            }

            /// <summary>Jedno wywołanie: token, metoda, parametry → odpowiedź SUCCESS albo ERROR.</summary>
            public JObject Obsluz(string token, string metoda, string parametry)
            {
                try
                {
                    // Calls are never throttled here, unlike Baselinker, which limits how many
                    // requests a token may make per minute.
                    if (string.IsNullOrEmpty(token) || token != _token) throw new BladBl("ERROR_BAD_TOKEN", "Invalid user token");
                    if (!_metody.TryGetValue(metoda ?? "", out var obsluga)) throw new BladBl("ERROR_UNKNOWN_METHOD", "An unknown method has been selected");
                    JObject p;
                    try
                    {
                        p = string.IsNullOrEmpty(parametry) ? new JObject()
                            : JsonConvert.DeserializeObject<JObject>(parametry, new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None });
                    }
                    catch (JsonException) { throw new BladBl("ERROR_PARAMETERS", "Invalid JSON in parameters"); }
                    var wynik = obsluga(p ?? new JObject());
                    wynik.AddFirst(new JProperty("status", "SUCCESS"));
                    return wynik;
                }
                catch (BladBl b)
                {
                    return new JObject { ["status"] = "ERROR", ["error_code"] = b.Kod, ["error_message"] = b.Message };
                }
            }

            /// <summary>Zmiana pól zamówienia (poza identyfikatorem, statusem, produktami i datami) z wpisem w dzienniku.</summary>
            private JObject UstawPola(JObject p)
            {
                var o = Zamowienie(p);
                var niezmienne = new[] { "order_id", "order_status_id", "products", "date_add", "date_confirmed", "date_in_status" };
                var pola = p.Properties().Where(x => x.Name != "order_id").ToList();
                if (pola.FirstOrDefault(x => niezmienne.Contains(x.Name)) is { } zle)
                    throw new BladBl("ERROR_UNKNOWN_FIELD", "Field " + zle.Name + " cannot be set");
                foreach (var pole in pola) o[pole.Name] = pole.Value.DeepClone();
                Zapisz(LogEdycja, L(o, "order_id"), 0);
                return new JObject();
            }

            /// <summary>Zapis wartości (stany per magazyn albo ceny per grupa) produktów katalogu; nieznane → warnings.</summary>
            private JObject Aktualizuj(JObject p, string pole, Func<string, string> bladKlucza)
            {
                var produkty = Produkty(p);
                var ostrzezenia = new JObject();
                foreach (var wpis in (p["products"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    var produkt = produkty.FirstOrDefault(x => L(x, "id").ToString() == wpis.Name);
                    var wartosci = (wpis.Value as JObject)?.Properties().ToList() ?? new List<JProperty>();
                    string blad = produkt == null ? "Product " + wpis.Name + " does not exist in inventory"
                        : wartosci.Select(w => bladKlucza(w.Name)).FirstOrDefault(b => b != null);
                    if (blad != null) { ostrzezenia[wpis.Name] = blad; continue; }
                    var cel = produkt[pole] as JObject ?? (JObject)(produkt[pole] = new JObject());
                    foreach (var w in wartosci) cel[w.Name] = w.Value.DeepClone();
                }
                return new JObject { ["warnings"] = ostrzezenia };
            }

            private JObject Zamowienie(JObject p)
            {
                long id = Wymagane(p, "order_id");
                return _zamowienia.FirstOrDefault(o => L(o, "order_id") == id) ?? throw new BladBl("ERROR_ORDER_NOT_FOUND", "Order " + id + " not found");
            }

            private JObject Katalog(JObject p)
            {
                long id = Wymagane(p, "inventory_id");
                return _katalogi.FirstOrDefault(k => L(k, "inventory_id") == id) ?? throw new BladBl("ERROR_INVENTORY_NOT_FOUND", "Inventory " + id + " not found");
            }

            private List<JObject> Produkty(JObject p) => (Katalog(p)["products"] ?? new JArray()).Cast<JObject>().ToList();

            private void Zapisz(int typ, long orderId, long objectId) => _dziennik.Add(new JObject
            {
                ["log_id"] = NoweId(_dziennik, "log_id"), ["log_type"] = typ, ["order_id"] = orderId, ["object_id"] = objectId, ["date"] = Teraz,
            });

            private List<JObject> Obiekty(string sekcja) => (_seed[sekcja] ?? new JArray()).Cast<JObject>().ToList();

            private static long Teraz => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            private static long L(JObject o, string pole) => o.Value<long?>(pole) ?? 0;

            private static long? N(JObject p, string pole) => p[pole] == null || p[pole].Type == JTokenType.Null ? null : p.Value<long>(pole);

            private static long Wymagane(JObject p, string pole) => N(p, pole) ?? throw new BladBl("ERROR_PARAMETERS", "Missing parameter " + pole);

            /// <summary>Filtr opcjonalny: brak parametru albo równość z polem obiektu.</summary>
            private static bool Pasuje(JObject p, string parametr, JObject o, string pole = null) =>
                N(p, parametr) is not long v || L(o, pole ?? parametr) == v;

            private static long NoweId(List<JObject> lista, string pole) => lista.Select(x => L(x, pole)).DefaultIfEmpty(0).Max() + 1;
        }
    }
}
