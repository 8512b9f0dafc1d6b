using log4net;
using Elvetia.PDS.BusinessLogic;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework.forms;
using Elvetia.PDS.Gate;
using Elvetia.PDS.DematClient;
using Elvetia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;
using DAO;
using DAO.Millewin;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Eu.Teltaza.MilleCommons.Resources.Properties;
using System.Linq;
using Utility;
using MilleBridge;
using Utility.SMTPEmail;
using System.Xml.Linq;
using Elvetia.Millewin.Contract;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.Collections.Concurrent;
using System.Net;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using System.Runtime.CompilerServices;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Microsoft.Win32;
using Beans;
using Beans.Commons;

namespace Elvetia.PDS.Framework
{
    /// <summary>
    /// Registered for COM under the MwPDSCom ProgID with an auto-dual class interface, so every
    /// public member can be called late-bound by the host. Shared state such as _glbParams,
    /// _backEnd, _dataManager, _inizioCiclo, LockedPrescriptions, threadArray and MAX_WORKERS
    /// belongs to Core. There are two ways to build an instance. The parameterless constructor used
    /// by COM sets up logging and the HTTP helper. The four-argument constructor initializes Core,
    /// the worker pool and the importer. Only that second path fills threadArray, which
    /// ProcessPrescriptionWithBw relies on; FinalizeBackgoundWorkers skips null slots.
    /// </summary>
    [ComVisible(true), ProgId("MwPDSCom"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class Pds : Core, IPdsCom, IDisposable
    {
        #region Constructor and Destructor

        /// <summary>
        /// Used by ui for callbacks
        /// </summary>
        public delegate void SelectVisualPrescriptionEventHandler(object sender, prescriptionArgs e);

        /// <summary>
        /// Raised after a batch finishes, either in the worker's completion handler or at the end
        /// of ProcessPrescriptionWithOutBw. It carries the id of the first row that was not routed
        /// to validation, so the UI can select it. The sender is always null, and the event is not
        /// raised when that id is empty or when no handler is attached.
        /// </summary>
        public event SelectVisualPrescriptionEventHandler SelectVisualPrescription;

        // -------------------------------------------- MilleAnalytics Integration ---------------------------------------------------
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        /// <summary>
        /// Releases the module handle that CheckDllIntegrity takes with LoadLibraryEx.
        /// CheckDllIntegrity calls it in its outer finally block, so the handle is released whether
        /// the signature checks pass or throw.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        // Verifica della firma Authenticode sul contenuto del file (WINTRUST_ACTION_GENERIC_VERIFY_V2)
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Copied into unmanaged memory and referenced from WINTRUST_DATA.pFile. cbStruct must hold
        /// the marshalled size. Only the path member is filled, so WinVerifyTrust opens the file by
        /// name rather than through hFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        /// <summary>
        /// Passed by reference to WinVerifyTrust, so the field order and types must match the
        /// native layout exactly. cbStruct is set to Marshal.SizeOf of this struct, and any field
        /// left at zero selects the default behaviour.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// CheckDllIntegrity sets only cbStruct, dwUIChoice, dwUnionChoice and pFile. Every
            /// other pointer stays IntPtr.Zero and dwStateAction stays 0, so no verification state
            /// handle is requested and none has to be closed afterwards.
            /// </summary>
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice; public uint fdwRevocationChecks;
            public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference;
            public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
        }

        // Utente selezionato (in caso di sostituzione)
        private IdMwUser _userId = null;

        /// <summary>
        /// PrenotazioneCupInterface
        /// </summary>
        internal Contract.IPdsPrenotazioneCup localPrenotazioneCupInstance = null;

        /// <summary>
        /// Created lazily by the first EncryptAttachment or DecryptAttachment call and then reused
        /// for the life of this instance.
        /// </summary>
        private CryptoAttachment cryptAttach = null;

        // PDS.ThinChat
        private PdsHttHelper _ThinChatClientHttpHelper;

        // MULTI THREAD RICETTE
        private string _queueRowIds;
        /// <summary>
        /// Connection parameters that MergePatient reads once from the DSN and then reuses on later
        /// calls; the field stays null until the first MergePatient call.
        /// </summary>
        private DBConnectionParams _dbcp = null;

        /// <summary>
        /// MilleAnalytics DLL Security Integrity Check
        /// </summary>
        public static Boolean MilleAnalyticsDllIntegrityCheckPassed = false;

        /// <summary>
        /// MilleAnalytics
        /// </summary>
        private static Object comInstanceMA = null;

        /// <summary>
        /// Esiti dell'invio asincrono di una prescrizione
        /// </summary>
        private const Int32 ASYNC_OUTCOME_PENDING = -1;
        /// <summary>
        /// These values are stored in _asyncPrescriptionOutcome and returned by
        /// GetPrescriptionAsyncOutcome. PENDING (-1) is written just before the send Task starts,
        /// and FAIL (0) or SUCCESS (1) is written by its continuation. NOTFOUND (2) is never
        /// stored; it is only returned when no entry exists for an id.
        /// </summary>
        private const Int32 ASYNC_OUTCOME_FAIL = 0;
        private const Int32 ASYNC_OUTCOME_SUCCESS = 1;
        private const Int32 ASYNC_OUTCOME_NOTFOUND = 2;

        private String _lastPrescriptionId = String.Empty;

        /// <summary>
        /// Lock for thread safety
        /// </summary>
        private readonly Object _thisLock = new Object();

        /// <summary>
        /// PublImmpegnativa Async outcomes of sending - used to check if a send has been concluded and with which result.
        /// 
        /// NOTE: To record actual process outcomes the ConcurrentDictionary int[key] should be more a List<List<int, datetime>>in 
        ///       order to record more then just 1 send and to see WHEN sending has finished.
        /// 
        /// Thread Safety: If multiple threads are all calling SendSaaspePrescriptionAsync for DIFFERENT prescriptionIds there may be 
        ///                a problem as we call SendPrescription from IPdsSaaspe and this is not a Singleton instance, therefore more 
        ///                sends could overwrite each other.
        /// </summary>
        private readonly ConcurrentDictionary<String, Int32> _asyncPrescriptionOutcome
            = new ConcurrentDictionary<String, Int32>();

        #endregion Constructor and Destructor

        /// <summary>
        /// Parametri globali del gate
        /// </summary>
        public GateParameters PGlbParams
        {
            // Returns Core's parameter bag. Under string keys it holds the data manager and back
            // end added at login, and the per-batch row-list entries that the worker paths remove.
            get
            {
                return _glbParams;
            }
        }

        /// <summary>
        /// Restarts the ThinChatClient and logs it in again with the identity kept from the last
        /// Login, but only when no process with that name is running. StartThinChatClient also
        /// kills any leftover instance before starting a new one.
        /// </summary>
        private void verifyPdsThinChat()
        {
            if (!Utility.GenericUtils.IsProcessRunningByName("PDS.ThinChatClient"))
            {
                StartThinChatClient();
                // The 250 ms pause comes before the LOGIN request is posted to the newly started
                // process. The 750 ms pause after it delays the return to the caller.
                System.Threading.Thread.Sleep(250);
                _login_to_pdsThinChatClient(_backEnd, _userId, _username, _password, _role);
                System.Threading.Thread.Sleep(750);
            }
        }

        /// <summary>
        /// Costruttore PDS per funzionamento in ingresso da CP
        /// </summary>
        /// <param name="role">Ruolo dell'istanza del PDS</param>
        /// <param name="milleUserName">Utente loggato al software di livello superiore</param>
        /// <param name="millePassword">Password dell'utente</param>
        /// <param name="backEnd">Parametri di connessione alla base dati</param>
        public Pds(String role, String milleUserName, String millePassword, BackEndConnectionsParams backEnd)
        {
            try
            {
                DaoTools.LaunchDebugger();

                base.Init(role, milleUserName, millePassword, backEnd);

                InitializeBackgoundWorkers();
                InitializeMilleImporter();

            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so a constructor that fails reaches the COM
                // caller as an error instead of returning a half-initialized object.
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("Pds constructor (2)", ex.Message);
                Core.logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Starts the importer over HTTP when IsImportActive reports it active for the user's
        /// region code; the code passed is null when no user is loaded. Every exception is
        /// swallowed, including a failed IPdsUser cast, so the constructor always continues.
        /// </summary>
        private void InitializeMilleImporter()
        {
            try
            {
                IUser user = DataManager.Base.User;
                if (MilleImporter.MilleImporter.IsImportActive(user != null ? ((IPdsUser)user).CodiceRegione : null))
                {
                    MilleImporter.MilleImporter.InitOnHttp(user);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Fills every slot of Core's threadArray with a BackgroundWorker wired to the three
        /// handlers below. Cancellation support is enabled because FinalizeBackgoundWorkers calls
        /// CancelAsync on busy workers during disposal.
        /// </summary>
        private void InitializeBackgoundWorkers()
        {
            for (int i = 0; i < MAX_WORKERS; i++)
            {
                threadArray[i] = new BackgroundWorker();
                threadArray[i].DoWork += new DoWorkEventHandler(backgroundWorkerFiles_DoWork);
                threadArray[i].RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerFiles_RunWorkerCompleted);
                threadArray[i].ProgressChanged += new ProgressChangedEventHandler(backgroundWorkerFiles_ProgressChanged);
                threadArray[i].WorkerReportsProgress = true;
                threadArray[i].WorkerSupportsCancellation = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, and e.Argument is the List&lt;QueueRow&gt; passed by
        /// _process_prescription_with_bw. First it removes the parameter entry keyed by
        /// "prescription_rows" plus the first row's id, the same removal
        /// ProcessPrescriptionWithOutBw does in its finally block. The BwResult list returned by
        /// Core._DoWork then becomes e.Result for the completion handler.
        /// </summary>
        private void backgroundWorkerFiles_DoWork(object sender, DoWorkEventArgs e)
        {
            List<QueueRow> rows = (List<QueueRow>)e.Argument;

            // Delete rows from global list "_glbParams"
            if (rows.Count > 0)
            {
                string key = "prescription_rows" + rows[0].Id;
                _glbParams.Parameter.Remove(key);
            }

            e.Result = _DoWork(rows);
        }

        private void backgroundWorkerFiles_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Runs when a worker finishes. An exception thrown in DoWork arrives here as e.Error and
        /// the handler returns before reading e.Result, because reading Result while Error is set
        /// would rethrow that exception. Cancelled runs also stop here without processing.
        /// </summary>
        private void backgroundWorkerFiles_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Core.logger.Error(e.Error);
                return;
            }

            if (e.Cancelled)
            {
                Core.logger.Info("Cancel invoked");
                return;
            }

            try
            {
                List<BwResult> results = (List<BwResult>)e.Result;
                // _DoWorkCompleted books, sends and prints the rows, and returns the id of the
                // first row left for display, or an empty string.
                String pid = _DoWorkCompleted(results);

                // The event is raised on the worker's completion thread. For a worker started from
                // the UI thread, that is the thread that started it.
                if (!String.IsNullOrEmpty(pid) && SelectVisualPrescription != null)
                {
                    prescriptionArgs pResult = new prescriptionArgs(string.Empty, pid);
                    SelectVisualPrescription(null, pResult);
                }
            }
            catch (Exception ex)
            {
                Core.logger.Error(ex);
            }
        }

        /// <summary>
        /// Gestisce l'esito dell'elaborazione delle righe: prenotazione CUP, invio e stampa.
        /// Restituisce l'id della prima riga da selezionare.
        /// </summary>
        /// <param name="results"></param>
        /// <returns></returns>
        public string _DoWorkCompleted(List<BwResult> results)
        {
            // Works in two passes over the results. The first pass runs the regional
            // IPdsPrenotazioneCup manager on eligible rows and is skipped entirely for Segretaria
            // users. The second pass splits the rows into those that go to validation and the
            // rest, then hands both lists to GestisciInvioEStampa. The method returns the first id
            // of the non-validation list, or an empty string when that list is empty or when
            // sending threw.
            string firstRowId = string.Empty;
            string cupMessage = null;

            if (DataManager.Base.User.Tipo != TipoUtente.Segretaria)
            {
                foreach (BwResult result in results)
                {
                    // A row is eligible only when its DataSetVersion starts with "2." and it is
                    // already Processed, and its decoded Prenota parameter is "1". For example,
                    // "2.1", Processed and Prenota "1" reaches the manager, while a "1.0" row or a
                    // row still Sent is skipped.
                    if (result.row.DataSetVersion.StartsWith("2.") && result.row.Status == PrescriptionStatus.Processed)
                    {
                        Dictionary<String, QueueParameter> parameters = result.row.DataExt.DecodeParameters();
                        if (parameters.ContainsKey("Prenota") && parameters["Prenota"].Value == "1")
                        {
                            try
                            {
                                bool proceed = true;
                                // The region-specific instance is created once and cached in
                                // localPrenotazioneCupInstance. It can stay null when the region
                                // has no implementation, and then booking is skipped without a
                                // message. Init runs before every Manager call, so the instance
                                // always receives the current data manager.
                                if (localPrenotazioneCupInstance == null)
                                {
                                    localPrenotazioneCupInstance = CommonFeature.GetPrenotazioneCupInstance(DataManager.Base.User.CodiceRegione);
                                }
                                if (localPrenotazioneCupInstance != null)
                                {
                                    localPrenotazioneCupInstance.Init(DataManager.Base);
                                    // A non-empty cupMessage set by the manager is shown in a
                                    // balloon. If one row fails, the error is logged and the loop
                                    // moves on to the next row.
                                    localPrenotazioneCupInstance.Manager(result.row, ref proceed, ref cupMessage);
                                    if (!string.IsNullOrEmpty(cupMessage))
                                    {
                                        CommonFeature.showBalloon(string.Empty, cupMessage);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Core.logger.Error(ex.Message);
                            }
                        }
                    }
                }
            }

            CommonFeature cfManager = new CommonFeature(this);
            try
            {
                List<QueueRow> rows = new List<QueueRow>();
                List<PrescriptionSummary> summaries = new List<PrescriptionSummary>();
                List<QueueRow> rowsToValidate = new List<QueueRow>();

                foreach (BwResult result in results)
                {
                    // A row still in Sent status goes to validation only for non-Segretaria users;
                    // for a Segretaria every row goes to the print list with its promemoria.
                    // Example: for a doctor, results [Sent, Processed] give rowsToValidate=[row1],
                    // rows=[row2] and summaries=[summary2].
                    if (result.row.Status == PrescriptionStatus.Sent && DataManager.Base.User.Tipo != TipoUtente.Segretaria)
                    {
                        rowsToValidate.Add(result.row);
                    }
                    else
                    {
                        rows.Add(result.row);
                        summaries.Add(result.promemoria);
                    }
                }

                List<string> rowIds = results.Select(r => r.row.Id).ToList();
                // rowIds holds the id of every result, whatever list the row went to. The
                // Segretaria flag is passed so the shared send-and-print routine knows which kind
                // of user is acting.
                cfManager.GestisciInvioEStampa(rowsToValidate, summaries, rows, rowIds, DataManager.Base.User.Tipo == TipoUtente.Segretaria, false, false);
                cfManager = null;

                if (rows.Count > 0)
                {
                    // The returned id is the first row of the non-validation list. When every row
                    // went to validation, firstRowId stays empty and callers raise no selection
                    // event.
                    firstRowId = rows[0].Id;
                }
            }
            catch (MailException mEx)
            {
                // Mail, MilleBookException and SMS failures are shown in a topmost dialog and
                // logged but not rethrown, so the method still returns normally. The extra log
                // lines record the mismatched patient, fiscal-code and prescription identifiers
                // carried by each exception.
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(mEx.Message, "INVIO MAIL");
                Core.logger.Error(mEx);
                if (!string.IsNullOrEmpty(mEx.PatientId_Mail))
                {
                    Core.logger.Error("Attenzione!!! Invio per Mail fallito perchè l' id del paziente di cui è stata recuperata la mail e l'id della row da inviare non corrispondono");
                    Core.logger.Error("Id paziente nella riga: " + mEx.PatientId_FromRow);
                    Core.logger.Error("Id paziente di cui stò usando la mail: " + mEx.PatientId_Mail);
                    Core.logger.Error("dati Row - idImpegnativa: " + mEx.PrescriptionId);
                }
            }
            catch (CommonFeature.MilleBookException exmb)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(exmb.Message, "INVIO A MILLEBOOK");
                Core.logger.Error(exmb);
                if (!string.IsNullOrEmpty(exmb.CfFromRow))
                {
                    Core.logger.Error("Attenzione!!! Invio a MilleBook fallito perchè il codice fiscale recuperato per l'invio al portale era diverso da quello presente nella publ_impegnativa");
                    Core.logger.Error("Id paziente nella riga: " + exmb.Row.PatientId + " corrispondente al cf: " + exmb.CfFromRow);
                    Core.logger.Error("Codice fiscale recuperato per milleBook: " + exmb.CfFromService);
                    Core.logger.Error("Codice fiscale recuperato da publImpegnativa: " + exmb.CfFromPublImpegnativa);
                    Core.logger.Error("dati Row - idImpegnativa: " + exmb.Row.PrescriptionId + " - idPaziente: " + exmb.Row.PatientId + " - dataset: " + exmb.Row.DataSetVersion);
                }
            }
            catch (MilleSMS.SmsException smsEx)
            {
                string userMessage = "Invio SMS fallito. Per tentare un nuovo invio, selezionare la prescrizione in Gestione Studio e cliccare sull’icona SMS";
                Core.logger.Error(this, smsEx);
                // The SMS exception can carry its own user-facing text, which replaces the default
                // message shown in the dialog.
                if (!string.IsNullOrEmpty(smsEx.UserMessage))
                {
                    userMessage = smsEx.UserMessage;
                }
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(userMessage, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Core.logger.Error("backgroundWorkerFiles_RunWorkerCompleted:", ex);
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(ex.Message);
            }

            return firstRowId;
        }

        /// <summary>
        /// Blocks until every slot of threadArray is null. Each pass starts with busy=false. A
        /// worker that is still running or has a cancellation pending gets CancelAsync, and the
        /// pass ends early. An idle worker is disposed and its slot cleared, which also forces
        /// another pass. The loop therefore ends only on a pass that finds no non-null slot.
        /// </summary>
        private void FinalizeBackgoundWorkers()
        {
            var busy = true;
            while (busy)
            {
                busy = !busy;
                for (int i = 0; i < MAX_WORKERS; i++)
                {
                    if (threadArray[i] != null)
                    {
                        if (threadArray[i].IsBusy || threadArray[i].CancellationPending)
                        {
                            threadArray[i].CancelAsync();
                            busy = true;
                            break;
                        }
                        else
                        {
                            threadArray[i].Dispose();
                            threadArray[i] = null;
                            busy = true;
                        }
                    }
                }
                if (busy)
                {
                    // Il completamento di un worker è recapitato al thread che lo ha avviato: lo si lascia eseguire durante l'attesa
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rows"></param>
        public void ProcessPrescriptionWithOutBw(List<QueueRow> rows)
        {
            // Runs the same pipeline as the background workers but on the calling thread:
            // Core._DoWork, then _DoWorkCompleted, then the selection event. Errors are logged and
            // swallowed. The finally block removes the row-list parameter even when processing
            // fails, and an empty list skips that removal.
            try
            {
                List<BwResult> results = base._DoWork(rows);
                String pid = _DoWorkCompleted(results);

                if (!String.IsNullOrEmpty(pid) && SelectVisualPrescription != null)
                {
                    prescriptionArgs pResult = new prescriptionArgs(string.Empty, pid);
                    SelectVisualPrescription(null, pResult);
                }
            }
            catch (Exception ex)
            {
                Core.logger.Error(ex);
            }
            finally
            {
                // Delete rows from global list "_glbParams"
                if (rows.Count > 0)
                {
                    string key = "prescription_rows" + rows[0].Id;
                    _glbParams.Parameter.Remove(key);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rows"></param>
        public void ProcessPrescriptionWithBw(List<QueueRow> rows)
        {
            _process_prescription_with_bw(rows);
        }

        /// <summary>
        /// Gives the row list to the first idle worker, scanning from slot 0 on every pass. When
        /// all MAX_WORKERS workers are busy it logs warnings, sleeps 50 ms and scans again, so the
        /// caller blocks until a worker frees up.
        /// </summary>
        private void _process_prescription_with_bw(List<QueueRow> rows)
        {
            bool busy = true;

            while (busy)
            {
                for (int i = 0; i < MAX_WORKERS; i++)
                {
                    if (!threadArray[i].IsBusy)
                    {
                        // RunWorkerAsync returns immediately. The rows are processed in
                        // backgroundWorkerFiles_DoWork and finished in
                        // backgroundWorkerFiles_RunWorkerCompleted.
                        threadArray[i].RunWorkerAsync(rows);
                        busy = false;
                        break;
                    }
                    else
                    {
                        Core.logger.Warn("WARNING: Thread " + i + " IS BUSY");
                    }
                }
                if (busy)
                {
                    Core.logger.Warn("WARNING: ALL " + MAX_WORKERS + " THREADS ARE BUSY");
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Sends the row ids collected in _queueRowIds during a prescribing cycle to the
        /// ThinChatClient as a PROCESS_ROW_LIST request, and ignores the reply. The finally block
        /// clears the list and the cycle flag even when the send fails, so no id carries over into
        /// the next cycle.
        /// </summary>
        private void _process_prescription_cycle()
        {
            try
            {
                JObject parameters = new JObject();
                // _queueRowIds is a pipe-joined string that begins with a separator, for example
                // "|idA|idB" after two pushes. It is JSON-serialized as a string unchanged,
                // leading pipe included, and stored under the _rows key.
                parameters.Add("_rows", JsonConvert.SerializeObject(this._queueRowIds));

                RGRegoleFuncProt func = new RGRegoleFuncProt("PROCESS_ROW_LIST", true);
                func.AddParamByRef(parameters.ToString());
                string str = JsonConvert.SerializeObject(func);
                SendAndWaitResponse(str);
            }
            catch (Exception ex)
            {
                Core.logger.Error(ex.Message, ex.InnerException);
            }
            finally
            {
                _queueRowIds = String.Empty;
                _inizioCiclo = false;
            }
        }

        /// <summary>
        /// Procedura per gestire lo stato in cui ritorna l'operazione di PrescriptionPush mt
        /// </summary>
        /// <param name="promemoria"></param>
        /// <returns></returns>
        private bool _manage_prescription_after_pushMT(PrescriptionSummary promemoria, string project, String qDataExt)
        {
            // Finishes a prescription after SendPrescription. It builds the post-push queue row,
            // shows a notification balloon when there is a message, and prints unless the row
            // targets SAASPE or the Segretaria rule below suppresses printing. It returns false
            // when a DEMAT/SAASPE outcome has status ESITO_RIFIUTATA or when an unexpected
            // exception occurs, and true otherwise. Mail and MilleBookException errors are
            // rethrown so the caller's own handlers report them.
            try
            {
                CommonFeature cfManager = new CommonFeature(this);

                QueueRow rowAfterStoreAndPush = cfManager.ManageAfterPrescriptioPush(promemoria);

                String msgForBalloon = CommonFeature.BuildNotifyPrescriptionMessage(rowAfterStoreAndPush, promemoria);

                if (!String.IsNullOrEmpty(msgForBalloon))
                    CommonFeature.showBalloon("", msgForBalloon);
                
                bool printAllowed = true;

                try
                {
                    // These parameters come from the row returned by ManageAfterPrescriptioPush,
                    // not from the qDataExt argument. Any failure while deciding leaves
                    // printAllowed at true, so the prescription is printed.
                    Dictionary<String, QueueParameter> parameters = rowAfterStoreAndPush.DataExt.DecodeParameters();

                    // Se l'invio è verso SAASPE non dobbiamo stampare
                    if ("SAASPE".Equals(parameters.GetParameter("Servizio"))) {

                        printAllowed = false;
                    }

                    else {
                        if (DataManager.Base.User.Tipo == TipoUtente.Segretaria)
                        {

                            String project_from_preferences = parameters.GetParameter("Progetto");
                            String ssn_concesso = parameters.GetParameter("ConcessoSsn");

                            // For a Segretaria on the siss project, the prescription prints only
                            // when ConcessoSsn is not the string "true" and the collaborator
                            // setting allows printing non-granted prescriptions. On any other
                            // project a Segretaria keeps printAllowed true. Example: ConcessoSsn
                            // "false" with the setting enabled prints, while ConcessoSsn "true"
                            // never prints.
                            if ("siss".Equals(project_from_preferences, StringComparison.OrdinalIgnoreCase))
                            {
                                // STAMPO LA FASCIA C
                                if (ssn_concesso != "true" && Utils.GestioneStudio_CollaboratoreStampaNonConcessi())
                                {
                                    printAllowed = true;
                                }
                                else
                                {
                                    printAllowed = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                //PRINT PRESCRIPTION
                if (printAllowed) cfManager.PrintPrescription(rowAfterStoreAndPush, false, false, false);

                cfManager = null;

                // The rejection check applies only when project is DEMAT and the original qDataExt
                // names SAASPE as its Servizio. The quick Contains test avoids decoding the
                // parameters for other rows. Every other path through the try returns true.
                if (project == "DEMAT"
                    && qDataExt.ToUpper().Contains("SAASPE")
                    && qDataExt.DecodeParameters().GetParameter("Servizio") == "SAASPE")
                {
                    return !(promemoria.Status == ESITO_RIFIUTATA);
                }
            }
            catch (MailException mEx)
            {
                // In questo caso l'invio alla farmacia non è stato effetuato, l'utente deve poterlo rifare
                throw mEx;
            }
            catch (CommonFeature.MilleBookException exmb)
            {
                // In questo caso l'invio alla farmacia non è stato effetuato, l'utente deve poterlo rifare
                throw exmb;
            }
            catch (Exception ex)
            {
                // In questo caso l'invio alla farmacia non è stato effetuato, l'utente deve poterlo rifare
                Core.logger.Error(ex.Message);
                // Any other failure is logged and becomes false. PrescriptionPush returns that
                // false, and the async continuation records it as ASYNC_OUTCOME_FAIL.
                return false;
            }
            return true;
        }


        /// <summary>
        /// sends a request to ThinChatClient and wait for a response.
        /// this method is used to call the ThinChatClient methods asynchronously,
        /// forcing the caller to wait for the call end. 
        /// </summary>
        /// <param name="funcJson">
        /// the value to pass to the serverHttpHelper.PostData function.
        /// </param>
        /// <returns>
        /// String containing the result of the operation. it is the <b>response</b> returned by the
        /// serverHttpHelper.PostData function.
        /// </returns>
        private String SendAndWaitResponse(String funcJson)
        {
            // Posts the serialized function to the ThinChatClient, deserializes the reply as
            // RGRegoleFuncProt and returns its RetValue as a string; a null RetValue becomes an
            // empty string. Any exception, such as an unreachable process or an empty or malformed
            // reply, is logged and also returns an empty string. Callers that compare the result
            // with "READY" or "OK" therefore treat those cases as failure.
            String responseStr = string.Empty;
            try
            {
                
                responseStr = _ThinChatClientHttpHelper.PostData(funcJson);

                var func = JsonConvert.DeserializeObject<RGRegoleFuncProt>(responseStr);
                
                responseStr = Convert.ToString(func.RetValue);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                return String.Empty;
            }
            return responseStr;
        }

        /// <summary>
        /// Marks the queue row Deleted, writes the message into both Info and Note, and refreshes
        /// DateUpd and TimeLast. It then sets the extended prescription attribute PROTOCOLLO to
        /// ANNULLATA, except for placeholder rows whose DataInt is PLACE_HOLDER_SAASPE.
        /// </summary>
        public void EliminaPrescrizioni(string message, string row_id)
        {
            using (var impspec_dao = new MilleBridge.Queue.AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                QueueRow rowFromDb = impspec_dao.FindById(row_id);
                rowFromDb.Status = PrescriptionStatus.Deleted;
                rowFromDb.Info = message;
                rowFromDb.Note = message;
                rowFromDb.DateUpd = DateTime.Now;
                rowFromDb.TimeLast = DateTime.Now;
                impspec_dao.Update(rowFromDb);

                if (!"PLACE_HOLDER_SAASPE".Equals(rowFromDb.DataInt))
                {
                    _dataManager.Base.SetExtendedImpegnativa(rowFromDb.PatientId, rowFromDb.PrescriptionId, "PROTOCOLLO", "ANNULLATA");
                }
            }
        }

        /// <summary>
        /// Costruttore di default, utilizzato per poter usare la var com
        /// </summary>
        public Pds()
        {
            // Init log4net
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "GStudioCOM.log.xml")));
            // The logger is replaced only after log4net has been configured from the file in the
            // logCfg folder under the application base directory, so every message from here on
            // uses that configuration.
            logger = LogManager.GetLogger(typeof(Pds));

            // This path creates the HTTP helper used by SendAndWaitResponse and starts with an
            // empty row-id list. It does not call Core.Init; _backEnd and _dataManager are set
            // later by Login.
            _ThinChatClientHttpHelper = new PdsHttHelper("127.0.0.1", 10101, false);
            _queueRowIds = String.Empty;

            logger.Info("PDS Inizializzato (millewin)");
        }

        /// <summary>
        /// Costruttore di cleanup
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // With disposing true it stops the background workers first, so no worker is still
            // running when the data manager is disposed; it then releases and clears _dataManager.
            // Called with false from the finalizer, it releases nothing. Errors are logged and
            // never thrown.
            try
            {
                if (disposing)
                {
                    FinalizeBackgoundWorkers();
                    if (_dataManager != null) _dataManager.Dispose();

                    _dataManager = null;
                }
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }
        }

        /// <summary>
        /// distruttore.
        /// </summary>
        ~Pds()
        {
            // Logs termination and delegates to Dispose(false). This runs only when Dispose() was
            // not called, because Dispose() suppresses finalization.
            Core.logger.Info("PDS Terminato");

            // Do not change this code. 
            // Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        /// <summary>
        /// Implementazione di IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize stops the finalizer from running later on an instance whose
            // resources were already released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetChatStatus()
        {
            // Reports only whether a process with that name exists. It does not check that the
            // client is logged in or answering requests.
            if (!Utility.GenericUtils.IsProcessRunning("PDS.ThinChatClient"))
            {
                return "CLOSED";
            }
            return "RUNNING";
        }

        /// <summary>
        /// Returns true when the row for prescription_id has the lock marker in DataExt and the
        /// lock is still fresh. The lock lifetime in seconds comes from a regional property; when
        /// that is missing or not positive, the lock never expires. Example: with a timeout of 300,
        /// a marker time 120 s ago gives true and 400 s ago gives false. With a positive timeout, a
        /// marker time that cannot be parsed gives false.
        /// </summary>
        public bool IsPrescriptionLockedForCicloPrescrittivo(string prescription_id)
        {
            if (string.IsNullOrEmpty(prescription_id))
            {
                throw new ArgumentNullException("prescription_id");
            }

            bool result = false;
            try
            {
                logger.Info(string.Format("PRE IsPrescriptionLockedForCicloPrescrittivo|{0}", prescription_id));

                using (var dao = new MilleBridge.Queue.AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
                {
                    QueueRow row = dao.SelectSingleByField("prescription_id", prescription_id, DbType.String);
                    // The Contains test on the raw DataExt is only a quick filter. The lock time
                    // itself is read from the decoded parameter of the same name.
                    if (row != null && row.DataExt.Contains("locked_per_avvio_ciclo_prescrittivo"))
                    {
                        int timeout = 0;
                        string tmout = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "gestionestudio_timeout_lock_prescription_for_delete_secondi", "");
                        if (!string.IsNullOrEmpty(tmout))
                        {
                            // A non-numeric property value throws here. The catch below logs it,
                            // and the method returns false.
                            timeout = Convert.ToInt32(tmout);
                        }

                        if (timeout > 0)
                        {
                            DateTime dateTime;
                            if (DateTime.TryParse(row.DataExt.DecodeParameters().GetParameter("locked_per_avvio_ciclo_prescrittivo"), out dateTime))
                            {
                                //Controllo se è passato il tempo massimo
                                result = ((DateTime.Now - dateTime).TotalSeconds < timeout);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PDS IsPrescriptionLockedForCicloPrescrittivo", e.Message);
                Core.logger.Error(e);
            }

            return result;
        }

        /// <summary>
        /// Cancellazione di una prescrizione
        /// </summary>
        /// <param name="prescription_id"></param>
        /// <param name="user_id"></param>
        /// <param name="prescriptor_id"></param>
        /// <returns></returns>
        public bool PrescriptionDelete(string prescription_id, string user_id, string prescriptor_id, string prescription_time_yyyymmdd_hhmmss)
        {
            // All identifiers except the timestamp are required; the timestamp is only written to
            // the log.
            if (string.IsNullOrEmpty(user_id))
            {
                throw new ArgumentNullException("user_id");
            }
            if (string.IsNullOrEmpty(prescription_id))
            {
                throw new ArgumentNullException("prescription_id");
            }
            if (string.IsNullOrEmpty(prescriptor_id))
            {
                throw new ArgumentNullException("prescriptor_id");
            }

            bool ret = false;
            try
            {
                logger.Info(string.Format("PRE PRESCRIPTION DELETE|{0}|{1}|{2}|{3}", user_id, prescription_id, prescriptor_id, prescription_time_yyyymmdd_hhmmss));

                using (var dao = new MilleBridge.Queue.AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
                {
                    QueueRow row = dao.SelectSingleByField("prescription_id", prescription_id, DbType.String);
                    // Only the prescriptor, or the user whose id matches the row's SenderId after
                    // StringToHex, may delete the row. Example: when user_id equals prescriptor_id
                    // the row is deleted whatever its SenderId. When there is no matching row or
                    // the caller is not allowed, the method returns false and changes nothing.
                    if (row != null && (user_id == prescriptor_id || user_id == row.SenderId.StringToHex()))
                    {
                        row.Status = PrescriptionStatus.Deleted;
                        row.Info = "";
                        row.Note = "Cancellata da Millewin.";
                        dao.Update(row);
                        // The extended attribute is set after the row update, so a failure here
                        // leaves the row already Deleted while the exception is rethrown to the
                        // caller.
                        _dataManager.Base.SetExtendedImpegnativa(row.PatientId, row.PrescriptionId, "PROTOCOLLO", "ANNULLATA");
                        ret = true;
                    }
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PDS Prescription Delete", e.Message);
                Core.logger.Error(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Applies the same deletion as PrescriptionDelete with one extra rule: a row that is
        /// already Processed is left alone and false is returned. The row is read once here and
        /// again inside PrescriptionDelete, each time through its own DAO.
        /// </summary>
        public bool PrescriptionDeleteForCollaboratore(string prescription_id, string user_id, string prescriptor_id, string prescription_time_yyyymmdd_hhmmss)
        {
            if (string.IsNullOrEmpty(user_id))
            {
                throw new ArgumentNullException("user_id");
            }
            if (string.IsNullOrEmpty(prescription_id))
            {
                throw new ArgumentNullException("prescription_id");
            }
            if (string.IsNullOrEmpty(prescriptor_id))
            {
                throw new ArgumentNullException("prescriptor_id");
            }

            bool ret = false;
            try
            {
                logger.Info(string.Format("PRE PRESCRIPTION DELETE|{0}|{1}|{2}|{3}", user_id, prescription_id, prescriptor_id, prescription_time_yyyymmdd_hhmmss));

                using (var dao = new MilleBridge.Queue.AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
                {
                    QueueRow row = dao.SelectSingleByField("prescription_id", prescription_id, DbType.String);
                    if (row != null
                        && row.Status != PrescriptionStatus.Processed)
                    {
                        ret = PrescriptionDelete(prescription_id, user_id, prescriptor_id, prescription_time_yyyymmdd_hhmmss);
                    }
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PDS Prescription Delete", e.Message);
                Core.logger.Error(e);
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Builds a flat JSON object from the given connection fields under fixed key names, with
        /// the password included exactly as it was passed.
        /// </summary>
        private JObject GetJsonConnectionParameters(bool findOnMillenet, String userName, String CodiceFiscale, String hostName, String dbName, String UserPassword, int PortNumber)
        {
            JObject JSONConn_param = new JObject();
            JSONConn_param.Add("FindOnMillenet", findOnMillenet);
            JSONConn_param.Add("UserName", userName);
            JSONConn_param.Add("CodiceFiscale", CodiceFiscale);
            JSONConn_param.Add("HostName", hostName);
            JSONConn_param.Add("DataBaseName", dbName);
            JSONConn_param.Add("UserPassword", UserPassword);
            JSONConn_param.Add("PortNumber", PortNumber);
            return JSONConn_param;
        }

        /// <summary>
        /// Esegue l'evento richiesto
        /// </summary>
        /// <param name="s_nome_evento">evento richiesto</param>
        /// <param name="s_dati_xml">parametri dell'evento richiesto</param>
        /// <param name="s_rg_regole_stream">regole applicative</param>
        /// <returns>tutto in XML, comunque l'elaborazione di ritorno</returns>
        public string NotificaEvento(string s_nome_evento, string s_dati_xml, string s_rg_regole_stream)
        {
            // Forwards a host event to the ThinChatClient as NOTIFICA_EVENTO. s_rg_regole_stream
            // may be null; only the event name and data are checked.
            if (string.IsNullOrEmpty(s_nome_evento))
            {
                throw new ArgumentNullException("s_nome_evento");
            }
            if (string.IsNullOrEmpty(s_dati_xml))
            {
                throw new ArgumentNullException("s_dati_xml");
            }

            try
            {
                RGRegoleFuncProt func = new RGRegoleFuncProt("NOTIFICA_EVENTO");
                // A name ending in _ASYNC sets AsynCall, and every _ASYNC occurrence is then
                // removed from the name. Example: "EVT_ASYNC" is sent as "EVT" with AsynCall true.
                func.AsynCall = s_nome_evento.EndsWith("_ASYNC");
                s_nome_evento = s_nome_evento.Replace("_ASYNC", "");

                JObject parameters = new JObject();
                parameters.Add("s_nome_evento", s_nome_evento);
                parameters.Add("s_dati_xml", s_dati_xml);
                parameters.Add("s_rg_regole_stream", s_rg_regole_stream);

                func.AddParamByRef(parameters.ToString());
                string str = JsonConvert.SerializeObject(func);
                
                // The result is the client's RetValue as a string, or an empty string when the
                // post fails. Only failures while building the request reach the rethrow below.
                return SendAndWaitResponse(str);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Login at PDS
        /// </summary>
        /// <param name="username">username on PDS</param>
        /// <param name="password">password on PDS</param>
        /// <param name="userId">ID OnPATelemaco of logged user</param>
        /// <param name="role"></param>
        /// <returns></returns>
        public bool Login(string username, string password, string userId, string role, bool startThinChatClient = false, bool LoginClient=true)
        {
            // Checks every argument, saves the identity, checks the server service and restarts
            // the ThinChatClient. It then connects to the database and finally logs the client in,
            // retrying until it answers READY. Returns false when the database login fails or the
            // client never becomes ready. Exceptions from the earlier steps are logged and
            // rethrown.
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException("userId");
            }
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentNullException("role");
            }


            try
            {
                // These fields let verifyPdsThinChat log the client in again and let
                // ConfiguraStampanti reach _userId, with no further Login call.
                _userId = IdMwUser.GetIdMw(userId);
                _username = username;
                _password = password;
                _role = role;

                GenericUtils.CheckPdsServerService(GenericUtils.GetMillewinServerIp());

                // START THIN CHAT CLIENT
                StartThinChatClient();

                logger.Info(string.Format("PRE LOGIN|{0}|{1}|{2}", username, "***", role));

                // This step rebuilds _backEnd from the DSN. It must run before the client login,
                // because _login_to_pdsThinChatClient sends _backEnd's connection parameters.
                if ( _login_to_millePat_Or_milleBridge(username, password) )
                {
                    // RetrievePrinterInfo reads the user from _dataManager, which the previous
                    // call has just created.
                    RetrievePrinterInfo();

                    int tentativi = 0;
                    bool ret = true;

                    do
                    {
                        // The sleep comes before each attempt, so even the first LOGIN waits 250
                        // ms after StartThinChatClient. At most four attempts are made, about one
                        // second of waiting in total.
                        System.Threading.Thread.Sleep(250);
                        tentativi++;

                        ret = _login_to_pdsThinChatClient(_backEnd, _userId, username, password, role);

                    } while (!ret && tentativi < 4);


                    logger.Info("Ritorno dal login: " + ret.ToString());

                    return ret;
                }

                logger.Error("Fallito il login al MillePat o Millebridge");
                return false;
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PDS Login", e.Message);
                Core.logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Asks the ThinChatClient to select the given queue row id. The reply is ignored and any
        /// error is only logged.
        /// </summary>
        private void _seleziona_ricetta_corrente(String Id)
        {
            try
            {
                RGRegoleFuncProt func = new RGRegoleFuncProt("SELECT_PRESCRIPTION", true);

                JObject parameters = new JObject();
                parameters.Add("prescriptionId", Id);
                func.AddParamByRef(parameters.ToString());

                String str = JsonConvert.SerializeObject(func);
                SendAndWaitResponse(str);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }
        }

        /// <summary>
        /// Login to PDS.ThinChatClient function
        /// </summary>
        /// <param name="backEnd"></param>
        /// <param name="userId"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        private bool _login_to_pdsThinChatClient(BackEndConnectionsParams backEnd, IdMwUser userId, string username, string password, string role)
        {
            // Sends LOGIN with the username, password, role and the user's IdEsa. Succeeds only
            // when the client's RetValue is exactly "READY"; any other reply, or an exception,
            // gives false.
            bool ret = false;

            try
            {
                RGRegoleFuncProt func = new RGRegoleFuncProt("LOGIN");

                JObject parameters = new JObject();
                parameters.Add("username", username);
                parameters.Add("password", password);
                parameters.Add("role", role);
                parameters.Add("userid", userId.IdEsa);
                func.AddParamByRef(parameters.ToString());



                // The back end's connection parameters travel in JsonConnectionParameters,
                // separate from the function parameters.
                func.JsonConnectionParameters = backEnd.GetJsonConnectionParameters(false, String.Empty).ToString();

                String str = JsonConvert.SerializeObject(func);
                
                ret = SendAndWaitResponse(str) == "READY";
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds _backEnd from the DSN, publishes it in GlobalsPds and opens a
        /// MillewinDataManager with the given credentials. Returns true only when the data manager
        /// has a user; every failure is logged and returned as false.
        /// </summary>
        private bool _login_to_millePat_Or_milleBridge(String username, String password)
        {
            bool ret = false;

            try
            {
                _backEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()));
                GlobalsPds.BackEnd = _backEnd;

                Core.logger.Info("Mi collego alla pds con le seguenti credenziali:" + username + "," + "***");
                GlobalsPds.PluginPathDir = System.AppDomain.CurrentDomain.BaseDirectory;

                try
                {
                    _dataManager = new MillewinDataManager(username, password, _backEnd.CloneToDbConnectionParams());
                }
                catch (Exception)
                {
                    // If opening fails while portable mode is active, it retries once against the
                    // local host and warns the user with a balloon; otherwise the error falls
                    // through to the outer catch.
                    if (GenericUtils.ModalitaPortatileAttiva())
                    {
                        _backEnd.HostName = "127.0.0.1";
                        GlobalsPds.BackEnd = _backEnd;
                        CommonFeature.showBalloon("Attenzione!", "Connessione al database locale");
                        _dataManager = new MillewinDataManager(username, password, _backEnd.CloneToDbConnectionParams());
                    }
                    else
                    {
                        throw;
                    }
                }

                // These two entries are the ones Logout removes. PrescriptionDematPreview reads
                // the data manager back from here.
                _glbParams.Parameter.Add("datamanager", _dataManager.Base);
                _glbParams.Parameter.Add("backEnd", GlobalsPds.BackEnd);

                // Direct printing and the A4-to-A5 flag are copied into GlobalsPds once per login.
                GlobalsPds.StampaDiretta = PdsPreferences.Current.StampaDiretta;
                GlobalsPds.A4toA5 = GetPromemoria_A4_to_A5();

                ret = _dataManager.Base.User != null;

                Core.logger.Info("Mi sono collegato alla pds");
            }
            catch (Exception ex)
            {
                Core.logger.Error("Errore nel formato del comando di Login", ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads the national A4-to-A5 property. The values yes, si, 1 and true enable it in any
        /// letter case. Example: "SI" gives true, while "no" or an empty value gives false. When
        /// the key is missing, it is created with an empty value and the option stays off.
        /// </summary>
        private bool GetPromemoria_A4_to_A5()
        {
            String onProp = ((String)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "GestioneStudio_Promemoria_A4_to_A5"));

            bool onPropVal = false;

            if (onProp != null)
            {
                onPropVal = "yes|si|1|true".Split('|').Contains(onProp.ToLower());
            }
            else
            {
                // fixes missing key
                ManagerProxy.getInstance().PropertiesManager.setResourceForNation("", "GestioneStudio_Promemoria_A4_to_A5", "");
            }

            return onPropVal;
        }

        /// <summary>
        /// Asks the ThinChatClient to reload printer information for the given user id and ignores
        /// the reply. ConfiguraStampanti calls it after rebuilding the local settings.
        /// </summary>
        private void _RetrievePrinterInfo(String userId)
        {

            try
            {
                logger.Info("_RetrievePrinterInfo");

                RGRegoleFuncProt func = new RGRegoleFuncProt("RETREIVEPRINTERINFO", true);
                func.AddParamByRef(userId);
                String str = JsonConvert.SerializeObject(func);
                
                SendAndWaitResponse(str);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }


        }
        /// <summary>
        /// Sends LOGOUT, then releases the data manager and removes the two parameters added at
        /// login, whatever the client answered. Returns true only when the client replied "OK".
        /// Exceptions are logged and rethrown.
        /// </summary>
        public bool Logout(string userId)
        {
            try
            {
                Core.logger.Info("Logout(userId: '" + userId + "')");
                RGRegoleFuncProt func = new RGRegoleFuncProt("LOGOUT");
                func.AddParamByRef(userId);
                String str = JsonConvert.SerializeObject(func);
                String r = SendAndWaitResponse(str);


                if (_dataManager != null) _dataManager.Dispose();

                _dataManager = null;
                _glbParams.Parameter.Remove("datamanager");
                _glbParams.Parameter.Remove("backEnd");

                return r == "OK";
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Returns true as soon as the request has been posted, whatever the client replies.
        /// SendAndWaitResponse never throws, so false comes only from failures while building the
        /// request.
        /// </summary>
        public bool SelectPatient(string codice)
        {
            try
            {
                Core.logger.Info("Select(paziente: '" + codice + "')");
                RGRegoleFuncProt func = new RGRegoleFuncProt("SELECT_PATIENT", true);

                JObject parameters = new JObject();
                parameters.Add("codice", codice);
                func.AddParamByRef(parameters.ToString());
                String str = JsonConvert.SerializeObject(func);
                
                SendAndWaitResponse(str);
                return true;
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Can first open the user-management dialog without the substitution check, then returns
        /// the XML for the current user's group built by get_user_figure_info. Before Login,
        /// _userId is null and the XML has an empty root.
        /// </summary>
        public string Configurazione_pds(bool showGui)
        {
            if (showGui)
            {
                ShowGestioneUtenti(false);
            }

            return get_user_figure_info(_userId);
        }

        /// <summary>
        /// Writes the value into a memory-mapped object of 10000 bytes named with the Global\
        /// prefix, the Windows namespace shared across sessions. Returns true on success; errors
        /// are logged and rethrown.
        /// </summary>
        public bool PropertySet(string key, string value)
        {
            try
            {
                Core.logger.Info(string.Format("PROPERTY_SET|{0}|{1}", key, value));

                using (MMF mmf = new MMF("Global\\" + key, 10000))
                {
                    mmf.CreaFileMappatoInMemoria(value);
                }
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw;
            }
            return true;
        }

        public void Verbose()
        {
        }


        /// <summary>
        /// Returns the application base directory, unless the local-machine registry key opened
        /// here holds a debug_thin_chat_client_path value; in that case that path is used to find
        /// the client executable.
        /// </summary>
        private string GetBasePath()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;

            using (RegistryKey localmachine = Registry.LocalMachine) {
                RegistryKey key = localmachine.OpenSubKey(@"SOFTWARE\Elvetia-Teltaza", false);

                if (key != null)
                {

                    object keyValue = key.GetValue(@"debug_thin_chat_client_path");
                    if (keyValue != null)
                    {
                        path = Convert.ToString(keyValue);
                    }
                }
            }

            return path;

        }

        /// <summary>
        /// Kills any running ThinChatClient first, so only the new instance remains.
        /// UseShellExecute starts the executable as an independent process. Start failures are
        /// rethrown, and the Process object is disposed in every case, which does not stop the
        /// started process.
        /// </summary>
        private void StartThinChatClient()
        {
            GenericUtils.FindAndKillProcess("PDS.ThinChatClient");

            Process p = new Process();
            try
            {
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = Path.Combine(GetBasePath(), "PDS.ThinChatClient" + ".exe");
                p.Start();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                p.Dispose();
            }
        }
        /// <summary>
        /// Returns the IdEsa of the user's current substitute, or the userId argument unchanged
        /// when no substitute is set.
        /// </summary>
        public string GetMySostituteIdMwEsa(string userId)
        {
            IdMwUser userIdMw = IdMwUser.GetIdMw(userId);

            using (MilleBridge.Queue.AdoUserDao dao = new MilleBridge.Queue.AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                User user = dao.FindById(userIdMw);
                if (user.SostitutoAttualeIdMw != null)
                    return user.SostitutoAttualeIdMw.IdEsa;
                else
                    return userId;
            }
        }

        /// <summary>
        /// Memorizzazione di una ricetta in PDS
        /// </summary>
        /// <param name="qDataExt"></param>
        /// <param name="qDataInt"></param>
        /// <param name="senderIdMwStr"></param>
        /// <param name="patientId"></param>
        /// <param name="prescriptionId"></param>
        /// <param name="qDataPrint"></param>
        /// <param name="receiverIdMwStr"></param>
        /// <param name="project"></param>
        /// <returns></returns>
        public bool PrescriptionPush(string qDataExt, string qDataInt, string senderIdMwStr,
            string patientId, string prescriptionId, string qDataPrint, string receiverIdMwStr,
            string project, string dataSetVersion = "1.0", string iup = "", Boolean noCheck = false)
        {
            // Stores a prescription as a queue row and decides whether to send it now. The ids are
            // converted and checked, and direct printing is worked out for Segretaria users. The
            // row is then built and stored by _make_and_store_prescriptionMT. Inside a prescribing
            // cycle the id is only queued. Outside a cycle, a SAASPE row in Sent status pushed by
            // a non-Segretaria is sent either asynchronously or synchronously. Every other case
            // returns true once the row is stored.
            try
            {
                // CONVERTIRE VALORI (null or not) in "IdMwUser.ANY_USER"
                IdMwUser senderId = IdMwUser.GetIdMw(senderIdMwStr);
                IdMwUser receiverId = IdMwUser.GetIdMw(receiverIdMwStr);

                if (string.IsNullOrEmpty(qDataExt))
                {
                    throw new ArgumentNullException("qDataExt");
                }
                if (string.IsNullOrEmpty(qDataInt))
                {
                    throw new ArgumentNullException("qDataInt");
                }
                if (null == senderId)
                {
                    throw new ArgumentNullException("senderId");
                }
                if (string.IsNullOrEmpty(patientId))
                {
                    throw new ArgumentNullException("patientId");
                }
                if (string.IsNullOrEmpty(prescriptionId))
                {
                    throw new ArgumentNullException("prescriptionId");
                }
                if (string.IsNullOrEmpty(project))
                {
                    throw new ArgumentNullException("project");
                }

                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PrescriptionPush(senderId: " + senderId.IdStr + "'; receiverId: " + receiverId.IdStr + "';patientId: '" + patientId + "'; prescriptionId: '" + prescriptionId + "')");

                // Convert id paz & id pres from base64 to Virtual (32digit-hex)
                // N.B.In caso di precaptatura in PreferitiOnLine, il paziente non viene ancora creato, l'id sarà base64 (cioè 22 char) 
                // però la ricetta sarà id esa e non bisogna convertirla
                patientId = Utility.Tools.ConvertToHexIfNeeded(patientId, 22);
                // L'id della presciption in alcuni progetti non è base64 (es. VENETO 21 char)
                prescriptionId = Utility.Tools.ConvertToHexIfNeeded(prescriptionId, 7);

                // stampaDiretta stays true for every user type except Segretaria.
                bool stampaDiretta = true;
                Dictionary<String, QueueParameter> dicExt = qDataExt.DecodeParameters();
                // A missing Servizio parameter, or a null dicExt, gives an empty string, so the
                // later Equals("SAASPE") checks are simply false.
                String servizioMessaggioStanpaDirecta = (dicExt != null ? dicExt.GetParameter("Servizio") : null) ?? string.Empty;

                //Se il  millewin dell'utente che sta effettuando il push non è il master 
                //Tutte le prescrizioni sono stampate dal dell'utente collaboratore
                if (_dataManager.Base.User.Tipo == TipoUtente.Segretaria)
                {
                    // For datasets other than 2.x, the saved preference is loaded from disk and
                    // replaces the in-memory value; for 2.x the in-memory value is used as it is.
                    // A SAASPE service always turns direct printing off.
                    if (!dataSetVersion.StartsWith("2"))
                    {
                        var savedPrefs = PdsPreferences.LoadPreferences();
                        PdsPreferences.Current.StampaDiretta = savedPrefs.StampaDiretta;
                    }
                    stampaDiretta = !servizioMessaggioStanpaDirecta.Equals("SAASPE") && PdsPreferences.Current.StampaDiretta;
                }

                // The row is stored before any cycle or sending decision is made, so even a later
                // failure leaves it in the queue.
                QueueRow row = _make_and_store_prescriptionMT(qDataExt, qDataInt, senderId,
                    patientId, prescriptionId, qDataPrint, receiverId, project, dataSetVersion, iup, stampaDiretta);

                //se il flag è su si è in fase di inserimento, e le prescrizioni devono essere messe in coda.
                //al termine della fase di inserimento le fasi verranno inviate a PDS che le metterà in coda di trasmissione
                if (_inizioCiclo)
                {
                    // Example: two pushes inside a cycle turn an empty _queueRowIds into
                    // "|idA|idB", which FineCicloPrescrittivo later sends as one request.
                    _queueRowIds = _queueRowIds + "|" + row.Id;
                }

                //Se non è in corso di generazione SAASPE mi interessa l'errore e esco con False
                if (!_inizioCiclo && servizioMessaggioStanpaDirecta.Equals("SAASPE"))
                {
                    // A Segretaria's row in Sent status is not sent from here; the balloon only
                    // announces that it is waiting for validation.
                    if (_dataManager.Base.User.Tipo != TipoUtente.Segretaria)
                    {
                        // GESTIONE MESSAGGIO ERRORE
                        if (row.Status == PrescriptionStatus.Sent)
                        {
                            bool isAsyncCancellation = false;

                            try
                            {
                                // The async path is used only when AsyncSendCancellation is "1".
                                // If the lookup throws, the synchronous path is used.
                                isAsyncCancellation = String.Equals(dicExt.GetParameter("AsyncSendCancellation"), "1", StringComparison.OrdinalIgnoreCase);
                            }
                            catch { }

                            //NOTA: AsyncSendCancellation da gestore di SAASPE

                            if (isAsyncCancellation)
                            {
                                // PENDING is recorded before the Task starts, so a poll that
                                // arrives early sees -1 rather than NOTFOUND. The method returns
                                // true straight away, and the continuation writes the real outcome
                                // later.
                                _asyncPrescriptionOutcome[prescriptionId] = ASYNC_OUTCOME_PENDING;
                                SendSaaspePrescriptionAsync(row, project, qDataExt, prescriptionId);

                                return true;
                            }

                            PrescriptionSummary promemoria = null;
                            bool retVal;

                            try
                            {
                                // Synchronous path: send the prescription, finish notification and
                                // printing, and select the row in the client only when that step
                                // succeeded.
                                promemoria = SendPrescription(row);
                                retVal = _manage_prescription_after_pushMT(promemoria, project, qDataExt);
                                if (retVal) _seleziona_ricetta_corrente(row.Id);
                            }
                            finally
                            {
                                byte _t;
                                // The finally block removes this id from Core's
                                // LockedPrescriptions even when sending throws. The async path
                                // does the same in its own finally block.
                                LockedPrescriptions.TryRemove(prescriptionId, out _t);
                            }
                            return retVal;
                        }
                    }
                    else
                    {
                        if (row.Status == PrescriptionStatus.Sent)
                        {
                            CommonFeature.showBalloon("", "Cancellazione predisposta dalla segretaria in attesa di validazione");
                        }
                    }
                }
                return true;
            }
            catch (Utility.SMTPEmail.MailException mx)
            {
                // Mail and MilleBookException failures are shown in a topmost dialog and returned
                // as false; any other error is logged and rethrown.
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(mx.Message, "INVIO MAIL");
                return false;
            }
            catch (CommonFeature.MilleBookException mbx)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(mbx.Message, "INVIO A MILLEBOOK");
                return false;
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("PrescriptionPush", e.Message);
                Core.logger.Error("PrescriptionPush Error", e);
                throw;
            }
        }

        /// <summary>
        /// Looks up the outcome under the same converted id that PrescriptionPush used as the key,
        /// so callers may pass the id in either form. A final SUCCESS or FAIL is removed on its
        /// first read, so the next poll returns NOTFOUND; PENDING stays until the continuation
        /// overwrites it. Example sequence of polls: -1, later 1, then 2.
        /// </summary>
        public Int32 GetPrescriptionAsyncOutcome(String prescriptionId)
        {
            if (String.IsNullOrEmpty(prescriptionId))
                return ASYNC_OUTCOME_NOTFOUND;

            // L'esito è conservato con l'id convertito come in PrescriptionPush
            prescriptionId = Utility.Tools.ConvertToHexIfNeeded(prescriptionId, 7);
            if (_asyncPrescriptionOutcome.TryGetValue(prescriptionId, out var result))
            {
                // Rimuovere il record appena si prende un risultato finale
                if (result != ASYNC_OUTCOME_PENDING)
                {
                    _asyncPrescriptionOutcome.TryRemove(prescriptionId, out Int32 _t);
                }
                return result; // -1 (PENDING), 1 (SUCCESS), 0 (FAIL)
            }

            return ASYNC_OUTCOME_NOTFOUND; // 2 (NOTFOUND)
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="row"></param>
        private void SendSaaspePrescriptionAsync(QueueRow row, string project, string qDataExt, string prescriptionId)
        {
            // Task.Run perché IPdsSaaspe.SendPrescription è SINCRONO
            // Un qualunque ritardo della postazione del medico, del db, del cloud, una qualunque eccezione 
            // poteva correre il rischio di congelare il plugin rendendo del tutto inutilizzabile la ricetta.
            _ = Task.Run(() =>
            {
                // Runs on a thread-pool thread, after the COM call has already returned. The bool
                // returned here becomes the Task result that the continuation reads. Exceptions,
                // including the mail and MilleBookException errors rethrown by
                // _manage_prescription_after_pushMT, are caught here and returned as false.
                try
                {
                    Core.logger.Info($"SAASPE Async: Inizio {prescriptionId}");

                    PrescriptionSummary promemoria = SendPrescription(row);

                    bool success = _manage_prescription_after_pushMT(promemoria, project, qDataExt);
                    Core.logger.Info($"SAASPE Async: Completato {prescriptionId}");

                    return success;
                }
                catch (Exception ex)
                {
                    Core.logger.Error($"SAASPE Async: Errore {prescriptionId}", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        byte _t;
                        // The LockedPrescriptions entry is released on every exit from the body,
                        // including failures.
                        LockedPrescriptions.TryRemove(prescriptionId, out _t);
                    }
                    catch (Exception ex)
                    {
                        Core.logger.Error($"Finally block error - {prescriptionId}", ex);
                    }
                }
                // Continuazione appena il task SendSaaspePrescriptionAsync viene concluso
            }).ContinueWith(t =>
            {
                // Runs for every final status of the Task. ExecuteSynchronously runs it on the
                // thread that completed the Task. It turns the Task status into an outcome and
                // stores it with AddOrUpdate, replacing the PENDING entry. If anything here
                // throws, FAIL is still stored, so a poller does not see PENDING forever.
                try
                {
                    //1 = OK, 0 = KO, -1 PENDING, 2 NOTFOUND
                    int outcome;
                    bool success = false;

                    // Example: a body that returns true gives SUCCESS (1), while returning false,
                    // faulting or being cancelled gives FAIL (0).
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        success = t.Result;
                        outcome = success ? ASYNC_OUTCOME_SUCCESS : ASYNC_OUTCOME_FAIL;
                    }
                    else if (t.Status == TaskStatus.Faulted)
                    {
                        Core.logger.Error($"SAASPE Async: Task faulted {prescriptionId}", t.Exception);
                        outcome = ASYNC_OUTCOME_FAIL;
                    }
                    else if (t.Status == TaskStatus.Canceled)
                    {
                        Core.logger.Error($"SAASPE Async: Task cancelled {prescriptionId}");
                        outcome = ASYNC_OUTCOME_FAIL;
                    }
                    else
                    {
                        Core.logger.Error($"SAASPE Async: Task unexpected status {prescriptionId}: {t.Status}");
                        outcome = ASYNC_OUTCOME_FAIL;
                    }

                    // Conservo il risultato dell'invio, verrà letto in GetPrescriptionAsyncOutcome
                    _asyncPrescriptionOutcome.AddOrUpdate(prescriptionId, outcome, (key, oldValue) => outcome);

                    Core.logger.Info($"SAASPE Async: Outcome finale {prescriptionId}: {outcome}");

                    // The row is selected on a separate Task, so the continuation does not wait
                    // for the client's HTTP reply.
                    if (success) _seleziona_ricetta_corrente_async(row.Id);
                }
                catch (Exception ex)
                {
                    Core.logger.Error($"SAASPE Async: Errore in continuazione {prescriptionId}", ex);
                    _asyncPrescriptionOutcome.AddOrUpdate(prescriptionId, ASYNC_OUTCOME_FAIL, (key, oldValue) => ASYNC_OUTCOME_FAIL);
                }
            }, TaskContinuationOptions.ExecuteSynchronously); // chiude ContinueWith

            Core.logger.Info($"SAASPE: Task avviato per {prescriptionId}");
        }

        /// <summary>
        /// Fire-and-forget wrapper around _seleziona_ricetta_corrente. An empty id is ignored and
        /// any error is logged.
        /// </summary>
        private void _seleziona_ricetta_corrente_async(String id)
        {
            if (String.IsNullOrEmpty(id))
                return;

            // fire & forget: no thread bloccati
            _ = Task.Run(() =>
            {
                try
                {
                    _seleziona_ricetta_corrente(id);
                }
                catch (Exception ex)
                {
                    Core.logger.Error("Errore in SELECT_PRESCRIPTION async", ex);
                }
            });
        }

        /// <summary>
        /// Builds a new QueueRow from the pushed data, adjusts the DataExt parameters and the note
        /// text, then stores the row through AdoQueueDao and returns the row the DAO hands back.
        /// Every new row starts as Sent, except NO_DEMAT rows, which are stored as already printed
        /// and Processed. Errors are logged and rethrown to PrescriptionPush.
        /// </summary>
        private QueueRow _make_and_store_prescriptionMT(String qDataExt, String qDataInt, IdMwUser senderId,
            string patientId, string prescriptionId, String qDataPrint, IdMwUser receiverId,
            string project, string dataSetVersion = "1.0", string iup = "", Boolean stampaDiretta = true)
        {
            String notePrint = String.Empty;
            Boolean printedBySender = false;
            QueueRow newRow = new QueueRow();

            try
            {
                // PATCH per impegnativa elettronica: il server di generazione delle impegnative elettroniche non stampa
                // quindi devo indicare l'iup contenuto nella prescrizione nel tag ID_IMP_SIST_MW di qDataPrint e di qDataExt
                if (!string.IsNullOrEmpty(iup))
                {
                    // With an iup, SetIupPrintBuffer writes it into the print buffer and
                    // GetPrintStreamValue re-encodes the buffer. Every ID_IMP_SIST_MW token in
                    // qDataExt is also replaced by the iup before the parameters are decoded
                    // below.
                    qDataPrint = Eu.Teltaza.MilleCommons.Utility.MilleUtils.SetIupPrintBuffer(iup, qDataPrint);
                    qDataPrint = MwPrint.GetPrintStreamValue(qDataPrint);
                    qDataExt = qDataExt.Replace("ID_IMP_SIST_MW", iup);
                }

                Dictionary<String, QueueParameter> parametri = qDataExt.DecodeParameters();
                string prj = parametri.GetParameter("Progetto");

                //Se il  millewin dell'utente che sta effettuando il push non è il master -> tutte le prescrizioni sono stampate dal dell'utente collaboratore 
                // La modifica fatta per la SISS andrebbe benissimo ovunque ma per ora modifico solo per la siss, in quanto quando il medico in sostituzione
                // invia una ricetta a tutti, l'utente a cui la ricetta viene inviata si deve beccare la stampa della ricetta su postazione collaboratore
                if (!senderId.IdEsa.Equals(receiverId.IdEsa) & stampaDiretta && !dataSetVersion.StartsWith("2") && prj.ToLower()!="siss")
                {
                    // The collaborator note and PrintedBySender are set only when sender and
                    // receiver differ, direct printing is on, the dataset is not 2.x and the
                    // project is not siss.
                    notePrint += "STAMPATA SU POSTAZIONE COLLABORATORE";
                    printedBySender = true;
                }

                Core.logger.Debug("DataInt : " + qDataInt);
                // The new GUID becomes the row Id that _queueRowIds, SELECT_PRESCRIPTION and the
                // worker parameter keys refer to. PrescriptionId keeps the caller's converted id.
                newRow.Id = Guid.NewGuid().ToString();

                newRow.DataExt = qDataExt; // #1 PRE->qDataExt,   POST->?
                newRow.DataInt = qDataInt; // #2 PRE->qDataInt,   POST->?
                newRow.PatientId = patientId; // #3 PRE->patientId,  POST->?
                newRow.PrescriptionId = prescriptionId; // #4 PRE->prescriptionId,POST->?
                newRow.ReceiverId = receiverId.IdStr; // #5 PRE->receiverIdMw,POST->?
                newRow.SenderId = senderId.IdStr; // #6 PRE->senderIdMw,  POST->?
                newRow.Status = PrescriptionStatus.Sent; // #7 PRE->PdsConst.PRE_PRESCRIPTION_STATUS,POST->?
                newRow.DateUpd = DateTime.Now; // #8 PRE->DateTime.Now, POST->?
                newRow.TimeLast = DateTime.Now; //
                newRow.PrintBuffer = qDataPrint; // #9 PRE->qDataPrint,   POST->?
                newRow.DataSetVersion = dataSetVersion; // #10 PRE->?,           POST->1.0
                newRow.ProjectName = project; // #11 PRE->project,     POST->?
                newRow.PrintedBySender = printedBySender;
                // ConcessoSSN is "NO" when StaticApi.isFasciaC says so for DataInt and DataExt,
                // and "SI" otherwise.
                newRow.ConcessoSSN = StaticApi.isFasciaC(newRow.DataInt, newRow.DataExt) ? "NO" : "SI";
                string cf_titolare = string.Empty;
                string nome_titolare = string.Empty;
                // Placeholder rows whose DataInt is PLACE_HOLDER_SAASPE skip the holder lookup and
                // keep an empty holder code and name.
                if (!"PLACE_HOLDER_SAASPE".Equals(newRow.DataInt))
                {
                    StaticApi.getTitolare(newRow.DataInt, ref cf_titolare, ref nome_titolare);
                }
                newRow.TitolareCF = cf_titolare;
                newRow.TitolareNome = nome_titolare;
                if (!string.IsNullOrEmpty(iup)) newRow.Iup = iup;

                // separatore becomes " - " only when a collaborator note already exists, so the
                // project note is appended after it. Example: a NO_DEMAT row pushed by someone
                // else ends with "STAMPATA SU POSTAZIONE COLLABORATORE - STAMPATA".
                string separatore = string.Empty;

                if (!string.IsNullOrEmpty(notePrint))
                {
                    newRow.Note = notePrint;
                    separatore = " - ";
                }

                // The stampaDiretta flag, and sspsPrinter when one is found, are added to the
                // decoded parameters. These are re-encoded and replace the DataExt assigned
                // earlier.
                parametri.AddParameter("stampaDiretta", stampaDiretta.ToString());

                AggiungiSSPS(newRow, parametri);

                qDataExt = parametri.EncodeParameters();

                newRow.DataExt = qDataExt;

                if (newRow.ProjectName.Equals("DEMAT"))
                {
                    string progetto = parametri.GetParameter("Progetto");

                    // DEMAT notes depend on the dataset: 3.x rows get the non-SSN validation text,
                    // every other version gets the ready-for-DEMAT text followed by the Progetto
                    // parameter.
                    if (!newRow.DataSetVersion.StartsWith("3."))
                        newRow.Note = newRow.Note + separatore + "PRONTA PER INVIO AL PROGETTO DEMAT " + progetto;
                    else
                        newRow.Note = newRow.Note + separatore + "RICETTA NON SSN PREDISPOSTA PER LA VALIDAZIONE E L'INVIO DIGITALE";
                }
                else if (newRow.ProjectName.Equals("NO_DEMAT"))
                {
                    // NO_DEMAT rows count as printed by the sender and are stored directly as
                    // Processed. PrescriptionPush sends only Sent rows, so they are never sent
                    // from there.
                    newRow.Note = newRow.Note + separatore + "STAMPATA";
                    newRow.Printed = true;
                    newRow.PrintedBySender = true;
                    newRow.Status = PrescriptionStatus.Processed;
                }
                else
                {
                    newRow.Note = newRow.Note + separatore + "PRONTA PER INVIO AL PROGETTO " + newRow.ProjectName;
                }

                //AGGIUNGO LA RICETTA AL QUEUENG _queue

                using (var dao = new MilleBridge.Queue.AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
                {

                    // With direct printing off, the row gets an Info text telling the user that it
                    // will be sent to the studio.
                    if (!stampaDiretta)
                    {
                        newRow.Info = "La prescrizione verrà inviata allo studio";
                    }
                    // The DAO's Push returns the stored row, which replaces newRow, so the caller
                    // gets the row as it was saved.
                    newRow = dao.Push(newRow);
                }
                Core.logger.Info("Prescrizione: '" + prescriptionId + "' salvata con successo nel db.");
            }
            catch (Exception e)
            {
                Core.logger.Error("_make_and_store_prescriptionMT Error", e);
                throw;
            }

            return newRow;
        }

        /// <summary>
        /// Acts only when DataInt mentions printer_device. It parses the XML and reads the
        /// printer_device attribute of the first IMPEGNATIVA under Elenco_impegnative into
        /// sspsPrinter. If that node is missing, the parameter is added with an empty name. A
        /// missing attribute or malformed XML throws and is swallowed, so no parameter is added.
        /// </summary>
        private static void AggiungiSSPS(QueueRow row, Dictionary<String, QueueParameter> parametri)
        {
            // Cerco stampante SSPS e la aggiungo ai parametri
            if (row.DataInt.Contains("printer_device"))
            {
                string printerName = String.Empty;

                try
                {
                    //Carica il Buffer di Datainterno come Documento Xml
                    XmlDocument doc = new XmlDocument();
                    XmlReader reader = XmlReader.Create(new StringReader(row.DataInt));
                    doc.Load(reader);

                    //Esegue una ricerca col metodo XPath che restituisce il NodeList dei campi
                    XmlNode node = doc.SelectSingleNode("//Elenco_impegnative/IMPEGNATIVA");
                    if (node != null && node.Attributes != null)
                    {
                        printerName = node.Attributes["printer_device"].Value;
                    }
                    
                    parametri.AddParameter("sspsPrinter", printerName);
                }
                catch (Exception) { }
            }
        }

        #region Configure Parameters

        /// <summary>
        /// Metodo che restituisce i parametri di configurazione dal file xml cfg
        /// </summary>
        /// <returns></returns>
        public static Configurazione _getConfigurazione()
        {
            // Reads temp\cfg.xml under the application startup folder and deserializes it. Returns
            // null when the file is missing, empty or cannot be read, and read errors are only
            // logged. RetrievePrinterInfo stops early when it gets null.
            Configurazione cfg = null;

            String cfgPath = Path.Combine(Application.StartupPath, "temp", "cfg.xml");

            logger.Debug("Path file configurazione millewin: " + cfgPath);

            if (File.Exists(cfgPath))
            {
                try
                {
                    String xml;
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(cfgPath))
                    {
                        xml = sr.ReadToEnd();
                    }

                    if (!string.IsNullOrEmpty(xml))
                    {
                        cfg = Configurazione.Deserialize(xml);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
            return cfg;
        }
        #endregion

        /// <summary>
        /// Rebuilds the local printer settings only; unlike ConfiguraStampanti, it does not notify
        /// the ThinChatClient.
        /// </summary>
        public void ReloadPrintersConfiguration()
        {
            RetrievePrinterInfo();
        }

        /// <summary>
        /// Merges the host configuration file into the logged user's printer settings and saves
        /// them. The active settings file is the last XML under PDS\Ambulatori, relative to the
        /// current directory, whose InUso is true. When none exists, a new GUID-named file is
        /// created and seeded with the user's default printers from the database. The merged result
        /// lives in GlobalsPds.PrinterSettings; the value returned is the PrintersInfo created at
        /// the start.
        /// </summary>
        public PrintersInfo RetrievePrinterInfo()
        {
            logger.Info("Leggo il file di configurazione di Millewin");
            Configurazione cfg = _getConfigurazione();
            // The user id is read before the null check on the configuration, so this method needs
            // a completed Login even when cfg.xml is missing.
            IdMwUser user_id = _dataManager.Base.User.IdMw;

            if (null == cfg)
            {
                return null;
            }

            logger.Info("Carico la classe delle opzioni di stampa PrinterInfos");

            String printerPath = String.Empty;
            PrintersInfo pInfo = new PrintersInfo();

            String[] files = Directory.GetFiles(Path.Combine("PDS", "Ambulatori"), "*.xml");

            foreach (String file in files)
            {
                PrintersInfo info = new PrintersInfo();

                try
                {
                    // A file that cannot be deserialized is treated as an empty PrintersInfo. When
                    // several files have InUso set, the last one enumerated wins.
                    info = PrintersInfo.Deserialize(File.ReadAllText(file));
                }
                catch (Exception) { }

                if (info.InUso)
                {
                    //Sostituisco il file corretto
                    printerPath = file;
                }
            }

            PdsUserPrinterSettings pUser;

            if (File.Exists(printerPath))
            {
                try
                {
                    // If loading the file or the user lookup fails, empty settings and an empty
                    // user entry are used. printerPath still points to the existing file, which is
                    // overwritten at the end.
                    GlobalsPds.PrinterSettings = PrintersInfo.Deserialize(File.ReadAllText(printerPath));

                    if (string.IsNullOrEmpty(GlobalsPds.PrinterSettings.FileName))
                    {
                        GlobalsPds.PrinterSettings.FileName = printerPath;
                    }

                    pUser = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(user_id);
                }
                catch
                {
                    GlobalsPds.PrinterSettings = new PrintersInfo();

                    pUser = new PdsUserPrinterSettings();
                }

                // A settings file with no entry for this user gives a new, empty user entry.
                if (pUser == null)
                {
                    pUser = new PdsUserPrinterSettings();
                }
            }
            else
            {
                // There is no active settings file, so a new name is built from a fixed prefix and
                // a GUID. The settings are marked InUso so the next call picks this file.
                printerPath = Path.Combine("PDS", "Ambulatori", string.Format("PDS.Printers.{0}.xml", Guid.NewGuid()));

                GlobalsPds.PrinterSettings = new PrintersInfo();
                GlobalsPds.PrinterSettings.FileName = printerPath;
                GlobalsPds.PrinterSettings.InUso = true;
                pUser = new PdsUserPrinterSettings();

                using (var dao = new MilleBridge.Queue.AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    User user = dao.FindById(user_id);

                    pUser.Demat.Default.Name = user.DefaultPrinterDemat;
                    pUser.Demat.Collaboratore.Name = user.DefaultPrinterDematColl;
                }
            }

            //controllo se il campo ambulatorio è stato valorizzato
            if (string.IsNullOrEmpty(GlobalsPds.PrinterSettings.Ambulatorio))
            {
                // An empty Ambulatorio gets the literal default "Ambulatorio".
                GlobalsPds.PrinterSettings.Ambulatorio = "Ambulatorio";
            }

            /*Rileggo le Stampanti dell'utente e riconfiguro le PrinterSettings*/

            if (string.IsNullOrEmpty(pUser.Red.Default.Name))
            {
                // The Red and White defaults are filled from the tar and fasciac entries only when
                // the user has none. The collaborator printer is then set to the #IGNORE# marker
                // only when it is empty too, so choices the user already made are never
                // overwritten.
                if (cfg.Stampanti.Properties.ContainsKey("tar"))
                {
                    pUser.Red.Default.Name = cfg.Stampanti.Properties["tar"];

                    if (string.IsNullOrEmpty(pUser.Red.Collaboratore.Name))
                        pUser.Red.Collaboratore.Name = "#IGNORE#";
                }
            }

            if (string.IsNullOrEmpty(pUser.White.Default.Name))
            {
                if (cfg.Stampanti.Properties.ContainsKey("fasciac"))
                {
                    pUser.White.Default.Name = cfg.Stampanti.Properties["fasciac"];

                    if (string.IsNullOrEmpty(pUser.White.Collaboratore.Name))
                        pUser.White.Collaboratore.Name = "#IGNORE#";
                }
            }

            //Rileggo il flag di stampa sempre in grassetto
            if (cfg.Stampanti.Properties.ContainsKey("stampa_mai_grassetto"))
            {
                // Any value other than "0" turns the flag on. The print-setup flag follows the
                // same rule and ModuloC is copied as is; a missing key leaves the current value
                // unchanged.
                pUser.StampaMaiGrassetto = (cfg.Stampanti.Properties["stampa_mai_grassetto"] != "0");
            }

            if (cfg.Stampanti.Properties.ContainsKey("moduloc"))
            {
                pUser.ModuloC = cfg.Stampanti.Properties["moduloc"];
            }

            //Rileggo il flag comportamentale
            if (cfg.Stampanti.Properties.ContainsKey("formato_interno_printsetup"))
            {
                pUser.SelezionaStampantePrimaDiStampare = (cfg.Stampanti.Properties["formato_interno_printsetup"] != "0");
            }

            pUser.UserId = user_id.IdStr;

            // The user entry is added on the first call and replaced on later calls, so repeated
            // calls do not create duplicates.
            if (!GlobalsPds.PrinterSettings.UserSelectedPrinterIsPresent(user_id))
            {
                GlobalsPds.PrinterSettings.UserSelectedPrinter_add(pUser);
            }
            else
            {
                GlobalsPds.PrinterSettings.UserSelectedPrinter_set(pUser);
            }

            foreach (Stampante s in cfg.Stampanti.Stampanti)
            {
                var p = new PdsPrinterSettings();

                p.Name = s.Nome;

                // A name containing a backslash gets two backslashes prepended. Example: srv\laser
                // becomes \\srv\laser, a UNC printer path.
                if (p.Name.Contains("\\"))
                {
                    p.Name = @"\\" + p.Name;
                }

                String _ml = String.Empty;

                try
                {
                    // _ml is set to "0" before each read, so "0" is kept when reading the format
                    // throws.
                    _ml = "0";
                    _ml = s.FormatoInternoML;
                }
                catch { }

                p.ML = _ml;

                _ml = String.Empty;

                try
                {
                    _ml = "0";
                    _ml = s.FormatoInternoMT;
                }
                catch { }

                p.MT = _ml;

                p.StampaNomeBasso = s.StampaNomeBasso.ToString();

                // Printers are matched by name and user. New ones are added with this user's id;
                // existing ones have their ML, MT and StampaNomeBasso values updated.
                if (!GlobalsPds.PrinterSettings.PrinterIsPresent(p.Name, user_id))
                {
                    PdsPrinterSettings np = new PdsPrinterSettings();

                    np.Name = p.Name;
                    np.ML = p.ML;
                    np.MT = p.MT;

                    np.UserId = user_id.IdStr;
                    np.StampaNomeBasso = p.StampaNomeBasso;

                    GlobalsPds.PrinterSettings.Printer_add(np);
                }
                else
                {
                    GlobalsPds.PrinterSettings.Printer_set(user_id, p.Name, p.ML, p.MT, p.StampaNomeBasso);
                }
            }

            // The merged settings are always written back to printerPath, which is either the
            // active file or the newly named one.
            GlobalsPds.PrinterSettings.SaveXml(printerPath);
            return pInfo;
        }

        /// <summary>
        /// When checkSubstitution is true, the guest-user substitution is checked first. The modal
        /// dialog blocks until it is closed.
        /// </summary>
        public void ShowGestioneUtenti(bool checkSubstitution = false)
        {
            if (checkSubstitution)
                GestioneUtenti.CheckGuestUserSubstitution();

            GestioneUtenti frm_gestione_utenti = new GestioneUtenti();
            frm_gestione_utenti.ShowDialog();
        }

        /// <summary>
        /// Builds a &lt;pds&gt; root with one &lt;titolare&gt; per user returned by
        /// GetUserIdMwListFromFigure. Each holds the user's IdEsa, the user's name and a single
        /// &lt;sostituto&gt;. The &lt;sostituto&gt; is the current substitute when one is set and
        /// found, otherwise the user itself. A null id, or any database error, gives only the
        /// declaration and an empty &lt;pds&gt; root.
        /// </summary>
        public static string get_user_figure_info(IdMwUser userIdx)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", UTF8Encoding.UTF8.WebName, null);
            doc.AppendChild(decl);
            XmlElement root = doc.CreateElement("", "pds", "");
            doc.AppendChild(root);

            try
            {
                if (null != userIdx)
                {

                    using (var dao = new MilleBridge.Queue.AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        List<IdMwUser> user_id_list = dao.GetUserIdMwListFromFigure(userIdx);

                        foreach (IdMwUser id in user_id_list)
                        {
                            User user = dao.FindById(id);
                            //<titolare>
                            XmlElement rTitolare = doc.CreateElement("", "titolare", "");  // Titolare
                            root.AppendChild(rTitolare);
                            //<id>XXXX</id>
                            XmlElement value = doc.CreateElement("id");
                            value.InnerText = user.IdMw.IdEsa;
                            rTitolare.AppendChild(value);
                            //<nome>XXXX</nome>
                            value = doc.CreateElement("nome");
                            value.InnerText = user.Nome;
                            rTitolare.AppendChild(value);

                            //<lista_sostituti>
                            XmlElement rlSostituti = doc.CreateElement("", "lista_sostituti", "");  // Lista sostituti
                            rTitolare.AppendChild(rlSostituti);
                            //<sostituto>
                            XmlElement rSostituto = doc.CreateElement("", "sostituto", "");  // Sostituto
                            rlSostituti.AppendChild(rSostituto);

                            User attual_sostituto = null;

                            // Se esiste un sostituto attuale utilizzo questo, Se non è valorizzato  o non viene trovato nella lista di ue, allora il titolare cliccando sui sostituti puo utilizzare il proprio account per inviare prescrizioni
                            if (null != user.SostitutoAttualeIdMw && ((attual_sostituto = dao.FindById(user.SostitutoAttualeIdMw)) != null))
                            {
                                //<id>xxxx</id>
                                value = doc.CreateElement("id");
                                value.InnerText = attual_sostituto.IdMw.IdEsa;
                                rSostituto.AppendChild(value);
                                //<nome>xxxx</nome>
                                value = doc.CreateElement("nome");
                                value.InnerText = attual_sostituto.Nome;
                                rSostituto.AppendChild(value);
                            }
                            else
                            {
                                //<id>XXXX</id>
                                value = doc.CreateElement("id");
                                value.InnerText = user.IdMw.IdEsa;
                                rSostituto.AppendChild(value);
                                //<nome>XXXX</nome>
                                value = doc.CreateElement("nome");
                                value.InnerText = user.Nome;
                                rSostituto.AppendChild(value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// Loads PDS.Viewer.dll from the plugin folder by reflection, creates the PdsViewer type
        /// and passes every argument to its PdsPreview. A missing file throws to the caller. A
        /// missing type, an instance that is not IPdsViewer, or a failure during the call gives an
        /// empty string; exceptions are logged.
        /// </summary>
        public string PdsPreview(String data, String type, Boolean deleteButton = false, String xsl = "", Boolean printButton = false, String customButton1 = "", String customButton2 = "", String customButton3 = "")
        {
            IPdsViewer plugin;
            String plugin_name = "PDS.Viewer.dll";
            if (!File.Exists(Path.Combine(GlobalsPds.PluginPathDir, plugin_name)))
            {
                throw new Exception("Missing " + plugin_name + " file in working directory");
            }
            var pluginAssembly = Assembly.LoadFile(Path.Combine(GlobalsPds.PluginPathDir, plugin_name));

            Type pluginType = pluginAssembly.GetType("Elvetia.PDS.Framework.PdsViewer");

            string ret = string.Empty;

            try
            {
                plugin = Activator.CreateInstance(pluginType) as IPdsViewer;

                if (plugin != null)
                {
                    ret = plugin.PdsPreview(data, type, deleteButton, xsl, printButton, customButton1, customButton2, customButton3);
                }

            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);

            }


            return ret;

        }

        /// <summary>
        /// Visualizzazione della ricetta dematerializzata
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="assemblyName"></param>
        /// <param name="previewParameters"></param>
        /// <returns></returns>
        public string PrescriptionDematPreview(string fileName, string assemblyName, string previewParameters)
        {
            // Shows a dematerialized prescription through a regional plugin. The REGIONE code
            // decoded from previewParameters selects the plugin. The project id taken from
            // fileName selects the preview URL, credentials and certificate. The plugin is called
            // in a loop that adds an AUTH_2F code when one is required, repeating while
            // VerifyNotValidAuth2F asks for it. Errors are logged, and the method returns whatever
            // ret held at that point.
            string keyLoginByAuth2F = null;
            string ret = string.Empty;

            try
            {
                string codiceRegione = previewParameters.DecodeParameters().GetParameter("REGIONE");

                IDemat pluginInterface = DEMAT_client.GetDematInstance(assemblyName, fileName, GlobalsPds.PluginPathDir, codiceRegione);

                if (pluginInterface != null)
                {
                    string projectId = DEMAT_client.GetProjectIdFromFilename(fileName);

                    // isSsn is false only when CONCESSO_SSN is exactly "false"; a missing
                    // parameter counts as SSN. Example: "FALSE" still gives true, because the
                    // comparison is case-sensitive.
                    bool isSsn = previewParameters.DecodeParameters().GetParameter("CONCESSO_SSN")?.Equals("false") != true;

                    // Region code "150" sends the log files under the CAMPANIA name; every other
                    // code uses the project id.
                    string regionName = codiceRegione == "150" ? "CAMPANIA" : projectId;

                    pluginInterface.DelegateLogFunction = DEMAT_client.GetLogFunction;
                    pluginInterface.DelegateLogFileFunction = DEMAT_client.GetLogFileFunction(regionName);

                    // The data manager is read from the parameter bag filled at login, so a
                    // preview needs a prior Login. The non-SSN credentials are requested when
                    // isSsn is false.
                    IMillewin mwDataManager = (IMillewin)_glbParams.Parameter["datamanager"];
                    User user = (User)mwDataManager.User;

                    Credentials credentials = DaoTools.GetCredenzialiPerDemat(projectId, !isSsn, user.CodiceFiscale, mwDataManager);

                    X509Certificate2 cert = DEMAT_client.GetCertificatoAutenticazionePerDemat(projectId, credentials, _glbParams);

                    string urlPreview = String.Empty;

                    switch (projectId)
                    {
                        case "MEF":
                        case "SARDEGNA":
                            // MEF and SARDEGNA share this branch. Region 150 uses a different
                            // non-SSN property key, while the SSN key is the same in both
                            // branches. Projects with no case here get an empty URL.
                            if (codiceRegione == "150")
                            {
                                urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", !isSsn ? "SORESA_urltest_visua_demat_non_ssn" : "MEF_urltest_visua_demat");
                            }
                            else
                            {
                                urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", !isSsn ? "MEF_urltest_visua_demat_non_ssn" : "MEF_urltest_visua_demat");
                            }
                            break;
                        case "BOLZANO":
                            urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SAP_Bolzano_url_visualizza_demat", user.CodiceRegione);
                            break;
                        case "VENETO":
                            urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "VENETO_url_visualizza_demat", user.CodiceRegione);
                            break;
                        case "FVG":
                            urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "FVG_Url_VisualizzaDemat", user.CodiceRegione);
                            break;
                        case "LIGURIA":
                            urlPreview = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SAL_url_visua_demat_non_ssn", user.CodiceRegione);
                            break;
                        default:
                            urlPreview = string.Empty;
                            break;
                    }

                    var parameters = previewParameters.DecodeParameters();

                    Dictionary<String, String> regionalParams = new Dictionary<String, String>();

                    // Only VENETO and UMBRIA add a regional parameter for the auth provider, each
                    // a single value read from previewParameters; every other project passes an
                    // empty dictionary.
                    if ("VENETO".Equals(projectId))
                    {
                        string codiceAslPreAccorpamento = parameters.GetParameter("codice_asl_pre_accorpamento");
                        // In Veneto la visualizzazione non richiede il codice dell'azienda, ma il pre-2016
                        regionalParams.Add("codice_asl_pre_accorpamento", codiceAslPreAccorpamento);
                    }
                    else if ("UMBRIA".Equals(projectId))
                    {
                        string strutturaErogatrice = parameters.GetParameter("CodiceStrutturaFirmatarioPrescrizioneMw");
                        regionalParams.Add("codice_struttura_firmatario", strutturaErogatrice);
                    }

                    MilleAuth.IAuth authProvider = new MilleAuth.MwinAuth2F();
                    authProvider.setCredenzialiPerDemat(credentials);
                    authProvider.setRegionalParams(regionalParams);

                    bool retry = false;
                    do
                    {
                        retry = false;
                        MilleAuth.Auth2FConstants.Auth2FService sType = isSsn ? MilleAuth.Auth2FConstants.Auth2FService.DEMAT_SSN : MilleAuth.Auth2FConstants.Auth2FService.DEMAT_SOLOSTAMPA;
                        // "yes" makes the code mandatory and "optional" lets the call go ahead
                        // without one; any other answer skips the code entirely. A code that is
                        // received is added as AUTH_2F and previewParameters is re-encoded, so
                        // each retry sends the latest code.
                        String auth2FAvailable = authProvider.IsAuth2FActive(projectId, sType, user.CodiceRegione);

                        if (new[] { "yes", "optional" }.Contains(auth2FAvailable))
                        {
                            var otp = authProvider.GetAuth2F(projectId, sType, user, ref keyLoginByAuth2F);
                            if (!string.IsNullOrWhiteSpace(otp))
                            {
                                parameters.AddParameter("AUTH_2F", otp);
                                previewParameters = parameters.EncodeParameters();
                            }
                            else if (!"optional".Equals(auth2FAvailable))
                            {
                                // A mandatory code that came back empty ends the preview with an
                                // empty string before the plugin is called.
                                keyLoginByAuth2F = String.Empty;
                                return keyLoginByAuth2F;
                            }
                        }

                        ret = pluginInterface.DematVisualization(previewParameters, cert, urlPreview);
                        // The loop repeats for as long as VerifyNotValidAuth2F, given the plugin's
                        // response, returns true.
                        retry = authProvider.VerifyNotValidAuth2F(ret, projectId, sType, user.CodiceRegione, user.CodiceFiscale);
                    } while (retry);
                }
                else
                {
                    // A null plugin instance becomes an exception that the catch below only logs,
                    // so the caller gets an empty string.
                    throw new Exception("CreateInstance() fallita");
                }
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Loads Plugin_IVAQC.dll from the plugin folder, creates Plugin_IVAQC.IVAQC, initializes
        /// it with the current data manager and runs its Manager. A missing file throws to the
        /// caller; later failures are only logged.
        /// </summary>
        public void InvioFlussoIVAQC()
        {
            IPdsIVAQC plugin;
            String plugin_name = "Plugin_IVAQC.dll";
            if (!File.Exists(Path.Combine(GlobalsPds.PluginPathDir, plugin_name)))
            {
                throw new Exception("Missing " + plugin_name + " file in working directory");
            }
            var pluginAssembly = Assembly.LoadFile(Path.Combine(GlobalsPds.PluginPathDir, plugin_name));

            Type pluginType = pluginAssembly.GetType("Plugin_IVAQC.IVAQC");

            try
            {
                plugin = Activator.CreateInstance(pluginType) as IPdsIVAQC;

                if (plugin != null)
                {
                    plugin.Init(DataManager.Base);

                    plugin.Manager();
                }

            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Apre l'interfaccia di invio dei flussi ACN
        /// </summary>
        public void InvioFlussoACN()
        {

            Boolean estrattoreAcn;
            // Users in region codes 160, 150 and 120 get the extractor GUI, opened through its
            // static OpenGUI with the user's IdStr followed by five empty strings. Every other
            // region gets the FlussiGUI type, opened with the data manager. In both cases a
            // missing DLL throws, while invocation errors are only logged.
            string codiceRegione = DataManager.Base.User.CodiceRegione;

            if (codiceRegione == "160" || codiceRegione == "150" || codiceRegione == "120")
            {
                estrattoreAcn = true;
            }
            else
            {
                estrattoreAcn = false;
            }

            if (estrattoreAcn)
            {

                String plugin_name = "MilleExtractor.dll";
                if (!File.Exists(Path.Combine(GlobalsPds.PluginPathDir, plugin_name)))
                {
                    throw new Exception("Missing " + plugin_name + " file in working directory");
                }
                var pluginAssembly = Assembly.LoadFile(Path.Combine(GlobalsPds.PluginPathDir, plugin_name));

                Type pluginType = pluginAssembly.GetType("MilleExtractor.ExtractorGUI");

                try
                {
                    pluginType.InvokeMember("OpenGUI", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static, null, null, new object[] {
                        DataManager.Base.User.IdMw.IdStr,
                        "",
                        "",
                        "",
                        "",
                        ""
                        });


                }
                catch (Exception e)
                {
                    Core.logger.Error(e.Message);
                }
            }

            else
            {

                String plugin_name = "FlussiAcnVeneto.dll";
                if (!File.Exists(Path.Combine(GlobalsPds.PluginPathDir, plugin_name)))
                {
                    throw new Exception("Missing " + plugin_name + " file in working directory");
                }
                var pluginAssembly = Assembly.LoadFile(Path.Combine(GlobalsPds.PluginPathDir, plugin_name));

                Type pluginType = pluginAssembly.GetType("Elvetia.Veneto.FlussiGUI");

                try
                {
                    pluginType.InvokeMember("OpenGUI", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static, null, null, new object[] { DataManager.Base });
                }
                catch (Exception e)
                {
                    Core.logger.Error(e.Message);
                }

            }
        }

        /// <summary>
        /// 	Permette di Inizializzare un ciclo prescrittivo
        /// </summary>
        public void InizioCicloPrescrittivo()
        {
            // While this flag is set, PrescriptionPush queues each new row id in _queueRowIds
            // instead of sending SAASPE rows. The flag stays set until FineCicloPrescrittivo, or
            // until _process_prescription_cycle clears it.
            logger.Info("Inizio ciclo prescrittivo");
            _inizioCiclo = true;
        }

        /// <summary>
        /// Chiude il ciclo prescrittivo e invia le righe accodate
        /// </summary>
        /// <param name="AsyncMode">FSE/SISS Send modalità asincrona da gestore ciclo SISS</param>
        public void FineCicloPrescrittivo(Boolean AsyncMode = true)
        {
            // Clears the flag, then sends the collected ids in one request.
            // _process_prescription_cycle clears both the list and the flag again in its finally
            // block.
            logger.Info("Fine ciclo prescrittivo");
            _inizioCiclo = false;
            _process_prescription_cycle();
        }

        /// <summary>
        /// Metodo per configurare codici a barre
        /// </summary>
        public void ConfiguraBarcodeStampanti()
        {
            String regione = GetRegioneFromRegister();

            // The year passed to the barcode dialog is the last two digits of the current year.
            // The region is read from the registry and is empty when not set.
            string anno = Convert.ToString(DateTime.Today.Year).Substring(2);
            BarcodeRicetta barcodeSettings = new BarcodeRicetta(regione, anno, _username, _dataManager);

            barcodeSettings.ShowDialog();
        }

        /// <summary>
        /// Reads REGIONE under the local-machine options key opened here. A missing key or value
        /// gives an empty string.
        /// </summary>
        private static string GetRegioneFromRegister()
        {

            String ret = "";

            using (RegistryKey localmachine = Registry.LocalMachine)
            {
                RegistryKey key = localmachine.OpenSubKey(@"SOFTWARE\Elvetia-Teltaza\OPZIONI", false);

                if (key != null)
                {

                    object keyValue = key.GetValue(@"REGIONE");
                    if (keyValue != null)
                    {
                        ret = Convert.ToString(keyValue);
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Creates the PDS\Ambulatori folder under the current directory when it is missing. The
        /// selection dialog opens only when more than one settings file exists.
        /// </summary>
        public void GestioneAmbulatori()
        {
            if (!Directory.Exists(Path.Combine("PDS", "Ambulatori")))
            {
                Directory.CreateDirectory(Path.Combine("PDS", "Ambulatori"));
            }

            using (frmAmbulatorio frm_gs_ambulatorio = new frmAmbulatorio())
            {
                if (Directory.GetFiles(Path.Combine("PDS", "Ambulatori"), "*.xml").Length > 1)
                {
                    frm_gs_ambulatorio.ShowDialog();
                }
            }
        }

        public void ConfiguraStampanti()
        {
            // Only an OK result refreshes the local printer settings and then tells the
            // ThinChatClient to reload them. _userId must already have been set by Login.
            var frm = new ConfiguazioneStampanti(_dataManager.Base, true);
            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string userId = _userId.IdEsa;

                this.RetrievePrinterInfo();
                this._RetrievePrinterInfo(userId);
            }
        }

        // Controlla in millebridge se il paziente che si sta cercando di aprire non è in procinto di essere sincronizzato
        // Torna una stringa vuota se il paziente può essere aperto altrimenti torna un errore da mostrare all'utente.
        public string IsAccessToPatientAllowed(string idPatient)
        {
            // Returns a message when the sync queue holds entries for this patient with Direction
            // "S" and Status "P"; otherwise it returns an empty string, which means the patient
            // may be opened.
            string errore = string.Empty;
            IdMwPatient patientIdMw = new IdMwPatient(idPatient);
            using (var sincdao = new SyncQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                var queList = sincdao.GetList(patientIdMw.IdEsa);
                var sendList = queList.Where(x => x.Direction.Equals("S") && x.Status.Equals("P")).ToList();
                if (sendList.Count > 0)
                {
                    errore = "Sincronizzazione del paziente in corso, attendere.";
                }
            }
            return errore;
        }

        public string MergePatient(string idUser, string idPatient)
        {
            // Looks for a duplicate of the patient for this user and, when one is found, calls
            // AccorpaPazienti with the duplicate's id first and the selected patient second.
            // Returns the duplicate's id after StringToHex when the merge succeeds. Otherwise, and
            // on any logged error, it returns idPatient unchanged.
            var idPatienteOutput = idPatient;

            try
            {
                IdMwPatient patientIdMw = new IdMwPatient(idPatient);
                IdMwUser userIdMw = new IdMwUser(idUser);

                _dbcp = _dbcp ?? Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());

                //cerco se ci sono dei duplicati per il paziente
                using (var dao = new MilleDbStorage(_dbcp))
                {
                    string idPatienteDuplicato;

                    if (dao.cerca_paziente_duplicati(patientIdMw.IdEsa, string.Empty, userIdMw, out idPatienteDuplicato))
                    {
                        DateTime date_of_death = DateTime.Now; // solo valore di default
                        //accorpo paziente duplicato come sopra al selezionato nella ricerca
                        if (dao.AccorpaPazienti(idPatienteDuplicato.StringToHex(), patientIdMw.IdEsa, date_of_death, null, false))
                        {
                            idPatienteOutput = idPatienteDuplicato.StringToHex();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }

            return idPatienteOutput;
        }

        public string LockPatient(string idPatient)
        {
            IdMwPatient patientIdMw = new IdMwPatient(idPatient);

            using (var dao = new MilleDbStorage(_backEnd.CloneToDbConnectionParams()))
            {
                // Sets the patient's sync marker by IdStr, passing the value 240. UnlockPatient
                // resets the same marker. Both methods always return an empty string.
                dao.SyncMLInProgressSet(SyncLockType.PATIENT, patientIdMw.IdStr, 240);
            }

            return string.Empty;
        }

        public string UnlockPatient(string idPatient)
        {
            IdMwPatient patientIdMw = new IdMwPatient(idPatient);

            using (var dao = new MilleDbStorage(_backEnd.CloneToDbConnectionParams()))
            {
                dao.SyncMLInProgressReset(SyncLockType.PATIENT, patientIdMw.IdStr);
            }

            return string.Empty;
        }


        /// <summary>
        /// Restituisce l'indirizzo ip del server Millewin
        /// </summary>
        public string GetMillewinServerIp()
        {
            return GenericUtils.GetMillewinServerIp();
        }

        /// <summary>
        /// Metodo per verificare la versione dello schema ed aggiornarlo sul db
        /// </summary>
        public void UpdateDbSchema()
        {
            // Compares the latest schema version with the database version, both dotted strings.
            // With the same major number and a higher minor, the schema is updated without asking.
            // With a higher major, only a message is shown, unless the property turns it off.
            // Example: 5.3 against 5.1 updates, 6.0 against 5.9 warns, 5.1 against 5.3 does
            // nothing. A version with no dot or a non-numeric part throws and is logged.
            try
            {
                Utility.Schema.AggiornamentoSchemaDll schema = new Utility.Schema.AggiornamentoSchemaDll();

                string ultimaVersioneSchema = schema.DammiUltimaVersioneSchema();
                string versioneDatabase = schema.DammiVersioneDatabase();

                string[] ultima = ultimaVersioneSchema.Split('.');
                string[] database = versioneDatabase.Split('.');

                //Stesso major number ma nuovo minor
                if ((ultima[0] == database[0]) && (int.Parse(ultima[1]) > int.Parse(database[1])))
                {
                    schema.AggiornaSchema(true);
                }
                else if ((int.Parse(ultima[0]) > int.Parse(database[0])) && (ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "DB_attiva_messaggi_per_aggiornamento_automatico_schema") != "no"))
                {
                    MessageBox.Show("È richiesto un aggiornamento del database." + Environment.NewLine + Environment.NewLine + "Procedere da Centrale di Controllo, menu:" + Environment.NewLine + "Manutenzione -> Schema Postgresql -> Aggiornamento disponibile -> Aggiorna Schema", "ATTENZIONE!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }
        }


        /// <summary>
        /// Salva il registro delle richieste in uscita
        /// </summary>
        /// <param name="logString"></param>
        /// <param name="project"></param>
        public void LogRequest(string logString, string project, string service, Boolean bGetUniqueFilename, string fileExt = ".xml")
        {
            try
            {
                // bGetUniqueFilename is passed inverted as the log manager's last argument.
                // LogResponse and Log do the same, and all three only log their own errors.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(logString, project, service, fileExt, !bGetUniqueFilename);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Salva il registro delle risposte in arrivo
        /// </summary>
        /// <param name="logString"></param>
        /// <param name="project"></param>
        /// <param name="service"></param>
        public void LogResponse(string logString, string project, string service, Boolean bGetUniqueFilename, string fileExt = ".xml")
        {
            try
            {
                // SAASPE_RESPONSE_VENETO_MWEDS_20140319_000945406_STRUTTURE_LISTA_REGIONE_140126.XML
                ManagerProxy.getInstance().DebugLogManager.LogResponse(logString, project, service, fileExt, !bGetUniqueFilename);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Effettua un log su file<br></br>
        /// relFileName può contenerne l'estensione.<br></br>
        /// </summary>
        /// <param name="logString"></param>
        /// <param name="relFileName"></param>
        public void Log(string logString, string relFileName, Boolean bGetUniqueFilename)
        {
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogFile(logString, relFileName, !bGetUniqueFilename);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Cripta una stringa con l'algoritmo di cifratura di Millewin
        /// </summary>
        public string EncryptText(string strText)
        {
            try
            {
                // EncryptText, DecryptText, Encrypt and Decrypt all log any error and return an
                // empty string.
                return Eu.Teltaza.MilleCommons.Utility.Crypto.EncryptText(strText);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Decripta una stringa cifrata con EncryptText
        /// </summary>
        public string DecryptText(string strText)
        {
            try
            {
                return Eu.Teltaza.MilleCommons.Utility.Crypto.DecryptText(strText);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string Encrypt(string strText, string strEncrKey)
        {
            try
            {
                return Eu.Teltaza.MilleCommons.Utility.Crypto.Encrypt(strText, strEncrKey);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
                return string.Empty;
            }
        }
        public string Decrypt(string strText, string strEncrKey)
        {
            try
            {
                return Eu.Teltaza.MilleCommons.Utility.Crypto.Decrypt(strText, strEncrKey);
            }
            catch (Exception e)
            {
                Core.logger.Error(e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// # Metodo per criptare allegati in millewin<br></br>
        /// # Il metodo applica AES all'xml dell'allegato. Il metodo prevede che l'AES sia applicato in modo che
        /// l'accesso al file in lettura sia possibile solo dal programm Millewin indipendentemente dall'utente del
        /// sistema operativo con cui si accede. A garanzia di questo le chiavi di cifratura sono salvate su windows con
        /// utente SYSTEM. <br></br>
        /// Si noti che non è possibile criptare un file in un posto e decriptarlo in un altro.
        /// </summary>
        public bool EncryptAttachment(string inFile, string outFile)
        {
            // Returns true once the output file has been written and false after any logged error.
            // The CryptoAttachment instance is shared with DecryptAttachment.
            bool result = false;
            try
            {
                if (cryptAttach == null) cryptAttach = new CryptoAttachment();

                cryptAttach.EncryptFile(inFile, outFile);
                result = true;
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }
            return result;
        }

        /// <summary>
        /// Metodo per decriptare allegati cifrati con EncryptAttachment
        /// </summary>
        public bool DecryptAttachment(string inFile, string outFile)
        {
            bool result = false;
            try
            {
                if (cryptAttach == null) cryptAttach = new CryptoAttachment();

                cryptAttach.DecryptFile(inFile, outFile);
                result = true;
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
            }
            return result;
        }

        #region Encrypted Credentials Methods

        /// <summary>
        /// Restituisce le credenziali contenute per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        /// <param name="credentialsId">id dell'utenza servizio</param>
        /// <param name="isPinRequired">true se il servizio prevede il pin </param>
        /// <param name="codiceFiscaleIntestatarioCredenziali"></param>
        /// <returns>array: 0 username, 1 password, 2 pin, 3 data ultimo rinnovo password, 4 data ultimo rinnovo pin</returns>
        public String[] GetCredenziali(String credentialsId, Boolean isPinRequired, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String usernameSuffix = "_uid")
        {
            // Builds a minimal User from the given id and fiscal code. Returns a five-element
            // array: username, password, PIN, and the two renewal dates as yyyy-MM-dd, or null
            // where a date is not set. The certificate output is discarded.
            X509Certificate2 cert;
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            Credenziali credenziali = EncryptedCredentialsWrapper.GetCredenziali(credentialsId, isPinRequired, codiceFiscaleIntestatarioCredenziali, user, out cert, usernameSuffix);

            return new String[] { credenziali.Username, credenziali.Password, credenziali.Pincode, credenziali.DataUltimoRinnovoPassword?.ToString("yyyy-MM-dd"), credenziali.DataUltimoRinnovoPincode?.ToString("yyyy-MM-dd") };
        }

        /// <summary>
        /// Imposta le credenziali contenute per un determinato usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public void SetCredenziali(String credentialsId, Boolean isPinRequired, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String username, String password, String pin, String usernameSuffix = "_uid")
        {
            // This and the remaining credential wrappers build the same minimal User and pass
            // straight through to EncryptedCredentialsWrapper. Exceptions are not caught here and
            // reach the COM caller.
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            Credenziali credenzialiSalvate = new Credenziali() { Username = username, Password = password, Pincode = pin };
            EncryptedCredentialsWrapper.SetCredenziali(credentialsId, isPinRequired, codiceFiscaleIntestatarioCredenziali, user, credenzialiSalvate, usernameSuffix: usernameSuffix);
        }

        /// <summary>
        /// Restituisce l'username contenuto per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public String GetUsername(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String usernameSuffix = "_uid")
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            return EncryptedCredentialsWrapper.GetUsername(credentialsId, codiceFiscaleIntestatarioCredenziali, user, usernameSuffix);
        }

        /// <summary>
        /// Imposta l'username contenuto per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public void SetUsername(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String username, String usernameSuffix = "_uid")
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            EncryptedCredentialsWrapper.SetUsername(credentialsId, codiceFiscaleIntestatarioCredenziali, user, username, usernameSuffix);
        }

        /// <summary>
        /// Restituisce la password contenuta per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public String GetPassword(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            return EncryptedCredentialsWrapper.GetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
        }

        /// <summary>
        /// Imposta la password contenuta per un determinato usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public void SetPassword(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String password)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            EncryptedCredentialsWrapper.SetPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user, password);
        }

        /// <summary>
        /// Restituisce il pin contenuto per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public String GetPin(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            return EncryptedCredentialsWrapper.GetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
        }

        /// <summary>
        /// Imposta il pin contenuto per un determinato servizio usando la chiave di criptazione legata all'utente loggato
        /// </summary>
        public void SetPin(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw, String pin)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            EncryptedCredentialsWrapper.SetPin(credentialsId, codiceFiscaleIntestatarioCredenziali, user, pin);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>            
        public void LockPassword(String credentialsId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            EncryptedCredentialsWrapper.LockPassword(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void DeletePassword(String projectId, String codiceFiscaleIntestatarioCredenziali, String codiceFiscaleUtenteMw, String idUtenteMw)
        {
            User user = new User { IdMw = new IdMwUser(idUtenteMw), CodiceFiscale = codiceFiscaleUtenteMw };
            EncryptedCredentialsWrapper.DeletePassword(projectId, codiceFiscaleIntestatarioCredenziali, user);
        }

        #endregion Encrypted Credentials Methods

        /// <summary>
        /// Richiama il metodo che propone all'utente l'uso di un indirizzo specifico dividendo i valori tramite pipe o punto e virgola
        /// </summary>
        /// <param name="message">Messaggio da visualizzare sulla textbox</param>
        /// <param name="messageToUseIfNoValidAddress">Messaggio per il caso in cui non vi siano indirizzi validi da mostrare come suggerimento da passare</param>
        /// <param name="title">Titolo della textbox</param>
        /// <param name="contactTypeTag">Preferisce l'indirizzo indicato da questo tag date as  recipenti.indirizzo_email.<data_indirizzo_email_paziente></param>
        /// <param name="xmlPublImpegnativa">Xml da cui cercare se presente il tag data_indirizzo_email_paziente</param>
        /// <param name="buttonOkText">Testo del bottone OK</param>
        /// <param name="buttonCancelText">Testo del bottone Cancel</param>
        /// <returns>true/false se indirizzo valido/non valido</returns>
        public bool GetContactAddress(string message, string messageToUseIfNoValidAddress, string title, string contactTypeTag, string xmlPublImpegnativa, int silent, bool askToSave, out string selectedAddress, string buttonOkText = "Ok", string buttonCancelText = "Cancel", string defaultAddress = "", int textBoxLength = 250)
        {
            // silent arrives through COM as an int and is cast to DaoTools.Silent without checking
            // the range.
            return DaoTools.GetContactAddress(message, messageToUseIfNoValidAddress, title, contactTypeTag, xmlPublImpegnativa, (DaoTools.Silent)silent, askToSave, out selectedAddress, buttonOkText, buttonCancelText, defaultAddress, textBoxLength);
        }

        #region OpenPDF
        #region PdfToPdfa

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pdfByteArray"></param>
        /// <returns></returns>
        public byte[] PdfToPdfA3Converter(object pdfByteArray)
        {
            byte[] result = null;
            try
            {
                // COM passes the bytes as an object, which GetArrayFromObject turns into a byte
                // array. This and the other PDF wrappers log errors and rethrow them.
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.PdfToPdfA3Converter(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(pdfByteArray));
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }
            return result;
        }

        /// <summary>
        /// Prende come parametro un array di bytes contenente un pdf/a e
        /// ricava un array con il contenuto di ogni allegato relativo al pdf stesso
        /// </summary>
        /// <param name="pdfByteArray"></param>
        /// <returns></returns>
        public string[] PdfA3_ExtractEmbeddedFiles(object pdfByteArray)
        {
            string[] result = null;
            try
            {
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.PdfA3_ExtractEmbeddedFiles(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(pdfByteArray));
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }
            return result;
        }

        /// <summary>
        /// Prende come parametro 4 array: il pdf,
        /// la lista dei nomi dei file degli allegati, la lista delle descrizioni degli allegati, e la lista dei files da iniettare come allegati dentro il pdf
        /// e crea un pdf/a
        /// </summary>
        /// <param name="pdfByteArray"></param>
        /// <param name="FileNameArrayToInject"></param>
        /// <param name="FileDescriptionArrayToInject"></param>
        /// <param name="base64FileContentArrayToInject"></param>
        /// <returns></returns>
        public byte[] PdfA3_InjectEmbeddedFiles(object pdfByteArray, object FileNameArrayToInject, object FileDescriptionArrayToInject, object base64FileContentArrayToInject)
        {
            byte[] result = null;
            try
            {
                // The three arrays are matched by position, so file i gets name i and description
                // i. The base64 array drives the loop, so a shorter name or description array
                // throws IndexOutOfRangeException, which is logged and rethrown.
                string[] filenamearray = Utility.Tools.GetArrayFromObject<string>(FileNameArrayToInject);
                string[] filedescarray = Utility.Tools.GetArrayFromObject<string>(FileDescriptionArrayToInject);
                string[] base64array = Utility.Tools.GetArrayFromObject<string>(base64FileContentArrayToInject);

                int i = 0;
                List<(string name, string desc, string base64)> _filearray = new List<(string, string, string)>();
                foreach (string item in base64array)
                {
                    // The indexes are evaluated left to right, so all three read the same i before
                    // i++ increments it.
                    _filearray.Add((filenamearray[i], filedescarray[i], base64array[i++]));
                }

                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.PdfA3_InjectEmbeddedFiles(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(pdfByteArray), _filearray.ToArray());
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }

            return result;
        }

        #endregion
        #region ToPdfA3

        /// <summary>
        /// Prende come parametro un array di bytes contenente un html completo di allegati
        /// (data-uri image base64) ed eventualmente css e javascript esterni e crea un pdf/a
        /// 
        /// NOTA. l'html deve contenere tag "object.title" e "object.data" opportunamente popolati
        /// </summary>
        /// <param name="htmlByteArray"></param>
        /// <returns></returns>
        public byte[] HtmlToPdfA3(object htmlByteArray)
        {
            byte[] result = null;
            try
            {
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.HtmlToPdfA3(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(htmlByteArray));
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Prende come parametro un array di bytes contenente un xml e il nome del file xslt da utilizzare 
        /// per la trasformazione in html.
        /// 
        /// il template xslt deve produrre un html completo di allegati (data-uri image base64) ed eventualmente css e javascript esterni
        /// 
        /// NOTA. l'html deve contenere tag "object.title" e "object.data" opportunamente popolati<br></br>
        /// Il metodo prima effettua la trasformazione xsl>html poi crea il pdf/a3
        /// </summary>
        /// <param name="xmlByteArray"></param>
        /// <param name="xsltFile"></param>
        /// <returns></returns>
        public byte[] XmlToPdfA3(object xmlByteArray, string xsltFile)
        {
            byte[] result = null;
            try
            {
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.XmlToPdfA3(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(xmlByteArray), xsltFile);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }

            return result;
        }

        #endregion
        #region ToPdfA2

        /// <summary>
        /// Prende come parametro un array di bytes contenente un html completo di allegati 
        /// (data-uri image base64), css e javascript inline, 
        /// e lo converte in pdfa2.
        /// </summary>
        /// <param name="htmlByteArray"></param>
        /// <returns></returns>
        public byte[] HtmlToPdfA2(object htmlByteArray)
        {
            byte[] result = null;
            try
            {
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.HtmlToPdfA2(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(htmlByteArray));
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Prende come parametro un array di bytes contenente un xml e il nome del file xslt da utilizzare 
        /// per la trasformazione in html completo 
        /// (data-uri image base64), css e javascript inline, 
        /// e lo converte in pdfa2 
        /// </summary>
        /// <param name="xmlByteArray"></param>
        /// <param name="xsltFile"></param>
        /// <returns></returns>
        public byte[] XmlToPdfA2(object xmlByteArray, string xsltFile)
        {
            byte[] result = null;
            try
            {
                result = Eu.Teltaza.MilleCommons.Utility.PdfUtils.XmlToPdfA2(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetArrayFromObject<byte>(xmlByteArray), xsltFile);
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                throw e;
            }

            return result;
        }


        #endregion
        #endregion OpenPdf

        public bool OpenCloudConfiguration(string codice, string origine)
        {
            try
            {
                logger.Info("Select(medico: '" + codice + "')");
                // Returns true once the request has been posted, whatever the client replies.
                RGRegoleFuncProt func = new RGRegoleFuncProt("OPEN_CLOUD_CONFIG", true);

                JObject parameters = new JObject();
                parameters.Add("codice", codice);
                parameters.Add("origine", origine);
                func.AddParamByRef(parameters.ToString());
                string str = JsonConvert.SerializeObject(func);

                SendAndWaitResponse(str);
                return true;
            }
            catch (Exception e)
            {
                Core.logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Avvia il processo di recupero e registrazione degli addon associati all'utente in background
        /// </summary>
        /// <param name="userId">L'id dell'utente</param>
        public void GetAndRegisterAssociatedUsersAddonsAsync(string userId)
        {
            // Runs the lookup on a thread-pool Task and returns at once. Exceptions stay inside
            // the unobserved Task and are never reported to the caller.
            Task.Factory.StartNew(() => {
                GetAndRegisterAssociatedUsersAddons(userId);
            });
        }

        /// <summary>
        /// Effettua la richiesta ad ASSO dell'elenco degli addons associati agli utenti di una figura e registra localmente le nuove associazioni
        /// </summary>
        /// <param name="userId">L'id dell'utente loggato</param>
        public void GetAndRegisterAssociatedUsersAddons(string userId)
        {
            // A DIPENDENTE_STATO_MASTER user contributes only its own fiscal code; any other user
            // contributes every code from GetUserCfListFromFigure. The codes are processed one
            // after another, and the first exception stops the remaining ones.
            List<string> cfList = new List<string>();

            using (var dao = new MilleBridge.Queue.AdoUserDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                IUser currentUser = dao.FindById(new IdMwUser(userId));
                if (currentUser.Tipo == TipoUtente.DIPENDENTE_STATO_MASTER)
                {
                    cfList.Add(currentUser.CodiceFiscale);
                }
                else
                {
                    //Cerco tutti gli utenti del master e del suo gruppo
                    cfList.AddRange(dao.GetUserCfListFromFigure(new IdMwUser(userId)));
                }
            }

            foreach (string userCf in cfList)
            {
                GetAndRegisterPersonalAddons(userCf);
            }
        }

        /// <summary>
        /// Effettua la richiesta ad ASSO dell'elenco degli addons associati all'utente e registra localmente le nuove associazioni
        /// </summary>
        /// <param name="userCf">Il codice fiscale dell'utente</param>
        public void GetAndRegisterPersonalAddons(string userCf)
        {
            // Registration depends on two pipe-separated national properties. With no allowed
            // list, nothing happens. With an allowed list that lacks ALL, only the listed addon
            // ids are registered. With ALL, every addon is registered except the denied ones, and
            // the denied list defaults to "003" when its property is missing. Example: allowed
            // "ALL" and no denied property registers everything except 003.
            string[] defaultDeniedAddonsList = new[] { "003" };

            string[] allowedAddonsList = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "ASSO_lista_addons_consentiti"))?.Split('|');
            string[] deniedAddonsList = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "ASSO_lista_addons_negati"))?.Split('|') ?? defaultDeniedAddonsList;

            if (allowedAddonsList != null)
            {
                string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "ASSO_url_lista_licenze");

                // Each tuple carries the addon id, start date, note, end date, licence id, user id
                // and user fiscal code. Only the id, user id and end date are passed to
                // RegisterAddon.
                List<(string idAddon, string dataInizio, string note, string dataFine, string idLicenza, string idUtente, string cfUtente)> addonList = Utility.Tools.GetAddonListFromCloud(userCf, url);

                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("Lista addon recuperati da ASSO per l'utente " + userCf + ":" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, addonList));
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("Lista addon consentiti da registro/rgregole:" + Environment.NewLine + Environment.NewLine + string.Join("|", allowedAddonsList));

                if (!allowedAddonsList.Contains("ALL"))
                {
                    foreach ((string idAddon, string dataInizio, string note, string dataFine, string idLicenza, string idUtente, string cfUtente) in addonList.Where(a => allowedAddonsList.Contains(a.idAddon)))
                    {
                        DaoTools.RegisterAddon(idAddon, idUtente, dataFine);
                    }
                }
                else
                {
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg("Lista addon negati da registro:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, deniedAddonsList));

                    foreach ((string idAddon, string dataInizio, string note, string dataFine, string idLicenza, string idUtente, string cfUtente) in addonList.Where(a => deniedAddonsList == null || !deniedAddonsList.Contains(a.idAddon)))
                    {
                        DaoTools.RegisterAddon(idAddon, idUtente, dataFine);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the viewer for one or more pipe-separated prescription ids, using a separate Pds
        /// created with role C and the given credentials and disposed when the dialog closes. When
        /// the user's printer entry names inherited settings, GlobalsPds.UserIdPrinterSettings is
        /// switched to them first. Errors while creating the Pds propagate. Errors inside the try
        /// are returned as their message text, and success returns an empty string.
        /// </summary>
        public string PrescriptionViewer(string idPatient, string idPrescription, string codiceRegione, string currentUserId, string username, string password)
        {
            BackEndConnectionsParams backEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()));

            List<String> idPrescrList = idPrescription.Split('|').ToList();

            using (Pds pds = new Pds("C", username, password, backEnd))
            {
                try
                {
                    string userId = new IdMwUser(currentUserId).IdStr;

                    if (GlobalsPds.PrinterSettings != null && GlobalsPds.PrinterSettings.UserSelectedPrinters.FindAll(u => u.UserId == userId).Count > 0 && !string.IsNullOrEmpty(GlobalsPds.PrinterSettings.UserSelectedPrinters.FirstOrDefault(u => u.UserId == userId).InheritedUserSettings))
                    {
                        GlobalsPds.UserIdPrinterSettings = GlobalsPds.PrinterSettings.UserSelectedPrinters.FirstOrDefault(u => u.UserId == userId).InheritedUserSettings;
                    }

                    Ricetta ricetta = new Ricetta(pds, idPrescrList, idPatient);
                    ricetta.ShowDialog();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
            return "";
        }
        #region Dictionaries

        /// <summary>
        /// This and the lookups below pass straight through to DaoTools, with no extra handling
        /// here.
        /// </summary>
        public string GetFseDictionary(String dictionaryName)
        {
            return DaoTools.GetFseDictionary(dictionaryName);
        }

        #region TypeCode

        public String GetTypeCodeValue(String code)
        {
            return DaoTools.GetTypeCodeValue(code);
        }

        public String GetTypeCodeKey(String description)
        {
            return DaoTools.GetTypeCodeKey(description);
        }


        #endregion
        #region ClassCode
        public String GetClassCodeValue(String code)
        {
            return DaoTools.GetClassCodeValue(code);
        }

        public String GetClassCodeKey(String description)
        {
            return DaoTools.GetClassCodeKey(description);
        }

        public String GetPracticeSettingCodeValue(String code)
        {
            return DaoTools.GetPracticeSettingCodeValue(code);
        }

        public String GetPracticeSettingCodeKey(String description)
        {
            return DaoTools.GetPracticeSettingCodeKey(description);
        }
        #endregion
        #region ActiveType

        public String GetActiveTypeCodeValue(String code)
        {
            return DaoTools.GetActiveTypeCodeValue(code);
        }

        public String GetActiveTypeCodeKey(String description)
        {
            return DaoTools.GetActiveTypeCodeKey(description);
        }
        #endregion
        #region ManagedType

        public String GetManagedTypeCodeValue(String code)
        {
            return DaoTools.GetManagedTypeCodeValue(code);
        }

        public String GetManagedTypeCodeKey(String description)
        {
            return DaoTools.GetManagedTypeCodeKey(description);
        }

        #endregion
        #endregion

        #region visibility dialog

        /// <summary>
        /// Apre la finestra per permettere la selezione delle impostazioni di privacy di un documento
        /// </summary>
        /// <returns></returns>
        public string GetVisibilitySettings(string value, bool updateRiservatezza)
        {
            // Shows the default cursor while the modal dialog is open, even when the host has a
            // wait cursor on, and restores the previous cursor state in the finally block. Returns
            // the dialog's RetValue on OK and an empty string otherwise.
            string result = string.Empty;
            System.Windows.Forms.Cursor currSavedCursor = System.Windows.Forms.Cursor.Current;
            bool currentSavedUseWaitCursor = System.Windows.Forms.Application.UseWaitCursor;
            try
            {
                System.Windows.Forms.Application.UseWaitCursor = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                var f = new frmVisibilitaDocumento(value, updateRiservatezza);
                if (f.ShowDialog() == DialogResult.OK)
                {
                    result = f.RetValue;
                }
            }
            finally
            {
                System.Windows.Forms.Application.UseWaitCursor = currentSavedUseWaitCursor;
                System.Windows.Forms.Cursor.Current = currSavedCursor ?? System.Windows.Forms.Cursors.Default;
            }

            return result;
        }
        #endregion

        // Method to get parameters for Analyses

        /// <summary>
        /// Method usefull to get a list of analysis bean related to specific loinc code
        /// </summary>
        /// <param name="codiceLoinc"></param>
        /// <param name="regione"></param>
        /// <returns>return result in json string </returns>
        public string GetAnalitaMw(string codiceLoinc, string regione = null)
        {
            return JsonConvert.SerializeObject(DaoTools.GetAnalitaMw(codiceLoinc, regione));
        }

        public string GetPadreMw(string allAnalitaResultsJson, string regione)
        {
            try
            {
                // The input JSON must deserialize into a list of lists of DaoTools.AnalitaResult.
                // Any failure returns text starting with "Error: " instead of JSON, so callers
                // must check for that prefix.
                return JsonConvert.SerializeObject(DaoTools.GetPadreMw(JsonConvert.DeserializeObject<List<List<DaoTools.AnalitaResult>>>(allAnalitaResultsJson), regione));
            }
            catch (Exception ex) { 
                return "Error: " + ex.Message;
            }
        }

        #region Invio mail in Bulk
        /// <summary>
        /// Sends one bulk mail to the patients in jsonPazienti. The sender's display name combines
        /// the user's title, name and surname with a fixed no-reply address. Addresses that fail
        /// EmailAddress validation are left out of the send and listed in the response message. Any
        /// error returns JSON with an empty Key and the error text in Message.
        /// </summary>
        public string SendMailBulk(string userId, string jsonPazienti, string strSubject, string strBody, string filtro, string attachBase64, string attachName)
        {
            string response = string.Empty;
            try
            {
                //Utilizzo proxy se definito
                WebProxy proxy = null;
                // A failed proxy lookup is only logged, and the mail is sent without a proxy.
                try
                {
                    proxy = DaoTools.GetProxy(GlobalsPds.BackEnd.CloneToDbConnectionParams());
                }
                catch (Exception e)
                {
                    Core.logger.Error(this, e);
                }

                IUser user = ((IUserAdapter<IUser>)new UserAdapter(GlobalsPds.BackEnd.CloneToDbConnectionParams())).GetUserFromId(new IdMwUser(userId).IdStr);
                string from = '"' + (string.IsNullOrEmpty(user.Qualifica) ? string.Empty : user.Qualifica + ' ') + user.Nome + ' ' + user.Cognome
                    + "\" <no-reply@studio-mailer.example>";
                // jsonPazienti must hold a lista array of objects, each with an email field, for
                // example {"lista":[{"email":"a"},{"email":"b"}]}. A missing field throws and
                // produces the error JSON.
                List<string> mails = JObject.Parse(jsonPazienti).SelectToken("lista").Children<JObject>().Select(paziente => paziente["email"].ToString()).ToList<string>();
                List<string> toIvalidsMails = mails.FindAll(e => new EmailAddress(e).IsValid == false).ToList();
                List<string> toValidMails = mails.Except(toIvalidsMails).ToList();

                response = DAO_BASE.MessageDispatcherLogic.SendMailBulk(from, toValidMails, strSubject, strBody, filtro, attachBase64, attachName, user.CodiceFiscale, ((IPdsUser)user).CodiceRegione, proxy);

                try //effettuo la manipolazione del JObject solo se possibile
                {
                    JObject JSonResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(response);
                    if (JSonResult != null && JSonResult["msg"] != null)
                    {
                        if (toIvalidsMails != null && toIvalidsMails.Count() > 0)
                        {
                            string ivalidMails = string.Join(Environment.NewLine, toIvalidsMails);
                            // When there are invalid addresses, msg is lowercased, "ok" is removed
                            // and the notice with the invalid list is appended. Example: msg "OK"
                            // with one invalid address becomes an empty first line, then the
                            // notice, then that address.
                            JSonResult["msg"] = JSonResult["msg"].ToString().ToLower().Replace("ok", string.Empty) + Environment.NewLine + "La mail non è stata inviata ai seguenti indirizzi non validi:" + Environment.NewLine + ivalidMails;
                        }
                        // The response is re-serialized whenever msg exists, even with no invalid
                        // addresses. A response that is not JSON is left unchanged and the parse
                        // error is logged.
                        response = Newtonsoft.Json.JsonConvert.SerializeObject(JSonResult);
                    }
                }
                catch (Exception ex) { Core.logger.Error("Errore nella manipolazione del JSON di message", ex); }
            }
            catch (Exception e)
            {
                Core.logger.Error(this, e);
                response = e.Message;
                response = JsonConvert.SerializeObject(new { Key = "", Message = response });
            }
            return response;
        }
        #endregion

        #region Report Email BULK
        public string MailStatus(string cfMedico)
        {
            string response = string.Empty;
            try
            {
                //Utilizzo proxy se definito
                WebProxy proxy = null;
                try
                {
                    proxy = DaoTools.GetProxy(GlobalsPds.BackEnd.CloneToDbConnectionParams());
                }
                catch (Exception e)
                {
                    Core.logger.Error(this, e);
                }

                // Uses the same proxy and error handling as SendMailBulk. The dispatcher's
                // response is returned as received; MailReport below does the same.
                response = DAO_BASE.MessageDispatcherLogic.EmailStatus(cfMedico, proxy);
            }
            catch (Exception e)
            {
                Core.logger.Error(this, e);
                response = e.Message;
                response = JsonConvert.SerializeObject(new { Key = "", Message = response });
            }
            return response;
        }

        public string MailReport(string cfMedico, string id, string status, string dataInizio, string dataFine)
        {
            string response = string.Empty;
            try
            {
                //Utilizzo proxy se definito
                WebProxy proxy = null;
                try
                {
                    proxy = DaoTools.GetProxy(GlobalsPds.BackEnd.CloneToDbConnectionParams());
                }
                catch (Exception e)
                {
                    Core.logger.Error(this, e);
                }

                response = DAO_BASE.MessageDispatcherLogic.EmailReport(cfMedico, id, status, dataInizio, dataFine, proxy);
            }
            catch (Exception e)
            {
                Core.logger.Error(this, e);
                response = e.Message;
                response = JsonConvert.SerializeObject(new { Key = "", Message = response });
            }
            return response;
        }
        #endregion

        #region MilleAnalytics
        
        /// <summary>
        /// Metodo helper di MilleAnalytics: verifica l'integrità della DLL, firma i parametri e invoca l'algoritmo richiesto sul COM
        /// </summary>
        /// <param name="algorithmId"></param>
        /// <param name="jsonParameters"></param>
        /// <param name="callerId"></param>
        /// <returns></returns>
        public string CallAndCheckMA(string algorithmId, string jsonParameters, string callerId)
        {
            // Ottenere il percorso della DLL dal ProgID
            // Gestisce anche la delega di inproc che usa CodeBase
            string GetDllPathFromProgId(string id)
            {
                // Resolves the COM server file for a ProgID from HKEY_CLASSES_ROOT: the ProgID
                // gives the CLSID, which gives InprocServer32. A CodeBase value, as written when a
                // managed assembly is registered, takes priority and becomes a local path when it
                // is a file URI. Otherwise the key's default value is used. On failure it returns
                // an Italian message instead of a path, which the File.Exists check then rejects.
                using (var progIdKey = Registry.ClassesRoot.OpenSubKey(id))
                {
                    if (progIdKey == null)
                        return "ProgID '" + id + "' non trovato.";

                    string clsid = progIdKey.OpenSubKey("CLSID")?.GetValue(null) as string;
                    if (clsid == null)
                        return "CLSID non trovato per il ProgID.";

                    using (var clsidKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                    {
                        if (clsidKey == null)
                            return "Chiave InprocServer32 non trovata.";

                        string codeBase = clsidKey.GetValue("CodeBase") as string;
                        if (!string.IsNullOrEmpty(codeBase))
                        {
                            Uri uri;
                            if (Uri.TryCreate(codeBase, UriKind.Absolute, out uri) && uri.IsFile)
                                return uri.LocalPath;
                            return codeBase;
                        }

                        string result = clsidKey.GetValue(null) as string;
                        if (string.IsNullOrWhiteSpace(result))
                            return "Percorso DLL non trovato (né CodeBase né Default).";

                        return result;
                    }
                }
            }

            // CheckMilleAnalytics
            string comProgId = "MilleAnalytics.MilleAnalytics";
            // CheckDllIntegrity matches this value as a substring of the certificate Subject.
            string expectedSubject = "ELVETIA S.P.A.";
            string salt = "PEM_PASSPHRASE_SALT_PLACEHOLDER";
            // The PEM passphrase is derived here: the SHA-256 hash of the UTF-8 salt, formatted by
            // BitConverter as dash-separated hex, with the dashes removed and the letters
            // lowercased. The result is 64 hex characters.
            string scrambledPass = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(salt))).Replace("-", "").ToLower();

            string dllPath = GetDllPathFromProgId(comProgId);
            if (!File.Exists(dllPath)) return "DLL non trovata.";

            // Integrity check
            if(!MilleAnalyticsDllIntegrityCheckPassed){
                // The check runs once per AppDomain: after a success, the static flag skips it on
                // later calls. On failure CheckDllIntegrity throws, so the exception reaches the
                // caller.
                if (CheckDllIntegrity(dllPath, expectedSubject))
                {
                    // MilleAnalytics DLL Integrity Check
                    MilleAnalyticsDllIntegrityCheckPassed = true;
                }
                else
                {
                    return "Controllo integrità della DLL fallito. Assicurati che la DLL sia firmata digitalmente e che il certificato sia valido.";
                }
            }

            // Firma dei parametri con la chiave privata, in base64
            string encryptedAndHashedParameters = EncryptAndHash(jsonParameters, scrambledPass);
            // The base64 signature of jsonParameters is appended to the caller id after an
            // underscore, while the parameters themselves are passed unchanged. Example: callerId
            // "X" becomes "X_" followed by the signature.
            string _callerId = callerId + "_" + encryptedAndHashedParameters;

            try
            {
                Type comType = Type.GetTypeFromProgID(comProgId);
                if (comType == null)
                    throw new Exception("Impossibile ottenere il tipo COM dal ProgID: " + comProgId);

                // The COM instance is created once and kept in a static field, so every Pds in the
                // AppDomain shares it. ExecuteAlgorithm is called late-bound through dynamic.
                if (comInstanceMA == null)
                {

                    comInstanceMA = Activator.CreateInstance(comType);
                }

                if (comInstanceMA == null) 
                    return string.Empty;

                return ((dynamic)comInstanceMA).ExecuteAlgorithm(algorithmId, jsonParameters, _callerId);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
        #region Private MilleAnalytics
        /// <summary>
        /// Controllo che la dll sia presente e firmata digitalmente
        /// </summary>
        private Boolean CheckDllIntegrity(string dllPath, string expectedSubject)
        {
            // it locks the dll so that no one can change it while we are checking it
            IntPtr handle = LoadLibraryEx(dllPath, IntPtr.Zero, 0x00000002);
            // LOAD_LIBRARY_AS_DATAFILE = 0x00000002

            if (handle == IntPtr.Zero)
                throw new Exception("Impossibile caricare la DLL in modo sicuro.");

            // Three checks run in order, and all must pass for true to be returned. First
            // WinVerifyTrust checks the file contents. Then the signer certificate's subject is
            // compared. Finally the chain is built online, with revocation checked across the
            // entire chain. Every failure throws. A CryptographicException while reading the
            // certificate becomes a not-signed message.
            try
            {
                // La firma deve coprire il contenuto del file: un file modificato non passa anche se conserva il certificato
                var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = dllPath };
                // pFile holds a native copy of fileInfo and is freed in the inner finally block
                // whatever WinVerifyTrust returns.
                IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                int trust;
                try
                {
                    Marshal.StructureToPtr(fileInfo, pFile, false);
                    // WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0 (la revoca è verificata sotto sulla catena), WTD_CHOICE_FILE = 1
                    var trustData = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                    trust = WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref trustData);
                }
                finally
                {
                    Marshal.FreeHGlobal(pFile);
                }
                // Any non-zero status is a failure and is reported as eight hex digits.
                if (trust != 0)
                    throw new Exception("Firma non valida o revocata:\n0x" + trust.ToString("X8"));

                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(dllPath));

                if (!cert.Subject.Contains(expectedSubject))
                    throw new Exception("Il soggetto del certificato non corrisponde.");

                // Revocation is checked online with a 30-second retrieval timeout. NoFlag
                // tolerates no chain errors, so this step fails when revocation status cannot be
                // retrieved.
                var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.Online,
                        RevocationFlag = X509RevocationFlag.EntireChain,
                        UrlRetrievalTimeout = TimeSpan.FromSeconds(30),
                        VerificationFlags = X509VerificationFlags.NoFlag
                    }
                };

                if (!chain.Build(cert))
                {
                    // Build ritorna True se il certificato è valido, e se la catena di certificati è valida, 
                    // ritorna False se il certificato non è valido o se la catena di certificati non è valida
                    var errorMessages = string.Join("\n", Array.ConvertAll(chain.ChainStatus, s => s.StatusInformation));
                    throw new Exception("Firma non valida o revocata:\n" + errorMessages);
                }

                return true;
            }
            catch (CryptographicException)
            {
                throw new Exception("La DLL non è firmata digitalmente.");
            }
            finally
            {
                FreeLibrary(handle); // Unlock the handle on the dll file
            }
        }

        /// <summary>
        /// Firma i parametri con la chiave privata e ritorna la stringa di base64(firma)
        /// </summary>
        /// <param name="jsonParameters"></param>
        /// <param name="scrambledPass"></param>
        /// <returns></returns>
        public static string EncryptAndHash(String jsonParameters, string scrambledPass)
        {
            // Signs jsonParameters. It reads the PEM private key embedded in Resources with the
            // derived passphrase, accepting either a key pair or a bare private key. It then signs
            // the UTF-8 bytes with SHA256withRSA and returns the signature in base64. The same
            // input always gives the same signature, because this RSA signature scheme is
            // deterministic.
            AsymmetricKeyParameter signingKey;

            using (var stringReader = new StringReader(Encoding.UTF8.GetString(Resources.private_key)))
            {
                var pemReader = new PemReader(stringReader, new PasswordFinder(scrambledPass));
                object pemObject = pemReader.ReadObject();

                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    signingKey = keyPair.Private;
                }
                else if (pemObject is AsymmetricKeyParameter privateKeyParams)
                {
                    signingKey = privateKeyParams;
                }
                else
                {
                    throw new Exception("Impossibile caricare la chiave privata da PEM.");
                }
            }

            byte[] dataBytes = Encoding.UTF8.GetBytes(jsonParameters);

            // Usare ISigner per firmare, con algoritmo SHA256withRSA
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, signingKey); // true = firma
            signer.BlockUpdate(dataBytes, 0, dataBytes.Length);
            byte[] signature = signer.GenerateSignature();

            string signatureBase64 = Convert.ToBase64String(signature);

            return signatureBase64;
        }

        /// <summary>
        /// PasswordFinder class if the privatekey is protected with a passphrase
        /// </summary>
        private class PasswordFinder : IPasswordFinder
        {
            /// <summary>
            /// Kept as a char array and cloned on every request, so the PEM reader cannot change
            /// the stored copy.
            /// </summary>
            private readonly char[] password;

            public PasswordFinder(string password)
            {
                this.password = password.ToCharArray();
            }

            public char[] GetPassword()
            {
                return (char[])password.Clone();
            }
        }
        #endregion
    }
}
