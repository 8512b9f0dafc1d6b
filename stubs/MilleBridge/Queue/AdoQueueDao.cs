// Stand-in for the maker's MilleBridge library: the prescription queue (table app_queue) on PostgreSQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Accesso alla coda prescrizioni app_queue. receiver_id e sender_id sono gli IdStr degli
    /// utenti; patient_id e prescription_id sono gli id come li passa il programma ospite.
    /// </summary>
    public class AdoQueueDao : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AdoQueueDao));

        private const string Select = "SELECT " + MilleDb.QueueColumns + " FROM app_queue";

        /// <summary>Colonne che SelectSingleByField accetta (il nome finisce nel testo SQL).</summary>
        private static readonly string[] Campi = MilleDb.QueueColumns.Split(',').Select(c => c.Trim()).ToArray();

        private readonly MilleDb _db;

        public AdoQueueDao(DBConnectionParams connectionParams)
        {
            _db = new MilleDb(connectionParams);
        }

        /// <summary>Inserisce la riga (un Id vuoto ne riceve uno nuovo) e la restituisce come è stata salvata.</summary>
        public QueueRow Push(QueueRow newRow)
        {
            if (string.IsNullOrEmpty(newRow.Id))
            {
                newRow.Id = Guid.NewGuid().ToString();
            }
            if (newRow.DateUpd == DateTime.MinValue)
            {
                newRow.DateUpd = DateTime.Now;
            }
            if (newRow.TimeLast == DateTime.MinValue)
            {
                newRow.TimeLast = newRow.DateUpd;
            }
            _db.Execute("INSERT INTO app_queue (" + MilleDb.QueueColumns + ") VALUES (@id, @data_ext, @data_int, @patient_id, @prescription_id, @receiver_id, @sender_id, @status, @date_upd, @time_last, @print_buffer, @dataset_version, @project_name, @printed, @printed_by_sender, @concessossn, @titolarecf, @titolarenome, @iup, @nre, @note, @info)",
                MilleDb.QueueValues(newRow));
            logger.Info("Riga " + newRow.Id + " (prescrizione " + newRow.PrescriptionId + ") inserita in coda, stato " + newRow.Status);
            return FindById(newRow.Id);
        }

        /// <summary>Riscrive la riga con lo stesso Id; date_upd diventa ora.</summary>
        public void Update(QueueRow queue)
        {
            queue.DateUpd = DateTime.Now;
            int n = _db.Execute("UPDATE app_queue SET data_ext = @data_ext, data_int = @data_int, patient_id = @patient_id, prescription_id = @prescription_id, receiver_id = @receiver_id, sender_id = @sender_id, status = @status, date_upd = @date_upd, time_last = COALESCE(@time_last, time_last), print_buffer = @print_buffer, dataset_version = @dataset_version, project_name = @project_name, printed = @printed, printed_by_sender = @printed_by_sender, concessossn = @concessossn, titolarecf = @titolarecf, titolarenome = @titolarenome, iup = @iup, nre = @nre, note = @note, info = @info WHERE id = @id",
                MilleDb.QueueValues(queue));
            if (n == 0)
            {
                logger.Warn("Update: riga " + queue.Id + " non presente in coda");
            }
        }

        /// <summary>Toglie dalla coda le righe della prescrizione del paziente; la nota va nel log.</summary>
        public void Delete(string prescriptionId, string patientId, string note)
        {
            int n = _db.Execute("DELETE FROM app_queue WHERE prescription_id = @prescription_id AND patient_id = @patient_id",
                "prescription_id", prescriptionId, "patient_id", patientId);
            logger.Info("Eliminate " + n + " righe della prescrizione " + prescriptionId + " (" + note + ")");
        }

        public QueueRow FindById(string id)
        {
            return _db.Query(Select + " WHERE id = @id", MilleDb.ReadQueueRow, "id", id).FirstOrDefault();
        }

        /// <summary>La riga più recente con quel NRE (o IUP).</summary>
        public QueueRow FindByNre(string nre)
        {
            return _db.Query(Select + " WHERE (nre = @nre OR iup = @nre) ORDER BY time_last DESC LIMIT 1", MilleDb.ReadQueueRow, "nre", nre).FirstOrDefault();
        }

        /// <summary>La riga più recente con field = value; field è una colonna di app_queue.</summary>
        public QueueRow SelectSingleByField(string field, string value, DbType type)
        {
            if (!Campi.Contains(field))
            {
                throw new ArgumentException("Colonna sconosciuta: " + field, "field");
            }
            using (var cmd = _db.Command(Select + " WHERE " + field + " = @value ORDER BY time_last DESC LIMIT 1"))
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "value";
                p.DbType = type;
                p.Value = (object)value ?? DBNull.Value;
                cmd.Parameters.Add(p);
                using (var dr = cmd.ExecuteReader())
                {
                    return dr.Read() ? MilleDb.ReadQueueRow(dr) : null;
                }
            }
        }

        /// <summary>Le righe delle prescrizioni date del paziente, nell'ordine di inserimento.</summary>
        public IList<QueueRow> FindAllQueueRow(List<string> idPrescriptions, string patientId)
        {
            return _db.Query(Select + " WHERE prescription_id = ANY(@ids) AND patient_id = @patient_id ORDER BY time_last",
                MilleDb.ReadQueueRow, "ids", idPrescriptions.ToArray(), "patient_id", patientId);
        }

        /// <summary>
        /// Le righe con uno degli stati, ricevute da uno degli utenti, dei giorni da start a end (più
        /// recenti prima). projectName e patientId vuoti non filtrano; offset e limit (0 = tutte)
        /// scorrono l'elenco.
        /// </summary>
        public List<QueueRow> GetList(List<PrescriptionStatus> statuses, List<IdMwUser> idmw_list, string projectName, string patientId, int offset, DateTime start, DateTime end, int limit)
        {
            return _db.Query(Select + ListWhere + ListPage, MilleDb.ReadQueueRow,
                ListValues(statuses, idmw_list, projectName, patientId, start, end, offset, limit));
        }

        /// <summary>
        /// Come GetList, ma per le righe del paziente mette anche le note della cartella virtuale
        /// (cart_virtual) della prescrizione in Info.
        /// </summary>
        public List<QueueRow> GetListWithCartData(List<PrescriptionStatus> statuses, List<IdMwUser> idmw_list, string projectName, string patientId, int offset, DateTime start, DateTime end, int limit)
        {
            List<QueueRow> rows = GetList(statuses, idmw_list, projectName, patientId, offset, start, end, limit);
            foreach (QueueRow r in rows)
            {
                List<string> note = _db.Query("SELECT valore FROM cart_virtual WHERE virtual_sub_id = @sub AND valore IS NOT NULL ORDER BY data",
                    rec => MilleDb.Str(rec, "valore"), "sub", HexToStringOrSelf(r.PrescriptionId));
                if (note.Count > 0)
                {
                    r.Info = string.Join(" - ", new[] { r.Info }.Where(s => !string.IsNullOrEmpty(s)).Concat(note));
                }
            }
            return rows;
        }

        private const string ListWhere = " WHERE status = ANY(@statuses) AND receiver_id = ANY(@users) AND time_last >= @start::date AND time_last < @end::date + 1 AND (@project = '' OR project_name = @project) AND (@patient = '' OR patient_id = @patient) ORDER BY time_last DESC";

        /// <summary>LIMIT NULL = tutte le righe, OFFSET 0 = dalla prima.</summary>
        private const string ListPage = " LIMIT @limit OFFSET @offset";

        private static object[] ListValues(List<PrescriptionStatus> statuses, List<IdMwUser> users, string projectName, string patientId, DateTime start, DateTime end, int offset, int limit)
        {
            return new object[]
            {
                "statuses", statuses.Select(s => (int)s).ToArray(),
                "users", users.Where(u => u != null).Select(u => u.IdStr).ToArray(),
                "start", start, "end", end,
                "project", projectName ?? string.Empty, "patient", patientId ?? string.Empty,
                "limit", limit > 0 ? (object)limit : null, "offset", Math.Max(offset, 0)
            };
        }

        /// <summary>
        /// Le righe nello stato dato che la segretaria (o un altro utente) ha preparato per il medico:
        /// ricevute dal medico e inviate da un altro utente; patientId vuoto non filtra.
        /// </summary>
        public List<QueueRow> GetWaitingPrescriptionListFromSecretary(PrescriptionStatus status, IdMwUser userId, string patientId)
        {
            return _db.Query(Select + " WHERE status = @status AND receiver_id = @user AND sender_id <> receiver_id AND (@patient = '' OR patient_id = @patient) ORDER BY time_last",
                MilleDb.ReadQueueRow, "status", (int)status, "user", userId.IdStr, "patient", patientId ?? string.Empty);
        }

        /// <summary>Le righe nello stato dato che il medico ha messo in coda per sé stesso.</summary>
        public List<QueueRow> GetWaitingPrescriptionListSelfSubmitted(PrescriptionStatus status, IdMwUser userId, string patientId)
        {
            return _db.Query(Select + " WHERE status = @status AND receiver_id = @user AND sender_id = receiver_id AND (@patient = '' OR patient_id = @patient) ORDER BY time_last",
                MilleDb.ReadQueueRow, "status", (int)status, "user", userId.IdStr, "patient", patientId ?? string.Empty);
        }

        /// <summary>Quante prescrizioni preparate da altri aspettano il medico (nuove o da firmare e inviare).</summary>
        public int GetWaitingPrescriptionFromReceiver(IdMwUser user_id)
        {
            return Convert.ToInt32(_db.Scalar("SELECT count(*) FROM app_queue WHERE receiver_id = @user AND sender_id <> receiver_id AND status = ANY(@statuses)",
                "user", user_id.IdStr, "statuses", WaitingStatuses));
        }

        /// <summary>Quante prescrizioni il medico ha messo in coda per sé e aspettano la firma.</summary>
        public int GetWaitingPrescriptionsSelfSubmitted(IdMwUser user_id)
        {
            return Convert.ToInt32(_db.Scalar("SELECT count(*) FROM app_queue WHERE receiver_id = @user AND sender_id = receiver_id AND status = ANY(@statuses)",
                "user", user_id.IdStr, "statuses", WaitingStatuses));
        }

        private static int[] WaitingStatuses
        {
            get { return new[] { (int)PrescriptionStatus.InWaitingRequest, (int)PrescriptionStatus.Sent }; }
        }

        /// <summary>Esegue la query e ne restituisce il primo valore, o null se non ci sono righe.</summary>
        public object ExecuteScalarSQL(string sql)
        {
            return _db.Scalar(sql);
        }

        /// <summary>Aggiunge una nota alla cartella virtuale del paziente, per la prescrizione subId.</summary>
        public void InsertNoteInCartVirtual(string note, IdMwPatient patient, IdMwUser user, string subId)
        {
            _db.Execute("INSERT INTO cart_virtual (codice, virtual_sub_id, valore, id_utente) VALUES (@codice, @sub, @valore, @utente)",
                "codice", patient.IdStr, "sub", subId, "valore", note, "utente", user != null ? user.IdStr : null);
        }

        private static string HexToStringOrSelf(string id)
        {
            try
            {
                return id.HexToString();
            }
            catch (FormatException)
            {
                return id;
            }
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
