using System.Collections.Generic;
using IntegrationClients.Http;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Wiersz katalogu BL z dopasowaniem do kartoteki ERP. Wiersz idzie do wysyłki tylko przy
    /// jednoznacznym dopasowaniu, znanej kartotece ERP i braku wariantów.</summary>
    public sealed class BlKatalogWiersz
    {
        public int Id { get; set; }
        public long BlId { get; set; }
        public long ParentId { get; set; }
        public bool MaWarianty { get; set; }
        public string Sku { get; set; }
        public string Ean { get; set; }
        public string Nazwa { get; set; }
        /// <summary>Id dopasowanej kartoteki ERP.</summary>
        public int? ErpId { get; set; }
        public string ErpKod { get; set; }
        public string Dopasowanie { get; set; } = "BRAK";
        /// <summary>
        /// Computed on each read, never stored: a row drops out of sending as soon as the match
        /// stops being unambiguous, ErpId becomes null or variants appear.
        /// </summary>
        public bool DoWysylki => BlDopasowanie.Jednoznaczne(Dopasowanie) && ErpId != null && !MaWarianty;
        /// <summary>magazyn BL =&gt; ilość.</summary>
        public Dictionary<string, decimal> StanyBl { get; set; } = new Dictionary<string, decimal>();
        /// <summary>grupa cenowa BL =&gt; cena.</summary>
        public Dictionary<long, decimal> CenyBl { get; set; } = new Dictionary<long, decimal>();
    }
}
