/*
 * Fills a label template read from a .prn file with product data and sends the result to a raw
 * printer. printRow maps a dsTowary row onto printFile, which resolves the template path and
 * cleans the text values. It then replaces the [[TAG]] and [[TAG:format]] placeholders step by
 * step, strips any placeholder left over, writes a temporary Windows-1250 file and passes it to
 * PosPrintingHelper.RawPrinterHelper.SendFileToPrinter. The public static fields hold the tag
 * names and state shared by every instance and call: the default copy count, the last user name
 * and the temp-file counter. The folder, printer name and line length come from Settings1.Default.
 */
#nullable disable
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace DokumentLibraryCore
{
    /// <summary>
    /// Instances have no fields of their own; printRow and printFile read and write the static
    /// fields below, so calls on different instances share them.
    /// </summary>
    public class ZebraProcesor
    {
        #region tagi

        /// <summary>
        /// Copy count that printRow passes to printFile; printFile prints nothing and returns false
        /// when it is 0 or less.
        /// </summary>
        public static int ileKopi = 1;
        /// <summary>
        /// Overwritten by each non-empty userName given to printFile, and again with the cleaned
        /// and German-encoded value when a template is found, so a later call with an empty
        /// userName prints the previous user.
        /// </summary>
        public static string user = "XXX";
        /// <summary>
        /// Incremented before each temporary file name is built and appended to DateTime.Now.Ticks.
        /// </summary>
        public static int fileCount = 1;
        /// <summary>
        /// Tag names used inside [[ and ]]: WEIGHT, for instance, gives [[MA]] and [[MA:0]] to
        /// [[MA:3]]. These are mutable statics, so changing one changes the placeholder that later
        /// calls look for.
        /// </summary>
        public static string WEIGHT = "MA";
        public static string TARA = "TARA";
        public static string EAN = "EAN";
        public static string KOD = "KOD";
        public static string ILOSC = "ILOSC";
        public static string UM = "UM";
        public static string NUMER = "NUMER";
        public static string CECHA = "CECHA";
        public static string SERIAL = "PARTIA";
        public static string USER = "USER";
        public static string DUEDATE = "TERMIN";
        public static string NAZWA = "NAZWA";
        public static string PRICE = "CENA";
        public static string TABLE = "TAB";
        public static string CONTENT = "SKLAD";
        public static string TS = "TS"; // bieżący czas drukowania etykiety (data)
        // [[TERMIN]] - termin ważności
        // [[TERMIN:format]] - termin we własnym formacie, np. [[TERMIN:dd-MM-yyyy]], [[TERMIN:dd.MM.yyyy]]
        // [[DATAPROD]] / [[DATAPROD:format]] - data produkcji
        public static string PRM = "[[";
        /// <summary>
        /// PRM and SRM wrap the tag names in the plain Replace calls; the regex-based tags (TS,
        /// TERMIN, DATAPROD) and the final cleanup write [[ and ]] literally.
        /// </summary>
        public static string SRM = "]]";   
        
       

        #endregion
        /// <summary>
        /// Prints one label from a product row; tare is fixed at 0, so netto equals the weight.
        /// </summary>
        public bool printRow (dsTowary.TowaryRow trow)
        {
            // Example: "Nazwa|Skladniki" gives name "Nazwa" and keywords "Skladniki". Further
            // segments are ignored, and a text without '|' leaves keywords empty.
            string[] arrNameAndKeywords = trow.Description.Split('|');
            string name = "";
            if (arrNameAndKeywords.Length >= 1)
            {
                name = arrNameAndKeywords[0];
            }
            string keywords = "";
            if (arrNameAndKeywords.Length >= 2)
            { keywords = arrNameAndKeywords[1]; }
            int kopii = ileKopi;

            DateTime termin = DateTime.MinValue;
            // If reading ValideDate throws, the date stays DateTime.MinValue, which printFile
            // turns into an empty [[TERMIN]].
            try
            {
                termin = trow.ValideDate;
            }
            catch { 
            }
            // Argument order matters: Parm1 is the template path, trow.Name fills [[NAZWA:n]], the
            // description's first segment fills the table lines [[TAB:n]], and the second segment
            // fills the content lines [[SKLAD:n]].
            return printFile (trow.Parm1, trow.EAN, trow.Weight, trow.ExtId, termin, trow.Price, trow.Code, trow.Name, name, keywords, trow.StanMag, trow.JM, trow.Numer, trow.Cecha, user, 0, kopii);
        }
        /// <summary>
        /// Drops '=', turns '"' into '_' and turns a non-breaking space into a plain space; for
        /// example a="b" becomes a_b_.
        /// </summary>
        public static string usuńZnakiSpecjalne(string tekst)
        {
            return tekst.Replace("=", "").Replace('"', '_').Replace('\u00A0', ' ');
        }

        /// <summary>
        /// Returns the printer helper's result, or false when kopii is 0 or less or the template
        /// cannot be found. dataProd defaults to DateTime.MinValue, which leaves [[DATAPROD]]
        /// empty.
        /// </summary>
        public bool printFile(string templatePath, string ean, decimal weight, string serial, DateTime dueDate, decimal price, string kod, string name, string table, string content, decimal quantity, 
            string um, string number, string features, string userName, decimal taraWeight, int kopii = 1, string serial2 = "", string codeItem = "", string deliverer = "", string docNumber = "",
            string foreignNumber = "", string orgNumber = "", DateTime dataProd = default(DateTime),
            string stationName = "", string printServer = "", string printerNo = "", string runNumber = ""
            ) {
	        // Only a non-empty userName replaces the shared static user; otherwise the value left
	        // by an earlier call is used.
	        if (!string.IsNullOrEmpty(userName))
	        {
                user = userName;
	        } 
            bool result = true;
            if (kopii > 0)
            {
                // Template folder is C:\etykiety unless ZebraTemDir is set; the same folder also
                // receives the temporary print file.
                string folder = @"C:\etykiety";
                if (DocumentLibCore.Properties.Settings1.Default.ZebraTemDir != "")
                {
                    folder = DocumentLibCore.Properties.Settings1.Default.ZebraTemDir;
                } 
                // A path shorter than 2 characters means wzor.prn in the folder, and an existing
                // path is used as given. Anything else is taken as relative to the folder, so
                // "mleko.prn" becomes C:\etykiety\mleko.prn.
                if (templatePath.Length < 2)
                {
                    templatePath = Path.Combine(folder, "wzor.prn");
                }
                else if (!File.Exists(templatePath))
                {
                    templatePath = Path.Combine(folder, templatePath);
                }
                if (File.Exists(templatePath))
                {
                    string sourceText = File.ReadAllText(templatePath);
                    // Each text value goes through the PosPrintingHelper tool and then through
                    // usuńZnakiSpecjalne. The results overwrite the parameters, and the cleaned
                    // user also overwrites the static field.
                    kod = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(kod));
                    ean = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(ean));
                    serial = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(serial));
                    name = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(name));
                    table = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(table)); // rozkład
                    content = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(content));
                    features = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(features));
                    number = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(number));
                    user = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(user));
                    um = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(um));
                    serial2 = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(serial2));
                    codeItem = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(codeItem));
                    deliverer = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(deliverer));
                    docNumber = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(docNumber));
                    foreignNumber = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(foreignNumber));
                    orgNumber = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(orgNumber));
                    stationName = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(stationName));
                    printServer = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(printServer));
                    printerNo = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(printerNo));
                    runNumber = usuńZnakiSpecjalne(PosPrintingHelper.tools.usunPolskieZnaki(runNumber));
                    // Only these thirteen values get the German-character escapes; ean, serial,
                    // serial2, stationName, printServer, printerNo and runNumber stay as cleaned
                    // above.
                    kod = KodujNiemieckie(kod);
                    name = KodujNiemieckie(name);
                    table = KodujNiemieckie(table);
                    content = KodujNiemieckie(content);
                    features = KodujNiemieckie(features);
                    number = KodujNiemieckie(number);
                    um = KodujNiemieckie(um);
                    user = KodujNiemieckie(user);
                    codeItem = KodujNiemieckie(codeItem);
                    deliverer = KodujNiemieckie(deliverer);
                    docNumber = KodujNiemieckie(docNumber);
                    foreignNumber = KodujNiemieckie(foreignNumber);
                    orgNumber = KodujNiemieckie(orgNumber); 
                    
                    // Tags are matched as exact strings, so [[MA:3]] and [[MA]] never overlap. N
                    // formats use the current culture with group separators; for example, weight
                    // 1234.5 with N2 gives "1,234.50 kg" under an English culture.
                    sourceText = sourceText.Replace(PRM + WEIGHT + ":3" + SRM, weight.ToString("N3") + " kg"); // waga 3 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + WEIGHT + ":2" + SRM, weight.ToString("N2") + " kg"); // waga 2 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + WEIGHT + ":1" + SRM, weight.ToString("N1") + " kg"); // waga 1 miejsce po przecinku
                    sourceText = sourceText.Replace(PRM + WEIGHT + ":0" + SRM, weight.ToString("N0") + " kg"); // waga 0 miejsc po przecinku
                    // Plain ToString keeps the decimal's own scale, so 2.500 prints as "2.500 kg"
                    // and 2.5 as "2.5 kg", with the culture's decimal separator.
                    sourceText = sourceText.Replace(PRM + WEIGHT + SRM, weight.ToString() + " kg"); // waga bez formatowania
                    sourceText = sourceText.Replace(PRM + TARA + ":3" + SRM, taraWeight.ToString("N3") + " kg"); // tara 3 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + TARA + ":2" + SRM, taraWeight.ToString("N2") + " kg"); // tara 2 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + TARA + ":1" + SRM, taraWeight.ToString("N1") + " kg"); // tara 1 miejsce po przecinku
                    sourceText = sourceText.Replace(PRM + TARA + ":0" + SRM, taraWeight.ToString("N0") + " kg"); // tara 0 miejsc po przecinku
                    sourceText = sourceText.Replace(PRM + TARA + SRM, taraWeight.ToString() + " kg"); // tara bez formatowania

                    // Net weight, for example 10.250 - 0.250 = 10.000; it is negative when the
                    // tare exceeds the weight.
                    decimal netto = weight - taraWeight;

                    sourceText = sourceText.Replace(PRM + "NETTO:3" + SRM, netto.ToString("N3") + " kg"); // netto 3 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + "NETTO:2" + SRM, netto.ToString("N2") + " kg"); // netto 2 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + "NETTO:1" + SRM, netto.ToString("N1") + " kg"); // netto 1 miejsce po przecinku
                    sourceText = sourceText.Replace(PRM + "NETTO:0" + SRM, netto.ToString("N0") + " kg"); // netto 0 miejsc po przecinku
                    sourceText = sourceText.Replace(PRM + "NETTO" + SRM, netto.ToString() + " kg"); // netto bez formatowania

                    // Quantity tags are printed without a unit, unlike the weight, tare and net
                    // tags.
                    sourceText = sourceText.Replace(PRM + ILOSC + ":3" + SRM, quantity.ToString("N3")); // ilość 3 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + ILOSC + ":2" + SRM, quantity.ToString("N2")); // ilość 2 miejsca po przecinku
                    sourceText = sourceText.Replace(PRM + ILOSC + ":1" + SRM, quantity.ToString("N1")); // ilość 1 miejsce po przecinku
                    sourceText = sourceText.Replace(PRM + ILOSC + ":0" + SRM, quantity.ToString("N0")); // ilość 0 miejsc po przecinku
                    sourceText = sourceText.Replace(PRM + ILOSC + SRM, quantity.ToString()); // ilość bez formatowania
                    // [[CENA]] has only a two-decimal form, so 3.999 prints as 4.00.
                    sourceText = sourceText.Replace(PRM + PRICE + SRM, price.ToString("N2")); // cena 2 miejsca po przecinku
                    

                    // Several aliases share a value: KODTOW and TOWKOD give codeItem, NRDOK and
                    // NUMERDOK give docNumber, and ORGNUMER, ORGNUMBER and NRDOKZR give orgNumber.
                    sourceText = sourceText.Replace(PRM + UM + SRM, um);
                    sourceText = sourceText.Replace(PRM + EAN + SRM, ean);
                    sourceText = sourceText.Replace(PRM + KOD + SRM, kod);
                    sourceText = sourceText.Replace(PRM + USER + SRM, user);
                    sourceText = sourceText.Replace(PRM + SERIAL + SRM, serial);
                    sourceText = sourceText.Replace(PRM + "PARTIA2" + SRM, serial2);
                    sourceText = sourceText.Replace(PRM + "KODTOW" + SRM, codeItem);
                    sourceText = sourceText.Replace(PRM + "TOWKOD" + SRM, codeItem);
                    sourceText = sourceText.Replace(PRM + "DOSTAWCA" + SRM, deliverer);
                    sourceText = sourceText.Replace(PRM + "NRDOK" + SRM, docNumber);
                    sourceText = sourceText.Replace(PRM + "NUMERDOK" + SRM, docNumber);
                    sourceText = sourceText.Replace(PRM + "NROBCY" + SRM, foreignNumber);
                    sourceText = sourceText.Replace(PRM + "ORGNUMER" + SRM, orgNumber);
                    sourceText = sourceText.Replace(PRM + "ORGNUMBER" + SRM, orgNumber);
                    sourceText = sourceText.Replace(PRM + "NRDOKZR" + SRM, orgNumber);
                    sourceText = sourceText.Replace(PRM + "STANOWISKONAZWA" + SRM, stationName);
                    sourceText = sourceText.Replace(PRM + "SERWERDRUKU" + SRM, printServer);
                    sourceText = sourceText.Replace(PRM + "NRDRUKARKI" + SRM, printerNo);
                    sourceText = sourceText.Replace(PRM + "SZARZA" + SRM, runNumber);

                    // [[TS]] - bieżący czas drukowania, [[TS:format]] - wg wzorca .NET (np. [[TS:yy]], [[TS:dd-MM-yyyy HH:mm:ss]])
                    DateTime nowTs = DateTime.Now;
                    // Group 2 is the format, which cannot contain ']'. A format that ToString
                    // rejects returns the tag unchanged, so the final cleanup removes it and the
                    // label shows nothing there.
                    sourceText = Regex.Replace(sourceText, @"\[\[TS(:([^\]]+))?\]\]", delegate(Match m) {
                        if (m.Groups[2].Success)
                        {
                            try { return nowTs.ToString(m.Groups[2].Value); } catch { return m.Value; }
                        }
                        return nowTs.ToString("dd-MM-yyyy HH:mm:ss");
                    });

                    // [[TERMIN]] / [[TERMIN:format]] - termin ważności towaru
                    // [[DATAPROD]] / [[DATAPROD:format]] - data produkcji towaru
                    // Puste gdy brak danych (znacznik usuwany z etykiety).
                    MatchEvaluator dateEval = new MatchEvaluator(delegate(Match match) {
                        // A missing due date (MinValue) removes [[TERMIN]] and each of its
                        // formatted forms.
                        if (dueDate == DateTime.MinValue)
                        {
                            return "";
                        }
                        if (match.Groups[2].Success)
                        {
                            try { return dueDate.ToString(match.Groups[2].Value); } catch { return match.Value; }
                        }
                        // Without a format, the short date pattern of the current culture is used.
                        return dueDate.ToShortDateString();
                    });
                    sourceText = Regex.Replace(sourceText, @"\[\[TERMIN(:([^\]]+))?\]\]", dateEval);

                    // Same rules as the due date, applied to dataProd.
                    MatchEvaluator prodEval = new MatchEvaluator(delegate(Match match) {
                        if (dataProd == DateTime.MinValue)
                        {
                            return "";
                        }
                        if (match.Groups[2].Success)
                        {
                            try { return dataProd.ToString(match.Groups[2].Value); } catch { return match.Value; }
                        }
                        return dataProd.ToShortDateString();
                    });
                    sourceText = Regex.Replace(sourceText, @"\[\[DATAPROD(:([^\]]+))?\]\]", prodEval);
                    // Every replacement works on the text built so far, so any inserted value that
                    // contains [[...]] is erased by the final cleanup.
                    sourceText = sourceText.Replace(PRM + NUMER + SRM, number);

                    // •••••• obsługa ilości znaków w wierszu 
                    // sprawdzamy, czy dane mamy już podzielone na wiersze
                    string[] nameLines = name.Split(new string[] { "\r\n", "\r", "\n", "|" }, StringSplitOptions.None);
                    if (nameLines.Length == 1)
                    {
                        nameLines = nameLines[0].Split('|');
                    }
                    // jesli jest tylko 1 wiersz, a w parametrach programu jest zdefiniowana liczba znaków w wierszu, to dzielimy dane z podziałem wyrazów 
                    if (nameLines.Length == 1 && DocumentLibCore.Properties.Settings1.Default.ZebraLineLength != 0)
                    {
                        // Wrapping runs only when the name contains no line break or '|' and
                        // ZebraLineLength is non-zero.
                        int lineLength = DocumentLibCore.Properties.Settings1.Default.ZebraLineLength;
                        // Split() with no arguments splits on any whitespace, so repeated spaces
                        // give empty words, which the check below skips.
                        string[] nameWords = nameLines[0].Split();
                        Dictionary<int, string> nameLinesDict = new Dictionary<int, string>();
                        int currentIndex = 0;
                        nameLinesDict.Add(currentIndex, "");
                        foreach (string word in nameWords)
                        {
                            if (!string.IsNullOrEmpty(word))
                            {
                                if (nameLinesDict[currentIndex].Length + word.Length < lineLength)
                                {
                                    nameLinesDict[currentIndex] += " " + word;
                                }
                                else
                                {
                                    // Trimming removes the leading space the first line gets from
                                    // starting empty.
                                    nameLinesDict[currentIndex] = nameLinesDict[currentIndex].Trim();
                                    currentIndex += 1;
                                    nameLinesDict.Add(currentIndex, word);
                                }
                            }
                        }
                        nameLines = nameLinesDict.Values.ToArray<string>();
                    }
                    // koniec obsługi ilości znaków w wierszu   •••••••• 

                    //------------------------ nazwa
                    for (int lp = 0; lp < 10; lp++)
                    {
                        // Fills [[NAZWA:1]] to [[NAZWA:10]]; lines past the tenth are not printed,
                        // and missing lines become empty.
                        sourceText = sourceText.Replace(PRM + NAZWA + ":" + (lp + 1) + SRM, lp >= nameLines.Length? "" : nameLines[lp]);
                    }
                    //------------------------ rozkład TABELA
                    string[] tableLines = table.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    
                    // Table lines are split only on line breaks, not on '|'; up to 15 are used.
                    for (int lp = 0; lp < 15; lp++)
                    {
                        sourceText = sourceText.Replace(PRM + TABLE + ":" + (lp + 1) + SRM,
                            lp >= tableLines.Length ? "" : tableLines[lp]);
                    }
                    //------------------------ skład ze wszystkich OPISÓW
                    string[] contentLines = content.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                    for (int lp = 0; lp < 15; lp++)
                    {
                        sourceText = sourceText.Replace(PRM + CONTENT + ":" + (lp + 1) + SRM,
                            lp >= contentLines.Length ? "" : contentLines[lp]);
                    }
                    //------------------------ feautures TABELA wart cech. 
                    string[] featuresLines = features.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    // Features use '|' as separator only when they contain no line break. For
                    // example, "Kolor: czerwony|Rozmiar: L" fills [[CECHA:1]] and [[CECHA:2]].
                    if (featuresLines.Length == 1)
                    {
                        featuresLines = featuresLines[0].Split('|');
                    }
                    // These are the last tag replacements. The cleanup after them removes any
                    // [[...]] left, including unknown tags and NAZWA, TAB, SKLAD or CECHA numbers
                    // above the handled ranges.
                    for (int lp = 0; lp < 15; lp++)
                    {
                        sourceText = sourceText.Replace(PRM + CECHA + ":" + (lp + 1) + SRM,
                            lp >= featuresLines.Length ? "" : featuresLines[lp]);
                    }

                    // usuwamy bloki [[ ]] nieznanych lub niewypełnionych zmiennych
                    sourceText = Regex.Replace(sourceText, @"\[\[[^\[\]]*\]\]", ""); 

                    fileCount ++; // licznik obok Ticks, bo pliki tworzone w jednym ticku dostawały tę samą nazwę
                    // Ticks and counter are joined with no separator: Ticks 638000000000000000 and
                    // counter 5 give tmp_6380000000000000005.prn.
                    string tempPath = Path.Combine(folder, "tmp_" + DateTime.Now.Ticks.ToString() + fileCount.ToString() + ".prn");
                    // Windows-1250 with an empty replacement fallback, so characters the code page
                    // cannot hold are dropped instead of written as '?'.
                    var encoding1250 = Encoding.GetEncoding(1250, new EncoderReplacementFallback(""), new DecoderReplacementFallback(""));
               // tworzenie pliku
                    File.WriteAllText (tempPath, sourceText, encoding1250); 
                    // drukowanie
                    string drName = "ZebraPrinter";
                    // Printer name defaults to ZebraPrinter unless ZebraPrinterName is set; kopii
                    // is passed on to the helper.
                    if (DocumentLibCore.Properties.Settings1.Default.ZebraPrinterName != "")
                    {
                        drName = DocumentLibCore.Properties.Settings1.Default.ZebraPrinterName;
                    } 
                    result = PosPrintingHelper.RawPrinterHelper.SendFileToPrinter(drName, tempPath, kopii);
                    // Deleting the temp file is best effort: a failure is ignored, the file stays
                    // in the template folder, and the print result is returned either way.
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch { }
                    return result;
                }
                else
                {
                    // nie znaleziono pliku wzorca
                    return false;
                }
            }

            // Reached only when kopii is 0 or less.
            return false;

        }

        /// <summary>
        /// Replaces seven German letters (Ä ä Ö ö Ü ü ß) with the backslash sequences listed, case
        /// by case; all other characters pass through unchanged.
        /// </summary>
        public string KodujNiemieckie(string text)
        {
            return text.Replace("Ä", @"\8E").Replace("ä", @"\84").Replace("Ö", @"\99").Replace("ö", @"\94")
                .Replace("Ü", @"\9A").Replace("ü", @"\81").Replace("ß", @"\E1");
        }
    }
}
