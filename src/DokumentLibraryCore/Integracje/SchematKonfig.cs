using System;
using System.Collections.Generic;
using System.Globalization;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Konfiguracja schematu/konta jako słownik par klucz=wartość (bez rozróżnienia
    /// wielkości liter w kluczach): z kolumn Isc_Parm1..4 schematu albo z pola
    /// ApiIntegracjeKonta.Ikn_Parametry. Obie konfiguracje łączy Polacz.
    /// Separatory par: schemat ; , \n \r, konto ; \n \r.
    /// Listy (ListaInt/ListaTekst) dodatkowo dzielone są znakiem '+'.
    /// </summary>
    public sealed class SchematKonfig
    {
        /// <summary>
        /// A comma splits schema pairs but not account pairs. In a schema, "Lista=1,2" becomes
        /// "Lista=1" plus a bare "2", which is dropped, so lists must use '+'.
        /// </summary>
        private static readonly char[] SeparatoryDlaSchematu = { ';', ',', '\n', '\r' };
        private static readonly char[] SeparatoryDlaKonta = { ';', '\n', '\r' };

        /// <summary>Pusta konfiguracja — wspólna, tylko do odczytu (nie modyfikować).</summary>
        public static readonly SchematKonfig Pusta = new SchematKonfig();

        private readonly Dictionary<string, string> _parametry
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SchematKonfig()
        {
        }

        public string Konto => Tekst("Konto", "");

        public int Liczba => _parametry.Count;

        public IReadOnlyDictionary<string, string> Wszystkie => _parametry;

        /// <summary>
        /// Parms SCHEMATU z kolumn Isc_Parm1..4 (brak kolumny lub NULL = pomijana).
        /// Konto dopina osobno Polacz.
        /// </summary>
        public static SchematKonfig Z(dsSchematyImportu.ImportSchematRow schemat)
        {
            var pola = new List<string>();
            foreach (var kolumna in new[] { "Isc_Parm1", "Isc_Parm2", "Isc_Parm3", "Isc_Parm4" })
            {
                // A table without one of these columns is tolerated, and that column is simply
                // skipped.
                if (schemat.Table.Columns.Contains(kolumna) && !schemat.IsNull(kolumna))
                {
                    // Columns are added Parm1 to Parm4, so a key repeated in a later column wins.
                    pola.Add(Convert.ToString(schemat[kolumna]) ?? "");
                }
            }

            return ZeSchematu(pola);
        }

        /// <summary>
        /// Parms SCHEMATU z dowolnego źródła. Kolejność źródeł jest ważna:
        /// później podane nadpisują wcześniejsze.
        /// </summary>
        public static SchematKonfig ZeSchematu(IEnumerable<string> pola) => Parsuj(pola, SeparatoryDlaSchematu);

        /// <summary>Parametry konta — pole Ikn_Parametry (pary klucz=wartość).</summary>
        public static SchematKonfig ZKonta(string parametry) => Parsuj(new[] { parametry }, SeparatoryDlaKonta);

        private static SchematKonfig Parsuj(IEnumerable<string> pola, char[] separatory)
        {
            var wynik = new SchematKonfig();
            foreach (var pole in pola)
            {
                if (string.IsNullOrWhiteSpace(pole)) continue;
                foreach (var czesc in pole.Split(separatory, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pozycja = czesc.IndexOf('=');
                    // -1 means there is no '='. 0 means the key is empty, as in "=x".
                    if (pozycja <= 0) continue;   // bez "=" lub z pustym kluczem to nie para klucz=wartość
                    // Only the first '=' splits the pair, so "Url=a=b" gives the value "a=b".
                    var klucz = czesc.Substring(0, pozycja).Trim();
                    // A key made only of spaces trims to empty and is dropped. When a key repeats,
                    // the last occurrence wins.
                    if (klucz.Length > 0) wynik._parametry[klucz] = czesc.Substring(pozycja + 1).Trim();
                }
            }

            return wynik;
        }

        /// <summary>Łączy konfigurację konta i schematu; schemat ma pierwszeństwo.</summary>
        public static SchematKonfig Polacz(SchematKonfig konto, SchematKonfig schemat)
        {
            var wynik = new SchematKonfig();
            // Account first, then the schema overwrites it. A null argument counts as an empty
            // configuration.
            foreach (var p in (konto?._parametry ?? new Dictionary<string, string>())) wynik._parametry[p.Key] = p.Value;
            foreach (var p in (schemat?._parametry ?? new Dictionary<string, string>())) wynik._parametry[p.Key] = p.Value;
            return wynik;
        }

        public bool Ma(string klucz)
        {
            // An empty value counts as absent, just as it does in Tekst.
            return _parametry.TryGetValue(klucz, out var v) && v != "";
        }

        public string Tekst(string klucz) => Tekst(klucz, "");

        public string Tekst(string klucz, string domyslna)
        {
            return _parametry.TryGetValue(klucz, out var v) && v != "" ? v : domyslna;
        }

        public int Int(string klucz, int domyslna)
        {
            // An empty, non-numeric or out-of-range value gives the default. Invariant culture, so
            // "1 000" is rejected.
            return int.TryParse(Tekst(klucz, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : domyslna;
        }

        /// <summary>Flaga TAK/TRUE/YES/1 (bez rozróżnienia wielkości); NIE/FALSE/NO/0; brak lub nierozpoznane — domyślna.</summary>
        public bool Flaga(string klucz, bool domyslna)
        {
            switch (Tekst(klucz, "").ToLowerInvariant())
            {
                case "tak":
                case "true":
                case "yes":
                case "1":
                    return true;
                case "nie":
                case "false":
                case "no":
                case "0":
                    return false;
                default:
                    return domyslna;
            }
        }

        /// <summary>
        /// Lista liczb z klucza — separatory + , i spacja;
        /// tokeny, których nie da się odczytać jako liczby, są pomijane.
        /// </summary>
        public List<int> ListaInt(string klucz)
        {
            var wynik = new List<int>();
            // A space also separates items here: "1+2, x,3" gives [1, 2, 3].
            foreach (var czesc in Tekst(klucz, "").Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(czesc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wartosc)) wynik.Add(wartosc);
            }

            return wynik;
        }

        /// <summary>
        /// Lista tekstów z klucza — separatory + i ,; wartości są przycinane,
        /// puste pomijane.
        /// </summary>
        public List<string> ListaTekst(string klucz)
        {
            var wynik = new List<string>();
            // A space does not separate items here: "a b+c" gives ["a b", "c"].
            foreach (var czesc in Tekst(klucz, "").Split(new[] { '+', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var wartosc = czesc.Trim();
                if (wartosc.Length > 0) wynik.Add(wartosc);
            }

            return wynik;
        }
    }
}
