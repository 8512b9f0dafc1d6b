/*
 * Shows queued prescriptions in a list and the selected one in the ucRicettaAdv1 detail control,
 * and routes that control's print, save, mail, SMS and booking events to handlers on the form. The
 * first constructor builds the normal window with a tray icon, a ping timer and a cloud flag. The
 * second builds a read-only viewer for given prescription ids, hides the list tools and throws
 * when the queue holds none of them. Most action handlers first call disableButtonsWithTimer,
 * which turns the viewer toolbar and cloud buttons off for a configured time and then restores
 * them. Mail and SMS sends find the patient, then get the recipient either through DaoTools or
 * from a dialog, send through CommonFeature and report whether the list must be reloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using DAO;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge;
using MilleBridge.Queue;
using Elvetia.PDS.Framework.forms;
using Utility;
using Resources = Eu.Teltaza.MilleCommons.Resources.Resources;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework;
using Elvetia.PDS.Gate;
using File = System.IO.File;

namespace Elvetia.PDS.Framework {
  public partial class Ricetta : Form {
    #region Members
    // Wnd Title
    private string _wndTitle = "Gestione Studio";  // Gestione Studio 
    private string _wndTitleGsMw = "Gestione Studio <-> Millewin";

    private bool isSSOActive = false;
    /// <summary>
    /// Framework object set by both constructors; its DataManager.Base gives the current user,
    /// patient lookup and the print context.
    /// </summary>
    private Pds PdsFrmwk;

    // Numero totale di prescrizioni che sono state preventivamente estratte ~ _loadPrescrriptionStats()
    private int _numeroTotalePrescizioniEstratte = 0;
    private IdMwPatient _selected_patient_id = null;
    private bool _patientMw_filter_enabled = false;
    private bool _cloudActive = false;
    private bool _abortLoadPrescriptionListview = false;
    private CommonFeature _commonFeature;
    private bool _skip_SelectedIndexChanged = false;
    private List<IdMwUser> _list_assosciati = new List<IdMwUser>();
    protected const string CRLF = "\r\n";
    int _ping_period = 30000;
    private FindPatient _FP = null;
    private PdsMonthCalendar _pdsMonthCalendar;
    Dictionary<string, bool> isCloudEnabledForUser = new Dictionary<string, bool>();
    BackgroundWorker[] threadArray = new BackgroundWorker[maxThreads];
    /// <summary>
    /// Tray icon given to the first constructor; the viewer constructor sets it to null, so any
    /// code using it must allow null.
    /// </summary>
    public NotifyIcon NotifyIcon;
    /// <summary>
    /// These three flags hold the enabled states from before a button lock; disableButtonsWithTimer
    /// writes them when a lock starts and reads them back when its delay ends.
    /// </summary>
    private bool tsPdfViewerStatus;
    private bool btnSendToCloudStatus;
    private bool btnGetFromCloudStatus;
    /// <summary>
    /// True while a lock's delay is running; the selection handler also reads it to turn the
    /// buttons back on before the delay ends.
    /// </summary>
    private bool disableTimerActive;
    private PrescriptionsDateSpam _pdSpam;
    /// <summary>
    /// Set to true only by the viewer constructor.
    /// </summary>
    private bool isPrescriptionViewer;

    /// <summary>
    /// Rows loaded by the viewer constructor; once that constructor returns there is at least one,
    /// and the first row's TitolareCF is used for the booking token.
    /// </summary>
    private IList<QueueRow> prescriptionViewerRows;

    #endregion // Members

    #region Controls
    private IContainer components;
    private GroupBox groupBox1;
    private StatusStrip statusStrip1;
    private Button btnCancella;
    private Button btnStampa;
    private ToolStripMenuItem impostazioniToolStripMenuItem;
    private ToolStripMenuItem gestioneUtentiToolStripMenuItem;
    private ToolStripMenuItem toolStripMenuItem1;
    private ToolStripMenuItem informazioniSuToolStripMenuItem;
    private GroupBox groupBox4;
    private ToolStripButton toolStripButton1;
    private Button btn_seleziona;
    private Button btn_aggiorna;
    private ToolStripStatusLabel lblInvio;
    private ucRicettaAdv ucRicettaAdv1;
    private ContextMenuStrip contextMenuStrip3;
    private ToolStripMenuItem eliminaToolStripMenuItem;
    private ToolStripMenuItem eliminaConMotivazioneToolStripMenuItem;
    private Button btn_assistito;
    private ToolStripMenuItem impostazioniToolStripMenuItem1;
    private ToolStripMenuItem gestioneSostitutiToolStripMenuItem;
    private ToolStripMenuItem stampantiToolStripMenuItem;
    private ToolStripMenuItem mnuStampaDiretta;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem minimizzaDuranteInvioToolStripMenuItem;
    private MenuStrip menuStrip1;
    private ToolStripMenuItem VisualizzaSoloOdierne;
    private GroupBox groupBox2;
    private CheckBox chk_prescrElaborate;
    private CheckBox chk_prescrNuove;
    private Button btn_cloudExplorer;
    private System.Windows.Forms.Timer ping_timer;
    private ContextMenuStrip contextMenuCercaPaziente;
    private ToolStripMenuItem cercaPazienteToolStripMenuItem;
    private ToolStripMenuItem eliminaFiltroPazienteToolStripMenuItem;
    private ToolStripStatusLabel toolStripStatusLabel1;
    private TextBox txt_info;
    private ToolStripMenuItem stampaPromeoriaSelezionatitoolStripMenuItem;
    private ToolStripMenuItem inviaMailPerPromemoriaSelezionatiToolStripMenuItem;
    private ComboBox cmb_utenti;
    private Button btn_presription_get_from_cloud;
    private ToolStripMenuItem selezionaCartellaToolStripMenuItem;
    private ToolTip toolTip1;
    private ToolStripMenuItem oltreCupToolStripMenuItem;
    private Button btn_seleziona_elaborate;
    private BackgroundWorker background_LoadFromCloud;
    private CheckBox chk_prescrCancellate;
    private ToolStripMenuItem marksAsPrintedToolStripMenuItem;
    private ucPrescription ucPrescriprion1;
    private GroupBox grpb_prescription_to_show;
    private RadioButton rbt_prescriptions_to_show_secretary;
    private RadioButton rbt_prescriptions_to_show_all;
    private CheckBox chk_pending;
    private NumericUpDown nupd_dgQueryLimit;
    private ToolStripMenuItem stampeToolStripMenuItem;
    private ToolStripMenuItem mnuNoPrintSecretaryDematPrescriptions;
    private ToolStripMenuItem mnuPrintDemaDuring;
    private ToolStripMenuItem mnuPrintDemaAfter;
    private Button btn_DataPicker;
    private ContextMenuStrip contextDatePicker;
    private ToolStripMenuItem toolStripMenuDatePickerGoToDay;
    private ToolStripMenuItem annullaPrenotazioneCupToolStripMenuItem;
    private Panel pnl_render_main;
    private Panel pnl_render_bottom;
    private Panel pnl_buttons_container;
    private ToolStripMenuItem attivaFiltroPazienteToolStripMenuItem;
    private ToolStripMenuItem inviaMailAOneEmergenzaToolStripMenuItem;
    private ToolStripMenuItem inviaSmsPerPromemoriaSelezionatiToolStripMenuItem;
    private ToolStripMenuItem mnuModoInvioMail;
    private ToolStripMenuItem mnuMailConPromemoriaInChiaro;
    private ToolStripMenuItem inviaNREPerMailPerRicetteSelezionateToolStripMenuItem;
    private ToolStripMenuItem stampaNREPerRicetteSelezionateToolStripMenuItem;
    private ToolStripMenuItem firmaFasciaCToolStripMenuItem;
    #endregion // Controls

    #region Properties

    public IdMwUser SelectedID { get; set; }
    #endregion // Properties

    #region MessageQueueMembers
    public event CloudEventHandler SendPrescriptionsToCloud;
    public event CloudEventHandler RetreivePrescriptionsFromCloud;
    public event CloudEventHandler GetPrescriptionsFromCloud;
    public event CloudEventHandler MultiCountPrescriptionsFromCloud;


    #endregion
    #region Constructor

    /// <summary>
    /// Builds the normal window. InitializeComponent must run first because every later line
    /// touches designer controls, and bCloudActive is kept in _cloudActive, which later decides
    /// whether the cloud buttons are turned back on after a selection.
    /// </summary>
    public Ricetta(NotifyIcon nIcon, Pds pds, bool bCloudActive, WebProxy proxy) {
      InitializeComponent();
      this.InitializeBackgoundWorkers();
      ReadTimerFromProperties();
      SetDoubleBuffered(this.ucRicettaAdv1);

      this.PdsFrmwk = pds;
      // CommonFeature is built from PdsFrmwk, so the assignment above must come first.
      _commonFeature = new CommonFeature(this.PdsFrmwk);

      this.NotifyIcon = nIcon;

      // The interval comes from _ping_period, 30000 ms by default. ReadTimerFromProperties has
      // already run by this point, so whatever it sets is applied here.
      this.ping_timer.Interval = _ping_period;
      this.ping_timer.Tick += new EventHandler(this.ping_timer_Tick);

      // The detail control gets the same CommonFeature instance as the form, and it gets it before
      // any of its events are wired.
      this.ucRicettaAdv1.commonFeature = this._commonFeature;

      // Each action of the detail control goes to a form handler; the viewer constructor
      // subscribes the same set, so a new event has to be added in both constructors.
      this.ucRicettaAdv1.OnPrescriptionPrint += ucRicettaAdv1_OnPrescriptionPrint;
      this.ucRicettaAdv1.OnPrescriptionPrintCup += ucRicettaAdv1_OnPrescriptionPrintCup;
      this.ucRicettaAdv1.OnRtfPrint += ucRicettaAdv1_OnRtfPrint;
      this.ucRicettaAdv1.OnPrescriptionMail += ucRicettaAdv1_OnPrescriptionMail;
      this.ucRicettaAdv1.OnPrescriptionMailNRE += ucRicettaAdv1_OnPrescriptionMailNRE;
      this.ucRicettaAdv1.OnPrescriptionSms += this.UcRicettaAdv1_OnPrescriptionSms;
      this.ucRicettaAdv1.OnPrescriptionMilleBook += ucRicettaAdv1_OnPrescriptionMilleBook;
      this.ucRicettaAdv1.OnPrescriptionSave += ucRicettaAdv1_OnPrescriptionSave;
      this.ucRicettaAdv1.OnRtfSave += ucRicettaAdv1_OnRtfSave;
      this.ucPrescriprion1.OnSelectPrescriptions += ucPrescriprion1_OnSelectPrescriptions;

      _cloudActive = bCloudActive;
      _proxy = proxy;
    }

    /// <summary>
    /// Builds a viewer for the given prescription ids of one patient, with no tray icon, ping timer
    /// off, cloud off and no proxy; it throws if the queue has none of the rows.
    /// </summary>
    public Ricetta(Pds pds, List<string> idPrescriptions, string patientId) {
      InitializeComponent();
      this.InitializeBackgoundWorkers();
      this.isPrescriptionViewer = true;
      ReadTimerFromProperties();
      SetDoubleBuffered(this.ucRicettaAdv1);

      this.PdsFrmwk = pds;
      _commonFeature = new CommonFeature(this.PdsFrmwk);

      this.NotifyIcon = null;

      // The Tick handler is never attached in this constructor, and the timer is also turned off.
      this.ping_timer.Enabled = false;

      this.ucRicettaAdv1.commonFeature = this._commonFeature;
      this.ucRicettaAdv1.OnPrescriptionPrint += ucRicettaAdv1_OnPrescriptionPrint;
      this.ucRicettaAdv1.OnPrescriptionPrintCup += ucRicettaAdv1_OnPrescriptionPrintCup;
      this.ucRicettaAdv1.OnRtfPrint += ucRicettaAdv1_OnRtfPrint;
      this.ucRicettaAdv1.OnPrescriptionMail += ucRicettaAdv1_OnPrescriptionMail;
      this.ucRicettaAdv1.OnPrescriptionMailNRE += ucRicettaAdv1_OnPrescriptionMailNRE;
      this.ucRicettaAdv1.OnPrescriptionSms += this.UcRicettaAdv1_OnPrescriptionSms;
      this.ucRicettaAdv1.OnPrescriptionMilleBook += ucRicettaAdv1_OnPrescriptionMilleBook;
      this.ucRicettaAdv1.OnPrescriptionSave += ucRicettaAdv1_OnPrescriptionSave;
      this.ucRicettaAdv1.OnRtfSave += ucRicettaAdv1_OnRtfSave;
      this.ucPrescriprion1.OnSelectPrescriptions += ucPrescriprion1_OnSelectPrescriptions;

      _cloudActive = false;
      _proxy = null;

      // Prescription viewer
      this.pnl_buttons_container.Visible = false;
      this.groupBox2.Visible = false;
      this.menuStrip1.Visible = false;
      this.cmb_utenti.Visible = false;
      // Removing the list's context menu leaves the viewer without the list's right-click
      // commands.
      this.ucPrescriprion1.ContextMenuStrip = null;

      // Viene popolata la "prescription row corrente
      using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams())) {
        // The DAO is disposed by the using block even when the exception below is thrown, so a
        // failed lookup leaves no open connection behind.
        this.prescriptionViewerRows = dao.FindAllQueueRow(idPrescriptions, patientId);
        // An empty result aborts construction, so whoever opens the viewer must catch this
        // exception and show its message.
        if (this.prescriptionViewerRows.Count == 0)
          throw new Exception("La visualizzazione di questa impegnativa non è disponibile");
      }

      this.WindowState = System.Windows.Forms.FormWindowState.Normal;
      this.BringToFront();
      this.Text = "Visualizza impegnativa";
      this._wndTitle = "Visualizza impegnativa";
      this.MinimizeBox = false;
      // Booking is on only when SP_GetJwtToken returns a non-empty token for the current user and
      // the first row's holder code; a null or empty string turns it off.
      this.ucRicettaAdv1.IsMilleBookEnabled = !string.IsNullOrEmpty(this._commonFeature.SP_GetJwtToken(this.PdsFrmwk.DataManager.Base.User.IdMw.IdStr, this.prescriptionViewerRows[0].TitolareCF));
    }

    /// <summary>
    /// Loads the RRS credentials of the current user into _rrs_user and _rrs_pwd. Both fields are
    /// cleared first, so they stay empty unless the stored user and password are both non-empty.
    /// </summary>
    private void _loadCloudCredentialAtStartup() {
      string user = string.Empty;
      string pwd = string.Empty;
      _rrs_pwd = string.Empty;
      _rrs_user = string.Empty;
      using (MilleDbStorage storage = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams())) {
        storage.GetCredenzialiRRSNet(this.PdsFrmwk.DataManager.Base.User.IdMw.IdStr, ref user, ref pwd);
      }

      if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd)) {
        try {
          // For a secretary with associated holders, the first holder's PSSP_RRS_9 option is read
          // here; if this throws, the catch logs it and skips the two assignments, so the
          // credentials stay empty.
          if (this.PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria && this.PdsFrmwk.DataManager.Base.User.TitolariAssociati.Count > 0) {
            this.PdsFrmwk.DataManager.Base.GetOpzionePerAssociante(this.PdsFrmwk.DataManager.Base.User.TitolariAssociati[0], "PSSP_RRS_9").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
          }
          _rrs_pwd = pwd;
          _rrs_user = user;
        } catch (Exception ex) {
          logger.Error("Invalid credential ", ex);
        }
      }
    }

    /// <summary>
    /// Sends the displayed prescription by SMS. The refresh button and the cursor are set to busy
    /// for the whole send and are always restored at the end, because the catch does not rethrow.
    /// </summary>
    private void UcRicettaAdv1_OnPrescriptionSms(object sender, EventHandler e) {
      this.disableButtonsWithTimer();
      bool reloadPrescriptions = false;
      btn_aggiorna.Enabled = false;
      this.Cursor = Cursors.WaitCursor;
      this.toolStripStatusLabel1.Text = "Invio sms in corso......";

      try {
        // The out argument is written straight into reloadPrescriptions, so a send that fails
        // before setting it to true leaves the list as it is.
        this._send_sms_for_selected_item(out reloadPrescriptions);
      } catch (Exception exc) {
        var msg = "Invio SMS fallito.";
        logger.Error(this, exc);
        // Only an SmsException with a non-empty UserMessage replaces the generic text; any other
        // failure shows "Invio SMS fallito.".
        if (exc is MilleSMS.SmsException) {
          var smsExc = exc as MilleSMS.SmsException;
          if (!string.IsNullOrEmpty(smsExc.UserMessage)) {
            msg = smsExc.UserMessage;
          }
        }
        TopMostMessageBox.Show(msg, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }

      // Checked prescriptions are cleared whether the send worked or not.
      ucPrescriprion1.UncheckPrescriptions();
      if (reloadPrescriptions)
        this.LoadAndShowPrescriptions(true);

      btn_aggiorna.Enabled = true;
      this.toolStripStatusLabel1.Text = "";
      this.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Locks the buttons, then saves the RTF print buffer of the displayed row; the PDF save below
    /// does the same with the image/PDF bytes.
    /// </summary>
    private void ucRicettaAdv1_OnRtfSave(object sender, EventHandler e) {
      this.disableButtonsWithTimer();
      this._saveRtfPrescription(this.ucRicettaAdv1.RowRicetta.PrintBuffer);
    }

    private void ucRicettaAdv1_OnPrescriptionSave(object sender, EventHandler e) {
      this.disableButtonsWithTimer();
      _savePrescription(this.ucRicettaAdv1.ImgPdfArray);
    }

    /// <summary>
    /// Disables the PDF viewer toolbar and the two cloud buttons for a configured time. Callers do
    /// not await this method; it returns at the await, and the rest runs after the delay on the UI
    /// thread through the Windows Forms synchronization context.
    /// </summary>
    private async void disableButtonsWithTimer() {
      bool lockRunning = this.disableTimerActive;
      this.disableTimerActive = true;
      string settingsValue = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "GestioneStudio_disabilita_tasti_ms", null);
      // The setting is in milliseconds and defaults to 5000 when missing or empty; for example
      // "2000" gives a two-second lock.
      int lockDurationMs = String.IsNullOrEmpty(settingsValue) ? 5000 : Convert.ToInt32(settingsValue);
      // A lock still running has already saved the states from before it, and the buttons are
      // now off, so a second call keeps those states.
      if (!lockRunning) {
        tsPdfViewerStatus = this.ucRicettaAdv1.ucPdfViewer1.tsPdfViewer.Enabled;
        btnSendToCloudStatus = this.btn_cloudExplorer.Enabled;
        btnGetFromCloudStatus = this.btn_presription_get_from_cloud.Enabled;
      }

      this.ucRicettaAdv1.ucPdfViewer1.tsPdfViewer.Enabled = false;
      this.btn_cloudExplorer.Enabled = false;
      this.btn_presription_get_from_cloud.Enabled = false;
      // When calls overlap, each delay ends on its own: with a 5000 ms lock started at 0 s and
      // another at 3 s, the first restores the buttons and clears the flag at 5 s, and the second
      // restores them again at 8 s.
      await Task.Delay(lockDurationMs);
      // The saved states are restored instead of forcing true, so a button that was off before the
      // lock stays off afterwards.
      this.ucRicettaAdv1.ucPdfViewer1.tsPdfViewer.Enabled = this.tsPdfViewerStatus;
      this.btn_cloudExplorer.Enabled = this.btnSendToCloudStatus;
      this.btn_presription_get_from_cloud.Enabled = this.btnGetFromCloudStatus;
      this.disableTimerActive = false;
    }

    /// <summary>
    /// Prints the displayed RTF prescription. The queue row is first marked as printed, with
    /// PrintedBySender true when the current user is a secretary, and after printing the list is
    /// reloaded to show the new state.
    /// </summary>
    private void ucRicettaAdv1_OnRtfPrint(object sender, EventHandler e) {
      this.disableButtonsWithTimer();
      try {
        QueueRow rowRicetta;
        using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams())) {
          // The row is read fresh from the database by id; if it is not found, no update is made
          // but printing still goes ahead.
          rowRicetta = dao.FindById(this.ucRicettaAdv1.PrescriptionId);

          if (rowRicetta != null) {
            rowRicetta.Printed = true;
            rowRicetta.PrintedBySender = this.PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria;

            dao.Update(rowRicetta);
          }
        }


        // The white (fascia C) printer is chosen only when ConcessoSSN is exactly "NO".
        bool bianca = this.ucRicettaAdv1.RowRicetta.ConcessoSSN == "NO";
        // MwPrint is disposed as soon as the print call returns.
        using (MwPrint mwPrint = new MwPrint(this.PdsFrmwk.DataManager.Base)) {
          mwPrint.Print(this.ucRicettaAdv1.RowRicetta, bianca, false, true, "");
        }

        this.LoadAndShowPrescriptions(true);
      } catch (Exception ex) {
        logger.Error(this, ex);
        MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      }
    }

    /// <summary>
    /// Runs when the list selection changes: it sets the title, shows the first selected row and
    /// sets the toolbar. If a lock is running, it turns the buttons back on at once, with the cloud
    /// buttons following _cloudActive; the lock's own restore still runs later with the states it
    /// saved.
    /// </summary>
    private void ucPrescriprion1_OnSelectPrescriptions(object sender, selectPrescriptionsArgs e) {
      // The patient goes into the title only when exactly one prescription is checked; with three
      // checked, pid is null and the title shows no patient.
      IdMwPatient pid = this.ucPrescriprion1.SelectedPrescriptions().Count == 1 ? new IdMwPatient(e.Prescriptions[0].PatientId) : null;
      this.Text = this._getWndTitle(pid);
      this._showPrescriptionRow(e.Prescriptions[0]);
      this.ucRicettaAdv1.ShowToolBar(e.ShowToolBar);
      if (this.disableTimerActive) {
        this.ucRicettaAdv1.ucPdfViewer1.tsPdfViewer.Enabled = true;
        this.btn_cloudExplorer.Enabled = _cloudActive;
        this.btn_presription_get_from_cloud.Enabled = _cloudActive;
      }
    }
    #endregion // Constructors
    #region Methods

    #region Email
    #region Single

    /// <summary>
    /// Sends mail for the row shown in the detail control. The patient id goes through
    /// ConvertToHexIfNeeded with length 22 before lookup, and the id list holds only this row.
    /// </summary>
    private void _send_mail_for_selected_item(out bool reloadPrescriptions) {
      reloadPrescriptions = false;

      string patient_id = ucRicettaAdv1.RowRicetta.PatientId;

      QueueRow rowRicetta = ucRicettaAdv1.RowRicetta;

      List<string> ids = new List<string>();
      ids.Add(rowRicetta.Id);
      string patient_id_app = Utility.Tools.ConvertToHexIfNeeded(patient_id, 22);

      this._send_mail_for_selected_item_core(ref reloadPrescriptions, rowRicetta, ids, patient_id_app);
    }

    /// <summary>
    /// Shared mail step. It sends every id in the caller's list to one patient's address and sets
    /// reloadPrescriptions only after a send has been made.
    /// </summary>
    public void _send_mail_for_selected_item_core(ref bool reloadPrescriptions, QueueRow rowRicetta, List<string> ids, string patient_id_app) {
      // identifico il paziente 
      Paziente paziente = this.PdsFrmwk.DataManager.Base.GetPaziente(patient_id_app);

      // When the patient is unknown it shows a message and returns, so nothing is sent and
      // reloadPrescriptions keeps its value.
      if (paziente == null) {
        TopMostMessageBox.Show("Il paziente non è presente fra le anagrafiche di Millewin.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return;
      }

      // The recipient-management path runs only when the setting is exactly "yes"; a null, empty
      // or differently cased value takes the dialog path.
      string prop = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_gestione_destinatari_email", null);
      if ("yes".Equals(prop)) {
        Dictionary<string, QueueParameter> dic = rowRicetta.DataExt.DecodeParameters();
        string mail;
        // GetEmailAddress gets the prescription key built from the IdAssistitoMw and
        // IdImpegnativaMw parameters, plus the stored EMAIL_address as a starting value; mail is
        // sent only when it returns true.
        if (DAO.Millewin.DaoTools.GetEmailAddress(this.PdsFrmwk.DataManager.Base.GeneraPublImpegnativaString(IdMwPatient.GetIdMw(dic.GetParameter("IdAssistitoMw")), dic.GetParameter("IdImpegnativaMw")), default(DAO.Millewin.DaoTools.Silent), true, out mail, rowRicetta.DataExt.DecodeParameters().GetParameter("EMAIL_address"))) {
          paziente.Email = mail;
          _commonFeature.Send_mail_do(patient_id_app, paziente.Email, ids);
          reloadPrescriptions = true;
          TopMostMessageBox.Show("Email inviate correttamente per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
      } else {
        // Without recipient management, a dialog opens filled with the patient's stored email and
        // full name, and the address entered there is used.
        using (frmNetServiceGui dialog = new frmNetServiceGui(paziente.Email, paziente.Cognome + " " + paziente.Nome, enFrmNetType.mail)) {
          dialog.Owner = this.ParentForm;
          dialog.TopMost = true;
          dialog.ShowDialog();
          dialog.BringToFront();
          // Any result other than OK sends nothing and leaves reloadPrescriptions false.
          if (dialog.DialogResult == DialogResult.OK) {
            paziente.Email = dialog.email_address;
            _commonFeature.Send_mail_do(patient_id_app, paziente.Email, ids);
            reloadPrescriptions = true;
            TopMostMessageBox.Show("Email inviate correttamente per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
          }
        }
      }
    }
    #endregion
    #endregion // Email

    #region Sms

    #region Single

    /// <summary>
    /// Sends the SMS for the displayed row. The number starts from the row's SMS_number parameter,
    /// which is then either checked through GetSmsNumber or edited in a dialog, in the same way as
    /// the mail flow.
    /// </summary>
    private void _send_sms_for_selected_item(out bool reloadPrescriptions) {
      reloadPrescriptions = false;

      string patient_id = ucRicettaAdv1.RowRicetta.PatientId;
      string telephone_number = "";

      QueueRow rowRicetta = ucRicettaAdv1.RowRicetta;

      List<string> ids = new List<string>();
      ids.Add(rowRicetta.Id);
      if (string.IsNullOrEmpty(telephone_number)) {
        Dictionary<string, QueueParameter> dic = rowRicetta.DataExt.DecodeParameters();
        telephone_number = dic.GetParameter("SMS_number");
      }

      string patient_id_app = Utility.Tools.ConvertToHexIfNeeded(patient_id, 22);
      Paziente paziente = this.PdsFrmwk.DataManager.Base.GetPaziente(patient_id_app);

      // Same "yes" switch as for mail, but with the SMS setting key; the number from the row is
      // passed as the starting value.
      string prop = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_gestione_destinatari_sms", null);
      if ("yes".Equals(prop)) {
        Dictionary<string, QueueParameter> dic = rowRicetta.DataExt.DecodeParameters();
        string phoneNumber;
        if (DAO.Millewin.DaoTools.GetSmsNumber(this.PdsFrmwk.DataManager.Base.GeneraPublImpegnativaString(IdMwPatient.GetIdMw(dic.GetParameter("IdAssistitoMw")), dic.GetParameter("IdImpegnativaMw")), default(DAO.Millewin.DaoTools.Silent), true, out phoneNumber, telephone_number)) {
          telephone_number = phoneNumber;
          _commonFeature.Send_sms_do(patient_id_app, telephone_number, ids);
          reloadPrescriptions = true;
          TopMostMessageBox.Show("NRE inviato per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
      } else {
        // In the dialog path, when the row has no number the dialog opens with the patient's
        // stored mobile number.
        if (string.IsNullOrEmpty(telephone_number))
          telephone_number = paziente.Cellulare;


        string title = paziente.Cognome + " " + paziente.Nome;

        using (frmNetServiceGui dialog = new frmNetServiceGui(telephone_number, title, enFrmNetType.sms)) {
          dialog.Owner = this.ParentForm;
          dialog.TopMost = true;
          dialog.ShowDialog();
          dialog.BringToFront();
          if (dialog.DialogResult == DialogResult.OK) {
            // In SMS mode the dialog gives back the edited number through its email_address
            // property.
            telephone_number = dialog.email_address;
            _commonFeature.Send_sms_do(patient_id_app, telephone_number, ids);
            reloadPrescriptions = true;

            TopMostMessageBox.Show("NRE inviato per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
          }
        }
      }
    }
    #endregion
    #endregion // Sms


    #endregion // Methods
  }
}
