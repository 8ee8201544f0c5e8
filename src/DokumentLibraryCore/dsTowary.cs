/*
 * Defines a DataSet holding one typed table, Towary, whose rows expose its thirteen columns as
 * properties, and runs a goods schema through SchematDispatcher with this data set placed in the
 * context. The constructor creates the table once, and the Towary property returns that same
 * instance, so rows added through it are visible to the handler that receives the context.
 */
using System;
using System.Data;
using DokumentLibraryCore.Integracje;

namespace DokumentLibraryCore {

    /// <summary>Towary: tabela typowana Towary (m.in. do drukowania etykiet) i uruchamianie schematów towarów.</summary>
    public partial class dsTowary : DataSet {

        private TowaryDataTable tableTowary;

        public dsTowary() {
            DataSetName = "dsTowary";
            tableTowary = new TowaryDataTable();
            Tables.Add(tableTowary);
        }

        public TowaryDataTable Towary {
            get { return tableTowary; }
        }

        /// <summary>Schemat towarów przez SchematDispatcher; schemat bez handlera nic nie robi.</summary>
        public int uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, bool ekranposredni, bool import, bool procedura, string parms) {
            // The context carries the global Erp.ERP and this data set, so a handler fills or
            // reads the same Towary table the caller holds.
            var kontekst = new SchematKontekst(Erp.ERP, schemat) { Towary = this };
            // When SprobujWykonac returns false, its out value is discarded and 0 is returned; the
            // flags pokazform, ekranposredni, import and procedura are not passed on.
            return SchematDispatcher.SprobujWykonac(kontekst, schemat.Isc_Kierunek, parms, 0, out int wynik) ? wynik : 0;
        }

        public class TowaryDataTable : TabelaTypowana<TowaryRow> {

            public TowaryDataTable() : base("Towary",
                ("Code", typeof(string), ""), ("Name", typeof(string), ""), ("Description", typeof(string), ""), ("EAN", typeof(string), ""),
                ("JM", typeof(string), ""), ("Price", typeof(decimal), 0m), ("Weight", typeof(decimal), 0m), ("StanMag", typeof(decimal), 0m),
                ("ExtId", typeof(string), ""), ("Numer", typeof(string), ""), ("Cecha", typeof(string), ""), ("Parm1", typeof(string), ""),
                ("ValideDate", typeof(DateTime), null)) {
            }

            public TowaryRow NewTowaryRow() {
                // The cast relies on the base table creating TowaryRow instances from NewRow; the
                // row stays detached until AddTowaryRow is called.
                return (TowaryRow)NewRow();
            }

            public void AddTowaryRow(TowaryRow row) {
                // The row must come from this table's NewTowaryRow and must not have been added
                // already; otherwise DataRowCollection.Add throws ArgumentException.
                Rows.Add(row);
            }
        }

        public class TowaryRow : WierszTypowany {

            internal TowaryRow(DataRowBuilder rb) : base(rb) {
            }

            public string Code { get { return Czytaj("Code", ""); } set { this["Code"] = value; } }
            public string Name { get { return Czytaj("Name", ""); } set { this["Name"] = value; } }
            public string Description { get { return Czytaj("Description", ""); } set { this["Description"] = value; } }
            public string EAN { get { return Czytaj("EAN", ""); } set { this["EAN"] = value; } }
            public string JM { get { return Czytaj("JM", ""); } set { this["JM"] = value; } }
            public decimal Price { get { return Czytaj("Price", 0m); } set { this["Price"] = value; } }
            public decimal Weight { get { return Czytaj("Weight", 0m); } set { this["Weight"] = value; } }
            public decimal StanMag { get { return Czytaj("StanMag", 0m); } set { this["StanMag"] = value; } }
            public string ExtId { get { return Czytaj("ExtId", ""); } set { this["ExtId"] = value; } }
            public string Numer { get { return Czytaj("Numer", ""); } set { this["Numer"] = value; } }
            public string Cecha { get { return Czytaj("Cecha", ""); } set { this["Cecha"] = value; } }
            public string Parm1 { get { return Czytaj("Parm1", ""); } set { this["Parm1"] = value; } }
            /// <summary>
            /// Unlike the other properties, which fall back to an empty string or 0 through Czytaj,
            /// ValideDate has no fallback, matching the null given for its column in the table
            /// definition.
            /// </summary>
            public DateTime ValideDate { get { return CzytajWymagane<DateTime>("ValideDate"); } set { this["ValideDate"] = value; } }
        }
    }
}
