/*
 * Carries one ERP document's id and number, flags for existence, approval and cancellation, and
 * the NrListu text.
 */
namespace DokumentLibraryCore.Integracje
{
    public sealed class StatusDokumentuErp
    {
        public int ErpId { get; set; }
        public string Numer { get; set; } = "";
        public bool Istnieje { get; set; }
        public bool Zatwierdzony { get; set; }
        public bool Anulowany { get; set; }
        public string NrListu { get; set; } = "";
    }
}
