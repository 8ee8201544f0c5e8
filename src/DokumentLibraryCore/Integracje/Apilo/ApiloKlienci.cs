/*
 * Keeps one ApiloClient per distinct account configuration, built lazily under a lock and reused
 * on later calls. The cache key combines the account id, base URL, client id, per-minute limit and
 * a value derived from the secret by BaselinkerKlienci.Skrot. Each cached client logs through a
 * PrzelaczalnyLog, whose target is reset to the caller's sink on every Pobierz. Three internal
 * hooks can replace the HTTP handler, adjust options and supply the token store. Wyczysc disposes
 * and forgets every cached client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using DokumentLibraryCore.Integracje.Baselinker;
using IntegrationClients.Apilo;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Apilo
{
    public static class ApiloKlienci
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Each client is stored with the log it was built with, so a later caller can redirect
        /// output without rebuilding the client.
        /// </summary>
        private static readonly Dictionary<string, (ApiloClient client, PrzelaczalnyLog log)> _klienci
            = new Dictionary<string, (ApiloClient, PrzelaczalnyLog)>();

        /// <summary>
        /// When null, the client gets a null handler argument.
        /// </summary>
        internal static Func<HttpMessageHandler> FabrykaHandlera { get; set; }
        internal static Action<ApiloClientOptions> KonfigurujOpcje { get; set; }
        /// <summary>
        /// When null, tokens are stored through KontoTokenStore over the ERP account repository.
        /// </summary>
        internal static Func<Konto, ITokenStore> FabrykaMagazynuTokenow { get; set; }

        public static ApiloClient Pobierz(Konto konto, ILogSink log)
        {
            if (string.IsNullOrWhiteSpace(konto.BaseUrl))
                throw new InvalidOperationException("Konto '" + konto.Nazwa +
                    "' nie ma adresu instancji Apilo (Ikn_BaseUrl, np. https://firma.apilo.com/rest/).");
            if (string.IsNullOrWhiteSpace(konto.ClientId) || string.IsNullOrEmpty(konto.ClientSecret))
                throw new InvalidOperationException("Konto '" + konto.Nazwa +
                    "' nie ma danych aplikacji Apilo (Ikn_ClientId / Ikn_ClientSecret).");

            // Changing any part yields a new key and a new client, while the old entry stays
            // cached until Wyczysc.
            var klucz = konto.Id + "|" + konto.BaseUrl + "|" + konto.ClientId + "|" + konto.LimitNaMin
                      + "|" + BaselinkerKlienci.Skrot(konto.ClientSecret);
            lock (_lock)
            {
                if (!_klienci.TryGetValue(klucz, out var para))
                {
                    var przelaczalny = new PrzelaczalnyLog();
                    var opcje = new ApiloClientOptions
                    {
                        BaseUrl      = konto.BaseUrl.Trim(),
                        ClientId     = konto.ClientId.Trim(),
                        ClientSecret = konto.ClientSecret,
                        LogSink      = przelaczalny,
                    };
                    // Null, zero or negative limits leave the option's default rate.
                    if (konto.LimitNaMin.HasValue && konto.LimitNaMin.Value > 0)
                        opcje.RequestsPerMinute = konto.LimitNaMin.Value;
                    // Runs after the account values are applied, so it can override them.
                    KonfigurujOpcje?.Invoke(opcje);

                    ITokenStore magazyn = FabrykaMagazynuTokenow != null
                        ? FabrykaMagazynuTokenow(konto)
                        : new KontoTokenStore(KontoRepo.ZErp(), konto.Id);

                    para = (new ApiloClient(opcje, magazyn, FabrykaHandlera?.Invoke()), przelaczalny);
                    _klienci[klucz] = para;
                }
                // Set on cache hits too, so output goes to the sink of the most recent caller of
                // this shared client.
                para.log.Cel = log;
                return para.client;
            }
        }

        internal static void Wyczysc()
        {
            lock (_lock)
            {
                foreach (var para in _klienci.Values)
                    para.client.Dispose();
                _klienci.Clear();
            }
        }
    }
}
