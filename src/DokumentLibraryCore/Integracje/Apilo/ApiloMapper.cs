/*
 * Converts an Apilo order into the shared external-order model without I/O, reading configuration
 * for cash-on-delivery payment types, the transport code and the fallback VAT rate. Mapuj fills
 * the header, resolves addresses through Adres and Pierwszy and notes through Uwagi, then turns
 * each item into a position, parsing its rate with Stawka and summing service items into the
 * delivery cost.
 */
using DokumentLibraryCore.Integracje.Baselinker;
using IntegrationClients.Apilo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DokumentLibraryCore.Integracje.Apilo
{
    /// <summary>
    /// Mapping zam&oacute;wienia Apilo &rarr; wsp&oacute;lny model. Czysta logika (bez I/O), do test&oacute;w.
    /// </summary>
    public static class ApiloMapper
    {
        /// <summary>type = 2 (doliczona usluga) to wlasnie transport/pobranie.</summary>
        public const int TypPozycjiUsluga = 2;

        public static ZamowienieZewnetrzne Mapuj(ApiloOrder o, SchematKonfig parametry)
        {
            // Payment type ids from PlatnosciPobranie; an order whose PaymentType is among them is
            // flagged as cash on delivery.
            HashSet<int> pobraniowe = new HashSet<int>(parametry.ListaInt("PlatnosciPobranie"));

            ZamowienieZewnetrzne z = new ZamowienieZewnetrzne { System = "APILO" };
            z.ZewnetrznyId = o.Id ?? "";
            z.NumerObcy = o.Id ?? "";
            // Prefers OrderedAt, then CreatedAt, using the current moment only when both are null;
            // the result is in local time.
            z.DataZamowienia = (o.OrderedAt ?? o.CreatedAt ?? DateTimeOffset.UtcNow).LocalDateTime;
            z.Zrodlo = "APILO";
            z.Waluta = string.IsNullOrWhiteSpace(o.OriginalCurrency) ? "PLN" : o.OriginalCurrency.Trim().ToUpperInvariant();
            z.Zaplacono = o.OriginalAmountTotalPaid;
            z.FormaPlatnosci = o.PaymentType.ToString(CultureInfo.InvariantCulture);
            z.Pobranie = pobraniowe.Contains(o.PaymentType);
            z.Uwagi = Uwagi(o);
            z.KontrahentKod = (o.CustomerLogin ?? "").Trim();
            z.DataDodania = o.CreatedAt?.LocalDateTime;
            z.DataZmianyStatusu = o.UpdatedAt?.LocalDateTime;
            z.ApiloStatusPlatnosci = o.PaymentStatus;
            z.ApiloIdZewnetrzny = (o.IdExternal ?? "").Trim();

            // Falls back to the customer address, or to an empty address when neither exists;
            // blank email or phone is then filled from the customer address.
            z.Dostawa = Adres(o.AddressDelivery ?? o.AddressCustomer);
            z.Dostawa.Email = Pierwszy(z.Dostawa.Email, o.AddressCustomer?.Email);
            z.Dostawa.Telefon = Pierwszy(z.Dostawa.Telefon, o.AddressCustomer?.Phone);
            // An invoice address is mapped only when the order asks for an invoice; its blank
            // contact fields borrow the completed delivery contact.
            if (o.IsInvoice && o.AddressInvoice != null)
            {
                z.Faktura = Adres(o.AddressInvoice);
                z.Faktura.Email = Pierwszy(z.Faktura.Email, z.Dostawa.Email);
                z.Faktura.Telefon = Pierwszy(z.Faktura.Telefon, z.Dostawa.Telefon);
            }
            // The buyer is the invoice address only when it carries a non-empty normalized NIP;
            // otherwise the delivery address is used.
            z.Nabywca = z.Faktura != null && z.Faktura.Nip != "" ? z.Faktura : z.Dostawa;

            foreach (ApiloOrderItem it in o.OrderItems ?? new List<ApiloOrderItem>())
            {
                bool usluga = it.Type == TypPozycjiUsluga;
                // Type 2 items get the configured transport code instead of their SKU, and the
                // VatTransport fallback (default 23) applies to any item with blank or unparseable
                // tax.
                z.Pozycje.Add(new PozycjaZamowieniaZewnetrznego
                {
                    ZewnetrznyId = it.Id.ToString(CultureInfo.InvariantCulture),
                    Kod = usluga ? parametry.Tekst("UslugaTransport", "TRANSPORT") : (it.Sku ?? "").Trim(),
                    Ean = (it.Ean ?? "").Trim(),
                    Nazwa = (it.OriginalName ?? "").Trim(),
                    Ilosc = it.Quantity,
                    CenaBrutto = it.OriginalPriceWithTax,
                    StawkaVat = Stawka(it.Tax, parametry.Int("VatTransport", 23)),
                    Jednostka = (it.Unit ?? "").Trim(),
                    Usluga = usluga,
                    ZewnetrznyProduktId = it.ProductId?.ToString(CultureInfo.InvariantCulture) ?? "",
                });
                // Adds gross price times quantity for each service item, e.g. 15.00 × 1 plus 5.00
                // × 2 adds 25.00.
                if (usluga) z.KosztDostawy += it.OriginalPriceWithTax * it.Quantity;
            }
            return z;
        }

        internal static AdresZewnetrzny Adres(ApiloAddress a)
        {
            if (a == null) return new AdresZewnetrzny();
            return new AdresZewnetrzny
            {
                Nazwa = (a.Name ?? "").Trim(),
                Firma = (a.CompanyName ?? "").Trim(),
                Nip = BaselinkerMapper.NormalizujNip(a.CompanyTaxNumber),
                Ulica = ((a.StreetName ?? "").Trim() + " " + (a.StreetNumber ?? "").Trim()).Trim(),
                Miasto = (a.City ?? "").Trim(),
                KodPocztowy = (a.ZipCode ?? "").Trim(),
                KrajKod = BaselinkerMapper.Kraj(a.Country),
                Telefon = (a.Phone ?? "").Trim(),
                Email = (a.Email ?? "").Trim(),
            };
        }

        internal static decimal Stawka(string tax, decimal domyslna)
        {
            // Drops a trailing percent sign and turns a comma into a dot, so "23%" gives 23 and
            // "5,5" gives 5.5; text such as "zw" returns the fallback.
            if (string.IsNullOrWhiteSpace(tax)) return domyslna;
            decimal v;
            string t = tax.Trim().TrimEnd('%').Replace(',', '.');
            return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : domyslna;
        }

        /// <summary>
        /// Keeps a untrimmed unless it is blank; then returns b trimmed, or an empty string for
        /// null.
        /// </summary>
        private static string Pierwszy(string a, string b) => string.IsNullOrWhiteSpace(a) ? (b ?? "").Trim() : a;

        /// <summary>
        /// Joins the external id, the login and each type 1 note with text using " | ", e.g. "Zam.
        /// zewn.: A1 | Login: k1"; with none present the result is empty.
        /// </summary>
        private static string Uwagi(ApiloOrder o)
        {
            List<string> l = new List<string>();
            if (!string.IsNullOrWhiteSpace(o.IdExternal)) l.Add("Zam. zewn.: " + o.IdExternal.Trim());
            if (!string.IsNullOrWhiteSpace(o.CustomerLogin)) l.Add("Login: " + o.CustomerLogin.Trim());
            foreach (var n in (o.OrderNotes ?? new List<ApiloOrderNote>())
                     .Where(note => note.Type == 1 && !string.IsNullOrWhiteSpace(note.Comment)))
                l.Add("Klient: " + n.Comment.Trim());
            return string.Join(" | ", l);
        }
    }
}
