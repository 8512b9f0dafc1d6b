// Stand-in for the maker's DAO library: DaoTools, Millewin lookups and small jobs used by the PDS.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Beans;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Utility;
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

        /// <summary>Un'analita di laboratorio di Millewin collegata a un codice LOINC.</summary>
        public class AnalitaResult
        {
        }

        private static MilleDb Open()
        {
            return new MilleDb(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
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
            using (var db = Open())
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
            using (var db = Open())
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

        #region Indirizzi di posta e cellulare

        /// <summary>
        /// Propone all'utente gli indirizzi validi trovati nei tag contactTypeTag dell'XML
        /// dell'impegnativa e in defaultAddress (separati da | o ;), il tag prima. Con Silent.Yes e un
        /// indirizzo valido lo usa senza chiedere. Vale come indirizzo e-mail se il tag o l'indirizzo
        /// parlano di mail, altrimenti come numero di cellulare. Vera se l'indirizzo scelto è valido.
        /// </summary>
        public static bool GetContactAddress(string message, string messageToUseIfNoValidAddress, string title, string contactTypeTag, string xmlPublImpegnativa, Silent silent, bool askToSave, out string selectedAddress, string buttonOkText, string buttonCancelText, string defaultAddress, int textBoxLength)
        {
            bool email = (contactTypeTag ?? string.Empty).IndexOf("mail", StringComparison.OrdinalIgnoreCase) >= 0 || (defaultAddress ?? string.Empty).Contains("@");
            List<string> candidati = IndirizziDaXml(xmlPublImpegnativa, contactTypeTag).Concat(Dividi(defaultAddress)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> validi = candidati.Where(a => Valido(a, email)).ToList();
            if (silent == Silent.Yes && validi.Count > 0)
            {
                selectedAddress = validi[0];
                return true;
            }
            string risposta = TopMostMessageBox.ShowInputBox(validi.Count > 0 ? message : messageToUseIfNoValidAddress, title, MessageBoxButtons.OKCancel,
                string.Join("; ", validi.Count > 0 ? validi : candidati), string.Empty, textBoxLength, false, string.Empty, false);
            selectedAddress = Dividi(risposta).FirstOrDefault(a => Valido(a, email)) ?? string.Empty;
            return selectedAddress.Length > 0;
        }

        public static bool GetEmailAddress(string xmlPublImpegnativa, Silent silent, bool askToSave, out string outputEmail, string defaultAddress)
        {
            return GetContactAddress("Indirizzo e-mail del paziente:", "Nessun indirizzo e-mail valido del paziente: inserirne uno", "Invio e-mail",
                "data_indirizzo_email_paziente", xmlPublImpegnativa, silent, askToSave, out outputEmail, "Ok", "Annulla", defaultAddress, 250);
        }

        public static bool GetSmsNumber(string xmlPublImpegnativa, Silent silent, bool askToSave, out string outputMobileNumber, string defaultNumber)
        {
            return GetContactAddress("Numero di cellulare del paziente:", "Nessun numero di cellulare valido del paziente: inserirne uno", "Invio SMS",
                "data_cellulare_paziente", xmlPublImpegnativa, silent, askToSave, out outputMobileNumber, "Ok", "Annulla", defaultNumber, 20);
        }

        private static IEnumerable<string> IndirizziDaXml(string xml, string tag)
        {
            if (string.IsNullOrWhiteSpace(xml) || string.IsNullOrWhiteSpace(tag))
            {
                return Enumerable.Empty<string>();
            }
            try
            {
                return XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == tag && !e.HasElements).SelectMany(e => Dividi(e.Value)).ToList();
            }
            catch (XmlException e)
            {
                logger.Warn("XML dell'impegnativa non leggibile: " + e.Message);
                return Enumerable.Empty<string>();
            }
        }

        private static IEnumerable<string> Dividi(string indirizzi)
        {
            return (indirizzi ?? string.Empty).Split('|', ';').Select(a => a.Trim()).Where(a => a.Length > 0);
        }

        private static bool Valido(string indirizzo, bool email)
        {
            return email ? new EmailAddress(indirizzo).IsValid : Regex.IsMatch(indirizzo.Replace(" ", string.Empty), @"^\+?[0-9]{6,15}$");
        }

        #endregion

        #region DEMAT e FSE

        public static Credentials GetCredenzialiPerDemat(string projectId, bool nonSsn, string codiceFiscale, IMillewin mwDataManager)
        {
            throw new NotImplementedException();
        }

        public static string GetFseDictionary(string dictionaryName)
        {
            throw new NotImplementedException();
        }

        public static string GetTypeCodeValue(string code)
        {
            throw new NotImplementedException();
        }

        public static string GetTypeCodeKey(string description)
        {
            throw new NotImplementedException();
        }

        public static string GetClassCodeValue(string code)
        {
            throw new NotImplementedException();
        }

        public static string GetClassCodeKey(string description)
        {
            throw new NotImplementedException();
        }

        public static string GetPracticeSettingCodeValue(string code)
        {
            throw new NotImplementedException();
        }

        public static string GetPracticeSettingCodeKey(string description)
        {
            throw new NotImplementedException();
        }

        public static string GetActiveTypeCodeValue(string code)
        {
            throw new NotImplementedException();
        }

        public static string GetActiveTypeCodeKey(string description)
        {
            throw new NotImplementedException();
        }

        public static string GetManagedTypeCodeValue(string code)
        {
            throw new NotImplementedException();
        }

        public static string GetManagedTypeCodeKey(string description)
        {
            throw new NotImplementedException();
        }

        public static List<AnalitaResult> GetAnalitaMw(string codiceLoinc, string regione)
        {
            throw new NotImplementedException();
        }

        public static List<AnalitaResult> GetPadreMw(List<List<AnalitaResult>> analitaResults, string regione)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
