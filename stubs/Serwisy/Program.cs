// Zastępczy serwer usług Baselinker, Apilo, Easyship i iPos (usług zewnętrznych, niedostępnych tutaj):
// jeden mały program WWW na 127.0.0.1, który obsługuje tylko wywołania zamienników klientów ze stubs/,
// na stanie w pamięci wczytanym z pliku startowego (seed.json: sekcje baselinker, apilo, easyship, ipos).
// Uruchomienie: dotnet run --project stubs/Serwisy -- --port 5080 --seed stubs/Serwisy/seed.json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class SerwisyHost
    {
        /// <summary>Startuje serwer na podanym porcie (0 = wolny) ze stanem z pliku seed; adres w <see cref="Adres"/>.</summary>
        public static WebApplication Start(int port, string seedPath)
        {
            var seed = JObject.Parse(File.ReadAllText(seedPath));
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:" + port);
            Baselinker.Mapuj(app, (JObject)seed["baselinker"] ?? new JObject());
            Apilo.Mapuj(app, (JObject)seed["apilo"] ?? new JObject());
            Easyship.Mapuj(app, (JObject)seed["easyship"] ?? new JObject());
            IPos.Mapuj(app, (JObject)seed["ipos"] ?? new JObject());
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>Adres bazowy uruchomionego serwera, np. http://127.0.0.1:5080</summary>
        public static string Adres(WebApplication app) =>
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

        public static void Main(string[] args)
        {
            int port = 5080;
            string seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--seed") seed = args[i + 1];
            }
            var app = Start(port, seed);
            Console.WriteLine("Serwisy: " + Adres(app));
            app.WaitForShutdown();
        }
    }

    /// <summary>Wspólna obsługa żądań JSON usług zastępczych: odczyt treści, blokada stanu, odpowiedź, token Bearer.</summary>
    internal static class JsonHttp
    {
        /// <summary>Klucz HttpContext.Items z surową treścią żądania (byte[]).</summary>
        public const string Bajty = "tresc";

        public static (int, JToken) Blad(int status, string komunikat) => (status, new JObject { ["message"] = komunikat });

        public static string Trasa(HttpContext c, string nazwa) => Convert.ToString(c.Request.RouteValues[nazwa]);

        /// <summary>Żądania pod prefiksem wymagają nagłówka "Bearer token" z tokenem ze słownika, jeszcze ważnym; inaczej 401.</summary>
        public static void WymagajTokenu(WebApplication app, string prefiks, object stan, Dictionary<string, DateTimeOffset> tokeny, string komunikat) =>
            app.Use(async (c, next) =>
            {
                string naglowek = c.Request.Headers.Authorization;
                bool wazny;
                lock (stan) wazny = !c.Request.Path.StartsWithSegments(prefiks) || naglowek != null && naglowek.StartsWith("Bearer ")
                    && tokeny.TryGetValue(naglowek.Substring(7).Trim(), out var wygasa) && wygasa > DateTimeOffset.UtcNow;
                if (wazny) await next();
                else await Odpowiedz(c, Blad(401, komunikat));
            });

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
                    pamiec.Position = 0;
                    using var czytnik = new JsonTextReader(new StreamReader(pamiec)) { DateParseHandling = DateParseHandling.None };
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
