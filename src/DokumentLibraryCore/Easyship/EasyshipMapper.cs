/*
 * Turns one document header row and its item rows, together with a configuration object, into an
 * EasyshipOrder, and collects business problems as text in a list owned by the caller instead of
 * throwing. Columns are read through Str, Int and Dec, which give "", 0 or 0m for a missing column
 * or a database null, so a missing field shows up later as a validation message rather than an
 * exception. Pusty then turns blank strings into null so optional fields stay empty. CzekaNaDaneBl
 * is a separate check on the header row and does not use the built order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using IntegrationClients.Easyship;
using Newtonsoft.Json;

namespace DokumentLibraryCore.Easyship
{
    /// <summary>
    /// Mapowanie faktury Comarchu (dsDokument ds.Fa, HaNag + HaElementy) na struktury
    /// klienta Easyship.
    ///
    /// Klasa nie zna połączenia do SQL-a: dostaje gotowe wiersze dokumentu i konfigurację.
    /// </summary>
    public static class EasyshipMapper
    {
        /// <summary>
        /// Set both on the order header and on every order line built below.
        /// </summary>
        public const string OrderTypeOutbound = "OUTBOUND";    // wychodzący do klienta

        /// <summary>
        /// Buduje zamówienie Easyship z faktury.
        /// Błędy biznesowe (brak klienta, brak kuriera itp.) zbiera w <paramref name="bledy"/>,
        /// nie rzuca wyjątku.
        /// </summary>
        public static EasyshipOrder ZbudujZamowienie(dsDokument.NaglowkiRow nag, DataTable elementy,
                                                     EasyshipKonfig k, List<string> bledy)
        {
            // When OrderNbZNumeruObcego is on and a foreign number exists, the two numbers swap
            // roles: with numer "FA/1" and obcy "X9", OrderNb is "X9" and AdditionalCustomerNb is
            // "FA/1". With obcy "", OrderNb is "FA/1" and AdditionalCustomerNb is null.
            string numer = Str(nag, "TrN_NumerPelny");
            string obcy = Str(nag, "Es_NumerObcy");
            bool nbZObcego = k.OrderNbZNumeruObcego && obcy != "";

            // The country code is upper-cased and falls back to "PL" when blank. The row's courier
            // wins over the configured one, and Courier is null when both are blank. A description
            // that is only "-" leaves Remarks null.
            EasyshipOrder z = new EasyshipOrder
            {
                CompanyName = Pusty(k.Company),
                OrderNb = nbZObcego ? obcy : numer,
                OrderType = OrderTypeOutbound,
                ReceiverName = Str(nag, "Es_Odbiorca"),
                Street = Str(nag, "Es_Ulica"),
                City = Str(nag, "Es_Miasto"),
                ZipCode = Str(nag, "Es_KodPocztowy"),
                CountryCode = Pusty(Str(nag, "Es_KodKraju").ToUpperInvariant()) ?? "PL",
                Telephone = Pusty(Str(nag, "Es_Telefon")),
                Email = Pusty(Str(nag, "Es_Email")),
                Courier = Pusty(Str(nag, "Es_Kurier")) ?? Pusty(k.Kurier),
                Reference = Pusty(Str(nag, "Es_PunktOdbioru")),                        // punkt odbioru
                Remarks = Pusty(OpisBezMyslnika(Str(nag, "TrN_Opis"))),
                AdditionalCustomerNb = nbZObcego ? numer : Pusty(obcy),                 // drugi numer
                StockLocation = Pusty(k.StockLocation),                                 // magazyn realizujący
                FReservationAllowed = k.Rezerwacja,
                Location = Pusty(k.Location)
            };

            // Odbiorca będący firmą: nazwa odbiorcy trafia też do pola firmy odbiorcy.
            if (Int(nag, "Es_OdbiorcaFirma") == 1)
                z.ReceiverCompany = z.ReceiverName;

            // The list is attached to the order before the item loop, so lines added later are
            // already part of z.
            List<EasyshipOrderLine> linie = new List<EasyshipOrderLine>();
            z.EspOrderLines = linie;

            // "Wybrane z mapy" = ręczny wybór paczkomatu/punktu.
            bool wMapie = Str(nag, "Es_KurierZrodlo").StartsWith("MAPA", StringComparison.OrdinalIgnoreCase);
            // Upper-casing lets "inpost" match the "INPOST" comparison below.
            string punktTyp = Str(nag, "Es_PunktTyp").ToUpperInvariant();

            // Tells MetaZamowienia to take the raw pickup point column instead of z.Reference
            // after a courier override.
            bool nadpisanoKurierem = false;
            // The override applies only when the point was not picked from the map, KurierAllegro
            // is set and the source is "ALLEGRO" in any letter case. It replaces any courier taken
            // from the row or the configuration. The else branch only adds a message, and the
            // order is still returned with whatever courier the configuration gave.
            if (!wMapie && k.KurierAllegro != "" && Str(nag, "Es_Zrodlo").Equals("ALLEGRO", StringComparison.OrdinalIgnoreCase))
            {
                z.Courier = k.KurierAllegro;
                nadpisanoKurierem = true;
            }
            else if (!wMapie && punktTyp != "" && punktTyp != "INPOST"
                     && Pusty(Str(nag, "Es_Kurier")) == null
                     && k.PunktBezMapyBlad)
            {
                // Punkt bez kodu kuriera.
                bledy.Add("brak kodu kuriera dla punktu " + punktTyp + " " + z.Reference +
                    (Str(nag, "Es_SposobDostawy") != "" ? " (sposób dostawy: " + Str(nag, "Es_SposobDostawy") + ")" : "") +
                    " — uzupełnij dbo.EasyshipKurierzyMapa albo ustaw PunktBezMapy=DOMYSLNY");
            }

            // MetaZamowienia can still return null when every meta value is blank.
            if (k.DaneZamowienia)
                z.OrderDocJson = MetaZamowienia(nag, punktTyp, nadpisanoKurierem ? Str(nag, "Es_PunktOdbioru") : z.Reference);

            // Numer listu przewozowego dopisywany do uwag.
            string nrListu = Str(nag, "Es_NrListu");
            // For example, nrListu "123" with Remarks "abc" gives "List przewozowy: 123 abc". With
            // Remarks null, Trim removes the trailing space.
            if (nrListu != "")
                z.Remarks = Pusty(("List przewozowy: " + nrListu + " " + z.Remarks).Trim());

            // Pobranie — tylko dla form płatności skonfigurowanych jako pobraniowe.
            if (k.CodFPl.Contains(Int(nag, "TrN_FPlId")))
            {
                // The gross total is written with two decimals and a dot separator, for example
                // 123.4 becomes "123.40". The currency falls back to "PLN" when blank.
                z.CodValue = Dec(nag, "TrN_RazemBrutto").ToString("0.00", CultureInfo.InvariantCulture);
                z.CodCurrency = Pusty(Str(nag, "TrN_Waluta")) ?? "PLN";
            }

            foreach (DataRow w in elementy.Rows)
            {
                // Fields of a deleted DataRow cannot be read, so such rows are skipped before any
                // column access.
                if (w.RowState == DataRowState.Deleted) continue;

                string kodOptima = Str(w, "OptimaKod");
                if (kodOptima == "") kodOptima = Str(w, "Code");    // fallback Code
                // The fallback to Code happens before remapping, so KodTowaru always receives the
                // code that will actually be used.
                kodOptima = k.KodTowaru(kodOptima);                 // przemapowanie kodu towaru
                string ean = Str(w, "EAN");
                double ilosc = (double)Dec(w, "InvoiceQuantity");
                // Lines with zero or negative quantity produce no order line, and they can leave
                // the order with no lines at all.
                if (ilosc <= 0) continue;

                // With ItemPoEan on and an EAN present, Item is the EAN and Index is the code.
                // With an empty EAN, Item falls back to the code. ExtLineIdent carries ErpId as
                // text, "0" when missing, and EasyshipRepo parses it back as the line id.
                linie.Add(new EasyshipOrderLine
                {
                    Item = k.ItemPoEan && ean != "" ? ean : kodOptima,   // EAN albo OptimaKod
                    Index = k.ItemPoEan ? Pusty(kodOptima) : Pusty(ean), // identyfikator dodatkowy
                    Description = Pusty(Str(w, "Name")),
                    Qty = ilosc,
                    ExtLineIdent = Int(w, "ErpId").ToString(CultureInfo.InvariantCulture),
                    OrderType = OrderTypeOutbound
                });
            }

            // Validation runs after all overrides and lines are in place, so it checks final
            // values. Several messages can be added for one document.
            if (string.IsNullOrEmpty(z.OrderNb)) bledy.Add("brak numeru dokumentu");
            if (linie.Count == 0) bledy.Add("brak pozycji towarowych (usługi są pomijane)");
            if (string.IsNullOrEmpty(z.ReceiverName)) bledy.Add("brak nazwy odbiorcy");
            if (string.IsNullOrEmpty(z.Street)) bledy.Add("brak ulicy odbiorcy");
            if (string.IsNullOrEmpty(z.City)) bledy.Add("brak miasta odbiorcy");
            if (string.IsNullOrEmpty(z.ZipCode)) bledy.Add("brak kodu pocztowego odbiorcy");
            // Catches lines whose Item ended empty, for example when both OptimaKod and Code are
            // blank.
            if (linie.Exists(delegate(EasyshipOrderLine l) { return string.IsNullOrEmpty(l.Item); }))
                bledy.Add("pozycja bez kodu towaru");
            if (string.IsNullOrEmpty(z.Courier))
                bledy.Add("brak kuriera (EasyShip wymaga; ustaw Kurier= w Isc_Parm)");
            return z;
        }

        /// <summary>
        /// Czy zamówienie (Allegro/BASE) ma jeszcze czekać na dane z Baselinkera:
        /// tylko gdy Es_BlDane = 0 i zamówienie jest młodsze niż CzekajNaDaneBlMin minut.
        /// </summary>
        public static bool CzekaNaDaneBl(DataRow nag, EasyshipKonfig k)
        {
            // Returns true only when all of these hold: a positive wait time, an Es_BlDane column
            // that is present, not null and equal to 0, a source of "ALLEGRO" or "BASE", and an
            // age below the limit. For example, a limit of 15 with Es_WiekMin 10 waits, and with
            // Es_WiekMin 15 it does not.
            if (k.CzekajNaDaneBlMin <= 0) return false;                 // 0 = wyłączone
            if (!nag.Table.Columns.Contains("Es_BlDane") || nag.IsNull("Es_BlDane"))
                return false;
            if (Int(nag, "Es_BlDane") != 0) return false;

            string zrodlo = Str(nag, "Es_Zrodlo");
            if (!zrodlo.Equals("ALLEGRO", StringComparison.OrdinalIgnoreCase)
                && !zrodlo.Equals("BASE", StringComparison.OrdinalIgnoreCase))
                return false;

            return Int(nag, "Es_WiekMin") < k.CzekajNaDaneBlMin;
        }

        private static string OpisBezMyslnika(string opis) => opis.Trim() == "-" ? "" : opis;

        /// <summary>
        /// Whitespace-only or null becomes null, and any other value is returned trimmed.
        /// </summary>
        private static string Pusty(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

        /// <summary>
        /// Converts with the invariant culture and trims. A missing column or DBNull gives "",
        /// never null.
        /// </summary>
        private static string Str(DataRow r, string kolumna)
            => r.Table.Columns.Contains(kolumna) && !r.IsNull(kolumna)
                ? Convert.ToString(r[kolumna], CultureInfo.InvariantCulture)?.Trim() ?? "" : "";

        /// <summary>
        /// Convert.ToInt32 throws for text that is not a number. Only a missing column or DBNull
        /// maps to 0.
        /// </summary>
        private static int Int(DataRow r, string kolumna)
            => r.Table.Columns.Contains(kolumna) && !r.IsNull(kolumna)
                ? Convert.ToInt32(r[kolumna], CultureInfo.InvariantCulture) : 0;

        private static decimal Dec(DataRow r, string kolumna)
            => r.Table.Columns.Contains(kolumna) && !r.IsNull(kolumna)
                ? Convert.ToDecimal(r[kolumna], CultureInfo.InvariantCulture) : 0m;

        // Pola bez ustrukturyzowanego odpowiednika w zamówieniu — "Meta" to jedyny sposób
        // na dostarczenie tych informacji operatorowi.
        private static string MetaZamowienia(DataRow n, string punktTyp, string punktId)
        {
            // Each entry is a Name/Value pair. Dodaj skips blank values and trims the ones it
            // keeps, so the list holds only filled fields, in the order added below.
            var meta = new List<Dictionary<string, string>>();
            void Dodaj(string nazwa, string wartosc)
            {
                if (!string.IsNullOrWhiteSpace(wartosc))
                    meta.Add(new Dictionary<string, string> { ["Name"] = nazwa, ["Value"] = wartosc.Trim() });
            }
            Dodaj("BaselinkerOrderId",     Str(n, "Es_BlOrderId"));
            Dodaj("OrderSource",           Str(n, "Es_BlZrodlo"));
            Dodaj("MarketplaceOrderId",    Str(n, "Es_ZamowienieMarketplace"));
            Dodaj("DeliveryMethod",        Str(n, "Es_SposobDostawy"));
            Dodaj("PickupPointType",       punktTyp);
            Dodaj("PickupPointId",         punktId);
            Dodaj("PickupPointName",       Str(n, "Es_PunktNazwa"));
            Dodaj("PickupPointAddress",    Str(n, "Es_PunktAdres"));
            // Returns null rather than an empty list. Otherwise the result looks like
            // {"Meta":[{"Name":"DeliveryMethod","Value":"..."}]}.
            if (meta.Count == 0) return null;
            return JsonConvert.SerializeObject(new Dictionary<string, object> { ["Meta"] = meta });
        }
    }
}
