/*
 * Implements part of the Ricetta form: the prescription queue, the user list, the menu setup and
 * the cloud download. A ping timer stops itself on each tick, refreshes whether the cloud can be
 * used, checks pending prescriptions and then restarts. LoadPrescriptionListview runs on the UI
 * thread, reads queue rows from a pending-only or a date-range query, renders them and keeps the
 * previously shown prescription selected. LoadUser fills cmb_utenti with associated users, and
 * _adjust_control sets menus, buttons and print options from the logged-in user's type, region and
 * regional properties. Cloud rows arrive as a compressed JSON stream that is unpacked and mapped
 * through NewRow into QueueRow objects.
 */
using Beans;
using Beans.Commons;
using DAO;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Resources;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Queue;
using Elvetia.PDS.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elvetia.PDS.BusinessLogic;
using Elvetia.PDS.DematClient;
using PDS.Framework.Core.Utilities.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Utility;

namespace Elvetia.PDS.Framework
{
    public partial class Ricetta : Form
    {
        /// <summary>
        /// Shows the CUP booking for the prescription currently loaded in ucRicettaAdv1. For region
        /// code 110 it delegates to CupReservation(true) and stops there. Otherwise it reads the
        /// CupDocument parameter from the row's DataExt and takes the pair's Value from
        /// GetPrintStream as base64 content. It writes the decoded bytes to a .pdf file in the temp
        /// folder and opens that file. Any exception on the way is shown in a message box with its
        /// message and is logged.
        /// </summary>
        private void ucRicettaAdv1_OnPrescriptionPrintCup(object sender, EventHandler e)
        {
            disableButtonsWithTimer();

            try
            {
                // Info regionali
                if (PdsFrmwk.DataManager.Base.User.CodiceRegione == "110")
                {
                    // The early return means the CupDocument parameter is never read for this
                    // region.
                    CupReservation(true);
                    return;
                }

                KeyValuePair<string, string> parametri;
                // Only the Value of the returned pair is used, as the base64 document body; the
                // Key is ignored here.
                parametri = Utility.GenericUtils.GetPrintStream(ucRicettaAdv1.RowRicetta.DataExt.DecodeParameters()["CupDocument"].Value);
                byte[] vet = Convert.FromBase64String(parametri.Value);
                // A new Guid per call gives each print its own file name, so repeated views never
                // overwrite a file that a viewer may still hold open. This method never deletes
                // the file.
                string nomeFile = Path.GetTempPath() + Guid.NewGuid() + ".pdf";
                // The using block closes the writer and its stream before Process.Start, so the
                // file is fully written and no longer locked when the viewer opens it.
                using (BinaryWriter wr = new BinaryWriter(new FileStream(nomeFile, FileMode.Create)))
                {
                    wr.Write(vet, 0, vet.Length);
                }
                // Starting a process with a file path opens the file with the application
                // associated with the .pdf extension.
                Process.Start(nomeFile);
            }
            catch (Exception ex)
            {
                TopMostMessageBox.Show("Errore nella visualizzazione della prenotazione (" + ex.Message + ")");
                logger.Error(ex);
            }
        }


        /// <summary>
        /// Enables double buffering on any control by setting the protected DoubleBuffered property
        /// through reflection, because Control does not expose it publicly. In a terminal server
        /// session the method returns without changing anything.
        /// </summary>
        public static void SetDoubleBuffered(Control c)
        {
            if (System.Windows.Forms.SystemInformation.TerminalServerSession)
                return;

            System.Reflection.PropertyInfo aProp =
                typeof(System.Windows.Forms.Control).GetProperty(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);

            // Sets the property only on the given control; its child controls are not affected.
            aProp.SetValue(c, true, null);
        }

        /// <summary>
        /// Timer handler that refreshes the cloud state and checks pending prescriptions. The timer
        /// is stopped for the whole body and restarted in finally, so a slow tick cannot overlap
        /// the next one. Any exception is logged and does not stop the timer for good.
        /// </summary>
        private void ping_timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Disablito il tick del tmer
                EnableNotifyPrescriptionsPending(false);
                // Only the first tick uses PERIODO_INIT; the first tick switches the interval to
                // _ping_period, and every later tick waits that long.
                if (ping_timer.Interval == PERIODO_INIT)
                {
                    ping_timer.Interval = _ping_period;
                }

