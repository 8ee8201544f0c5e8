/*
 * SchemaResultList gathers one ResultLine for each processed object of a schema run, and the
 * caller gets the whole list back. The caller sets currSchema, and AddInfo copies its Id, name and
 * kind into each line. The helper overloads turn import outcomes and exceptions into lines with
 * fixed Error codes: 0 for success, 1 for a caught exception, -53 for a failed write-back, and
 * ErrStatus itself for import errors.
 */
using System;
using System.Collections.Generic;

namespace DokumentLibraryCore
{
    public class SchemaResultList
    {

        public dsSchematyImportu.ImportSchematRow currSchema;

        public SchemaResultList()
        {
            Results = new List<ResultLine>();
        }

        public List<ResultLine> Results { get; set; }

        /// <summary>
        /// Dodaje wynik jednego przetworzonego obiektu schematu (dokumentu, kontrahenta, towaru
        /// ...) do listy wyników zwracanej do wywołującego.
        /// </summary>
        public void AddInfo(int ObjId, int ObjElem, string ObjName, string msg,  int newId, string info, int err = 0)
        {

            ResultLine line = new ResultLine();
            // Without a current schema, SchemaId and ObjectType stay 0 and SchemaName stays null.
            if (currSchema != null)
            {


                line.SchemaId = currSchema.Isc_Id;
                line.SchemaName = currSchema.Isc_Name;
                line.ObjectType = currSchema.Isc_Rodzaj;
            }
            line.ObjectId = ObjId;
            line.ObjectElement = ObjElem;
            line.ObjectName = ObjName;
            line.Resoult = msg;
            line.NewId = newId;
            line.Error = err;
            line.Info = info;
            Results.Add(line);
        }

        /// <summary>Wiersz wyniku bez nowego Id i informacji dodatkowej.</summary>
        public void AddInfo(int ObjId, int ObjElem, string ObjName, string msg, int err)
        {
            AddInfo(ObjId, ObjElem, ObjName, msg, 0, "", err);
        }

        /// <summary>
        /// Skrót na <see cref="AddInfo"/>: przekłada dsSchematyImportu.ImportResoult
        /// (Numer, Id, ErrStatus, ErrMsg, AfterQueryError) na wiersz wyniku.
        /// </summary>
        public void AddImportResult(int objId, int objElem, string objName, dsSchematyImportu.ImportResoult ir, string info = "")
        {
            if (ir == null)
                return;

            // A non-zero Id takes precedence over ErrStatus. For example, Id 15 with ErrStatus 2
            // and no AfterQueryError gives a success line with NewId 15. When Id and ErrStatus are
            // both 0 and Numer is empty, no line is added.
            if (ir.Id != 0)
            {
                if (ir.AfterQueryError != null)
                {
                    // Obiekt powstał, ale zapis zwrotny do źródła się nie powiódł — wynik oznaczany jako błąd.
                    AddInfo(objId, objElem, objName,
                        "Obiekt " + ir.Numer + " (Id=" + ir.Id.ToString() + ") POWSTAL w ERP, ale zapis zwrotny do zrodla sie nie powiodl: " + ir.AfterQueryError,
                        ir.Id, info, -53);
                }
                else
                    AddInfo(objId, objElem, objName, ir.Numer, ir.Id, info, 0);
            }
            else if (ir.ErrStatus != 0)
            {
                // ErrStatus becomes the Error value as it is. When ErrMsg is empty, a message
                // quoting the status is used instead.
                AddInfo(objId, objElem, objName,
                    string.IsNullOrEmpty(ir.ErrMsg) ? "Import zakończył się błędem (ErrStatus=" + ir.ErrStatus.ToString() + ")" : ir.ErrMsg,
                    0, info, ir.ErrStatus);
            }
            else if (!string.IsNullOrEmpty(ir.Numer))
                AddInfo(objId, objElem, objName, ir.Numer, 0, info, 0);
        }

        /// <summary>
        /// Dodaje do wyników wyjątek przechwycony w trakcie przetwarzania obiektu (Error = 1).
        /// </summary>
        public void AddException(int objId, int objElem, string objName, Exception ex, string info = "")
        {
            // Only ex.Message is kept; the stack trace and inner exceptions are not stored.
            AddInfo(objId, objElem, objName, ex.Message, 0, info, 1);
        }
    }

    public class ResultLine
    {
        public int SchemaId { get; set; }
        public string SchemaName { get; set; }
        public int ObjectId { get; set; }
        public int ObjectType { get; set; }
        public int ObjectElement { get; set; }
        public string ObjectName { get; set; }
        public string Resoult { get; set; }
        public int NewId { get; set; }
        public string Info { get; set; }
        public int Error { get; set; }

    }
}
