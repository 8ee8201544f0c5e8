/*
 * Keeps the Apilo integration journal in SQL Server: incoming orders with a snapshot of their
 * items, shipments in both directions, and ERP documents sent to Apilo. Every public method runs
 * its SQL through Wykonaj, which passes the connection factory and the close flag on to
 * PolaczenieWspolne.Wykonaj. Only Zapisz opens a transaction, and it reads the order under UPDLOCK
 * before writing. Retry counters written by ZapiszBladPrzesylki and ZapiszDokument feed the
 * exclusion filter of PobierzDoWyslania. The states set by UstawStan decide which orders
 * PobierzBezNumeruListu returns.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DokumentLibraryCore.Integracje.Apilo
{
    /// <summary>
    /// Repozytorium dzienników zamówień i przesyłek Apilo (tabele: ApiloZamowienia, ApiloPozycje,
    /// ApiloPrzesylki, ApiloDokumenty).
    /// </summary>
    public sealed class ApiloRepo
    {
        /// <summary>
        /// Factory for the connection each call uses; it is never invoked directly here, only
        /// handed to PolaczenieWspolne.Wykonaj together with _zamykaj.
        /// </summary>
        private readonly Func<SqlConnection> _polaczenie;
        private readonly bool _zamykaj;

        /// <summary>Override widoków odczytu ERP do TESTÓW integracyjnych (kanał eksportu ERP→Apilo); produkcyjnie null → domyślne ApStatusyView/ApFakturyView.</summary>
        internal static string WidokListyDlaTestow { get; set; }
        /// <summary>
        /// These are static, so a value set here applies to every instance. PobierzDoWyslania puts
        /// its text straight into the FROM clause in place of dbo.ApFakturyView or
        /// dbo.ApStatusyView.
        /// </summary>
        internal static string WidokFakturDlaTestow { get; set; }

        /// <summary>
        /// zamykaj defaults to true and is stored unchanged for Wykonaj.
        /// </summary>
        public ApiloRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            // A null factory is rejected at construction, so no later call has to check it.
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        /// <summary>Znajduje log po ApiloId (null gdy brak zamówienia dla tego konta).</summary>
        public ApZamowienieRekord Znajdz(int kontoId, string apiloId) =>
            Wykonaj(conn => Znajdz(conn, null, kontoId, apiloId));

        /// <summary>
        /// When tx is set, the query runs inside the caller's transaction with UPDLOCK. A row that
        /// is found stays update-locked until that transaction ends, so a concurrent Zapisz for the
        /// same order waits instead of racing the state check.
        /// </summary>
        private static ApZamowienieRekord Znajdz(SqlConnection conn, SqlTransaction tx, int kontoId, string apiloId)
        {
            // ISNULL maps a missing ERP id to 0, so GetInt32(3) never sees NULL. Only Apz_NrListu
            // needs an IsDBNull check below.
            using (var cmd = new SqlCommand("SELECT Apz_Id, Apz_Stan, Apz_LiczbaProb, ISNULL(Apz_ErpId, 0), Apz_NrListu FROM dbo.ApiloZamowienia " +
                (tx != null ? "WITH (UPDLOCK) " : "") + "WHERE Apz_KontoId = @k AND Apz_ApiloId = @a", conn, tx))
            {
                cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                cmd.Parameters.Add("@a", SqlDbType.VarChar, 40).Value = apiloId;
                using (var rdr = cmd.ExecuteReader())
                {
                    // Returns null when the account has no row for this Apilo id; Zapisz treats
                    // null as the insert path.
                    if (!rdr.Read()) return null;
                    return new ApZamowienieRekord
                    {
                        Id = rdr.GetInt32(0), ApiloId = apiloId, Stan = rdr.GetByte(1),
                        LiczbaProb = rdr.GetInt32(2), ErpId = rdr.GetInt32(3), NrListu = rdr.IsDBNull(4) ? null : rdr.GetString(4)
                    };
                }
            }
        }

        /// <summary>
        /// Zakłada/uaktualnia zamówienie i zastępczo zrzut pozycji — atomowo. Stany inne niż 0 (nowe)
        /// i 3 (błąd przejściowy) są nietykalne; 0 i 3 mogą zostać przyjęte ponownie.
        /// </summary>
        public ApZamowienieRekord Zapisz(int kontoId, global::IntegrationClients.Apilo.ApiloOrder o)
        {
            // Every read and write in Zapisz shares one transaction, so the order row and its item
            // rows change together or not at all.
            return Wykonaj(conn =>
            {
                using (var tx = conn.BeginTransaction())
                {
                    // A missing id throws before any write. Disposing the uncommitted transaction
                    // then rolls it back.
                    string apiloId = o.Id ?? throw new InvalidOperationException("Zamówienie Apilo bez id.");
                    var istniejace = Znajdz(conn, tx, kontoId, apiloId);
                    // Only state 0 (new) and state 3 (transient error) may be overwritten. For any
                    // other state the transaction is committed with no changes, which only
                    // releases the UPDLOCK, and the stored record comes back as it is.
                    if (istniejace != null && istniejace.Stan != 0 && istniejace.Stan != 3)
                    {
                        tx.Commit();
                        return istniejace;
                    }

                    int id;
                    // The whole order is serialized once and stored in Apz_Json on both the insert
                    // path and the update path.
                    string json = JsonConvert.SerializeObject(o);
                    if (istniejace == null)
                    {
                        // OUTPUT INSERTED.Apz_Id makes ExecuteScalar return the new row id, which
                        // the item inserts below use.
                        using (var cmd = new SqlCommand("INSERT INTO dbo.ApiloZamowienia (Apz_KontoId, Apz_ApiloId, Apz_IdExternal, Apz_PlatformAccountId, Apz_StatusApilo, Apz_PaymentStatus, Apz_Json)\r\n                          OUTPUT INSERTED.Apz_Id VALUES (@k, @a, @ext, @pa, @st, @ps, @j)", conn, tx))
                        {
                            Parametry(cmd, kontoId, apiloId, o, json);
                            id = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    else
                    {
                        id = istniejace.Id;
                        // Besides the id, the WHERE clause also matches account and Apilo id, so
                        // the update cannot touch another account's row.
                        using (var cmd = new SqlCommand("UPDATE dbo.ApiloZamowienia SET Apz_IdExternal = @ext, Apz_PlatformAccountId = @pa, Apz_StatusApilo = @st, Apz_PaymentStatus = @ps,\r\n                              Apz_Json = @j, Apz_TS_Mod = SYSDATETIME() WHERE Apz_Id = @id AND Apz_KontoId = @k AND Apz_ApiloId = @a", conn, tx))
                        {
                            Parametry(cmd, kontoId, apiloId, o, json);
                            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                            cmd.ExecuteNonQuery();
                        }
                        // Items are replaced, not merged: the old rows are deleted and the loop
                        // below inserts the current list. A new order skips this step because its
                        // id has no items yet.
                        using (var del = new SqlCommand("DELETE FROM dbo.ApiloPozycje WHERE App_ZamId = @id", conn, tx))
                        {
                            del.Parameters.Add("@id", SqlDbType.Int).Value = id;
                            del.ExecuteNonQuery();
                        }
                    }

                    // A null OrderItems counts as an empty list. On the update path this leaves
                    // the order with no item rows after the delete.
                    foreach (var it in o.OrderItems ?? new List<global::IntegrationClients.Apilo.ApiloOrderItem>())
                        using (var cmd = new SqlCommand("INSERT INTO dbo.ApiloPozycje (App_ZamId, App_ApiloItemId, App_Sku, App_Ean, App_Nazwa, App_Ilosc, App_CenaBrutto, App_Vat)\r\n                          VALUES (@z, @i, @sku, @ean, @n, @q, @c, @v)", conn, tx))
                        {
                            cmd.Parameters.Add("@z", SqlDbType.Int).Value = id;
                            cmd.Parameters.Add("@i", SqlDbType.Int).Value = it.Id;
                            // Utnij trims each text to its column width; null stays null and is
                            // stored as DBNull.
                            cmd.Parameters.Add("@sku", SqlDbType.NVarChar, 100).Value = (object)Utnij(it.Sku, 100) ?? DBNull.Value;
                            cmd.Parameters.Add("@ean", SqlDbType.NVarChar, 50).Value = (object)Utnij(it.Ean, 50) ?? DBNull.Value;
                            cmd.Parameters.Add("@n", SqlDbType.NVarChar, 300).Value = (object)Utnij(it.OriginalName, 300) ?? DBNull.Value;
                            cmd.Parameters.Add("@q", SqlDbType.Decimal).Value = it.Quantity;
                            cmd.Parameters.Add("@c", SqlDbType.Decimal).Value = it.OriginalPriceWithTax;
                            cmd.Parameters.Add("@v", SqlDbType.VarChar, 10).Value = (object)Utnij(it.Tax, 10) ?? DBNull.Value;
                            cmd.ExecuteNonQuery();
                        }
                    tx.Commit();
                    // The returned record keeps the previous state and counters (state 0 or 3) or
                    // zeros for a new row. NrListu is left null here even if the row has one.
                    return new ApZamowienieRekord { Id = id, ApiloId = apiloId, Stan = istniejace != null ? istniejace.Stan : (byte)0, LiczbaProb = istniejace?.LiczbaProb ?? 0, ErpId = istniejace?.ErpId ?? 0 };
                }
            });
        }

        private static void Parametry(SqlCommand cmd, int kontoId, string apiloId, global::IntegrationClients.Apilo.ApiloOrder o, string json)
        {
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
            cmd.Parameters.Add("@a", SqlDbType.VarChar, 40).Value = apiloId;
            cmd.Parameters.Add("@ext", SqlDbType.NVarChar, 100).Value = (object)Utnij(o.IdExternal, 100) ?? DBNull.Value;
            cmd.Parameters.Add("@pa", SqlDbType.Int).Value = o.PlatformAccountId;
            cmd.Parameters.Add("@st", SqlDbType.Int).Value = o.Status;
            cmd.Parameters.Add("@ps", SqlDbType.Int).Value = o.PaymentStatus;
            cmd.Parameters.Add("@j", SqlDbType.NVarChar, -1).Value = json;
        }

        /// <summary>Ustawia stan i ewentualne pola ERP (0 = bez zmiany) oraz zapisuje błąd.</summary>
        public void UstawStan(int id, byte stan, int erpId = 0, int erpTyp = 0, string erpNumer = null, string blad = null)
        {
            // The UPDATE keeps stored ERP fields when erpId or erpTyp is 0 or erpNumer is null. A
            // non-null blad adds one to Apz_LiczbaProb; a null blad leaves the count unchanged but
            // clears Apz_OstatniBlad. For example, UstawStan(5, 3, blad: "x") on a row with
            // LiczbaProb 2 sets state 3 and count 3 and keeps Apz_ErpId.
            Wykonaj<int>(conn =>
            {
                using (var cmd = new SqlCommand("UPDATE dbo.ApiloZamowienia SET Apz_Stan = @stan,\r\n                          Apz_ErpId = CASE WHEN @erp > 0 THEN @erp ELSE Apz_ErpId END, Apz_ErpTyp = CASE WHEN @typ > 0 THEN @typ ELSE Apz_ErpTyp END,\r\n                          Apz_ErpNumer = ISNULL(@num, Apz_ErpNumer),\r\n                          Apz_LiczbaProb = CASE WHEN @blad IS NULL THEN Apz_LiczbaProb ELSE Apz_LiczbaProb + 1 END,\r\n                          Apz_OstatniBlad = @blad, Apz_TS_Mod = SYSDATETIME() WHERE Apz_Id = @id", conn))
                {
                    cmd.Parameters.Add("@stan", SqlDbType.TinyInt).Value = stan;
                    cmd.Parameters.Add("@erp", SqlDbType.Int).Value = erpId;
                    cmd.Parameters.Add("@typ", SqlDbType.Int).Value = erpTyp;
                    cmd.Parameters.Add("@num", SqlDbType.NVarChar, 60).Value = (object)Utnij(erpNumer, 60) ?? DBNull.Value;
                    cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)Utnij(blad, 2000) ?? DBNull.Value;
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });
        }

        /// <summary>
        /// Kandydaci eksportu ERP→Apilo z widoków odczytu (ApStatusyView/ApFakturyView) bez wpisu w dzienniku.
        /// Pomijane są pozycje wysłane oraz te, które wyczerpały limit prób.
        /// </summary>
        public List<ApDokumentDoWyslania> PobierzDoWyslania(int kontoId, bool faktury, int limit, int maxProb)
        {
            // Override dla testów integracyjnych (WIDOK ODCZYTU ERP, kanał eksportu) — produkcyjnie null.
            var widok = faktury ? (WidokFakturDlaTestow ?? "dbo.ApFakturyView") : (WidokListyDlaTestow ?? "dbo.ApStatusyView");
            // A view row is a candidate unless the journal already shows it sent (state 1) or
            // failed too often (state 2 with retries >= @max). With maxProb 3, a document in state
            // 2 with LiczbaProb 2 is still returned, but one with 3 is skipped. Rows with no
            // journal entry at all are always candidates. Lists match on account, source 'ERP',
            // order id and tracking value.
            var warunek = faktury
                ? "NOT EXISTS (SELECT 1 FROM dbo.ApiloDokumenty d WHERE d.Apd_KontoId = @k AND d.Apd_ErpId = v.Ext_ErpId AND (d.Apd_Stan = 1 OR (d.Apd_Stan = 2 AND d.Apd_LiczbaProb >= @max)))"
                : "NOT EXISTS (SELECT 1 FROM dbo.ApiloPrzesylki p WHERE p.Apr_KontoId = @k AND p.Apr_Zrodlo = 'ERP' AND p.Apr_ApiloOrderId = v.Ext_ApiloId AND p.Apr_Tracking = v.Ext_Wartosc\r\n                                 AND (p.Apr_Status = 1 OR (p.Apr_Status = 2 AND p.Apr_LiczbaProb >= @max)))";
            return Wykonaj(conn =>
            {
                // TOP (@limit) is bound as a parameter, and ORDER BY Ext_ErpId gives batches in
                // ascending ERP id order. The invoice columns are selected only when faktury is
                // true, so ordinals 4 to 6 are read only then.
                using (var cmd = new SqlCommand($"SELECT TOP (@limit) v.Ext_ErpId, v.Ext_Numer, v.Ext_ApiloId, v.Ext_Wartosc" + (faktury ? ", v.Ext_Netto, v.Ext_Brutto, v.Ext_Waluta" : "") + $" FROM {widok} v WHERE " + warunek + " ORDER BY v.Ext_ErpId", conn))
                {
                    cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    cmd.Parameters.Add("@max", SqlDbType.Int).Value = maxProb;
                    var r = new List<ApDokumentDoWyslania>();
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                        {
                            // A NULL number or value becomes an empty string; ApiloId is read
                            // without a null check.
                            var d = new ApDokumentDoWyslania { ErpId = rdr.GetInt32(0), Numer = rdr.IsDBNull(1) ? "" : rdr.GetString(1), ApiloId = rdr.GetString(2), Wartosc = rdr.IsDBNull(3) ? "" : rdr.GetString(3) };
                            if (faktury)
                            {
                                // Convert.ToDecimal with the invariant culture accepts whichever
                                // numeric type the view returns for the amounts.
                                d.Netto = Convert.ToDecimal(rdr.GetValue(4), CultureInfo.InvariantCulture);
                                d.Brutto = Convert.ToDecimal(rdr.GetValue(5), CultureInfo.InvariantCulture);
                                // A NULL or empty currency defaults to PLN.
                                d.Waluta = rdr.IsDBNull(6) || rdr.GetString(6) == "" ? "PLN" : rdr.GetString(6);
                            }
                            r.Add(d);
                        }
                    return r;
                }
            });
        }

        /// <summary>Zapisuje wynik udanej wysyłki listu (ERP→Apilo).</summary>
        public void ZapiszPrzesylkeWyslana(int kontoId, string apiloOrderId, string tracking, int? shipmentId, int? carrierProviderId, string mediaId)
        {
            // This is an upsert keyed on account, source 'ERP', order and tracking: it updates to
            // state 1 and inserts only when @@ROWCOUNT shows no match. An update keeps
            // Apr_LiczbaProb and Apr_OstatniBlad from earlier failures. On insert, Apr_ZamId comes
            // from a subquery and is NULL when the journal has no such order.
            Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(@"UPDATE dbo.ApiloPrzesylki SET Apr_ApiloShipmentId = @sid, Apr_CarrierProviderId = @c, Apr_MediaId = @m, Apr_Status = 1, Apr_TS = SYSDATETIME()
                      WHERE Apr_KontoId = @k AND Apr_Zrodlo = 'ERP' AND Apr_ApiloOrderId = @o AND Apr_Tracking = @t;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.ApiloPrzesylki (Apr_KontoId, Apr_ZamId, Apr_ApiloOrderId, Apr_Zrodlo, Apr_ApiloShipmentId, Apr_Tracking, Apr_CarrierProviderId, Apr_MediaId, Apr_Status)
                          VALUES (@k, (SELECT TOP 1 Apz_Id FROM dbo.ApiloZamowienia WHERE Apz_KontoId = @k AND Apz_ApiloId = @o), @o, 'ERP', @sid, @t, @c, @m, 1)", conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;                    cmd.Parameters.Add("@o", SqlDbType.VarChar, 40).Value = apiloOrderId;
                    cmd.Parameters.Add("@sid", SqlDbType.Int).Value = (object)shipmentId ?? DBNull.Value;
                    cmd.Parameters.Add("@t", SqlDbType.NVarChar, 100).Value = tracking;
                    cmd.Parameters.Add("@c", SqlDbType.Int).Value = (object)carrierProviderId ?? DBNull.Value;
                    cmd.Parameters.Add("@m", SqlDbType.NVarChar, 100).Value = (object)mediaId ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });
        }

        /// <summary>Zapisuje błąd wysyłki listu (ERP→Apilo, Apr_Status = 2).</summary>
        public void ZapiszBladPrzesylki(int kontoId, string apiloOrderId, string tracking, string blad)
        {
            // Same key as ZapiszPrzesylkeWyslana. A first failure inserts the row with LiczbaProb
            // 1, and each later failure adds one. When the count reaches maxProb,
            // PobierzDoWyslania stops offering that tracking.
            Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(@"UPDATE dbo.ApiloPrzesylki SET Apr_Status = 2, Apr_LiczbaProb = Apr_LiczbaProb + 1, Apr_OstatniBlad = @blad, Apr_TS = SYSDATETIME()
                      WHERE Apr_KontoId = @k AND Apr_Zrodlo = 'ERP' AND Apr_ApiloOrderId = @o AND Apr_Tracking = @t;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.ApiloPrzesylki (Apr_KontoId, Apr_ZamId, Apr_ApiloOrderId, Apr_Zrodlo, Apr_Tracking, Apr_Status, Apr_LiczbaProb, Apr_OstatniBlad)
                          VALUES (@k, (SELECT TOP 1 Apz_Id FROM dbo.ApiloZamowienia WHERE Apz_KontoId = @k AND Apz_ApiloId = @o), @o, 'ERP', @t, 2, 1, @blad)", conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;                    cmd.Parameters.Add("@o", SqlDbType.VarChar, 40).Value = apiloOrderId;
                    cmd.Parameters.Add("@t", SqlDbType.NVarChar, 100).Value = tracking;
                    // Unlike the other error texts, blad is passed without Utnij.
                    cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)blad ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });
        }

        /// <summary>Wynik próby wysyłki faktury/WZ (+inkrementuje liczbę prób przy błędzie).</summary>
        public void ZapiszDokument(int kontoId, ApDokumentDoWyslania d, int? apiloDocId, string mediaUuid, int typ, string blad)
        {
            // This is an upsert keyed on account and ERP id. ISNULL keeps the stored Apilo
            // document id and media UUID when the new ones are null. d.Numer fills both
            // Apd_IdExternal (cut to 100) and Apd_Numer (cut to 60).
            Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(@"UPDATE dbo.ApiloDokumenty SET Apd_ApiloOrderId = @o, Apd_ApiloDocId = ISNULL(@did, Apd_ApiloDocId), Apd_IdExternal = @ext, Apd_Typ = @typ,
                          Apd_Numer = @num, Apd_MediaUuid = ISNULL(@m, Apd_MediaUuid), Apd_Stan = @stan, Apd_LiczbaProb = Apd_LiczbaProb + @bl,
                          Apd_Blad = @blad, Apd_TS_Mod = SYSDATETIME() WHERE Apd_KontoId = @k AND Apd_ErpId = @erp;
                      IF @@ROWCOUNT = 0
                          INSERT INTO dbo.ApiloDokumenty (Apd_KontoId, Apd_ApiloOrderId, Apd_ErpId, Apd_ApiloDocId, Apd_IdExternal, Apd_Typ, Apd_Numer, Apd_MediaUuid,
                                                          Apd_Stan, Apd_LiczbaProb, Apd_Blad, Apd_TS_Mod)
                          VALUES (@k, @o, @erp, @did, @ext, @typ, @num, @m, @stan, @bl, @blad, SYSDATETIME());", conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;                    cmd.Parameters.Add("@o", SqlDbType.VarChar, 40).Value = d.ApiloId;
                    cmd.Parameters.Add("@erp", SqlDbType.Int).Value = d.ErpId;
                    cmd.Parameters.Add("@did", SqlDbType.Int).Value = (object)apiloDocId ?? DBNull.Value;
                    cmd.Parameters.Add("@ext", SqlDbType.NVarChar, 100).Value = (object)Utnij(d.Numer, 100) ?? DBNull.Value;
                    cmd.Parameters.Add("@typ", SqlDbType.Int).Value = typ;
                    cmd.Parameters.Add("@num", SqlDbType.NVarChar, 60).Value = (object)Utnij(d.Numer, 60) ?? DBNull.Value;
                    cmd.Parameters.Add("@m", SqlDbType.NVarChar, 100).Value = (object)mediaUuid ?? DBNull.Value;
                    // A null blad means success: state 1, count increment 0, and Apd_Blad cleared.
                    // A non-null blad means state 2 and one more retry. For example, a row at
                    // LiczbaProb 2 stays at 2 after a success and becomes 3 after an error. A
                    // first insert starts the count at @bl itself.
                    cmd.Parameters.Add("@stan", SqlDbType.TinyInt).Value = (byte)(blad == null ? 1 : 2);
                    cmd.Parameters.Add("@bl", SqlDbType.Int).Value = blad != null ? 1 : 0;
                    cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)Utnij(blad, 2000) ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });
        }

        /// <summary>Zamówienia bez numeru listu, z wystawionym dokumentem, nowsze niż podane dni.</summary>
        public List<ApZamowienieRekord> PobierzBezNumeruListu(int kontoId, int dni, int limit)
        {
            // Returns orders in state 1 or 2 that have an ERP id but no tracking number (NULL or
            // empty) and were created within the last @dni days. With dni 7, the cutoff is seven
            // days before the server's current time. The ISNULL(Apz_ErpId, 0) > 0 filter keeps
            // GetInt32(4) from ever seeing NULL.
            return Wykonaj(conn =>
            {
                using (var cmd = new SqlCommand(@"SELECT TOP (@limit) Apz_Id, Apz_ApiloId, Apz_Stan, Apz_LiczbaProb, Apz_ErpId FROM dbo.ApiloZamowienia
                  WHERE Apz_KontoId = @k AND Apz_Stan IN (1, 2) AND ISNULL(Apz_ErpId, 0) > 0 AND ISNULL(Apz_NrListu, '') = ''
                    AND Apz_TS_Zal >= DATEADD(DAY, -@dni, SYSDATETIME()) ORDER BY Apz_Id", conn))
                {
                    cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                    cmd.Parameters.Add("@dni", SqlDbType.Int).Value = dni;
                    var r = new List<ApZamowienieRekord>();
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read()) r.Add(new ApZamowienieRekord { Id = rdr.GetInt32(0), ApiloId = rdr.GetString(1), Stan = rdr.GetByte(2), LiczbaProb = rdr.GetInt32(3), ErpId = rdr.GetInt32(4) });
                    return r;
                }
            });
        }

        /// <summary>Upsert przesyłki nadanej w Apilo (źródło APILO); true gdy numer (tracking) jest nowy/zmieniony.</summary>
        public bool ZapiszPrzesylkeZApilo(int kontoId, int zamId, string apiloOrderId, global::IntegrationClients.Apilo.ApiloShipment s)
        {
            // Shipments from Apilo are keyed on account, source 'APILO' and the Apilo shipment id.
            return Wykonaj(conn =>
            {
                // @stary captures the old tracking before the UPDATE, and the final SELECT
                // compares it with the new one after mapping NULL to an empty string. A new
                // shipment with tracking "ABC" returns 1 (NULL against "ABC"), and so does a
                // change from "ABC" to "XYZ". An unchanged number returns 0, and so does a new
                // shipment with no tracking.
                using (var cmd = new SqlCommand(@"DECLARE @stary nvarchar(100) = (SELECT TOP 1 Apr_Tracking FROM dbo.ApiloPrzesylki WHERE Apr_KontoId = @k AND Apr_Zrodlo = 'APILO' AND Apr_ApiloShipmentId = @sid);
                      IF EXISTS (SELECT 1 FROM dbo.ApiloPrzesylki WHERE Apr_KontoId = @k AND Apr_Zrodlo = 'APILO' AND Apr_ApiloShipmentId = @sid)
                          UPDATE dbo.ApiloPrzesylki SET Apr_Tracking = @t, Apr_CarrierProviderId = @c, Apr_MediaId = @m, Apr_ZamId = @z
                          WHERE Apr_KontoId = @k AND Apr_Zrodlo = 'APILO' AND Apr_ApiloShipmentId = @sid;
                      ELSE
                          INSERT INTO dbo.ApiloPrzesylki (Apr_KontoId, Apr_ZamId, Apr_ApiloOrderId, Apr_Zrodlo, Apr_ApiloShipmentId, Apr_Tracking, Apr_CarrierProviderId, Apr_MediaId)
                          VALUES (@k, @z, @o, 'APILO', @sid, @t, @c, @m);
                      SELECT CASE WHEN ISNULL(@stary, '') = ISNULL(@t, '') THEN 0 ELSE 1 END;", conn))
                {
                    cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;                    cmd.Parameters.Add("@z", SqlDbType.Int).Value = zamId;                    cmd.Parameters.Add("@o", SqlDbType.VarChar, 40).Value = apiloOrderId;
                    cmd.Parameters.Add("@sid", SqlDbType.Int).Value = s.Id;
                    cmd.Parameters.Add("@t", SqlDbType.NVarChar, 100).Value = (object)Utnij(s.Tracking, 100) ?? DBNull.Value;
                    cmd.Parameters.Add("@c", SqlDbType.Int).Value = (object)s.CarrierProviderId ?? DBNull.Value;                    cmd.Parameters.Add("@m", SqlDbType.NVarChar, 100).Value = (object)Utnij(s.Media, 100) ?? DBNull.Value;
                    // The SELECT is the last statement, so ExecuteScalar reads that 0 or 1 as the
                    // result.
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            });
        }

        /// <summary>Zapisuje numer listu przewozowego zamówienia.</summary>
        public void UstawNrListu(int zamId, string nr)
        {
            Wykonaj<int>(conn =>
            {
                // This overwrites the number unconditionally, with no state check.
                using (var cmd = new SqlCommand("UPDATE dbo.ApiloZamowienia SET Apz_NrListu = @nr, Apz_TS_Mod = SYSDATETIME() WHERE Apz_Id = @id", conn))
                {
                    // A null number is stored as an empty string, which PobierzBezNumeruListu
                    // still treats as having no number.
                    cmd.Parameters.Add("@nr", SqlDbType.NVarChar, 100).Value = Utnij(nr, 100) ?? "";
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = zamId;
                    cmd.ExecuteNonQuery();
                    return 0;
                }
            });
        }

        /// <summary>
        /// Returns the string unchanged if it is null or fits within max. Otherwise it keeps the
        /// first max characters, so Utnij("ABCDEF", 4) gives "ABCD".
        /// </summary>
        private static string Utnij(string s, int max) => s == null || s.Length <= max ? s : s.Substring(0, max);

        /// <summary>
        /// This is the single route to the database for every public method; it adds nothing beyond
        /// the factory and close flag passed to PolaczenieWspolne.Wykonaj.
        /// </summary>
        private T Wykonaj<T>(Func<SqlConnection, T> operacja) => PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, operacja);
    }
}
