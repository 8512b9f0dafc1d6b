/*
 * Part of the prescription form that reads queued prescriptions from the database, then sends,
 * prints, deletes or books the rows the user selected in ucPrescriprion1. Each database step opens
 * its own short-lived AdoQueueDao from GlobalsPds.BackEnd connection parameters, and most failures
 * are logged rather than rethrown. Sending filters the selection by status and may fetch a
 * regional access token for the batch. Each row then goes through
 * PdsFrmwk.SendSelectedPrescriptionsMgr, and printing can be handed to the BackgroundWorker pool
 * in threadArray, whose completion reloads the list and reselects the row. The pool must be filled
 * by InitializeBackgoundWorkers before any job is queued, and several actions turn
 * pending-prescription notification off for their duration and back on in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge.Queue;
using Elvetia.PDS.Contract;
using LogLevel = Eu.Teltaza.MilleCommons.Beans.LogLevel;


namespace Elvetia.PDS.Framework
{

    public partial class Ricetta : Form
    {
        #region funzioni_private

        /// <summary>
        /// For a non-secretary user, joins three query results into one list: rows waiting for a
        /// request from the secretary, rows sent from the secretary, and self-submitted sent rows,
        /// in that order. A secretary always gets an empty list. No duplicate check is made across
        /// the three results.
        /// </summary>
        private List<QueueRow> GetPrescriptionsFromDbPending()
        {
            List<QueueRow> p_source_in_attesa;
            List<QueueRow> p_source_in_firma;
            // Starts empty, so the secretary case and a failing first query both return an empty
            // list rather than null.
            List<QueueRow> p_source = new List<QueueRow>();
            List<QueueRow> p_source_auto_invio;

            try
            {
                using (AdoQueueDao m_AdoQueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    if (PdsFrmwk.DataManager.Base.User.Tipo != TipoUtente.Segretaria)
                    {
                        // The same patient filter is used by all three queries: the selected
                        // patient's IdEsa, or an empty string when no patient is selected.
                        p_source_in_attesa = m_AdoQueueDao.GetWaitingPrescriptionListFromSecretary(PrescriptionStatus.InWaitingRequest, PdsFrmwk.DataManager.Base.User.IdMw, _selected_patient_id != null ? _selected_patient_id.IdEsa : string.Empty);
                        p_source_in_firma = m_AdoQueueDao.GetWaitingPrescriptionListFromSecretary(PrescriptionStatus.Sent, PdsFrmwk.DataManager.Base.User.IdMw, _selected_patient_id != null ? _selected_patient_id.IdEsa : string.Empty);
                        p_source_auto_invio = m_AdoQueueDao.GetWaitingPrescriptionListSelfSubmitted(PrescriptionStatus.Sent, PdsFrmwk.DataManager.Base.User.IdMw, _selected_patient_id != null ? _selected_patient_id.IdEsa : string.Empty);
                        foreach (QueueRow r in p_source_in_attesa)
                        {
                            p_source.Add(r);
                        }
                        foreach (QueueRow r in p_source_in_firma)
                        {
                            p_source.Add(r);
                        }
                        foreach (QueueRow r in p_source_auto_invio)
                        {
                            p_source.Add(r);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rows are added only after all three queries have run, so a failing query returns
                // whatever was already in p_source, normally nothing.
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(e.Message, LogLevel.Error);
                logger.Error(e);
            }
            return p_source;
        }

        /// <summary>
        /// Loads rows with cart data for the statuses returned by get_status_from_check, between
        /// start and end, passing limit to the DAO. The user list is chosen in priority order: an
        /// explicitly selected user, then all associated users for a secretary, then the logged-in
        /// user alone. On failure the error is logged and an empty list is returned.
        /// </summary>
        private List<QueueRow> GetPrescriptionsFromDB(DateTime start, DateTime end, bool isSegretaria, int limit)
        {
            List<QueueRow> result = new List<QueueRow>();

            try
            {
                using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    List<IdMwUser> idmw_list = new List<IdMwUser>();

                    if (SelectedID != null)
                    {
                        idmw_list.Add(SelectedID);
                    }
                    else if (isSegretaria)
                    {
                        // Plain assignment, so the DAO receives the same list object held in
                        // _list_assosciati, not a copy.
                        idmw_list = _list_assosciati;
                    }
                    else
                    {
                        idmw_list.Add(PdsFrmwk.DataManager.Base.User.IdMw);
                    }
                    result = dao.GetListWithCartData(get_status_from_check(), idmw_list, string.Empty, _selected_patient_id != null ? _selected_patient_id.IdEsa : string.Empty, 0, start, end, limit);
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(e.Message, LogLevel.Error);
                logger.Error(e);
            }
            return result;
        }

        /// <summary>
        /// Returns deleted rows in the _pdSpam date range for every associated user, ignoring
        /// SelectedID and the selected patient. Only rows that were never printed and whose sender
        /// differs from their receiver are kept. On failure the error is logged and the rows
        /// gathered so far are returned.
        /// </summary>
        private List<QueueRow> GetPrescriptionsDeletedFromDB()
        {
            var start = _pdSpam.Start;
            var end = _pdSpam.End;
            List<QueueRow> result = new List<QueueRow>();

            try
            {
                using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    List<IdMwUser> idmw_list = _list_assosciati;
                    List<PrescriptionStatus> statuses = new List<PrescriptionStatus>();
                    statuses.Add(PrescriptionStatus.Deleted);
                    // The last argument is 0 here, where GetPrescriptionsFromDB passes its limit.
                    List<QueueRow> queueRows = dao.GetList(statuses, idmw_list, string.Empty, string.Empty, 0, start, end, 0);
                    foreach (QueueRow r in queueRows)
                    {
                        // A row whose sender and receiver are the same user is dropped, as is any
                        // row already printed.
                        if (!r.Printed && r.SenderId != r.ReceiverId) // SenderId è l'user della segretaria
                        {
                            result.Add(r);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(e.Message, LogLevel.Error);
                logger.Error(e);
            }

            return result;
        }

        #endregion

        #region funzioni virtual overidings

        /// <summary>
        /// Shows the form and passes the flash request on, doing nothing once the form is disposed.
        /// A hidden form that is not already minimized is first switched to minimized. Flash
        /// receives the negation of the flash argument together with the waiting count.
        /// </summary>
        private void ShowMe(bool visible, bool flash, int prescrInAttesa)
        {
            try
            {
                if (IsDisposed)
                {
                    return;
                }
                if (!Visible
                  && WindowState != FormWindowState.Minimized
                )
                {
                    WindowState = FormWindowState.Minimized;
                }

                if (visible)
                {
                    Visible = true;
                    Show();
                }

                Flash(!flash, prescrInAttesa);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        #endregion

        #region funzionalità

        /// <summary>
        /// Prints the selected rows that are Processed and whose dataset version starts with "2.";
        /// other rows are skipped. An unprinted row has its version recorded, is set to "2.0" both
        /// in storage and in memory, and is printed. A secretary's row is then marked
        /// PrintedBySender and given a note naming its project. A row already printed goes to
        /// PrinterDMPrescriptionAfterFirstOne instead. reloadPrescriptions becomes true once any
        /// first print has returned.
        /// </summary>
        private void _stampa_ricette_selezionate(out bool reloadPrescriptions)
        {
            reloadPrescriptions = false;
            List<QueueRow> listToIterate = ucPrescriprion1.SelectedPrescriptions();
            List<QueueRow> l_not_printed_prescriptions = new List<QueueRow>();
            // The versions the rows had before printing, given back to them if a print fails.
            Dictionary<string, string> original_dataset_versions = new Dictionary<string, string>();
            if (listToIterate.Count > 0)
            {

                Cursor = Cursors.WaitCursor;
                int current_counter = 0;
                using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    foreach (QueueRow r in listToIterate)
                    {
                        try
                        {
                            // Counts every selected row, including skipped ones, so the status
                            // label shows the position within the whole selection.
                            current_counter++;
                            if (r.Status == PrescriptionStatus.Processed && r.DataSetVersion.StartsWith("2."))
                            {

                                toolStripStatusLabel1.Text = "Stampa prescrizione in corso...(" + current_counter.ToString() + "/" + listToIterate.Count.ToString() + ")";
                                Refresh();
                                if (!r.Printed)
                                {
                                    l_not_printed_prescriptions.Add(r);
                                    // Indexer assignment, so a repeated id overwrites its entry
                                    // instead of throwing.
                                    original_dataset_versions[r.Id] = r.DataSetVersion;
                                    // The stored version and status are adjusted before printing,
                                    // which is why a failed print has to pass the recorded version
                                    // back.
                                    _commonFeature.adjust_status_and_dataset(r.Id, "2.0", r.Printed);
                                    r.DataSetVersion = "2.0";
                                    _commonFeature.PrintPrescription(r, false, true, true);

                                    // Set only after PrintPrescription returns, so a throwing
                                    // print leaves the flag as earlier rows left it.
                                    reloadPrescriptions = true;
                                    if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                                    {
                                        r.PrintedBySender = true;
                                        Dictionary<string, QueueParameter> parameters = r.DataExt.DecodeParameters();
                                        // Example: ProjectName "DEMAT_X" becomes "X". Only a
                                        // ProjectName of exactly "DEMAT" reaches the branch below,
                                        // where a Progetto parameter of "DEMAT_Y" turns it into
                                        // "DEMAT Y".
                                        string project = r.ProjectName.Replace("DEMAT_", "");
                                        if (project == "DEMAT")
                                        {
                                            project = "DEMAT " + parameters.GetParameter("Progetto").Replace("DEMAT_", "");
                                        }
                                        r.Note = "STAMPATA - INVIATA AL PROGETTO " + project;
                                        // Saves the in-memory row, which also carries the "2.0"
                                        // version set above.
                                        m_QueueDao.Update(r);
                                    }
                                }
                                else
                                {
                                    _commonFeature.PrinterDMPrescriptionAfterFirstOne(r);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On failure, every row collected so far in this batch, not only the
                            // current one, is passed back to adjust_status_and_dataset with the
                            // version it had before printing. The user is told, and the loop then
                            // moves on to the next selected row.
                            foreach (QueueRow nr in l_not_printed_prescriptions)
                            {
                                _commonFeature.adjust_status_and_dataset(nr.Id, original_dataset_versions[nr.Id], nr.Printed);
                            }
                            logger.Error(ex);
                            Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Errore nella stampa della prescrizione" + Environment.NewLine + ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
                // Status label and cursor are reset only after the whole batch, including rows
                // whose print failed.
                toolStripStatusLabel1.Text = "";
                Refresh();
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Asks busy workers to cancel, one per pass, sleeping 50 ms after each request, until a
        /// pass finds no busy worker without a pending cancellation. It does not wait for workers
        /// to finish: a worker that is still running but already marked for cancellation ends the
        /// loop.
        /// </summary>
        private void _wait_process_prescription_with_bw()
        {
            bool found = true;
            while (found)
            {
                // found is always true on entry, so this resets it to false at the start of each
                // pass.
                found = !found;
                for (int i = 0; i < maxThreads; ++i)
                {
                    if (threadArray[i].IsBusy && !threadArray[i].CancellationPending)
                    {
                        threadArray[i].CancelAsync();
                        found = true;
                        break;
                    }
                }
                if (found)
                    System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Hands the row to the first idle worker in threadArray. When every worker is busy it
        /// calls Application.DoEvents and scans again, so the UI thread keeps processing window
        /// messages, including user input and queued worker completions, until a slot frees up. All
        /// slots must have been created by InitializeBackgoundWorkers.
        /// </summary>
        private void _process_prescription_with_bw(QueueRow row)
        {
            Boolean assigned = false;
            while (!assigned)
            {
                for (int i = 0; i < maxThreads; ++i)
                {
                    if (!threadArray[i].IsBusy)
                    {
                        threadArray[i].RunWorkerAsync(row);
                        assigned = true;
                        break;
                    }
                }
                if (!assigned)
                    Application.DoEvents();
            }
        }

        /// <summary>
        /// Fills slots 0 to maxThreads - 1 of threadArray with new workers wired to the same
        /// DoWork, completion and progress handlers, with progress reporting and cancellation
        /// enabled. Any worker already in a slot is replaced without being disposed.
        /// </summary>
        private void InitializeBackgoundWorkers()
        {
            for (int id = 0; id < maxThreads; ++id)
            {
                threadArray[id] = new BackgroundWorker();
                threadArray[id].DoWork += new DoWorkEventHandler(backgroundWorkerFiles_DoWork);
                threadArray[id].RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFiles_RunWorkerCompleted);
                threadArray[id].ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorkerFiles_ProgressChanged);
                threadArray[id].WorkerReportsProgress = true;
                threadArray[id].WorkerSupportsCancellation = true;
            }
        }

        /// <summary>
        /// Disposes idle workers and sets their slots to null. A busy or cancelling worker is asked
        /// to cancel and the pass goes on with the next one. It loops only while the last pass
        /// disposed something.
        /// </summary>
        private void FinalizeBackgoundWorkers()
        {
            bool found = true;
            while (found)
            {
                found = !found;
                for (int id = 0; id < maxThreads; ++id)
                {
                    if (threadArray[id] != null)
                    {
                        // Workers still busy or marked for cancellation keep their slot and are
                        // only asked to cancel; a later pass disposes them if one runs.
                        if (threadArray[id].IsBusy || threadArray[id].CancellationPending)
                        {
                            threadArray[id].CancelAsync();
                            continue;
                        }
                        else
                        {
                            threadArray[id].Dispose();
                            // A null slot is skipped by later passes; InitializeBackgoundWorkers
                            // fills it again.
                            threadArray[id] = null;
                            found = true;
                        }
                    }
                }
                if (found)
                    System.Threading.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Runs on a worker thread. Each job builds its own CommonFeature from PdsFrmwk and runs
        /// GestioneStampa with the current check state of the no-print menu item for secretary
        /// demat prescriptions. The row id is returned as the result that completion uses to
        /// reselect the row.
        /// </summary>
        private void backgroundWorkerFiles_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                QueueRow row = (QueueRow)e.Argument;
                CommonFeature cf = new CommonFeature(PdsFrmwk);
                cf.GestioneStampa(row, mnuNoPrintSecretaryDematPrescriptions.Checked);
                e.Result = row.Id;

            }
            catch
            {
                // Passed on as e.Error: completion logs it and does not reload or reselect.
                throw;
            }
        }

        /// <summary>
        /// Progress events are accepted and ignored.
        /// </summary>
        private void backgroundWorkerFiles_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Raised once for each finished job. On success the id from DoWork is read as a string
        /// (null if it is not one) and passed to _seleziona_ricetta_corrente, so every completed
        /// print reloads the whole list.
        /// </summary>
        private void backgroundWorkerFiles_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                logger.Error(e.Error);
            }

            else if (!e.Cancelled)
            {
                String result = e.Result as String;

                _seleziona_ricetta_corrente(result);
            }
        }
        /// <summary>
        /// Sends the selected rows that can still be sent and then hands the outcome to the shared
        /// send-and-print logic. Each non-error summary is collected for the reminder list. Rows
        /// marked SAASPE are removed from the queue and from Millewin, and prints may be queued to
        /// background workers while sending. Exceptions are logged, and the cursor is always
        /// restored in finally.
        /// </summary>
        private void _invia_ricette_selezionate()
        {
            try
            {

                List<QueueRow> listToIterate = ucPrescriprion1.SelectedPrescriptions();
                if (listToIterate.Count > 0)
                {

                    // Rows with status Sent, InWaitingRequest or FailedTransmission are taken as
                    // they are. An unprinted Processed row with a 1.x or 0.x dataset version is
                    // set back to Sent and saved before sending; an unprinted Processed 2.x row is
                    // skipped.
                    List<QueueRow> l_not_sent_prescriptions = new List<QueueRow>();
                    using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        foreach (QueueRow r in listToIterate)
                        {
                            if (r.Status == PrescriptionStatus.Sent || r.Status == PrescriptionStatus.InWaitingRequest ||
                                r.Status == PrescriptionStatus.FailedTransmission)
                            {
                                l_not_sent_prescriptions.Add(r);
                            }
                            else if (r.Status == PrescriptionStatus.Processed && (!r.Printed)) // forza ricette scadute presenti in attesa di firma
                            {
                                if (r.DataSetVersion.StartsWith("1.") || r.DataSetVersion.StartsWith("0."))
                                {
                                    r.Status = PrescriptionStatus.Sent;
                                    m_QueueDao.Update(r);
                                    l_not_sent_prescriptions.Add(r);
                                }
                            }
                        }
                    }
                    if (l_not_sent_prescriptions.Count == 0)
                    {
                        // Shown before the cursor changes; the return still runs finally, which
                        // resets the cursor.
                        MessageBox.Show(this, "Non è stata selezionata nessuna prescrizione valida per l'operazione richiesta", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (PdsPreferences.Current.MinimizzaDuranteInvio)
                    {
                        WindowState = FormWindowState.Minimized;
                    }

                    Cursor = Cursors.WaitCursor;

                    List<PrescriptionSummary> lista_promemoria = new List<PrescriptionSummary>();

                    int current_counter = 0;
                    // Project and region are read from the first eligible row only, in selection
                    // order, and decide the token for the whole batch.
                    Dictionary<string, QueueParameter> list_dataExt = l_not_sent_prescriptions[0].DataExt.DecodeParameters();
                    string projectsSITEMA = list_dataExt.GetParameter("Progetto");
                    string regioneSITEMA = list_dataExt.GetParameter("Regione");
                    // Sent in PatientId order; OrderBy keeps the selection order among rows of the
                    // same patient.
                    var listToSort = l_not_sent_prescriptions.OrderBy(order => order.PatientId);
                    string pincode = string.Empty;

                    // Example: a Progetto of "SISS" lowers to "siss" and asks for SISS_TOKEN. The
                    // region value "150" is tested only when the project is neither siss nor
                    // toscana.
                    if (projectsSITEMA.ToLower() == "siss")
                        pincode = Utility.PdsNotificationHelper.NotificaEvento("SISS_TOKEN", "empty", "", 10000);

                    else if (projectsSITEMA.ToLower() == "toscana")
                        pincode = Utility.PdsNotificationHelper.NotificaEvento("TOSCANA_TOKEN", "empty", "", 10000);

                    else if (regioneSITEMA.ToLower() == "150")
                        pincode = Utility.PdsNotificationHelper.NotificaEvento("CAMPANIA_TOKEN", "empty", "", 10000);

                    foreach (QueueRow r in listToSort)
                    {
                        current_counter++;
                        toolStripStatusLabel1.Text = "Invio prescrizione in corso...(" + current_counter.ToString() + "/" + l_not_sent_prescriptions.Count.ToString() + ")";
                        Refresh();
                        if (!string.IsNullOrEmpty(pincode))
                        {
                            // The token is added to each row's DataExt in memory just before that
                            // row is sent; with no token, DataExt is left as it is.
                            r.DataExt = r.DataExt.DecodeParameters().AddParameter("AccessToken", pincode).EncodeParameters();
                        }
                        // Only the first summary returned for a row is looked at.
                        List<PrescriptionSummary> loSummary = PdsFrmwk.SendSelectedPrescriptionsMgr(r);
                        if (loSummary.Count > 0)
                        {
                            // Any summary status other than ESITO_IN_SOSPESO releases the lock held on the
                            // prescription id. Rows in that status stay locked.
                            if (loSummary[0].Status != Core.ESITO_IN_SOSPESO)
                            {
                                Byte dummy;
                                PdsFrmwk.LockedPrescriptions.TryRemove(loSummary[0].IdPrescrizione, out dummy);
                            }

                            // Rows whose summary is in error get no reminder entry, no SAASPE
                            // cleanup and no background print.
                            if (loSummary[0].Status != Core.ESITO_ERRORE) // se non in errore
                            {
                                lista_promemoria.Add(loSummary[0]);

                                // The status tested is the one the row had in memory before
                                // sending, so a row that entered this batch as FailedTransmission
                                // is not removed.
                                if (r.DataExt.Contains("SAASPE")
                                        && r.Status != PrescriptionStatus.FailedTransmission)
                                {
                                    QueueRow deletedRow;
                                    using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                                    {
                                        // The queue row is read again by the summary id, and its
                                        // prescription id, patient id and note drive both the
                                        // queue delete and the Millewin cancellation for the
                                        // logged-in user.
                                        deletedRow = m_QueueDao.FindById(loSummary[0].Id);
                                        m_QueueDao.Delete(deletedRow.PrescriptionId, deletedRow.PatientId, deletedRow.Note);
                                    }
                                    DaoTools.CancellaImpegnativaInMillewin(deletedRow.PrescriptionId, new IdMwPatient(deletedRow.PatientId), PdsFrmwk.DataManager.Base.User.IdMw);
                                }

                                if (mnuPrintDemaDuring.Checked)
                                {
                                    // With printing during sending enabled, the row is re-read by
                                    // summary id. If it is not a true demat prescription it is
                                    // queued to a worker, which may block here while messages are
                                    // pumped until a worker is free.
                                    QueueRow row = _get_prescriptionRowFromPromemoria(loSummary[0]);
                                    if (!row.isTrueDematPrescription())
                                    {
                                        _process_prescription_with_bw(row);
                                    }
                                }
                            }
                        }
                    }

                    toolStripStatusLabel1.Text = "";
                    Refresh();

                    // Suspended prescriptions among all eligible rows are handled after the loop
                    // and their summaries appended. The whole list is then mapped back to queue
                    // rows, one lookup per summary.
                    lista_promemoria.AddRange(_commonFeature.Gestisci_ricette_sospese(l_not_sent_prescriptions));
                    List<QueueRow> lista_prescrizioni_promemoria = _get_prescriptionRowsFromPromemoriaList(lista_promemoria);
                    // Ids come from the full selection, including rows the status filter left out.
                    List<string> ids = listToIterate.Select(r => r.Id).ToList();

                    _commonFeature.GestisciInvioEStampa(new List<QueueRow>(), lista_promemoria, lista_prescrizioni_promemoria, ids, PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria, mnuNoPrintSecretaryDematPrescriptions.Checked, mnuPrintDemaDuring.Checked);

                    // When printing ran during sending, reselection happens as each worker
                    // completes. Otherwise the first reminder row is reselected when there is one,
                    // and the list is just reloaded when there is none.
                    if (!mnuPrintDemaDuring.Checked && lista_prescrizioni_promemoria.Count > 0)
                        _seleziona_ricetta_corrente(lista_prescrizioni_promemoria[0].Id);
                    else
                        LoadAndShowPrescriptions(true);


                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Called after a send batch and from each background print completion. Every call reloads
        /// the whole list before moving to the row with this id.
        /// </summary>
        private void _seleziona_ricetta_corrente(string id)
        {
            LoadAndShowPrescriptions(true);
            Riposiziona_su_ricetta_corrente(id);
        }

        /// <summary>
        /// Resolves each summary to its queue row with one lookup per summary on a single DAO,
        /// keeping the order of the summaries.
        /// </summary>
        private List<QueueRow> _get_prescriptionRowsFromPromemoriaList(List<PrescriptionSummary> lista_promemoria)
        {
            List<QueueRow> lista_result = new List<QueueRow>();
            using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                foreach (PrescriptionSummary s in lista_promemoria)
                {
                    lista_result.Add(m_QueueDao.FindById(s.Id));
                }
            }
            return lista_result;
        }
        /// <summary>
        /// Single lookup by the summary id on its own DAO; the DAO's result is returned as is.
        /// </summary>
        private QueueRow _get_prescriptionRowFromPromemoria(PrescriptionSummary promemoria)
        {
            QueueRow result = null;
            using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                result = m_QueueDao.FindById(promemoria.Id);
            }
            return result;
        }
        /// <summary>
        /// Splits the selected Processed rows into two groups. Unprinted 1.x rows are set back to
        /// Sent, saved and sent again; printed 1.x rows are ignored. Rows with any other version go
        /// to the second group, printed or not. After sending, the end of the prescriptive phase is
        /// notified, and GestioneStampa runs here on the UI thread rather than on the workers. The
        /// second group is then printed for the first time or reprinted.
        /// </summary>
        private void _stampa_dpcm_dm_collaboratore()
        {
            try
            {
                // Set before the selection is read; finally restores it on every path, including
                // the early return.
                Cursor = Cursors.WaitCursor;
                List<QueueRow> listToIterate = ucPrescriprion1.SelectedPrescriptions();
                if (listToIterate.Count > 0)
                {

                    List<QueueRow> l_not_sent_prescriptions = new List<QueueRow>();
                    List<QueueRow> l_not_sent_dm = new List<QueueRow>();
                    using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        foreach (QueueRow r in listToIterate)
                        {
                            if (r.Status == PrescriptionStatus.Processed)
                            {
                                if (r.DataSetVersion.StartsWith("1."))
                                {
                                    if (!r.Printed)
                                    {
                                        r.Status = PrescriptionStatus.Sent;
                                        m_QueueDao.Update(r);
                                        l_not_sent_prescriptions.Add(r);
                                    }
                                }
                                else
                                {
                                    l_not_sent_dm.Add(r);
                                }

                            }
                        }
                    }
                    // The message is shown only when both groups are empty.
                    if (l_not_sent_prescriptions.Count == 0 && l_not_sent_dm.Count == 0)
                    {
                        MessageBox.Show(this, "Non è stata selezionata nessuna prescrizione valida per l'operazione richiesta" + Environment.NewLine + "(DPCM non ancora stampate, DM da ristampare)", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (PdsPreferences.Current.MinimizzaDuranteInvio)
                    {
                        WindowState = FormWindowState.Minimized;
                    }

                    List<PrescriptionSummary> lista_promemoria = new List<PrescriptionSummary>();

                    int current_counter = 0;
                    foreach (QueueRow r in l_not_sent_prescriptions)
                    {
                        current_counter++;
                        toolStripStatusLabel1.Text = "Stampa prescrizione DPCM in corso...(" + current_counter.ToString() + "/" + l_not_sent_prescriptions.Count.ToString() + ")";
                        Refresh();
                        List<PrescriptionSummary> loSummary = PdsFrmwk.SendSelectedPrescriptionsMgr(r);
                        if (loSummary.Count > 0)
                        {
                            if (loSummary[0].Status != Core.ESITO_ERRORE) // se non in errore
                            {
                                lista_promemoria.Add(loSummary[0]);
                            }
                        }
                    }
                    toolStripStatusLabel1.Text = "";
                    Refresh();

                    lista_promemoria.AddRange(_commonFeature.Gestisci_ricette_sospese(l_not_sent_prescriptions));
                    List<QueueRow> lista_prescrizioni_promemoria = _get_prescriptionRowsFromPromemoriaList(lista_promemoria);
                    _commonFeature.NotificaEsitoFineFasePtrescrittiva(lista_promemoria);

                    // Covers only the rows resolved from the send summaries and the suspended
                    // ones; the second group is printed in the loop below.
                    _commonFeature.GestioneStampa(lista_prescrizioni_promemoria, mnuNoPrintSecretaryDematPrescriptions.Checked);
                    foreach (QueueRow r in l_not_sent_dm)
                    {
                        if (!r.Printed)
                        {
                            // For a secretary the row is then re-read from the queue rather than
                            // reused, and marked PrintedBySender with a project note.
                            _commonFeature.PrintPrescription(r, false, false, false);
                            if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                            {
                                using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                                {
                                    QueueRow row = dao.FindById(r.Id);
                                    row.PrintedBySender = true;
                                    Dictionary<string, QueueParameter> parameters = row.DataExt.DecodeParameters();
                                    // Unlike _stampa_ricette_selezionate, the project name is used
                                    // without stripping "DEMAT_", so "DEMAT_X" appears unchanged
                                    // in the note.
                                    string project = row.ProjectName;
                                    if (project == "DEMAT")
                                    {
                                        project = "DEMAT " + parameters.GetParameter("Progetto").Replace("DEMAT_", "");
                                    }
                                    row.Note = "STAMPATA - INVIATA AL PROGETTO " + project;
                                    dao.Update(row);
                                }
                            }
                        }
                        else
                        {
                            // Rows already printed take the reprint path, for secretaries as well.
                            _commonFeature.PrinterDMPrescriptionAfterFirstOne(r);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Books a CUP slot for the first row of the given list only. The loop always stops after
        /// one iteration, so when that row is not a Processed 2.x prescription nothing is booked
        /// and later rows are not tried. For region code "070" the multi-booking overload receives
        /// the whole list and can return an extra value shown with the message. Other regions use
        /// the single-row overload.
        /// </summary>
        private void _OltreCup_SlotManager(IPdsPrenotazioneCup localOltreCupInstance, List<QueueRow> prescrizioniSelezionate)
        {
            try
            {
                EnableNotifyPrescriptionsPending(false);
                if (prescrizioniSelezionate.Count > 0)
                {
                    using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        foreach (QueueRow row in prescrizioniSelezionate)
                        {
                            string valr = string.Empty;
                            try
                            {
                                if (row.Status == PrescriptionStatus.Processed && row.DataSetVersion.StartsWith("2."))
                                {
                                    bool ok = true;

                                    // Init runs on every call, before the booking manager is used.
                                    localOltreCupInstance.Init(PdsFrmwk.DataManager.Base);
                                    String manager_message = string.Empty;

                                    //IMPLEMENTAZIONE DELLA PRENOTAZIONE MULTIPLA SOLO PER REGIONE LIGURIA
                                    if (PdsFrmwk.DataManager.Base.User.CodiceRegione == "070")
                                    {
                                        try
                                        {
                                            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                                            localOltreCupInstance.Manager(row, prescrizioniSelezionate, ref ok, ref manager_message, ref valr);
                                        }
                                        finally
                                        {
                                            System.Windows.Forms.Cursor.Current = Cursors.Default;
                                        }
                                    }

                                    else
                                    {
                                        localOltreCupInstance.Manager(row, ref ok, ref manager_message);
                                    }


                                    // Any message from the manager is shown as a warning, with the
                                    // extra value appended after a blank line when it is not
                                    // empty.
                                    if (!string.IsNullOrEmpty(manager_message))
                                    {
                                        if (!valr.Equals(string.Empty))
                                            MessageBox.Show($" {manager_message}{Environment.NewLine}{Environment.NewLine}VALUE:{Environment.NewLine}{valr}", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        else
                                            MessageBox.Show($" {manager_message}", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                                    }
                                }
                                break; // update solo della prima!!
                            }
                            catch (Exception e)
                            {
                                // Only the exception message is logged here, without the stack.
                                logger.Error(e.Message);
                                break; // update solo della prima!!
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                // finally runs even when nothing was selected or the booking failed, always moving
                // the list start to one day before today before reloading.
                _pdSpam.UpdateStart(DateTime.Today.AddDays(-1));       //Non mi faccio tornare le prescr. di ieri
                LoadAndShowPrescriptions(true);
                EnableNotifyPrescriptionsPending(true);
            }
        }

        /// <summary>
        /// Cancels the CUP booking of the first selected row when it is a Processed 2.x
        /// prescription. As in the slot manager, only that first row is ever looked at. No reload
        /// follows; notification of pending prescriptions is switched back on in finally.
        /// </summary>
        private void _CUP_Cancellation(IPdsPrenotazioneCup localOltreCupInstance)
        {
            try
            {
                EnableNotifyPrescriptionsPending(false);
                List<QueueRow> prescrizioniSelezionate = ucPrescriprion1.SelectedPrescriptions();
                if (prescrizioniSelezionate.Count > 0)
                {
                    using (AdoQueueDao m_QueueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        foreach (QueueRow row in prescrizioniSelezionate)
                        {
                            try
                            {
                                if (row.Status == PrescriptionStatus.Processed && row.DataSetVersion.StartsWith("2."))
                                {

                                    localOltreCupInstance.Init(PdsFrmwk.DataManager.Base);
                                    String manager_message = string.Empty;
                                    localOltreCupInstance.Cancellation(row);
                                    if (!string.IsNullOrEmpty(manager_message))
                                    {
                                        MessageBox.Show(manager_message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    }
                                }
                                break; // update solo della prima!!
                            }
                            catch (Exception e)
                            {
                                logger.Error(e.Message);
                                break; // update solo della prima!!
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                EnableNotifyPrescriptionsPending(true);
            }
        }
        /// <summary>
        /// Does not delete anything. When the list holds at least one prescription, it opens
        /// contextMenuStrip3 at offset (1, 1) from btnCancella; otherwise it warns the user.
        /// Notification of pending prescriptions is off while this runs.
        /// </summary>
        private void _delete_selected_prescriptions()
        {
            EnableNotifyPrescriptionsPending(false);
            try
            {
                if (ucPrescriprion1.PrescriptionsCount() > 0)
                {
                    contextMenuStrip3.Show(btnCancella, new Point(1, 1));
                }
                else
                {
                    MessageBox.Show("Selezionare almeno una prescrizione.", "Eliminazione prescrizioni", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                EnableNotifyPrescriptionsPending(true);
            }
        }
        #endregion

        #region handlers

        /// <summary>
        /// For a secretary the button opens the patient search instead of deleting. Other users
        /// need at least one erasable row selected before the delete menu opens.
        /// </summary>
        private void btnCancella_Click(object sender, EventArgs e)
        {
            if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
            {
                _find_patients();
            }
            else
            {
                if (ucPrescriprion1.ErasablePrescriptions().Count > 0)
                {
                    _delete_selected_prescriptions();
                }
                else
                {
                    MessageBox.Show("Selezionare almeno una prescrizione.", "Eliminazione prescrizioni", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

        }
        /// <summary>
        /// Deletes every erasable selected row through PdsFrmwk.EliminaPrescrizioni, using its id.
        /// When a reason is asked for, the same reason goes into the note of every row, and an
        /// empty answer falls back to the default note. With cloud enabled, the cloud button shows
        /// the local count for the selected user, or for the logged-in user when none is selected.
        /// The list is then reloaded.
        /// </summary>
        private void EliminaPrescrizioni(bool conMotivazione)
        {
            EnableNotifyPrescriptionsPending(false);
            try
            {
                List<QueueRow> prescriptionToDelete = ucPrescriprion1.ErasablePrescriptions();
                if (prescriptionToDelete.Count > 0)
                {
                    String motivazione = string.Empty;
                    if (conMotivazione)
                    {
                        motivazione = Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.ShowInputBox("Motivazione: ", "Eliminazione ricetta", MessageBoxButtons.OK, "", "", -1, true, "", false);
                    }
                    foreach (QueueRow qr in prescriptionToDelete)
                    {
                        String note = "Prescrizione eliminata dalla maschera del Gestione studio";
                        if (motivazione != string.Empty)
                        {
                            note = "Prescrizione eliminata con motivazione: " + motivazione;
                        }
                        PdsFrmwk.EliminaPrescrizioni(note, qr.Id);
                    }
                    if (_cloudActive)
                    {
                        IdMwUser uid = SelectedID == null ? PdsFrmwk.DataManager.Base.User.IdMw : SelectedID;
                        btn_cloudExplorer.Text = prescription_get_local(uid).ToString();
                    }
                    LoadAndShowPrescriptions(false);
                }
                else
                {
                    MessageBox.Show("Selezionare almeno una prescrizione.", "Eliminazione prescrizioni", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                EnableNotifyPrescriptionsPending(true);
            }
        }


        /// <summary>
        /// Opens the user management window modally; the prescription list is not reloaded
        /// afterwards.
        /// </summary>
        private void gestioneUtentiToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GestioneUtenti gu = new GestioneUtenti();
            gu.ShowDialog();
        }


        #endregion
    }
}
