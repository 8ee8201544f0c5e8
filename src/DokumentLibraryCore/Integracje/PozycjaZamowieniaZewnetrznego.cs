namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Niezależna od API pozycja zamówienia z zewnętrznej usługi; ilość, cena brutto
    /// i stawka VAT mają już typy liczbowe.
    /// </summary>
    public sealed class PozycjaZamowieniaZewnetrznego
    {
        public string ZewnetrznyId { get; set; } = "";

        public string Kod { get; set; } = "";

        public string Ean { get; set; } = "";

        public string Nazwa { get; set; } = "";

        public string Jednostka { get; set; } = "";

        public decimal Ilosc { get; set; }

        /// <summary>
        /// The price is gross. A net figure has to be derived with StawkaVat, and this class does
        /// not fix whether that rate is a percent or a fraction.
        /// </summary>
        public decimal CenaBrutto { get; set; }

        public decimal StawkaVat { get; set; }

        public bool Usluga { get; set; }

        public string ZewnetrznyProduktId { get; set; } = "";

        /// <summary>Atrybuty wariantu pozycji jako tekst, np. "Kolor: Czarny".</summary>
        public string Atrybuty { get; set; } = "";
    }
}
