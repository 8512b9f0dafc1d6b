using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Beans;
using Elvetia.PDS.BusinessLogic;
using Elvetia.PDS.Contract;
using log4net;

namespace Elvetia.PDS.Framework
{
    /// <summary>
    /// Base del PDS: lo stato della sessione (utente Millewin, back end, data manager, parametri
    /// globali del gate), i worker dell'elaborazione in background e l'invio delle prescrizioni.
    /// </summary>
    public class Core
    {
        protected static ILog logger = LogManager.GetLogger(typeof(Core));

        /// <summary>Numero dei worker per l'elaborazione in background delle righe di coda.</summary>
        private const int MAX_WORKERS = 20;

        protected string _role;
        protected string _username;
        protected string _password;

        /// <summary>Parametri di connessione alla base dati.</summary>
        protected BackEndConnectionsParams _backEnd;

        /// <summary>Data manager di Millewin dell'utente collegato.</summary>
        protected MillewinDataManager _dataManager;

        /// <summary>Parametri globali del gate (il data manager, il back end, le righe in elaborazione).</summary>
        protected readonly GateParameters _glbParams = new GateParameters();

        /// <summary>Vero tra InizioCicloPrescrittivo e FineCicloPrescrittivo.</summary>
        protected bool _inizioCiclo;

        /// <summary>Worker dell'elaborazione in background delle righe di coda.</summary>
        protected readonly BackgroundWorker[] threadArray = new BackgroundWorker[MAX_WORKERS];

        /// <summary>Prescrizioni (id) in corso di invio, bloccate per altri invii o cancellazioni.</summary>
        public ConcurrentDictionary<string, byte> LockedPrescriptions { get; } = new ConcurrentDictionary<string, byte>();

        public BackEndConnectionsParams BackEnd
        {
            get { return _backEnd; }
        }

        public MillewinDataManager DataManager
        {
            get { return _dataManager; }
        }

        /// <summary>
        /// Apre la sessione: collega l'utente Millewin sul back end e ne registra il data manager
        /// nei parametri globali.
        /// </summary>
        public void Init(string role, string milleUserName, string millePassword, BackEndConnectionsParams backEnd)
        {
            if (backEnd == null)
            {
                throw new ArgumentNullException("backEnd");
            }
            _role = role;
            _username = milleUserName;
            _password = millePassword;
            _backEnd = backEnd;

            GlobalsPds.BackEnd = _backEnd;
            GlobalsPds.PluginPathDir = AppDomain.CurrentDomain.BaseDirectory;

            _dataManager = new MillewinDataManager(milleUserName, millePassword, _backEnd.CloneToDbConnectionParams());

            _glbParams.Parameter["datamanager"] = _dataManager.Base;
            _glbParams.Parameter["backEnd"] = GlobalsPds.BackEnd;

            logger.Info(string.Format("Init|{0}|{1}", role, milleUserName));
        }

        /// <summary>Invia le righe e restituisce, per ognuna, la riga col suo promemoria.</summary>
        public List<BwResult> _DoWork(List<QueueRow> rows)
        {
            List<BwResult> results = new List<BwResult>();
            foreach (QueueRow row in rows)
            {
                results.Add(new BwResult { row = row, promemoria = SendPrescription(row) });
            }
            return results;
        }

        /// <summary>Invia la prescrizione della riga al servizio del suo progetto e ne restituisce il promemoria.</summary>
        public PrescriptionSummary SendPrescription(QueueRow row)
        {
            throw new NotImplementedException();
        }

        /// <summary>Invia una prescrizione selezionata in Gestione Studio; restituisce i promemoria ottenuti.</summary>
        public List<PrescriptionSummary> SendSelectedPrescriptionsMgr(QueueRow r)
        {
            throw new NotImplementedException();
        }
    }
}
