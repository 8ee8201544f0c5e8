/*
 * Holds schema rows from dbo.ImportSchematExt in a typed table and provides the static helpers
 * that schema handlers share. getSchemat loads one schema over the main connection and reconnects
 * first when needed. prepareNagQuery and DolozWarunek build the header query, adding run
 * parameters or a record filter as a top-level condition. After each object, ZapiszZwrotnie runs
 * the schema's Isc_Eksport command with fixed parameters and records any failure in the
 * ImportResoult instead of throwing.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore {

    /// <summary>
    /// Schematy importu/eksportu (wiersze dbo.ImportSchematExt) — DataSet typowany z tabelą ImportSchemat
    /// oraz operacje wspólne schematów: odczyt schematu, zapytanie nagłówków, zapis zwrotny po imporcie.
    /// </summary>
    public partial class dsSchematyImportu : DataSet {

        public enum RodzajSchematu {
            Dokumenty = 1, Towary = 2, Kontrahenci = 3, LokalizacjeKontrahentow = 4, OsobyKontaktowe = 5, Delegacje = 6,
            CRM = 7, CRMWF = 8, SrodkiTrwale = 9, Kasy_Rejestratory_VAT = 10, EwidencjaKsiegowa = 11, Wplaty_Saldo = 12,
            Jednorazowy = 13, Cechy_Atrybuty = 14, Zalaczniki = 15, Powiadomienia = 16, Czas_Pracy = 17, Wypłaty = 18,
            Zlecenia = 19, Panel_Producja = 20, ProdOperacje = 21, WMS = 22, Platnosci = 23
        }

        /// <summary>
        /// WykonajSchemat casts this value to int for SchematDispatcher, so Import is 0 and Eksport
        /// is 1.
        /// </summary>
        public enum KierunekSchematu { Import = 0, Eksport = 1 }

        /// <summary>Typ schematu (Isc_Typ): format pliku albo system zewnętrzny.</summary>
        public enum TypSchematu { ECOD = 1, PCMarket = 2, Easyship = 3, Baselinker = 4, Apilo = 5 }

        /// <summary>Typ bazy źródłowej schematu (także Isc_Typ).</summary>
        public enum SchematTyp { FirebirdOptima = 6, Infomax = 7 }

        /// <summary>Wynik importu jednego obiektu do ERP.</summary>
        public class ImportResoult {
            /// <summary>
            /// Id is the new ERP object, Numer is its number and ErrStatus is non-zero on failure.
            /// EasyshipSync also treats Id 0 as a failure.
            /// </summary>
            public ImportResoult(int id, string numer, int errStatus) {
                Id = id;
                Numer = numer;
                ErrStatus = errStatus;
            }

            public int Id { get; set; }
            public string Numer { get; set; }
            public int ErrStatus { get; set; }
            public string ErrMsg { get; set; } = "";
            /// <summary>Błąd zapisu zwrotnego do źródła (Isc_Eksport); null gdy zapis się udał.</summary>
            public string AfterQueryError { get; set; }
        }

        private ImportSchematDataTable tableImportSchemat;

        public dsSchematyImportu() {
            DataSetName = "dsSchematyImportu";
            tableImportSchemat = new ImportSchematDataTable();
            Tables.Add(tableImportSchemat);
        }

        public ImportSchematDataTable ImportSchemat {
            get { return tableImportSchemat; }
        }

        /// <summary>Schemat o podanym Isc_Id z bazy firmy albo null, gdy go nie ma.</summary>
        public static ImportSchematRow getSchemat(int id) {
            // Reconnects only through an existing ERP instance. When Erp.ERP is null the fill runs
            // on Erp.conn as it is.
            if (Erp.conn == null || Erp.conn.State != ConnectionState.Open) {
                Erp.ERP?.PolaczSql();
            }
            var ds = new dsSchematyImportu();
            var da = new SqlDataAdapter("SELECT * FROM dbo.ImportSchematExt WHERE Isc_Id = @id", Erp.conn);
            // The id is sent as a parameter and is never placed in the query text.
            da.SelectCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
            da.Fill(ds.ImportSchemat);
            if (ds.ImportSchemat.Count == 0) {
                Log.LogAdd("Brak schematu o Isc_Id " + id + " w dbo.ImportSchematExt.", 4);
                return null;
            }
            // When several rows match, only the first is returned.
            return ds.ImportSchemat[0];
        }

        /// <summary>Parametry uruchomienia schematu (warunek dokładany do zapytania nagłówków); null = brak.</summary>
        public static string ParmsParser(string parms) {
            // Never returns null: a null input becomes "", and any other input is trimmed.
            return (parms ?? "").Trim();
        }

        /// <summary>Zapytanie nagłówków schematu (Isc_ImpNagQuery) z warunkiem z parametrów.</summary>
        public static string prepareNagQuery(ImportSchematRow schemat, string parms) {
            string query = schemat.Isc_ImpNagQuery;
            parms = ParmsParser(parms);
            // Empty or whitespace-only parameters leave the query unchanged.
            if (parms != "") {
                query = DolozWarunek(query, parms);
            }
            return query;
        }

        /// <summary>
        /// Warunek dołożony na najwyższym poziomie zapytania (poza nawiasami i tekstami): AND do jego WHERE albo
        /// nowe WHERE, przed GROUP BY / HAVING / ORDER BY.
        /// </summary>
        public static string DolozWarunek(string query, string warunek) {
            // koniec marks where the condition goes, starting at the end of the query. poziom
            // counts open parentheses, and where records a WHERE at depth 0.
            int poziom = 0, koniec = query.Length;
            bool where = false;
            // A quoted literal is matched as one token, so brackets or keywords inside it are
            // skipped. Keywords count only at depth 0, so a WHERE inside a subquery is ignored.
            foreach (Match m in Regex.Matches(query, @"'[^']*'|\(|\)|\b(where|group\s+by|having|order\s+by)\b", RegexOptions.IgnoreCase)) {
                if (m.Value == "(") {
                    poziom++;
                } else if (m.Value == ")") {
                    poziom--;
                } else if (poziom == 0 && m.Groups[1].Success) {
                    if (!m.Value.Equals("where", StringComparison.OrdinalIgnoreCase)) {
                        // The first top-level GROUP BY, HAVING or ORDER BY ends the search.
                        // Anything after it stays as the tail of the query.
                        koniec = m.Index;
                        break;
                    }
                    where = true;
                }
            }
            // Example: "SELECT * FROM T WHERE a=1 ORDER BY b" with "id = 5" becomes "SELECT * FROM
            // T WHERE a=1 AND id = 5 ORDER BY b". Without a top-level WHERE, " WHERE id = 5" is
            // added at the cut point instead.
            return query.Substring(0, koniec).TrimEnd() + (where ? " AND " : " WHERE ") + warunek
                + (koniec < query.Length ? " " + query.Substring(koniec) : "");
        }

        public static SqlDataAdapter getNagFromDB(ImportSchematRow schemat, string parms) {
            // Uses the remote source connection when one is set, and the main connection
            // otherwise.
            return new SqlDataAdapter(prepareNagQuery(schemat, parms), Erp.remoteConn ?? Erp.conn);
        }

        public static void updateAfterImport(int id, ImportResoult r, ImportSchematRow schemat) {
            // Import and error write-back run the same command; the outcome is told apart only by
            // r.ErrStatus and r.ErrMsg.
            ZapiszZwrotnie(id, r, schemat);
        }

        public static void updateAfterError(int id, ImportResoult r, ImportSchematRow schemat) {
            ZapiszZwrotnie(id, r, schemat);
        }

        /// <summary>
        /// Zapis zwrotny do źródła po imporcie/eksporcie obiektu: polecenie Isc_Eksport schematu z parametrami
        /// @Id (obiekt źródłowy), @NewId, @Numer, @ErrStatus, @ErrMsg. Błąd trafia do r.AfterQueryError.
        /// </summary>
        private static void ZapiszZwrotnie(int id, ImportResoult r, ImportSchematRow schemat) {
            // With no Isc_Eksport command nothing runs, and r.AfterQueryError keeps its earlier
            // value.
            if (string.IsNullOrWhiteSpace(schemat.Isc_Eksport)) {
                return;
            }
            try {
                // The schema's own SQL is run with five fixed parameters, and it may use any of
                // them. It runs on the same connection choice as the header adapter.
                using (var cmd = new SqlCommand(schemat.Isc_Eksport, Erp.remoteConn ?? Erp.conn)) {
                    cmd.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                    cmd.Parameters.Add("@NewId", SqlDbType.Int).Value = r.Id;
                    // A null number or message is sent as DBNull, and a size of -1 makes @ErrMsg
                    // an NVARCHAR(MAX).
                    cmd.Parameters.Add("@Numer", SqlDbType.NVarChar, 100).Value = (object)r.Numer ?? DBNull.Value;
                    cmd.Parameters.Add("@ErrStatus", SqlDbType.Int).Value = r.ErrStatus;
                    cmd.Parameters.Add("@ErrMsg", SqlDbType.NVarChar, -1).Value = (object)r.ErrMsg ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
                r.AfterQueryError = null;
            } catch (Exception ex) {
                // The error is stored and logged but not rethrown, so the caller goes on to the
                // next object.
                r.AfterQueryError = ex.Message;
                Log.LogAdd("Błąd zapisu zwrotnego schematu " + schemat.Isc_Id + ": " + ex.Message, 4);
            }
        }

        public class ImportSchematDataTable : TabelaTypowana<ImportSchematRow> {

            /// <summary>
            /// Isc_PreQuery is the only column without a default, so it stays DBNull unless the
            /// database provides a value.
            /// </summary>
            public ImportSchematDataTable() : base("ImportSchemat",
                ("Isc_Id", typeof(int), 0), ("Isc_Name", typeof(string), ""), ("Isc_Rodzaj", typeof(int), 0),
                ("Isc_Kierunek", typeof(int), 0), ("Isc_Typ", typeof(int), 0), ("Isc_Serwer", typeof(string), ""),
                ("Isc_DB", typeof(string), ""), ("Isc_User", typeof(string), ""), ("Isc_Passwd", typeof(string), ""),
                ("Isc_PreQuery", typeof(string), null), ("Isc_Parm1", typeof(string), ""), ("Isc_Parm2", typeof(string), ""),
                ("Isc_Parm3", typeof(string), ""), ("Isc_Parm4", typeof(string), ""), ("Isc_ImpNagQuery", typeof(string), ""),
                ("Isc_ImpElemQuery", typeof(string), ""), ("Isc_Eksport", typeof(string), "")) {
            }
        }

        public class ImportSchematRow : WierszTypowany {

            internal ImportSchematRow(DataRowBuilder rb) : base(rb) {
            }

            public int Isc_Id { get { return Czytaj("Isc_Id", 0); } set { this["Isc_Id"] = value; } }
            public string Isc_Name { get { return Czytaj("Isc_Name", ""); } set { this["Isc_Name"] = value; } }
            public int Isc_Rodzaj { get { return Czytaj("Isc_Rodzaj", 0); } set { this["Isc_Rodzaj"] = value; } }
            public int Isc_Kierunek { get { return Czytaj("Isc_Kierunek", 0); } set { this["Isc_Kierunek"] = value; } }
            public int Isc_Typ { get { return Czytaj("Isc_Typ", 0); } set { this["Isc_Typ"] = value; } }
            public string Isc_Serwer { get { return Czytaj("Isc_Serwer", ""); } set { this["Isc_Serwer"] = value; } }
            public string Isc_DB { get { return Czytaj("Isc_DB", ""); } set { this["Isc_DB"] = value; } }
            public string Isc_User { get { return Czytaj("Isc_User", ""); } set { this["Isc_User"] = value; } }
            public string Isc_Passwd { get { return Czytaj("Isc_Passwd", ""); } set { this["Isc_Passwd"] = value; } }
            /// <summary>
            /// Throws StrongTypingException when the value is DBNull, so callers check
            /// IsIsc_PreQueryNull first.
            /// </summary>
            public string Isc_PreQuery { get { return CzytajWymagane<string>("Isc_PreQuery"); } set { this["Isc_PreQuery"] = value; } }
            public string Isc_Parm1 { get { return Czytaj("Isc_Parm1", ""); } set { this["Isc_Parm1"] = value; } }
            public string Isc_Parm4 { get { return Czytaj("Isc_Parm4", ""); } set { this["Isc_Parm4"] = value; } }
            public string Isc_ImpNagQuery { get { return Czytaj("Isc_ImpNagQuery", ""); } set { this["Isc_ImpNagQuery"] = value; } }
            public string Isc_ImpElemQuery { get { return Czytaj("Isc_ImpElemQuery", ""); } set { this["Isc_ImpElemQuery"] = value; } }
            public string Isc_Eksport { get { return Czytaj("Isc_Eksport", ""); } set { this["Isc_Eksport"] = value; } }

            public bool IsIsc_PreQueryNull() {
                return IsNull("Isc_PreQuery");
            }
        }
    }
}
