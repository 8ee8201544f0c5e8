/*
 * Erp is the shared hub for running import and export schemas: it holds one component per schema
 * kind, the static main (conn) and source (remoteConn) SQL connections, and the result list for
 * the current run. uruchomSchematy turns a comma-separated id list into schema rows and passes
 * each one to uruchomSchemat. uruchomSchemat records a run row in ApiSynchronizations, prepares
 * the source connection, and runs an optional pre-query. It then checks that the component exists
 * and dispatches on Isc_Rodzaj, closing the run row in a finally block. The connection helpers
 * reuse or replace the static connections, and remoteConn may be the same object as conn.
 */
using DokumentLibraryCore;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Data;
using System.Text.RegularExpressions;

namespace DokumentLibraryCore
{
    public class Erp
    {
        /// <summary>
        /// PolaczRemoteSql calls PolaczSql through this static instance when it falls back to the
        /// main connection, so it must be assigned before any schema reaches that path.
        /// </summary>
        public static Erp ERP;
        
        public bool Biblioteka = false;

        /// <summary>
        /// Each component field below serves one or more schema kinds in uruchomSchemat. A null
        /// field makes BrakujacyKomponent report that kind as unsupported, so a subclass assigns
        /// the ones it supports. towary and powiadomienia start non-null, so their kinds pass that
        /// check unless something sets them to null.
        /// </summary>
        public dsDokument dokument = null;
        public dsTowary towary = new dsTowary();
        public dsKontrahenci kontrahenci = null;
        public dsDelegacje delegacje = null;
        public dsCrmTask taski = null;
        public dsTrwale trwale = null;
        public dsCechy cechy = null;
        public dsAttachment zalacznniki = null;
        public dsPowiadomienia powiadomienia = new dsPowiadomienia();
        public dsRCP RCP = null;
        public dsPanelProdukcja PP = null;
        public dsProdOperacje ProdOperations = null;
        public dsWmsDocuments WMS = null;
        public dsPracownicy Pracownicy = null;
        /// <summary>
        /// ksiegowosc and ksi are not checked by BrakujacyKomponent; the accounting branches of
        /// uruchomSchemat test them for null themselves and do nothing when they are missing.
        /// </summary>
        public dsKsiegowoscInterface ksiegowosc = null;
        public dsKsi ksi = null;
        public dsKonfiguracja konfig = null;

        public dsRoofs dachy;

        /// <summary>
        /// Holds the Id of the ApiSynchronizations row opened by StartSynchronizacjaDB, or 0 when
        /// no row is open. StopSynchronizacjaDB closes that row and resets the field, so each
        /// instance tracks one open run at a time.
        /// </summary>
        public int syncDbId = 0;

        public PytajoPlikInterface PytajOPlik;
        public DocFormInterface DocForm;
        /// <summary>
        /// uruchomSchematy replaces this list for each batch. uruchomSchemat creates it only when
        /// it is null, so single calls keep adding to the existing list.
        /// </summary>
        public SchemaResultList ResultsList;

        /// <summary>
        /// Virtual factory, so a subclass can supply a derived result list wherever this class
        /// creates one.
        /// </summary>
        public virtual SchemaResultList GetResoultObject()
        {
            return new SchemaResultList();
        }
        public Erp()
        {
        }
        public static string SmsUser { get; set; }
        public static string SmsPasswd { get; set; }
        public static string LogPath { get; set; }

        public virtual void LogIn()
        {
        }
        public virtual void LogOut()
        {
        }
        /// <summary>
        /// The base version connects nothing and returns false. The fallback in PolaczRemoteSql
        /// relies on an override that fills the static conn.
        /// </summary>
        public virtual bool PolaczSql()
        {
            return false;
        }

        /// <summary>
        /// The base operator has Id 0, and that value is written as OperatorId into the run row.
        /// </summary>
        public virtual OperatorErp getOperator()
        {
            return new OperatorErp();
        }


