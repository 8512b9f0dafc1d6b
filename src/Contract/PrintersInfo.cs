using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Beans;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// La configurazione delle stampanti di un ambulatorio, un file XML in PDS\Ambulatori
    /// (PDS.Printers.&lt;ambulatorio&gt;.&lt;guid&gt;.xml). InUso marca l'ambulatorio della postazione.
    /// Contiene le stampanti scelte da ogni utente (UserSelectedPrinters) e i margini del formato
    /// interno delle stampanti di ogni utente (Printers). FileName è il file in cui è stata salvata
    /// l'ultima volta. I metodi _get restituiscono gli oggetti
    /// della configurazione, non copie: le modifiche vanno nel file al SaveXml.
    /// </summary>
    [Serializable]
    [XmlRoot("PrintersInfo")]
    public class PrintersInfo
    {
        public string Ambulatorio { get; set; }
        public bool InUso { get; set; }
        public string FileName { get; set; }
        public List<PdsUserPrinterSettings> UserSelectedPrinters { get; set; } = new List<PdsUserPrinterSettings>();
        public List<PdsPrinterSettings> Printers { get; set; } = new List<PdsPrinterSettings>();

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(PrintersInfo));

        public static PrintersInfo Deserialize(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (PrintersInfo)serializer.Deserialize(reader);
            }
        }

        public void SaveXml(string file)
        {
            FileName = file;
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                serializer.Serialize(writer, this);
            }
        }

        #region stampanti scelte dagli utenti

        /// <summary>Le stampanti dell'utente (non quelle per un suo collaboratore), o null.</summary>
        public PdsUserPrinterSettings UserSelectedPrinter_get(IdMwUser userId)
        {
            return UserSelectedPrinter_get(userId, null);
        }

        /// <summary>Le stampanti che l'utente ha scelto per il collaboratore associated, o null.</summary>
        public PdsUserPrinterSettings UserSelectedPrinter_get(IdMwUser userId, IdMwUser associated)
        {
            string associatedId = associated == null ? null : associated.IdStr;
            return UserSelectedPrinters.Find(u => Is(u, userId.IdStr, associatedId));
        }

        public bool UserSelectedPrinterIsPresent(IdMwUser userId)
        {
            return UserSelectedPrinter_get(userId) != null;
        }

        public void UserSelectedPrinter_add(PdsUserPrinterSettings settings)
        {
            UserSelectedPrinters.Add(settings);
        }

        /// <summary>Sostituisce le stampanti dello stesso utente (e collaboratore); se mancano le aggiunge.</summary>
        public void UserSelectedPrinter_set(PdsUserPrinterSettings settings)
        {
            int i = UserSelectedPrinters.FindIndex(u => Is(u, settings.UserId, settings.AssociatedId));
            if (i < 0)
            {
                UserSelectedPrinters.Add(settings);
            }
            else
            {
                UserSelectedPrinters[i] = settings;
            }
        }

        private static bool Is(PdsUserPrinterSettings u, string userId, string associatedId)
        {
            return u.UserId == userId && (u.AssociatedId ?? string.Empty) == (associatedId ?? string.Empty);
        }

        #endregion

        #region margini delle stampanti

        /// <summary>La stampante name dell'utente, o null.</summary>
        public PdsPrinterSettings Printer_get(string name, IdMwUser userId)
        {
            return Printers.Find(p => p.Name == name && p.UserId == userId.IdStr);
        }

        public bool PrinterIsPresent(string name, IdMwUser userId)
        {
            return Printer_get(name, userId) != null;
        }

        public void Printer_add(PdsPrinterSettings printer)
        {
            Printers.Add(printer);
        }

        /// <summary>Aggiorna i margini e la stampa del nome in basso della stampante name dell'utente.</summary>
        public void Printer_set(IdMwUser userId, string name, string ml, string mt, string stampaNomeBasso)
        {
            PdsPrinterSettings p = Printer_get(name, userId);
            p.ML = ml;
            p.MT = mt;
            p.StampaNomeBasso = stampaNomeBasso;
        }

        #endregion
    }
}
