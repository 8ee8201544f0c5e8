/*
 * Lets the library run against a plain SQL Server database without an ERP login. After
 * construction, Aktywuj installs the instance as the static Erp.ERP, and PolaczSql opens the
 * shared static Erp.conn, which other code such as IntegracjaKontekst.Utworz reads. LogOut closes
 * that connection again.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace DokumentLibraryCore.Integracje
{
    /// <summary>
    /// Erp działający bezpośrednio na połączeniu SQL, bez logowania do systemu ERP.
    /// </summary>
    public class SqlErp : Erp
    {
        private readonly string _connectionString;

        public SqlErp(string connectionString)
        {
            // A blank string is rejected here rather than at the first connect.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("Brak connection stringa SqlErp.", nameof(connectionString));
            }
            _connectionString = connectionString;
            // pusty DataSet dokumentu
            this.dokument = new global::DokumentLibraryCore.dsDokument();
        }

        /// <summary>Ustawia się jako aktywny Erp (Erp.ERP). Zwraca siebie by można było w jednej linii.</summary>
        public SqlErp Aktywuj()
        {
            Erp.ERP = this;
            return this;
        }

        public override void LogIn()
        {
            // świadomie nic – nie ma systemu ERP do zalogowania
        }

        public override void LogOut()
        {
            ZamknijPolaczenie();
        }

        public override bool PolaczSql()
        {
            try
            {
                // An open shared connection is reused; a closed or broken one is disposed and
                // replaced.
                if (Erp.conn != null && Erp.conn.State == ConnectionState.Open)
                {
                    return true;
                }
                ZamknijPolaczenie();
                var nowe = new SqlConnection(_connectionString);
                nowe.Open();
                // Assigned only after Open succeeds, so a failed attempt leaves Erp.conn null,
                // logs at level 4 and returns false.
                Erp.conn = nowe;
                // Erp.remoteConn zostaje null
                return true;
            }
            catch (Exception e)
            {
                Log.LogAdd("SqlErp: nie udało się połączyć z bazą: " + e.Message, 4);
                return false;
            }
        }

        /// <summary>
        /// A fixed operator with Id 0 and akronim SQL, since no ERP user logs in.
        /// </summary>
        public override Erp.OperatorErp getOperator()
        {
            return new Erp.OperatorErp { Id = 0, Akronim = "SQL", Nazwa = "SqlErp (bez logowania do ERP)" };
        }

        private static void ZamknijPolaczenie()
        {
            try
            {
                Erp.conn?.Dispose();
            }
            catch
            {
                // best-effort
            }
            // Both shared connections are cleared even when Dispose throws.
            Erp.conn = null;
            Erp.remoteConn = null;
        }
    }
}
