// Zamiennik biblioteki PosPrintingHelper (producenta; stand-in for PosPrintingHelper): transliteracja polskich
// znaków i "drukarka" jako katalog kolejki — drukarka to urządzenie, więc plik trafia do folderu o jej nazwie.
using System;
using System.IO;
using System.Linq;

namespace PosPrintingHelper
{
#pragma warning disable CS8981 // nazwa klasy jak w wywołaniach
    public static class tools
#pragma warning restore CS8981
    {
        private const string Polskie = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";
        private const string Lacinskie = "acelnoszzACELNOSZZ";

        /// <summary>Zamienia polskie litery na łacińskie odpowiedniki.</summary>
        public static string usunPolskieZnaki(string tekst) =>
            string.Concat(tekst.Select(c => Polskie.IndexOf(c) is var p && p >= 0 ? Lacinskie[p] : c));
    }

    public static class RawPrinterHelper
    {
        /// <summary>Katalog kolejki wydruków; każda drukarka ma w nim swój podkatalog.</summary>
        public static string KatalogKolejki { get; set; } = Path.Combine(Path.GetTempPath(), "PosPrintingHelper");

        /// <summary>Kopiuje plik do kolejki drukarki tyle razy, ile kopii (co najmniej raz); false gdy brak pliku.</summary>
        public static bool SendFileToPrinter(string printerName, string filePath, int copies)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
            string katalog = Path.Combine(KatalogKolejki, string.Concat(printerName.Select(c => "\\/:*?\"<>|".IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c)));
            Directory.CreateDirectory(katalog);
            string znacznik = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            for (int i = 1; i <= Math.Max(1, copies); i++)
                File.Copy(filePath, Path.Combine(katalog, znacznik + "_" + i + Path.GetExtension(filePath)));
            return true;
        }
    }
}