        /// <summary>
        /// Runs each id in order and returns the sum of what uruchomSchemat returned. For example,
        /// "3,7", where schema 3 returns 5 and schema 7 is already running (-1), gives 4. A failing
        /// id is logged and the loop goes on to the next one.
        /// </summary>
        public int uruchomSchematy(string ids)
        {
            DokumentLibraryCore.Log.LogAdd("Uruchamiam schematy " + ids, 0);
            int lines = 0;
            string[] schematy = ids.Split(',');
            // All schemas in the batch share this fresh list. uruchomSchemat only changes
            // currSchema on it, so lines from every schema end up together.
            ResultsList = GetResoultObject();
            List<DokumentLibraryCore.dsSchematyImportu.ImportSchematRow> pobraneSchematy = new List<DokumentLibraryCore.dsSchematyImportu.ImportSchematRow>();

            for (int i = 0; i < schematy.Length; i++)
            {
                try
                {


                    DokumentLibraryCore.Log.LogAdd("Pobieram schemat id " + schematy[i]);
                    // Int32.Parse accepts surrounding spaces, so "3, 7" works, but an empty
                    // segment such as "3,,7" throws; the catch below logs it and moves on.
                    DokumentLibraryCore.dsSchematyImportu.ImportSchematRow sch = DokumentLibraryCore.dsSchematyImportu.getSchemat(Int32.Parse(schematy[i]));
                    // An id with no schema row is skipped without a log line and adds nothing to
                    // the total.
                    if (sch != null)
                    {
                        pobraneSchematy.Add(sch);
                        DokumentLibraryCore.Log.LogAdd("Uruchamiam schemat id " + schematy[i]);
                        // Batch runs have no forms and run non-interactively, with import and
                        // procedure steps enabled.
                        lines = lines + this.uruchomSchemat(sch, null, null, false, false, true, true);
                    }
                }
                catch (Exception ex)
                {
                    DokumentLibraryCore.Log.LogAdd("Błąd schematu " + ex.Message, 4);
                }

                DokumentLibraryCore.Log.LogAdd("Przerwa 2 sekundy przed uruchomieniem");
                // The pause runs after every id, including ones that failed or were skipped.
                System.Threading.Thread.Sleep(100);
            }
            
            return lines;
        }

        /// <summary>
        /// conn is the main company-database connection shared by the whole process. remoteConn is
        /// the source connection of the current schema, and it may point to the same object as
        /// conn.
        /// </summary>
        public static SqlConnection conn = null;
        public static SqlConnection remoteConn = null;

        /// <summary>
        /// Blocks parallel runs of the same schema. It counts SyncType 1 rows for this schema with
        /// Status below 2 and TS within the last 300 seconds. If it finds any, it returns the
        /// negated count (2 rows give -2) without inserting. Otherwise it inserts a row with Status
        /// 1 and returns its new Id, so a row left open for more than 300 seconds no longer blocks.
        /// </summary>
        public int StartSynchronizacjaDB(DokumentLibraryCore.dsSchematyImportu.ImportSchematRow schemat, int OperatorId)
        {
            int newid = 0;

            SqlCommand cmdcheckactive = new SqlCommand("select count(*) from dbo.ApiSynchronizations where SyncType = 1 and Status<2 and TS> DATEADD(second,-300, CURRENT_TIMESTAMP) and SchemaId = " + schemat.Isc_Id.ToString(), Erp.conn);

            int licznik = 0;
            try
            {
                // If the count query fails, licznik stays 0 and the run goes ahead as if nothing
                // else were active.
                object o = cmdcheckactive.ExecuteScalar();
                
                if (o != null)
                {
                    licznik = int.Parse(o.ToString());

                }
            }
            catch
            {

            }
            if (licznik != 0)
                return -licznik;

            // SCOPE_IDENTITY comes back as a decimal, which is why the value is read through
            // ToString and TryParse below.
            SqlCommand cmd = new SqlCommand("INSERT INTO [dbo].[ApiSynchronizations]  ([SaveTS],[SchemaId],[ObjectType],[OperatorId],[Message],[Status],[TS],[SyncType])  VALUES  ([dbo].[ApiGetSec](CURRENT_TIMESTAMP),@SchemaId, @ObjectType,@OperatorId,'',1,CURRENT_TIMESTAMP,1);SELECT SCOPE_IDENTITY(); ", Erp.conn);
            var parSchemaId = new SqlParameter("@SchemaId", System.Data.SqlDbType.Int);
            parSchemaId.Value = schemat.Isc_Id;
            cmd.Parameters.Add(parSchemaId);
            var parObjectType = new SqlParameter("@ObjectType", System.Data.SqlDbType.Int);
            parObjectType.Value = schemat.Isc_Rodzaj;
            cmd.Parameters.Add(parObjectType);
            var parOperatorId = new SqlParameter("@OperatorId", System.Data.SqlDbType.Int);
            parOperatorId.Value = this.getOperator().Id;
            cmd.Parameters.Add(parOperatorId);
         
            try
            {
                // If the insert throws, or ExecuteScalar returns null (ToString then throws),
                // newid stays 0. The run still proceeds, and StopSynchronizacjaDB later targets Id
                // 0.
                int.TryParse(cmd.ExecuteScalar().ToString(), out newid);
            }
            catch (Exception)
            {
            }

            this.syncDbId = newid;
            return newid;
        }

