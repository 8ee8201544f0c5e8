/*
 * Stores the sync state of one order per document, keyed by Esz_TrNId, in dbo.EasyshipZamowienia,
 * along with its lines in dbo.EasyshipPozycje and a request log in dbo.EasyshipLog.
 * OznaczWysylanie creates or reuses the queue row and returns its Esz_Id, and most other methods
 * take that id. Each status method sets Esz_Stan to a fixed EasyshipStan value and stamps
 * Esz_TS_Mod. ZapiszRealizacje only updates rows that ZapiszPozycje inserted earlier for the same
 * Esz_Id. Every command runs on the caller's connection, which Cmd opens on demand and this class
 * never closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IntegrationClients.Easyship;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Easyship
{
    /// <summary>
    /// One stored order line as PobierzRealizacje reads it: ordered quantity next to realized
    /// quantity.
    /// </summary>
    public sealed class EasyshipRealizacja
    {
        public int TrEId;
        public string TwrKod = "";
        public decimal IloscZamowiona;
        public decimal IloscZrealizowana;
    }
    /// <summary>
    /// Snapshot of a queue row returned by Pobierz. EspOrderId stays null until OznaczWyslane
    /// stores it.
    /// </summary>
    public sealed class EasyshipZamowienieInfo
    {
        public int Id;
        public EasyshipStan Stan;
        public int? EspOrderId;
        public int LiczbaProb;
        public string OrderNb;
    }

    /// <summary>
    /// Dostęp do tabel dbo.EasyshipZamowienia/Log/Pozycje.
    /// Połączenie dostarcza wywołujący.
    /// </summary>
    public sealed class EasyshipRepo
    {
        /// <summary>
        /// Shared by every command and not disposed here, so the caller owns the connection's
        /// lifetime.
        /// </summary>
        private readonly SqlConnection _conn;
        public EasyshipRepo(SqlConnection conn) { _conn = conn; }

        // -------- kolejka --------

        public EasyshipZamowienieInfo Pobierz(int trnId)
        {
            using (SqlCommand c = Cmd("SELECT Esz_Id, Esz_Stan, Esz_EspOrderId, Esz_LiczbaProb, Esz_OrderNb " +
                                      "FROM dbo.EasyshipZamowienia WHERE Esz_TrNId = @TrNId"))
            {
                c.Parameters.Add("@TrNId", SqlDbType.Int).Value = trnId;
                using (SqlDataReader r = c.ExecuteReader())
                {
                    // Returns null when the document has no queue row yet.
                    if (!r.Read()) return null;
                    return new EasyshipZamowienieInfo{
                                                      Id = r.GetInt32(0),
                                                      Stan = (EasyshipStan)r.GetByte(1),
                                                      EspOrderId = r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                                                      LiczbaProb = r.GetInt32(3),
                                                      OrderNb = r.IsDBNull(4) ? null : r.GetString(4)};
                }
            }
        }

        /// <summary>Nowa próba wysyłki. Idempotentnie po TrNId (UPDATE, a gdy brak wiersza — INSERT).</summary>
        public int OznaczWysylanie(int schematId, int trnId, string numerPelny, string numerObcy,
                                   string orderNb, string kurier)
        {
            // UPDATE first, with INSERT only when no row matched, so repeated calls for the same
            // TrNId keep one row and raise Esz_LiczbaProb by one each time. A first insert starts
            // the counter at 1. The final SELECT returns Esz_Id in both cases.
            using (SqlCommand c = Cmd(@"
UPDATE dbo.EasyshipZamowienia
   SET Esz_Stan = @Stan, Esz_SchematId = @SchematId, Esz_NumerPelny = @Numer, Esz_NumerObcy = @NumerObcy,
       Esz_Kurier = @Kurier, Esz_OrderNb = @OrderNb, Esz_LiczbaProb = Esz_LiczbaProb + 1, Esz_TS_Mod = GETDATE()
 WHERE Esz_TrNId = @TrNId;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.EasyshipZamowienia (Esz_SchematId, Esz_TrNId, Esz_NumerPelny, Esz_NumerObcy, Esz_OrderNb, Esz_Stan, Esz_LiczbaProb, Esz_Kurier)
    VALUES (@SchematId, @TrNId, @Numer, @NumerObcy, @OrderNb, @Stan, 1, @Kurier);
SELECT Esz_Id FROM dbo.EasyshipZamowienia WHERE Esz_TrNId = @TrNId;"))
            {
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = (byte)EasyshipStan.Wysylanie;
                c.Parameters.Add("@SchematId", SqlDbType.Int).Value = schematId;
                c.Parameters.Add("@TrNId", SqlDbType.Int).Value = trnId;
                c.Parameters.Add("@Numer", SqlDbType.NVarChar, 50).Value = numerPelny;
                c.Parameters.Add("@NumerObcy", SqlDbType.NVarChar, 50).Value = Db(numerObcy);
                c.Parameters.Add("@Kurier", SqlDbType.VarChar, 50).Value = Db(kurier);
                // Cut to 100 characters to fit the parameter size. Null or "" is stored as NULL.
                c.Parameters.Add("@OrderNb", SqlDbType.NVarChar, 100).Value = Db(Utnij(orderNb, 100));
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        public void OznaczWyslane(int eszId, int espOrderId, string statusWms)
        {
            using (SqlCommand c = Cmd(@"
UPDATE dbo.EasyshipZamowienia
   SET Esz_Stan = @Stan, Esz_EspOrderId = @EspId, Esz_StatusWms = @Status, Esz_DataWyslania = GETDATE(),
       Esz_OstatniBlad = NULL, Esz_TS_Mod = GETDATE()
 WHERE Esz_Id = @Id"))
            {
                // A successful send also clears Esz_OstatniBlad left by an earlier failed attempt.
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = (byte)EasyshipStan.Wyslane;
                c.Parameters.Add("@EspId", SqlDbType.Int).Value = espOrderId;
                c.Parameters.Add("@Status", SqlDbType.VarChar, 20).Value = Db(Utnij(statusWms, 20));
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
        }

        public void OznaczBlad(int eszId, EasyshipStan stan, string blad)
        {
            using (SqlCommand c = Cmd("UPDATE dbo.EasyshipZamowienia SET Esz_Stan = @Stan, Esz_OstatniBlad = @Blad, Esz_TS_Mod = GETDATE() WHERE Esz_Id = @Id"))
            {
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = (byte)stan;
                // Unlike other text fields, a null error is stored as "" rather than NULL.
                c.Parameters.Add("@Blad", SqlDbType.NVarChar, 2000).Value = Utnij(blad, 2000) ?? "";
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
        }

        public void ZapiszPozycje(int eszId, IEnumerable<EasyshipOrderLine> linie)
        {
            // Existing lines are deleted first, so each call replaces the order's line set instead
            // of adding to it.
            using (SqlCommand c = Cmd("DELETE FROM dbo.EasyshipPozycje WHERE Esp_EszId = @Id"))
            {
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
            foreach (EasyshipOrderLine l in linie)
            {
                int trEId;
                // Lines whose ExtLineIdent is not an integer are not stored. Lines built by
                // EasyshipMapper carry ErpId, "0" when missing.
                if (!int.TryParse(l.ExtLineIdent, out trEId)) continue;
                using (SqlCommand c = Cmd("INSERT INTO dbo.EasyshipPozycje (Esp_EszId, Esp_TrEId, Esp_TwrKod, Esp_Ilosc) VALUES (@Id, @TrEId, @Kod, @Ilosc)"))
                {
                    c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                    c.Parameters.Add("@TrEId", SqlDbType.Int).Value = trEId;
                    c.Parameters.Add("@Kod", SqlDbType.NVarChar, 50).Value = Utnij(l.Item, 50) ?? "";
                    SqlParameter p = c.Parameters.Add("@Ilosc", SqlDbType.Decimal);
                    p.Precision = 18; p.Scale = 4;
                    // Qty is a double and is stored as decimal(18,4).
                    p.Value = (decimal)l.Qty;
                    c.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Zapis statusu WMS po sprawdzeniu. Stan synchronizacji (Esz_Stan) zmienia się
        /// tylko, gdy podano <paramref name="nowyStan"/>.
        /// </summary>
        public void ZapiszStatusWms(int eszId, string statusWms, EasyshipStan? nowyStan)
        {
            using (SqlCommand c = Cmd(@"
UPDATE dbo.EasyshipZamowienia
   SET Esz_StatusWms = @Status, Esz_DataOstSprawdzenia = GETDATE(), Esz_TS_Mod = GETDATE(),
       Esz_Stan = ISNULL(@Stan, Esz_Stan),
       Esz_DataRealizacji = CASE WHEN @Stan = 4 AND Esz_DataRealizacji IS NULL THEN GETDATE() ELSE Esz_DataRealizacji END
 WHERE Esz_Id = @Id"))
            {
                c.Parameters.Add("@Status", SqlDbType.VarChar, 20).Value = Db(Utnij(statusWms, 20));
                // Null is sent as DBNull so the ISNULL above can tell that no new state was given.
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = nowyStan.HasValue ? (object)(byte)nowyStan.Value : DBNull.Value;
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Realizacja "co i ile zostało zrealizowane" — ilość, partia, data ważności i numery seryjne.
        /// </summary>
        public void ZapiszRealizacje(int eszId, IEnumerable<EasyshipOrderLine> linie)
        {
            // All realized quantities are reset first because the loop adds to them. Several lines
            // with the same TrEId then sum: RealizedQty 2 and 3 give 5.
            using (SqlCommand c = Cmd("UPDATE dbo.EasyshipPozycje SET Esp_IloscZrealizowana = 0 WHERE Esp_EszId = @Id"))
            {
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
            foreach (EasyshipOrderLine l in linie)
            {
                int trEId;
                // Lines without a numeric ExtLineIdent, or whose TrEId has no stored row, change
                // nothing.
                if (!int.TryParse(l.ExtLineIdent, out trEId)) continue;
                using (SqlCommand c = Cmd(@"
UPDATE dbo.EasyshipPozycje
   SET Esp_IloscZrealizowana = ISNULL(Esp_IloscZrealizowana, 0) + @Ilosc,
       Esp_Partia = ISNULL(@Partia, Esp_Partia), Esp_DataWaznosci = ISNULL(@Data, Esp_DataWaznosci),
       Esp_NumerySeryjne = ISNULL(@Serie, Esp_NumerySeryjne)
 WHERE Esp_EszId = @Id AND Esp_TrEId = @TrEId"))
                {
                    c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                    c.Parameters.Add("@TrEId", SqlDbType.Int).Value = trEId;
                    SqlParameter p = c.Parameters.Add("@Ilosc", SqlDbType.Decimal);
                    p.Precision = 18; p.Scale = 4;
                    p.Value = (decimal)l.RealizedQty;
                    // Db turns empty strings into NULL, and ISNULL then keeps the previously
                    // stored batch, date or serial numbers.
                    c.Parameters.Add("@Partia", SqlDbType.NVarChar, 100).Value = Db(Utnij(l.Batch, 100));
                    c.Parameters.Add("@Data", SqlDbType.NVarChar, 30).Value = Db(Utnij(l.ExpDate, 30));
                    c.Parameters.Add("@Serie", SqlDbType.NVarChar, 1000).Value = Db(Utnij(l.SerialNumbers, 1000));
                    c.ExecuteNonQuery();
                }
            }
        }

        public List<EasyshipRealizacja> PobierzRealizacje(int eszId)
        {
            List<EasyshipRealizacja> lista = new List<EasyshipRealizacja>();
            // Rows are returned in insertion order by Esp_Id. A missing realized quantity is read
            // as 0.
            using (SqlCommand c = Cmd("SELECT Esp_TrEId, Esp_TwrKod, Esp_Ilosc, ISNULL(Esp_IloscZrealizowana, 0) FROM dbo.EasyshipPozycje WHERE Esp_EszId = @Id ORDER BY Esp_Id"))
            {
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read())
                        lista.Add(new EasyshipRealizacja{TrEId = r.GetInt32(0), TwrKod = r.GetString(1),
                                                         IloscZamowiona = r.GetDecimal(2), IloscZrealizowana = r.GetDecimal(3)});
            }
            return lista;
        }

        public void OznaczDokument(int eszId, int dokTrNId, string dokNumer)
        {
            using (SqlCommand c = Cmd(@"UPDATE dbo.EasyshipZamowienia
   SET Esz_Stan = @Stan, Esz_DokTrNId = @Dok, Esz_DokNumer = @Numer, Esz_OstatniBlad = NULL, Esz_TS_Mod = GETDATE()
 WHERE Esz_Id = @Id"))
            {
                // Sets the final state with the resulting document's id and number, and clears the
                // last error.
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = (byte)EasyshipStan.Zakonczone;
                c.Parameters.Add("@Dok", SqlDbType.Int).Value = dokTrNId;
                c.Parameters.Add("@Numer", SqlDbType.NVarChar, 50).Value = Db(Utnij(dokNumer, 50));
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
        }

        /// <summary>Kurier ma paczkę: numer listu + link śledzenia.</summary>
        public void OznaczPrzesylke(int eszId, string nrListu, string trackingUrl)
        {
            using (SqlCommand c = Cmd(@"
UPDATE dbo.EasyshipZamowienia
   SET Esz_Stan = @Stan, Esz_NrPrzesylki = @Nr, Esz_TrackingUrl = @Url, Esz_TS_Mod = GETDATE()
 WHERE Esz_Id = @Id"))
            {
                c.Parameters.Add("@Stan", SqlDbType.TinyInt).Value = (byte)EasyshipStan.Przekazana;
                // A null tracking number is stored as "", while a blank URL is stored as NULL.
                c.Parameters.Add("@Nr", SqlDbType.NVarChar, 100).Value = Utnij(nrListu, 100) ?? "";
                c.Parameters.Add("@Url", SqlDbType.NVarChar, 400).Value = Db(Utnij(trackingUrl, 400));
                c.Parameters.Add("@Id", SqlDbType.Int).Value = eszId;
                c.ExecuteNonQuery();
            }
        }

        public void Log(int? eszId, int? trnId, string operacja, string url,
                        int? httpStatus, string request, string response, string blad = null)
        {
            // Logging failures are caught, so a log write never breaks the calling operation. The
            // message goes to the general log instead.
            try
            {
                using (SqlCommand c = Cmd(@"INSERT INTO dbo.EasyshipLog (Esl_EszId, Esl_TrNId, Esl_Operacja, Esl_Url, Esl_HttpStatus, Esl_Request, Esl_Response, Esl_Blad)
VALUES (@EszId, @TrNId, @Op, @Url, @Http, @Req, @Resp, @Blad)"))
                {
                    c.Parameters.Add("@EszId", SqlDbType.Int).Value = (object)eszId ?? DBNull.Value;
                    c.Parameters.Add("@TrNId", SqlDbType.Int).Value = (object)trnId ?? DBNull.Value;
                    c.Parameters.Add("@Op", SqlDbType.VarChar, 30).Value = operacja;
                    c.Parameters.Add("@Url", SqlDbType.NVarChar, 400).Value = Db(Utnij(url, 400));
                    c.Parameters.Add("@Http", SqlDbType.Int).Value = (object)httpStatus ?? DBNull.Value;
                    // A size of -1 sends request, response and error text as nvarchar(max), so
                    // they are not truncated.
                    c.Parameters.Add("@Req", SqlDbType.NVarChar, -1).Value = Db(request);
                    c.Parameters.Add("@Resp", SqlDbType.NVarChar, -1).Value = Db(response);
                    c.Parameters.Add("@Blad", SqlDbType.NVarChar, -1).Value = Db(blad);
                    c.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                DokumentLibraryCore.Log.LogAdd("Easyship: nie udało się zapisać dbo.EasyshipLog: " + ex.Message, 4, "", 0);
            }
        }

        private SqlCommand Cmd(string sql)
        {
            // Opens the connection only when it is not already open, so callers may pass it in
            // either state.
            if (_conn.State != ConnectionState.Open) _conn.Open();
            return new SqlCommand(sql, _conn) { CommandTimeout = 60 };
        }
        /// <summary>
        /// Null and "" both become DBNull.
        /// </summary>
        private static object Db(string v) => string.IsNullOrEmpty(v) ? (object)DBNull.Value : v;
        /// <summary>
        /// Truncates only when longer than max. Null passes through unchanged.
        /// </summary>
        private static string Utnij(string v, int max) => v != null && v.Length > max ? v.Substring(0, max) : v;
    }
}
