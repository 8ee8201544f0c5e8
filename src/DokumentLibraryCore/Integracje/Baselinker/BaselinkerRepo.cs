/*
 * SQL Server data access for the Baselinker integration, and every public method runs through
 * Wykonaj with the stored connection factory and flag. Journal events are inserted idempotently,
 * then read back in log_id order by PobierzZdarzenia and flagged one by one with
 * OznaczZdarzeniePrzetworzone. For export, PobierzDoWyslania picks documents from a view that
 * BlEksporty does not already settle, and the caller records each outcome with ZapiszWysylke or
 * ZapiszPominiecie. Those rows, keyed by account, kind and ERP id, feed back into the next
 * selection. Package rows and an order's shipment number are upserted separately. Strings are
 * truncated to their column widths, and long ids go through checked casts to int.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IntegrationClients.Baselinker;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    public sealed class BaselinkerRepo
    {
        /// <summary>
        /// The factory and flag are passed unchanged to PolaczenieWspolne.Wykonaj for every
        /// operation.
        /// </summary>
        private readonly Func<SqlConnection> _polaczenie;
        private readonly bool _zamykaj;

        /// <summary>
        /// When set, this text replaces the view name and is concatenated into the SELECT in
        /// PobierzDoWyslania.
        /// </summary>
        internal static string WidokListyDlaTestow { get; set; }   // nadpisywane w testach
        internal static string WidokFakturDlaTestow { get; set; }

        public BaselinkerRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            // A null factory is rejected here rather than at the first query.
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        // ---------------------------------------------------------------- zdarzenia

        /// <summary>Idempotentny insert. Zwraca liczbę zdarzeń wstawionych (pominięte znane).</summary>
        public int ZapiszZdarzenia(int kontoId, IEnumerable<BlJournalEntry> zdarzenia) =>
            Wykonaj(conn =>
            {
                // All inserts share one transaction that is committed only after the loop. An
                // exception part-way through leaves it uncommitted, and disposing it rolls back
                // the whole batch.
                using (var tr = conn.BeginTransaction())
                {
                    int wstawione = 0;
                    foreach (var z in zdarzenia)
                    {
                        // ISNULL(KontoId, @k) = @k matches rows of this account and also rows with
                        // no account, so either one blocks a re-insert. New rows start
                        // unprocessed, with state NULL.
                        using (var cmd = new SqlCommand(@"IF NOT EXISTS (SELECT 1 FROM dbo.blJurnalList WHERE log_id = @log AND ISNULL(KontoId, @k) = @k)
                          INSERT INTO dbo.blJurnalList (log_id, log_type, order_id, object_id, [date], state, TS, KontoId, Przetworzony)
                          VALUES (@log, @typ, @ord, @obj, @dt, NULL, GETDATE(), @k, 0);", conn, tr))
                        {
                            // A long id beyond int range throws OverflowException here, which
                            // aborts and rolls back the batch.
                            cmd.Parameters.Add("@log", SqlDbType.Int).Value = checked((int)z.LogId);
                            cmd.Parameters.Add("@typ", SqlDbType.Int).Value = z.LogType;
                            cmd.Parameters.Add("@ord", SqlDbType.Int).Value = checked((int)z.OrderId);
                            cmd.Parameters.Add("@obj", SqlDbType.Int).Value = checked((int)z.ObjectId);
                            cmd.Parameters.Add("@dt", SqlDbType.Int).Value = checked((int)z.Date);
                            cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                            // A known event affects 0 rows and is not counted. For example, 5
                            // events of which 2 already exist return 3.
                            if (cmd.ExecuteNonQuery() > 0) wstawione++;
                        }
                    }
                    tr.Commit();
                    return wstawione;
                }
            });

        // ---------------------------------------------------------------- eksport (wysyłka)

        public List<BlDokumentDoWyslania> PobierzDoWyslania(int kontoId, string rodzaj, int limit, int maxProb)
        {
            // Only the exact, case-sensitive "LIST" selects the list view, and any other kind
            // reads the invoice view.
            string widok = rodzaj == "LIST" ? (WidokListyDlaTestow ?? "dbo.BlStatusyView") : (WidokFakturDlaTestow ?? "dbo.BlFakturyView");
            return Wykonaj(conn =>
            {
                // Kandydat = dokument, którego (Ext_ErpId, wartość) nie ma jeszcze w BlEksporty:
                // OK(1) lub Pominięty(3), albo Błąd(2) z próbami >= max.
                using (var cmd = new SqlCommand(@"SELECT TOP (@limit) v.Ext_ErpId, v.Ext_Numer, v.Ext_BlOrderId, v.Ext_Wartosc, v.Ext_Kurier
                      FROM " + widok + @" v
                      WHERE NOT EXISTS (SELECT 1 FROM dbo.BlEksporty e
                                        WHERE e.Bex_KontoId = @k AND e.Bex_Rodzaj = @r AND e.Bex_ErpId = v.Ext_ErpId
                                          AND (ISNULL(e.Bex_Wartosc, '') = ISNULL(v.Ext_Wartosc, '') OR e.Bex_Wartosc = @start)
                                          AND (e.Bex_Stan IN (1, 3) OR (e.Bex_Stan = 2 AND e.Bex_LiczbaProb >= @max)))
                      ORDER BY v.Ext_ErpId", conn))
                {
                    cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    cmd.Parameters.Add("@r", SqlDbType.VarChar, 10).Value = rodzaj;
                    cmd.Parameters.Add("@max", SqlDbType.Int).Value = maxProb;
                    // A BlEksporty row whose value is the literal START excludes the document
                    // whatever the view's value is. Otherwise a changed value makes an already
                    // exported document a candidate again.
                    cmd.Parameters.Add("@start", SqlDbType.NVarChar, 200).Value = "START";
                    var lista = new List<BlDokumentDoWyslania>();
                    using (var r = cmd.ExecuteReader())
                    {
                        // NULL text columns become empty strings. BlOrderId goes through
                        // Convert.ToInt64, so the column may be int or bigint, while ErpId must be
                        // int.
                        while (r.Read())
                            lista.Add(new BlDokumentDoWyslania
                            {
                                ErpId = r.GetInt32(0),
                                Numer = r.IsDBNull(1) ? "" : r.GetString(1),
                                BlOrderId = Convert.ToInt64(r.GetValue(2)),
                                Wartosc = r.IsDBNull(3) ? "" : r.GetString(3),
                                Kurier = r.IsDBNull(4) ? "" : r.GetString(4)
                            });
                        // The list is returned from inside the using blocks, so the reader and
                        // command are disposed after rows are read.
                        return lista;
                    }
                }
            });
        }

        /// <summary>UPDATE (wpis istnieje) albo INSERT (pierwsza wysyłka tego dokumentu).</summary>
        public void ZapiszWysylke(int kontoId, string rodzaj, BlDokumentDoWyslania d, string blObiektId, string blad) =>
            Wykonaj(conn =>
            {
                // When the value differs from the stored one, the try counter restarts at @bl.
                // Otherwise it grows by @bl. For example, stored "A" with 2 tries and a new error
                // on "A" gives 3, but on "B" gives 1. A null object id keeps the old one, and
                // @@ROWCOUNT 0 means no row existed yet, so one is inserted.
                const string SQL_ZAPISZ = @"UPDATE dbo.BlEksporty
                      SET Bex_LiczbaProb = CASE WHEN ISNULL(Bex_Wartosc, '') <> ISNULL(@w, '') THEN @bl ELSE Bex_LiczbaProb + @bl END,
                          Bex_Wartosc = @w, Bex_ErpNumer = @num, Bex_BlOrderId = @ord,
                          Bex_BlObiektId = ISNULL(@obj, Bex_BlObiektId), Bex_Stan = @stan, Bex_Blad = @blad, Bex_TS_Mod = SYSDATETIME()
                      WHERE Bex_KontoId = @k AND Bex_Rodzaj = @r AND Bex_ErpId = @erp;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.BlEksporty (Bex_KontoId, Bex_Rodzaj, Bex_ErpId, Bex_ErpNumer, Bex_BlOrderId, Bex_Wartosc, Bex_BlObiektId,
                                                      Bex_Stan, Bex_LiczbaProb, Bex_Blad, Bex_TS_Mod)
                          VALUES (@k, @r, @erp, @num, @ord, @w, @obj, @stan, @bl, @blad, SYSDATETIME());";
                using (var cmd = new SqlCommand(SQL_ZAPISZ, conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    cmd.Parameters.Add("@r", SqlDbType.VarChar, 10).Value = rodzaj;
                    cmd.Parameters.Add("@erp", SqlDbType.Int).Value = d.ErpId;
                    cmd.Parameters.Add("@num", SqlDbType.NVarChar, 60).Value = (object)Skroc(d.Numer, 60) ?? DBNull.Value;
                    // BlOrderId above int.MaxValue throws before any SQL runs.
                    cmd.Parameters.Add("@ord", SqlDbType.Int).Value = checked((int)d.BlOrderId);
                    cmd.Parameters.Add("@w", SqlDbType.NVarChar, 200).Value = (object)Skroc(d.Wartosc, 200) ?? DBNull.Value;
                    cmd.Parameters.Add("@obj", SqlDbType.NVarChar, 40).Value = (object)blObiektId ?? DBNull.Value;
                    // A null error means state 1 with no try added, and any error text means state
                    // 2 and one more try.
                    cmd.Parameters.Add("@stan", SqlDbType.TinyInt).Value = (byte)(blad == null ? 1 : 2);
                    cmd.Parameters.Add("@bl", SqlDbType.Int).Value = blad != null ? 1 : 0;
                    cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)Skroc(blad, 2000) ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    // The dummy value only satisfies the Func result that Wykonaj needs, and the
                    // expression-bodied void method discards it.
                    return 0;
                }
            });

        public void ZapiszPominiecie(int kontoId, string rodzaj, BlDokumentDoWyslania d, string powod) =>
            Wykonaj(conn =>
            {
                // A skip sets state 3 and stores the reason in Bex_Blad. An update leaves the try
                // count and object id untouched, and a new row starts with 0 tries.
                const string SQL_ZAPISZ = @"UPDATE dbo.BlEksporty SET Bex_Wartosc = @w, Bex_ErpNumer = @num, Bex_BlOrderId = @ord, Bex_Stan = @stan, Bex_Blad = @blad, Bex_TS_Mod = SYSDATETIME()
                      WHERE Bex_KontoId = @k AND Bex_Rodzaj = @r AND Bex_ErpId = @erp;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.BlEksporty (Bex_KontoId, Bex_Rodzaj, Bex_ErpId, Bex_ErpNumer, Bex_BlOrderId, Bex_Wartosc, Bex_Stan, Bex_LiczbaProb, Bex_Blad, Bex_TS_Mod)
                          VALUES (@k, @r, @erp, @num, @ord, @w, @stan, 0, @blad, SYSDATETIME());";
                using (var cmd = new SqlCommand(SQL_ZAPISZ, conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    cmd.Parameters.Add("@r", SqlDbType.VarChar, 10).Value = rodzaj;
                    cmd.Parameters.Add("@erp", SqlDbType.Int).Value = d.ErpId;
                    cmd.Parameters.Add("@num", SqlDbType.NVarChar, 60).Value = (object)Skroc(d.Numer, 60) ?? DBNull.Value;
                    cmd.Parameters.Add("@ord", SqlDbType.Int).Value = checked((int)d.BlOrderId);
                    cmd.Parameters.Add("@w", SqlDbType.NVarChar, 200).Value = (object)Skroc(d.Wartosc, 200) ?? DBNull.Value;
                    cmd.Parameters.Add("@stan", SqlDbType.TinyInt).Value = (byte)3;
                    cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)Skroc(powod, 2000) ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });

        // ---------------------------------------------------------------- pobieranie zdarzeń

        public sealed class ZdarzenieDoPrzetworzenia
        {
            /// <summary>
            /// Id is the row key that OznaczZdarzeniePrzetworzone expects, and LogId is the
            /// journal's own log_id.
            /// </summary>
            public int Id { get; set; }
            public int LogId { get; set; }
            public int LogType { get; set; }
            public long OrderId { get; set; }
        }

        public List<ZdarzenieDoPrzetworzenia> PobierzZdarzenia(int kontoId, int[] typy, int limit) =>
            Wykonaj(conn =>
            {
                // typy must be non-empty because its values are inlined, invariant-formatted, into
                // the IN list. Unlike the insert check, only rows with exactly this KontoId are
                // read, and a NULL Przetworzony counts as unprocessed.
                using (var cmd = new SqlCommand("SELECT TOP (@limit) Id, log_id, log_type, order_id FROM dbo.blJurnalList WHERE KontoId = @k AND ISNULL(Przetworzony, 0) = 0 AND log_type IN (" + string.Join(",", typy.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ") ORDER BY log_id", conn))
                {
                    cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    var lista = new List<ZdarzenieDoPrzetworzenia>();
                    using (var r = cmd.ExecuteReader())
                    {
                        // A NULL order_id is returned as 0.
                        while (r.Read())
                            lista.Add(new ZdarzenieDoPrzetworzenia
                            {
                                Id = r.GetInt32(0),
                                LogId = r.GetInt32(1),
                                LogType = r.GetInt32(2),
                                OrderId = r.IsDBNull(3) ? 0 : r.GetInt32(3)
                            });
                        return lista;
                    }
                }
            });

        public void OznaczZdarzeniePrzetworzone(int id) =>
            Wykonaj(conn =>
            {
                // The row is matched by Id alone, with no account filter.
                using (var cmd = new SqlCommand("UPDATE dbo.blJurnalList SET Przetworzony = 1 WHERE Id = @id", conn))
                {
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });

        // ---------------------------------------------------------------- zapisy dokumentu

        /// <summary>Zwraca true, gdy NrListu nowy (zmiana).</summary>
        public bool ZapiszPaczke(int kontoId, long orderId, int orderDbId, BlPackage p) =>
            Wykonaj(conn =>
            {
                // The previous number is read before the upsert. A row with NULL KontoId also
                // matches and is then claimed for @k. The final SELECT compares old and new with
                // NULL treated as empty: a new package numbered X returns 1, and a new package
                // without a number returns 0.
                using (var cmd = new SqlCommand(@"DECLARE @stary nvarchar(50) = (SELECT TOP 1 courier_package_nr FROM dbo.blPackages WHERE package_id = @pid AND (KontoId = @k OR KontoId IS NULL));
                      IF EXISTS (SELECT 1 FROM dbo.blPackages WHERE package_id = @pid AND (KontoId = @k OR KontoId IS NULL))
                          UPDATE dbo.blPackages SET courier_package_nr = @nr, courier_inner_number = @inner, courier_code = @code, courier_other_name = @oth,
                                 tracking_status = @ts, tracking_status_date = @tsd, tracking_delivery_days = @tdd, order_id = @ord, OrderDbId = @db, KontoId = @k, TS = GETDATE()
                          WHERE package_id = @pid AND (KontoId = @k OR KontoId IS NULL);
                      ELSE
                          INSERT INTO dbo.blPackages (package_id, courier_package_nr, courier_inner_number, courier_code, courier_other_name, tracking_status,
                                 tracking_status_date, tracking_delivery_days, order_id, OrderDbId, KontoId, TS)
                          VALUES (@pid, @nr, @inner, @code, @oth, @ts, @tsd, @tdd, @ord, @db, @k, GETDATE());
                      SELECT CASE WHEN ISNULL(@stary, '') = ISNULL(@nr, '') THEN 0 ELSE 1 END;", conn))
                {
                    cmd.Parameters.Add("@pid", SqlDbType.Int).Value = checked((int)p.PackageId);
                    cmd.Parameters.Add("@nr", SqlDbType.NVarChar, 50).Value = (object)Skroc(p.CourierPackageNr, 50) ?? DBNull.Value;
                    cmd.Parameters.Add("@inner", SqlDbType.NVarChar, 50).Value = (object)Skroc(p.CourierInnerNumber, 50) ?? DBNull.Value;
                    cmd.Parameters.Add("@code", SqlDbType.NVarChar, 50).Value = (object)Skroc(p.CourierCode, 50) ?? DBNull.Value;
                    cmd.Parameters.Add("@oth", SqlDbType.NVarChar, 50).Value = (object)Skroc(p.CourierOtherName, 50) ?? DBNull.Value;
                    cmd.Parameters.Add("@ts", SqlDbType.Int).Value = p.TrackingStatus;
                    cmd.Parameters.Add("@tsd", SqlDbType.Int).Value = checked((int)p.TrackingStatusDate);
                    cmd.Parameters.Add("@tdd", SqlDbType.Int).Value = p.TrackingDeliveryDays;
                    cmd.Parameters.Add("@ord", SqlDbType.Int).Value = checked((int)orderId);
                    cmd.Parameters.Add("@db", SqlDbType.Int).Value = orderDbId;
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    // UPDATE and INSERT produce no result set, so ExecuteScalar reads the final
                    // SELECT.
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;   // 1 gdy zmieniony
                }
            });

        public void UstawNrListuZamowienia(int blOrdersId, string nr) =>
            Wykonaj(conn =>
            {
                const string SQL = @"UPDATE dbo.blOrders SET NrListu = @nr, TS_Mod = SYSDATETIME() WHERE Id = @id";
                using (var cmd = new SqlCommand(SQL, conn))
                {
                    // A null number is stored as an empty string, not NULL, after truncation to
                    // 100 characters.
                    cmd.Parameters.Add("@nr", SqlDbType.NVarChar, 100).Value = Skroc(nr, 100) ?? "";
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = blOrdersId;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });

        // ---------------------------------------------------------------- drobiazgi

        private static string Skroc(string s, int max) => s == null || s.Length <= max ? s : s.Substring(0, max);

        /// <summary>
        /// Every operation reaches the database only through this shared helper.
        /// </summary>
        private T Wykonaj<T>(Func<SqlConnection, T> operacja) => PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, operacja);
    }
}
