/*
 * Data carriers: one links an Apilo order id to an ERP id with a state byte and attempt count, the
 * other holds an ERP document prepared for sending.
 */
namespace DokumentLibraryCore.Integracje.Apilo
{
    /// <summary>Rekord mapy Apilo &harr; ERP.</summary>
    public sealed class ApZamowienieRekord
    {
        public int Id { get; set; }
        public string ApiloId { get; set; } = "";
        public byte Stan { get; set; }
        public int LiczbaProb { get; set; }
        public int ErpId { get; set; }
        /// <summary>
        /// Unlike the other string fields, NrListu has no default and may stay null.
        /// </summary>
        public string NrListu { get; set; }
    }

    /// <summary>Dokument ERP gotowy do wyslania do Apilo.</summary>
    public sealed class ApDokumentDoWyslania
    {
        public int ErpId { get; set; }
        public string Numer { get; set; } = "";
        public string ApiloId { get; set; } = "";
        public decimal Netto { get; set; }
        public decimal Brutto { get; set; }
        public string Wartosc { get; set; } = "";
        public string Waluta { get; set; } = "PLN";
    }
}
