/*
 * Runs one Baselinker job for a schema. It builds the "BASELINKER" integration context, reads the
 * Zadanie parameter, finds the handler in a case-insensitive table, fetches the account's cached
 * client with the context log attached, and calls the handler. A missing or unknown task, a
 * missing token, an API error and a transport error are each reported through Wynik with 1 and
 * make the method return 0. Other exceptions propagate to the caller. A new job is added as a
 * Zadanie-shaped method plus one table entry.
 */
using System;
using System.Collections.Generic;
using IntegrationClients.Baselinker;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Router schematu Baselinker: Zadanie= z Isc_Parm wybiera metodę.</summary>
    public sealed class BaselinkerRouter : ISchematHandler
    {
        private readonly SchematKontekst _ctx;

        public BaselinkerRouter(SchematKontekst ctx) { _ctx = ctx; }

        public int Wykonaj(string parms, int impRecordId)
        {
            // A null context ends the run with 0 and writes no result message.
            var k = IntegracjaKontekst.Utworz(_ctx, "BASELINKER");
            if (k == null) return 0;

            string zadanie = k.Parametry.Tekst("Zadanie", "");
            // Both messages list every registered task name to guide configuration.
            if (zadanie == "") { k.Wynik("Brak parametru Zadanie= w Isc_Parm schematu. Dostępne: " + string.Join(", ", Zadania.Keys) + ".", 1, 0, ""); return 0; }
            if (!Zadania.TryGetValue(zadanie, out var handler)) { k.Wynik("Nieznane zadanie Baselinker '" + zadanie + "'. Dostępne: " + string.Join(", ", Zadania.Keys) + ".", 1, 0, ""); return 0; }

            BaselinkerClient klient;
            // Only InvalidOperationException is caught here, which Pobierz throws for an empty
            // token.
            try { klient = BaselinkerKlienci.Pobierz(k.Konto, k.Log); }
            catch (InvalidOperationException ex) { k.Wynik(ex.Message, 1, 0, ""); return 0; }

            // The handler's return value becomes the result. With a null ErrorCode and an empty
            // ErrorMessage, a method M is reported as "Baselinker M: błąd".
            try { return handler(k, klient); }
            catch (BaselinkerApiException ex) { k.Wynik("Baselinker " + ex.Method + ": " + (ex.ErrorCode ?? "błąd") + (string.IsNullOrEmpty(ex.ErrorMessage) ? "" : " - " + ex.ErrorMessage), 1, 0, ""); return 0; }
            catch (ApiTransportException ex) { k.Wynik(ex.Message, 1, 0, ""); return 0; }
        }

        /// <summary>
        /// Blocks on the status-list call through WaitResult, then reports and returns the number
        /// of statuses.
        /// </summary>
        private static int Ping(IntegracjaKontekst k, BaselinkerClient klient)
        {
            var statusy = klient.GetOrderStatusListAsync().WaitResult();
            k.Wynik("Połączenie z Baselinker OK: " + statusy.Count + " statusów zamówień", 0, statusy.Count, "konto " + k.Konto.Nazwa);
            return statusy.Count;
        }

        /// <summary>
        /// Lookups ignore case, so "ping" selects PING. The table is static and shared by every
        /// router instance.
        /// </summary>
        public static Dictionary<string, Zadanie> Zadania { get; } = new Dictionary<string, Zadanie>(StringComparer.OrdinalIgnoreCase)
        {
            ["PING"] = Ping,
            ["SLOWNIKI"] = BaselinkerZadania.Slownikowe,
            ["ZDARZENIA"] = BaselinkerZadania.Zdarzenia,
            ["STATUSY_LISTY"] = BaselinkerZadania.StatusyListy,
            ["FAKTURY"] = BaselinkerZadania.Faktury,
            ["ZAMOWIENIA"] = BaselinkerZamowienia.Zamowienia,
            ["ANULOWANIA"] = BaselinkerZdarzeniaZamowien.Anulowania,
            ["PRZESYLKI"] = BaselinkerZdarzeniaZamowien.Przesylki,
            ["TOWARY"] = BaselinkerTowary.Towary,
            ["STANY"] = BaselinkerTowary.Stany,
            ["CENY"] = BaselinkerTowary.Ceny,
        };

        /// <summary>
        /// Every task receives the prepared context and a client already bound to the account, and
        /// its integer result is returned by Wykonaj.
        /// </summary>
        public delegate int Zadanie(IntegracjaKontekst kontekst, BaselinkerClient klient);
    }
}
