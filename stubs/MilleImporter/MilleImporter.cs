// Stand-in for the maker's MilleImporter library (the data importer started at login for some regions):
// the importer service is not available here, so the import is only logged.
using log4net;

namespace MilleImporter
{
    public static class MilleImporter
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MilleImporter));

        /// <summary>Vero se c'è una regione: quali regioni importano lo sa il servizio, che qui non c'è.</summary>
        public static bool IsImportActive(string codiceRegione)
        {
            return !string.IsNullOrEmpty(codiceRegione);
        }

        /// <summary>Scrive nel log l'import via http che avvierebbe per l'utente.</summary>
        public static void InitOnHttp(Beans.IUser user)
        {
            logger.Info("Import via http per l'utente " + (user != null && user.IdMw != null ? user.IdMw.IdStr : "(nessuno)") + " non avviato: servizio MilleImporter non disponibile");
        }
    }
}
