// Stand-in for the maker's DAO library: DaoTools, Millewin lookups and small jobs used by the PDS.
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using Beans;
using log4net;
using MilleBridge;
using Utility;

namespace DAO.Millewin
{
    public static partial class DaoTools
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DaoTools));

        /// <summary>Se chiedere all'utente (No) o usare senza domande un indirizzo valido trovato (Yes).</summary>
        public enum Silent
        {
            No = 0,
            Yes = 1
        }

        /// <summary>Con PdsLaunchDebugger attivo nel .config apre il debugger, se non ce n'è già uno.</summary>
        public static void LaunchDebugger()
        {
            if (GenericUtils.string2logic(ConfigurationManager.AppSettings["PdsLaunchDebugger"]) && !Debugger.IsAttached)
            {
                Debugger.Launch();
            }
        }

        /// <summary>Segna come annullata l'impegnativa del paziente in Millewin (PROTOCOLLO = ANNULLATA).</summary>
        public static void CancellaImpegnativaInMillewin(string prescriptionId, IdMwPatient patient, IdMwUser user)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                db.Execute("INSERT INTO impegnative_ext (patient_id, prescription_id, chiave, valore) VALUES (@patient, @prescription, 'PROTOCOLLO', 'ANNULLATA') " +
                    "ON CONFLICT (patient_id, prescription_id, chiave) DO UPDATE SET valore = EXCLUDED.valore",
                    "patient", patient.IdEsa, "prescription", prescriptionId);
            }
            logger.Info("Impegnativa " + prescriptionId + " annullata in Millewin" + (user != null ? " da " + user.IdStr : ""));
        }

        /// <summary>Registra (o rinnova) l'add-on per l'utente fino a dataFine.</summary>
        public static void RegisterAddon(string idAddon, string idUtente, string dataFine)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                db.Execute("INSERT INTO addon (id_addon, id_utente, data_fine) VALUES (@addon, @utente, @fine) ON CONFLICT (id_addon, id_utente) DO UPDATE SET data_fine = EXCLUDED.data_fine",
                    "addon", idAddon, "utente", idUtente, "fine", dataFine);
            }
        }

        /// <summary>
        /// Il proxy di Millewin (proprietà mw_gate proxy_address, es. http://host:porta, con
        /// proxy_user e proxy_password); null se non c'è.
        /// </summary>
        public static WebProxy GetProxy(DBConnectionParams connectionParams)
        {
            using (var db = new MilleDb(connectionParams))
            {
                Func<string, string> prop = k => (string)db.Scalar("SELECT valore FROM mw_properties WHERE sezione = 'mw_gate' AND chiave = @k AND regione = ''", "k", k);
                string address = prop("proxy_address");
                if (string.IsNullOrWhiteSpace(address))
                {
                    return null;
                }
                var proxy = new WebProxy(address, true);
                string user = prop("proxy_user");
                if (!string.IsNullOrEmpty(user))
                {
                    proxy.Credentials = new NetworkCredential(user, prop("proxy_password"));
                }
                return proxy;
            }
        }
    }
}
