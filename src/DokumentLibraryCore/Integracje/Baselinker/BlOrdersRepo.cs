/*
 * Stores Baselinker orders and their product lines in dbo.blOrders and dbo.blOrdersProducts, and
 * reads an order's status back by account and order id. Zapisz works inside one transaction:
 * ZnajdzWTx reads the existing row under an update lock, and the method then returns that row
 * unchanged, inserts a new one, or updates it and replaces its lines. Column lists come from a
 * per-process schema cache (Kolumny), values come from JsonProperty-tagged properties converted by
 * DopasujTyp, and Wstaw and Aktualizuj build SQL from the columns present in both. UstawStan
 * records the processing outcome later, and every public method runs its work through Wykonaj with
 * the factory and flag given to the constructor.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace DokumentLibraryCore.Integracje.Baselinker
{
    /// <summary>
    /// Zapis rekordu z <see cref="IntegrationClients.Baselinker.BlOrder"/> do tabel dbo.blOrders i
    /// dbo.blOrdersProducts. Mapowanie idzie po atrybutach <c>[JsonProperty]</c> a kolumny po schemacie tabeli, bez
    /// wpisywania pojedynczych pol w kodzie — dzieki temu poszerzenie modelu (albo tabeli) nie wymaga zmiany zapisu.
    /// Ponowne pobranie tego samego zamowienia zastepuje pozycje (DELETE + INSERT).
    /// </summary>
    public sealed class BlOrdersRepo
    {
        /// <summary>Stany zamówienia w blOrders.Stan: 0 nowe, 3 błąd — oba do ponownego przetworzenia.</summary>
        public const byte StanPrzetworzony = 1, StanSprzedane = 2, StanBlad = 3, StanAnulowane = 4;

        /// <summary>
        /// Connection factory handed to the shared helper on every call; the repository holds no
        /// open connection of its own.
        /// </summary>
        private readonly Func<SqlConnection> _polaczenie;
        /// <summary>
        /// Forwarded unchanged to PolaczenieWspolne.Wykonaj with each operation.
        /// </summary>
        private readonly bool _zamykaj;

        public BlOrdersRepo(Func<SqlConnection> polaczenie, bool zamykaj = true)
        {
            // A null factory fails at construction instead of at the first query.
            _polaczenie = polaczenie ?? throw new ArgumentNullException(nameof(polaczenie));
            _zamykaj = zamykaj;
        }

        /// <summary>Zwraca istniejacy rekord (z klucza KontoId+order_id) albo null.</summary>
        public BlZamowienieRekord Znajdz(int kontoId, long orderId)
        {
            return Wykonaj(conn =>
            {
                // A row for this account is preferred over a row with NULL KontoId, and ties go to
                // the lowest Id. For example, with rows (Id 5, KontoId NULL) and (Id 9, KontoId 7)
                // and kontoId 7, row 9 is returned.
                using var cmd = new SqlCommand(
                    @"SELECT TOP 1 Id, order_id, Stan, LiczbaProb, ISNULL(ErpId, 0), NrListu FROM dbo.blOrders
                  WHERE order_id = @o AND (KontoId = @k OR KontoId IS NULL) ORDER BY CASE WHEN KontoId = @k THEN 0 ELSE 1 END, Id", conn);
                // order_id is bound as int, so the checked cast throws OverflowException for ids
                // above int.MaxValue instead of wrapping to a wrong id.
                cmd.Parameters.Add("@o", SqlDbType.Int).Value = checked((int)orderId);
                cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                // ISNULL in the query makes ErpId 0 when no document is linked, and a NULL Stan
                // reads as 0 (new).
                return new BlZamowienieRekord
                {
                    Id = rd.GetInt32(0),
                    OrderId = rd.GetInt32(1),
                    Stan = rd.IsDBNull(2) ? (byte)0 : rd.GetByte(2),
                    LiczbaProb = rd.IsDBNull(3) ? 0 : rd.GetInt32(3),
                    ErpId = rd.GetInt32(4),
                    NrListu = rd.IsDBNull(5) ? null : rd.GetString(5),
                };
            });
        }

        /// <summary>
        /// Czy kupujacy zaznaczyl „chce fakture" (want_invoice zapisane przy pobraniu zamowienia).
        /// null = zamowienie nieznane lokalnie (nie jest jeszcze w blOrders).
        /// </summary>
        public bool? ChceFakture(int kontoId, long orderId)
        {
            return Wykonaj(conn =>
            {
                // Uses the same account-first ordering as Znajdz, so both methods report on the
                // same row.
                using var cmd = new SqlCommand(
                    @"SELECT TOP 1 CASE WHEN ISNULL(want_invoice, 0) = 1 THEN 1 ELSE 0 END FROM dbo.blOrders
                  WHERE order_id = @o AND (KontoId = @k OR KontoId IS NULL) ORDER BY CASE WHEN KontoId = @k THEN 0 ELSE 1 END, Id", conn);
                cmd.Parameters.Add("@o", SqlDbType.Int).Value = checked((int)orderId);
                cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
                var wynik = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, which becomes the "unknown order"
                // null; an existing row with NULL want_invoice becomes false through the ISNULL
                // inside CASE.
                return wynik == null || wynik is DBNull ? null : (bool?)(Convert.ToInt32(wynik, CultureInfo.InvariantCulture) == 1);
            });
        }

        /// <summary>
        /// Upsert zamowienia. Zamowienie istniejace w stanie innym niz 0 i 3 zwraca bez zmian (zeby worker
        /// nie utworzyl dokumentu drugi raz). Nowe zamowienie wstawia, a istniejace w stanie 0 lub 3 aktualizuje
        /// i podmienia jego pozycje.
        /// </summary>
        public BlZamowienieRekord Zapisz(int kontoId, IntegrationClients.Baselinker.BlOrder o)
        {
            return Wykonaj(conn =>
            {
                // The read, the decision and every write share this transaction, so the lock taken
                // by ZnajdzWTx lasts until commit.
                using var tx = conn.BeginTransaction();
                var istniejacy = ZnajdzWTx(conn, tx, kontoId, o.OrderId);
                // Only states 0 and StanBlad can be overwritten. For example, an order already in
                // StanSprzedane (2) is returned as read and nothing is written.
                if (istniejacy != null && istniejacy.Stan != 0 && istniejacy.Stan != StanBlad)
                {
                    // Zamowienie jest wykonane/w trakcie — nie ruszamy (unik duplikatu pozycji przy ponownym dostarczeniu).
                    tx.Commit();
                    return istniejacy;
                }
                // The schema is queried inside the transaction only the first time; later calls
                // use the cache.
                var kolumny = Kolumny(conn, tx, "dbo.blOrders");
                // Only properties whose JSON name matches a column of the table end up in this
                // dictionary, and the Id column is always left out.
                var wartosci = Wartosci(o, kolumny);
                int id;
                if (istniejacy == null)
                {
                    // KontoId and the starting Stan are set only on insert; the update branch
                    // writes just the mapped order fields.
                    wartosci["KontoId"] = kontoId;
                    wartosci["Stan"] = 0;
                    // TS gets GETDATE() only when the table has a TS column, and OUTPUT
                    // INSERTED.Id returns the new identity used as OrderId for the lines.
                    id = Wstaw(conn, tx, "dbo.blOrders", kolumny, wartosci, zwrocId: true, dodatkowe: "TS", dodatkoweWyrazenie: "GETDATE()");
                }
                else
                {
                    id = istniejacy.Id;
                    // Updating the header and then deleting the lines means a re-delivered order
                    // replaces its lines instead of adding a second copy.
                    Aktualizuj(conn, tx, "dbo.blOrders", kolumny, wartosci, id);
                    // Zamowienie zmienione w Baselinkerze: pozycje sa podmieniane.
                    using var cmdDel = new SqlCommand("DELETE FROM dbo.blOrdersProducts WHERE OrderId = @id", conn, tx);
                    cmdDel.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    cmdDel.ExecuteNonQuery();
                }
                // Line columns are looked up separately because they come from a different table.
                var kolumnyPoz = Kolumny(conn, tx, "dbo.blOrdersProducts");
                // A null Products list inserts no lines; after the delete above, the order then
                // has no lines at all.
                foreach (var p in o.Products ?? new List<IntegrationClients.Baselinker.BlOrderProduct>())
                {
                    var wp = Wartosci(p, kolumnyPoz);
                    // Lines point to the local blOrders.Id, not to the Baselinker order_id.
                    wp["OrderId"] = id;
                    Wstaw(conn, tx, "dbo.blOrdersProducts", kolumnyPoz, wp, zwrocId: false);
                }
                // A newly inserted order comes back with Stan 0, LiczbaProb 0 and ErpId 0; a
                // reprocessed order still shows the state read before the write, such as 3.
                tx.Commit();
                // Zwracany rekord: Stan/LiczbaProb/ErpId z rekordu odczytanego na poczatku transakcji.
                return new BlZamowienieRekord
                {
                    Id = id,
                    OrderId = o.OrderId,
                    Stan = istniejacy?.Stan ?? (byte)0,
                    LiczbaProb = istniejacy?.LiczbaProb ?? 0,
                    ErpId = istniejacy?.ErpId ?? 0,
                };
            });
        }

        /// <summary>Uaktualnia stan zamowienia w blOrders (Stan, liczba prob, blad, powiazany dokument erp).</summary>
        public void UstawStan(int id, byte stan, int erpId = 0, int erpTyp = 0, string blad = null)
        {
            // Wykonaj needs a result, so the lambda returns a placeholder 0.
            Wykonaj(conn =>
            {
                // ErpId and ErpTyp change only when a value above 0 is passed, so the defaults
                // keep the existing link. LiczbaProb grows only when blad is not null, and
                // OstatniBlad is always overwritten, so a call without blad clears it. For
                // example, two failing calls starting from NULL give 1 and then 2.
                using var cmd = new SqlCommand(
                    @"UPDATE dbo.blOrders SET Stan = @stan,
                          ErpId = CASE WHEN @erp > 0 THEN @erp ELSE ErpId END,
                          ErpTyp = CASE WHEN @typ > 0 THEN @typ ELSE ErpTyp END,
                          LiczbaProb = CASE WHEN @blad IS NULL THEN LiczbaProb ELSE ISNULL(LiczbaProb, 0) + 1 END,
                          OstatniBlad = @blad, TS_Mod = SYSDATETIME()
                      WHERE Id = @id", conn);
                cmd.Parameters.Add("@stan", SqlDbType.TinyInt).Value = stan;
                cmd.Parameters.Add("@erp", SqlDbType.Int).Value = erpId;
                cmd.Parameters.Add("@typ", SqlDbType.Int).Value = erpTyp;
                // The message is cut to the 2000-character parameter size, and null is sent as
                // DBNull.
                cmd.Parameters.Add("@blad", SqlDbType.NVarChar, 2000).Value = (object)(blad == null || blad.Length <= 2000 ? blad : blad.Substring(0, 2000)) ?? DBNull.Value;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                cmd.ExecuteNonQuery();
                return 0;
            });
        }

        // ---------------- mapowanie po schemacie i atrybutach ----------------

        private sealed class Kolumna
        {
            public string Nazwa = "";
            public Type Typ = typeof(string);
            /// <summary>
            /// Maximum string length used for truncation; 0 means strings are not cut.
            /// </summary>
            public int Rozmiar;
        }

        // Cache schematu kolumn per (serwer|baza|tabela) w obrebie procesu (static Dictionary).
        private static readonly Dictionary<string, Dictionary<string, Kolumna>> _cache =
            new Dictionary<string, Dictionary<string, Kolumna>>();

        /// <summary>
        /// Schemat tabeli odczytany przez SELECT TOP 0 z CommandBehavior.SchemaOnly. Wynik jest cache'owany
        /// (static cache) — mapowanie stabilne per baza w czasie procesu.
        /// </summary>
        private static Dictionary<string, Kolumna> Kolumny(SqlConnection conn, SqlTransaction tx, string tabela)
        {
            // The key includes server and database, so tables with the same name in different
            // databases don't share a schema.
            var klucz = conn.DataSource + "|" + conn.Database + "|" + tabela;
            // The lock guards only dictionary access; the schema query itself runs outside it.
            lock (_cache) { if (_cache.TryGetValue(klucz, out var c)) return c; }
            var slownik = new Dictionary<string, Kolumna>(StringComparer.OrdinalIgnoreCase);
            // TOP 0 with SchemaOnly returns column metadata without reading any rows.
            using (var cmd = new SqlCommand("SELECT TOP 0 * FROM " + tabela, conn, tx))
            using (var rd = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                var schema = rd.GetSchemaTable();
                foreach (DataRow wiersz in schema.Rows)
                {
                    var typ = (Type)wiersz["DataType"];
                    // ColumnSize dla kolumn bez limitu bywa 0 albo bardzo duzy — wtedy stringi nie sa przycinane.
                    var rozmiarSchem = Convert.ToInt32(wiersz["ColumnSize"]);
                    // Columns are keyed case-insensitively by name. Rozmiar is kept only for
                    // string columns reporting between 1 and 99999, so nvarchar(50) gives 50 and
                    // the others give 0.
                    slownik[(string)wiersz["ColumnName"]] = new Kolumna
                    {
                        Nazwa = (string)wiersz["ColumnName"],
                        Typ = typ,
                        Rozmiar = typ == typeof(string) && rozmiarSchem > 0 && rozmiarSchem < 100000 ? rozmiarSchem : 0
                    };
                }
            }
            // A concurrent first call may also store its own dictionary built from the same
            // schema; the last one written stays.
            lock (_cache) { _cache[klucz] = slownik; }
            return slownik;
        }

        /// <summary>Wartosci z obiektu (POCO) po nazwach wlasciwosci JSON, dopasowane do pasujacych kolumn.</summary>
        private static Dictionary<string, object> Wartosci(object zrodlo, Dictionary<string, Kolumna> kolumny)
        {
            var wynik = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Public properties are read by reflection, so new model properties need no change
            // here once they carry a JsonProperty name.
            foreach (var p in zrodlo.GetType().GetProperties())
            {
                var attr = p.GetCustomAttribute<JsonPropertyAttribute>();
                // A property without an explicit JsonProperty name is skipped even if its C# name
                // equals a column name.
                if (attr?.PropertyName == null) continue;
                if (!kolumny.TryGetValue(attr.PropertyName, out var kol)) continue;
                if (kol.Nazwa.Equals("Id", StringComparison.OrdinalIgnoreCase)) continue; // tozsamosc generuje baza
                wynik[kol.Nazwa] = Dopasuj(p.GetValue(zrodlo), kol);
            }
            return wynik;
        }

        /// <summary>
        /// Applies the column's cached type and size to a single value.
        /// </summary>
        private static object Dopasuj(object v, Kolumna kol) => DopasujTyp(v, kol.Typ, kol.Rozmiar);

        /// <summary>Dopasowuje wartosc do ColumnType + dlugosc (dlugi string bylby odrzucony przez SQL; bool/int tolerancyjne).</summary>
        internal static object DopasujTyp(object v, Type typ, int rozmiar)
        {
            // null becomes DBNull for every column type.
            if (v == null) return DBNull.Value;
            if (typ == typeof(string))
            {
                var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                // For example, with rozmiar 5 the value "Warszawa" is written as "Warsz"; with
                // rozmiar 0 it is written whole.
                return rozmiar <= 0 || s.Length <= rozmiar ? s : s.Substring(0, rozmiar);
            }
            if (typ == typeof(bool))
            {
                var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                // "1", "true" and "yes" in any letter case give true, and everything else,
                // including "0" and "", gives false; a bool true converts to "True" and so also
                // stays true.
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            if (typ == typeof(int))
            {
                // A string that doesn't parse becomes 0 instead of throwing, while other types go
                // through Convert.ToInt32, which throws on overflow.
                if (v is string s0) return int.TryParse(s0, out var n0) ? n0 : 0;
                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            // Invariant culture keeps the decimal separator independent of the server's locale.
            if (typ == typeof(double)) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (typ == typeof(decimal)) return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            if (typ == typeof(long)) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            // Any other column type, such as a date, gets the value unchanged.
            return v;
        }

        private static int Wstaw(SqlConnection conn, SqlTransaction tx, string tabela, Dictionary<string, Kolumna> kol,
                                 Dictionary<string, object> wartosci, bool zwrocId, string dodatkowe = null,
                                 string dodatkoweWyrazenie = null)
        {
            var kolumny = new List<string>();
            var params_ = new List<string>();
            using (var cmd = new SqlCommand { Connection = conn, Transaction = tx })
            {
                int i = 0;
                foreach (var para in wartosci)
                {
                    // Keys with no matching column are skipped, for example KontoId when the table
                    // doesn't have it.
                    if (!kol.ContainsKey(para.Key)) continue;
                    kolumny.Add("[" + para.Key + "]");
                    params_.Add("@p" + i);
                    // Parameters are numbered @p0, @p1 and so on in dictionary order, matching the
                    // column list built alongside them.
                    cmd.Parameters.AddWithValue("@p" + i, para.Value ?? DBNull.Value);
                    i++;
                }
                // The extra column takes a raw SQL expression instead of a parameter, and is added
                // only if the table has that column.
                if (dodatkowe != null && kol.ContainsKey(dodatkowe))
                {
                    kolumny.Add("[" + dodatkowe + "]");
                    params_.Add(dodatkoweWyrazenie);
                }
                // OUTPUT has to come before VALUES, for example INSERT INTO dbo.blOrders
                // ([order_id],[KontoId],[TS]) OUTPUT INSERTED.Id VALUES (@p0,@p1,GETDATE()).
                cmd.CommandText = "INSERT INTO " + tabela + " (" + string.Join(",", kolumny) + ") " +
                    (zwrocId ? "OUTPUT INSERTED.Id " : "") + "VALUES (" + string.Join(",", params_) + ")";
                // When no id is requested the method returns 0.
                if (!zwrocId) { cmd.ExecuteNonQuery(); return 0; }
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        private static void Aktualizuj(SqlConnection conn, SqlTransaction tx, string tabela, Dictionary<string, Kolumna> kol,
                                       Dictionary<string, object> wartosci, int id)
        {
            var przypisania = new List<string>();
            using (var cmd = new SqlCommand { Connection = conn, Transaction = tx })
            {
                int i = 0;
                foreach (var para in wartosci)
                {
                    if (!kol.ContainsKey(para.Key)) continue;
                    przypisania.Add("[" + para.Key + "] = @p" + i);
                    cmd.Parameters.AddWithValue("@p" + i, para.Value ?? DBNull.Value);
                    i++;
                }
                // The row is chosen by its local identity, which callers get from ZnajdzWTx.
                cmd.CommandText = "UPDATE " + tabela + " SET " + string.Join(",", przypisania) + " WHERE Id = @id";
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// UPDLOCK with HOLDLOCK keeps the row, or the empty key range when no row exists, locked
        /// until the transaction ends. Two concurrent Zapisz calls for the same order therefore run
        /// one after the other and cannot both insert.
        /// </summary>
        private static BlZamowienieRekord ZnajdzWTx(SqlConnection conn, SqlTransaction tx, int kontoId, long orderId)
        {
            using var cmd = new SqlCommand(
                @"SELECT TOP 1 Id, Stan, LiczbaProb, ISNULL(ErpId, 0) FROM dbo.blOrders WITH (UPDLOCK, HOLDLOCK)
                  WHERE order_id = @o AND (KontoId = @k OR KontoId IS NULL) ORDER BY CASE WHEN KontoId = @k THEN 0 ELSE 1 END, Id", conn, tx);
            // Same checked int cast as in Znajdz; OrderId in the result keeps the caller's long
            // value.
            cmd.Parameters.Add("@o", SqlDbType.Int).Value = checked((int)orderId);
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = kontoId;
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            return new BlZamowienieRekord
            {
                Id = rd.GetInt32(0), OrderId = orderId,
                Stan = rd.IsDBNull(1) ? (byte)0 : rd.GetByte(1),
                LiczbaProb = rd.IsDBNull(2) ? 0 : rd.GetInt32(2),
                ErpId = rd.GetInt32(3)
            };
        }

        /// <summary>
        /// Every database call in the class goes through this single point with the factory and the
        /// close flag.
        /// </summary>
        private T Wykonaj<T>(Func<SqlConnection, T> operacja) => PolaczenieWspolne.Wykonaj(_polaczenie, _zamykaj, operacja);
    }
}
