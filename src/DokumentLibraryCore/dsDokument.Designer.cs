using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace DokumentLibraryCore {
    
    
    /// <summary>
    ///Represents a strongly typed in-memory cache of data.</summary>
    [global::System.Serializable()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.Xml.Serialization.XmlSchemaProviderAttribute("GetTypedDataSetSchema")]
    [global::System.Xml.Serialization.XmlRootAttribute("dsDokument")]
    [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.DataSet")]
    public partial class dsDokument : global::System.Data.DataSet {

        public decimal ZmienCeneProcent = 0;
        public enum Format { PCMarket, ESKLEP, COMARCH, OPTIMA, ZAMOWIENIE, DOKUMENT, ECOD, UNIKOD, KOLEKTOR, ZAPLATA, WEBXML}
        public Format format = 0;
        public int TrNId = 0;
        public int CenaId = 0;
        public string Zaznaczenia = "";
        public System.DateTime InvoiceDate;
        public System.DateTime SalesDate;
        public System.DateTime InvoicePaymentDueDate;
        public int InvoicePaymentTerms;
        public int SellerId;
        public int TotalLines;
        public decimal TotalNetAmount;
        public decimal TotalTaxAmount;
        public decimal TotalGrossAmount;
        public int TrN_Korekta = 0;
        public int TrN_ZwrIdOpt = 0;
        
        public NaglowkiRow currRow;
        List<iPosLib.DocInfo> docList;

        private ElementsDataTable tableElements;
        private TaxSummaryDataTable tableTaxSummary;
        private NaglowkiDataTable tableNaglowki;
        private KorektaZamowieniaDataTable tableKorektaZamowienia;
        private FsDoKorektyDataTable tableFsDoKorekty;
        private FakturyDataTable tableFaktury;
        private ListaTrnDataTable tableListaTrn;
        
        public void savePCMFormat(string filePath, bool markasexported) {
            if (this.Elements.Count > 0) {
                System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(28592);
                using System.IO.TextWriter writer = new System.IO.StreamWriter(filePath, false, encoding);
                writer.WriteLine("TypPolskichLiter: LA");
                writer.WriteLine("IloscLinii:" + this.Elements.Count.ToString());
                foreach (ElementsRow line in this.Elements) {
                    string outputLine = "Linia:Kod{";
                    if (line.EAN.Trim().Length > 0) {
                        outputLine = outputLine + line.EAN + "}";
                    } else if (line.CatalogNumber.Trim().Length > 0) {
                        outputLine = outputLine + line.CatalogNumber + "}";
                    } else {
                        outputLine = outputLine + line.Code + "}";
                    }
                    if (line.Name.Trim().Length > 0) {
                        outputLine = outputLine + "Nazwa{" + line.Name.Trim() + "}";
                    }
                    outputLine = outputLine + "Ilosc{" + string.Format("{0:0.00}", line.InvoiceQuantity).Replace(",", ".") + "}";
                    if (line.InvoiceUnitNetPrice > 0) {
                        outputLine = outputLine + "Cena{n" + string.Format("{0:0.00}", line.InvoiceUnitNetPrice).Replace(",", ".") + "}";
                    }
                    if (line.TaxRate != 0) {
                        outputLine = outputLine + "Vat{" + ((int)(line.TaxRate)).ToString() + "}";
                    }
                    if (!string.IsNullOrEmpty(line.UnitOfMeasure)) {
                        outputLine = outputLine + "Jm{" + line.UnitOfMeasure + "}";
                    }
                    if (!string.IsNullOrEmpty(line.GroupName)) {
                        outputLine = outputLine + "Asortyment{" + line.GroupName + "}";
                    }
                    writer.WriteLine(outputLine);
                }
                writer.Close();
                if (markasexported) {
                    this.setNagasExported(Erp.conn, this.TrNId, this.Zaznaczenia);
                }
            }
        }
        public static void readKolektor(string filePath, int kodIdx, int iloscIdx, int cenaIdx, int NazwaIdx,int nrdokIx, bool CenaWGroszach, bool showConfirmation, string numerTxtDokumentu, string sciezkaWyjscia, bool MarkExported, DocFormInterface docForm) {

            string[] lines = System.IO.File.ReadAllLines(filePath, Encoding.Default);
            ArrayList dokumenty = new ArrayList();
            dsDokument doc = null;
            string nrdok = "";
            foreach (string fline in lines) {
                string[] tab = fline.Split(',');
                if (nrdokIx >= 0 || doc == null) {
                    string Idno = nrdokIx >= 0 ? numerTxtDokumentu + "_" + tab[nrdokIx].Trim() : "";
                    if (nrdok != Idno || doc == null) {
                        if (doc != null) {
                            dokumenty.Add(doc);
                        }
                        doc = new dsDokument();

                        nrdok = Idno;
                        doc.InvoiceNumber = nrdok;
                        doc.format = Format.KOLEKTOR;
                        doc.SalesDate = DateTime.Today;
                        doc.InvoiceDate = DateTime.Today;
                        doc.InvoicePaymentDueDate = DateTime.Today;

                    }

                }

                var line = doc.Elements.NewElementsRow();
                if (kodIdx >= 0) {
                    line.EAN = (tab[kodIdx]).Trim();
                    line.Code = line.EAN;
                }
                if (iloscIdx >= 0) {
                    try {
                        line.InvoiceQuantity = decimal.Parse(tab[iloscIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    } catch {

                    }
                }
                if (cenaIdx >= 0) {
                    try {
                        line.InvoiceUnitNetPrice = decimal.Parse(tab[cenaIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                        if (CenaWGroszach) {
                            line.InvoiceUnitNetPrice = line.InvoiceUnitNetPrice / 100;
                        }
                    } catch {

                    }
                }
                if (NazwaIdx >= 0) {
                    try {
                        line.Name = tab[NazwaIdx].Trim();
                    } catch {

                    }
                }
                if (line.InvoiceQuantity != 0 && line.InvoiceUnitNetPrice != 0) {
                    line.NetAmount = line.InvoiceQuantity * line.InvoiceUnitNetPrice;
                }
                doc.Elements.AddElementsRow(line);
                Console.WriteLine("\t" + fline);
            }
            if (doc != null) {
                dokumenty.Add(doc);
            }
            string lista = "";
            foreach (dsDokument dokument in dokumenty) {
                bool isok = !showConfirmation;
                if (showConfirmation & docForm != null) {
                    isok = docForm.Ask(dokument);
                }
                if (isok) {
                    string filename = sciezkaWyjscia + "Doc_";
                    if (dokument.InvoiceNumber.Trim() != "") {
                        filename = filename + nazwaPlikuBezSeparatorow(dokument.InvoiceNumber.Trim()) + ".txt";
                    } else {
                        filename += "kolektor.txt";
                    }
                    dokument.savePCMFormat(filename, MarkExported);
                    lista += "," + filename;
                }


            }

        }

        private static string nazwaPlikuBezSeparatorow(string nazwa) {
            char[] niedozwolone = System.IO.Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(nazwa.Length);
            foreach (char c in nazwa) {
                sb.Append(Array.IndexOf(niedozwolone, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        private string getParametrPCM(string parm, string line) {
            string res = "";
            if (line.StartsWith(parm)) {
                res = line.Substring(parm.Length + 1, line.Length - parm.Length - 1);
            }
            return res;
        }

        public void readFilePCMarket(string filePath) {
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(28592);
            string[] lines = System.IO.File.ReadAllLines(filePath, encoding);
            this.format = Format.PCMarket;
            foreach (string line in lines) {
                if (line.StartsWith("Linia")) {
                    this.AddLinePcmImport(line);
                } else if (line.StartsWith("NrDok")) {
                    this.InvoiceNumber = this.getParametrPCM("NrDok", line);
                } else if (line.StartsWith("Data")) {
                    string data = this.getParametrPCM("Data", line);
                    if (DateTime.TryParseExact(data, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out this.InvoiceDate)) {
                        this.SalesDate = this.InvoiceDate;
                    }
                } else if (line.StartsWith("NazwaWystawcy")) {
                    this.SellerName = this.getParametrPCM("NazwaWystawcy", line);
                } else if (line.StartsWith("UlicaWystawcy")) {
                    this.SellerStreetAndNumber = this.getParametrPCM("UlicaWystawcy", line);
                } else if (line.StartsWith("KodWystawcy")) {
                    this.SellerPostalCode = this.getParametrPCM("KodWystawcy", line);
                } else if (line.StartsWith("MiastoWystawcy")) {
                    this.SellerCityName = this.getParametrPCM("MiastoWystawcy", line);
                } else if (line.StartsWith("NIPWystawcy")) {
                    this.SellerTaxID = this.getParametrPCM("NIPWystawcy", line);
                } else if (line.StartsWith("KontoWystawcy")) {
                    this.SellerAccountNumber = this.getParametrPCM("KontoWystawcy", line);
                } else if (line.StartsWith("TerminPlatn")) {
                    try {
                        this.InvoicePaymentTerms = int.Parse(this.getParametrPCM("TerminPlatn", line));
                    } catch {
                        try {
                            this.InvoicePaymentDueDate = DateTime.Parse(this.getParametrPCM("TerminPlatn", line));
                        } catch {
                        }
                    }
                } else if (line.StartsWith("Magazyn")) {
                    this.InvoiceMag = this.getParametrPCM("Magazyn", line);
                }
            }
        }

        private void AddLinePcmImport(string line) {
            var row = this.Elements.NewElementsRow();

            string nazwa = this.getParametrPCMLine("Nazwa", line);
            if (nazwa != "") {
                row.Name = nazwa;
            }
            string kod = this.getParametrPCMLine("Kod", line);
            if (kod != "") {
                row.EAN = kod;
                row.Code = kod;
            }
            string um = this.getParametrPCMLine("Jm", line);
            if (um != "") {
                row.UnitOfMeasure = um;
            }

            string stVat = this.getParametrPCMLine("Vat", line);
            if (stVat != "") {
                try {
                    row.TaxRate = decimal.Parse(stVat);
                } catch {

                }
            }
            string stIlosc = this.getParametrPCMLine("Ilosc", line);
            if (stIlosc != "") {
                try {
                    row.InvoiceQuantity = decimal.Parse(stIlosc, System.Globalization.CultureInfo.InvariantCulture);
                } catch {

                }
            }
            string stCena = this.getParametrPCMLine("Cena", line);
            if (stCena != "") {
                try {
                    string stCenaWartosc = stCena.Substring(1, stCena.Length - 1);
                    row.InvoiceUnitNetPrice = decimal.Parse(stCenaWartosc, System.Globalization.CultureInfo.GetCultureInfo("en-US"));
                } catch (Exception) {

                }
                if (stCena.StartsWith("b")) {
                    // cena brutto
                    row.InvoiceUnitNetPrice = row.InvoiceUnitNetPrice / ((100 + row.TaxRate) / 100);
                }
            }
            string stWartoscPoz = this.getParametrPCMLine("Wartosc", line);
            if (stWartoscPoz != "") {
                try {
                    row.NetAmount = decimal.Parse(stWartoscPoz.Substring(1, stWartoscPoz.Length - 1), System.Globalization.CultureInfo.GetCultureInfo("en-US"));
                } catch {

                }
                if (stWartoscPoz.StartsWith("b")) {
                    // cena brutto
                    row.NetAmount = row.NetAmount / ((100 + row.TaxRate) / 100);
                }
            }
            string stCenaSp = this.getParametrPCMLine("CenaSp", line);
            if (stCenaSp != "") {
                try {
                    row.SellPrice = decimal.Parse(stCenaSp.Substring(1, stCenaSp.Length - 1), System.Globalization.CultureInfo.GetCultureInfo("en-US"));
                } catch {

                }
                if (stCenaSp.StartsWith("b")) {
                    // cena brutto
                    row.SellPrice = row.SellPrice / ((100 + row.TaxRate) / 100);
                }
            }

            this.Elements.AddElementsRow(row);
        }

        private string getParametrPCMLine(string par, string line) {
            string res = "";
            int Idx = line.IndexOf(par);
            if (Idx >= 0) {
                string linerest = line.Substring(Idx + par.Length + 1);
                int Idx2 = linerest.IndexOf("}");
                if (Idx2 >= 0) {
                    res = linerest.Substring(0, Idx2);
                }
            }
            return res;
        }

        public void readKolektor(string filePath, int kodIdx, int iloscIdx, int cenaIdx, int NazwaIdx, bool CenaWGroszach) {
            this.format = Format.KOLEKTOR;
            this.SalesDate = DateTime.Today;
            this.InvoiceDate = DateTime.Today;
            this.InvoicePaymentDueDate = DateTime.Today;
            this.Elements.Clear();
            string[] lines = System.IO.File.ReadAllLines(filePath, Encoding.Default);
            foreach (string fline in lines) {
                var line = this.Elements.NewElementsRow();
                string[] tab = fline.Split(',');
                if (kodIdx >= 0) {
                    line.EAN = (tab[kodIdx]).Trim();
                    line.Code = line.EAN;
                }
                if (iloscIdx >= 0) {
                    try {
                        line.InvoiceQuantity = decimal.Parse(tab[iloscIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    } catch {

                    }
                }
                if (cenaIdx >= 0) {
                    try {
                        line.InvoiceUnitNetPrice = decimal.Parse(tab[cenaIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                        if (CenaWGroszach) {
                            line.InvoiceUnitNetPrice = line.InvoiceUnitNetPrice / 100;
                        }
                    } catch {

                    }
                }
                if (NazwaIdx >= 0) {
                    try {
                        line.Name = tab[NazwaIdx].Trim();
                    } catch {

                    }
                }
                if (line.InvoiceQuantity != 0 && line.InvoiceUnitNetPrice != 0) {
                    line.NetAmount = line.InvoiceQuantity * line.InvoiceUnitNetPrice;
                }
                this.Elements.AddElementsRow(line);
                Console.WriteLine("\t" + fline);
            }
        }

        public static string cleanUpCode(string code) {
            return code.Replace("'", "_").Replace('"', '_').Trim();
        }

        public void readFilie(string filePath, dsSchematyImportu.TypSchematu typ) {

            if (typ == dsSchematyImportu.TypSchematu.ECOD) {
                this.readFileECOD(filePath);
            } else if (typ == dsSchematyImportu.TypSchematu.PCMarket) {
                this.readFilePCMarket(filePath);
            }
        }

        public void readFileECOD(string filePath) {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;

            try
                    {
                xDoc.Load(filePath);

                this.format = Format.ECOD;

                System.Xml.XmlNode invoiceHeader = xDoc.DocumentElement["Invoice-Header"];
                this.InvoiceNumber = invoiceHeader["InvoiceNumber"].InnerText;
                this.InvoiceDate = DateTime.Parse(invoiceHeader["InvoiceDate"].InnerText);
                this.SalesDate = DateTime.Parse(invoiceHeader["SalesDate"].InnerText);
                this.InvoiceCurrency = invoiceHeader["InvoiceCurrency"].InnerText;
                this.InvoicePaymentDueDate = DateTime.Parse(invoiceHeader["InvoicePaymentDueDate"].InnerText);
                try {
                    this.InvoicePaymentTerms = int.Parse(invoiceHeader["InvoicePaymentTerms"].InnerText);
                } catch {
                }

                System.Xml.XmlNode invoiceSeller = xDoc.DocumentElement["Invoice-Parties"]["Seller"];
                try {
                    this.SellerILN = invoiceSeller["ILN"].InnerText;
                } catch {

                }
                try {
                    this.SellerTaxID = invoiceSeller["TaxID"].InnerText;
                } catch {

                }
                if (invoiceSeller["AccountNumber"] != null) {
                    this.SellerAccountNumber = invoiceSeller["AccountNumber"].InnerText;
                }
                try {
                    this.SellerName = invoiceSeller["Name"].InnerText;
                } catch {

                }
                try {
                    this.SellerStreetAndNumber = invoiceSeller["StreetAndNumber"].InnerText;
                } catch {

                }
                try {
                    this.SellerPostalCode = invoiceSeller["PostalCode"].InnerText;
                } catch {

                }
                if (invoiceSeller["CityName"] != null) {
                    this.SellerCityName = invoiceSeller["CityName"].InnerText;
                }
                if (invoiceSeller["Country"] != null) {
                    this.SellerCountry = invoiceSeller["Country"].InnerText;
                }

                System.Xml.XmlNodeList invoiceLines = xDoc.DocumentElement["Invoice-Lines"].SelectNodes("Line");
                foreach (System.Xml.XmlNode invoiceLine in invoiceLines) {
                    System.Xml.XmlNode invoiceItemLine = invoiceLine["Line-Item"];
                    var line = this.Elements.NewElementsRow();
                    line.Lp = int.Parse(invoiceItemLine["LineNumber"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    line.EAN = (invoiceItemLine["EAN"].InnerText);
                    line.EAN = cleanUpCode(line.EAN);
                    line.Code = (invoiceItemLine["SupplierItemCode"].InnerText);
                    line.Code = cleanUpCode(line.Code);
                     line.Name = invoiceItemLine["ItemDescription"].InnerText;
                    line.InvoiceQuantity = decimal.Parse(invoiceItemLine["InvoiceQuantity"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    line.UnitOfMeasure = invoiceItemLine["UnitOfMeasure"].InnerText;
                    try {
                        line.InvoiceUnitPacksize = decimal.Parse(invoiceItemLine["InvoiceUnitPacksize"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        line.PackItemUnitOfMeasure = invoiceItemLine["PackItemUnitOfMeasure"].InnerText;
                    } catch {

                    }
                    line.InvoiceUnitNetPrice = decimal.Parse(invoiceItemLine["InvoiceUnitNetPrice"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    line.TaxRate = decimal.Parse(invoiceItemLine["TaxRate"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    line.TaxAmount = decimal.Parse(invoiceItemLine["TaxAmount"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    line.NetAmount = decimal.Parse(invoiceItemLine["NetAmount"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    this.Elements.AddElementsRow(line);
                }

                System.Xml.XmlNode invoiceSummary = xDoc.DocumentElement["Invoice-Summary"];
                this.TotalLines = int.Parse(invoiceSummary["TotalLines"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                this.TotalNetAmount = decimal.Parse(invoiceSummary["TotalNetAmount"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                this.TotalTaxAmount = decimal.Parse(invoiceSummary["TotalTaxAmount"].InnerText, System.Globalization.CultureInfo.InvariantCulture);
                this.TotalGrossAmount = decimal.Parse(invoiceSummary["TotalGrossAmount"].InnerText, System.Globalization.CultureInfo.InvariantCulture);

                System.Xml.XmlNodeList taxSummaryLines = invoiceSummary["Tax-Summary"].SelectNodes("Tax-Summary-Line");
                foreach (System.Xml.XmlNode taxSummaryLine in taxSummaryLines) {
                    var line = this.TaxSummary.NewTaxSummaryRow();
                    line.TaxRate = taxSummaryLine["TaxRate"].InnerText;
                    line.TaxAmount = taxSummaryLine["TaxAmount"].InnerText;
                    line.TaxableBasis = taxSummaryLine["TaxableBasis"].InnerText;
                    line.TaxableAmount = taxSummaryLine["TaxableAmount"].InnerText;
                    line.GrossAmount = taxSummaryLine["GrossAmount"].InnerText;
                    this.TaxSummary.AddTaxSummaryRow(line);
                }
            } catch (Exception ex) {
                Log.Message("Błąd podczas odczytu pliku ECOD " + ex);
                throw;
            }
        }

        public bool checkSum() {
            return true;
        }

        public static int uruchomProgram(string programPath, string arugments, bool waitForExit = true) {
            int ret = 0;
            var procInfo = new System.Diagnostics.ProcessStartInfo();
            procInfo.Arguments = arugments;
            procInfo.FileName = programPath;
            procInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            procInfo.CreateNoWindow = false;
            using (var proc = System.Diagnostics.Process.Start(procInfo)) {
                if (waitForExit) {
                    proc.WaitForExit();
                    ret = proc.ExitCode;
                }
            }
            return ret;

        }



        public void getFromDataBase(Microsoft.Data.SqlClient.SqlConnection conn, int TrNId, int CenaId, string Zaznaczenia, string nagQuery, string elemQuery, bool onlyElem = false) {
            this.TrNId = TrNId;
            this.Zaznaczenia = Zaznaczenia;
            this.CenaId = CenaId;
            if (onlyElem==false) {
                getNagFromDataBase(conn, TrNId, Zaznaczenia, nagQuery);
            }
            this.getElemFromDataBase( conn,  TrNId,  CenaId,  Zaznaczenia, "", elemQuery);
            this.ZmienCeneOProcent(this.ZmienCeneProcent);

        }

        public void ZmienCeneOProcent(decimal procent) {
            ZmienCeneProcent = procent;
            if (procent != 0) {
                foreach (ElementsRow el in this.Elements) {
                    el.InvoiceUnitNetPrice = Math.Round(el.InvoiceUnitNetPrice * (100 + this.ZmienCeneProcent) / 100, 2);
                    el.NetAmount = el.InvoiceUnitNetPrice * el.InvoiceQuantity;
                }
            }
        }

        public void getNagFromDataBase(Microsoft.Data.SqlClient.SqlConnection conn, int TrNId,string Zaznaczenia, string nagQuery) {
            string query = nagQuery;
            if (TrNId != 0) {
                
                query = query + " where TrN_TrNId=\t" + TrNId.ToString();
            } else {
                if (Zaznaczenia != "") {
                    query = query + " JOIN  cdn. RptZaznaczenia2 ON RPZ2_GIDNumer = TrN_TrNId and  RpZ2_GUID = '" + (Zaznaczenia ?? "").Replace("'", "''") + "'";
                }
            }
            getNagFromDataBase(conn, query);

        }

        public void getNagFromDataBaseFiltr(Microsoft.Data.SqlClient.SqlConnection conn, string filtr, string sqlNag, bool? rzucajBlad = null) {
            string query = sqlNag;
            if (filtr != "") {

                query = query + " where " + filtr;
            } 
            getNagFromDataBase(conn, query, rzucajBlad);

        }

        public bool getNagFromDataBase(Microsoft.Data.SqlClient.SqlConnection conn, string query, bool? rzucajBlad = null) {
            Microsoft.Data.SqlClient.SqlDataAdapter da = new Microsoft.Data.SqlClient.SqlDataAdapter(query,conn);
            this.currRow = null;
            this.Naglowki.Clear();
            this.OstatniBladOdczytuNaglowkow = null;
            try {
                da.Fill(this.Naglowki);
            } catch (Exception ex) {
                this.OstatniBladOdczytuNaglowkow = ex;
                Log.Message("Bład podczas pobierania nagłówków :" + ex);
                Log.LogAdd("Błąd podczas pobierania nagłówków dokumentów: " + ex.Message, 4, "", 0);
                if (rzucajBlad ?? RzucajBledyOdczytuNaglowkow) {
                    throw;
                }
                this.actuailzeHeader();
                return false;
            }
            this.actuailzeHeader();
            return true;
        }

        /// <summary>
        /// Oznaczenie w Optimie eksportu nagłówków dokumentów.
        /// </summary>
        public void setNagasExported(Microsoft.Data.SqlClient.SqlConnection conn, int TrNId, string Zaznaczenia) {
            if (TrNId == 0 && string.IsNullOrEmpty(Zaznaczenia)) {
                return;
            }
            string query = "update CDN.TraNag set TrN_TS_Export = CURRENT_TIMESTAMP ";
            if (TrNId != 0) {
                query = query + " where TrN_TrNId=\t" + TrNId.ToString();

            } else {
                if (Zaznaczenia != "") {
                    query = query + " FROM  cdn. RptZaznaczenia2 where RPZ2_GIDNumer = TrN_TrNId and  RpZ2_GUID = '" + (Zaznaczenia ?? "").Replace("'", "''") + "'";
                }
            }
            Microsoft.Data.SqlClient.SqlCommand cmd = new Microsoft.Data.SqlClient.SqlCommand(query, conn);
            try {
                cmd.ExecuteScalar();
            } catch (Exception ex) {
                Log.Message("Błąd podczas oznaczania eksportu nagłówków " + ex);
                throw;
            }
        }

        public void getElemFromDataBase(Microsoft.Data.SqlClient.SqlConnection conn, int TrNId, int CenaId, string Zaznaczenia, string IdNaglowkow, string elemquery) {
            string query = elemquery;
            if (TrNId != 0 && !query.Contains("@TrnId")) {
                query = query + " where TrE_TrNId=\t" + TrNId.ToString();
            } else {
                if (IdNaglowkow != null && IdNaglowkow != "") {
                    query = query.Replace("HEADERS_ID", IdNaglowkow);
                }
                if (Zaznaczenia != "") {
                    query = query + " JOIN  cdn. RptZaznaczenia2 ON RPZ2_GIDNumer = TrN_TrNId and  RpZ2_GUID = '" + (Zaznaczenia ?? "").Replace("'", "''") + "'";
                }
            }
            Microsoft.Data.SqlClient.SqlDataAdapter da = new Microsoft.Data.SqlClient.SqlDataAdapter(query, conn);
            if (query.Contains("@CenaId")) {
                var param = new Microsoft.Data.SqlClient.SqlParameter("@CenaId", System.Data.SqlDbType.Int);
                param.Value = CenaId;
                da.SelectCommand.Parameters.Add(param);
            }
            if (TrNId != 0 && query.Contains("@TrnId")) {
                var param = new Microsoft.Data.SqlClient.SqlParameter("@TrnId", System.Data.SqlDbType.Int);
                param.Value = TrNId;
                da.SelectCommand.Parameters.Add(param);
            }
            this.Elements.Clear();
            try {
                da.Fill(this.Elements);
            } catch (Exception ex) {
                Log.Message("Błąd podczas pobierania elementów " + ex);                
            }
        }

        public void getNagFromiPos(dsSchematyImportu.ImportSchematRow schemat) {
            this.getNagFromiPos(schemat.Isc_Serwer, schemat.Isc_DB, schemat.Isc_Parm4);
        }

        public void getNagFromiPos(string serwer, string PosGroup, string defId) {
            string query = "/toexport/" + PosGroup;
            if (defId != null && defId != "") {
                query = "/toexport/" + PosGroup + "/" + defId;
            }
            docList = iPosLib.DocInfo.getList(serwer, query);
            this.Naglowki.Clear();
            foreach (iPosLib.DocInfo doc in docList) {
                if (doc.remote_id == 0) {
                    var nag = this.Naglowki.NewNaglowkiRow();
                    nag.TrN_DataDok = doc.GetDate();
                    nag.TrN_DataOpe = nag.TrN_DataDok;
                    nag.TrN_DataWys = nag.TrN_DataDok;
                    nag.TrN_Numer = doc.number;
                    nag.TrN_NumerPelny = doc.number.ToString() + "/" + doc.shift + "/" + doc.posid;
                    if (doc.description != null) {
                        nag.TrN_Opis = doc.description;
                    }
                    if (doc.customer != null) {
                        nag.TrN_PodId = doc.customer.remote_id;
                    }
                    nag.TrN_Rok = doc.year;
                    nag.TrN_Miesiac = doc.month;
                    if (doc.payment != null) {
                        nag.TrN_FPlId = doc.payment.remote_id;
                    }
                    nag.TrN_TypNB = 2;
                    nag.TrN_ExtId = doc._id;
                    nag.TrN_Seria = doc.posid;
                    if (doc.definition != null && doc.definition.remote_id != 0) {
                        nag.TrN_DdfId = doc.definition.remote_id;
                    }

                    this.Naglowki.AddNaglowkiRow(nag);
                }
            }
        }

        public void getElemFromiPos(string serwer, string doc_id) {
            List<iPosLib.LineInfo> lines = new List<iPosLib.LineInfo>();
            try {
                lines = iPosLib.LineInfo.getListForDocument(serwer, doc_id);
            } catch {
            }
            this.Elements.Clear();
            if (lines.Count == 0) {
                System.Diagnostics.Trace.WriteLine("Brak pozycji w dokumencie: " + doc_id, "iPos");
                return;
            }
            foreach (iPosLib.LineInfo line in lines) {
                if (!line.storno && line.quantity > 0) {
                    var el = this.Elements.NewElementsRow();
                    el.OptimaId = line.article_remote_id;
                    el.Name = line.name;
                    el.BasePrice = line.orginal_price;
                    el.SellPrice = line.price;
                    el.Description = line.description;
                    el.TaxRate = line.tax;
                    el.Lp = line.lp;
                    el.PackItemUnitOfMeasure = line.um;
                    el.InvoiceQuantity = (decimal)line.quantity;
                    el.NetAmount = line.value;
                    this.Elements.AddElementsRow(el);
                }
            }
        }

        public void actuailzeHeader() {
            if (this.Naglowki.Count > 0) {
                this.currRow = Naglowki[0];
            }
            if (this.currRow != null) {

                this.InvoiceNumber = this.currRow.TrN_NumerPelny;
                this.InvoiceDate = this.currRow.TrN_DataDok;
                this.SalesDate = this.currRow.TrN_DataOpe;
                try {
                    this.InvoicePaymentDueDate = this.currRow.PaymentDueDate;
                } catch {
                    this.InvoicePaymentDueDate = this.currRow.TrN_DataDok.AddDays(7);
                }
                this.SellerId = this.currRow.TrN_PodId;
                this.SellerILN = this.currRow.TrN_PodmiotGLN;
                this.SellerTaxID = this.currRow.TrN_PodNipKraj + this.currRow.TrN_PodNipE;
                this.SellerCode = this.currRow.TrN_PodKod;
                this.TrN_Korekta = this.currRow.TrN_Korekta;
                this.TrN_ZwrIdOpt = this.currRow.TrN_ZwrIdOpt;
                this.InvoiceCurrency = this.currRow.TrN_Waluta;
                try {
                    this.InvoiceMag = this.currRow.MAG_Symbol;
                } catch {

                }
            }
        }

        public void actuailzeCurRow() {
                if ((this.Naglowki.Count==0) && (this.currRow==null)) {
                this.currRow = this.Naglowki.NewNaglowkiRow();

                this.currRow.TrN_NumerPelny = this.InvoiceNumber;
                this.currRow.TrN_DataDok = this.InvoiceDate;
                this.currRow.TrN_DataOpe = this.SalesDate;
                this.currRow.PaymentDueDate = this.InvoicePaymentDueDate;
                this.currRow.TrN_PodId = this.SellerId;
                this.currRow.TrN_PodmiotGLN = this.SellerILN;
                this.currRow.TrN_PodNipKraj = this.SellerTaxID;
                this.currRow.TrN_PodKod = this.SellerCode;
                this.currRow.TrN_Korekta = this.TrN_Korekta;
                this.currRow.TrN_ZwrIdOpt = this.TrN_ZwrIdOpt;
                this.currRow.TrN_Waluta = this.InvoiceCurrency;
                try {
                    this.currRow.MAG_Symbol = this.InvoiceMag;

                } catch {

                }
                this.currRow.TrN_Lines = this.Elements.Count;
            }
        }

        public string createDokNagFromDokList(string mag) {
            string trnIds = "";
            try {
                if (this.Naglowki.Count > 0) {
                    trnIds = "( ";
                    bool first = true;
                    foreach (NaglowkiRow naglItem in Naglowki.Select("MAG_Symbol='"+mag+"'")) {
                        if (first) {
                            first = false;
                        } else {
                            trnIds += ", ";
                        }
                        trnIds += naglItem.TrN_TrNID;
                    }
                    trnIds += " )";

                }
                this.InvoiceMag = mag;
            } catch (Exception ex) {
                Log.Message(ex.Message);
            }
            return trnIds;
        }

        public void sprawdzJednoski() {
            var konfig = dsKonfiguracja.Deserializuj(dsKonfiguracja.getPath());
            if (konfig != null) {
                foreach (ElementsRow el in this.Elements) {
                    try {
                        el.UnitOfMeasure = konfig.getJM(el.UnitOfMeasure);
                        if (el.PackItemUnitOfMeasure != null && el.PackItemUnitOfMeasure != "") {
                            el.PackItemUnitOfMeasure = konfig.getJM(el.PackItemUnitOfMeasure);
                        } else {
                            el.PackItemUnitOfMeasure = el.UnitOfMeasure;
                        }
                    } catch (Exception) {
                    }
                }
            }
        }
        
        public Exception OstatniBladOdczytuNaglowkow { get; private set; }
    }
}
