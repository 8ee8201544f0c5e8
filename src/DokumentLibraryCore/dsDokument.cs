/*
 * Holds one document as typed DataTables together with plain header fields filled from a file. It
 * runs document schemas by building a SchematKontekst and passing it to SchematDispatcher, which
 * returns the handler's count or 0 when no handler takes the schema. The ERP-specific operations
 * are virtual, and in this class they throw NotSupportedException, so an ERP that supports them
 * must derive from dsDokument and override them. The nested table classes fix column names, types
 * and defaults. Their rows return those defaults when a value is DBNull, except for the date
 * columns, which throw.
 */
using System;
using System.Data;
using DokumentLibraryCore.Integracje;

namespace DokumentLibraryCore {

    /// <summary>
    /// Dokument: tabele typowane (nagłówki, pozycje, podsumowanie VAT), dane nagłówka odczytanego z pliku,
    /// uruchamianie schematów dokumentów przez SchematDispatcher i operacje, które wykonuje ERP.
    /// </summary>
    public partial class dsDokument {

        /// <summary>
        /// The seller and invoice header fields start as "" so that callers never see null before a
        /// file is read.
        /// </summary>
        public string InvoiceNumber = "";
        public string InvoiceCurrency = "";
        public string InvoiceMag = "";
        public string SellerName = "";
        public string SellerStreetAndNumber = "";
        public string SellerPostalCode = "";
        public string SellerCityName = "";
        public string SellerCountry = "";
        public string SellerTaxID = "";
        public string SellerAccountNumber = "";
        public string SellerILN = "";
        public string SellerCode = "";

        /// <summary>Czy błąd odczytu nagłówków z bazy ma być rzucany (domyślnie tylko zapamiętany).</summary>
        public bool RzucajBledyOdczytuNaglowkow { get; set; }

        /// <summary>
        /// Creates all seven tables and adds them to the DataSet in a fixed order. The last four
        /// tables have no columns.
        /// </summary>
        public dsDokument() {
            DataSetName = "dsDokument";
            tableElements = new ElementsDataTable();
            tableTaxSummary = new TaxSummaryDataTable();
            tableNaglowki = new NaglowkiDataTable();
            tableKorektaZamowienia = new KorektaZamowieniaDataTable();
            tableFsDoKorekty = new FsDoKorektyDataTable();
            tableFaktury = new FakturyDataTable();
            tableListaTrn = new ListaTrnDataTable();
            Tables.AddRange(new DataTable[] { tableElements, tableTaxSummary, tableNaglowki, tableKorektaZamowienia, tableFsDoKorekty, tableFaktury, tableListaTrn });
        }

        public ElementsDataTable Elements {
            get { return tableElements; }
        }

        public TaxSummaryDataTable TaxSummary {
            get { return tableTaxSummary; }
        }

        public NaglowkiDataTable Naglowki {
            get { return tableNaglowki; }
        }

        /// <summary>Polecenie wstępne schematu (Isc_PreQuery) na bazie źródłowej.</summary>
        public static void PreExecquteQuery(Microsoft.Data.SqlClient.SqlConnection conn, string query) {
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(query, conn)) {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the schema and impRecordId are used. The form, flag and file arguments have no
        /// effect, and the direction is always Import with empty parameters.
        /// </summary>
        public int importSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, DocFormInterface docForm, ImportZdalnyInterface impForm,
            bool ekranposredni, bool import, bool procedura, bool zPliku, int impRecordId) {
            return WykonajSchemat(schemat, dsSchematyImportu.KierunekSchematu.Import, "", impRecordId);
        }

        /// <summary>
        /// Unlike import, export passes its parameters through to the handler.
        /// </summary>
        public int eksportSchemat(dsSchematyImportu.ImportSchematRow schemat, string parms, int impRecordId) {
            return WykonajSchemat(schemat, dsSchematyImportu.KierunekSchematu.Eksport, parms, impRecordId);
        }

        /// <summary>Schemat bez zarejestrowanego handlera nic nie robi (wynik 0).</summary>
        private int WykonajSchemat(dsSchematyImportu.ImportSchematRow schemat, dsSchematyImportu.KierunekSchematu kierunek, string parms, int impRecordId) {
            // The context carries the current ERP instance, the schema and this document, so a
            // handler can fill or read the tables of this same DataSet.
            var kontekst = new SchematKontekst(Erp.ERP, schemat) { Dokument = this };
            // A registered handler's result is returned as it is. When no handler is registered
            // the result is 0, the same as a run that processed nothing.
            return SchematDispatcher.SprobujWykonac(kontekst, (int)kierunek, parms, impRecordId, out int wynik) ? wynik : 0;
        }

