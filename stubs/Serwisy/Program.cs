// Zastępczy serwer usług Baselinker, Apilo, Easyship i iPos (usług zewnętrznych, niedostępnych tutaj):
// jeden mały program WWW na 127.0.0.1, który obsługuje tylko wywołania zamienników klientów ze stubs/,
// na stanie w pamięci wczytanym z pliku startowego (seed.json: sekcje baselinker, apilo, easyship, ipos).
// Uruchomienie: dotnet run --project stubs/Serwisy -- --port 5080 --seed stubs/Serwisy/seed.json
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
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
}