                if (_cloudActive)
                {
                    // recupero le credenziali manualmente inserite per la connessione al cloud (SOLO se non sto usando il sso)
                    if (!isSSOActive)
                    {
                        // With SSO active the stored credentials are not read, and _rrs_user and
                        // _rrs_pwd keep whatever values they already had. They are passed by ref
                        // so the fields themselves receive the stored values.
                        using (MilleDbStorage _milleDb = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                        {
                            _milleDb.GetCredenzialiRRSNet(PdsFrmwk.DataManager.Base.User.IdMw.IdStr, ref _rrs_user, ref _rrs_pwd);
                        }
                    }

                    // Picks the combo entry whose IdMw is the same object as SelectedID; the
                    // fiscal code of that user feeds the cloud check below.
                    User window_owner = cmb_utenti.Items.Cast<User>().FirstOrDefault(u => (object)u.IdMw == (object)SelectedID);
                    // appena effettuo il login ricordarsi di aggiornare la variabile di stato con l'esito dell'operazione; devo mettere un timer controlli
                    _cloudActive = GenericUtils.IsCloudUsable(isSSOActive, window_owner.CodiceFiscale, _rrs_user, _rrs_pwd);
                }

                // Runs on every tick, with or without cloud, and always after the cloud state
                // above has been refreshed.
                _check_pendings(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            finally
            {
                // Riabilito il tick del tmer
                EnableNotifyPrescriptionsPending(true);
            }
        }

        /// <summary>
        /// Builds the list of users associated with the logged-in user. Any database error is
        /// logged and swallowed, so the caller gets an empty or partial list and never an exception.
        /// </summary>
        private List<User> _load_lista_associati()
        {
            List<User> lista = new List<User>();
            try
            {
                using (AdoUserDao ud = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    List<IdMwUser> lista_id = new List<IdMwUser>();
                    // FiMedico users get their own query. Other types use the figure-based list,
                    // and a Medico missing from it is appended. This way the logged-in doctor
                    // always appears among their own associates.
                    if (PdsFrmwk.DataManager.Base.User.Tipo == Eu.Teltaza.MilleCommons.Beans.TipoUtente.FiMedico)
                        lista_id = ud.GetUserIdMwListFromFigure_Fi_Medi(PdsFrmwk.DataManager.Base.User.IdMw);
                    else
                    {
                        lista_id = ud.GetUserIdMwListFromFigure(PdsFrmwk.DataManager.Base.User.IdMw);
                        if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Medico && !lista_id.Contains(PdsFrmwk.DataManager.Base.User.IdMw))
                            lista_id.Add(PdsFrmwk.DataManager.Base.User.IdMw);
                    }

                    // One FindById query per id; the order of the result follows the order of
                    // lista_id.
                    foreach (IdMwUser current_id in lista_id)
                    {
                        User current_user = ud.FindById(current_id);
                        lista.Add(current_user);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return lista;
        }

        /// <summary>
        /// Rebuilds the user combo and _list_assosciati from users. Secretaries and ids in
        /// excludedID are skipped. For a secretary login, substitute doctors of each listed doctor
        /// are added too. After binding, it selects the logged-in user, or the first entry for a
        /// secretary, and makes sure the selection handler runs.
        /// </summary>
        private void LoadUser(List<User> users, List<IdMwUser> excludedID)
        {
            cmb_utenti.Items.Clear();

            _list_assosciati.Clear();

            List<User> users_to_show = new List<User>();
            foreach (User single_user in users)
            {
                if (single_user.Tipo == TipoUtente.Segretaria)
                    continue;

                // A null or empty excludedID excludes nobody.
                if (excludedID != null && excludedID.Count > 0 && excludedID.Contains(single_user.IdMw))
                    continue;

                // The id is added before the duplicate check below, so _list_assosciati can hold
                // the same id twice while users_to_show keeps one User per IdMw.
                _list_assosciati.Add(single_user.IdMw);

                // evito i duplicati in users_to_show
                if (users_to_show.Find(u => u.IdMw.Equals(single_user.IdMw)) == null)
                    users_to_show.Add(single_user);

                // se l'utente connesso è segretaria, allora cerco anche i sostituti dei medici ad essa collegati
                if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                {
                    // Substitutes found this way go only into users_to_show, never into
                    // _list_assosciati.
                    CaricaSostitutiDaFigure(single_user.IdMw, users_to_show);
                }
            }

            // The flag brackets the DataSource assignment, because binding can change
            // SelectedIndex and raise SelectedIndexChanged while the list is being replaced.
            _skip_SelectedIndexChanged = true;
            cmb_utenti.DataSource = users_to_show;
            _skip_SelectedIndexChanged = false;

            // seleziono il medico corrente
            if (PdsFrmwk.DataManager.Base.User.Tipo != TipoUtente.Segretaria)
            {
                // Entries are matched on IdStr text, not object identity. For example, if the
                // logged-in id text sits at position 2, selectedIndex becomes 2. If no entry
                // matches, it stays -1 and no selection is made.
                int selectedIndex = -1;

                for (int i = 0; i < users_to_show.Count; i++)
                {
                    if (String.Equals(users_to_show[i].IdMw.IdStr, PdsFrmwk.DataManager.Base.User.IdMw.IdStr))
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                if (selectedIndex >= 0)
                {
                    // Setting SelectedIndex to the value it already has raises no
                    // SelectedIndexChanged event. In that case the handler is called directly, so
                    // it still runs once for the bound list.
                    if (selectedIndex != cmb_utenti.SelectedIndex)
                        cmb_utenti.SelectedIndex = selectedIndex;
                    else
                        cmb_utenti_SelectedIndexChanged(null, null);
                }
            }
            else // se l'utente connesso è segretaria, allora seleziono il primo medico nella lista
            {
                // With an empty list a secretary gets no selection and the handler is not called.
                // Otherwise the handler is also called explicitly, so it runs even when index 0
                // was already selected.
                if (cmb_utenti.Items.Count > 0)
                {
                    cmb_utenti.SelectedIndex = 0;
                    cmb_utenti_SelectedIndexChanged(null, null);
                }
            }
        }

        // cerco le figure assegnate al medico a cui l segretaria è collegata
        public void CaricaSostitutiDaFigure(IdMwUser idMedico, List<User> users_to_show)
        {
            // Both DAOs work on their own clone of the back-end connection parameters and are
            // disposed at the end. Each figure of the doctor whose type is Medico is loaded as a
            // user and appended to users_to_show, unless an entry with the same IdMw is already
            // there. If users_to_show is null, the figures and users are still read, but nothing
            // is added.
            using (AdoFiguraDao ad = new AdoFiguraDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {

                using (AdoUserDao ud = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    List<Figura> lista_figure = ad.getFigureFromMedico(idMedico).Cast<Figura>().ToList();

                    foreach (Figura f in lista_figure)
                    {
                        if (f.TipoUtente == Eu.Teltaza.MilleCommons.Beans.TipoUtente.Medico)
                        {
                            User subs = ud.FindById(f.CodiceUtente);
                            // The figure's type and the loaded user's own type must both be
                            // Medico. A Medico figure whose user record has another type is
                            // skipped.
                            if (subs.Tipo == TipoUtente.Medico)
                            {
                                if (users_to_show != null)
                                {
                                    if (users_to_show.Find(u => u.IdMw.Equals(subs.IdMw)) == null)
                                        users_to_show.Add(subs);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Starts or stops the ping timer from any thread. Before the handle exists or after
        /// disposal it returns without doing anything, since Invoke needs a live window handle.
        /// From a worker thread, Invoke is synchronous, so the caller waits until the timer has
        /// actually been started or stopped.
        /// </summary>
        public void EnableNotifyPrescriptionsPending(bool enable)
        {
            if (!IsHandleCreated || IsDisposed)
                return;

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => PingTimer_Activity(enable))); // force creazione handles DEVE avvenire in main thread
            }
            else
                PingTimer_Activity(enable);
        }

        /// <summary>
        /// Unlike EnableNotifyPrescriptionsPending, it does no handle or thread check and acts on
        /// the calling thread. GetPrescriptionsFromCloudEX uses it directly to pause the timer
        /// around a cloud request.
        /// </summary>
        public void PingTimer_Activity(bool run)
        {
            if (!run)
                ping_timer.Stop();
            else
                ping_timer.Start();
        }

        /// <summary>
        /// The finalizer drops the references to _FP and _pdsMonthCalendar, then calls
        /// Dispose(false). In the usual dispose pattern, false means only unmanaged resources are
        /// to be released from a finalizer.
        /// </summary>
        ~Ricetta()
        {
            if (_FP != null)
                _FP = null;
            if (_pdsMonthCalendar != null)
                _pdsMonthCalendar = null;
            Dispose(false); // Nel distruttore non devo rilasciare le risorse gestite col garbage collector;  a quanto pare c'è un bug, in aggiunta alla dispose
        }

        /// <summary>
        /// Configures menus, buttons and preferences for the logged-in user. The CUP and email menu
        /// entries depend on region code and regional properties of mw_gate. A secretary gets a
        /// reduced layout with preset filters; other users get print and email options. Common
        /// print options, the date range and the cloud-less button layout follow. While the main
        /// block runs, _abortLoadPrescriptionListview is true, so LoadPrescriptionListview returns
        /// at once if it is reached in the meantime.
        /// </summary>
        private void _adjust_control()
        {
            // These items start visible; the cloud buttons are hidden again further down when
            // _cloudActive is false.
            cercaPazienteToolStripMenuItem.Visible = true;
            eliminaFiltroPazienteToolStripMenuItem.Visible = true;

            btn_cloudExplorer.Visible = true;
            btn_presription_get_from_cloud.Visible = true;

            btnStampa.Enabled = true;

            // Cup
            bool is_visible = Elvetia.PDS.Contract.CommonFeature.IsPrenotazioneCupAttiva(PdsFrmwk.DataManager.Base.User.CodiceRegione, PdsFrmwk.DataManager.Base.User.CodiceAsl, PdsFrmwk.DataManager.Base.User.Tipo);
            // Both CUP entries follow is_visible. Three region codes then give the booking entry
            // its own caption and hide the cancel entry.
            oltreCupToolStripMenuItem.Visible = is_visible;
            annullaPrenotazioneCupToolStripMenuItem.Visible = is_visible;
            if (is_visible && PdsFrmwk.DataManager.Base.User.CodiceRegione == "050")
            {
                oltreCupToolStripMenuItem.Text = "OltreCup";
                annullaPrenotazioneCupToolStripMenuItem.Visible = false;
            }
            else if (is_visible && PdsFrmwk.DataManager.Base.User.CodiceRegione == "070")
            {
                oltreCupToolStripMenuItem.Text = "Prenotazione Cup - PIUMAWeb";
                annullaPrenotazioneCupToolStripMenuItem.Visible = false;
            }
            else if (is_visible && PdsFrmwk.DataManager.Base.User.CodiceRegione == "110")
            {
                oltreCupToolStripMenuItem.Text = "Prenotazione CUPMarche";
                annullaPrenotazioneCupToolStripMenuItem.Visible = false;
            }

            // Ricette NRE per invio mail
            string asl_pre_accorpamento = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "VENETO_asl_pre_accorpamento");
            // Shown only for region code 050 when the VENETO_asl_pre_accorpamento property equals
            // 103 or 104; any other value, including null, hides it.
            inviaMailAOneEmergenzaToolStripMenuItem.Visible = PdsFrmwk.DataManager.Base.User.CodiceRegione == "050"
                && (asl_pre_accorpamento == "103" || asl_pre_accorpamento == "104");

            object attiva_nre_email_res = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                                                                            "DEMAT_attiva_dematerializzata_farmaceutica_email_solo_nre",
                                                                            PdsFrmwk.DataManager.Base.User.CodiceRegione);
            // A missing property counts as "no". The specialistica key is read only when the
            // farmaceutica one is off, so either of them turns on the NRE email item.
            bool attiva_nre_email = Utility.GenericUtils.string2logic(attiva_nre_email_res == null ? "no" : attiva_nre_email_res.ToString());
            if (!attiva_nre_email)
            {
                attiva_nre_email_res = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                                                                            "DEMAT_attiva_dematerializzata_specialistica_email_solo_nre",
                                                                            PdsFrmwk.DataManager.Base.User.CodiceRegione);
                attiva_nre_email = Utility.GenericUtils.string2logic(attiva_nre_email_res == null ? "no" : attiva_nre_email_res.ToString());
            }
            inviaNREPerMailPerRicetteSelezionateToolStripMenuItem.Visible = attiva_nre_email;

            // Fascia C in chiaro non firmata
            object attiva_fascia_c_email_res = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                                                                            "DEMAT_attiva_fascia_c_farmaceutica_email",
                                                                            PdsFrmwk.DataManager.Base.User.CodiceRegione);
            // A missing property hides the item, as "no" is used in place of null.
            bool attiva_fascia_c_email_farmaceutica = Utility.GenericUtils.string2logic(attiva_fascia_c_email_res == null ? "no" : attiva_fascia_c_email_res.ToString());

            firmaFasciaCToolStripMenuItem.Visible = attiva_fascia_c_email_farmaceutica;

            // Cleared in finally, so list loading is re-enabled even when a step below throws.
            _abortLoadPrescriptionListview = true;
            try
            {
                if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                {
                    // Saved at once, so turning off print preview for a secretary persists in the
                    // stored preferences.
                    PdsPreferences.Current.PreviewStampaDiretta = false;
                    PdsPreferences.Current.Save();

                    minimizzaDuranteInvioToolStripMenuItem.Visible = false;
                    chk_pending.Enabled = false;
                    chk_pending.Checked = false;
                    grpb_prescription_to_show.Enabled = false;
                    chk_prescrCancellate.Checked = true;
                    chk_prescrElaborate.Checked = true;
                    chk_prescrNuove.Enabled = false;

                    // Inizio stampe
                    stampeToolStripMenuItem.Visible = false;
                    mnuNoPrintSecretaryDematPrescriptions.Visible = false;
                    mnuPrintDemaAfter.Visible = false;
                    mnuPrintDemaDuring.Visible = false;

                    btnStampa.Text = "  Stampa";
                    toolTip1.SetToolTip(btnStampa, "Stampa prescrizioni rosse (DPCM) e dematerializzate (DM)");

                    btn_seleziona.Text = "Seleziona Rosse";

                    btn_seleziona_elaborate.Text = "Seleziona Demat";

                    toolTip1.SetToolTip(btn_seleziona, "Seleziona le prescrizioni rosse (DPCM)");
                    toolTip1.SetToolTip(btn_seleziona_elaborate, "Seleziona le prescrizioni dematerializzate (DM) da stampare/inviare per e-mail");

                    btnCancella.Text = "Cerca Paziente";
                    toolTip1.SetToolTip(btnCancella, "Cerca Paziente");
                    btnCancella.Image = Framework.Properties.Resources.search;
                    btnStampa.Image = Framework.Properties.Resources.print;
                    // Importatnnte, se non agisco, ele prescrizioni non scaricano al secondo tick se l/utente è segretaria
                    btnCancella.Enabled = true; //<- se metto false rompe tutto

                    mnuModoInvioMail.Visible = false;
                }
                else
                {
                    toolTip1.SetToolTip(btnCancella, "Elimina le prescrizioni selezionate predisposte dal collaboratore");

                    mnuNoPrintSecretaryDematPrescriptions.Visible = true;
                    mnuPrintDemaAfter.Visible = true;
                    mnuPrintDemaDuring.Visible = true;

                    chk_prescrNuove.Checked = true;
                    chk_prescrElaborate.Checked = true;

                    gestioneSostitutiToolStripMenuItem.Visible = false;

                    // Other users get the pending filter from their saved preference; for a
                    // secretary it is forced off and disabled above.
                    chk_pending.Checked = PdsPreferences.Current.CheckPending;

                    // Stampo direttamente, ed eventualmente visualizzo la finestra di stampa, solo se la versione è il Beta
                    if (!ManagerProxy.getInstance().DebugMessageManager.IsMwDebugging())
                    {
                        // Outside debugging, direct printing is forced on and its menu hidden;
                        // while debugging, the saved preference and the menu stay as they are.
                        PdsPreferences.Current.StampaDiretta = true;
                        mnuStampaDiretta.Visible = false;
                    }

                    // Inizio parametri relativi all'invio in promemoria via mail in caso di dematerializzata
                    mnuModoInvioMail.Visible = true;

                    object attiva_demat_farma_email_chiaro = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                                                                                    "DEMAT_attiva_dematerializzata_farmaceutica_in_chiaro",
                                                                                    PdsFrmwk.DataManager.Base.User.CodiceRegione);

                    object attiva_demat_spec_email_chiaro = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                                                                                    "DEMAT_attiva_dematerializzata_specialistica_in_chiaro",
                                                                                    PdsFrmwk.DataManager.Base.User.CodiceRegione);

                    // Each missing property counts as "no". With both off, the mail-mode menu is
                    // hidden below.
                    bool attiva_invio_email_farma = Utility.GenericUtils.string2logic(attiva_demat_farma_email_chiaro == null ? "no" : attiva_demat_farma_email_chiaro.ToString());
                    bool attiva_invio_email_spec = Utility.GenericUtils.string2logic(attiva_demat_spec_email_chiaro == null ? "no" : attiva_demat_spec_email_chiaro.ToString());

                    // The caption gets a "Farmaceutica" or "Specialistica" prefix only when
                    // exactly one of the two is on. With both on it keeps its plain text.
                    if (!attiva_invio_email_farma && !attiva_invio_email_spec)
                    {
                        mnuModoInvioMail.Visible = false;
                    }
                    else
                    {
                        // Attenzione NON ci possono essere farmacie in associazione con specialiste, quindi gestisco le 2 opzioni separatamente
                        if (attiva_invio_email_farma && !attiva_invio_email_spec)
                            mnuMailConPromemoriaInChiaro.Text = "Farmaceutica: " + mnuMailConPromemoriaInChiaro.Text;
                        else if (!attiva_invio_email_farma &&  attiva_invio_email_spec)
                            mnuMailConPromemoriaInChiaro.Text = "Specialistica: " + mnuMailConPromemoriaInChiaro.Text;

                        // The check mark comes from the doctor's saved option.
                        // SendPromemoriaByMailInChiaro returns true when the option is missing.
                        mnuMailConPromemoriaInChiaro.Checked = SendPromemoriaByMailInChiaro(PdsFrmwk.DataManager.Base.User.IdMw);
                    }
                }

                // Applied for both user types, after the branch-specific settings above.
                mnuStampaDiretta.Checked = PdsPreferences.Current.StampaDiretta;
                minimizzaDuranteInvioToolStripMenuItem.Checked = PdsPreferences.Current.MinimizzaDuranteInvio;
                VisualizzaSoloOdierne.Checked = PdsPreferences.Current.VisualizzaSoloOdierne;

                mnuNoPrintSecretaryDematPrescriptions.Checked = PdsPreferences.Current.NoPrintSecretaryDematPrescriptions;
                // For region code 030 the "during" option is unchecked and hidden, so only "after"
                // or "no print" can remain.
                if (PdsFrmwk.DataManager.Base.User.CodiceRegione == "030")
                {
                    mnuPrintDemaDuring.Checked = false;
                    mnuPrintDemaDuring.Visible = false;

                    if (!mnuNoPrintSecretaryDematPrescriptions.Checked && !mnuPrintDemaAfter.Checked)
                        mnuPrintDemaAfter.Checked = true;
                } 
                else
                    mnuPrintDemaDuring.Checked = PdsPreferences.Current.PrintDematPrescriptionsDuring;

                mnuPrintDemaAfter.Checked = PdsPreferences.Current.PrintDematPrescriptionsAfter;

                // deve essere attiva almeno un opzione di stampa
                if (!mnuNoPrintSecretaryDematPrescriptions.Checked && !mnuPrintDemaAfter.Checked && !mnuPrintDemaDuring.Checked)
                    mnuPrintDemaAfter.Checked = true;

                // Data richieste
                DateTime today = DateTime.Now.Date;
                // The request range starts as today to today, and the date button shows today's
                // short date.
                PrescriptionsDateSpam dateSpam = new PrescriptionsDateSpam(today, today);
                _pdSpam = dateSpam;
                btn_DataPicker.Text = today.ToShortDateString();

                // Without cloud, the two cloud buttons are hidden and the panel shrinks by one
                // cloud-button height. Each remaining button moves down by the same amount. For
                // example, a 30-pixel cloud button makes the panel 30 pixels shorter and shifts
                // each of the six buttons 30 pixels lower.
                if (!_cloudActive)
                {
                    btn_cloudExplorer.Visible = false;
                    btn_presription_get_from_cloud.Visible = false;

                    pnl_buttons_container.Height = pnl_buttons_container.Height - btn_cloudExplorer.Height;

                    btn_aggiorna.Top = btn_aggiorna.Top + btn_cloudExplorer.Height;
                    btn_assistito.Top = btn_assistito.Top + btn_cloudExplorer.Height;
                    btn_seleziona.Top = btn_seleziona.Top + btn_cloudExplorer.Height;
                    btn_seleziona_elaborate.Top = btn_seleziona_elaborate.Top + btn_cloudExplorer.Height;
                    btnCancella.Top = btnCancella.Top + btn_cloudExplorer.Height;
                    btnStampa.Top = btnStampa.Top + btn_cloudExplorer.Height;
                }
            }

            catch (Exception ex)
            {
                // Only the message is logged. Settings after the failing step are skipped, and the
                // exception does not reach the caller.
                logger.Error(ex.Message);
            }
            finally
            {
                _abortLoadPrescriptionListview = false;
            }
        }

        /// <summary>
        /// Reads the doctor's mail_promemoria_in_chiaro option. Exactly one row with a non-empty
        /// value is converted with StringToLogic. No row, several rows or an empty value all give
        /// true, so a doctor who never set the option gets it on.
        /// </summary>
        internal static bool SendPromemoriaByMailInChiaro(IdMwUser idMedico)
        {
            using (MilleDbStorage _milleDb = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                List<user_opzioni> row_user_opts = _milleDb.GetGenericUserOpzioni(idMedico.IdStr, " opzione = 'mail_promemoria_in_chiaro'");
                if (row_user_opts.Count == 1 && !String.IsNullOrEmpty(row_user_opts[0].valore))
                    return Eu.Teltaza.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToLogic(row_user_opts[0].valore);
                else
                    return true;
            }
        }

        /// <summary>
        /// When stop is false, it builds a message from the user type and the count, shows a
        /// notification and flashes the window in the taskbar. For example, 1 gives the singular
        /// text and 3 gives "Ci sono 3 ...". When stop is true, it only stops the flashing. Any
        /// exception is logged.
        /// </summary>
        private void Flash(bool stop, int nrPrescrizioniInAttesa)
        {
            string titolo = "Gestione Studio";
            string testo = string.Empty;
            try
            {
                // The default flags value is replaced in both branches before FlashWindow is
                // called.
                WindowsHelper.FlashWindowFlags flags = new WindowsHelper.FlashWindowFlags();
                //'flasho la finestra 
                if (!stop)
                {
                    flags = WindowsHelper.FlashWindowFlags.FLASHW_TRAY;
                    if (PdsFrmwk.DataManager.Base.User.Tipo != TipoUtente.Segretaria)
                    {
                        testo = (nrPrescrizioniInAttesa == 1) ? "C'è una prescrizione in attesa!" : String.Format("Ci sono {0} prescrizioni in attesa!", nrPrescrizioniInAttesa.ToString());
                    }
                    else
                    {
                        testo = (nrPrescrizioniInAttesa == 1) ? "C'è una prescrizione da stampare/inviare per e-mail, recuperare dal cloud" : String.Format("Ci sono {0} prescrizioni da stampare/inviare per e-mail, recuperare dal cloud", nrPrescrizioniInAttesa.ToString());
                    }

                    Font fontTitolo = new Font("Segoe UI", 12f, FontStyle.Bold);
                    Font fontTesto = new Font("Segoe UI", 12f, FontStyle.Regular);
                    // The first timing argument depends on _ping_period: with a period of 10000 it
                    // passes 6000. The image is scaled to 36 by 36.
                    Elvetia.PDS.Contract.CommonFeature.NotifyPrescriptionMessase(titolo, testo, (_ping_period - 4000), 3000, fontTitolo, fontTesto, Elvetia.PDS.Framework.Utils.ScaleImage(Framework.Properties.Resources.ricetta, 36, 36));
                }
                else
                    flags = WindowsHelper.FlashWindowFlags.FLASHW_STOP;
                // Reached in both branches; with FLASHW_STOP it ends a flash started by an earlier
                // call.
                WindowsHelper.FlashWindow(this.Handle, flags, 1000, 1000);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        // Prima del 21/09/2016, veniva fatta una seconda query sulla stessa query in base alla data/status
        // basta fare sul datatable un .filtering
        private void LoadPrescriptionListview(bool forceRefresh, DateTime start, DateTime end)
        {
            // threadsafe control change
            Invoke(new MethodInvoker(() =>
            {
                // Metodo chiamato da tipi di query diversi: chiamata da _check pendings + refresh della griglia dopo chiusura ricetta
                // Alla chiusura della prescrizione, forzo il refresh per la query filtrata per assistito, che di fatto la cerca in tutti i pazienti
                //        il legame paziente-modulo è tal per cui nn ci sono problemi, anzi il modulo viene chiuso correttamente dentro jbar
                if (_abortLoadPrescriptionListview) return;

                // Dettaglio sul forceRefresh richiesto dal refresh post chiusura ricetta: quando chiamo forceRefresh
                // verifico andando a leggere la proprietà ForceRefresh del prescriptionitem attualmente caricato.
                if (!forceRefresh) forceRefresh = ucPrescriprion1.ForceRefresh;

                // The whole body runs through Invoke, so it executes on the UI thread, and a
                // caller on another thread blocks until rendering ends. With chk_pending checked,
                // start and end are ignored and only the pending query is used. Otherwise the date
                // range, the secretary flag and the nupd_dgQueryLimit value are passed.
                List<QueueRow> rows;

                // 060219 - se è attivo il check pending, allora scarico solo le ricette in sospeso
                if (chk_pending.Checked)
                    rows = GetPrescriptionsFromDbPending();
                else
                    rows = GetPrescriptionsFromDB(start, end, PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria, (int)nupd_dgQueryLimit.Value); // 190314

                // Se non ci sono dati ritornati, svuoto anche il rowricetta
                if (rows.Count == 0)
                {
                    // Resetting the count to 0 makes sure the next non-empty result is rendered,
                    // because the equal-count shortcut below cannot match it.
                    _numeroTotalePrescizioniEstratte = rows.Count;

                    txt_info.Text = string.Empty;

                    // 120319 - se non ho ne prescrizioni da visualizzare nè niente da stampare, devo pulire anche la textbox della prescrizione attiva
                    ucPrescriprion1.RenderPrescriptions(rows, false, false);
                    // Passing null and an empty pair clears the detail view, so no prescription
                    // from an earlier load stays on screen.
                    ucRicettaAdv1.ShowPrescription(null, new KeyValuePair<string, string>(), PdsFrmwk.DataManager.Base.User.CodiceRegione);
                }
                else
                {
                    // A re-render happens only when the row count changes or a refresh is forced.
                    // For example, 12 rows before and 12 rows now leaves the grid untouched, even
                    // if their contents differ.
                    if (rows.Count == _numeroTotalePrescizioniEstratte && !forceRefresh)
                        return;

                    // Captured before rendering so the same prescription can be selected again
                    // once the grid is rebuilt.
                    QueueRow row_of_pres = ucRicettaAdv1.RowRicetta;

                    try
                    {
                        _numeroTotalePrescizioniEstratte = rows.Count;
                        // Refreshing stays true only during rendering and is reset in finally,
                        // even when rendering throws.
                        ucRicettaAdv1.Refreshing = true;

                        ucPrescriprion1.RenderPrescriptions(rows, rbt_prescriptions_to_show_secretary.Checked, false);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                    finally
                    {
                        ucRicettaAdv1.Refreshing = false;

                        if (rows.Count > 0)
                        {
                            // When nothing was shown before, or on a forced refresh, placeholder
                            // rows are removed and the first remaining row is shown. Otherwise the
                            // previously shown prescription is selected again by its id.
                            if (row_of_pres == null || forceRefresh)
                            {
                                // elimino i placeholder creati per l'ottimizzazione
                                rows.RemoveAll(d => d.PrintBuffer.Equals("PLACE_HOLDER_SAASPE"));
                                ucPrescriprion1.ShowPrescription(rows[0].Id); // panel dinamico spostato su PdsUserControlViewERicette
                            }
                            else
                                Riposiziona_su_ricetta_corrente(row_of_pres.Id);
                        }
                    }
                }

                rows.Clear();
            }));

        }

        /// <summary>
        /// Any exception from ShowPrescription is swallowed, so a failed re-selection leaves the
        /// display as it is without an error.
        /// </summary>
        public void Riposiziona_su_ricetta_corrente(string Id)
        {
            try
            {
                ucPrescriprion1.ShowPrescription(Id);
            }
            catch {
            }
        }

        /// <summary>
        /// cognome + eventuale nome
        /// </summary>
        private string _get_nominativo_paziente_from_id(IdMwPatient IdPaziente)
        {
            // Returns an empty string for a null id, a patient that is not found, or any
            // exception. Otherwise it returns surname and name joined by a space.
            string nominativo = string.Empty;
            if (IdPaziente != null)
            {
                try
                {
                    IPazienteBase paziente = new PazienteBaseAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams())
                        .GetPatientFromId(IdPaziente.IdStr);
                    if (paziente != null)
                    {
                        nominativo = paziente.Cognome + " " + paziente.Nome;
                    }
                }
                catch { }
            }
            return nominativo;
        }

        /// <summary>
        /// wnd title + eventuale nominativo
        /// </summary>
        private string _getWndTitle(IdMwPatient IdPaziente)
        {
            // The base title depends on whether the patient filter is on. The suffix is added only
            // when a name is found: a title "T" and a patient "Surname Name" give "T [Surname
            // Name]". The name lookup runs twice, once for the check and once for the text.
            string ret = _patientMw_filter_enabled ? _wndTitleGsMw : this._wndTitle;
            if (!string.IsNullOrEmpty(_get_nominativo_paziente_from_id(IdPaziente)))
                ret += " [" + _get_nominativo_paziente_from_id(IdPaziente) + "]";
            return ret;
        }

        /// <summary>
        /// Metodo invocato da GestioneStudioLauncher
        /// </summary>
        public bool SelectPatient(string codice)
        {
            // Acts only when the patient filter is enabled. A null or empty code clears the
            // selected patient, which also drops the name from the title. The return value is true
            // in every case.
            if (_patientMw_filter_enabled)
            {
                _selected_patient_id = string.IsNullOrEmpty(codice) ? null : new IdMwPatient(codice);
                this.Text = _getWndTitle(_selected_patient_id);
                this.LoadAndShowPrescriptions(true);
            }
            return true;
        }

        // 280319 - usata da senza cloud (cerco le prescrizioni scaricate e marcate in DB come demat, devo distinguere
        //          le dematerializzate a seconda dello status
        private List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus> get_status_from_check()
        {
            // Statuses used by the local query, based on the filter checkboxes. ReadyForCollaborator is
            // always included, so prepared demat prescriptions stay visible even when "new" is
            // unchecked.
            List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus> ret = new List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus>();

            // The "new" box adds three statuses. For example, with only "new" checked the list is
            // Sent, InWaitingRequest, FailedTransmission and ReadyForCollaborator.
            if (chk_prescrNuove.Checked)
            {
                ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.Sent);
                ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.InWaitingRequest);
                ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.FailedTransmission);
            }

            if (chk_prescrCancellate.Checked)
                ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.Deleted);

            // darò visibilità alle ricette dematerializzate di fascia a anche se è disattivato il checkbox delle nuove
            // [sempre che non siano già state marcate come n.d.s.p., quelle vengono filtrate lato client]
            ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.ReadyForCollaborator);

            if (chk_prescrElaborate.Checked)
                ret.Add(Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.Processed);

            // Even with every box unchecked, the list holds the one status that is always added.
            return ret;
        }

