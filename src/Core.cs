using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Beans;
using Beans.Commons;
using Elvetia.PDS.BusinessLogic;
using Elvetia.PDS.Contract;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using MilleBridge.Queue;
using Regione;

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
        protected const int MAX_WORKERS = 20;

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

        /// <summary>
        /// Esiti dell'invio nel promemoria (PrescriptionSummary.Status): inviata; in sospeso (non
        /// inviata ora: attende chi la convalida o un altro invio in corso, che ne tiene il blocco);
        /// rifiutata dal servizio regionale; errore.
        /// </summary>
        public const int ESITO_OK = 0;
        public const int ESITO_IN_SOSPESO = 2;
        public const int ESITO_RIFIUTATA = 4;
        public const int ESITO_ERRORE = 8;

        /// <summary>Parametro di DataExt: ora da cui la riga è bloccata per l'elaborazione del ciclo prescrittivo.</summary>
        private const string LOCK_CICLO = "locked_per_avvio_ciclo_prescrittivo";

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

        /// <summary>
        /// Elabora le righe di un ciclo prescrittivo: durante l'elaborazione le blocca (parametro
        /// locked_per_avvio_ciclo_prescrittivo con l'ora), invia quelle che il medico collegato ha
        /// messo in coda per sé e restituisce, per ognuna, la riga col suo promemoria.
        /// </summary>
        public List<BwResult> _DoWork(List<QueueRow> rows)
        {
            List<BwResult> results = new List<BwResult>();
            using (AdoQueueDao dao = new AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                foreach (QueueRow row in rows)
                {
                    row.DataExt = row.DataExt.DecodeParameters().AddParameter(LOCK_CICLO, DateTime.Now.ToString("s")).EncodeParameters();
                    dao.Update(row);
                }
                foreach (QueueRow row in rows)
                {
                    Dictionary<string, QueueParameter> parametri = row.DataExt.DecodeParameters();
                    parametri.Remove(LOCK_CICLO);
                    row.DataExt = parametri.EncodeParameters();

                    PrescriptionSummary promemoria;
                    if (DaInviare(row))
                    {
                        promemoria = SendSelectedPrescriptionsMgr(row)[0];
                        if (promemoria.Status != ESITO_IN_SOSPESO)
                        {
                            LockedPrescriptions.TryRemove(row.PrescriptionId, out byte _);
                        }
                    }
                    else
                    {
                        dao.Update(row);
                        promemoria = Promemoria(row, EsitoDaStato(row.Status));
                    }
                    results.Add(new BwResult { row = row, promemoria = promemoria });
                }
            }
            return results;
        }

        /// <summary>Si invia subito la riga che il medico collegato ha messo in coda per sé; le altre aspettano chi le convalida.</summary>
        private bool DaInviare(QueueRow row)
        {
            User user = _dataManager.Base.User;
            return user.Tipo != TipoUtente.Segretaria && row.Status == PrescriptionStatus.Sent
                && row.SenderId == row.ReceiverId && row.ReceiverId == user.IdMw.IdStr;
        }

        /// <summary>
        /// Invia la prescrizione della riga al servizio regionale (l'annullamento dell'NRE in Iup per
        /// Servizio = SAASPE), ne salva l'esito nella riga e ne restituisce il promemoria. La
        /// prescrizione resta in LockedPrescriptions: la sblocca chi ha chiesto l'invio; se era già
        /// bloccata da un altro invio, la riga resta com'è e l'esito è ESITO_IN_SOSPESO.
        /// </summary>
        public PrescriptionSummary SendPrescription(QueueRow row)
        {
            if (!LockedPrescriptions.TryAdd(row.PrescriptionId, 0))
            {
                logger.Info("Prescrizione " + row.PrescriptionId + " già in invio");
                return Promemoria(row, ESITO_IN_SOSPESO);
            }
            bool annullamento = "SAASPE".Equals(row.DataExt.DecodeParameters().GetParameter("Servizio"));
            EsitoRegione esito;
            try
            {
                esito = annullamento ? ServizioRicette.Annulla(row.Iup)
                    : ServizioRicette.Invia(_dataManager.Base.User.CodiceRegione, row.PatientId, row.PrescriptionId, row.DataInt);
            }
            catch (Exception ex)
            {
                logger.Error("Invio della prescrizione " + row.PrescriptionId, ex);
                esito = new EsitoRegione { Codice = ESITO_ERRORE, Messaggio = "Servizio regionale non disponibile: " + ex.Message };
            }
            row.Status = esito.Codice == ServizioRicette.Accettata ? PrescriptionStatus.Processed : PrescriptionStatus.FailedTransmission;
            row.Nre = esito.Nre ?? row.Nre;
            row.Note = esito.Messaggio;
            row.Info = esito.Messaggio;
            using (AdoQueueDao dao = new AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                dao.Update(row);
            }
            if (esito.Codice == ServizioRicette.Accettata && !annullamento)
            {
                _dataManager.Base.SetExtendedImpegnativa(row.PatientId, row.PrescriptionId, "NRE", esito.Nre);
            }
            return Promemoria(row, esito.Codice);
        }

        /// <summary>Invia una prescrizione selezionata in Gestione Studio; un errore dà un promemoria con ESITO_ERRORE.</summary>
        public List<PrescriptionSummary> SendSelectedPrescriptionsMgr(QueueRow r)
        {
            try
            {
                return new List<PrescriptionSummary> { SendPrescription(r) };
            }
            catch (Exception ex)
            {
                logger.Error("Invio della prescrizione selezionata " + r.PrescriptionId, ex);
                return new List<PrescriptionSummary> { Promemoria(r, ESITO_ERRORE) };
            }
        }

        /// <summary>Il promemoria della riga con l'esito dato.</summary>
        public static PrescriptionSummary Promemoria(QueueRow row, int esito)
        {
            return new PrescriptionSummary { Id = row.Id, IdPrescrizione = row.PrescriptionId, NRE = row.Nre, DataInserimento = row.TimeLast, Status = esito };
        }

        /// <summary>L'esito che lo stato della riga rappresenta.</summary>
        public static int EsitoDaStato(PrescriptionStatus status)
        {
            return status == PrescriptionStatus.Processed ? ESITO_OK
                : status == PrescriptionStatus.FailedTransmission || status == PrescriptionStatus.Deleted ? ESITO_RIFIUTATA
                : ESITO_IN_SOSPESO;
        }
    }
}
