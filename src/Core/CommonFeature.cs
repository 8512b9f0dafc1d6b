using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;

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
            throw new NotImplementedException();
        }

        public void NotificaEsitoFineFasePtrescrittiva(List<PrescriptionSummary> lista_promemoria)
        {
            throw new NotImplementedException();
        }

        public void ManageDeletedPrescriptionNotifications(List<QueueRow> prescrizioniCancellate, int _ping_period)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Invio e stampa

        public QueueRow ManageAfterPrescriptioPush(PrescriptionSummary promemoria)
        {
            throw new NotImplementedException();
        }

        public void GestisciInvioEStampa(List<QueueRow> rowsToValidate, List<PrescriptionSummary> summaries, List<QueueRow> rows, List<string> rowIds,
            bool isSegretaria, bool noPrintSecretaryDematPrescriptions, bool printDematPrescriptionsDuring)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PrescriptionSummary> Gestisci_ricette_sospese(List<QueueRow> l_not_sent_prescriptions)
        {
            throw new NotImplementedException();
        }

        public List<PrescriptionSummary> PrescriptionInfoGetById(List<string> ids, bool includiDettagli)
        {
            throw new NotImplementedException();
        }

        public void adjust_status_and_dataset(string id, string datasetVersion, bool printed)
        {
            throw new NotImplementedException();
        }

        public void GestioneStampa(QueueRow row, bool noPrintSecretaryDematPrescriptions)
        {
            throw new NotImplementedException();
        }

        public void GestioneStampa(List<QueueRow> rows, bool noPrintSecretaryDematPrescriptions)
        {
            throw new NotImplementedException();
        }

        public void PrintPrescription(QueueRow rowAfterStoreAndPush, bool anteprima, bool ristampa, bool forzaStampa)
        {
            throw new NotImplementedException();
        }

        public void PrinterDMPrescriptionAfterFirstOne(QueueRow r)
        {
            throw new NotImplementedException();
        }

        public void Stampa_nre_do(string patient_id, List<string> ids)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Mail, SMS, MilleBook

        public void Send_mail_do(string patient_id, string email, List<string> ids)
        {
            throw new NotImplementedException();
        }

        public void Send_mail_to_OneEmergenza(byte[] bytes, string name, string patientId)
        {
            throw new NotImplementedException();
        }

        public void Send_sms_do(string patient_id, string mobilenumber, List<string> ids)
        {
            throw new NotImplementedException();
        }

        public void SendDocumentToMilleBook(string patientId, string prescriptionIdMw)
        {
            throw new NotImplementedException();
        }

        /// <summary>Il token JWT di MilleBook del medico per il titolare; vuoto se non c'è.</summary>
        public string SP_GetJwtToken(string userIdStr, string codiceFiscaleTitolare)
        {
            throw new NotImplementedException();
        }

        /// <summary>I progetti regionali (es. integrazione_marche) del medico.</summary>
        public List<string> GetListaProgettiMedico(IdMwUser idMedico)
        {
            throw new NotImplementedException();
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
