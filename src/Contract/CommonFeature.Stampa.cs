using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Beans;
using DAO.Millewin;
using Elvetia.PDS.Framework;
using ElveTia.Fo;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge.Queue;
using Utility;

namespace Elvetia.PDS.Contract
{
    public partial class CommonFeature
    {
        #region Stampa

        /// <summary>
        /// Stampa la prescrizione inviata, tranne le dematerializzate preparate dal collaboratore
        /// quando l'utente ha scelto di non stamparle (le stampa il collaboratore).
        /// </summary>
        public void GestioneStampa(QueueRow row, bool noPrintSecretaryDematPrescriptions)
        {
            if (row == null || (noPrintSecretaryDematPrescriptions && row.isTrueDematPrescription() && row.SenderId != row.ReceiverId))
            {
                return;
            }
            PrintPrescription(row, false, false, false);
        }

        public void GestioneStampa(List<QueueRow> rows, bool noPrintSecretaryDematPrescriptions)
        {
            foreach (QueueRow row in rows)
            {
                GestioneStampa(row, noPrintSecretaryDematPrescriptions);
            }
        }

        /// <summary>
        /// Stampa la prescrizione elaborata non ancora stampata (ristampa: anche se già stampata;
        /// forzaStampa: in qualunque stato) e la segna stampata (dal mittente, se stampa il
        /// collaboratore). Il promemoria PDF (o XSL-FO) va sulla stampante dei promemoria; l'RTF e la
        /// ricetta tradizionale sulla stampante di Millewin, con l'anteprima se chiesta o se la stampa
        /// diretta non è attiva.
        /// </summary>
        public void PrintPrescription(QueueRow row, bool anteprima, bool ristampa, bool forzaStampa)
        {
            if (row == null || !forzaStampa && (row.Status != PrescriptionStatus.Processed || row.Printed && !ristampa))
            {
                return;
            }
            byte[] pdf = PdfPromemoria(row);
            if (pdf != null)
            {
                Ricetta.printPdfPrescriptionCore(row.Id + "_" + row.Nre + ".pdf", pdf, _pds.DataManager.Base.User.IdMw, _pds.DataManager.Base);
            }
            else
            {
                new MwPrint(_pds.DataManager.Base).Print(row, "NO".Equals(row.ConcessoSSN, StringComparison.OrdinalIgnoreCase), false, !anteprima && PdsPreferences.Current.StampaDiretta, "");
            }
            logger.Info("Stampata la prescrizione " + row.Id);
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow stored = dao.FindById(row.Id) ?? row;
                stored.Printed = row.Printed = true;
                stored.PrintedBySender = row.PrintedBySender |= _pds.DataManager.Base.User.Tipo == TipoUtente.Segretaria;
                dao.Update(stored);
            }
        }

        /// <summary>Ristampa il promemoria di una dematerializzata già stampata.</summary>
        public void PrinterDMPrescriptionAfterFirstOne(QueueRow r)
        {
            PrintPrescription(r, false, true, false);
        }

        /// <summary>
        /// Stampa, sulla stampante dei promemoria, un foglio col paziente e gli NRE delle sue
        /// prescrizioni (le righe ids) e le segna stampate.
        /// </summary>
        public void Stampa_nre_do(string patient_id, List<string> ids)
        {
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                List<QueueRow> rows = ids.Select(dao.FindById).Where(r => r != null).ToList();
                Paziente paziente = _pds.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded());
                List<string> righe = new List<string> { paziente == null ? patient_id : paziente.Cognome + " " + paziente.Nome + "  " + paziente.CodiceFiscale };
                righe.AddRange(rows.Select(r => "NRE " + (string.IsNullOrEmpty(r.Nre) ? r.Nrbe : r.Nre) + "   " + r.DataPrescrizione.ToString("dd/MM/yyyy")));

                // Il foglio A4 in XSL-FO, reso in PDF dal motore FO (il foglio di stile copia il documento).
                XNamespace fo = "http://www.w3.org/1999/XSL/Format";
                XElement foglio = new XElement(fo + "root",
                    new XElement(fo + "layout-master-set", new XElement(fo + "simple-page-master", new XAttribute("master-name", "A4"),
                        new XAttribute("page-width", "210mm"), new XAttribute("page-height", "297mm"), new XAttribute("margin", "20mm"), new XElement(fo + "region-body"))),
                    new XElement(fo + "page-sequence", new XAttribute("master-reference", "A4"), new XElement(fo + "flow", new XAttribute("flow-name", "xsl-region-body"),
                        righe.Select(t => new XElement(fo + "block", new XAttribute("font-size", "14pt"), new XAttribute("space-after", "6mm"), t)))));
                const string copia = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><xsl:copy-of select=\".\"/></xsl:template></xsl:stylesheet>";
                byte[] pdf = Convert.FromBase64String(new FOEngine().RenderBase64(copia, foglio.ToString()));
                Ricetta.printPdfPrescriptionCore(patient_id + "_NRE.pdf", pdf, _pds.DataManager.Base.User.IdMw, _pds.DataManager.Base);

                foreach (QueueRow r in rows)
                {
                    r.Printed = true;
                    dao.Update(r);
                }
            }
        }

        #endregion
    }
}
