/*
 * Reads ERP goods, per-warehouse stock and prices from SQL views, and writes the BL catalogue
 * along with its price, stock and error columns. Every public method passes a lambda to Wykonaj,
 * which forwards it, the connection factory and the _zamykaj flag to PolaczenieWspolne.Wykonaj.
 * Each write method runs its whole batch in one transaction that is committed only after the last
 * row. ZapiszKatalog writes each row's Blk_Id back into the caller's objects, and the later price,
 * stock and error writes key on those ids. The static view-name overrides are shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>
    /// Repozytorium katalogu BL. Odczyty ERP przez widoki SQL;
    /// zapis katalogu per konto, zapis stanów/cen/błędu per pozycja katalogu.
    /// </summary>
    public sealed class BlKatalogRepo
    {
        /// <summary>
        /// Factory handed to PolaczenieWspolne.Wykonaj on every call; the constructor guarantees it
        /// is not null.
        /// </summary>
        private readonly Func<SqlConnection> _polaczenie;
        /// <summary>
        /// Passed unchanged to PolaczenieWspolne.Wykonaj with every operation; it defaults to true.
        /// </summary>
        private readonly bool _zamykaj;

        /// <summary>Testowy override nazw widoków (null = produkcyjne).</summary>
        internal static string WidokTowarowDlaTestow { get; set; }
        /// <summary>
        /// Static like the goods override, so it affects every instance; its text is spliced into
        /// the SELECT as the view name, and null selects the dbo view.
        /// </summary>
        internal static string WidokStanowDlaTestow { get; set; }
        internal static string WidokCenDlaTestow { get; set; }

        public BlKatalogRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            // A null factory fails here instead of at the first query.
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        /// <summary>Towary ERP z kodem/EAN (BlTowaryView).</summary>
        public List<TowarErp> PobierzTowaryErp()
        {
            return Wykonaj(conn =>
            {
                using var cmd = new SqlCommand(
                    "SELECT Ext_ErpId, Ext_Kod, Ext_Ean, Ext_Nazwa FROM " + (WidokTowarowDlaTestow ?? "dbo.BlTowaryView"), conn);
                // Timeout in seconds; the whole view is read because there is no WHERE clause.
                cmd.CommandTimeout = 120;
                using var r = cmd.ExecuteReader();
                var lista = new List<TowarErp>();
                while (r.Read())
                {
                    // Kod is never null in the result, because NULL becomes "", while Ean and
                    // Nazwa keep null.
                    lista.Add(new TowarErp
                    {
                        ErpId = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture),
                        Kod = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1)) ?? "",
                        Ean = r.IsDBNull(2) ? null : Convert.ToString(r.GetValue(2)),
                        Nazwa = r.IsDBNull(3) ? null : Convert.ToString(r.GetValue(3))
                    });
                }
                return lista;
            });
        }

        /// <summary>Stany per magazyn (BlStanyView): (erpId, magazynErp, stan, rezerwacje).</summary>
        public List<(int ErpId, string Magazyn, decimal Stan, decimal Rezerwacje)> PobierzStanyErp()
        {
            return Wykonaj(conn =>
            {
                using var cmd = new SqlCommand(
                    "SELECT Ext_ErpId, Ext_Magazyn, Ext_Stan, Ext_Rezerwacje FROM " + (WidokStanowDlaTestow ?? "dbo.BlStanyView"), conn);
                cmd.CommandTimeout = 120;
                using var r = cmd.ExecuteReader();
                var lista = new List<(int, string, decimal, decimal)>();
                while (r.Read())
                {
                    // A NULL warehouse becomes "" and NULL stock or reservations become 0, so the
                    // row (7, NULL, NULL, 3) yields (7, "", 0, 3).
                    lista.Add((Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture),
                        r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1)) ?? "",
                        r.IsDBNull(2) ? 0 : Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture),
                        r.IsDBNull(3) ? 0 : Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture)));
                }
                return lista;
            });
        }

        /// <summary>Ceny ERP (BlCenyView) dla podanych numerów cen: (erpId, nrCeny) → brutto.</summary>
        public Dictionary<(int ErpId, int NrCeny), decimal> PobierzCenyErp(IEnumerable<int> numeryCen)
        {
            return Wykonaj(conn =>
            {
                // Distinct ints formatted with the invariant culture, so {2, 1, 2} gives "2,1";
                // this text is spliced into the IN clause.
                string lista = string.Join(",", numeryCen.Distinct().Select(n => n.ToString(CultureInfo.InvariantCulture)));
                var wynik = new Dictionary<(int, int), decimal>();
                // Empty input returns an empty dictionary without running a query, since "IN ()"
                // is not valid SQL.
                if (lista.Length == 0) return wynik;
                using var cmd = new SqlCommand(
                    "SELECT Ext_ErpId, Ext_NrCeny, Ext_CenaBrutto FROM " + (WidokCenDlaTestow ?? "dbo.BlCenyView") + " WHERE Ext_NrCeny IN (" + lista + ")", conn);
                cmd.CommandTimeout = 120;
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // NULL prices are skipped, so a missing key means there is no usable price,
                    // not a price of zero.
                    if (r.IsDBNull(2)) continue;
                    // If the view returns a (ErpId, NrCeny) pair twice, the last row read wins.
                    wynik[(Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture),
                        Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture))] =
                        Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture);
                }
                return wynik;
            });
        }

        /// <summary>
        /// Zapis katalogu konta (transakcja): dezaktywuje stare rekordy, wstawia/aktualizuje
        /// wiersze (z parent i cenami), ustawia Id w przekazanych wierszach.
        /// </summary>
        public void ZapiszKatalog(int kontoId, long inventoryId, IList<BlKatalogWiersz> wiersze)
        {
            _ = Wykonaj(conn =>
            {
                // The deactivation, every row upsert and every price upsert share this
                // transaction; an exception before Commit leaves the disposed transaction rolled
                // back.
                using var tx = conn.BeginTransaction();
                // Deactivates every active row of this account and inventory first; rows re-sent
                // below are set back to active, so rows missing from wiersze stay at Blk_Aktywny =
                // 0.
                using (var dez = new SqlCommand("UPDATE dbo.BlKatalog SET Blk_Aktywny = 0, Blk_TS_Mod = SYSDATETIME() WHERE Blk_KontoId = @k AND Blk_InventoryId = @i AND Blk_Aktywny = 1", conn, tx))
                {
                    dez.Parameters.Add("@k", System.Data.SqlDbType.Int).Value = kontoId;
                    dez.Parameters.Add("@i", System.Data.SqlDbType.BigInt).Value = inventoryId;
                    dez.ExecuteNonQuery();
                }
                // Update-or-insert keyed by (konto, inventory, BlId), followed by a SELECT on the
                // same key, so ExecuteScalar returns Blk_Id on both paths.
                using var upsert = new SqlCommand(
                    @"UPDATE dbo.BlKatalog SET Blk_ParentId = @p, Blk_MaWarianty = @mw, Blk_Sku = @sku, Blk_Ean = @ean, Blk_Nazwa = @naz,
                             Blk_ErpId = @erp, Blk_ErpKod = @kod, Blk_Dopasowanie = @dop, Blk_StanyBl = @stany, Blk_Aktywny = 1, Blk_TS_Mod = SYSDATETIME()
                      WHERE Blk_KontoId = @k AND Blk_InventoryId = @i AND Blk_BlId = @b;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.BlKatalog (Blk_KontoId, Blk_InventoryId, Blk_BlId, Blk_ParentId, Blk_MaWarianty, Blk_Sku, Blk_Ean, Blk_Nazwa,
                                                     Blk_ErpId, Blk_ErpKod, Blk_Dopasowanie, Blk_StanyBl, Blk_Aktywny)
                          VALUES (@k, @i, @b, @p, @mw, @sku, @ean, @naz, @erp, @kod, @dop, @stany, 1);
                      SELECT Blk_Id FROM dbo.BlKatalog WHERE Blk_KontoId = @k AND Blk_InventoryId = @i AND Blk_BlId = @b;", conn, tx);
                // Parameters are created once and only their values change per row; the string
                // sizes match the Skroc limits below.
                upsert.Parameters.Add("@k", System.Data.SqlDbType.Int).Value = kontoId;
                upsert.Parameters.Add("@i", System.Data.SqlDbType.BigInt).Value = inventoryId;
                var pb = upsert.Parameters.Add("@b", System.Data.SqlDbType.BigInt);
                var pp = upsert.Parameters.Add("@p", System.Data.SqlDbType.BigInt);
                var pmw = upsert.Parameters.Add("@mw", System.Data.SqlDbType.Bit);
                var psku = upsert.Parameters.Add("@sku", System.Data.SqlDbType.NVarChar, 100);
                var pean = upsert.Parameters.Add("@ean", System.Data.SqlDbType.NVarChar, 64);
                var pnaz = upsert.Parameters.Add("@naz", System.Data.SqlDbType.NVarChar, 300);
                var perp = upsert.Parameters.Add("@erp", System.Data.SqlDbType.Int);
                var pkod = upsert.Parameters.Add("@kod", System.Data.SqlDbType.NVarChar, 60);
                var pdop = upsert.Parameters.Add("@dop", System.Data.SqlDbType.VarChar, 16);
                // Size -1 maps to NVARCHAR(MAX) for the StanyBl JSON.
                var pstany = upsert.Parameters.Add("@stany", System.Data.SqlDbType.NVarChar, -1);

                // Per-group upsert that sets only Bkc_CenaBl; groups no longer in CenyBl keep
                // their old rows.
                using var cena = new SqlCommand(
                    @"UPDATE dbo.BlKatalogCeny SET Bkc_CenaBl = @c, Bkc_TS_Mod = SYSDATETIME() WHERE Bkc_BlkId = @blk AND Bkc_GrupaId = @g;
                      IF @@ROWCOUNT = 0 INSERT INTO dbo.BlKatalogCeny (Bkc_BlkId, Bkc_GrupaId, Bkc_CenaBl, Bkc_TS_Mod) VALUES (@blk, @g, @c, SYSDATETIME());", conn, tx);
                var pcblk = cena.Parameters.Add("@blk", System.Data.SqlDbType.Int);
                var pcg = cena.Parameters.Add("@g", System.Data.SqlDbType.BigInt);
                var pcv = cena.Parameters.Add("@c", System.Data.SqlDbType.Decimal);
                pcv.Precision = 18; pcv.Scale = 4;

                foreach (var w in wiersze)
                {
                    pb.Value = w.BlId;
                    pp.Value = w.ParentId;
                    pmw.Value = w.MaWarianty;
                    // Text is cut to its column size, so a 120-character SKU is stored as its
                    // first 100 characters; null is sent as DBNull.
                    psku.Value = (object)Skroc(w.Sku, 100) ?? DBNull.Value;
                    pean.Value = (object)Skroc(w.Ean, 64) ?? DBNull.Value;
                    pnaz.Value = (object)Skroc(w.Nazwa, 300) ?? DBNull.Value;
                    // A null ErpId is stored as NULL.
                    perp.Value = (object)w.ErpId ?? DBNull.Value;
                    pkod.Value = (object)Skroc(w.ErpKod, 60) ?? DBNull.Value;
                    pdop.Value = w.Dopasowanie;
                    // Json.NET writes a null StanyBl as the literal text null.
                    pstany.Value = JsonConvert.SerializeObject(w.StanyBl);
                    // The Blk_Id is written back into the caller's row, and the price rows below
                    // key on it.
                    w.Id = Convert.ToInt32(upsert.ExecuteScalar(), CultureInfo.InvariantCulture);
                    foreach (var cv in w.CenyBl)
                    {
                        pcblk.Value = w.Id;
                        pcg.Value = cv.Key;
                        pcv.Value = cv.Value;
                        cena.ExecuteNonQuery();
                    }
                }
                // Commits only after every row and all its prices have been written.
                tx.Commit();
                // The result is discarded; it exists only because Wykonaj needs a result type.
                return 0;
            });
        }

        /// <summary>Zapis cen wysłanych per (Blk_Id, grupa); czyści błąd pozycji.</summary>
        public void ZapiszCenyWyslane(IEnumerable<(int BlkId, long GrupaId, decimal Cena)> ceny)
        {
            _ = Wykonaj(conn =>
            {
                using var tx = conn.BeginTransaction();
                // Update only: when no price row exists for (blk, group), the sent price is not
                // recorded, but the item's error is still cleared.
                using var cmd = new SqlCommand(
                    @"UPDATE dbo.BlKatalogCeny SET Bkc_CenaWyslana = @c, Bkc_TS_Mod = SYSDATETIME() WHERE Bkc_BlkId = @blk AND Bkc_GrupaId = @g; UPDATE dbo.BlKatalog SET Blk_Blad = NULL WHERE Blk_Id = @blk AND Blk_Blad IS NOT NULL;", conn, tx);
                var pblk = cmd.Parameters.Add("@blk", System.Data.SqlDbType.Int);
                var pg = cmd.Parameters.Add("@g", System.Data.SqlDbType.BigInt);
                var pc = cmd.Parameters.Add("@c", System.Data.SqlDbType.Decimal);
                pc.Precision = 18; pc.Scale = 4;
                // The tuple sequence is enumerated once, inside the open transaction.
                foreach (var (blk, g, c) in ceny)
                {
                    pblk.Value = blk;
                    pg.Value = g;
                    pc.Value = c;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return 0;
            });
        }

        /// <summary>Ceny ERP per grupa cenowa: (Blk_Id, grupa) → Bkc_CenaErp.</summary>
        public void ZapiszCenyErp(IEnumerable<(int BlkId, long GrupaId, decimal Cena)> ceny)
        {
            _ = Wykonaj(conn =>
            {
                using var tx = conn.BeginTransaction();
                // Unlike ZapiszCenyWyslane, this inserts the price row when it is missing.
                using var cmd = new SqlCommand(
                    @"UPDATE dbo.BlKatalogCeny SET Bkc_CenaErp = @c, Bkc_TS_Mod = SYSDATETIME() WHERE Bkc_BlkId = @blk AND Bkc_GrupaId = @g;
                  IF @@ROWCOUNT = 0 INSERT INTO dbo.BlKatalogCeny (Bkc_BlkId, Bkc_GrupaId, Bkc_CenaErp, Bkc_TS_Mod) VALUES (@blk, @g, @c, SYSDATETIME());", conn, tx);
                var pblk = cmd.Parameters.Add("@blk", System.Data.SqlDbType.Int);
                var pg = cmd.Parameters.Add("@g", System.Data.SqlDbType.BigInt);
                var pc = cmd.Parameters.Add("@c", System.Data.SqlDbType.Decimal);
                pc.Precision = 18; pc.Scale = 4;
                foreach (var (blk, g, c) in ceny)
                {
                    pblk.Value = blk;
                    pg.Value = g;
                    pc.Value = c;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return 0;
            });
        }

        /// <summary>
        /// Sets Blk_StanErp per (BlkId, stan) in one transaction; an id with no catalogue row
        /// changes nothing.
        /// </summary>
        public void ZapiszStanyErp(IEnumerable<(int BlkId, int StanErp)> stany)
        {
            _ = Wykonaj(conn =>
            {
                using var tx = conn.BeginTransaction();
                using var cmd = new SqlCommand("UPDATE dbo.BlKatalog SET Blk_StanErp = @s, Blk_TS_Mod = SYSDATETIME() WHERE Blk_Id = @id", conn, tx);
                var ps = cmd.Parameters.Add("@s", System.Data.SqlDbType.Int);
                var pid = cmd.Parameters.Add("@id", System.Data.SqlDbType.Int);
                foreach (var (id, stan) in stany)
                {
                    ps.Value = stan;
                    pid.Value = id;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return 0;
            });
        }

        /// <summary>
        /// Records the sent stock and its timestamp and clears Blk_Blad, so a successful send
        /// removes the item's earlier error.
        /// </summary>
        public void ZapiszStanWyslany(IEnumerable<(int BlkId, int StanWyslany)> stany)
        {
            _ = Wykonaj(conn =>
            {
                using var tx = conn.BeginTransaction();
                using var cmd = new SqlCommand("UPDATE dbo.BlKatalog SET Blk_StanWyslany = @s, Blk_StanWyslanyTS = SYSDATETIME(), Blk_Blad = NULL, Blk_TS_Mod = SYSDATETIME() WHERE Blk_Id = @id", conn, tx);
                var ps = cmd.Parameters.Add("@s", System.Data.SqlDbType.Int);
                var pid = cmd.Parameters.Add("@id", System.Data.SqlDbType.Int);
                foreach (var (id, stan) in stany)
                {
                    ps.Value = stan;
                    pid.Value = id;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return 0;
            });
        }

        /// <summary>
        /// Stores one error text per item; if BlkId is repeated, the last pair wins because updates
        /// run in order.
        /// </summary>
        public void ZapiszBlad(IEnumerable<(int BlkId, string Blad)> bledy)
        {
            _ = Wykonaj(conn =>
            {
                using var tx = conn.BeginTransaction();
                using var cmd = new SqlCommand("UPDATE dbo.BlKatalog SET Blk_Blad = @b, Blk_TS_Mod = SYSDATETIME() WHERE Blk_Id = @id", conn, tx);
                var pb = cmd.Parameters.Add("@b", System.Data.SqlDbType.NVarChar, 2000);
                var pid = cmd.Parameters.Add("@id", System.Data.SqlDbType.Int);
                foreach (var (id, blad) in bledy)
                {
                    // A null message is stored as "" rather than NULL, so ZapiszCenyWyslane's IS
                    // NOT NULL check still clears it.
                    pb.Value = Skroc(blad, 2000) ?? "";
                    pid.Value = id;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return 0;
            });
        }

        /// <summary>
        /// Returns null and strings up to max unchanged, otherwise the first max characters:
        /// Skroc("abcdef", 4) gives "abcd".
        /// </summary>
        private static string Skroc(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, max);
        }

        /// <summary>
        /// Every public method runs through here, so connection handling is decided by
        /// PolaczenieWspolne.Wykonaj with the stored factory and flag.
        /// </summary>
        private T Wykonaj<T>(Func<SqlConnection, T> operacja)
            => PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, operacja);
    }
}