        /// <summary>
        /// Marks the run row finished (Status 2) and refreshes TS. Errors are swallowed and
        /// syncDbId is reset either way.
        /// </summary>
        public void StopSynchronizacjaDB()
        {
            SqlCommand cmd = new SqlCommand("update [dbo].[ApiSynchronizations] set TS = CURRENT_TIMESTAMP, Status = 2 where Id =  " + this.syncDbId.ToString(), Erp.conn);

            try
            {
                cmd.ExecuteScalar();
            }
            catch (Exception)
            {
            }
            this.syncDbId = 0;
        }

        /// <summary>
        /// Overwritten by every open attempt in PolaczRemoteSqlDb, for the main connection and the
        /// source connection alike, so it holds whichever connection string was built last.
        /// </summary>
        public static String connectionString;


        /// <summary>
        /// ret is set only by the Dokumenty and Platnosci branches, so every other kind returns 0
        /// on success. The -1 return means another run of this schema is active. Exceptions from
        /// components are recorded and rethrown.
        /// </summary>
        public int uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, DocFormInterface docForm, ImportZdalnyInterface impForm,
          Boolean pokazform, Boolean ekranposredni, Boolean import, Boolean procedura, string parms = "", int impRecordId = 0)
        {
            if (schemat == null)
            {
                throw new System.InvalidOperationException(
                    "Nie znaleziono schematu importu (brak wiersza w dbo.ImportSchematExt albo brak polaczenia SQL do bazy firmy). " +
                    "Sprawdz konto SQL uzywane przez dodatek (optimaedi) i istnienie schematu w tej bazie.");
            }
            // Components report through ResultsList.AddInfo, so a list must exist before dispatch.
            if (this.ResultsList == null)
            {
                this.ResultsList = this.GetResoultObject();
            }
            // AddInfo copies the Id, name and kind of currSchema into each line, so this must be
            // set before any component adds results.
            this.ResultsList.currSchema = schemat;

            int ret = 0;
            DokumentLibraryCore.Log.LogAdd("Fn.uruchomSchemat: " + schemat.Isc_Name + " rodzaj: " + schemat.Isc_Rodzaj.ToString() + " parametry: " + parms, 3);


            // Every component below receives the parsed form of parms, not the raw string.
            parms = DokumentLibraryCore.dsSchematyImportu.ParmsParser(parms);
            DokumentLibraryCore.Log.LogAdd("Paramtry po parsowaniu " + parms, 4);

            // This return happens before the try block, so the finally block never calls
            // StopSynchronizacjaDB and the active run's row is left alone.
            if (this.StartSynchronizacjaDB(schemat, this.getOperator().Id) < 0)
            {
                DokumentLibraryCore.Log.LogAdd("jest już synchronizacja uruchomina - więc przerywam " + parms, 4);
                return -1;
            }

            try
            {
                // The result is ignored, so remoteConn may be null or closed when the pre-query
                // uses it.
                PolaczRemoteSql(schemat);
                // Typed DataSet columns throw when read while they hold DBNull, so the null test
                // comes before Isc_PreQuery is read.
                if (!String.IsNullOrEmpty(schemat.IsIsc_PreQueryNull() ? null : schemat.Isc_PreQuery))
                {
                    DokumentLibraryCore.Log.LogAdd("uruchamiam procedurę pre na zdalnej bazie" + schemat.Isc_PreQuery);
                    DokumentLibraryCore.dsDokument.PreExecquteQuery(remoteConn, schemat.Isc_PreQuery);
                }

                // This check comes after the pre-query, so the pre-query runs even for a kind this
                // ERP cannot handle. The early return still goes through the finally block and
                // closes the run row.
                string brakujacy = BrakujacyKomponent(schemat.Isc_Rodzaj);
                if (brakujacy != null)
                {
                    string komunikat = "Schemat '" + schemat.Isc_Name + "' (rodzaj " + schemat.Isc_Rodzaj.ToString()
                        + ") nie może być uruchomiony: ten ERP (" + GetType().Name + ") nie obsługuje komponentu '" + brakujacy + "'.";
                    DokumentLibraryCore.Log.LogAdd(komunikat, 4);
                    this.ResultsList.AddInfo(0, 0, schemat.Isc_Name, komunikat, 0, "", 1);
                    return 0;
                }

                // For Dokumenty, Isc_Kierunek chooses between export and import. The Jednorazowy
                // kind has an empty branch and returns 0.
                if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Dokumenty)
                {
                    DokumentLibraryCore.Log.LogAdd("Schemat typu dokumenty " + parms, 4);

                    if (schemat.Isc_Kierunek == (int)dsSchematyImportu.KierunekSchematu.Eksport)// export
                    {
                        ret = dokument.eksportSchemat(schemat, parms, impRecordId);
                    }
                    else
                    {
                        ret = dokument.importSchemat(schemat, pokazform, docForm, impForm, ekranposredni, import, procedura, false, impRecordId);
                    }
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Towary)//towary
                {
                    towary.uruchomSchemat(schemat, pokazform, ekranposredni, import, procedura, parms);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Kontrahenci)//kontrahenci
                {
                    kontrahenci.UruchomSchemat(schemat, impRecordId);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.LokalizacjeKontrahentow)//kontrahenci
                {
                    kontrahenci.UruchomSchematLokalizacje(schemat);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.OsobyKontaktowe)//kontrahenci
                {
                    kontrahenci.UruchomSchematOsoby(schemat);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Delegacje)//delegacje import/create/update
                {
                    delegacje.UruchomSchemat(schemat, parms);
                }
                else if ((schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.CRM) || (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.CRMWF))//CRM
                {
                    taski.importSchemat(schemat, pokazform, ekranposredni, import, procedura, parms);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.SrodkiTrwale)//Srodki trwale presety i kategorie
                {
                    trwale.uruchomSchemat(schemat);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Kasy_Rejestratory_VAT)//ksiegowość VAT
                {
                    // For this kind, ksiegowosc is used unless Isc_Parm1 is "ksi" or "cash".
                    // Otherwise ksi is used unless Isc_Parm1 is "cash". For example, Parm1 "ksi"
                    // with ksi set calls ksi.uruchomSchemat, and Parm1 "cash" runs nothing here.
                    if (ksiegowosc != null && schemat.Isc_Parm1 != "ksi" && schemat.Isc_Parm1 != "cash")
                    {

                        ksiegowosc.uruchomSchematVat(schemat, pokazform, parms, ekranposredni, import, procedura);
                    }
                    else
                    {
                        if (ksi != null && schemat.Isc_Parm1 != "cash")
                        {
                            ksi.uruchomSchemat(schemat, pokazform, parms, ekranposredni);
                        }
                    }
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.EwidencjaKsiegowa)//ksiegowość vat + ksiegowa
                {
                    if (ksi != null)
                    {
                        ksi.uruchomSchematCashe(schemat, pokazform, parms, ekranposredni);
                    }

                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Wplaty_Saldo)//ksiegowość import salda rozrchunków
                {
                    if (ksi != null)
                    {
                        ksi.uruchomSchematImpPayments(schemat, pokazform, parms, ekranposredni);
                    }
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Jednorazowy)//Jednorazowy
                {
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Cechy_Atrybuty)//Importcechy
                {
                    cechy.UruchomSchemat(schemat);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Zalaczniki)
                {
                    zalacznniki.UruchomSchemat(schemat);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Powiadomienia)//Powiadomienia
                {
                    powiadomienia.uruchomSchemat(schemat, pokazform, parms);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Czas_Pracy)//RCP
                {
                    RCP.uruchomSchemat(schemat, pokazform, parms);

                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Wypłaty || schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Zlecenia)//Pracownicy
                {
                    Pracownicy.uruchomSchemat(schemat, true);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Panel_Producja)//PP
                {
                    PP.uruchomSchemat(schemat,pokazform,parms);

                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.ProdOperacje)
                {
                    ProdOperations.uruchomSchemat(schemat, pokazform, parms);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.WMS)
                {
                    WMS.uruchomSchemat(schemat, pokazform, parms, impRecordId);
                }
                else if (schemat.Isc_Rodzaj == (int)DokumentLibraryCore.dsSchematyImportu.RodzajSchematu.Platnosci)
                {
                    // Platnosci is not covered by BrakujacyKomponent. The context carries this ERP
                    // and its dokument component, and ret is taken from the out value.
                    Integracje.SchematDispatcher.SprobujWykonac(new Integracje.SchematKontekst(this, schemat) { Dokument = dokument }, schemat.Isc_Kierunek, parms, impRecordId, out ret);
                }
            }
            catch (Exception schemEx)
            {
                // The failure becomes an error line (Error 1) for the caller before it is
                // rethrown; uruchomSchematy catches it and continues.
                this.ResultsList?.AddInfo(0, 0, schemat.Isc_Name, schemEx.Message, 0, "", 1);
                throw;
            }finally{
                // Runs on success, on the missing-component return and on exceptions, so the run
                // row never stays at Status 1 from this instance.
                this.StopSynchronizacjaDB();
            }

