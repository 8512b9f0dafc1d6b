// Stand-in for the maker's MilleBridge library: the users of Millewin (table utenti) and their figures on PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;

namespace MilleBridge.Queue
{
    public class AdoUserDao : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AdoUserDao));

        private readonly MilleDb _db;

        public AdoUserDao(DBConnectionParams connectionParams)
        {
            _db = new MilleDb(connectionParams);
        }

        public List<User> FindAll()
        {
            return _db.Users(null);
        }

        /// <summary>L'utente con quell'id, o null.</summary>
        public User FindById(IdMwUser id)
        {
            return id == null ? null : _db.Users("id = @id", "id", id.IdStr).FirstOrDefault();
        }

        /// <summary>
        /// I titolari per cui lavora l'utente: i medici delle figure in cui è l'utente associato
        /// (la segretaria, il sostituto, il collaboratore).
        /// </summary>
        public List<IdMwUser> GetUserIdMwListFromFigure(IdMwUser userId)
        {
            return _db.Query("SELECT DISTINCT codice_medico FROM figure WHERE codice_utente = @id ORDER BY codice_medico",
                r => MilleDb.IdUser(r, "codice_medico"), "id", userId.IdStr);
        }

        /// <summary>
        /// Per un FiMedico: lui stesso e i medici della sua figura (le figure di tipo Medico di cui è
        /// il medico).
        /// </summary>
        public List<IdMwUser> GetUserIdMwListFromFigure_Fi_Medi(IdMwUser userId)
        {
            List<IdMwUser> ret = new List<IdMwUser> { userId };
            ret.AddRange(_db.Query("SELECT DISTINCT codice_utente FROM figure WHERE codice_medico = @id AND codice_utente <> codice_medico AND lower(tipo_utente) = lower(@tipo) ORDER BY codice_utente",
                r => MilleDb.IdUser(r, "codice_utente"), "id", userId.IdStr, "tipo", TipoUtente.Medico.ToString()));
            return ret;
        }

        /// <summary>I codici fiscali dell'utente (il master) e degli utenti delle sue figure.</summary>
        public IEnumerable<string> GetUserCfListFromFigure(IdMwUser userId)
        {
            return _db.Query("SELECT u.codice_fiscale FROM utenti u WHERE u.codice_fiscale IS NOT NULL AND (u.id = @id OR u.id IN (SELECT codice_utente FROM figure WHERE codice_medico = @id)) ORDER BY u.codice_fiscale",
                r => MilleDb.Str(r, "codice_fiscale"), "id", userId.IdStr).Distinct().ToList();
        }

        /// <summary>
        /// Salva i dati dell'utente letti da Millewin (nuovo o esistente; username e password restano
        /// quelli salvati). Con aggiornaFigure l'utente viene anche associato ai medici dei suoi
        /// TitolariAssociati.
        /// </summary>
        public void SaveOrUpdateFromMW(User user, bool aggiornaFigure)
        {
            _db.Execute("INSERT INTO utenti (id, nome, cognome, codice_fiscale, tipo, qualifica, codice_regione, codice_asl, ospite, sostituto_attuale, default_printer_demat, default_printer_demat_coll, rrsnet_username) " +
                "VALUES (@id, @nome, @cognome, @cf, @tipo, @qualifica, @regione, @asl, @ospite, @sostituto, @demat, @dematcoll, @rrs) " +
                "ON CONFLICT (id) DO UPDATE SET nome = EXCLUDED.nome, cognome = EXCLUDED.cognome, codice_fiscale = EXCLUDED.codice_fiscale, tipo = EXCLUDED.tipo, qualifica = EXCLUDED.qualifica, " +
                "codice_regione = EXCLUDED.codice_regione, codice_asl = EXCLUDED.codice_asl, ospite = EXCLUDED.ospite, sostituto_attuale = EXCLUDED.sostituto_attuale, " +
                "default_printer_demat = EXCLUDED.default_printer_demat, default_printer_demat_coll = EXCLUDED.default_printer_demat_coll, rrsnet_username = EXCLUDED.rrsnet_username",
                "id", user.IdMw.IdStr, "nome", user.Nome, "cognome", user.Cognome, "cf", user.CodiceFiscale, "tipo", user.Tipo.ToString(),
                "qualifica", user.Qualifica, "regione", user.CodiceRegione, "asl", user.CodiceAsl, "ospite", user.SonoOspite,
                "sostituto", user.SostitutoAttualeIdMw != null ? user.SostitutoAttualeIdMw.IdStr : null,
                "demat", user.DefaultPrinterDemat, "dematcoll", user.DefaultPrinterDematColl, "rrs", user.RrsnetUsername);
            if (aggiornaFigure && user.TitolariAssociati != null)
            {
                foreach (string cf in user.TitolariAssociati)
                {
                    _db.Execute("INSERT INTO figure (codice_medico, codice_utente, tipo_utente) SELECT id, @utente, @tipo FROM utenti WHERE codice_fiscale = @cf ON CONFLICT DO NOTHING",
                        "utente", user.IdMw.IdStr, "tipo", user.Tipo.ToString(), "cf", cf);
                }
            }
            logger.Info("Utente " + user.IdMw.IdStr + " salvato, sostituto attuale: " + (user.SostitutoAttualeIdMw != null ? user.SostitutoAttualeIdMw.IdStr : "nessuno"));
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