        // Operacje wykonywane w ERP; dostarcza je ERP, które je obsługuje.

        public virtual (int, string)? znajdzDokumentPoNumerzeObcym(string numerObcy, int typDokumentu) {
            throw BrakOperacji("znajdzDokumentPoNumerzeObcym");
        }

        public virtual dsSchematyImportu.ImportResoult utworzDokumentZZamowieniaZewnetrznego(ZamowienieZewnetrzne zz, dsSchematyImportu.ImportSchematRow schemat) {
            throw BrakOperacji("utworzDokumentZZamowieniaZewnetrznego");
        }

        /// <summary>
        /// False here. A derived ERP class that overrides pobierzPlikDokumentu is expected to
        /// return true.
        /// </summary>
        public virtual bool ObslugujePlikDokumentu {
            get { return false; }
        }

        public virtual byte[] pobierzPlikDokumentu(int erpId) {
            throw BrakOperacji("pobierzPlikDokumentu");
        }

        /// <summary>
        /// linkSledzenia is optional, so callers that have only the waybill number can omit the
        /// link.
        /// </summary>
        public virtual void zapiszNumerListu(int erpId, string kurier, string nrListu, string linkSledzenia = null) {
            throw BrakOperacji("zapiszNumerListu");
        }

        public virtual StatusDokumentuErp pobierzStatusDokumentu(int erpId) {
            throw BrakOperacji("pobierzStatusDokumentu");
        }

        private NotSupportedException BrakOperacji(string operacja) {
            // The message names the runtime type, so it shows which derived ERP class lacks the
            // operation.
            return new NotSupportedException(operacja + " nie jest zaimplementowane dla tego ERP (" + GetType().Name + ").");
        }

        public class ElementsDataTable : TabelaTypowana<ElementsRow> {

            /// <summary>
            /// Every column has a non-null default, so a new Elements row never holds DBNull. The
            /// amounts start at 0m and the strings start as "".
            /// </summary>
            public ElementsDataTable() : base("Elements",
                ("Lp", typeof(int), 0), ("EAN", typeof(string), ""), ("CatalogNumber", typeof(string), ""), ("Code", typeof(string), ""),
                ("Name", typeof(string), ""), ("InvoiceQuantity", typeof(decimal), 0m), ("InvoiceUnitNetPrice", typeof(decimal), 0m),
                ("TaxRate", typeof(decimal), 0m), ("TaxAmount", typeof(decimal), 0m), ("NetAmount", typeof(decimal), 0m),
                ("SellPrice", typeof(decimal), 0m), ("BasePrice", typeof(decimal), 0m), ("UnitOfMeasure", typeof(string), ""),
                ("InvoiceUnitPacksize", typeof(decimal), 0m), ("PackItemUnitOfMeasure", typeof(string), ""), ("GroupName", typeof(string), ""),
                ("OptimaId", typeof(int), 0), ("Description", typeof(string), "")) {
            }

            public ElementsRow NewElementsRow() {
                // The new row already has the defaults but is not part of the table until
                // AddElementsRow is called.
                return (ElementsRow)NewRow();
            }

            public void AddElementsRow(ElementsRow row) {
                Rows.Add(row);
            }
        }

        public class ElementsRow : WierszTypowany {

            internal ElementsRow(DataRowBuilder rb) : base(rb) {
            }

            /// <summary>
            /// Setters write straight into the row. Getters return the same defaults as the columns
            /// when a value is DBNull, for example after a database fill left a column empty.
            /// </summary>
            public int Lp { get { return Czytaj("Lp", 0); } set { this["Lp"] = value; } }
            public string EAN { get { return Czytaj("EAN", ""); } set { this["EAN"] = value; } }
            public string CatalogNumber { get { return Czytaj("CatalogNumber", ""); } set { this["CatalogNumber"] = value; } }
            public string Code { get { return Czytaj("Code", ""); } set { this["Code"] = value; } }
            public string Name { get { return Czytaj("Name", ""); } set { this["Name"] = value; } }
            public decimal InvoiceQuantity { get { return Czytaj("InvoiceQuantity", 0m); } set { this["InvoiceQuantity"] = value; } }
            public decimal InvoiceUnitNetPrice { get { return Czytaj("InvoiceUnitNetPrice", 0m); } set { this["InvoiceUnitNetPrice"] = value; } }
            public decimal TaxRate { get { return Czytaj("TaxRate", 0m); } set { this["TaxRate"] = value; } }
            public decimal TaxAmount { get { return Czytaj("TaxAmount", 0m); } set { this["TaxAmount"] = value; } }
            public decimal NetAmount { get { return Czytaj("NetAmount", 0m); } set { this["NetAmount"] = value; } }
            public decimal SellPrice { get { return Czytaj("SellPrice", 0m); } set { this["SellPrice"] = value; } }
            public decimal BasePrice { get { return Czytaj("BasePrice", 0m); } set { this["BasePrice"] = value; } }
            public string UnitOfMeasure { get { return Czytaj("UnitOfMeasure", ""); } set { this["UnitOfMeasure"] = value; } }
            public decimal InvoiceUnitPacksize { get { return Czytaj("InvoiceUnitPacksize", 0m); } set { this["InvoiceUnitPacksize"] = value; } }
            public string PackItemUnitOfMeasure { get { return Czytaj("PackItemUnitOfMeasure", ""); } set { this["PackItemUnitOfMeasure"] = value; } }
            public string GroupName { get { return Czytaj("GroupName", ""); } set { this["GroupName"] = value; } }
            public int OptimaId { get { return Czytaj("OptimaId", 0); } set { this["OptimaId"] = value; } }
            public string Description { get { return Czytaj("Description", ""); } set { this["Description"] = value; } }
        }

