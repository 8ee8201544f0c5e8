// Zastępczy serwer API magazynu EasyShip WMS (stand-in for the Easyship service) pod /easyship/: logowanie
// (token), tworzenie zamówień (odmowa powtórzonego numeru), wyszukiwanie; magazyn przesuwa zamówienia NEW → REALIZED → SHIPPED.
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
        private static readonly string[] Filtry = { "OrderNb", "CompanyName", "OrderType" };

        public static void Mapuj(WebApplication app, JObject seed)
        {
            // Tokens and orders are kept only in memory here, so they are lost on restart, unlike
            // the real service.
            var s = new Stan(seed);
            JsonHttp.WymagajTokenu(app, "/easyship/api/Orders", s, s.Tokeny, "Unauthorized");
            app.MapPost("/easyship/api/Account/Login", JsonHttp.Obsluga(s, s.Zaloguj));
            app.MapPost("/easyship/api/Orders/Create/Order", JsonHttp.Obsluga(s, s.Utworz));
            app.MapPost("/easyship/api/Orders/Get/Orders/Sql", JsonHttp.Obsluga(s, (c, j) =>
                (200, new JArray(s.Zamowienia.Where(o => Pasuje(o, j as JObject))))));
            // Czynność magazynu (nie klienta API): realizacja pozycji, potem nadanie paczki.
            app.MapPost("/easyship/magazyn/{id}", JsonHttp.Obsluga(s, s.NastepnyStatus));
        }

        private static string Pole(JObject o, string nazwa) => (string)o?[nazwa];

        /// <summary>Filtr: niepuste pola OrderNb, CompanyName, OrderType muszą się zgadzać.</summary>
        private static bool Pasuje(JObject o, JObject filtr) =>
            Filtry.All(p => string.IsNullOrEmpty(Pole(filtr, p)) || string.Equals(Pole(filtr, p), Pole(o, p), StringComparison.OrdinalIgnoreCase));

        private sealed class Stan
        {
            private readonly string _login, _haslo, _adresSledzenia;
            public readonly Dictionary<string, DateTimeOffset> Tokeny = new Dictionary<string, DateTimeOffset>();
            public readonly List<JObject> Zamowienia;

            public Stan(JObject seed)
            {
                _login = (string)seed["login"] ?? "";
                _haslo = (string)seed["haslo"] ?? "";
                _adresSledzenia = (string)seed["adresSledzenia"] ?? "";
                Zamowienia = seed["zamowienia"]?.Children<JObject>().ToList() ?? new List<JObject>();
            }

            public (int, JToken) Zaloguj(HttpContext c, JToken j)
            {
                if (Pole(j as JObject, "Login") != _login || Pole(j as JObject, "Password") != _haslo)
                    return JsonHttp.Blad(401, "Nieprawidłowy login lub hasło");
                string token = Guid.NewGuid().ToString("N");
                Tokeny[token] = DateTimeOffset.UtcNow.AddHours(1);
                return (200, new JObject { ["Token"] = token });
            }

            /// <summary>{SendToWms, Location, Orders[]}: bez powtórzonych numerów → każde dostaje Id i status NEW; inaczej 400 i nic.</summary>
            public (int, JToken) Utworz(HttpContext c, JToken j)
            {
                var nowe = j["Orders"].Children<JObject>().ToList();
                var bledy = nowe.Where(o => Zamowienia.Concat(nowe.TakeWhile(x => x != o)).Any(x => Pole(x, "OrderNb") == Pole(o, "OrderNb")
                        && string.Equals(Pole(x, "CompanyName") ?? "", Pole(o, "CompanyName") ?? "", StringComparison.OrdinalIgnoreCase)))
                    .Select(o => "Zamówienie " + Pole(o, "OrderNb") + " już istnieje").ToList();
                if (bledy.Count > 0) return JsonHttp.Blad(400, string.Join("; ", bledy));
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
                        foreach (JObject l in o["EspOrderLines"])
                            l["RealizedQty"] = l["Qty"];
                        o["Status"] = "REALIZED";
                        break;
                    case "REALIZED":
                        // The tracking number is made from the order Id, so Id 42 gives
                        // ES000000042, and the URL is the seeded address with that number
                        // appended. A real warehouse gets both from the carrier.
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
