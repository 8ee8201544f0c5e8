using System;
using System.Collections.Generic;
using Erp = global::DokumentLibraryCore.Erp;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Wszystko czego potrzebuje schemat integracyjny: odczytany schemat, załadowane konto (z tokenami), połączony log,
    /// parametry i dwa wyniki – dziennik programu (<c>Log.LogAdd</c>) oraz wiersz listy wyników
    /// (<c>Erp.ERP.ResultsList</c>). 
    /// </summary>
    public sealed class IntegracjaKontekst
    {
        /// <summary>
        /// Private: only Utworz builds a context, and only after every check below has passed.
        /// </summary>
        private IntegracjaKontekst(SchematKontekst schemat, string system, Konto konto, SchematKonfig parametry, IntegracjaLog log)
        {
            Schemat = schemat;
            System = system;
            Konto = konto;
            Parametry = parametry;
            Log = log;
        }

        public SchematKontekst Schemat { get; }

        public string System { get; }

        public Konto Konto { get; }

        public SchematKonfig Parametry { get; }

        public IntegracjaLog Log { get; }

        ///<summary>Do testów jednostkowych: używane zamiast sięgania do bazy/Log.conn. Normalnie nie ustawiane przez nikogo w produkcie.</summary>
        public static Func<string, Konto> PobierzKontoDlaTestow { get; set; }

        ///<summary>Jw dla logu.</summary>
        public static Func<Microsoft.Data.SqlClient.SqlConnection> PolaczenieLoguDlaTestow { get; set; }

        /// <summary>
        /// Ładuje konto wskazane w parametrach schematu (<c>Konto=</c>) i łączy je z parametrami schematu.
        /// <c>null</c> (i komunikat do Logu oraz listy wyników) gdy brak wskazania w schemacie, konto nieistniejące,
        /// jego system różny od obsługiwanego przez schemat lub konto nieaktywne.
        /// </summary>
        public static IntegracjaKontekst Utworz(SchematKontekst ctx, string system)
        {
            // Konto reads as "" when the key is missing or has an empty value, so one test covers
            // both cases.
            var schemat = SchematKonfig.Z(ctx.Schemat);
            var nazwaKonta = schemat.Konto;
            if (nazwaKonta == "")
            {
                Zglos(ctx, "Schemat typu " + system + " wymaga w Isc_Parm wpisu Konto=<nazwa konta z dbo.ApiIntegracjeKonta>.");
                return null;
            }
            Konto konto;
            try
            {
                // The test hook takes precedence. Otherwise the account is read through the engine
                // connection.
                var pobierz = PobierzKontoDlaTestow ?? (n => KontoRepo.ZErp().Pobierz(n));
                konto = pobierz(nazwaKonta);
            }
            catch (Exception e)
            {
                Zglos(ctx, "Nie udało się odczytać konta '" + nazwaKonta + "' (czy w bazie są tabele z sql\\integracje-wspolne.sql?): " + e.Message);
                return null;
            }
            if (konto == null)
            {
                Zglos(ctx, "Konto integracji '" + nazwaKonta + "' nie istnieje w dbo.ApiIntegracjeKonta.");
                return null;
            }
            // Compared case-insensitively, so the account and the schema may spell the system
            // differently.
            if (!string.Equals(konto.System, system, StringComparison.OrdinalIgnoreCase))
            {
                Zglos(ctx, "Konto '" + nazwaKonta + "' jest kontem systemu " + konto.System + ", a schemat jest typu " + system + ".");
                return null;
            }
            if (!konto.Aktywne)
            {
                Zglos(ctx, "Konto '" + nazwaKonta + "' jest nieaktywne (Ikn_Aktywne = 0).");
                return null;
            }
            // Only non-empty values are passed to the log as sekrety.
            var sekrety = new List<string>();
            if (!string.IsNullOrEmpty(konto.ClientSecret))
            {
                sekrety.Add(konto.ClientSecret);
            }
            if (!string.IsNullOrEmpty(konto.Tokeny.AccessToken))
            {
                sekrety.Add(konto.Tokeny.AccessToken);
            }
            if (!string.IsNullOrEmpty(konto.Tokeny.RefreshToken))
            {
                sekrety.Add(konto.Tokeny.RefreshToken);
            }
            // Erp.conn is read only when the log invokes this factory, not here. It throws if the
            // engine connection is null at that moment.
            var polaczenie = PolaczenieLoguDlaTestow ?? (() => Erp.conn
                ?? throw new InvalidOperationException("Brak Erp.conn"));
            // zamykaj is true only for the test connection, so the engine connection is never
            // closed by the log.
            var log = new IntegracjaLog(polaczenie, system, konto.Id, ctx.Schemat.Isc_Id,
                zamykaj: PolaczenieLoguDlaTestow != null, sekrety: sekrety);
            // Schema parameters override account parameters with the same key.
            return new IntegracjaKontekst(ctx, system, konto, SchematKonfig.Polacz(konto.Parametry, schemat), log);
        }

        /// <summary>
        /// Wynik użytkownikowi: dziennik programu, wiersz listy wyników (obiektId/nazwa to użyte konto)
        /// i wpis "SCHEMAT" w logu integracji.
        /// </summary>
        public void Wynik(string komunikat, int blad = 0, int noweId = 0, string info = "")
        {
            Zglos(Schemat, komunikat, blad, noweId, info, Konto.Id, Konto.Nazwa);
            // A message goes into exactly one of response or blad, depending on whether blad is
            // zero.
            Log.Zapisz("SCHEMAT", response: blad == 0 ? komunikat : null, blad: blad != 0 ? komunikat : null);
        }

        /// <summary>
        /// blad defaults to 1, so every message from Utworz counts as an error.
        /// </summary>
        private static void Zglos(SchematKontekst ctx, string komunikat, int blad = 1, int noweId = 0, string info = "", int obiektId = 0, string obiektNazwa = "")
        {
            // Level 4 for errors and 3 otherwise.
            global::DokumentLibraryCore.Log.LogAdd("Integracja [" + ctx.Schemat.Isc_Name + "]: " + komunikat, blad != 0 ? 4 : 3);
            // When there is no ERP or no results list, the row is skipped without an error.
            Erp.ERP?.ResultsList?.AddInfo(obiektId, 0, obiektNazwa, komunikat, noweId, info, blad);
        }
    }
}
