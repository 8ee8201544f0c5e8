using System;
using System.Data;
using System.IO;

namespace DokumentLibraryCore {

    /// <summary>
    /// Konfiguracja programu z pliku XML (DataSet): tabela JM mapuje jednostki miary z plików
    /// dostawców (kolumna Zewnetrzna) na jednostki ERP (kolumna Erp).
    /// </summary>
    public class dsKonfiguracja : DataSet {

        public dsKonfiguracja() {
            DataSetName = "dsKonfiguracja";
            DataTable jm = Tables.Add("JM");
            jm.Columns.Add("Zewnetrzna", typeof(string));
            jm.Columns.Add("Erp", typeof(string));
        }

        /// <summary>Plik konfiguracji obok programu.</summary>
        public static string getPath() {
            return Path.Combine(AppContext.BaseDirectory, "dsKonfiguracja.xml");
        }

        /// <summary>Konfiguracja z pliku albo null, gdy pliku nie ma lub nie da się go odczytać.</summary>
        public static dsKonfiguracja Deserializuj(string path) {
            if (!File.Exists(path)) {
                return null;
            }
            try {
                var konfig = new dsKonfiguracja();
                konfig.ReadXml(path, XmlReadMode.IgnoreSchema);
                return konfig;
            } catch (Exception ex) {
                Log.LogAdd("Nie udało się odczytać konfiguracji " + path + ": " + ex.Message, 4);
                return null;
            }
        }

        /// <summary>Jednostka ERP dla jednostki z pliku (bez rozróżnienia wielkości liter); bez mapowania — ta sama.</summary>
        public string getJM(string jm) {
            foreach (DataRow row in Tables["JM"].Rows) {
                if (string.Equals(Convert.ToString(row["Zewnetrzna"]), jm?.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    return Convert.ToString(row["Erp"]);
                }
            }
            return jm;
        }
    }
}
