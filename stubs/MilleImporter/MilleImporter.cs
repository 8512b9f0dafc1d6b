// Stand-in for the maker's MilleImporter library (the data importer started at login for some regions).
using System;
using System.Configuration;
using System.Linq;

namespace MilleImporter
{
    public static class MilleImporter
    {
        /// <summary>
        /// Vero se l'import è attivo per la regione: i codici regione attivi sono nell'impostazione
        /// MilleImporterRegioni, separati da virgola o punto e virgola.
        /// </summary>
        public static bool IsImportActive(string codiceRegione)
        {
            string regioni = ConfigurationManager.AppSettings["MilleImporterRegioni"];
            if (string.IsNullOrEmpty(codiceRegione) || string.IsNullOrEmpty(regioni))
            {
                return false;
            }
            return regioni.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Contains(codiceRegione);
        }

        /// <summary>Avvia l'import via http per l'utente.</summary>
        public static void InitOnHttp(Beans.IUser user)
        {
            throw new NotImplementedException();
        }
    }
}
