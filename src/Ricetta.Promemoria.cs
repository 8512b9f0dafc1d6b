/*
 * Runs the send and print actions of the prescription form. These are SMS, email and print for the
 * rows checked in the ucPrescriprion1 grid, and email, portal send and print for the single row
 * shown in ucRicettaAdv1. The three grid methods share one pattern: filter the checked rows by
 * status, dataset version and region settings, group the survivors by patient, then call the
 * matching _commonFeature method once per loaded patient with all that patient's row ids. Their
 * out flag tells the caller to reload the grid. The email paths move a row to a target dataset
 * version before sending, and set it back from the row's own values when nothing goes out or an
 * exception occurs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Beans;
using System.Data;
using MilleBridge.Queue;
using MillePDF;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework.forms;
using Elvetia.PDS.Gate;
using System.Windows.Forms.VisualStyles;
using log4net;
using DAO.Millewin;
using Beans.Commons;
using System.Security.Policy;
using Utility;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json.Linq;

namespace Elvetia.PDS.Framework {
    public partial class Ricetta : Form {

        /// <summary>
        /// Sends one SMS per patient, covering every qualifying checked row of that patient. A row
        /// qualifies only if it is Processed, its dataset starts with "2.", and its
        /// Stampa_facsimile parameter is not "true". For example, checking three rows where one is
        /// 3.x and one is a facsimile leaves one row queued and num_no_nre at 1.
        /// reloadPrescriptions becomes true as soon as any patient is sent and stays true even if a
        /// later patient throws.
        /// </summary>
        void _send_sms(out bool reloadPrescriptions) {

            List<Beans.QueueRow> queue_prescriptions = new List<Beans.QueueRow>();
            // Patient ids in first-seen order without duplicates; this list drives the per-patient
            // loop, so patients are handled in the order their first row appears in the selection.
            List<string> queue_patient = new List<string>();

            this.Cursor = Cursors.WaitCursor;
            reloadPrescriptions = false;

            try {
                toolStripStatusLabel1.Text = "Invio sms in corso......";
                List<Beans.QueueRow> selected_prescriptions = ucPrescriprion1.SelectedPrescriptions();

                int num_no_nre = 0;
                if (selected_prescriptions.Count > 0) {
                    foreach (Beans.QueueRow g in selected_prescriptions) {
                        // Rows failing the status or version test are skipped without counting, so
                        // on their own they only produce the generic warning wording.
                        if (g.Status == PrescriptionStatus.Processed && g.DataSetVersion.StartsWith("2.")) {
                            Dictionary<string, QueueParameter> parameters = g.DataExt.DecodeParameters();
                            // A missing parameter gives null through the null-conditional chain,
                            // and "true".Equals(null) is false, so such a row is kept.
                            string no_nre = parameters.GetParameter("Stampa_facsimile")?.Trim()?.ToLower();
                            if ("true".Equals(no_nre)) {
                                num_no_nre++;
                                continue;
                            }

                            queue_prescriptions.Add(g);
                            if (!queue_patient.Contains(g.PatientId)) {
                                queue_patient.Add(g.PatientId);
                            }
                        }
                    }
                }

                // The counts differ whenever any checked row was skipped; the NRE-specific wording
                // is picked when at least one skip came from the facsimile flag.
                if (selected_prescriptions.Count != queue_prescriptions.Count) {
                    TopMostMessageBox.Show(num_no_nre > 0 ? "Non tutte le prescrizioni selezionate sono valide per l'invio dell'NRE per SMS." : "Non tutte le prescrizioni selezionate sono valide per l'invio per SMS.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                queue_prescriptions.OrderBy(o => o.PatientId);

                foreach (var patient_id in queue_patient) {
                    string mobilenumber = string.Empty;

                    // queue_patient and queue_prescriptions are filled together, so every patient
                    // id here matches at least one row and the Count test is only a guard.
                    var rx_list = queue_prescriptions.FindAll((el) => { return el.PatientId.Equals(patient_id); });
                    if (rx_list.Count > 0) {

                        List<string> ids = new List<string>();
                        foreach (var rx in rx_list) {
                            ids.Add(rx.Id);

                            // Only the first non-empty SMS_number among the patient's rows is
                            // kept; numbers on later rows are ignored.
                            if (string.IsNullOrEmpty(mobilenumber)) {
                                mobilenumber = rx.DataExt.DecodeParameters().GetParameter("SMS_number");
                            }
                        }

                        Paziente paziente = PdsFrmwk.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded());
                        // Patients that cannot be loaded are skipped, as in _send_mail.
                        if (paziente == null) {
                            continue;
                        }
                        // Only the exact string "yes" selects the recipient lookup; this call
                        // passes null as the region argument, while _send_mail passes the user's
                        // CodiceRegione.
                        if ("yes".Equals(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_gestione_destinatari_sms", null))) {

                            // The lookup key is built from the first row's IdAssistitoMw and
                            // IdImpegnativaMw, and the number gathered from the rows is passed in
                            // as the starting value.
                            Dictionary<string, QueueParameter> parameters = rx_list.First().DataExt.DecodeParameters();
                            // A false result skips only this patient: nothing is sent and the
                            // reload flag is untouched, but the loop goes on with the next
                            // patient.
                            if (!DAO.Millewin.DaoTools.GetSmsNumber(PdsFrmwk.DataManager.Base.GeneraPublImpegnativaString(IdMwPatient.GetIdMw(parameters.GetParameter("IdAssistitoMw")), parameters.GetParameter("IdImpegnativaMw")),
                                 DAO.Millewin.DaoTools.Silent.Yes, true, out string outputMobileNumber, mobilenumber)) {

                                // annullato dall'utente (o errore) --> continue
                                continue;
                            }
                            mobilenumber = outputMobileNumber;

                        } else {

                            // The patient's stored mobile number is used only when no row carried
                            // SMS_number.
                            mobilenumber = string.IsNullOrEmpty(mobilenumber) ? paziente.Cellulare : mobilenumber;
                            // The same dialog class serves mail and SMS through enFrmNetType. On
                            // OK its email_address property holds the number the user confirmed;
                            // on any other result the patient is skipped.
                            using (frmNetServiceGui dialog = new frmNetServiceGui(mobilenumber, paziente.Cognome + " " + paziente.Nome, enFrmNetType.sms)) {

                                // Owning the dialog by the parent form and making it TopMost keeps
                                // the modal prompt above the prescription window.
                                dialog.Owner = this.ParentForm;
                                dialog.TopMost = true;
                                dialog.ShowDialog();
                                dialog.BringToFront();
                                if (dialog.DialogResult == DialogResult.OK) {
                                    mobilenumber = dialog.email_address;
                                } else {
                                    continue;
                                }

                            }
                        }

                        // send sms
                        _commonFeature.Send_sms_do(patient_id, mobilenumber, ids);

                        // reload grid
                        reloadPrescriptions = true;
                        // One confirmation per patient sent, so rows for three patients can
                        // produce up to three message boxes.
                        TopMostMessageBox.Show("NRE inviato correttamente per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                // unchecked all
                ucPrescriprion1.UncheckPrescriptions();
            } catch (System.Exception ex) {
                // Any exception ends the loop for the remaining patients, and the grid is not
                // unchecked because that call sits inside the try. An SmsException with a
                // non-empty UserMessage replaces this default text.
                string msg = "Invio SMS fallito.";

                logger.Error(this, ex);
                if (ex is MilleSMS.SmsException) {
                    MilleSMS.SmsException me = ex as MilleSMS.SmsException;
                    if (!string.IsNullOrEmpty(me.UserMessage)) {
                        msg = me.UserMessage;
                    }
                }
                TopMostMessageBox.Show(msg, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);

            } finally {
                // Runs on every exit path, whether the loop completed, patients were skipped or an
                // exception escaped.
                toolStripStatusLabel1.Text = "";

                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Emails every qualifying checked row, grouped by patient, and moves each row to
        /// datasetVersion just before its patient's mail goes out. Rows must be Processed with a
        /// 2.x or 3.x dataset. Facsimile rows are excluded only when datasetVersion is "2.7". Rows
        /// whose ConcessoSSN is not true need a region setting whose key depends on datasetVersion
        /// and on whether both Nre and Nrbe are blank.
        /// </summary>
        void _send_mail(out bool reloadPrescriptions, string datasetVersion) {
            List<Beans.QueueRow> queue_prescriptions = new List<Beans.QueueRow>();
            List<string> queue_patient = new List<string>();

            this.Cursor = Cursors.WaitCursor;
            reloadPrescriptions = false;
            // Holds the rows of the patient currently in flight whose status was already moved; it
            // is cleared after each successful send, so the catch block restores only that
            // patient's rows.
            List<Beans.QueueRow> sended_rows = new List<QueueRow>();

            try {
                toolStripStatusLabel1.Text = "Invio mail in corso......";
                List<Beans.QueueRow> selected_prescriptions = ucPrescriprion1.SelectedPrescriptions();
                int num_no_nre = 0;
                if (selected_prescriptions.Count > 0) {
                    foreach (Beans.QueueRow p in selected_prescriptions) {
                        if (p.Status != PrescriptionStatus.Processed) {
                            continue;
                        } else if (!p.DataSetVersion.StartsWith("2.") && !p.DataSetVersion.StartsWith("3.")) {
                            continue;
                        }

                        Dictionary<string, QueueParameter> parameters = p.DataExt.DecodeParameters();
                        string no_nre = parameters.GetParameter("Stampa_facsimile")?.Trim()?.ToLower();
                        // For any datasetVersion other than "2.7", facsimile rows are not counted
                        // here and go through the checks below like any other row.
                        if ("true".Equals(no_nre) && "2.7".Equals(datasetVersion)) {
                            num_no_nre++;
                            continue;
                        }

                        // gestire fascia c farmaceutica STP-585
                        if (!GenericUtils.string2logic(p.ConcessoSSN)) {
                            // True only when both Nre and Nrbe are null or whitespace; if either
                            // is present, the dematerializzata key is chosen.
                            bool nre_empty = string.IsNullOrWhiteSpace(p.Nre) && string.IsNullOrWhiteSpace(p.Nrbe);
                            bool enabled = false;
                            // For datasetVersion values other than "2.7" and "2.3", enabled stays
                            // false, so every non-SSN row is skipped.
                            if (datasetVersion == "2.7") {
                                string key = nre_empty ? "DEMAT_attiva_fascia_c_farmaceutica_email_solo_nre" : "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email_solo_nre";
                                object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                                // A missing setting counts as "no". For example, with
                                // datasetVersion "2.3", ConcessoSSN "no" and an Nre present, a
                                // region without
                                // DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email leaves
                                // the row out.
                                enabled = GenericUtils.string2logic(res == null ? "no" : res.ToString());
                            } else if (datasetVersion == "2.3") {
                                string key = nre_empty ? "DEMAT_attiva_fascia_c_farmaceutica_email" : "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email";
                                object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                                enabled = GenericUtils.string2logic(res == null ? "no" : res.ToString());
                            }

                            if (!enabled) {
                                continue;
                            }
                        }

                        queue_prescriptions.Add(p);
                        if (!queue_patient.Contains(p.PatientId)) {
                            queue_patient.Add(p.PatientId);
                        }

                    }
                }

                if (selected_prescriptions.Count != queue_prescriptions.Count) {
                    TopMostMessageBox.Show(num_no_nre > 0 ? "Non tutte le prescrizioni selezionate sono valide per l'invio dell'NRE per email." : "Non tutte le prescrizioni selezionate sono valide per l'invio per email.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                queue_prescriptions.OrderBy(o => o.PatientId);

                foreach (string patient_id in queue_patient) {

                    var el_list = queue_prescriptions.FindAll((el) => { return el.PatientId.Equals(patient_id); });

                    if (el_list.Count > 0) {

                        List<string> ids = new List<string>();

                        foreach (var item in el_list) {
                            ids.Add(item.Id);
                        }

                        // q.id = prescriction id
                        Paziente paziente = PdsFrmwk.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded());
                        // Patients that cannot be loaded are skipped silently.
                        if (paziente != null) {
                            // Unlike _send_sms, this setting is read for the user's CodiceRegione.
                            if ("yes".Equals(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_gestione_destinatari_email", PdsFrmwk.DataManager.Base.User.CodiceRegione))) {

                                Dictionary<string, QueueParameter> parameters = el_list.First().DataExt.DecodeParameters();
                                // The first row supplies the lookup ids and the starting
                                // EMAIL_address. A false result skips this patient before any
                                // status change, so there is nothing to restore.
                                if (!DAO.Millewin.DaoTools.GetEmailAddress(PdsFrmwk.DataManager.Base.GeneraPublImpegnativaString(IdMwPatient.GetIdMw(parameters.GetParameter("IdAssistitoMw")), parameters.GetParameter("IdImpegnativaMw")),
                                 DAO.Millewin.DaoTools.Silent.Yes, true, out string outputEmail, el_list.First().DataExt.DecodeParameters().GetParameter("EMAIL_address"))) {

                                    // annullato dall'utente (o errore) --> continue
                                    continue;
                                }
                                // The chosen address is kept on the loaded Paziente object and is
                                // what Send_mail_do receives below.
                                paziente.Email = outputEmail;

                            } else {

                                // The dialog is pre-filled with the patient's stored email.
                                // Cancelling skips the patient before any row is adjusted.
                                using (frmNetServiceGui dialog = new frmNetServiceGui(paziente.Email, paziente.Cognome + " " + paziente.Nome, enFrmNetType.mail)) {
                                    dialog.Owner = this.ParentForm;
                                    dialog.TopMost = true;
                                    dialog.ShowDialog();
                                    dialog.BringToFront();
                                    if (dialog.DialogResult == DialogResult.OK) {
                                        paziente.Email = dialog.email_address;
                                    } else {
                                        continue;
                                    }
                                }
                            }

                            // Each row is recorded before its status is moved, so an exception
                            // from adjust_status_and_dataset or from Send_mail_do still lets the
                            // catch block restore it.
                            foreach (var item in el_list) {
                                sended_rows.Add(item);

                                // Adjust stato della ricetta da inviare
                                _commonFeature.adjust_status_and_dataset(item.Id, datasetVersion, item.Printed);
                            }

                            // Manda email
                            _commonFeature.Send_mail_do(patient_id, paziente.Email, ids);
                            // Sent: these rows are no longer set back if a later patient fails.
                            sended_rows.Clear();

                            // reload grid
                            reloadPrescriptions = true;
                            // One confirmation per patient mailed.
                            TopMostMessageBox.Show("Promemoria inviato correttamente per " + paziente.Cognome + " " + paziente.Nome, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }

                // unchecked all
                ucPrescriprion1.UncheckPrescriptions();
            } catch (System.Exception ex) {

                // Every row left in sended_rows had its status and dataset moved to the requested
                // version but its mail did not go out; on any exception they are set back to their
                // own DataSetVersion and Printed values.
                foreach (Beans.QueueRow q in sended_rows) {
                    // Values come from the in-memory row read before the change. Rows of patients
                    // already mailed were cleared from the list, so they keep the new version.
                    // Remaining patients are not processed.
                    _commonFeature.adjust_status_and_dataset(q.Id, q.DataSetVersion, q.Printed);
                }

                logger.Error(this, ex);
                // Shows the raw exception text; unlike the SMS path there is no special user
                // message.
                MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);

            } finally {
                toolStripStatusLabel1.Text = "";
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Prints the NRE for every qualifying checked row, one Stampa_nre_do call per loaded
        /// patient with all that patient's ids. The filter matches _send_mail without the facsimile
        /// test. Non-SSN rows are always checked against the "_email_solo_nre" pair of keys. There
        /// is no recipient dialog and no status change here.
        /// </summary>
        void _stampaNRE(out bool reloadPrescriptions) {

            List<Beans.QueueRow> queue_prescriptions = new List<Beans.QueueRow>();
            List<string> queue_patient = new List<string>();

            this.Cursor = Cursors.WaitCursor;
            reloadPrescriptions = false;
            try {
                toolStripStatusLabel1.Text = "Stampa in corso......";
                List<Beans.QueueRow> selected_prescriptions = ucPrescriprion1.SelectedPrescriptions();
                if (selected_prescriptions.Count > 0) {
                    foreach (Beans.QueueRow p in selected_prescriptions) {
                        if (p.Status != PrescriptionStatus.Processed) {
                            continue;
                        } else if (!p.DataSetVersion.StartsWith("2.") && !p.DataSetVersion.StartsWith("3.")) {
                            continue;
                        }

                        // gestire fascia c farmaceutica STP-585
                        if (!GenericUtils.string2logic(p.ConcessoSSN)) {
                            // Example: ConcessoSSN "no", Nre blank and Nrbe blank selects
                            // DEMAT_attiva_fascia_c_farmaceutica_email_solo_nre; any non-blank
                            // number selects the dematerializzata variant.
                            bool nre_empty = string.IsNullOrWhiteSpace(p.Nre) && string.IsNullOrWhiteSpace(p.Nrbe);
                            string key = nre_empty ? "DEMAT_attiva_fascia_c_farmaceutica_email_solo_nre" : "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email_solo_nre";
                            object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                            if (!GenericUtils.string2logic(res == null ? "no" : res.ToString())) {
                                continue;
                            }
                        }

                        queue_prescriptions.Add(p);
                        if (!queue_patient.Contains(p.PatientId)) {
                            queue_patient.Add(p.PatientId);
                        }
                    }
                }

                // This message has no facsimile variant, since facsimile rows are not filtered
                // here.
                if (selected_prescriptions.Count != queue_prescriptions.Count) {
                    TopMostMessageBox.Show("Non tutte le prescrizioni selezionate sono valide per la stampa.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                queue_prescriptions.OrderBy(o => o.PatientId);

                foreach (string patient_id in queue_patient) {
                    var q_list = queue_prescriptions.FindAll((el) => { return el.PatientId.Equals(patient_id); });
                    if (q_list.Count > 0) {
                        List<string> ids = new List<string>();
                        foreach (var q in q_list) {
                            ids.Add(q.Id);
                        }

                        // q.id = prescription id
                        if (PdsFrmwk.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded()) != null) {
                            // The loaded patient is only checked for existence; patient_id and the
                            // row ids are what the print call receives.
                            _commonFeature.Stampa_nre_do(patient_id, ids);

                            // reload grid
                            reloadPrescriptions = true;
                        }
                    }
                }

                // unchecked all
                ucPrescriprion1.UncheckPrescriptions();
            } catch (System.Exception ex) {
                logger.Error(this, ex);
                MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);

            } finally {
                toolStripStatusLabel1.Text = "";
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// The fascia check reads the row shown in ucRicettaAdv1, while the send uses the patientId
        /// and prescriptionIdMw passed in by the caller. Non-SSN rows need their own pair of region
        /// keys, chosen by whether both Nre and Nrbe are blank.
        /// </summary>
        void _send_document_to_millebook(string patientId, string prescriptionIdMw, out bool reloadPrescriptions) {
            this.Cursor = Cursors.WaitCursor;
            reloadPrescriptions = false;
            try {

                QueueRow ricetta = ucRicettaAdv1.RowRicetta;
                // gestire fascia c farmaceutica STP-585
                if (!GenericUtils.string2logic(ricetta.ConcessoSSN)) {
                    bool nre_empty = string.IsNullOrWhiteSpace(ricetta.Nre) && string.IsNullOrWhiteSpace(ricetta.Nrbe);
                    string key = nre_empty ? "DEMAT_attiva_fascia_c_farmaceutica_millebook" : "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_millebook";
                    object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                    if (!GenericUtils.string2logic(res == null ? "no" : res.ToString())) {
                        TopMostMessageBox.Show("La prescrizione selezionata non è valida per l'invio a MilleBook.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Returning inside the try still runs the finally block, which unchecks
                        // the grid and restores the cursor; reloadPrescriptions stays false.
                        return;
                    }
                }

                // prescriptionIdMw
                _commonFeature.SendDocumentToMilleBook(patientId, prescriptionIdMw);

                // reload grid
                reloadPrescriptions = true;
                // Reached only after the send call returns without throwing.
                TopMostMessageBox.Show("Prescrizione inviata correttamente al portale milleBook", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (System.Exception ex) {

                // Messages containing "arruolato" are shown as they are; any other failure gets a
                // generic prefix. The exception is logged after the message box in both cases.
                if (ex.Message.Contains("arruolato")) {
                    TopMostMessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    TopMostMessageBox.Show("Errore imprevisto nell'invio del promemoria al portale MilleBook" + Environment.NewLine + ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                logger.Error(ex);
            } finally {
                // Runs on every exit path, including the early return.
                ucPrescriprion1.UncheckPrescriptions();
                this.Cursor = Cursors.Default;
            }
        }

        #region ucRicetta1 event

        private void ucRicettaAdv1_OnPrescriptionMilleBook(object sender, prescriptionArgs e) {
            bool reloadPrescriptions = false;
            // The grid is reloaded only when the send returned normally; after a rejection or
            // failure it is only unchecked.
            _send_document_to_millebook(e.PatientId, e.PrescriptionId, out reloadPrescriptions);
            ucPrescriprion1.UncheckPrescriptions();
            if (reloadPrescriptions) {
                LoadAndShowPrescriptions(true);
            }
        }

        /// <summary>
        /// The UI is disabled before the check; the early return enables btn_aggiorna again and
        /// clears the status text, as the end of the handler does.
        /// </summary>
        private void ucRicettaAdv1_OnPrescriptionMail(object sender, EventHandler e) {

            // CR4.13 - gestione pulsanti con timer
            disableButtonsWithTimer();
            // Buttons are disabled and the cursor and status set before the check, so every exit
            // path below has to restore them by hand.
            bool reloadPrescriptions = false;
            btn_aggiorna.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            toolStripStatusLabel1.Text = "Invio mail in corso......";

            // gestire fascia c farmaceutica STP-585
            QueueRow ricetta = ucRicettaAdv1.RowRicetta;
            // This check runs outside the try, so an exception from reading the setting is not
            // caught by this handler.
            if (!GenericUtils.string2logic(ricetta.ConcessoSSN)) {
                bool nre_empty = string.IsNullOrWhiteSpace(ricetta.Nre) && string.IsNullOrWhiteSpace(ricetta.Nrbe);
                string key = nre_empty ? "DEMAT_attiva_fascia_c_farmaceutica_email" : "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email";
                object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                if (!GenericUtils.string2logic(res == null ? "no" : res.ToString())) {
                    MessageBox.Show("La prescrizione selezionata non è valida per l'invio per email.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    btn_aggiorna.Enabled = true;
                    toolStripStatusLabel1.Text = "";
                    this.Cursor = Cursors.Default;
                    return;
                }
            }

            try {
                // Example: ConcessoSSN "NO" with Nre "" and Nrbe null gives "3.3"; ConcessoSSN
                // "si", or any present number, gives "2.3". The comparison is case-insensitive
                // through ToLower.
                bool ssn_no_nre = ricetta.ConcessoSSN.ToLower().Equals("no") && string.IsNullOrWhiteSpace(ricetta.Nre) && string.IsNullOrWhiteSpace(ricetta.Nrbe);
                string datasetVersion = ssn_no_nre ? "3.3" : "2.3";

                // The row is moved to the target version before the send so the send sees it that
                // way. Restore values come from ricetta, which still holds the row's earlier
                // DataSetVersion and Printed.
                _commonFeature.adjust_status_and_dataset(ricetta.Id, datasetVersion, ricetta.Printed);
                _send_mail_for_selected_item(out reloadPrescriptions);
                // Nothing sent (dialog cancelled, no patient): the row gets its status back.
                if (!reloadPrescriptions)
                    _commonFeature.adjust_status_and_dataset(ricetta.Id, ricetta.DataSetVersion, ricetta.Printed);
            } catch (System.Exception ex) {
                // se errore reimposta status
                _commonFeature.adjust_status_and_dataset(ricetta.Id, ricetta.DataSetVersion, ricetta.Printed);

                logger.Error(this, ex);
                MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // unchecked all
            ucPrescriprion1.UncheckPrescriptions();
            // Reload only after a successful send; a restored row keeps its grid display until the
            // next refresh.
            if (reloadPrescriptions) {
                LoadAndShowPrescriptions(true);
            }

            // There is no finally block; these lines run because the catch block above absorbs
            // every exception.
            btn_aggiorna.Enabled = true;
            toolStripStatusLabel1.Text = "";
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Variant of the single-row mail that always targets dataset "2.7". Non-SSN rows are
        /// checked against one key whatever the Nre and Nrbe values. The UI is restored by hand on
        /// the early return and at the end, as in the plain mail handler.
        /// </summary>
        private void ucRicettaAdv1_OnPrescriptionMailNRE(object sender, EventHandler e) {

            // CR4.13 - gestione pulsanti con timer
            disableButtonsWithTimer();
            bool reloadPrescriptions = false;
            btn_aggiorna.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            toolStripStatusLabel1.Text = "Invio mail in corso......";

            // gestire fascia c farmaceutica STP-585
            QueueRow ricetta = ucRicettaAdv1.RowRicetta;
            if (!GenericUtils.string2logic(ricetta.ConcessoSSN)) {
                string key = "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_email_solo_nre";
                object res = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", key, PdsFrmwk.DataManager.Base.User.CodiceRegione);
                if (!GenericUtils.string2logic(res == null ? "no" : res.ToString())) {
                    MessageBox.Show("La prescrizione selezionata non è valida per l'invio NRE per email.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    btn_aggiorna.Enabled = true;
                    toolStripStatusLabel1.Text = "";
                    this.Cursor = Cursors.Default;
                    return;
                }
            }

            try {
                // A missing setting reads as "no" above, so only non-SSN rows with that key
                // enabled reach this change to "2.7".
                _commonFeature.adjust_status_and_dataset(ricetta.Id, "2.7", ricetta.Printed);
                _send_mail_for_selected_item(out reloadPrescriptions);
                // Nothing sent (dialog cancelled, no patient): the row gets its status back.
                if (!reloadPrescriptions)
                    _commonFeature.adjust_status_and_dataset(ricetta.Id, ricetta.DataSetVersion, ricetta.Printed);
            } catch (System.Exception ex) {
                // se errore reimposta status
                _commonFeature.adjust_status_and_dataset(ricetta.Id, ricetta.DataSetVersion, ricetta.Printed);

                logger.Error(this, ex);
                MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // unchecked all
            ucPrescriprion1.UncheckPrescriptions();
            if (reloadPrescriptions) {
                LoadAndShowPrescriptions(true);
            }

            btn_aggiorna.Enabled = true;
            toolStripStatusLabel1.Text = "";
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// GetPrintStream splits the print buffer into a key and a value. The first three
        /// characters of the value are dropped before DecodeFrom64, and the result is written as
        /// RTF text. An empty file name or a cancelled dialog writes nothing; any failure,
        /// including decoding, is shown in a message box.
        /// </summary>
        void _saveRtfPrescription(string printBuffer) {
            try {
                KeyValuePair<string, string> streamKeyValue = GenericUtils.GetPrintStream(printBuffer);

                string sRtf = streamKeyValue.Value.Substring(3).DecodeFrom64();
                using (SaveFileDialog saveFileDialog = new SaveFileDialog()) {
                    saveFileDialog.Filter = "RTF Files (*.rtf)|*.rtf";
                    saveFileDialog.Title = "Save Rtf File";
                    if (saveFileDialog.ShowDialog() == DialogResult.OK && saveFileDialog.FileName.Length > 0) {
                        // The parameterless UTF8Encoding writes no byte order mark, and append is
                        // false, so an existing file is overwritten.
                        UTF8Encoding encoding = new UTF8Encoding();
                        StreamWriter sw = new StreamWriter(saveFileDialog.FileName, false, encoding);
                        sw.Write(sRtf);
                        sw.Close();
                    }
                }
            } catch (System.Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Static so it can be used without a form instance. The PDF bytes go to
        /// PdfRenderEngine.SaveToFile with an empty second argument, and any exception is shown in
        /// a message box.
        /// </summary>
        public static void _savePrescription(byte[] bitmapData) {
            try {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = "Save Pdf File";
                saveFileDialog.Filter = "PDF files|*.pdf";
                saveFileDialog.RestoreDirectory = true;
                if (saveFileDialog.ShowDialog() == DialogResult.OK) {

                    using (PdfRenderEngine render = new PdfRenderEngine()) {
                        render.SaveToFile(bitmapData, "", saveFileDialog.FileName);
                    }
                }
            } catch (System.Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

        // [BUG-11218] Stampa da anteprima: se abilitato il processo del piano cure rimaneva in stato da presentare.
        private void printPdfPrescription(string pdfFileName, byte[] bitmapData) {
            // Printing always happens first. In viewer mode the method returns before the database
            // and the grid are touched. Otherwise it marks the row shown in ucRicettaAdv1 as
            // printed and reloads the grid.
            try {
                printPdfPrescriptionCore(pdfFileName, bitmapData, PdsFrmwk.DataManager.Base.User.IdMw, PdsFrmwk.DataManager.Base);

                // 2015/03/18 - Se è attivata l'anteprima della stampa non deve modificare lo status della prescrizione
                if (isPrescriptionViewer) {
                    return;
                }

                // A new DAO is built from cloned connection parameters for each print and disposed
                // by the using block.
                using (AdoQueueDao queueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams())) {
                    Beans.QueueRow queue = queueDao.FindById(ucRicettaAdv1.PrescriptionId);
                    // A missing row skips the update, but the grid is still reloaded below.
                    if (queue != null) {

                        string lastProject = queue.ProjectName;
                        queue.Printed = true;
                        // The project name is read before any field changes and built into the
                        // note text.
                        queue.Note = "STAMPATA - INVIATA AL PROGETTO " + lastProject;
                        // Only a secretary marks the row as printed by the sender.
                        queue.PrintedBySender = PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria;

                        // STP-514: In fase di stampa l'NRE non è ancora stato assegnato
                        // quindi se la versione dei dati è 2.x non occorre modificare lo stato (viene fatto direttamente dalll'api /render_prescription)
                        if (queue.DataSetVersion.StartsWith("2.")) {
                            // Any 2.x version, such as "2.7" or "2.3", becomes "2.0"; 3.x and
                            // other versions are kept.
                            queue.DataSetVersion = "2.0";
                        }

                        queueDao.Update(queue);
                    }
                }

                // The refresh button is disabled while the grid reloads, then enabled again.
                btn_aggiorna.Enabled = false;
                ucPrescriprion1.UncheckPrescriptions();
                LoadAndShowPrescriptions(true);
                btn_aggiorna.Enabled = true;

            } catch (System.Exception ex) {
                // A print or database exception skips the update and the reload, leaving the row's
                // stored status unchanged.
                MessageBox.Show(ex.Message);
            }
        }

        // copy from Consign.
        internal static void printPdfPrescriptionCore(string pdfFileName, byte[] bitmapData, IdMwUser currentUserId, IMillewin millewin) {

            // A temporary row with dataset "2." is used only so PrintersLogic can choose the
            // printer; it is never saved.
            Beans.QueueRow q = new QueueRow() {
                SenderId = currentUserId.IdStr,
                ReceiverId = currentUserId.IdStr,

                // 1.0 = dataset_v1.0 | 2.0 = dataset_v2.0
                DataSetVersion = "2."
            };

            // A non-empty GlobalsPds.UserIdPrinterSettings replaces the current user as the source
            // of printer settings.
            IdMwUser userSettings = currentUserId;
            if (!string.IsNullOrEmpty(GlobalsPds.UserIdPrinterSettings)) {
                userSettings = new IdMwUser(GlobalsPds.UserIdPrinterSettings);
            }

            // UserSelectedPrinter_get is called once per value for the same settings user.
            string whitePrinter = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(userSettings).White.Default.Name;
            string redPrinter = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(userSettings).Red.Default.Name;
            int pageScaling = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(userSettings).PageScaling;

            Printer printer = new PrintersLogic(q, GlobalsPds.PrinterSettings, redPrinter, whitePrinter, false, millewin, userSettings, "").GetPromPrinter(q);
            using (PdfPrintEngine print = new PdfPrintEngine()) {
                // An Orientamento other than "Orizzontale" or "Verticale" leaves the enum's
                // default value; PaperSize below behaves the same way for values other than "A5"
                // and "A4".
                PageOrientation orientation = default(PageOrientation);
                if (printer.Default.Orientamento == "Orizzontale") {
                    orientation = PageOrientation.Landscape;
                }
                if (printer.Default.Orientamento == "Verticale") {
                    orientation = PageOrientation.Portrait;
                }

                PaperSize paperSize = default(PaperSize);
                if (printer.Default.PaperSize == "A5") {
                    paperSize = PaperSize.A5;
                }
                if (printer.Default.PaperSize == "A4") {
                    paperSize = PaperSize.A4;
                }
                // -1 is passed when no source name is configured; otherwise the RawKind comes from
                // looking up the source by printer name and source name.
                int sourceRawKind = -1;
                if (!string.IsNullOrEmpty(printer.Default.SourceName)) {
                    sourceRawKind = MwPrint.GetPaperSourceFromName(printer.Default.Name, printer.Default.SourceName).RawKind;
                }
                // Prints to the chosen printer's default name, passing the page scaling from the
                // settings user and the GlobalsPds.A4toA5 option.
                print.Print(printer.Default.Name, pdfFileName, bitmapData, "", paperSize, orientation, sourceRawKind, 1, 1, pageScaling, GlobalsPds.A4toA5);
            }
        }

        private void ucRicettaAdv1_OnPrescriptionPrint(object sender, EventHandler e) {
            // Printing runs before the buttons are disabled, which is the reverse of the mail
            // handlers.
            printPdfPrescription(ucRicettaAdv1.ImgPdfFileName, ucRicettaAdv1.ImgPdfArray);
            disableButtonsWithTimer();
        }
        #endregion
    }
}
