/*
 * Runs the program as a tray application: its UI thread hosts the Ricetta window while a
 * background thread serves local HTTP requests. Each request body is a JSON RGRegoleFuncProt.
 * Serve reads it, hands it to Execute on the UI thread through the hidden _ui control, and writes
 * the same object back as JSON with RetValue filled in. LOGIN must come first, because it builds
 * _pds, the tray icon and the window that the other functions use. LOGOUT is answered first, and
 * only then are the window and icon closed and the message loop ended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Contract;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elvetia.PDS.Framework
{
    /// <summary>
    /// Avvio di Gestione Studio (PDS.ThinChatClient.exe): riceve su 127.0.0.1:10101 /bs/osm/Func.do le
    /// funzioni RGRegoleFuncProt che il Pds del programma host invia (PdsHttHelper) e le passa alla
    /// finestra Ricetta, nel thread dell'interfaccia.
    /// </summary>
    public class GestioneStudioLauncher : ApplicationContext
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(GestioneStudioLauncher));

        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Never shown. It exists only so that Invoke and BeginInvoke can move calls from the
        /// listener thread onto the UI thread that created it.
        /// </summary>
        private readonly Control _ui = new Control();
        private NotifyIcon _notifyIcon;
        private Pds _pds;
        private Ricetta _ricetta;

        [STAThread]
        public static void Main()
        {
            // The log configuration is looked up next to the executable, not in the current
            // directory.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg", "GStudioCOM.log.xml")));
            Application.EnableVisualStyles();
            // Runs the message loop until Chiudi calls ExitThread. No main form is given, so
            // closing Ricetta alone does not end the program.
            Application.Run(new GestioneStudioLauncher());
        }

        public GestioneStudioLauncher()
        {
            // Creates the handle on the constructing thread, which is the one that later runs
            // Application.Run, so Invoke targets that thread. Without a handle, Invoke and
            // BeginInvoke throw.
            _ui.CreateControl();
            // Only requests under this prefix on the loopback address are accepted, such as
            // /bs/osm/Func.do.
            _listener.Prefixes.Add("http://127.0.0.1:10101/bs/osm/");
            _listener.Start();
            // A background thread, so it does not keep the process alive once the message loop
            // ends.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives. An HttpListenerException, for example when
                    // the listener is stopped, ends the loop. Requests are handled one after
                    // another by this single thread.
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }

                RGRegoleFuncProt func = null;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        func = JsonConvert.DeserializeObject<RGRegoleFuncProt>(reader.ReadToEnd());
                    }
                    // Asynchronous calls are answered OK at once and run later on the UI thread.
                    // Synchronous ones block this thread until Execute returns its value.
                    if (func.AsynCall)
                    {
                        func.RetValue = "OK";
                        _ui.BeginInvoke(new Func<RGRegoleFuncProt, string>(Execute), func);
                    }
                    else
                    {
                        func.RetValue = (string)_ui.Invoke(new Func<RGRegoleFuncProt, string>(Execute), func);
                    }
                }
                catch (Exception e)
                {
                    // A body that does not parse, or a failing Invoke, is only logged. The reply
                    // still goes out with whatever func holds at that point.
                    logger.Error(e);
                }

                byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(func));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                // The close is queued only after the reply has been closed, so the host gets its
                // answer before the window and the message loop go away.
                if (func != null && func.FuncName == "LOGOUT")
                {
                    _ui.BeginInvoke(new MethodInvoker(Chiudi));
                }
            }
        }

        /// <summary>Esegue una funzione ricevuta e ne rende il valore di ritorno.</summary>
        private string Execute(RGRegoleFuncProt func)
        {
            try
            {
                logger.Info("Funzione " + func.FuncName);
                // Only the first parameter is read, and only when it looks like a JSON object;
                // otherwise parameters is empty and every lookup below yields null. For example,
                // Params[0] = {"codice":"A1"} gives parameters["codice"] = "A1".
                JObject parameters = func.Params.Count > 0 && func.Params[0].TrimStart().StartsWith("{") ? JObject.Parse(func.Params[0]) : new JObject();
                // Every case except LOGIN and LOGOUT uses _pds or _ricetta, which LOGIN creates.
                // Before LOGIN they throw, and the catch below turns that into an empty return
                // value.
                switch (func.FuncName)
                {
                    case "LOGIN":
                        return Login(parameters, JObject.Parse(func.JsonConnectionParameters));
                    case "LOGOUT":
                        // Nothing to do here, because Serve queues Chiudi after sending the reply.
                        return "OK";
                    case "SELECT_PATIENT":
                        return _ricetta.SelectPatient((string)parameters["codice"]).ToString();
                    case "SELECT_PRESCRIPTION":
                        _ricetta.Riposiziona_su_ricetta_corrente((string)parameters["prescriptionId"]);
                        return "OK";
                    case "PROCESS_ROW_LIST":
                        // _rows carries a JSON-encoded string, so it is decoded once more to get
                        // the bare list of ids.
                        _pds.ProcessPrescriptionWithBw(LoadRows(JsonConvert.DeserializeObject<string>((string)parameters["_rows"])));
                        return "OK";
                    case "RETREIVEPRINTERINFO":
                        _pds.RetrievePrinterInfo();
                        return "OK";
                    case "NOTIFICA_EVENTO":
                        return NotificaEvento((string)parameters["s_nome_evento"], (string)parameters["s_dati_xml"]);
                    case "OPEN_CLOUD_CONFIG":
                        return ConfiguraCloud((string)parameters["codice"]);
                    default:
                        // An unknown name yields an empty RetValue, the same as a failure.
                        logger.Warn("Funzione sconosciuta: " + func.FuncName);
                        return string.Empty;
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                return string.Empty;
            }
        }

        /// <summary>Chiude la finestra e l'icona nel thread dell'interfaccia, poi termina il programma.</summary>
        private void Chiudi()
        {
            _ricetta?.Dispose();
            _notifyIcon?.Dispose();
            // Ends the ApplicationContext's message loop, which makes Application.Run in Main
            // return.
            ExitThread();
        }

        private string Login(JObject parameters, JObject backEndJson)
        {
            // Connection data comes from JsonConnectionParameters. A missing or null PortNumber
            // falls back to 5432.
            var backEnd = new BackEndConnectionsParams
            {
                HostName = (string)backEndJson["HostName"],
                PortNumber = (int?)backEndJson["PortNumber"] ?? 5432,
                DataBaseName = (string)backEndJson["DataBaseName"],
                UserName = (string)backEndJson["UserName"],
                UserPassword = (string)backEndJson["UserPassword"]
            };
            // Each LOGIN builds a new Pds, so the SelectVisualPrescription handler below is
            // attached to that new instance.
            _pds = new Pds((string)parameters["role"], (string)parameters["username"], (string)parameters["password"], backEnd);
            _pds.RetrievePrinterInfo();
            // The tray icon is created once per process. Its double-click reads _ricetta at click
            // time, so it shows whichever window ApriFinestra opened last.
            if (_notifyIcon == null)
            {
                _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Gestione Studio", Visible = true };
                _notifyIcon.DoubleClick += (s, e) => { _ricetta.Show(); _ricetta.Activate(); };
            }
            _pds.SelectVisualPrescription += (s, e) => _ricetta.Riposiziona_su_ricetta_corrente(e.PrescriptionId);
            // Replaces any window left from a previous login.
            ApriFinestra();
            return "READY";
        }

        /// <summary>Apre (o riapre) la finestra Ricetta della sessione, col cloud collegato a CommonFeature.</summary>
        private void ApriFinestra()
        {
            // Disposing the previous window drops it, together with its cloud handlers, before a
            // new one is wired.
            _ricetta?.Dispose();
            // IsCloudConfigurato is read only here, which is why saving credentials reopens the
            // window.
            _ricetta = new Ricetta(_notifyIcon, _pds, CommonFeature.IsCloudConfigurato(), null);
            var invio = new CommonFeature(_pds);
            _ricetta.SendPrescriptionsToCloud += invio.InviaAlCloud;
            _ricetta.RetreivePrescriptionsFromCloud += invio.RecuperaDalCloud;
            _ricetta.GetPrescriptionsFromCloud += invio.LeggiDalCloud;
            _ricetta.MultiCountPrescriptionsFromCloud += invio.ContaSulCloud;
            _ricetta.Show();
        }

        /// <summary>
        /// Chiede utente e password del cloud del medico e li salva (un utente vuoto non salva
        /// nulla); la finestra riaperta li rilegge.
        /// </summary>
        private string ConfiguraCloud(string codice)
        {
            string utente = TopMostMessageBox.ShowInputBox("Utente: ", "Credenziali cloud", MessageBoxButtons.OKCancel, "", "", -1, false, "", false);
            if (string.IsNullOrEmpty(utente))
            {
                return string.Empty;
            }
            string password = TopMostMessageBox.ShowInputBox("Password: ", "Credenziali cloud", MessageBoxButtons.OKCancel, "", "", -1, false, "", true);
            using (var storage = new MilleBridge.MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                // Credentials are stored under the IdStr of the user built from codice, in the
                // database named by GlobalsPds.BackEnd.
                storage.SetCredenzialiRRSNet(new IdMwUser(codice).IdStr, utente, password);
            }
            ApriFinestra();
            return "OK";
        }

        private static List<QueueRow> LoadRows(string ids)
        {
            using (var dao = new MilleBridge.Queue.AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                // For example, "12|15||7" yields ids 12, 15 and 7. Empty pieces are dropped, and
                // ids that FindById does not resolve to a row are left out, so the list can be
                // shorter than the ids given. ToList runs every lookup before the dao is disposed.
                return ids.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(dao.FindById).Where(r => r != null).ToList();
            }
        }

        /// <summary>
        /// L'evento notificato dall'host risponde alla richiesta in attesa dello stesso evento
        /// (Utility.PdsNotificationHelper.NotificaEvento): i dati diventano il file di risposta.
        /// </summary>
        private static string NotificaEvento(string evento, string dati)
        {
            // Without a configured, existing folder there is no pending request, and the answer is
            // empty.
            string cartella = System.Configuration.ConfigurationManager.AppSettings["PdsNotificationFolder"];
            string richiesta = string.IsNullOrEmpty(cartella) || !Directory.Exists(cartella) ? null
                : Directory.GetFiles(cartella, evento + "_*.req").OrderBy(File.GetCreationTimeUtc).FirstOrDefault();
            if (richiesta == null)
            {
                return string.Empty;
            }
            // The answer file sits next to the request with the same name, so EV_3.req gets
            // EV_3.resp. An existing answer file is overwritten.
            File.WriteAllText(Path.ChangeExtension(richiesta, ".resp"), dati, Encoding.UTF8);
            return "OK";
        }
    }
}
