/*
 * Runs one Apilo task for a schema, chosen by the Zadanie parameter. It builds the integration
 * context, looks the task up case-insensitively, fetches the cached client and returns the task's
 * own result. Missing context returns 0 without a message here. Every other handled failure is
 * written through kontekst.Wynik with code 1 and returns 0.
 */
using System;
using System.Collections.Generic;
using IntegrationClients.Apilo;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Apilo
{
    public sealed class ApiloRouter : ISchematHandler
    {
        public delegate int Zadanie(IntegracjaKontekst kontekst, ApiloClient klient);

        /// <summary>
        /// Public and mutable: adding an entry makes a new task name available, and lookup ignores
        /// case, so "ping" matches PING.
        /// </summary>
        public static Dictionary<string, Zadanie> Zadania { get; } = new Dictionary<string, Zadanie>(StringComparer.OrdinalIgnoreCase)
        {
            ["PING"]          = Ping,
            ["SLOWNIKI"]      = ApiloZadania.Slownikowe,
            ["ZAMOWIENIA"]    = ApiloZadania.Zamowienia,
            ["STATUSY_LISTY"] = ApiloZadania.StatusyListy,
            ["FAKTURY"]       = ApiloZadania.Faktury,
            ["PRZESYLKI"]     = ApiloZadania.Przesylki,
        };

        private readonly SchematKontekst _ctx;

        public ApiloRouter(SchematKontekst ctx) { _ctx = ctx; }

        public int Wykonaj(string parms, int impRecordId)
        {
            var kontekst = IntegracjaKontekst.Utworz(_ctx, "APILO");
            if (kontekst == null) return 0;

            var nazwa = kontekst.Parametry.Tekst("Zadanie");
            // An empty name reports the list of available task names.
            if (nazwa == "") { kontekst.Wynik("Brak parametru Zadanie= w Isc_Parm schematu. Dostępne: " +
                string.Join(", ", Zadania.Keys) + ".", 1); return 0; }
            if (!Zadania.TryGetValue(nazwa, out var zadanie))
            {
                kontekst.Wynik("Nieznane zadanie Apilo '" + nazwa + "'. Dostępne: " +
                    string.Join(", ", Zadania.Keys) + ".", 1);
                return 0;
            }

            ApiloClient klient;
            // Only InvalidOperationException is caught here, which covers Pobierz's checks for a
            // missing base URL or credentials.
            try { klient = ApiloKlienci.Pobierz(kontekst.Konto, kontekst.Log); }
            catch (InvalidOperationException ex) { kontekst.Wynik(ex.Message, 1); return 0; }

            // Authorization failures get the WYMAGA_AUTORYZACJI prefix to set them apart.
            // Exception types not listed here propagate to the caller.
            try { return zadanie(kontekst, klient); }
            catch (ApiloAuthException ex) { kontekst.Wynik("WYMAGA_AUTORYZACJI: " + ex.Message, 1); return 0; }
            catch (ApiloApiException ex)
            {
                kontekst.Wynik("Apilo " + ex.Operation + ": HTTP " + ex.HttpStatus +
                    (string.IsNullOrEmpty(ex.ApiMessage) ? "" : " - " + ex.ApiMessage), 1);
                return 0;
            }
            catch (ApiTransportException ex) { kontekst.Wynik(ex.Message, 1); return 0; }
        }

        private static int Ping(IntegracjaKontekst k, ApiloClient klient)
        {
            // WaitResult blocks this thread until the async call finishes. A missing name reports
            // "(bez nazwy)" and a missing client id reports 0.
            var tozsamosc = klient.WhoAmIAsync().WaitResult();
            k.Wynik("Połączenie z Apilo OK: " + (tozsamosc?.Name ?? "(bez nazwy)"), 0,
                tozsamosc?.ClientId ?? 0, "konto " + k.Konto.Nazwa);
            return 1;
        }
    }
}
