using DokumentLibraryCore.Integracje;
using IntegrationClients.Baselinker;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Pojedynczy dokument wysłany do BaseLinkera – do logu i potwierdzenia statusu</summary>
    public sealed class BlDokumentDoWyslania
    {
        public int ErpId { get; set; }
        public string Numer { get; set; } = "";
        /// <summary>
        /// The BaseLinker order id is a long, while ErpId is an int.
        /// </summary>
        public long BlOrderId { get; set; }
        public string Wartosc { get; set; } = "";
        public string Kurier { get; set; } = "";
    }
}
