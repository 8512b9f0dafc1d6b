// Stand-in for the maker's DAO library: a connection to Millewin as one of its users (table utenti).
using System;
using log4net;
using MilleBridge;

namespace DAO.Millewin
{
    /// <summary>Connessione al database Millewin (DSN MillePs) con utente e password di Millewin.</summary>
    public class Millewin
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Millewin));

        private MilleDb _db;

        /// <summary>
        /// Si collega come l'utente username; solleva UnauthorizedAccessException se l'utente non
        /// esiste o la password è sbagliata. programma e modulo (chi si collega) vanno nel log.
        /// </summary>
        public void Connetti(string programma, string modulo, string username, string password, object parametri)
        {
            Disconnetti();
            MilleDb db = MilleDb.OpenMillePs();
            if (db.Scalar("SELECT id FROM utenti WHERE lower(username) = lower(@username) AND password = @password",
                    "username", username, "password", password ?? string.Empty) == null)
            {
                db.Dispose();
                logger.Warn(programma + "/" + modulo + ": accesso negato all'utente " + username);
                throw new UnauthorizedAccessException("Utente o password di Millewin errati");
            }
            _db = db;
            logger.Info(programma + "/" + modulo + ": collegato come " + username);
        }

        public void Disconnetti()
        {
            if (_db != null)
            {
                _db.Dispose();
                _db = null;
            }
        }
    }
}
