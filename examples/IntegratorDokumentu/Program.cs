using System;
using System.Text;
using DokumentLibraryCore;

// IntegratorDokumentu: host silnika — łączy się z bazą firmy i uruchamia schematy o podanych Id.
// Użycie: IntegratorDokumentu "<connection string>" 1,2,3
if (args.Length < 2)
{
    Console.WriteLine("Użycie: IntegratorDokumentu \"<connection string>\" <id schematów, np. 1,2>");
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
erp.uruchomSchematy(args[1]);
foreach (var wynik in erp.ResultsList.Results)
{
    Console.WriteLine($"[{wynik.SchemaId}] {wynik.SchemaName}: {(wynik.Error != 0 ? "BŁĄD " : "")}{wynik.Resoult}");
}
return 0;
