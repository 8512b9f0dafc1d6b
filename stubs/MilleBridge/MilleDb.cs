// Stand-in for the maker's MilleBridge library: the PostgreSQL connection and row reading shared by its DAOs.
using System;
using System.Collections.Generic;
using System.Data;
using Beans;
using Beans.Commons;
using Eu.Teltaza.MilleCommons.Beans;
using Npgsql;
using Utility;

namespace MilleBridge
{
    /// <summary>
    /// Connessione al database Millewin (PostgreSQL, Npgsql) e lettura delle righe nei bean.
    /// Ogni DAO apre la sua connessione alla creazione e la chiude nel Dispose.
    /// </summary>
    public class MilleDb : IDisposable
    {
        private readonly NpgsqlConnection _conn;

        public MilleDb(DBConnectionParams p)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p", "Parametri di connessione al database mancanti");
            }
            _conn = new NpgsqlConnection(p.ConnectionString());
            _conn.Open();
        }

        /// <summary>La connessione al database del DSN MillePs del programma.</summary>
        public static MilleDb OpenMillePs()
        {
            return new MilleDb(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
        }

        public NpgsqlConnection Connection
        {
            get { return _conn; }
        }

        /// <summary>Comando con i parametri dati a coppie: nome, valore (null diventa NULL).</summary>
        public NpgsqlCommand Command(string sql, params object[] nameValues)
        {
            var cmd = new NpgsqlCommand(sql, _conn);
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            }
            return cmd;
        }

        public int Execute(string sql, params object[] nameValues)
        {
            using (var cmd = Command(sql, nameValues))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql, params object[] nameValues)
        {
            using (var cmd = Command(sql, nameValues))
            {
                object o = cmd.ExecuteScalar();
                return o == DBNull.Value ? null : o;
            }
        }

        public List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object[] nameValues)
        {
            var ret = new List<T>();
            using (var cmd = Command(sql, nameValues))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    ret.Add(map(dr));
                }
            }
            return ret;
        }

        public void Dispose()
        {
            _conn.Dispose();
        }

        #region lettura campi

        public static string Str(IDataRecord r, string col)
        {
            object o = r[col];
            return o == DBNull.Value ? null : Convert.ToString(o);
        }

        public static bool Bool(IDataRecord r, string col)
        {
            object o = r[col];
            return o != DBNull.Value && Convert.ToBoolean(o);
        }

        public static DateTime Date(IDataRecord r, string col)
        {
            object o = r[col];
            return o == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(o);
        }

        public static IdMwUser IdUser(IDataRecord r, string col)
        {
            string s = Str(r, col);
            return string.IsNullOrEmpty(s) ? null : IdMwUser.GetIdMw(s);
        }

        public static TipoUtente Tipo(string s)
        {
            return (TipoUtente)Enum.Parse(typeof(TipoUtente), s, true);
        }

        #endregion

        #region utenti

        public const string UserColumns = "id, nome, cognome, codice_fiscale, tipo, qualifica, codice_regione, codice_asl, ospite, sostituto_attuale, default_printer_demat, default_printer_demat_coll, rrsnet_username";

        /// <summary>Un utente dalla tabella utenti; i titolari associati sono i medici delle sue figure.</summary>
        public User ReadUser(IDataRecord r)
        {
            return new User
            {
                IdMw = IdUser(r, "id"),
                Nome = Str(r, "nome"),
                Cognome = Str(r, "cognome"),
                CodiceFiscale = Str(r, "codice_fiscale"),
                Tipo = Tipo(Str(r, "tipo")),
                Qualifica = Str(r, "qualifica"),
                CodiceRegione = Str(r, "codice_regione"),
                CodiceAsl = Str(r, "codice_asl"),
                SonoOspite = Bool(r, "ospite"),
                SostitutoAttualeIdMw = IdUser(r, "sostituto_attuale"),
                DefaultPrinterDemat = Str(r, "default_printer_demat"),
                DefaultPrinterDematColl = Str(r, "default_printer_demat_coll"),
                RrsnetUsername = Str(r, "rrsnet_username")
            };
        }

        /// <summary>Gli utenti che soddisfano la condizione, coi codici fiscali dei titolari associati.</summary>
        public List<User> Users(string where, params object[] nameValues)
        {
            List<User> users = Query("SELECT " + UserColumns + " FROM utenti" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) + " ORDER BY cognome, nome, id", ReadUser, nameValues);
            foreach (User u in users)
            {
                u.TitolariAssociati = Query("SELECT m.codice_fiscale FROM figure f JOIN utenti m ON m.id = f.codice_medico WHERE f.codice_utente = @id AND f.codice_medico <> f.codice_utente AND m.codice_fiscale IS NOT NULL ORDER BY m.cognome, m.nome",
                    rec => Str(rec, "codice_fiscale"), "id", u.IdMw.IdStr);
            }
            return users;
        }

        #endregion

        #region coda prescrizioni

        public const string QueueColumns = "id, data_ext, data_int, patient_id, prescription_id, receiver_id, sender_id, status, date_upd, time_last, print_buffer, dataset_version, project_name, printed, printed_by_sender, concessossn, titolarecf, titolarenome, iup, nre, note, info";

        /// <summary>Una riga di app_queue; Nrbe e PinNrbe vengono dai parametri di data_ext.</summary>
        public static QueueRow ReadQueueRow(IDataRecord r)
        {
            var row = new QueueRow
            {
                Id = Str(r, "id"),
                DataExt = Str(r, "data_ext"),
                DataInt = Str(r, "data_int"),
                PatientId = Str(r, "patient_id"),
                PrescriptionId = Str(r, "prescription_id"),
                ReceiverId = Str(r, "receiver_id"),
                SenderId = Str(r, "sender_id"),
                Status = (PrescriptionStatus)Convert.ToInt32(r["status"]),
                DateUpd = Date(r, "date_upd"),
                TimeLast = Date(r, "time_last"),
                PrintBuffer = Str(r, "print_buffer"),
                DataSetVersion = Str(r, "dataset_version"),
                ProjectName = Str(r, "project_name"),
                Printed = Bool(r, "printed"),
                PrintedBySender = Bool(r, "printed_by_sender"),
                ConcessoSSN = Str(r, "concessossn"),
                TitolareCF = Str(r, "titolarecf"),
                TitolareNome = Str(r, "titolarenome"),
                Iup = Str(r, "iup"),
                Nre = Str(r, "nre"),
                Note = Str(r, "note"),
                Info = Str(r, "info")
            };
            var parametri = row.DataExt.DecodeParameters();
            if (parametri != null)
            {
                row.Nrbe = parametri.GetParameter("Nrbe");
                row.PinNrbe = parametri.GetParameter("PinNrbe");
            }
            return row;
        }

        /// <summary>I valori di una riga come coppie nome/valore per i parametri dei comandi.</summary>
        public static object[] QueueValues(QueueRow row)
        {
            return new object[]
            {
                "id", row.Id, "data_ext", row.DataExt, "data_int", row.DataInt, "patient_id", row.PatientId,
                "prescription_id", row.PrescriptionId, "receiver_id", row.ReceiverId, "sender_id", row.SenderId,
                "status", (int)row.Status, "date_upd", NullIfMin(row.DateUpd), "time_last", NullIfMin(row.TimeLast),
                "print_buffer", row.PrintBuffer, "dataset_version", row.DataSetVersion, "project_name", row.ProjectName,
                "printed", row.Printed, "printed_by_sender", row.PrintedBySender, "concessossn", row.ConcessoSSN,
                "titolarecf", row.TitolareCF, "titolarenome", row.TitolareNome, "iup", row.Iup, "nre", row.Nre,
                "note", row.Note, "info", row.Info
            };
        }

        public static object NullIfMin(DateTime d)
        {
            return d == DateTime.MinValue ? (object)null : d;
        }

        #endregion
    }
}