            return ret;
        }

        /// <summary>
        /// Zwraca nazwę komponentu, którego brakuje temu ERP do uruchomienia schematu danego rodzaju,
        /// albo null, gdy komponent jest dostępny lub rodzaj go nie wymaga.
        /// </summary>
        public string BrakujacyKomponent(int rodzajSchematu)
        {
            // Casting any int to the enum never throws. Kinds without a case here (the accounting
            // kinds, Jednorazowy, Platnosci, unknown numbers) return null and pass the check.
            switch ((dsSchematyImportu.RodzajSchematu)rodzajSchematu)
            {
                case dsSchematyImportu.RodzajSchematu.Dokumenty:
                    return dokument != null ? null : "dokument";
                case dsSchematyImportu.RodzajSchematu.Towary:
                    return towary != null ? null : "towary";
                case dsSchematyImportu.RodzajSchematu.Kontrahenci:
                case dsSchematyImportu.RodzajSchematu.LokalizacjeKontrahentow:
                case dsSchematyImportu.RodzajSchematu.OsobyKontaktowe:
                    return kontrahenci != null ? null : "kontrahenci";
                case dsSchematyImportu.RodzajSchematu.Delegacje:
                    return delegacje != null ? null : "delegacje";
                case dsSchematyImportu.RodzajSchematu.CRM:
                case dsSchematyImportu.RodzajSchematu.CRMWF:
                    return taski != null ? null : "taski";
                case dsSchematyImportu.RodzajSchematu.SrodkiTrwale:
                    return trwale != null ? null : "trwale";
                case dsSchematyImportu.RodzajSchematu.Cechy_Atrybuty:
                    return cechy != null ? null : "cechy";
                case dsSchematyImportu.RodzajSchematu.Zalaczniki:
                    return zalacznniki != null ? null : "zalacznniki";
                case dsSchematyImportu.RodzajSchematu.Powiadomienia:
                    return powiadomienia != null ? null : "powiadomienia";
                case dsSchematyImportu.RodzajSchematu.Czas_Pracy:
                    return RCP != null ? null : "RCP";
                case dsSchematyImportu.RodzajSchematu.Wypłaty:
                case dsSchematyImportu.RodzajSchematu.Zlecenia:
                    return Pracownicy != null ? null : "Pracownicy";
                case dsSchematyImportu.RodzajSchematu.Panel_Producja:
                    return PP != null ? null : "PP";
                case dsSchematyImportu.RodzajSchematu.ProdOperacje:
                    return ProdOperations != null ? null : "ProdOperations";
                case dsSchematyImportu.RodzajSchematu.WMS:
                    return WMS != null ? null : "WMS";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Zamyka połączenie główne <see cref="conn"/>. <paramref name="remoteConn"/> bywa tą samą
        /// instancją (PolaczRemoteSql przepina je na siebie) — unieważniamy je tam, gdzie pokazuje
        /// na ten sam obiekt, żeby nikt nie wskazał na zwolnione połączenie.
        /// </summary>
        internal static void ZwolnijPolaczenieGlowne()
        {
            if (conn == null)
                return;

            if (ReferenceEquals(remoteConn, conn))
                remoteConn = null;

            try
            {
                conn.Dispose();
            }
            catch
            {
                // połączenie mogło już być zerwane - stan ma zostać czysty
            }
            conn = null;
        }

        /// <summary>
        /// Otwiera (lub ponownie używa) połączenie główne do bazy firmy.
        ///
        /// <para>Otwarte połączenie wskazujące na tę samą bazę/serwer/użytkownika jest używane ponownie;
        /// w przeciwnym razie poprzednie połączenie jest zwalniane przed otwarciem kolejnego.
        /// Błąd otwarcia nie rzuca wyjątku — wynik to false.</para>
        /// </summary>
        public static bool PolaczSql(string Server, string database, string user, string password)
        {
            // Returns false when opening fails. In that case conn may still hold a closed
            // connection object, because PolaczRemoteSqlDb returns it anyway.
            bool result = false;

            // Istniejące, otwarte połączenie na TĘ SAMĄ bazę — używamy go ponownie zamiast otwierać
            // nowe. Inna baza/serwer/użytkownik = stare połączenie zamykane i otwierane od nowa.
            if (conn != null
                && conn.State == System.Data.ConnectionState.Open
                && PasujeDoOtwartego(conn, Server, database, user))
            {
                // The password is not compared, so a call with the same server, database and user
                // but a different password keeps the open connection.
                return true;
            }

            ZwolnijPolaczenieGlowne();

            conn = PolaczRemoteSqlDb(Server, database, user, password);
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Czy otwarte połączenie wskazuje na tę samą bazę, co żądane parametry.
        /// Porównuje źródło danych/katalog/użytkownika. Port jest wchłonięty w DataSource,
        /// więc przełączenie portu na tym samym serwerze nie zostanie wykryte — świadomy kompromis.
        /// </summary>
        private static bool PasujeDoOtwartego(SqlConnection otwarte, string server, string database, string user)
        {
            try
            {
                // The server, database and user are read back from the connection's own connection
                // string; if parsing throws, the connection is treated as not matching.
                var otwartePolacz = new SqlConnectionStringBuilder(otwarte.ConnectionString);
                return string.Equals(otwartePolacz.DataSource, server, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(otwartePolacz.InitialCatalog, database, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(otwartePolacz.UserID, user, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// (Re)opens the remote connection for a single schema.
        /// </summary>
        public static bool PolaczRemoteSql(dsSchematyImportu.ImportSchematRow schemat )
        {
            // A dedicated source connection is opened for the schema type tested first, or for
            // exports that name a server and database and are neither the excluded type nor
            // attachment schemas.
            bool result = false;
            if (schemat.Isc_Typ == (int)dsSchematyImportu.SchematTyp.FirebirdOptima ||
                (schemat.Isc_Kierunek == (int)dsSchematyImportu.KierunekSchematu.Eksport && schemat.Isc_Serwer != "" && schemat.Isc_DB != ""
                && schemat.Isc_Typ != (int)dsSchematyImportu.SchematTyp.Infomax
                && schemat.Isc_Rodzaj != (int)dsSchematyImportu.RodzajSchematu.Zalaczniki))
            {
                // On the first branch of the condition an empty server and database pair skips the
                // open, leaving the fallback below to decide.
                if (!(schemat.Isc_Serwer == "" && schemat.Isc_DB == ""))
                {
                    result = PolaczRemoteSql(schemat.Isc_Serwer, schemat.Isc_DB, schemat.Isc_User, schemat.Isc_Passwd);
                }
            }
            // With no source connection, the open main connection is aliased. Otherwise the
            // instance PolaczSql runs and conn is aliased in whatever state it ends up; on that
            // path result stays false.
            if (remoteConn == null)
            {
                if (conn != null && conn.State== System.Data.ConnectionState.Open)
                {
                    remoteConn = conn;
                    result = true;
                }
                else
                {
                    Erp.ERP.PolaczSql();
                    remoteConn = conn;
                }
            }else
            if (remoteConn.State != System.Data.ConnectionState.Open && schemat.Isc_Serwer == "" && schemat.Isc_DB == "")
            {
                if (conn != null && conn.State== System.Data.ConnectionState.Open)
                {
                    remoteConn = conn;
                    result = true;
                }
                else
                {
                    Erp.ERP.PolaczSql();
                    remoteConn = conn;
                    result = remoteConn != null && remoteConn.State == System.Data.ConnectionState.Open;
                }
            }

            return result;
        }

        /// <summary>
        /// Otwiera połączenie zdalne do podanej bazy. Poprzednie połączenie zdalne jest zamykane
        /// przed otwarciem kolejnego.
        /// </summary>
        public static bool PolaczRemoteSql(string Server, string database, string user, string password)
        {
            // Only the database name is compared, so a request for the same database name on
            // another server or for another user keeps the current open connection.
            bool result = false;

            if (remoteConn == null || remoteConn.State != System.Data.ConnectionState.Open
                || remoteConn.Database != database)
            {
                // The old connection is closed only when it is not the main connection, so
                // aliasing never closes conn.
                if (remoteConn != null && !ReferenceEquals(remoteConn, conn))
                {
                
                    remoteConn.Close();
                }
                remoteConn = PolaczRemoteSqlDb(Server, database, user, password);
            }

            if (remoteConn != null && remoteConn.State == System.Data.ConnectionState.Open)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Builds a SQL-authentication connection string with a 300-second connect timeout.
        /// </summary>
        internal static string ZbudujConnectionString(string server, string database, string user, string password)
        {
            var cs = new SqlConnectionStringBuilder();

            cs.DataSource = server;
            cs.InitialCatalog = database;
            cs.UserID = user;
            cs.Password = password;
            cs.ConnectTimeout = 300;

            return cs.ConnectionString;
        }


        /// <summary>
        /// Returns null if the connection object could not be created. Returns a non-null but
        /// closed connection if Open failed, so callers must check State. The log line records
        /// server, database and user but leaves the password out.
        /// </summary>
        public static SqlConnection PolaczRemoteSqlDb(string Server, string database, string user, string password)
        {
            DokumentLibraryCore.Log.LogAdd("Serwer " + Server + ", baza: " + database + ", uzytkownik :" + user + " hasło: ",3, "LogowanieSQL");

            // Cleared first, so if building fails the field stays empty instead of keeping the
            // previous string.
            Erp.connectionString = "";
            SqlConnection cn = null;
            try
            {
                Erp.connectionString = ZbudujConnectionString(Server, database, user, password);

                cn = new SqlConnection(Erp.connectionString);
                cn.Open();
            }
            catch (Exception ex)
            {
                DokumentLibraryCore.Log.LogAdd("Błąd Logowanie SQL: " + ex.ToString(), 2, "LogowanieSQL");
            }
            return cn;
        }

        // Nazwa obiektu SQL Servera: od jednego do czterech członów rozdzielonych kropkami,
        // każdy jako identyfikator albo w nawiasach kwadratowych.
        private static readonly Regex NazwaProcedury = new Regex(
            @"^(\[[^\[\]]+\]|[A-Za-z_@#][A-Za-z0-9_@#$]*)(\.(\[[^\[\]]+\]|[A-Za-z_@#][A-Za-z0-9_@#$]*)){0,3}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Czy string jest poprawną nazwą obiektu SQL Servera (1–4 człony, opcjonalnie w kwadratowych
        /// nawiasach). Polecenia wykonywane przez ADO.NET nie przyjmują nazw jako parametrów — musi je
        /// ewaluować walidacja aplikacyjna; tu żyje regex pilnujący tego przy ścieżce procedur.
        /// </summary>
        public static bool PoprawnaNazwaProcedury(string proc)
        {
            // The input is trimmed before matching. For example, "dbo.[My Proc]" matches, because
            // bracketed parts may contain spaces. "a.b.c.d.e" fails on its fifth part, and "dbo.p;
            // x" fails on the space and semicolon.
            return !string.IsNullOrWhiteSpace(proc) && NazwaProcedury.IsMatch(proc.Trim());
        }

        public void uruchmProcedure(String proc, String parms)
        {
            // Nazwa procedury trafia w polecenie EXEC przez konkatenację; przyjmujemy TYLKO poprawną
            // nazwę obiektu SQL — cokolwiek innego (spacje, apostrofy, '; DROP…') odrzucamy.
            if (!PoprawnaNazwaProcedury(proc))
            {
                DokumentLibraryCore.Log.LogAdd("uruchmProcedure: odrzucono niepoprawną nazwę procedury '" + proc + "'", 4);
                return;
            }

            // The virtual connect result is ignored, and the command always uses the static conn.
            this.PolaczSql();
            SqlCommand cmd = new SqlCommand("exec " + proc.Trim() + " @parms", conn);
            // parms goes as one positional NVARCHAR(MAX) argument (size -1), and a null parms is
            // sent as SQL NULL.
            cmd.Parameters.Add("@parms", SqlDbType.NVarChar, -1).Value = parms??(Object)DBNull.Value;
            DokumentLibraryCore.Log.LogAdd("Uruchamiam procedurę " + proc.Trim());
            try
            {
                // Failures are only logged, so the caller cannot tell whether the procedure ran.
                cmd.ExecuteNonQuery();
            }
            catch(Exception e)
            {
                DokumentLibraryCore.Log.LogAdd("błąd podczas wykonywania procedury " + proc + ": " + e.ToString());
            }
        }

        /// <summary>
        /// Removes every &lt;...&gt; run first, then decodes entities if decode is set. For
        /// example, "&lt;b&gt;A &amp;amp; B&lt;/b&gt;" becomes "A &amp; B", or "A &amp;amp; B" with
        /// decode false. An encoded "&amp;lt;i&amp;gt;" becomes a literal "&lt;i&gt;" that is not
        /// stripped. A null HTMLText throws.
        /// </summary>
        public static string StripHTML(string HTMLText, bool decode = true)
        {
            Regex reg = new Regex("<[^>]+>", RegexOptions.IgnoreCase);
            var stripped = reg.Replace(HTMLText, "");
            return decode ? System.Web.HttpUtility.HtmlDecode(stripped) : stripped;
        }

        /// <summary>Operator systemu ERP.</summary>
        public class OperatorErp
        {
            public int Id;
            public string Akronim = "";
            public string Nazwa = "";
        }

        /// <summary>
        /// Wybór pliku przez użytkownika.
        /// </summary>
        public interface PytajoPlikInterface
        {
            string WybierzPlik(string FileName, string ext);
        }
    }
}