        public class TaxSummaryDataTable : TabelaTypowana<TaxSummaryRow> {

            /// <summary>
            /// Every tax summary value is kept as text and is never converted to a number here, so
            /// "23" and "23.00" are stored as different strings.
            /// </summary>
            public TaxSummaryDataTable() : base("TaxSummary",
                ("TaxRate", typeof(string), ""), ("TaxableBasis", typeof(string), ""), ("TaxableAmount", typeof(string), ""),
                ("TaxAmount", typeof(string), ""), ("GrossAmount", typeof(string), "")) {
            }

            public TaxSummaryRow NewTaxSummaryRow() {
                return (TaxSummaryRow)NewRow();
            }

            public void AddTaxSummaryRow(TaxSummaryRow row) {
                Rows.Add(row);
            }
        }

        public class TaxSummaryRow : WierszTypowany {

            internal TaxSummaryRow(DataRowBuilder rb) : base(rb) {
            }

            public string TaxRate { get { return Czytaj("TaxRate", ""); } set { this["TaxRate"] = value; } }
            public string TaxableBasis { get { return Czytaj("TaxableBasis", ""); } set { this["TaxableBasis"] = value; } }
            public string TaxableAmount { get { return Czytaj("TaxableAmount", ""); } set { this["TaxableAmount"] = value; } }
            public string TaxAmount { get { return Czytaj("TaxAmount", ""); } set { this["TaxAmount"] = value; } }
            public string GrossAmount { get { return Czytaj("GrossAmount", ""); } set { this["GrossAmount"] = value; } }
        }

        public class NaglowkiDataTable : TabelaTypowana<NaglowkiRow> {

            /// <summary>
            /// The four date columns have no default, so a new row holds DBNull in them. Every
            /// other column defaults to 0 or "".
            /// </summary>
            public NaglowkiDataTable() : base("Naglowki",
                ("TrN_TrNID", typeof(int), 0), ("TrN_NumerPelny", typeof(string), ""), ("TrN_Numer", typeof(int), 0),
                ("TrN_Seria", typeof(string), ""), ("TrN_Rok", typeof(int), 0), ("TrN_Miesiac", typeof(int), 0),
                ("TrN_DataDok", typeof(DateTime), null), ("TrN_DataOpe", typeof(DateTime), null), ("TrN_DataWys", typeof(DateTime), null),
                ("PaymentDueDate", typeof(DateTime), null), ("TrN_Opis", typeof(string), ""), ("TrN_PodId", typeof(int), 0),
                ("TrN_PodKod", typeof(string), ""), ("TrN_PodmiotGLN", typeof(string), ""), ("TrN_PodNipKraj", typeof(string), ""),
                ("TrN_PodNipE", typeof(string), ""), ("TrN_FPlId", typeof(int), 0), ("TrN_TypNB", typeof(int), 0),
                ("TrN_ExtId", typeof(string), ""), ("TrN_DdfId", typeof(int), 0), ("TrN_Korekta", typeof(int), 0),
                ("TrN_ZwrIdOpt", typeof(int), 0), ("TrN_Waluta", typeof(string), ""), ("MAG_Symbol", typeof(string), ""),
                ("TrN_Lines", typeof(int), 0)) {
            }

            public NaglowkiRow NewNaglowkiRow() {
                return (NaglowkiRow)NewRow();
            }

            public void AddNaglowkiRow(NaglowkiRow row) {
                Rows.Add(row);
            }
        }

        public class NaglowkiRow : WierszTypowany {

