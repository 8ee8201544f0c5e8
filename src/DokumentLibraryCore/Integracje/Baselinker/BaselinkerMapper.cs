/*
 * Converts one BaseLinker order into the neutral ZamowienieZewnetrzne model. Mapuj copies header,
 * payment, pickup-point and delivery fields, trimming text and turning nulls into empty strings.
 * It then adds an invoice address only when invoice data exists, chooses the buyer, and appends
 * one position per product plus a transport service position for paid delivery. The internal
 * helpers hold the normalisation rules for source, notes, country and NIP.
 */
using DokumentLibraryCore.Integracje;
using IntegrationClients.Baselinker;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    public static class BaselinkerMapper
    {
        /// <summary>
        /// Builds a new model on each call. The order date falls back from confirmation time to add
        /// time, and then to the current UTC time, always converted to local time. A blank currency
        /// becomes PLN. SklepZamowienieId is filled only when the source is shop; otherwise it
        /// stays empty.
        /// </summary>
        public static ZamowienieZewnetrzne Mapuj(BlOrder o, SchematKonfig parametry)
        {
            var z = new ZamowienieZewnetrzne
            {
                System = "BASELINKER",
                ZewnetrznyId = o.OrderId.ToString(),
                NumerObcy = o.OrderId.ToString(),
                DataZamowienia = (o.DateConfirmedUtc ?? o.DateAddUtc ?? DateTimeOffset.UtcNow).LocalDateTime,
                Zrodlo = Zrodlo(o),
                Waluta = string.IsNullOrWhiteSpace(o.Currency) ? "PLN" : o.Currency.Trim().ToUpperInvariant(),
                Zaplacono = o.PaymentDone,
                FormaPlatnosci = (o.PaymentMethod ?? "").Trim(),
                Pobranie = o.PaymentMethodCod == "1",
                Uwagi = Uwagi(o),
                Kurier = (o.DeliveryMethod ?? "").Trim(),
                PunktOdbioru = (o.DeliveryPointId ?? "").Trim(),
                PunktOdbioruNazwa = (o.DeliveryPointName ?? "").Trim(),
                PunktOdbioruAdres = (o.DeliveryPointAddress ?? "").Trim(),
                PunktOdbioruKodPocztowy = (o.DeliveryPointPostcode ?? "").Trim(),
                PunktOdbioruMiasto = (o.DeliveryPointCity ?? "").Trim(),
                KosztDostawy = o.DeliveryPrice,
                KontrahentKod = (o.UserLogin ?? "").Trim(),
                DataDodania = o.DateAddUtc?.LocalDateTime,
                DataZmianyStatusu = o.DateInStatusUtc?.LocalDateTime,
                ZewnetrzneZrodloId = o.OrderSourceId.ToString(CultureInfo.InvariantCulture),
                SklepZamowienieId = (o.OrderSource ?? "").Trim().ToLowerInvariant() == "shop"
                    ? o.ShopOrderId.ToString(CultureInfo.InvariantCulture) : "",
                ChceFakturyFlaga = o.WantInvoice == "1",
                Dostawa = new AdresZewnetrzny
                {
                    Nazwa = (o.DeliveryFullname ?? "").Trim(),
                    Firma = (o.DeliveryCompany ?? "").Trim(),
                    Ulica = (o.DeliveryAddress ?? "").Trim(),
                    Miasto = (o.DeliveryCity ?? "").Trim(),
                    KodPocztowy = (o.DeliveryPostcode ?? "").Trim(),
                    KrajKod = Kraj(o.DeliveryCountryCode),
                    Telefon = (o.Phone ?? "").Trim(),
                    Email = (o.Email ?? "").Trim()
                }
            };

            var nip = NormalizujNip(o.InvoiceNip);
            // Any one of full name, company or normalised NIP creates an invoice address. Street,
            // city or postcode alone do not.
            var maFaktura = !string.IsNullOrWhiteSpace(o.InvoiceFullname) || !string.IsNullOrWhiteSpace(o.InvoiceCompany) || nip != "";
            if (maFaktura)
            {
                z.Faktura = new AdresZewnetrzny
                {
                    Nazwa = (o.InvoiceFullname ?? "").Trim(),
                    Firma = (o.InvoiceCompany ?? "").Trim(),
                    Nip = nip,
                    Ulica = (o.InvoiceAddress ?? "").Trim(),
                    Miasto = (o.InvoiceCity ?? "").Trim(),
                    KodPocztowy = (o.InvoicePostcode ?? "").Trim(),
                    KrajKod = Kraj(o.InvoiceCountryCode),
                    // faktura często bez kontaktu – uzupełnij z dostawy
                    Telefon = z.Dostawa.Telefon,
                    Email = z.Dostawa.Email
                };
            }
            // The buyer is the invoice address only when that address has a NIP; an invoice with
            // just a name falls back to the delivery address. The chosen object is the same
            // instance, not a copy.
            z.Nabywca = z.Faktura != null && z.Faktura.Nip != "" ? z.Faktura : z.Dostawa;

            // pozycje
            foreach (var p in o.Products ?? new List<BlOrderProduct>())
            {
                // A null product list yields no product positions. Quantity, gross price and VAT
                // rate are copied unchanged.
                z.Pozycje.Add(new PozycjaZamowieniaZewnetrznego
                {
                    ZewnetrznyId = p.OrderProductId.ToString(),
                    Kod = (p.Sku ?? "").Trim(),
                    Ean = (p.Ean ?? "").Trim(),
                    Nazwa = (p.Name ?? "").Trim(),
                    Ilosc = p.Quantity,
                    CenaBrutto = p.PriceBrutto,
                    StawkaVat = p.TaxRate,
                    ZewnetrznyProduktId = (p.ProductId ?? "").Trim(),
                    Atrybuty = (p.Attributes ?? "").Trim()
                });
            }

            // koszt dostawy jako usługa
            if (o.DeliveryPrice > 0m)
            {
                // Delivery cost stays in KosztDostawy and is also added as a one-piece service
                // line, only when positive. Code and VAT rate come from the UslugaTransport and
                // VatTransport keys, with TRANSPORT and 23 passed as second arguments.
                var kodTransportu = parametry.Tekst("UslugaTransport", "TRANSPORT");
                z.Pozycje.Add(new PozycjaZamowieniaZewnetrznego
                {
                    Kod = kodTransportu,
                    Nazwa = "TRANSPORT",
                    Ilosc = 1,
                    CenaBrutto = o.DeliveryPrice,
                    StawkaVat = parametry.Int("VatTransport", 23),
                    Usluga = true
                });
            }

            return z;
        }

        /// <summary>
        /// Blank gives INNE, shop gives SKLEP and personal gives RECZNE. Any other source comes
        /// back upper-cased, e.g. " Abc " gives ABC.
        /// </summary>
        internal static string Zrodlo(BlOrder o)
        {
            var s = (o.OrderSource ?? "").Trim().ToLowerInvariant();
            if (s == "") return "INNE";
            if (s == "shop") return "SKLEP";
            if (s == "personal") return "RECZNE";
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Joins the non-blank external id, login and customer comment, each with its prefix, using
        /// " | ". Returns an empty string when all three are blank.
        /// </summary>
        internal static string Uwagi(BlOrder o)
        {
            var czesci = new List<string>();
            if (!string.IsNullOrWhiteSpace(o.ExternalOrderId)) czesci.Add("Zam. zewn.: " + o.ExternalOrderId.Trim());
            if (!string.IsNullOrWhiteSpace(o.UserLogin)) czesci.Add("Login: " + o.UserLogin.Trim());
            if (!string.IsNullOrWhiteSpace(o.UserComments)) czesci.Add("Klient: " + o.UserComments.Trim());
            return string.Join(" | ", czesci);
        }

        /// <summary>
        /// A null or blank code defaults to PL; any other code is trimmed and upper-cased.
        /// </summary>
        internal static string Kraj(string? kod)
        {
            if (string.IsNullOrWhiteSpace(kod)) return "PL";
            return kod.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Keeps letters and digits, upper-cases them and drops a leading PL, e.g. "pl
        /// 123-456-78-90" becomes "1234567890". Blank input gives "".
        /// </summary>
        internal static string NormalizujNip(string? nip)
        {
            if (string.IsNullOrWhiteSpace(nip)) return "";
            var s = new string(nip.Where(c => char.IsLetterOrDigit(c)).ToArray()).ToUpperInvariant();
            return s.StartsWith("PL") ? s.Substring(2) : s;
        }
    }
}
