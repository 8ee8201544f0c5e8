// Zastępczy ERP (stand-in for Comarch Optima): Erp na połączeniu SQL z dokumentem (DokumentOptima)
// i komponentem WMS, który zapisuje dokumenty WMS jako dokumenty Optimy.
using System;
using DokumentLibraryCore;
using DokumentLibraryCore.Integracje;

namespace ErpZastepczy
{
    public class ErpOptima : SqlErp
    {
        public ErpOptima(string connectionString) : base(connectionString)
        {
            dokument = new DokumentOptima();
            WMS = new WmsOptima();
        }
    }

    public class WmsOptima : dsWmsDocuments
    {
        /// <summary>
        /// Dokument Optimy z pozycji dokumentu WMS: typ z DefId, inaczej z TypDokumentu= schematu (domyślnie 306 WZ);
        /// błąd (np. brak kartoteki) jako wyjątek — trafia do listy wyników.
        /// </summary>
        public override dsSchematyImportu.ImportResoult saveToERP(WmsDocumentsRow row, dsSchematyImportu.ImportSchematRow schemat)
        {
            getLinesFromDb(row.Id);
            var zz = new ZamowienieZewnetrzne { System = "WMS", NumerObcy = row.NumberString, Uwagi = row.Description };
            zz.Opcje["TypDokumentu"] = (row.DefId > 0 ? row.DefId : SchematKonfig.Z(schemat).Int("TypDokumentu", 306)).ToString();
            foreach (WmsLinesRow l in WmsLines)
                zz.Pozycje.Add(new PozycjaZamowieniaZewnetrznego { Kod = l.ItemCode, Ean = l.Barcode, Nazwa = l.Description, Jednostka = l.UM, Ilosc = l.Quantity });
            var wynik = DokumentOptima.Utworz(zz);
            if (wynik.ErrStatus != 0) throw new InvalidOperationException("Dokument WMS " + row.NumberString + ": " + wynik.ErrMsg);
            return wynik;
        }
    }
}