        //' GetList
        //' richiede i dati dal driver server e restituisce una lista di messaggi di coda
        //' 211016 - flag SoloOdierne (viene ignorata quando è attiva la visualizzazione multipaziente, che implica in un certo senso le stesse operazioni)
        private List<QueueRow> GetPrescriptionsFromCloudEX(bool SoloOdierne, bool isSegretaria)
        {
            // Returns an empty list for a secretary with no selected user. Otherwise it uses the
            // selected user, or the logged-in user when nothing is selected.
            List<QueueRow> rows = new List<QueueRow>();
            IdMwUser selected_user = null;

            if (SelectedID == null && PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                return rows;

            selected_user = SelectedID == null ? PdsFrmwk.DataManager.Base.User.IdMw : SelectedID;

            // The ping timer is paused during the cloud request and restarted in finally, so no
            // tick runs while the request is in progress, even when it fails.
            PingTimer_Activity(false);

            try
            {
                // Devo lavorare con lo user corrente, sennò non va in sostituzione medici
                // In un'ottica di ottimizzazione andrebbe letto il valore che arriva alla login e
                // riutilizzato per tutte le richieste
                IUser user = new UserAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams()).GetUserFromId(selected_user.IdStr);

                // Without a subscriber to GetPrescriptionsFromCloud, the method returns an empty
                // list. Raising the event is a synchronous call, so the handler has filled
                // PrescriptionStream by the time it is read below.
                if (GetPrescriptionsFromCloud != null)
                {
                    prescriptionCloudArgs @params = new prescriptionCloudArgs(selected_user, user.RrsnetUsername, user.CodiceFiscale,
                        Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus.Processed);

                    GetPrescriptionsFromCloud(null, @params);

                    string prescriptionStream = @params.PrescriptionStream;
                    if (!String.IsNullOrEmpty(prescriptionStream))
                    {
                        // The stream is decompressed, then parsed as a JSON object whose app_queue
                        // property holds JSON text of its own. That text is parsed a second time
                        // into app_queue records.
                        prescriptionStream = prescriptionStream.UncompressedString();

                        List<app_queue> app_queues = JsonConvert.DeserializeObject<List<app_queue>>((string)JObject.Parse(prescriptionStream)["app_queue"]);

                        foreach (app_queue reader in app_queues)
                            rows.Add(NewRow(reader));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error goes to the debug message manager at SEVERE level and to the log. Rows
                // mapped before the failure are still returned, so the result can be partial.
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(ex.Message, Eu.Teltaza.MilleCommons.Beans.LogLevel.SEVERE, "GetPrescriptionsFromCloudEX");
                logger.Error(ex);
            }
            finally
            {
                PingTimer_Activity(true);
            }

            return rows;
        }

        /// <summary>
        /// Copies an app_queue record field by field into a QueueRow, casting the numeric status to
        /// PrescriptionStatus. Nrbe and PinNrbe are read from the parameter XML in data_ext, which
        /// is decoded once for each of them. Exceptions are rethrown, so in
        /// GetPrescriptionsFromCloudEX one bad record ends the loop with the rows built before it.
        /// </summary>
        private QueueRow NewRow(app_queue reader)
        {
            try
            {
                return new QueueRow()
                {
                    Id = reader.id.ToString(),
                    // valori non chiavi...
                    DataExt = reader.data_ext,
                    DataInt = reader.data_int,
                    PrintBuffer = reader.print_buffer,
                    PatientId = reader.patient_id,
                    PrescriptionId = reader.prescription_id,
                    Status = (Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus)reader.status,
                    Iup = reader.iup,
                    Nre = reader.nre,
                    
                    Nrbe = reader.data_ext.DecodeFromParamsXml().GetParameter("Nrbe"),
                    PinNrbe = reader.data_ext.DecodeFromParamsXml().GetParameter("PinNrbe"),
                    Note = reader.note,
                    DataSetVersion = reader.dataset_version,
                    ProjectName = reader.project_name,
                    DateUpd = reader.date_upd,
                    TimeLast = reader.time_last,
                    ConcessoSSN = reader.concessossn,
                    TitolareCF = reader.titolarecf,
                    TitolareNome = reader.titolarenome,
                    Printed = reader.printed,
                    PrintedBySender = reader.printed_by_sender,
                    SenderId = reader.sender_id,
                    ReceiverId = reader.receiver_id,
                    Info = reader.info
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
