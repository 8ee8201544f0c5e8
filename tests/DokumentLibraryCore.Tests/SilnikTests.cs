/*
 * Runs schemas by id through the environment in the same way the startup program does, then checks
 * the result lines, database side effects and sync records. The cases covered are a PreQuery that
 * runs before its schema, skipped unknown ids, a schema that fails on an unsupported component, a
 * second run rejected while a sync is active, routing of the payments kind, and calling a
 * procedure by name.
 */
using System;
using System.Linq;
using Xunit;

namespace DokumentLibraryCore.Tests
{
    /// <summary>Uruchamianie schematów po Id tak jak program startowy: blokada, Isc_PreQuery, rozdział, wyniki.</summary>
    [Collection(Srodowisko.Kolekcja)]
    public class SilnikTests : IDisposable
    {
        private readonly Srodowisko _s = new Srodowisko();

        public void Dispose() => _s.Dispose();

        [Fact]
        public void SchematyPoIdDajaWynikiAPomijajaBrakujaceId()
        {
            // The doubled quotes put a complete UPDATE into Isc_PreQuery, and running schema 1
            // must execute it.
            _s.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_PreQuery = 'UPDATE CDN.Magazyny SET Mag_Nazwa = ''po PreQuery'' WHERE Mag_Symbol = ''MAG2''' WHERE Isc_Id = 1");
            // Points schema 21 at the test SQL server's own port with direction 1.
            _s.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_Kierunek = 1, Isc_Serwer = '127.0.0.1," + _s.Sql.Port + "', Isc_DB = 'zrodlo', Isc_User = 'sa', Isc_Passwd = 'x' WHERE Isc_Id = 21");

            var wyniki = _s.Uruchom("1,99,21");

            // Id 99 has no schema, so it yields no result line.
            Assert.Equal(new[] { 1, 21 }, wyniki.Select(w => w.SchemaId));
            Assert.Equal(0, wyniki[0].Error);
            Assert.Equal("Połączenie z Baselinker OK: 6 statusów zamówień", wyniki[0].Resoult);
            Assert.Equal(1, wyniki[1].Error);
            Assert.Contains("nie obsługuje komponentu 'kontrahenci'", wyniki[1].Resoult);
            Assert.Equal("po PreQuery", _s.Wykonaj("SELECT Mag_Nazwa FROM CDN.Magazyny WHERE Mag_Symbol = 'MAG2'"));
            // Each of the two executed schemas leaves one sync row with Status 2, even the failed
            // one.
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM dbo.ApiSynchronizations WHERE Status = 2"));
            // After a failed schema the engine can still connect, and running schema 21 again
            // works.
            Assert.True(_s.Erp.PolaczSql());
            Assert.Equal(21, Assert.Single(_s.Uruchom("21")).SchemaId);
        }

        [Fact]
        public void DrugieUruchomienieWTrakcieAktywnejSynchronizacjiJestOdrzucane()
        {
            // An unfinished sync (Status 1) for schema 1 is enough to block a new run.
            // uruchomSchemat returns -1 and adds no result.
            _s.Wykonaj("INSERT INTO dbo.ApiSynchronizations (SaveTS, SchemaId, ObjectType, OperatorId, Message, Status, TS, SyncType) VALUES (0, 1, 1, 0, '', 1, CURRENT_TIMESTAMP, 1)");
            var schemat = dsSchematyImportu.getSchemat(1);

            Assert.Equal(-1, _s.Erp.uruchomSchemat(schemat, null, null, false, false, true, true));
            Assert.Empty(_s.Erp.ResultsList.Results);
        }

        [Fact]
        public void SchematPlatnosciIdzieDoHandleraBaselinkera()
        {
            // Kind 23 is still routed to the Baselinker handler and gives the same ping result.
            _s.Wykonaj("UPDATE dbo.ImportSchematExt SET Isc_Rodzaj = 23 WHERE Isc_Id = 1");

            Assert.Equal("Połączenie z Baselinker OK: 6 statusów zamówień", Assert.Single(_s.Uruchom("1")).Resoult);
        }

        [Fact]
        public void ProceduraPoNazwieIOdrzucenieNazwyKtoraNieJestNazwa()
        {
            _s.Wykonaj("CREATE PROCEDURE dbo.UstawOpisMagazynu @parms nvarchar(max) AS UPDATE CDN.Magazyny SET Mag_Nazwa = @parms WHERE Mag_Symbol = 'MAG2'");

            _s.Erp.uruchmProcedure("dbo.UstawOpisMagazynu", "z procedury");
            // The name carries extra SQL, so the call is rejected. The second value never reaches
            // the procedure and no warehouse row is deleted, leaving 2.
            _s.Erp.uruchmProcedure("dbo.UstawOpisMagazynu 'x'; DELETE FROM CDN.Magazyny; --", "inny");

            Assert.Equal("z procedury", _s.Wykonaj("SELECT Mag_Nazwa FROM CDN.Magazyny WHERE Mag_Symbol = 'MAG2'"));
            Assert.Equal(2, _s.Wykonaj("SELECT COUNT(*) FROM CDN.Magazyny"));
        }
    }
}
