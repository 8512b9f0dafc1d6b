/*
 * Handles the clicks and menu commands of the main prescription form. These pull prescriptions
 * from the cloud for the selected or logged-in user, book or cancel CUP appointments, mark
 * prescriptions as printed, change list filters and dates, and send SMS, mail or NRE output.
 * Several handlers pause the pending-prescription notifications while they work and resume them
 * afterwards, through EnableNotifyPrescriptionsPending or PingTimer_Activity. Most then call
 * LoadAndShowPrescriptions to redraw the list. Cloud downloads raise
 * RetreivePrescriptionsFromCloud or GetPrescriptionsFromCloud once per status, each with the
 * target user's id, RRS username and fiscal code, and then run _check_pendings.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Elvetia.PDS.DematClient;
using System.Linq;
using Elvetia.PDS.Framework.forms;
using System.Xml.Serialization;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Resources;
using MilleBridge.Adapter;

namespace Elvetia.PDS.Framework
{
    using MilleBridge;
    using MilleSMS;
    using PDS.Contract.Firma;
    using System.Diagnostics.Eventing.Reader;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Classe di presentazione del framework, raffigura la pagina principale, da cui si visualizzano/modificano/stampano le prescrizioni ed aprono il resto delle interfacce
    /// </summary>
    public partial class Ricetta : Form
    {
        /// <summary>
        /// Downloads prescriptions from cloud
        /// </summary>
        private void btn_presription_get_from_cloud_Click(object sender, EventArgs e)
        {
            // A secretary acts only for a selected user, so when SelectedID is null there is no
            // target and the click does nothing.
            if (SelectedID == null && PdsFrmwk.DataManager.Base.User.Tipo == Eu.Teltaza.MilleCommons.Beans.TipoUtente.Segretaria)
            {
                return;
            }

            // This call runs before any of the checks below, so it takes effect even when one of
            // them returns early.
            this.disableButtonsWithTimer();

            // Without SSO, the stored RRS credentials of the logged-in user (not of the selected
            // one) are read by ref into the static _rrs_user and _rrs_pwd fields. The cloud check
            // below uses those values.
            if (!this.isSSOActive)
            {
                using (var storage = new MilleDbStorage(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    storage.GetCredenzialiRRSNet(PdsFrmwk.DataManager.Base.User.IdMw.IdStr, ref Ricetta._rrs_user, ref Ricetta._rrs_pwd);
                }
            }

            //-->filter
            var idUser = SelectedID == null ? PdsFrmwk.DataManager.Base.User.IdMw : SelectedID;
            // The combo box entry whose IdMw equals the target id supplies the fiscal code used in
            // the credential check.
            var u = cmb_utenti.Items.Cast<Beans.User>().FirstOrDefault(i => i.IdMw == idUser);

            // This check runs before notifications are paused, so the early return below leaves
            // nothing to restore.
            if (!Utility.SyncTokenJWT.IsCloudUsable(isSSOActive, u.CodiceFiscale, Ricetta._rrs_user, Ricetta._rrs_pwd))
            {
                    TopMostMessageBox.Show("ATTENZIONE: verificare le credenziali inserite per l'accesso alle funzionalità cloud.",
                    "Gestione Studio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // Records that cloud access is not usable with the current credentials.
                _cloudActive = false;
                return;
            }

            // Downloads are refused while a data sync started by the doctor is running; the user
            // must retry after it ends.
            if (PdsFrmwk.DataManager.Base.IsRrsSyncInProgress())
            {
                var msg = "ATTENZIONE Impossibileinviare/recuperare informazioni da cloud Elvetia sino al termine della sincronizzazione dati avviata dal medico.\r\n Riprovare in un secondo momento";

                MessageBox.Show(this, msg, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Paused here and resumed in the finally block at the end, so every path past this
            // point re-enables notifications, including one that throws.
            this.EnableNotifyPrescriptionsPending(false);

            Cursor = Cursors.WaitCursor;
            try
            {
                btn_presription_get_from_cloud.Enabled = false;

                Beans.IUser utente;

                // The user record is read fresh by id through UserAdapter. Its RrsnetUsername and
                // CodiceFiscale go into every event argument below.
                utente = new MilleBridge.Adapter.UserAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams()).GetUserFromId(idUser.IdStr);

                // With no subscriber nothing is downloaded and _check_pendings is skipped, but the
                // list below is still reloaded.
                if (RetreivePrescriptionsFromCloud != null)
                {                    
                    // Each raise asks for one prescription status, with a null sender. Processed
                    // and Deleted are requested whatever the user type.
                    RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                        idUser,
                                                                        utente.RrsnetUsername,
                                                                        utente.CodiceFiscale, 
                                                                        PrescriptionStatus.Processed
                                                                        ));

                    RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                        idUser,
                                                                        utente.RrsnetUsername,
                                                                        utente.CodiceFiscale, 
                                                                        PrescriptionStatus.Deleted
                                                                        ));

                    // Only doctors and secretaries also get the Sent and InWaitingRequest
                    // downloads.
                    if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Medico ||
                    PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                    {
                        RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                           idUser,
                                                                           utente.RrsnetUsername,
                                                                           utente.CodiceFiscale,
                                                                           PrescriptionStatus.Deleted
                                                                           ));

                        RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                           idUser,
                                                                           utente.RrsnetUsername,
                                                                           utente.CodiceFiscale,
                                                                           PrescriptionStatus.Sent
                                                                           ));

                        RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                           idUser,
                                                                           utente.RrsnetUsername,
                                                                           utente.CodiceFiscale,
                                                                           PrescriptionStatus.InWaitingRequest
                                                                           ));
                    }

                    if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                    {
                        RetreivePrescriptionsFromCloud(null, new prescriptionCloudArgs(
                                                                           idUser,
                                                                           utente.RrsnetUsername,
                                                                           utente.CodiceFiscale, 
                                                                           PrescriptionStatus.Deleted
                                                                           ));
                    }

                    // Runs after all the raises, so it sees the result of every status download.
                    // This handler passes true; the single-status handler below passes false.
                    this._check_pendings(true);
                }

                // The disable-timer flag is cleared just for this reload so the list refresh runs
                // now, then restored to its previous value, even when the reload throws. It is not
                // forced back on.
                var _old_disable_timer_activity = disableTimerActive;
                disableTimerActive = false;
                try
                {
                    this.LoadAndShowPrescriptions(true);
                }
                finally
                {
                    disableTimerActive = _old_disable_timer_activity;
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the finally block still restores the
                // cursor, the ping interval and the notifications.
                logger.Error(ex);
            }
            finally
            {
                Cursor = Cursors.Default;
                // The start-up interval PERIODO_INIT makes the next ping tick fire almost at once after the
                // download.
                ping_timer.Interval = PERIODO_INIT;

                this.EnableNotifyPrescriptionsPending(true);
            }
        }

        /// <summary>
        /// Lighter download that asks only for Processed prescriptions through
        /// GetPrescriptionsFromCloud. It makes no credential or sync check, and it stops the ping
        /// timer instead of pausing notifications.
        /// </summary>
        private void _get_presription_from_cloud_Click(object sender, EventArgs e)
        {
            if (SelectedID == null && PdsFrmwk.DataManager.Base.User.Tipo == Eu.Teltaza.MilleCommons.Beans.TipoUtente.Segretaria)
            {
                return;
            }
            var idUser = SelectedID == null ? PdsFrmwk.DataManager.Base.User.IdMw : SelectedID;

            // Stopped before the try and restarted in the finally block, so the timer resumes even
            // if the download throws.
            this.PingTimer_Activity(false);

            try
            {
                Beans.IUser utente;
                utente = new MilleBridge.Adapter.UserAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams()).GetUserFromId(idUser.IdStr);

                if (GetPrescriptionsFromCloud != null)
                {
                    GetPrescriptionsFromCloud(null, new prescriptionCloudArgs(idUser, utente.RrsnetUsername, utente.CodiceFiscale, PrescriptionStatus.Processed));
                    this._check_pendings(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            finally
            {
                // The interval is reset before the timer is reactivated, so the first tick after
                // restart comes after PERIODO_INIT.
                ping_timer.Interval = PERIODO_INIT;
                this.PingTimer_Activity(true);
            }
        }

        private void selezionaCartellaToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.PatientCurrentSet();
        }

        private void oltreCupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CupReservation(false);
        }

        /// <summary>
        /// useCurrentRow picks the prescription open in the editor (ucRicettaAdv1.RowRicetta) as a
        /// one-element list. Otherwise it takes the rows selected in the list; the menu item passes
        /// false.
        /// </summary>
        private void CupReservation(bool useCurrentRow)
        {
            this.EnableNotifyPrescriptionsPending(false);
            try
            {
                // The CUP instance is created on first use from the user's region code and cached
                // on PdsFrmwk. If the factory returns null, no booking happens and no message is
                // shown.
                if (PdsFrmwk.localPrenotazioneCupInstance == null)
                {
                    PdsFrmwk.localPrenotazioneCupInstance = Contract.CommonFeature.GetPrenotazioneCupInstance(PdsFrmwk.DataManager.Base.User.CodiceRegione);
                }

                if (PdsFrmwk.localPrenotazioneCupInstance != null)
                {
                    List<Beans.QueueRow> prescriptions = null;

                    if (useCurrentRow)
                        prescriptions = new List<Beans.QueueRow> { this.ucRicettaAdv1.RowRicetta };
                    else
                    {
                        prescriptions = this.ucPrescriprion1.SelectedPrescriptions();
                    }

                    _OltreCup_SlotManager(PdsFrmwk.localPrenotazioneCupInstance, prescriptions);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Because the exception is swallowed, the re-enable
                // call below still runs.
                logger.Error(ex.Message);
            }
            this.EnableNotifyPrescriptionsPending(true);
        }

        /// <summary>
        /// The selection runs on the UI thread. The button is disabled meanwhile so it cannot be
        /// clicked again, and the status text and cursor are reset afterwards.
        /// </summary>
        private void btn_seleziona_elaborate_Click(object sender, EventArgs e)
        {
            toolStripStatusLabel1.Text = "Seleziona ricette........";
            this.Cursor = Cursors.WaitCursor;

            btn_seleziona.Enabled = false;
            seleziona_ricette(true);
            btn_seleziona.Enabled = true;

            toolStripStatusLabel1.Text = "";
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Only rows that are Processed and not yet printed are flagged and saved. For example, a
        /// selection of three rows (one Processed and unprinted, one Processed and printed, one
        /// Deleted) leads to a single dao.Update.
        /// </summary>
        private void marksAsPrinted()
        {
            this.EnableNotifyPrescriptionsPending(false);

            List<Beans.QueueRow> prescriptions = ucPrescriprion1.SelectedPrescriptions();
            // An empty selection ends here. There is no finally block, so this branch re-enables
            // notifications itself before returning.
            if (prescriptions.Count == 0)
            {
                MessageBox.Show(this, "Non è stata selezionata nessuna prescrizione valida per l'operazione richiesta", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.EnableNotifyPrescriptionsPending(true);
                return;
            }

            // One DAO is used for all the updates and is disposed before the list reload, so the
            // reload reads the saved Printed flags.
            using (var dao = new MilleBridge.Queue.AdoQueueDao(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                foreach (var queue_row in prescriptions)
                {
                    if (queue_row.Status == PrescriptionStatus.Processed && !queue_row.Printed)
                    {
                        queue_row.Printed = true;
                        dao.Update(queue_row);
                    }
                }
            }

            LoadAndShowPrescriptions(true);
            this.EnableNotifyPrescriptionsPending(true);
        }

        private void marksAsPrintedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.marksAsPrinted();
        }

        /// <summary>
        /// While pending-only is checked, the status checkboxes and the date picker are disabled.
        /// The choice is saved to preferences right away, before the list reloads.
        /// </summary>
        private void chk_pending_CheckedChanged(object sender, EventArgs e)
        {
            this.chk_prescrNuove.Enabled = !chk_pending.Checked;
            this.chk_prescrElaborate.Enabled = !chk_pending.Checked;
            this.chk_prescrCancellate.Enabled = !chk_pending.Checked;
            this.btn_DataPicker.Enabled = !chk_pending.Checked;

            PdsPreferences.Current.CheckPending = chk_pending.Checked;
            PdsPreferences.Current.Save();
            this.Cursor = Cursors.WaitCursor;

            this.LoadAndShowPrescriptions(false);

            this.Cursor = Cursors.Default;
        }

        private void rbt_prescriptions_to_show_secretary_CheckedChanged(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            this.LoadAndShowPrescriptions(true);

            this.Cursor = Cursors.Default;
        }

        private void btn_DataPicker_Click(object sender, EventArgs e)
        {
            _show_MonthCalendar();
        }

        private void toolStripMenuDatePickerGoToDay_Click(object sender, EventArgs e)
        {
            // Sets the date span to a single day, today to today, and shows that date in short
            // form on the picker button.
            var today = DateTime.Now.Date;

            _pdSpam = new PrescriptionsDateSpam(today, today);
            this.btn_DataPicker.Text = today.ToShortDateString();

            this.Cursor = Cursors.WaitCursor;
            this.LoadAndShowPrescriptions(true);
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Uses the same lazily created, region-based CUP instance as CupReservation, and skips the
        /// cancellation if none can be created.
        /// </summary>
        private void annullaPrenotazioneCupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.EnableNotifyPrescriptionsPending(false);

            try
            {
                if (PdsFrmwk.localPrenotazioneCupInstance == null)
                {
                    PdsFrmwk.localPrenotazioneCupInstance = Contract.CommonFeature.GetPrenotazioneCupInstance(PdsFrmwk.DataManager.Base.User.CodiceRegione);
                }

                if (PdsFrmwk.localPrenotazioneCupInstance != null)
                {
                    _CUP_Cancellation(PdsFrmwk.localPrenotazioneCupInstance);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }

            this.EnableNotifyPrescriptionsPending(true);
        }

        /// <summary>
        /// After a resize, the list scrolls back to the prescription open in the editor, if there
        /// is one.
        /// </summary>
        private void Ricetta_Resize(object sender, System.EventArgs e)
        {
            if (!String.IsNullOrEmpty(this.ucRicettaAdv1.PrescriptionId))
                this.Riposiziona_su_ricetta_corrente(this.ucRicettaAdv1.PrescriptionId);
        }

        /// <summary>
        /// The item can only switch the filter on: when it is already checked the click returns, so
        /// this handler never turns the patient filter off.
        /// </summary>
        private void attivaFiltroPazienteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.attivaFiltroPazienteToolStripMenuItem.Checked)
                return;

            this.attivaFiltroPazienteToolStripMenuItem.Checked = !this.attivaFiltroPazienteToolStripMenuItem.Checked;
            this._patientMw_filter_enabled = this.attivaFiltroPazienteToolStripMenuItem.Checked;

            // The window title is rebuilt from the selected patient id so that it reflects the
            // filter state just set.
            this.Text = this._getWndTitle(this._selected_patient_id);

            this.LoadAndShowPrescriptions(false);
        }

        /// <summary>
        /// _send_sms reports through its out parameter whether anything changed, and the list is
        /// reloaded only then. The mail and NRE handlers below follow the same pattern.
        /// </summary>
        private void inviaSmsPerPromemoriaSelezionatiToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool reloadPrescriptions;

            _send_sms(out reloadPrescriptions);

            if (reloadPrescriptions)
            {
                this.LoadAndShowPrescriptions(true);
            }
        }

        private void mnuMailConPromemoriaInChiaro_Click(object sender, EventArgs e)
        {
            // The checked state is stored as the string form of the bool (Convert.ToString gives
            // "True" or "False") under the option key mail_promemoria_in_chiaro for the logged-in
            // user.
            using (var storage = new MilleDbStorage(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                storage.SetUserOpzioni_WithRes(PdsFrmwk.DataManager.Base.User.IdMw.IdStr, Convert.ToString(mnuMailConPromemoriaInChiaro.Checked), "mail_promemoria_in_chiaro");
            }
        }

        private void menuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void inviaNREPerMailPerRicetteSelezionateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool reloadPrescriptions;

            _send_mail(out reloadPrescriptions, "2.7");

            if (reloadPrescriptions)
            {
                this.LoadAndShowPrescriptions(true);
            }
        }

        private void stampaNREPerRicetteSelezionateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool reloadPrescriptions;

            _stampaNRE(out reloadPrescriptions);

            if (reloadPrescriptions)
            {
                this.LoadAndShowPrescriptions(true);
            }
        }

        private void firmaFasciaCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the signature setup as a modal dialog for the logged-in user's id.
            ConfiguraFirma cf = new ConfiguraFirma(PdsFrmwk.DataManager.Base.User.IdMw.IdStr);
            cf.ShowDialog();
        }

        private void ucRicettaAdv1_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Called from another thread, Dispose re-runs itself on the UI thread through Invoke and
        /// returns, so the disposal body only runs on the thread that owns the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { Dispose(disposing); });
                return;
            }

            // consente la Dispose solo se la form è aperta
            if (this.IsHandleCreated)
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        // Background workers are finalized before the container is disposed, and
                        // only when the components container exists.
                        this.FinalizeBackgoundWorkers();
                        components.Dispose();
                    }
                }
            }

            // Runs on every UI-thread call, whether or not the handle was created.
            base.Dispose(disposing);
        }
    }
}
