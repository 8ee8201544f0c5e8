// Zastępczy serwer Apilo REST (stand-in for the Apilo service) pod /apilo/rest/: tokeny OAuth za kod autoryzacji
// i refresh token, słowniki, zamówienia (filtr, sortowanie, strony), statusy, notatki, przesyłki, pliki i dokumenty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class Apilo
    {
        private static readonly string[] Slowniki = { "status", "payment", "carrier", "carrier-account", "platform", "documents" };

        public static void Mapuj(WebApplication app, JObject seed)
        {
            var s = new Stan(seed);
            const string P = "/apilo/rest";
            app.Use(async (c, next) =>
            {
                bool wazny;
                lock (s) wazny = !c.Request.Path.StartsWithSegments(P + "/api") || s.DostepWazny(c);
                if (wazny) await next();
                else await JsonHttp.Odpowiedz(c, JsonHttp.Blad(401, "Unauthorized: brak albo nieważny token dostępu"));
            });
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
            private readonly string _clientId, _clientSecret;
            private readonly TimeSpan _waznoscAccess, _waznoscRefresh;
            private readonly HashSet<string> _kody;
            private readonly Dictionary<string, DateTimeOffset> _access = new Dictionary<string, DateTimeOffset>();
            private readonly Dictionary<string, DateTimeOffset> _refresh = new Dictionary<string, DateTimeOffset>();
            private readonly List<JObject> _zamowienia;
            private readonly Dictionary<string, List<JObject>> _przesylki = new Dictionary<string, List<JObject>>();
            private readonly Dictionary<string, List<JObject>> _dokumenty = new Dictionary<string, List<JObject>>();
            private readonly HashSet<string> _pliki = new HashSet<string>();
            private int _ostatnieId;
            public readonly JObject Konto;
            public readonly Dictionary<string, JArray> Slowniki = new Dictionary<string, JArray>();

            public Stan(JObject seed)
            {
                _clientId = (string)seed["clientId"] ?? "";
                _clientSecret = (string)seed["clientSecret"] ?? "";
                _kody = new HashSet<string>(seed["kodyAutoryzacji"]?.Values<string>() ?? Enumerable.Empty<string>());
                _waznoscAccess = TimeSpan.FromSeconds((double?)seed["waznoscAccessSek"] ?? 21 * 86400);
                _waznoscRefresh = TimeSpan.FromSeconds((double?)seed["waznoscRefreshSek"] ?? 60 * 86400);
                Konto = (JObject)seed["konto"] ?? new JObject();
                foreach (var nazwa in Apilo.Slowniki) Slowniki[nazwa] = (JArray)seed["slowniki"]?[nazwa] ?? new JArray();
                _zamowienia = seed["zamowienia"]?.Children<JObject>().ToList() ?? new List<JObject>();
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

            public bool DostepWazny(HttpContext c)
            {
                string naglowek = c.Request.Headers.Authorization;
                return naglowek != null && naglowek.StartsWith("Bearer ")
                       && _access.TryGetValue(naglowek.Substring(7).Trim(), out var wygasa) && wygasa > DateTimeOffset.UtcNow;
            }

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
                _access[access] = teraz + _waznoscAccess;
                _refresh[refresh] = teraz + _waznoscRefresh;
                return (201, new JObject
                {
                    ["accessToken"] = access, ["accessTokenExpireAt"] = Data(teraz + _waznoscAccess),
                    ["refreshToken"] = refresh, ["refreshTokenExpireAt"] = Data(teraz + _waznoscRefresh),
                });
            }

            /// <summary>GET api/orders/?orderStatus&amp;updatedAfter&amp;sort&amp;offset&amp;limit</summary>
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
                string sort = q["sort"].FirstOrDefault() ?? "orderedAtAsc";
                string pole = sort.EndsWith("Desc") ? sort.Substring(0, sort.Length - 4) : sort.EndsWith("Asc") ? sort.Substring(0, sort.Length - 3) : "";
                if (pole != "orderedAt" && pole != "createdAt" && pole != "updatedAt") return JsonHttp.Blad(400, "Nieznane sortowanie: " + sort);
                Func<JObject, DateTimeOffset> klucz = o => o[pole].ToObject<DateTimeOffset>();
                l = sort.EndsWith("Desc") ? l.OrderByDescending(klucz).ThenBy(o => (string)o["id"]) : l.OrderBy(klucz).ThenBy(o => (string)o["id"]);
                var wszystkie = l.ToList();
                int offset = int.TryParse(q["offset"], out int of) ? Math.Max(0, of) : 0;
                int limit = int.TryParse(q["limit"], out int li) ? Math.Clamp(li, 1, 512) : 128;
                var strona = wszystkie.Skip(offset).Take(limit).ToList();
                return (200, new JObject
                {
                    ["orders"] = new JArray(strona), ["totalCount"] = wszystkie.Count,
                    ["currentOffset"] = offset, ["pageResultCount"] = strona.Count,
                });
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
                var sh = new JObject
                {
                    ["id"] = ++_ostatnieId, ["idExternal"] = j["idExternal"], ["tracking"] = j["tracking"],
                    ["carrierProviderId"] = przewoznik, ["postDate"] = j["postDate"] ?? Data(DateTimeOffset.UtcNow),
                    ["media"] = (string)j["media"] ?? Guid.NewGuid().ToString(),
                };
                Przesylki((string)o["id"]).Add(sh);
                Zmieniono(o);
                return (201, sh);
            }

            public (int, JToken) DodajPlik(HttpContext c, JToken j)
            {
                var bajty = (byte[])c.Items[JsonHttp.Bajty];
                if (bajty.Length == 0) return JsonHttp.Blad(400, "Pusty plik");
                string uuid = Guid.NewGuid().ToString();
                _pliki.Add(uuid);
                return (201, new JObject
                {
                    ["uuid"] = uuid, ["name"] = c.Request.GetTypedHeaders().ContentDisposition?.FileName.Value?.Trim('"'),
                    ["type"] = c.Request.ContentType, ["size"] = bajty.Length,
                    ["expiresAt"] = Data(DateTimeOffset.UtcNow.AddDays(1)),
                });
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

    /// <summary>Wspólna obsługa żądań JSON usług zastępczych: odczyt treści, blokada stanu, odpowiedź.</summary>
    internal static class JsonHttp
    {
        /// <summary>Klucz HttpContext.Items z surową treścią żądania (byte[]).</summary>
        public const string Bajty = "tresc";

        public static (int, JToken) Blad(int status, string komunikat) => (status, new JObject { ["message"] = komunikat });

        public static string Trasa(HttpContext c, string nazwa) => Convert.ToString(c.Request.RouteValues[nazwa]);

        /// <summary>Czyta treść (JSON, gdy jest), wywołuje obsługę pod blokadą stanu i wysyła jej wynik.</summary>
        public static RequestDelegate Obsluga(object stan, Func<HttpContext, JToken, (int, JToken)> obsluga) => async c =>
        {
            var pamiec = new MemoryStream();
            await c.Request.Body.CopyToAsync(pamiec);
            c.Items[Bajty] = pamiec.ToArray();
            JToken tresc = null;
            if (pamiec.Length > 0 && (c.Request.ContentType ?? "").Contains("json"))
            {
                try
                {
                    using var czytnik = new JsonTextReader(new StreamReader(new MemoryStream(pamiec.ToArray()))) { DateParseHandling = DateParseHandling.None };
                    tresc = JToken.ReadFrom(czytnik);
                }
                catch (JsonException ex)
                {
                    await Odpowiedz(c, Blad(400, "Nieprawidłowy JSON: " + ex.Message));
                    return;
                }
            }
            (int, JToken) wynik;
            lock (stan) wynik = obsluga(c, tresc);
            await Odpowiedz(c, wynik);
        };

        public static Task Odpowiedz(HttpContext c, (int Status, JToken Tresc) wynik)
        {
            c.Response.StatusCode = wynik.Status;
            if (wynik.Tresc == null) return Task.CompletedTask;
            c.Response.ContentType = "application/json; charset=utf-8";
            return c.Response.WriteAsync(wynik.Tresc.ToString(Formatting.None));
        }
    }
}
