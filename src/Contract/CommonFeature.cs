using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using MilleBridge.Queue;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Funzioni comuni del PDS e di Gestione Studio: invio, stampa, mail, SMS, MilleBook, prenotazione
    /// CUP delle prescrizioni e le notifiche all'utente.
    /// </summary>
    public partial class CommonFeature
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CommonFeature));

        private readonly Pds _pds;

        public CommonFeature(Pds pds)
        {
            _pds = pds;
        }

        #region Notifiche

        /// <summary>Mostra un fumetto dall'area di notifica per qualche secondo.</summary>
        public static void showBalloon(string titolo, string testo)
        {
            logger.Info("Notifica: " + titolo + " " + testo);
            NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "Gestione Studio" };
            icon.ShowBalloonTip(5000, string.IsNullOrEmpty(titolo) ? "Gestione Studio" : titolo, testo, ToolTipIcon.Info);
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                icon.Dispose();
                timer.Dispose();
            }, null, 6000, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Mostra in basso a destra, sopra le altre finestre, un avviso con immagine, titolo e testo
        /// per durata ms, con una dissolvenza di dissolvenza ms all'apertura e alla chiusura.
        /// </summary>
        public static void NotifyPrescriptionMessase(string titolo, string testo, int durata, int dissolvenza, Font fontTitolo, Font fontTesto, Image immagine)
        {
            Form frm = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(380, 110),
                BackColor = Color.White,
                Opacity = 0
            };
            frm.Controls.Add(new PictureBox { Image = immagine, Location = new Point(10, 10), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom });
            frm.Controls.Add(new Label { Text = titolo, Font = fontTitolo, Location = new Point(60, 8), AutoSize = true });
            frm.Controls.Add(new Label { Text = testo, Font = fontTesto, Location = new Point(60, 36), Size = new Size(310, 50) });
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            frm.Location = new Point(area.Right - frm.Width - 10, area.Bottom - frm.Height - 10);

            const int passo = 50;
            double delta = dissolvenza > 0 ? (double)passo / dissolvenza : 1;
            DateTime chiusura = DateTime.Now.AddMilliseconds(Math.Max(durata, 0) + dissolvenza);
            Timer timer = new Timer { Interval = passo };
            timer.Tick += (s, e) =>
            {
                if (DateTime.Now < chiusura.AddMilliseconds(-dissolvenza))
                {
                    frm.Opacity = Math.Min(1, frm.Opacity + delta);
                }
                else if (frm.Opacity > delta)
                {
                    frm.Opacity -= delta;
                }
                else
                {
                    timer.Dispose();
                    frm.Close();
                }
            };
            frm.FormClosed += (s, e) => frm.Dispose();
            frm.Show();
            timer.Start();
        }

        /// <summary>Il messaggio per l'utente sull'esito dell'invio della riga (vuoto se non c'è esito).</summary>
        public static string BuildNotifyPrescriptionMessage(QueueRow rowAfterStoreAndPush, PrescriptionSummary promemoria)
        {
            if (rowAfterStoreAndPush == null || promemoria == null)
            {
                return string.Empty;
            }
            switch (promemoria.Status)
            {
                case Core.ESITO_OK:
                    return rowAfterStoreAndPush.Note;
                case Core.ESITO_IN_SOSPESO:
                    return "Invio della prescrizione già in corso";
                default:
                    return "Prescrizione non inviata: " + rowAfterStoreAndPush.Note;
            }
        }

        /// <summary>Riassume all'utente gli esiti degli invii della fase prescrittiva.</summary>
        public void NotificaEsitoFineFasePtrescrittiva(List<PrescriptionSummary> lista_promemoria)
        {
            List<string> nre = lista_promemoria.Where(p => p.Status == Core.ESITO_OK).Select(p => p.NRE).ToList();
            int nonInviate = lista_promemoria.Count - nre.Count;
            if (lista_promemoria.Count > 0)
            {
                showBalloon("Fine fase prescrittiva", "Prescrizioni inviate: " + nre.Count + (nre.Count > 0 ? " (NRE " + string.Join(", ", nre) + ")" : "")
                    + (nonInviate > 0 ? Environment.NewLine + "Prescrizioni non inviate: " + nonInviate : ""));
            }
        }

        /// <summary>Avvisa delle prescrizioni annullate dall'ultimo controllo (gli ultimi _ping_period ms).</summary>
        public void ManageDeletedPrescriptionNotifications(List<QueueRow> prescrizioniCancellate, int _ping_period)
        {
            foreach (QueueRow r in prescrizioniCancellate.Where(r => r.DateUpd > DateTime.Now.AddMilliseconds(-_ping_period)))
            {
                Paziente paziente = _pds.DataManager.Base.GetPaziente(r.PatientId);
                showBalloon("Prescrizione annullata", (paziente != null ? paziente.Cognome + " " + paziente.Nome + ": " : "") + (string.IsNullOrEmpty(r.Note) ? "Prescrizione annullata." : r.Note));
            }
        }

        #endregion

        #region Invio e stampa

        /// <summary>La riga della prescrizione inviata, come è ora in coda.</summary>
        public QueueRow ManageAfterPrescriptioPush(PrescriptionSummary promemoria)
        {
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                return dao.FindById(promemoria.Id);
            }
        }

        /// <summary>
        /// Dopo l'invio: avvisa dell'esito e delle prescrizioni da convalidare, consegna le inviate
        /// come chiede il loro dataset (2.3 mail, 2.6 SMS, 2.4 MilleBook) e stampa le altre inviate,
        /// tranne quelle già stampate durante l'invio (le non dematerializzate vere), e quelle da
        /// stampare sulla postazione del mittente.
        /// </summary>
        public void GestisciInvioEStampa(List<QueueRow> rowsToValidate, List<PrescriptionSummary> summaries, List<QueueRow> rows, List<string> rowIds,
            bool isSegretaria, bool noPrintSecretaryDematPrescriptions, bool printDematPrescriptionsDuring)
        {
            NotificaEsitoFineFasePtrescrittiva(summaries);
            if (rowsToValidate.Count > 0)
            {
                showBalloon("Gestione Studio", "Prescrizioni in attesa di convalida: " + rowsToValidate.Count);
            }
            List<QueueRow> inviate = rows.Where(r => r != null && r.Status == PrescriptionStatus.Processed).ToList();
            foreach (IGrouping<string, QueueRow> g in inviate.Where(r => r.DataSetVersion == "2.3").GroupBy(r => r.PatientId))
            {
                Send_mail_do(g.Key, g.First().DataExt.DecodeParameters().GetParameter("EMAIL_address") ?? _pds.DataManager.Base.GetPaziente(g.Key)?.Email, g.Select(r => r.Id).ToList());
            }
            foreach (IGrouping<string, QueueRow> g in inviate.Where(r => r.DataSetVersion == "2.6").GroupBy(r => r.PatientId))
            {
                Send_sms_do(g.Key, g.First().DataExt.DecodeParameters().GetParameter("SMS_number") ?? _pds.DataManager.Base.GetPaziente(g.Key)?.Cellulare, g.Select(r => r.Id).ToList());
            }
            foreach (QueueRow r in inviate.Where(r => r.DataSetVersion == "2.4"))
            {
                SendDocumentToMilleBook(r.PatientId, r.PrescriptionId);
            }
            GestioneStampa(rows.Where(r => r != null && (r.PrintedBySender && !r.Printed
                || inviate.Contains(r) && !new[] { "2.3", "2.6", "2.4" }.Contains(r.DataSetVersion) && !(printDematPrescriptionsDuring && !r.isTrueDematPrescription()))).ToList(),
                noPrintSecretaryDematPrescriptions);
        }

        /// <summary>
        /// Le prescrizioni rimaste in sospeso perché un altro invio in corso le teneva bloccate:
        /// attende (al più 30 s) che quell'invio finisca e restituisce i promemoria di quelle inviate.
        /// </summary>
        public IEnumerable<PrescriptionSummary> Gestisci_ricette_sospese(List<QueueRow> l_not_sent_prescriptions)
        {
            List<QueueRow> sospese = l_not_sent_prescriptions.Where(r => _pds.LockedPrescriptions.ContainsKey(r.PrescriptionId)).ToList();
            DateTime limite = DateTime.Now.AddSeconds(30);
            while (sospese.Any(r => _pds.LockedPrescriptions.ContainsKey(r.PrescriptionId)) && DateTime.Now < limite)
            {
                System.Threading.Thread.Sleep(250);
            }
            return PrescriptionInfoGetById(sospese.Select(r => r.Id).ToList(), true).Where(p => p.Status == Core.ESITO_OK);
        }

        /// <summary>I promemoria delle righe (per id), con l'esito del loro stato; con i dettagli anche NRE e data.</summary>
        public List<PrescriptionSummary> PrescriptionInfoGetById(List<string> ids, bool includiDettagli)
        {
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                return ids.Select(dao.FindById).Where(r => r != null).Select(r =>
                {
                    PrescriptionSummary p = Core.Promemoria(r, Core.EsitoDaStato(r.Status));
                    if (!includiDettagli)
                    {
                        p.NRE = null;
                        p.DataInserimento = DateTime.MinValue;
                    }
                    return p;
                }).ToList();
            }
        }

        /// <summary>Porta la riga alla versione del dataset (che dice come è stata consegnata) e allo stato di stampa dati.</summary>
        public void adjust_status_and_dataset(string id, string datasetVersion, bool printed)
        {
            using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow row = dao.FindById(id);
                if (row != null)
                {
                    row.DataSetVersion = datasetVersion;
                    row.Printed = printed;
                    dao.Update(row);
                }
            }
        }

        #endregion

        #region Prenotazione CUP

        /// <summary>Il plug-in di prenotazione CUP della regione: PrenotazioneCup_&lt;regione&gt;.dll nella cartella dei plug-in.</summary>
        private static string PrenotazioneCupPluginPath(string codiceRegione)
        {
            return Path.Combine(GlobalsPds.PluginPathDir ?? AppDomain.CurrentDomain.BaseDirectory, "PrenotazioneCup_" + codiceRegione + ".dll");
        }

        /// <summary>La prenotazione CUP è attiva se c'è il plug-in della regione; non per le segretarie.</summary>
        public static bool IsPrenotazioneCupAttiva(string codiceRegione, string codiceAsl, TipoUtente tipo)
        {
            return tipo != TipoUtente.Segretaria && !string.IsNullOrEmpty(codiceRegione) && File.Exists(PrenotazioneCupPluginPath(codiceRegione));
        }

        /// <summary>Un'istanza del plug-in di prenotazione CUP della regione, o null se la regione non ne ha.</summary>
        public static IPdsPrenotazioneCup GetPrenotazioneCupInstance(string codiceRegione)
        {
            string path = PrenotazioneCupPluginPath(codiceRegione);
            if (string.IsNullOrEmpty(codiceRegione) || !File.Exists(path))
            {
                logger.Info("Nessun plug-in di prenotazione CUP per la regione " + codiceRegione);
                return null;
            }
            Type type = Assembly.LoadFrom(path).GetTypes()
                .FirstOrDefault(t => typeof(IPdsPrenotazioneCup).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            return type != null ? (IPdsPrenotazioneCup)Activator.CreateInstance(type) : null;
        }

        #endregion

        /// <summary>Invio a MilleBook rifiutato: il codice fiscale del paziente non corrisponde.</summary>
        public class MilleBookException : Exception
        {
            public MilleBookException(string message, QueueRow row, string cfFromRow, string cfFromService, string cfFromPublImpegnativa)
                : base(message)
            {
                Row = row;
                CfFromRow = cfFromRow;
                CfFromService = cfFromService;
                CfFromPublImpegnativa = cfFromPublImpegnativa;
            }

            /// <summary>La riga che si stava inviando.</summary>
            public QueueRow Row { get; private set; }

            /// <summary>Il codice fiscale del paziente della riga.</summary>
            public string CfFromRow { get; private set; }

            /// <summary>Il codice fiscale avuto dal servizio MilleBook.</summary>
            public string CfFromService { get; private set; }

            /// <summary>Il codice fiscale nella publ_impegnativa.</summary>
            public string CfFromPublImpegnativa { get; private set; }
        }
    }
}
