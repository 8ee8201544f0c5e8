using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Serwisy;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Testy silnika idą po kolei: Erp.ERP, Erp.conn i rejestr handlerów są statyczne.</summary>
    [CollectionDefinition(Srodowisko.Kolekcja, DisableParallelization = true)]
    public class KolekcjaSilnika
    {
    }

    /// <summary>
    /// Świeże stanowisko jak przy starcie programu: serwer SQL ze skryptami i danymi startowymi, usługi
    /// zewnętrzne z seed.json (konta wskazują na ich adres) i aktywny ErpOptima połączony z bazą.
    /// </summary>
    public sealed class Srodowisko : IDisposable
    {
        public const string Kolekcja = "Silnik";

        public static readonly string Repo = ZnajdzRepo();

        static Srodowisko()
        {
            // Makes non-Unicode code pages available through Encoding.GetEncoding. It runs once
            // per process, before any instance is built.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public SerwerSql.SerwerSql Sql { get; }
        public WebApplication Serwisy { get; }
        public string AdresSerwisow { get; }
        public ErpZastepczy.ErpOptima Erp { get; }

        public Srodowisko()
        {
            // Port 0 lets the server pick a free port. The scripts run in order: the ERP schema,
            // then shared integration tables, then seed rows that fill them.
            Sql = SerwerSql.SerwerSql.Start(0, null, Sciezka("stubs/Erp/optima.sql"), Sciezka("sql/integracje-wspolne.sql"),
                Sciezka("examples/IntegratorDokumentu/seed.sql"));
            Serwisy = SerwisyHost.Start(0, Sciezka("stubs/Serwisy/seed.json"));
            AdresSerwisow = SerwisyHost.Adres(Serwisy);
            Wykonaj("UPDATE dbo.ApiIntegracjeKonta SET Ikn_BaseUrl = REPLACE(Ikn_BaseUrl, 'http://127.0.0.1:5080', '" + AdresSerwisow + "')");
            Erp = new ErpZastepczy.ErpOptima(Sql.ConnectionString());
            // Activation comes before connecting. The instance is left active and connected, as
            // after program start.
            Erp.Aktywuj();
            Erp.PolaczSql();
        }

        public static string Sciezka(string wzgledna) => Path.Combine(Repo, wzgledna);

        /// <summary>Polecenie na osobnym połączeniu; wynik pierwszej kolumny pierwszego wiersza.</summary>
        public object Wykonaj(string sql)
        {
            // A separate connection, so checks do not depend on, or disturb, the state of Erp's
            // own connection.
            using var conn = new SqlConnection(Sql.ConnectionString());
            conn.Open();
            using var cmd = new SqlCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        /// <summary>Wiersze zapytania jako tekst: wartości rozdzielone <paramref name="kolumny"/>, wiersze <paramref name="wiersze"/>.</summary>
        public string Wiersze(string sql, string kolumny = "|", string wiersze = ",")
        {
            using var conn = new SqlConnection(Sql.ConnectionString());
            conn.Open();
            using var r = new SqlCommand(sql, conn).ExecuteReader();
            var wynik = new List<string>();
            while (r.Read())
            {
                // Invariant culture keeps numbers and dates identical across machine locales.
                wynik.Add(string.Join(kolumny, Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return string.Join(wiersze, wynik);
        }

        /// <summary>Isc_Parm1 i Isc_Parm2 (null = NULL) schematu <paramref name="id"/>.</summary>
        public void Parametry(int id, string parm1, string parm2 = null) =>
            Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_Parm1 = '" + parm1 + "', Isc_Parm2 = " + (parm2 == null ? "NULL" : "'" + parm2 + "'") + " WHERE Isc_Id = " + id);

        /// <summary>Schematy po Id tak jak w programie startowym; wiersze wyników tego przebiegu.</summary>
        public List<ResultLine> Uruchom(string ids)
        {
            Erp.uruchomSchematy(ids);
            return Erp.ResultsList.Results;
        }

        /// <summary>Wiersz schematu poza bazą (reguły konfiguracji): Dokumenty, Isc_Typ 99, parametry i kolumny połączenia.</summary>
        public static dsSchematyImportu.ImportSchematRow Schemat(string parm1, string parm2 = null, string serwer = "https://es.test/", string login = "wms",
            string haslo = "h", string db = "")
        {
            var t = new dsSchematyImportu().ImportSchemat;
            var row = (dsSchematyImportu.ImportSchematRow)t.NewRow();
            (row.Isc_Rodzaj, row.Isc_Typ, row.Isc_Serwer, row.Isc_User, row.Isc_Passwd, row.Isc_DB) = ((int)dsSchematyImportu.RodzajSchematu.Dokumenty, 99, serwer, login, haslo, db);
            row["Isc_Parm1"] = parm1;
            // A null parameter becomes a database NULL, not an empty string.
            row["Isc_Parm2"] = (object)parm2 ?? DBNull.Value;
            // The row is attached to its table rather than left detached.
            t.Rows.Add(row);
            return row;
        }

        /// <summary>Serwer HTTP na wolnym porcie 127.0.0.1, każde żądanie obsługuje <paramref name="obsluga"/>; adres: SerwisyHost.Adres.</summary>
        public static WebApplication Serwer(RequestDelegate obsluga)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            // Port 0 picks a free port. The bound address is read afterwards with
            // SerwisyHost.Adres.
            app.Urls.Add("http://127.0.0.1:0");
            app.Run(obsluga);
            // Blocks until the server is listening, so callers can send requests right away.
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public void Dispose()
        {
            Erp.LogOut();
            // Erp.ERP is static. Clearing it keeps the next test from finding this instance.
            global::DokumentLibraryCore.Erp.ERP = null;
            // Pooled connections would otherwise keep sessions open on the server being disposed.
            SqlConnection.ClearAllPools();
            Serwisy.StopAsync().GetAwaiter().GetResult();
            Sql.Dispose();
        }

        private static string ZnajdzRepo()
        {
            var katalog = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output to the folder holding the solution. It fails once
            // Parent becomes null with no match.
            while (!File.Exists(Path.Combine(katalog.FullName, "DokumentLibraryCore.sln")))
            {
                katalog = katalog.Parent;
            }
            return katalog.FullName;
        }
    }
}
