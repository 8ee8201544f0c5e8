/*
 * Plain data holder for one order record: row id, order id, a one-byte state, attempt count, ERP
 * id and NrListu, all freely settable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>Rekord zamówienia BL.</summary>
    public sealed class BlZamowienieRekord
    {
        public int Id { get; set; }
        public long OrderId { get; set; }
        public byte Stan { get; set; }
        public int LiczbaProb { get; set; }
        public int ErpId { get; set; }
        public string NrListu { get; set; }
    }
}
