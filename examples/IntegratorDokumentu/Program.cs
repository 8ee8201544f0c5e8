using System;
using System.Text;
using DokumentLibraryCore;

// IntegratorDokumentu: host silnika — łączy się z bazą firmy i uruchamia schematy o podanych Id.
// Użycie: IntegratorDokumentu "<connection string>" 1,2,3  albo  "<connection string>" <id schematu> <id dokumentu>
if (args.Length < 2)
{
    Console.WriteLine("Użycie: IntegratorDokumentu \"<connection string>\" <id schematów, np. 1,2> [id dokumentu]");
    return 2;
}
Log.initLog(false, true, false, "IntegratorDokumentu", 4, null);
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var erp = new ErpZastepczy.ErpOptima(args[0]);
erp.Aktywuj();
if (!erp.PolaczSql())
{
    return 1;
}
_ = args.Length > 2 ? erp.uruchomSchemat(dsSchematyImportu.getSchemat(int.Parse(args[1])), null, null, false, false, true, true, "", int.Parse(args[2]))
    : erp.uruchomSchematy(args[1]);
foreach (var wynik in erp.ResultsList.Results)
{
    Console.WriteLine($"[{wynik.SchemaId}] {wynik.SchemaName}: {(wynik.Error != 0 ? "BŁĄD " : "")}{wynik.Resoult}");
}
return 0;
