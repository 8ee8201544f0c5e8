// Zastępczy serwer Apilo REST (stand-in for the Apilo service) pod /apilo/rest/: tokeny OAuth za kod autoryzacji
// i refresh token, słowniki, zamówienia (filtr, strony wg updatedAt), statusy, notatki, przesyłki, pliki i dokumenty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class Apilo
    {
        public static void Mapuj(WebApplication app, JObject seed)
        {
            // All tokens, orders, shipments, files and documents live only in this in-memory Stan,
            // so everything is lost when the process stops, unlike the real service, which keeps
            // its data.
            var s = new Stan(seed);
            const string P = "/apilo/rest";
            JsonHttp.WymagajTokenu(app, P + "/api", s, s.Access, "Unauthorized: brak albo nieważny token dostępu");
            app.MapPost(P + "/auth/token/", JsonHttp.Obsluga(s, s.Token));
            app.MapGet(P + "/api/whoami/", JsonHttp.Obsluga(s, (c, j) => (200, new JObject { ["content"] = new JArray(s.Konto) })));
            app.MapGet(P + "/api/orders/{slownik}/map/", JsonHttp.Obsluga(s, (c, j) =>
                s.Slowniki.TryGetValue(JsonHttp.Trasa(c, "slownik"), out var lista) ? (200, lista) : JsonHttp.Blad(404, "Nieznany słownik")));
            app.MapGet(P + "/api/orders/", JsonHttp.Obsluga(s, s.Lista));
            app.MapPut(P + "/api/orders/{id}/status/", JsonHttp.Obsluga(s, s.ZmienStatus));
            app.MapPost(P + "/api/orders/{id}/note/", JsonHttp.Obsluga(s, s.DodajNotatke));
            app.MapGet(P + "/api/orders/{id}/shipment/", JsonHttp.Obsluga(s, (c, j) => s.Zamowienie(c, out _) is { } b ? b
                : (200, new JArray(s.Przesylki(JsonHttp.Trasa(c, "id"))))));
            app.MapPost(P + "/api/orders/{id}/shipment/", JsonHttp.Obsluga(s, s.DodajPrzesylke));
            app.MapPost(P + "/api/media/", JsonHttp.Obsluga(s, s.DodajPlik));
            app.MapPost(P + "/api/orders/{id}/documents/", JsonHttp.Obsluga(s, s.DodajDokument));
        }

        private sealed class Stan
        {
            private static readonly TimeSpan WaznoscAccess = TimeSpan.FromDays(21), WaznoscRefresh = TimeSpan.FromDays(60);
            private readonly string _clientId, _clientSecret;
            private readonly HashSet<string> _kody;
            public readonly Dictionary<string, DateTimeOffset> Access = new Dictionary<string, DateTimeOffset>();
            private readonly Dictionary<string, DateTimeOffset> _refresh = new Dictionary<string, DateTimeOffset>();
            private readonly List<JObject> _zamowienia;
            private readonly Dictionary<string, List<JObject>> _przesylki = new Dictionary<string, List<JObject>>();
            private readonly Dictionary<string, List<JObject>> _dokumenty = new Dictionary<string, List<JObject>>();
            private readonly HashSet<string> _pliki = new HashSet<string>();
            private int _ostatnieId;
            public readonly JObject Konto;
            public readonly Dictionary<string, JArray> Slowniki;

            public Stan(JObject seed)
            {
                _clientId = (string)seed["clientId"] ?? "";
                _clientSecret = (string)seed["clientSecret"] ?? "";
                _kody = new HashSet<string>(seed["kodyAutoryzacji"]?.Values<string>() ?? Enumerable.Empty<string>());
                Konto = (JObject)seed["konto"] ?? new JObject();
                Slowniki = ((JObject)seed["slowniki"] ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (JArray)p.Value);
                _zamowienia = seed["zamowienia"]?.Children<JObject>().ToList() ?? new List<JObject>();
                // Seeded orders without dates get invented timestamps one minute apart that end
                // just before startup; with three orders they get now−3, now−2 and now−1 minutes.
                // Real orders carry their own dates.
                var start = DateTimeOffset.UtcNow.AddMinutes(-_zamowienia.Count);
                for (int i = 0; i < _zamowienia.Count; i++)
                    foreach (var pole in new[] { "orderedAt", "createdAt", "updatedAt" })
                        if (_zamowienia[i][pole] == null) _zamowienia[i][pole] = Data(start.AddMinutes(i));
                foreach (var p in (JObject)seed["przesylki"] ?? new JObject())
                    foreach (JObject sh in (JArray)p.Value)
                    {
                        sh["id"] = ++_ostatnieId;
                        Przesylki(p.Key).Add(sh);
                    }
            }

            private static string Data(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

            /// <summary>POST auth/token/: Basic clientId:clientSecret, {grantType, token}.</summary>
            public (int, JToken) Token(HttpContext c, JToken j)
            {
                string naglowek = c.Request.Headers.Authorization;
                string oczekiwany = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
                if (naglowek != oczekiwany) return JsonHttp.Blad(401, "Nieprawidłowy Client ID lub Client Secret");
                string rodzaj = (string)j?["grantType"], token = (string)j?["token"] ?? "";
                var teraz = DateTimeOffset.UtcNow;
                if (rodzaj == "authorization_code")
                {
                    if (!_kody.Remove(token)) return JsonHttp.Blad(401, "Kod autoryzacji nieznany albo już użyty");
                }
                else if (rodzaj == "refresh_token")
                {
                    if (!_refresh.TryGetValue(token, out var wygasa) || wygasa <= teraz)
                        return JsonHttp.Blad(401, "Refresh token nieznany albo wygasły");
                    _refresh.Remove(token);
                }
                else return JsonHttp.Blad(400, "Nieznany grantType: " + rodzaj);
                string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
                Access[access] = teraz + WaznoscAccess;
                _refresh[refresh] = teraz + WaznoscRefresh;
                return (201, new JObject
                {
                    ["accessToken"] = access, ["accessTokenExpireAt"] = Data(teraz + WaznoscAccess),
                    ["refreshToken"] = refresh, ["refreshTokenExpireAt"] = Data(teraz + WaznoscRefresh),
                });
            }

            /// <summary>GET api/orders/?orderStatus&amp;updatedAfter&amp;offset&amp;limit, rosnąco wg updatedAt (jak sort=updatedAtAsc klienta).</summary>
            public (int, JToken) Lista(HttpContext c, JToken j)
            {
                var q = c.Request.Query;
                IEnumerable<JObject> l = _zamowienia;
                if (q.ContainsKey("orderStatus"))
                {
                    if (!int.TryParse(q["orderStatus"], out int status)) return JsonHttp.Blad(400, "orderStatus: liczba");
                    l = l.Where(o => (int?)o["status"] == status);
                }
                if (q.ContainsKey("updatedAfter"))
                {
                    if (!DateTimeOffset.TryParse(q["updatedAfter"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var po))
                        return JsonHttp.Blad(400, "updatedAfter: data ISO 8601");
                    l = l.Where(o => o["updatedAt"].ToObject<DateTimeOffset>() > po);
                }
                var wszystkie = l.OrderBy(o => o["updatedAt"].ToObject<DateTimeOffset>()).ThenBy(o => (string)o["id"]).ToList();
                int offset = int.TryParse(q["offset"], out int of) ? Math.Max(0, of) : 0;
                int limit = int.TryParse(q["limit"], out int li) ? Math.Clamp(li, 1, 512) : 128;
                return (200, new JObject { ["orders"] = new JArray(wszystkie.Skip(offset).Take(limit)), ["totalCount"] = wszystkie.Count });
            }

            /// <summary>Zamówienie z trasy; null gdy jest, inaczej odpowiedź 404.</summary>
            public (int, JToken)? Zamowienie(HttpContext c, out JObject zamowienie)
            {
                string id = JsonHttp.Trasa(c, "id");
                zamowienie = _zamowienia.FirstOrDefault(o => (string)o["id"] == id);
                return zamowienie == null ? JsonHttp.Blad(404, "Zamówienie " + id + " nie istnieje") : ((int, JToken)?)null;
            }

            public List<JObject> Przesylki(string orderId) => Lista(_przesylki, orderId);

            private static List<JObject> Lista(Dictionary<string, List<JObject>> d, string klucz) =>
                d.TryGetValue(klucz, out var l) ? l : d[klucz] = new List<JObject>();

            private static bool WSlowniku(JArray slownik, int? id) => slownik.Any(x => (int?)x["id"] == id);

            private static void Zmieniono(JObject o) => o["updatedAt"] = Data(DateTimeOffset.UtcNow);

            public (int, JToken) ZmienStatus(HttpContext c, JToken j)
            {
                if (Zamowienie(c, out var o) is { } brak) return brak;
                int? status = (int?)j?["status"];
                if (!WSlowniku(Slowniki["status"], status)) return JsonHttp.Blad(400, "Nieznany status: " + status);
                if ((int?)o["status"] == status) return (200, new JObject { ["updates"] = 0 });
                o["status"] = status;
                Zmieniono(o);
                return (200, new JObject { ["updates"] = 1 });
            }

            public (int, JToken) DodajNotatke(HttpContext c, JToken j)
            {
                if (Zamowienie(c, out var o) is { } brak) return brak;
                string komentarz = (string)j?["comment"];
                int typ = (int?)j?["type"] ?? 2;
                if (string.IsNullOrWhiteSpace(komentarz) || (typ != 1 && typ != 2)) return JsonHttp.Blad(400, "Wymagane: type (1|2), comment");
                var notatka = new JObject { ["id"] = ++_ostatnieId, ["type"] = typ, ["comment"] = komentarz, ["createdAt"] = Data(DateTimeOffset.UtcNow) };
                ((JArray)(o["orderNotes"] ??= new JArray())).Add(notatka);
                Zmieniono(o);
                return (201, notatka);
            }

            public (int, JToken) DodajPrzesylke(HttpContext c, JToken j)
            {
                if (Zamowienie(c, out var o) is { } brak) return brak;
                int? przewoznik = (int?)j?["carrierProviderId"];
                if (string.IsNullOrWhiteSpace((string)j?["tracking"])) return JsonHttp.Blad(400, "Wymagane: tracking");
                if (przewoznik != null && !WSlowniku(Slowniki["carrier-account"], przewoznik))
                    return JsonHttp.Blad(400, "Nieznany carrierProviderId: " + przewoznik);
                var sh = (JObject)j.DeepClone();
                sh["id"] = ++_ostatnieId;
                Przesylki((string)o["id"]).Add(sh);
                Zmieniono(o);
                return (201, sh);
            }

            public (int, JToken) DodajPlik(HttpContext c, JToken j)
            {
                // The uploaded bytes are only checked for being non-empty and are then dropped,
                // and only the uuid is remembered, so the file cannot be read back, unlike the
                // real media store.
                var bajty = (byte[])c.Items[JsonHttp.Bajty];
                if (bajty.Length == 0) return JsonHttp.Blad(400, "Pusty plik");
                string uuid = Guid.NewGuid().ToString();
                _pliki.Add(uuid);
                return (201, new JObject { ["uuid"] = uuid });
            }

            public (int, JToken) DodajDokument(HttpContext c, JToken j)
            {
                if (Zamowienie(c, out var o) is { } brak) return brak;
                string numer = (string)j?["number"], media = (string)j?["media"];
                int? typ = (int?)j?["type"];
                if (string.IsNullOrWhiteSpace(numer)) return JsonHttp.Blad(400, "Wymagane: number");
                if (!WSlowniku(Slowniki["documents"], typ)) return JsonHttp.Blad(400, "Nieznany typ dokumentu: " + typ);
                if (media == null || !_pliki.Contains(media)) return JsonHttp.Blad(400, "Nieznane media: " + media);
                var dokumenty = Lista(_dokumenty, (string)o["id"]);
                if (dokumenty.Any(d => (string)d["number"] == numer && (int?)d["type"] == typ))
                    return JsonHttp.Blad(409, "Dokument " + numer + " jest już przypisany do zamówienia");
                var dok = (JObject)j.DeepClone();
                dok["id"] = ++_ostatnieId;
                dok["createdAt"] = Data(DateTimeOffset.UtcNow);
                dokumenty.Add(dok);
                Zmieniono(o);
                return (201, dok);
            }
        }
    }

}
