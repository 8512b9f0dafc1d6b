// Stand-in for the maker's MilleBridge library: MilleDbStorage (patients, user options, RRSNet credentials, sync locks, queue beans) on PostgreSQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;
using MilleBridge.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace MilleBridge
{
    public class MilleDbStorage : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MilleDbStorage));

        private readonly MilleDb _db;

        public MilleDbStorage(DBConnectionParams connectionParams)
        {
            _db = new MilleDb(connectionParams);
        }

        /// <summary>La factory del provider del database (Npgsql).</summary>
        public DbProviderFactory ProviderFactory
        {
            get { return NpgsqlFactory.Instance; }
        }

        #region Credenziali RRSNet e repository cloud

        /// <summary>Utente e password RRSNet salvati per l'utente (restano quelli passati se l'utente non c'è).</summary>
        public void GetCredenzialiRRSNet(string userIdStr, ref string rrsUser, ref string rrsPassword)
        {
            var cred = _db.Query("SELECT rrsnet_username, rrsnet_password FROM utenti WHERE id = @id",
                r => new[] { MilleDb.Str(r, "rrsnet_username") ?? string.Empty, MilleDb.Str(r, "rrsnet_password") ?? string.Empty },
                "id", userIdStr).FirstOrDefault();
            if (cred != null)
            {
                rrsUser = cred[0];
                rrsPassword = cred[1];
            }
        }

        public void SetCredenzialiRRSNet(string userIdStr, string rrsUser, string rrsPassword)
        {
            _db.Execute("UPDATE utenti SET rrsnet_username = @user, rrsnet_password = @pwd WHERE id = @id",
                "user", rrsUser, "pwd", rrsPassword, "id", userIdStr);
        }

        /// <summary>Vera se all'utente è assegnato il nuovo repository cloud (RRS).</summary>
        public bool IsNewRRSEnabled(string userIdStr)
        {
            return Convert.ToBoolean(_db.Scalar("SELECT new_rrs_enabled FROM utenti WHERE id = @id", "id", userIdStr) ?? false);
        }

        #endregion

        #region Opzioni utente

        /// <summary>
        /// Le opzioni dell'utente che soddisfano la condizione SQL data dal chiamante sulle colonne
        /// di user_opzioni (opzione, valore); una condizione vuota le dà tutte.
        /// </summary>
        public List<user_opzioni> GetGenericUserOpzioni(string userIdStr, string condizione)
        {
            return _db.Query("SELECT valore FROM user_opzioni WHERE user_id = @id" + (string.IsNullOrWhiteSpace(condizione) ? "" : " AND (" + condizione + ")") + " ORDER BY opzione",
                r => new user_opzioni { valore = MilleDb.Str(r, "valore") }, "id", userIdStr);
        }

        /// <summary>Scrive (o sostituisce) il valore dell'opzione dell'utente.</summary>
        public void SetUserOpzioni_WithRes(string userIdStr, string valore, string opzione)
        {
            _db.Execute("INSERT INTO user_opzioni (user_id, opzione, valore) VALUES (@id, @opzione, @valore) ON CONFLICT (user_id, opzione) DO UPDATE SET valore = EXCLUDED.valore",
                "id", userIdStr, "opzione", opzione, "valore", valore);
        }

        #endregion

        #region Coda prescrizioni

        /// <summary>
        /// Le prescrizioni ricevute dall'utente come JSON {"app_queue": "[...]"}: la proprietà
        /// app_queue contiene a sua volta il JSON dell'elenco delle righe (app_queue), le più
        /// recenti prima. limit &gt; 0 ne limita il numero; gli altri argomenti sono quelli della
        /// chiamata al servizio cloud, che qui non filtrano.
        /// </summary>
        public string GetPrescriptions(string userIdStr, string fromId, int limit, bool compress, int version, string fromDate)
        {
            List<app_queue> rows = _db.Query("SELECT " + MilleDb.QueueColumns + " FROM app_queue WHERE receiver_id = @id ORDER BY time_last DESC LIMIT @limit",
                r => ToBean(MilleDb.ReadQueueRow(r)), "id", userIdStr, "limit", limit > 0 ? (object)limit : null);
            return new JObject { { "app_queue", JsonConvert.SerializeObject(rows) } }.ToString(Formatting.None);
        }

        /// <summary>
        /// Salva i bean dati (righe app_queue, anche dentro elenchi): ogni riga è inserita o
        /// sostituita per id, con time_last = quando. Con soloNuovi le righe già presenti restano.
        /// </summary>
        public void SaveBeans(List<object> beans, DateTime quando, bool soloNuovi)
        {
            using (NpgsqlTransaction tx = _db.Connection.BeginTransaction())
            {
                foreach (app_queue q in Flatten(beans))
                {
                    object[] values = MilleDb.QueueValues(FromBean(q));
                    values[Array.IndexOf(values, "time_last") + 1] = quando;
                    _db.Execute("INSERT INTO app_queue (" + MilleDb.QueueColumns + ") VALUES (@id, @data_ext, @data_int, @patient_id, @prescription_id, @receiver_id, @sender_id, @status, COALESCE(@date_upd, now()), @time_last, @print_buffer, @dataset_version, @project_name, @printed, @printed_by_sender, @concessossn, @titolarecf, @titolarenome, @iup, @nre, @note, @info) " +
                        (soloNuovi ? "ON CONFLICT (id) DO NOTHING" :
                        "ON CONFLICT (id) DO UPDATE SET data_ext = EXCLUDED.data_ext, data_int = EXCLUDED.data_int, patient_id = EXCLUDED.patient_id, prescription_id = EXCLUDED.prescription_id, receiver_id = EXCLUDED.receiver_id, sender_id = EXCLUDED.sender_id, status = EXCLUDED.status, date_upd = now(), time_last = EXCLUDED.time_last, print_buffer = EXCLUDED.print_buffer, dataset_version = EXCLUDED.dataset_version, project_name = EXCLUDED.project_name, printed = EXCLUDED.printed, printed_by_sender = EXCLUDED.printed_by_sender, concessossn = EXCLUDED.concessossn, titolarecf = EXCLUDED.titolarecf, titolarenome = EXCLUDED.titolarenome, iup = EXCLUDED.iup, nre = EXCLUDED.nre, note = EXCLUDED.note, info = EXCLUDED.info"),
                        values);
                }
                tx.Commit();
            }
        }

        private static IEnumerable<app_queue> Flatten(IEnumerable items)
        {
            foreach (object o in items)
            {
                if (o is app_queue riga)
                {
                    yield return riga;
                }
                else if (o is IEnumerable elenco && !(o is string))
                {
                    foreach (app_queue q in Flatten(elenco))
                    {
                        yield return q;
                    }
                }
                else if (o != null)
                {
                    throw new ArgumentException("Bean non gestito: " + o.GetType().FullName);
                }
            }
        }

        private static app_queue ToBean(QueueRow r)
        {
            return new app_queue
            {
                id = r.Id, data_ext = r.DataExt, data_int = r.DataInt, patient_id = r.PatientId, prescription_id = r.PrescriptionId,
                receiver_id = r.ReceiverId, sender_id = r.SenderId, status = r.Status, date_upd = r.DateUpd, time_last = r.TimeLast,
                print_buffer = r.PrintBuffer, dataset_version = r.DataSetVersion, project_name = r.ProjectName, printed = r.Printed,
                printed_by_sender = r.PrintedBySender, concessossn = r.ConcessoSSN, titolarecf = r.TitolareCF, titolarenome = r.TitolareNome,
                iup = r.Iup, nre = r.Nre, note = r.Note, info = r.Info
            };
        }

        private static QueueRow FromBean(app_queue q)
        {
            return new QueueRow
            {
                Id = q.id, DataExt = q.data_ext, DataInt = q.data_int, PatientId = q.patient_id, PrescriptionId = q.prescription_id,
                ReceiverId = q.receiver_id, SenderId = q.sender_id, Status = q.status, DateUpd = q.date_upd, TimeLast = q.time_last,
                PrintBuffer = q.print_buffer, DataSetVersion = q.dataset_version, ProjectName = q.project_name, Printed = q.printed,
                PrintedBySender = q.printed_by_sender, ConcessoSSN = q.concessossn, TitolareCF = q.titolarecf, TitolareNome = q.titolarenome,
                Iup = q.iup, Nre = q.nre, Note = q.note, Info = q.info
            };
        }

        #endregion

        #region Pazienti

        /// <summary>I pazienti con quei codici (IdStr), nell'ordine dei codici trovati.</summary>
        public List<pazienti_nos02> LoadPatientsInfoFromIdentifiers(List<string> codici)
        {
            return _db.Query("SELECT pa_medi FROM pazienti WHERE codice = ANY(@codici) ORDER BY array_position(@codici, codice)",
                r => new pazienti_nos02 { pa_medi = MilleDb.Str(r, "pa_medi") }, "codici", codici.ToArray());
        }

        /// <summary>
        /// Cerca un altro paziente, non accorpato, con lo stesso codice fiscale del paziente dato
        /// (o con codiceFiscale, se non vuoto), preferendo quelli del medico utente e i più vecchi.
        /// </summary>
        public bool cerca_paziente_duplicati(string patientIdEsa, string codiceFiscale, IdMwUser user, out string idPazienteDuplicato)
        {
            string codice = patientIdEsa.HexToString();
            if (string.IsNullOrEmpty(codiceFiscale))
            {
                codiceFiscale = (string)_db.Scalar("SELECT pa_codfisc FROM pazienti WHERE codice = @codice", "codice", codice);
            }
            idPazienteDuplicato = null;
            if (string.IsNullOrWhiteSpace(codiceFiscale))
            {
                return false;
            }
            idPazienteDuplicato = (string)_db.Scalar("SELECT codice FROM pazienti WHERE upper(pa_codfisc) = upper(@cf) AND codice <> @codice AND pa_accorpato_in IS NULL " +
                "ORDER BY (pa_medi = @medico) DESC, codice LIMIT 1",
                "cf", codiceFiscale.Trim(), "codice", codice, "medico", user != null ? user.IdStr : string.Empty);
            return idPazienteDuplicato != null;
        }

        /// <summary>
        /// Accorpa il paziente idAccorpatoEsa in idDestinazioneEsa (id esadecimali): le righe della
        /// coda, le note della cartella virtuale e i dati estesi delle impegnative passano al paziente
        /// di destinazione; il paziente accorpato resta segnato (pa_accorpato_in, data) o, con
        /// elimina, viene cancellato. motivo va nel log.
        /// </summary>
        public bool AccorpaPazienti(string idDestinazioneEsa, string idAccorpatoEsa, DateTime data, object motivo, bool elimina)
        {
            string dest = idDestinazioneEsa.HexToString();
            string old = idAccorpatoEsa.HexToString();
            if (dest == old || _db.Scalar("SELECT 1 FROM pazienti WHERE codice = @codice", "codice", dest) == null)
            {
                return false;
            }
            using (NpgsqlTransaction tx = _db.Connection.BeginTransaction())
            {
                object[] ids = { "dest", dest, "destEsa", idDestinazioneEsa.ToUpperInvariant(), "old", old, "oldEsa", idAccorpatoEsa.ToUpperInvariant() };
                _db.Execute("UPDATE app_queue SET patient_id = CASE WHEN patient_id = @old THEN @dest ELSE @destEsa END WHERE patient_id IN (@old, @oldEsa)", ids);
                _db.Execute("UPDATE cart_virtual SET codice = @dest WHERE codice = @old", ids);
                _db.Execute("INSERT INTO impegnative_ext (patient_id, prescription_id, chiave, valore) SELECT CASE WHEN patient_id = @old THEN @dest ELSE @destEsa END, prescription_id, chiave, valore FROM impegnative_ext WHERE patient_id IN (@old, @oldEsa) ON CONFLICT DO NOTHING", ids);
                _db.Execute("DELETE FROM impegnative_ext WHERE patient_id IN (@old, @oldEsa)", ids);
                _db.Execute("UPDATE sync_queue SET patient_id = @destEsa WHERE patient_id = @oldEsa", ids);
                if (elimina)
                {
                    _db.Execute("DELETE FROM pazienti WHERE codice = @old", ids);
                }
                else
                {
                    _db.Execute("UPDATE pazienti SET pa_accorpato_in = @dest, pa_data_decesso = @data WHERE codice = @old", "dest", dest, "data", data, "old", old);
                }
                tx.Commit();
            }
            logger.Info("Paziente " + old + " accorpato in " + dest + (motivo != null ? " (" + motivo + ")" : ""));
            return true;
        }

        #endregion

        #region Blocchi di sincronizzazione

        /// <summary>Blocca l'oggetto per la sincronizzazione per i secondi dati (rinnova un blocco esistente).</summary>
        public void SyncMLInProgressSet(SyncLockType tipo, string id, int secondi)
        {
            _db.Execute("INSERT INTO sync_lock (tipo, id, scadenza) VALUES (@tipo, @id, now() + make_interval(secs => @secondi)) ON CONFLICT (tipo, id) DO UPDATE SET scadenza = EXCLUDED.scadenza",
                "tipo", tipo.ToString(), "id", id, "secondi", (double)secondi);
        }

        public void SyncMLInProgressReset(SyncLockType tipo, string id)
        {
            _db.Execute("DELETE FROM sync_lock WHERE tipo = @tipo AND id = @id", "tipo", tipo.ToString(), "id", id);
        }

        #endregion

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
