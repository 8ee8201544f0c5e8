/*
 * Holds one order from an external system in a shape independent of its source, with
 * BaselinkerMapper as one producer. String properties start empty rather than null, and Waluta
 * starts as PLN. Nabywca and Dostawa start as separate empty addresses, while Faktura stays null
 * until invoice data is mapped.
 */
using System;
using System.Collections.Generic;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Neutralny model zamówienia z zewnętrznego źródła (BaseLinker, WooCommerce…)
    /// </summary>
    public sealed class ZamowienieZewnetrzne
    {
        public string System { get; set; } = "";
        public string ZewnetrznyId { get; set; } = "";
        public string NumerObcy { get; set; } = "";
        public DateTime DataZamowienia { get; set; }
        public string Zrodlo { get; set; } = "";
        public string Waluta { get; set; } = "PLN";
        public decimal Zaplacono { get; set; }
        public string FormaPlatnosci { get; set; } = "";
        public bool Pobranie { get; set; }
        public string Uwagi { get; set; } = "";
        /// <summary>
        /// After BaselinkerMapper runs, this is the same instance as Faktura or Dostawa, so editing
        /// it also changes that address.
        /// </summary>
        public AdresZewnetrzny Nabywca { get; set; } = new AdresZewnetrzny();
        public AdresZewnetrzny Dostawa { get; set; } = new AdresZewnetrzny();
        public AdresZewnetrzny? Faktura { get; set; }
        public string Kurier { get; set; } = "";
        public string PunktOdbioru { get; set; } = "";
        public string PunktOdbioruNazwa { get; set; } = "";
        public string PunktOdbioruAdres { get; set; } = "";
        public string PunktOdbioruKodPocztowy { get; set; } = "";
        public string PunktOdbioruMiasto { get; set; } = "";
        public decimal KosztDostawy { get; set; }
        public string KontrahentKod { get; set; } = "";
        public string ZewnetrzneZrodloId { get; set; } = "";
        public string SklepZamowienieId { get; set; } = "";
        public DateTime? DataDodania { get; set; }
        public DateTime? DataZmianyStatusu { get; set; }
        public bool ChceFakturyFlaga { get; set; }
        /// <summary>
        /// BaselinkerMapper leaves these two properties at their defaults.
        /// </summary>
        public int? ApiloStatusPlatnosci { get; set; }
        public string ApiloIdZewnetrzny { get; set; } = "";
        /// <summary>
        /// Filled with product positions first, then the transport service position when delivery
        /// cost is positive.
        /// </summary>
        public List<PozycjaZamowieniaZewnetrznego> Pozycje { get; set; } = new();

        /// <summary>Informacje bez miejsca w modelu (np. needs_invoice, wysyłka zagraniczna) – do umieszczenia w opisie.</summary>
        public Dictionary<string, string> Opcje { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
