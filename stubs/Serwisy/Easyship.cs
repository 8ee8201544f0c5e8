// Zastępczy serwer API magazynu EasyShip WMS (stand-in for the Easyship service) pod /easyship/: logowanie
// (token), tworzenie zamówień z walidacją, wyszukiwanie; magazyn przesuwa zamówienia NEW → REALIZED → SHIPPED.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class Easyship
    {
        private static readonly string[] Wymagane = { "OrderNb", "OrderType", "ReceiverName", "Street", "City", "ZipCode", "Courier" };
        private static readonly string[] Filtry = { "OrderNb", "CompanyName", "OrderType", "Status" };

        public static void Mapuj(WebApplication app, JObject seed)
        {
            var s = new Stan(seed);
            app.Use(async (c, next) =>
            {
                bool wazny;
                lock (s) wazny = !c.Request.Path.StartsWithSegments("/easyship/api/Orders") || s.TokenWazny(c);
                if (wazny) await next();
                else await JsonHttp.Odpowiedz(c, JsonHttp.Blad(401, "Unauthorized"));
            });
            app.MapPost("/easyship/api/Account/Login", JsonHttp.Obsluga(s, s.Zaloguj));
            app.MapPost("/easyship/api/Orders/Create/Order", JsonHttp.Obsluga(s, s.Utworz));
            app.MapPost("/easyship/api/Orders/Get/Orders/Sql", JsonHttp.Obsluga(s, (c, j) =>
                (200, new JArray(s.Zamowienia.Where(o => Pasuje(o, j as JObject))))));
            // Czynność magazynu (nie klienta API): realizacja pozycji, potem nadanie paczki.
            app.MapPost("/easyship/magazyn/{id}", JsonHttp.Obsluga(s, s.NastepnyStatus));
        }

        private static string Pole(JObject o, string nazwa) => (string)o?.GetValue(nazwa, StringComparison.OrdinalIgnoreCase);

        /// <summary>Filtr: niepuste pola OrderNb, CompanyName, OrderType, Status i niezerowe Id muszą się zgadzać.</summary>
        private static bool Pasuje(JObject o, JObject filtr)
        {
            int id = (int?)filtr?.GetValue("Id", StringComparison.OrdinalIgnoreCase) ?? 0;
            return (id == 0 || (int)o["Id"] == id)
                   && Filtry.All(p => string.IsNullOrEmpty(Pole(filtr, p)) || string.Equals(Pole(filtr, p), Pole(o, p), StringComparison.OrdinalIgnoreCase));
        }

        private sealed class Stan
        {
            private readonly string _login, _haslo, _adresSledzenia;
            private readonly TimeSpan _waznoscTokenu;
            private readonly Dictionary<string, DateTime> _tokeny = new Dictionary<string, DateTime>();
            public readonly List<JObject> Zamowienia;

            public Stan(JObject seed)
            {
                _login = (string)seed["login"] ?? "";
                _haslo = (string)seed["haslo"] ?? "";
                _adresSledzenia = (string)seed["adresSledzenia"] ?? "";
                _waznoscTokenu = TimeSpan.FromSeconds((double?)seed["waznoscTokenuSek"] ?? 3600);
                Zamowienia = seed["zamowienia"]?.Children<JObject>().ToList() ?? new List<JObject>();
            }

            public bool TokenWazny(HttpContext c)
            {
                string naglowek = c.Request.Headers.Authorization;
                return naglowek != null && naglowek.StartsWith("Bearer ")
                       && _tokeny.TryGetValue(naglowek.Substring(7).Trim(), out var wygasa) && wygasa > DateTime.UtcNow;
            }

            public (int, JToken) Zaloguj(HttpContext c, JToken j)
            {
                if (Pole(j as JObject, "Login") != _login || Pole(j as JObject, "Password") != _haslo)
                    return JsonHttp.Blad(401, "Nieprawidłowy login lub hasło");
                string token = Guid.NewGuid().ToString("N");
                _tokeny[token] = DateTime.UtcNow + _waznoscTokenu;
                return (200, new JObject { ["Token"] = token, ["ExpiresAt"] = _tokeny[token].ToString("o") });
            }

            /// <summary>{SendToWms, Location, Orders[]}: wszystkie poprawne → każde dostaje Id i status NEW; inaczej 400 i nic.</summary>
            public (int, JToken) Utworz(HttpContext c, JToken j)
            {
                var nowe = (j?["Orders"] as JArray)?.Children<JObject>().ToList();
                if (nowe == null || nowe.Count == 0) return JsonHttp.Blad(400, "Brak zamówień (Orders)");
                var bledy = new List<string>();
                foreach (var o in nowe)
                {
                    string nr = Pole(o, "OrderNb");
                    var braki = Wymagane.Where(p => string.IsNullOrWhiteSpace(Pole(o, p))).ToList();
                    var linie = o.GetValue("EspOrderLines", StringComparison.OrdinalIgnoreCase) as JArray;
                    if (linie == null || linie.Count == 0) braki.Add("EspOrderLines");
                    else if (linie.Children<JObject>().Any(l => string.IsNullOrWhiteSpace(Pole(l, "Item")) || ((double?)l.GetValue("Qty", StringComparison.OrdinalIgnoreCase) ?? 0) <= 0))
                        braki.Add("EspOrderLines.Item/Qty");
                    if (braki.Count > 0) bledy.Add("Zamówienie " + nr + ": brak " + string.Join(", ", braki));
                    else if (Zamowienia.Concat(nowe.TakeWhile(x => x != o)).Any(x => Pole(x, "OrderNb") == nr
                             && string.Equals(Pole(x, "CompanyName") ?? "", Pole(o, "CompanyName") ?? "", StringComparison.OrdinalIgnoreCase)))
                        bledy.Add("Zamówienie " + nr + " już istnieje");
                }
                if (bledy.Count > 0)
                    return (400, new JObject { ["message"] = string.Join("; ", bledy), ["errors"] = new JArray(bledy) });
                int id = Zamowienia.Select(o => (int)o["Id"]).DefaultIfEmpty(0).Max();
                foreach (var o in nowe)
                {
                    o["Id"] = ++id;
                    o["Status"] = "NEW";
                    Zamowienia.Add(o);
                }
                return (201, new JArray(nowe));
            }

            /// <summary>NEW → REALIZED (pozycje zrealizowane w całości), REALIZED → SHIPPED (numer i adres śledzenia).</summary>
            public (int, JToken) NastepnyStatus(HttpContext c, JToken j)
            {
                var o = Zamowienia.FirstOrDefault(x => (string)x["Id"] == JsonHttp.Trasa(c, "id"));
                if (o == null) return JsonHttp.Blad(404, "Nie ma zamówienia " + JsonHttp.Trasa(c, "id"));
                switch (Pole(o, "Status"))
                {
                    case "NEW":
                        foreach (JObject l in o.GetValue("EspOrderLines", StringComparison.OrdinalIgnoreCase))
                            l["RealizedQty"] = l.GetValue("Qty", StringComparison.OrdinalIgnoreCase);
                        o["Status"] = "REALIZED";
                        break;
                    case "REALIZED":
                        o["TrackingNumber"] = "ES" + ((int)o["Id"]).ToString("D9");
                        o["TrackingUrl"] = _adresSledzenia + o["TrackingNumber"];
                        o["Status"] = "SHIPPED";
                        break;
                    default:
                        return JsonHttp.Blad(400, "Zamówienie " + o["Id"] + " jest już w statusie " + o["Status"]);
                }
                return (200, o);
            }
        }
    }
}
