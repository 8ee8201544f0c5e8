/*
 * Keeps one shared BaselinkerClient per account configuration in a static dictionary guarded by a
 * lock. The key is built from the account id, base URL, per-minute limit and a hash of the trimmed
 * token, so a change to any of these creates and caches a new client, and the earlier one stays in
 * the dictionary. Every call, including a cache hit, points the client's switchable log at the
 * caller's sink. Optional hooks can adjust the options and supply the HTTP handler before a client
 * is constructed, and Wyczysc disposes and forgets all cached clients.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using IntegrationClients.Baselinker;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    public static class BaselinkerKlienci
    {
        /// <summary>Jeden klient per konto (Id + endpoint + limit + skrót tokenu). Limit RPM z opcji klienta.
        /// Log per wywołanie przez <see cref="PrzelaczalnyLog"/>.</summary>
        public static BaselinkerClient Pobierz(Konto konto, IntegrationClients.Http.ILogSink log)
        {
            // Trim defensywnie.
            string token = (konto.ClientSecret ?? "").Trim();
            // A null or whitespace-only secret is rejected before the cache is touched, so no
            // client is ever built with a blank token.
            if (token.Length == 0) throw new InvalidOperationException("Konto '" + konto.Nazwa + "' nie ma tokenu Baselinker (Ikn_ClientSecret).");
            // Null parts concatenate as empty text. For example, Id 7 with no BaseUrl and no limit
            // gives "7|||" followed by the 16-character hash.
            string klucz = konto.Id + "|" + konto.BaseUrl + "|" + konto.LimitNaMin + "|" + Skrot(token);
            lock (_lock)
            {
                if (!_klienci.TryGetValue(klucz, out var pozycja))
                {
                    var przelaczalnyLog = new PrzelaczalnyLog();
                    var opcje = new BaselinkerClientOptions { LogSink = przelaczalnyLog };
                    if (!string.IsNullOrWhiteSpace(konto.BaseUrl)) opcje.Endpoint = konto.BaseUrl.Trim();
                    // A zero or negative limit leaves the client's default rate.
                    if (konto.LimitNaMin.HasValue && konto.LimitNaMin.Value > 0) opcje.RequestsPerMinute = konto.LimitNaMin.Value;
                    // The hook runs after the account values are applied, so it can override them.
                    KonfigurujOpcje?.Invoke(opcje);
                    pozycja = (new BaselinkerClient(token, opcje, FabrykaHandlera?.Invoke()), przelaczalnyLog);
                    _klienci[klucz] = pozycja;
                }
                // The sink is reassigned on every call, including cache hits. Everyone holding
                // this client therefore logs to whichever sink the most recent caller passed.
                pozycja.Log.Cel = log;
                return pozycja.Klient;
            }
        }

        // Wyłącznie dla testów: fabryka HttpMessageHandler, modyfikacja opcji klienta oraz reset puli.
        internal static Func<System.Net.Http.HttpMessageHandler> FabrykaHandlera { get; set; }
        internal static Action<BaselinkerClientOptions> KonfigurujOpcje { get; set; }

        /// <summary>
        /// Each cached client is disposed before the dictionary is emptied, under the same lock
        /// that Pobierz uses.
        /// </summary>
        internal static void Wyczysc() { lock (_lock) { foreach (var (klient, _) in _klienci.Values) klient.Dispose(); _klienci.Clear(); } }

        /// <summary>SHA256, 16 znaków Base64 - token jako część klucza nigdy w logu.</summary>
        internal static string Skrot(string tekst)
        {
            // The 32-byte hash encodes to 44 Base64 characters, and only the first 16 are kept for
            // the key.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(tekst))).Substring(0, 16);
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Each client is stored with its log wrapper, so later calls can retarget the log without
        /// rebuilding the client.
        /// </summary>
        private static readonly Dictionary<string, (BaselinkerClient Klient, PrzelaczalnyLog Log)> _klienci = new Dictionary<string, (BaselinkerClient, PrzelaczalnyLog)>();
    }
}
