// Stand-in for the regional CUP booking service plug-in (OltreCup, PIUMAWeb, CUPMarche): a booking is stored on the queue row (CupReservation, CupDocument) and a cancellation removes it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Beans;
using Beans.Commons;
using Elvetia.Millewin.Contract;
using Elvetia.PDS.Contract;
using log4net;
using MilleBridge.Queue;
using MillePDF;

namespace Elvetia.PDS.PrenotazioneCup
{
    public class PrenotazioneCup : IPdsPrenotazioneCup
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PrenotazioneCup));

        private IMillewin _millewin;

        public void Init(IMillewin millewin)
        {
            _millewin = millewin;
        }

        public void Manager(QueueRow row, ref bool proceed, ref string cupMessage)
        {
            string codice = Prenota(row);
            proceed = codice != null;
            cupMessage = codice != null ? "Prenotazione CUP " + codice + " registrata" : "Prescrizione senza NRE: non prenotabile al CUP";
        }

        public void Manager(QueueRow row, List<QueueRow> prescrizioniSelezionate, ref bool ok, ref string manager_message, ref string valr)
        {
            List<string> codici = prescrizioniSelezionate.Select(Prenota).Where(c => c != null).ToList();
            ok = codici.Count > 0;
            manager_message = "Prenotate al CUP " + codici.Count + " prescrizioni su " + prescrizioniSelezionate.Count;
            valr = string.Join(Environment.NewLine, codici);
        }

        public void Cancellation(QueueRow row)
        {
            Aggiorna(row.Id, p =>
            {
                logger.Info("Annullata la prenotazione CUP " + p.GetParameter("CupReservation") + " della riga " + row.Id);
                p.Remove("CupReservation");
                p.Remove("CupDocument");
            });
        }

        /// <summary>Registra la prenotazione dell'NRE della riga e ne restituisce il codice; null se la riga non ha NRE.</summary>
        private string Prenota(QueueRow row)
        {
            if (string.IsNullOrEmpty(row.Nre))
            {
                return null;
            }
            string codice = "CUP" + DateTime.Now.ToString("yyMMddHHmmssfff");
            Paziente paziente = _millewin.GetPaziente(row.PatientId);
            string documento = "Prenotazione CUP " + codice + Environment.NewLine + (paziente == null ? row.PatientId : paziente.Cognome + " " + paziente.Nome)
                + Environment.NewLine + "NRE " + row.Nre + Environment.NewLine + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            Aggiorna(row.Id, p => p.AddParameter("CupReservation", codice).AddParameter("CupDocument", "<printStream><type>pdf</type><data>" + Convert.ToBase64String(Pdf(documento)) + "</data></printStream>"));
            logger.Info("Prenotazione CUP " + codice + " della riga " + row.Id);
            return codice;
        }

        private static void Aggiorna(string id, Action<Dictionary<string, QueueParameter>> modifica)
        {
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow stored = dao.FindById(id);
                Dictionary<string, QueueParameter> parametri = stored.DataExt.DecodeParameters();
                modifica(parametri);
                stored.DataExt = parametri.EncodeParameters();
                dao.Update(stored);
            }
        }

        /// <summary>Il foglio della prenotazione: una pagina A5 (in punti) col testo.</summary>
        private static byte[] Pdf(string testo)
        {
            using (Bitmap pagina = new Bitmap(420, 595))
            using (Graphics g = Graphics.FromImage(pagina))
            using (Font font = new Font("Arial", 9))
            using (MemoryStream png = new MemoryStream())
            using (PdfRenderEngine engine = new PdfRenderEngine())
            {
                g.Clear(Color.White);
                g.DrawString(testo, font, Brushes.Black, 40, 40);
                pagina.Save(png, ImageFormat.Png);
                return engine.ConvertImgToPdf(new List<byte[]> { png.ToArray() });
            }
        }
    }
}
