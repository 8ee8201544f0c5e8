/*
 * Builds the Easyship export settings from a schema row. Credentials come from the row's
 * Isc_Serwer, Isc_User and Isc_Passwd, or from a named integration account when Konto= is set. The
 * account's parameters are merged with the schema's into _parametry, which every option reads
 * through Parametr. Blad() must be checked after Z before the credentials are used. Klient()
 * returns an EasyshipClient cached in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using DokumentLibraryCore.Integracje;
using IntegrationClients.Easyship;

namespace DokumentLibraryCore.Easyship
{
    /// <summary>
    /// Konfiguracja schematu Easyship. Dane logowania z Isc_Serwer/Isc_User/Isc_Passwd albo,
    /// gdy w Isc_Parm podano Konto=, z konta w dbo.ApiIntegracjeKonta. Parametry schematu
    /// łączone z parametrami konta (SchematKonfig.Polacz).
    /// </summary>
    public sealed class EasyshipKonfig
    {
        /// <summary>
        /// Starts empty and is replaced in Z by the merged account and schema parameters.
        /// </summary>
        private SchematKonfig _parametry = SchematKonfig.Pusta;
        /// <summary>
        /// An empty string means no account problem; Blad() tests it against "".
        /// </summary>
        private string _bladKonta = "";
        private string _isc_DB = "";
        /// <summary>
        /// These initial values are overwritten in Z, which reads each option through Parametr with
        /// the same defaults.
        /// </summary>
        public string BaseUrl { get; private set; } = "";
        public string Login { get; private set; } = "";
        public string Haslo { get; private set; } = "";
        public string Company { get; private set; } = "";
        public string Location { get; private set; } = "PL";
        public bool SendToWms { get; private set; } = true;
        public bool ItemPoEan { get; private set; }     // Item=EAN (domyślnie KOD)
        public string KodCase { get; private set; } = ""; // Case=upper/lower — transformacja kodu
        public string Rezerwacja { get; private set; } = "0";   // Rez=..., domyślnie 0
        public int MaxProb { get; private set; } = 5;        // MaxProb=..., domyślnie 5
        public bool OrderNbZNumeruObcego { get; private set; } = true;  // OrderNb=OBCY (domyślnie) | RO
        /// <summary>
        /// Filled in Z, e.g. "3+7 9" gives {3, 7, 9}; non-numeric pieces are skipped.
        /// </summary>
        public HashSet<int> CodFPl { get; } = new HashSet<int>();  // CodFPl=... — liczby rozdzielone '+' lub spacją
        public string StockLocation { get; private set; } = "";  // StockLocation=...
        public string Kurier { get; private set; } = "";         // Kurier=...
        public string KurierAllegro { get; private set; } = "";  // KurierAllegro=...
        public bool PunktBezMapyBlad { get; private set; } = true; // PunktBezMapy=BLAD (domyślnie) | DOMYSLNY
        public bool DaneZamowienia { get; private set; }         // DaneBL=1
        public int CzekajNaDaneBlMin { get; private set; }       // CzekajBL=min — odkładanie w trybie cyklicznym

        public static EasyshipKonfig Z(dsSchematyImportu.ImportSchematRow schemat)
        {
            // Without an override, the account is read through KontoRepo.
            return Z(schemat, null);
        }

        /// <summary>
        /// pobierzKonto zastępuje odczyt konta z bazy; null — odczyt z dbo.ApiIntegracjeKonta.
        /// </summary>
        public static EasyshipKonfig Z(dsSchematyImportu.ImportSchematRow schemat, Func<string, Konto> pobierzKonto)
        {
            // Schema parameters are parsed first because the account name comes from them.
            SchematKonfig schematowe = SchematKonfig.Z(schemat);
            var k = new EasyshipKonfig
            {
                BaseUrl = Tekst(schemat, "Isc_Serwer"),
                Login = Tekst(schemat, "Isc_User"),
                Haslo = Tekst(schemat, "Isc_Passwd"),
                _isc_DB = Tekst(schemat, "Isc_DB"),
            };

            Konto konto = null;
            string nazwa = schematowe.Konto;
            if (nazwa != "")
            {
                try
                {
                    // The injected lookup replaces the database read. The checks run in order
                    // (missing, system other than EASYSHIP ignoring case, inactive), and the first
                    // failing one sets the message.
                    konto = (pobierzKonto ?? (n => KontoRepo.ZErp().Pobierz(n)))(nazwa);
                    if (konto == null)
                    {
                        k._bladKonta = "Konto integracji '" + nazwa + "' (Konto= w Isc_Parm) nie istnieje w dbo.ApiIntegracjeKonta.";
                    }
                    else if (!string.Equals(konto.System, "EASYSHIP", StringComparison.OrdinalIgnoreCase))
                    {
                        k._bladKonta = "Konto '" + nazwa + "' jest kontem systemu " + konto.System + ", a schemat jest typu Easyship.";
                    }
                    else if (!konto.Aktywne)
                    {
                        k._bladKonta = "Konto '" + nazwa + "' jest nieaktywne.";
                    }
                }
                catch (Exception ex)
                {
                    k._bladKonta = "Nie udało się odczytać konta '" + nazwa + "': " + ex.Message;
                }
                // Przy błędzie konta nie wypełniamy danych logowania — Blad() zwraca komunikat błędu.
                if (konto != null && k._bladKonta == "")
                {
                    // Account credentials fully replace the schema columns; URL and login are
                    // trimmed, the secret is not.
                    k.BaseUrl = (konto.BaseUrl ?? "").Trim();
                    k.Login = (konto.ClientId ?? "").Trim();
                    k.Haslo = konto.ClientSecret ?? "";
                }
            }

            // Parametry schematu łączone z parametrami konta.
            k._parametry = SchematKonfig.Polacz(konto?.Parametry, schematowe);
            k.Company = k.Parametr("Company", "");
            k.Location = k.Parametr("Location", "PL");
            // Any value other than "0" enables sending to WMS.
            k.SendToWms = k.Parametr("SendToWms", "1") != "0";
            k.ItemPoEan = k.Parametr("Item", "KOD").Equals("EAN", StringComparison.OrdinalIgnoreCase);
            // Lower-cased so KodTowaru can match "upper" or "lower"; any other value leaves codes
            // unchanged.
            k.KodCase = k.Parametr("Case", "").ToLowerInvariant();
            // Only "RO" switches to the document number; any other value keeps the foreign number.
            k.OrderNbZNumeruObcego = !k.Parametr("OrderNb", "OBCY").Equals("RO", StringComparison.OrdinalIgnoreCase);
            k.Rezerwacja = k.Parametr("Rez", "0");
            k.StockLocation = k.Parametr("StockLocation", "");
            k.Kurier = k.Parametr("Kurier", "");
            k.KurierAllegro = k.Parametr("KurierAllegro", "");
            k.PunktBezMapyBlad = !k.Parametr("PunktBezMapy", "BLAD").Equals("DOMYSLNY", StringComparison.OrdinalIgnoreCase);
            k.DaneZamowienia = k.Parametr("DaneBL", "0") == "1";
            // Non-numeric or non-positive values keep the defaults, e.g. MaxProb=0 leaves 5 and
            // CzekajBL=abc leaves 0.
            if (int.TryParse(k.Parametr("CzekajBL", "0"), out int czekajMin) && czekajMin > 0) k.CzekajNaDaneBlMin = czekajMin;
            if (int.TryParse(k.Parametr("MaxProb", "5"), out int maxProb) && maxProb > 0) k.MaxProb = maxProb;
            foreach (string cod in k.Parametr("CodFPl", "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(cod, out int fPlId)) k.CodFPl.Add(fPlId);
            }
            return k;
        }

        /// <summary>Kolumna identyfikatora dokumentu w zapytaniu nagłówków: Ext_ErpId gdy występuje, inaczej TrN_TrNID.</summary>
        public static string KolumnaIdDokumentu(string zapytanie)
        {
            // A plain substring test ignoring case, so Ext_ErpId anywhere in the query text
            // selects that column; a null query gives TrN_TrNID.
            if (zapytanie == null || zapytanie.IndexOf("Ext_ErpId", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "TrN_TrNID";
            }
            return "Ext_ErpId";
        }

        public string Parametr(string klucz, string domyslna)
        {
            return _parametry.Tekst(klucz, domyslna);
        }

        /// <summary>Kod towaru wg Case (KodCase już lower).</summary>
        public string KodTowaru(string kod)
        {
            switch (KodCase)
            {
                case "lower": return kod.ToLowerInvariant();
                case "upper": return kod.ToUpperInvariant();
                default: return kod;
            }
        }

        /// <summary>Komunikat błędu konfiguracji albo null gdy można eksportować.</summary>
        public string Blad()
        {
            // The account error comes first so its specific message wins over the generic
            // missing-credentials text.
            if (_bladKonta != "")
            {
                return _bladKonta;
            }
            // Niepusty Isc_DB przekierowałby zapytania schematu na inną bazę.
            if (_isc_DB != "")
            {
                return "Isc_DB musi być puste: EasyShip korzysta z bazy ERP (widoki i tabele śledzenia), a niepusty Isc_DB przekierowałby zapytania schematu na obcą bazę.";
            }
            // The "http" prefix test accepts both http and https addresses.
            if (string.IsNullOrWhiteSpace(BaseUrl) || !BaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return "Isc_Serwer musi zawierać adres API Easyship (https://...).";
            }
            // The login must have non-whitespace text, while the password only needs to be
            // non-empty.
            if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Haslo))
            {
                return "Brak poświadczeń API w Isc_User/Isc_Passwd.";
            }
            return null;
        }

        // Klienci trzymani per (adres|login|hasło), żeby nie tworzyć nowego przy każdym dokumencie.
        private static readonly Dictionary<string, global::IntegrationClients.Easyship.EasyshipClient> _klienci = new Dictionary<string, global::IntegrationClients.Easyship.EasyshipClient>();
        private static readonly object _klienciLock = new object();

        public global::IntegrationClients.Easyship.EasyshipClient Klient()
        {
            // The key holds the password's hash code, not the password itself; string hash codes
            // in .NET can differ between processes, so keys are meaningful only within one
            // process.
            string klucz = BaseUrl + "|" + Login + "|" + Haslo.GetHashCode();
            // The dictionary is static and shared, so lookup and creation happen under one lock
            // and give at most one client per key.
            lock (_klienciLock)
            {
                if (!_klienci.TryGetValue(klucz, out var klient))
                {
                    klient = new global::IntegrationClients.Easyship.EasyshipClient(BaseUrl, Login, Haslo);
                    // Routes the client's own messages into the application log with their level.
                    klient.LogHook = (msg, level) => Log.LogAdd(msg, level);
                    _klienci[klucz] = klient;
                }
                return klient;
            }
        }

        /// <summary>
        /// A missing column or a DB null gives ""; other values are converted to text and trimmed.
        /// </summary>
        private static string Tekst(dsSchematyImportu.ImportSchematRow schemat, string kolumna)
        {
            return schemat.Table.Columns.Contains(kolumna) && !schemat.IsNull(kolumna)
                ? Convert.ToString(schemat[kolumna])?.Trim() ?? ""
                : "";
        }
    }
}
