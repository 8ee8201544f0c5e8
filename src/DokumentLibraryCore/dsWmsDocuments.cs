#pragma warning disable 1591

using System;

namespace DokumentLibraryCore {
    
    
    /// <summary>
    ///Represents a strongly typed in-memory cache of data.
    ///</summary>
    [global::System.Serializable()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.ComponentModel.ToolboxItem(true)]
    [global::System.Xml.Serialization.XmlSchemaProviderAttribute("GetTypedDataSetSchema")]
    [global::System.Xml.Serialization.XmlRootAttribute("dsWmsDocuments")]
    [global::System.ComponentModel.Design.HelpKeywordAttribute("vs.data.DataSet")]
    public partial class dsWmsDocuments : global::System.Data.DataSet {
        
        /// <summary>
        /// Set by getFromDb and used by getLinesFromDb, so lines can be read only after headers
        /// were fetched.
        /// </summary>
        private dsSchematyImportu.ImportSchematRow schema;

        public void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokażForm = false, string parms = "", int impRecordId = 0)
        {
            // An export-direction schema does nothing here.
            if (schemat.Isc_Kierunek == (int)dsSchematyImportu.KierunekSchematu.Import)
            {

                getFromDb(schemat, parms);

                foreach (WmsDocumentsRow row in this.WmsDocuments)
                {
                    // A positive impRecordId limits the run to that source row; 0 processes every
                    // fetched row.
                    if (impRecordId > 0 && row.Id != impRecordId) continue;
                    try
                    {
                        dsSchematyImportu.ImportResoult rezImport = saveToERP(row, schemat);

                            // Only a result with a positive Id is written back and reported; the
                            // base saveToERP returns null, so nothing happens unless a subclass
                            // overrides it.
                            if (rezImport!=null && rezImport.Id > 0)
                            {
                                dsSchematyImportu.updateAfterImport(row.Id, rezImport, schemat);
                                if (Erp.ERP.ResultsList != null)
                                {
                                    Erp.ERP.ResultsList.AddInfo(row.Id, 0, row.NumberString, rezImport.Numer, 0);

                                }
                            }
                       

                    }
                    catch (Exception e)
                    {
                        // A failing row is logged and reported with status 1, and the loop
                        // continues with the next row.
                        Log.Message("Bład podczas importu WMS :" + e);
                        if (Erp.ERP.ResultsList != null)
                        {
                            Erp.ERP.ResultsList.AddInfo(row.Id, 0 , row.NumberString, e.Message, 1);
                        }
                    }

                }
            }
        }

        public void getLinesFromDb(int DocId)
        {
            Erp.PolaczRemoteSql(schema);
            // DocId is appended as " where DocumentId = ...", so Isc_ImpElemQuery must end where a
            // WHERE clause is valid.
            string selectCmd = schema.Isc_ImpElemQuery + " where DocumentId = " + DocId;
            var linesDA = new Microsoft.Data.SqlClient.SqlDataAdapter(selectCmd, Erp.remoteConn);

            this.WmsLines.Clear();
            try
            {
                linesDA.Fill(this.WmsLines);
            }
            catch (Exception ex)
            {
                Log.Message("Bład podczas pobierania pozycji WMS :" + ex);
                throw;
            }
        }

        public virtual dsSchematyImportu.ImportResoult saveToERP(WmsDocumentsRow row, dsSchematyImportu.ImportSchematRow schemat)
        {
            return null;
        }

        public void getFromDb(dsSchematyImportu.ImportSchematRow schemat, string parms = "")
        {
            this.schema = schemat;
            var documentsDA = dsSchematyImportu.getNagFromDB(schemat, parms);

            // Cleared before Fill so rows of an earlier run do not remain; a fill error is logged
            // and rethrown.
            this.WmsDocuments.Clear();
            try
            {
                documentsDA.Fill(this.WmsDocuments);
            }
            catch (Exception ex)
            {
                Log.Message("Bład podczas pobierania dokumentów WMS :" + ex);
                throw;
            }
        }
    }
}

#pragma warning restore 1591