            internal NaglowkiRow(DataRowBuilder rb) : base(rb) {
            }

            /// <summary>
            /// TrN_TrNID is the document id that EasyshipSync passes to the repository and reports
            /// results under. A missing value reads as 0.
            /// </summary>
            public int TrN_TrNID { get { return Czytaj("TrN_TrNID", 0); } set { this["TrN_TrNID"] = value; } }
            public string TrN_NumerPelny { get { return Czytaj("TrN_NumerPelny", ""); } set { this["TrN_NumerPelny"] = value; } }
            public int TrN_Numer { get { return Czytaj("TrN_Numer", 0); } set { this["TrN_Numer"] = value; } }
            public string TrN_Seria { get { return Czytaj("TrN_Seria", ""); } set { this["TrN_Seria"] = value; } }
            public int TrN_Rok { get { return Czytaj("TrN_Rok", 0); } set { this["TrN_Rok"] = value; } }
            public int TrN_Miesiac { get { return Czytaj("TrN_Miesiac", 0); } set { this["TrN_Miesiac"] = value; } }
            /// <summary>
            /// Reading a date that was never set or filled throws StrongTypingException instead of
            /// returning DateTime.MinValue. The same applies to the next three properties.
            /// </summary>
            public DateTime TrN_DataDok { get { return CzytajWymagane<DateTime>("TrN_DataDok"); } set { this["TrN_DataDok"] = value; } }
            public DateTime TrN_DataOpe { get { return CzytajWymagane<DateTime>("TrN_DataOpe"); } set { this["TrN_DataOpe"] = value; } }
            public DateTime TrN_DataWys { get { return CzytajWymagane<DateTime>("TrN_DataWys"); } set { this["TrN_DataWys"] = value; } }
            public DateTime PaymentDueDate { get { return CzytajWymagane<DateTime>("PaymentDueDate"); } set { this["PaymentDueDate"] = value; } }
            public string TrN_Opis { get { return Czytaj("TrN_Opis", ""); } set { this["TrN_Opis"] = value; } }
            public int TrN_PodId { get { return Czytaj("TrN_PodId", 0); } set { this["TrN_PodId"] = value; } }
            public string TrN_PodKod { get { return Czytaj("TrN_PodKod", ""); } set { this["TrN_PodKod"] = value; } }
            public string TrN_PodmiotGLN { get { return Czytaj("TrN_PodmiotGLN", ""); } set { this["TrN_PodmiotGLN"] = value; } }
            public string TrN_PodNipKraj { get { return Czytaj("TrN_PodNipKraj", ""); } set { this["TrN_PodNipKraj"] = value; } }
            public string TrN_PodNipE { get { return Czytaj("TrN_PodNipE", ""); } set { this["TrN_PodNipE"] = value; } }
            public int TrN_FPlId { get { return Czytaj("TrN_FPlId", 0); } set { this["TrN_FPlId"] = value; } }
            public int TrN_TypNB { get { return Czytaj("TrN_TypNB", 0); } set { this["TrN_TypNB"] = value; } }
            public string TrN_ExtId { get { return Czytaj("TrN_ExtId", ""); } set { this["TrN_ExtId"] = value; } }
            public int TrN_DdfId { get { return Czytaj("TrN_DdfId", 0); } set { this["TrN_DdfId"] = value; } }
            public int TrN_Korekta { get { return Czytaj("TrN_Korekta", 0); } set { this["TrN_Korekta"] = value; } }
            public int TrN_ZwrIdOpt { get { return Czytaj("TrN_ZwrIdOpt", 0); } set { this["TrN_ZwrIdOpt"] = value; } }
            public string TrN_Waluta { get { return Czytaj("TrN_Waluta", ""); } set { this["TrN_Waluta"] = value; } }
            public string MAG_Symbol { get { return Czytaj("MAG_Symbol", ""); } set { this["MAG_Symbol"] = value; } }
            public int TrN_Lines { get { return Czytaj("TrN_Lines", 0); } set { this["TrN_Lines"] = value; } }
        }

        // Tabele zadeklarowane w dsDokument, z których ten kod nie czyta żadnej kolumny.
        public class KorektaZamowieniaDataTable : DataTable {
            public KorektaZamowieniaDataTable() : base("KorektaZamowienia") { }
        }

        public class FsDoKorektyDataTable : DataTable {
            public FsDoKorektyDataTable() : base("FsDoKorekty") { }
        }

        public class FakturyDataTable : DataTable {
            public FakturyDataTable() : base("Faktury") { }
        }

        public class ListaTrnDataTable : DataTable {
            public ListaTrnDataTable() : base("ListaTrn") { }
        }
    }
}
