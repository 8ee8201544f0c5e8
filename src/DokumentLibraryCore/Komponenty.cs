/*
 * Declares the per-kind schema components as abstract classes whose abstract methods take the
 * import schema row plus flags or a parameter string, so an ERP supplies each kind by subclassing
 * and overriding. dsPowiadomienia is the exception: it is concrete, and its virtual method throws
 * NotSupportedException until a subclass overrides it. Accounting VAT runs are declared as an
 * interface, dsKsiegowoscInterface, rather than as a base class.
 */
using System;

namespace DokumentLibraryCore
{
    // Komponenty ERP uruchamiane przez Erp.uruchomSchemat dla rodzajów schematów innych niż dokumenty i towary.
    // Ich kod dostarcza ERP, które je ma (podklasa); bez niego Erp.BrakujacyKomponent zgłasza brak.

    public abstract class dsKontrahenci
    {
        public abstract void UruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, int impRecordId);
        public abstract void UruchomSchematLokalizacje(dsSchematyImportu.ImportSchematRow schemat);
        public abstract void UruchomSchematOsoby(dsSchematyImportu.ImportSchematRow schemat);
    }

    public abstract class dsDelegacje
    {
        public abstract void UruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, string parms);
    }

    public abstract class dsCrmTask
    {
        public abstract void importSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, bool ekranposredni, bool import, bool procedura, string parms);
    }

    public abstract class dsTrwale
    {
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat);
    }

    public abstract class dsCechy
    {
        public abstract void UruchomSchemat(dsSchematyImportu.ImportSchematRow schemat);
    }

    public abstract class dsAttachment
    {
        public abstract void UruchomSchemat(dsSchematyImportu.ImportSchematRow schemat);
    }

    /// <summary>Powiadomienia: Erp tworzy komponent sam; ERP bez modułu powiadomień zgłasza jego brak.</summary>
    public class dsPowiadomienia
    {
        /// <summary>
        /// A subclass that leaves out this override inherits the throw, so every call on such an
        /// ERP fails with NotSupportedException, whose fixed message does not name the schema.
        /// </summary>
        public virtual void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms)
        {
            throw new NotSupportedException("Ten ERP nie ma komponentu powiadomień.");
        }
    }

    public abstract class dsRCP
    {
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms);
    }

    public abstract class dsPanelProdukcja
    {
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms);
    }

    public abstract class dsProdOperacje
    {
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms);
    }

    public abstract class dsPracownicy
    {
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform);
    }

    /// <summary>
    /// Because it is an interface, it can be implemented by a class that already derives from one
    /// of the base classes declared here.
    /// </summary>
    public interface dsKsiegowoscInterface
    {
        void uruchomSchematVat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms, bool ekranposredni, bool import, bool procedura);
    }

    public abstract class dsKsi
    {
        /// <summary>
        /// dsKsi has three entry points with identical parameters, and a concrete subclass must
        /// implement all three, even for schema kinds it never runs.
        /// </summary>
        public abstract void uruchomSchemat(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms, bool ekranposredni);
        public abstract void uruchomSchematCashe(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms, bool ekranposredni);
        public abstract void uruchomSchematImpPayments(dsSchematyImportu.ImportSchematRow schemat, bool pokazform, string parms, bool ekranposredni);
    }

    public abstract class dsRoofs
    {
    }
}
