// Stand-in for the maker's DAO library: DaoTools, the patient's e-mail address and mobile number asked of the user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;

namespace DAO.Millewin
{
    public static partial class DaoTools
    {
        #region Indirizzi di posta e cellulare

        /// <summary>
        /// Propone all'utente gli indirizzi validi trovati nei tag contactTypeTag dell'XML
        /// dell'impegnativa e in defaultAddress (separati da | o ;), il tag prima. Con Silent.Yes e un
        /// indirizzo valido lo usa senza chiedere. Vale come indirizzo e-mail se il tag o l'indirizzo
        /// parlano di mail, altrimenti come numero di cellulare. Con askToSave un indirizzo scritto
        /// dall'utente, che l'anagrafica non ha, si può salvare nel paziente dell'XML. Vera se
        /// l'indirizzo scelto è valido.
        /// </summary>
        public static bool GetContactAddress(string message, string messageToUseIfNoValidAddress, string title, string contactTypeTag, string xmlPublImpegnativa, Silent silent, bool askToSave, out string selectedAddress, string buttonOkText, string buttonCancelText, string defaultAddress, int textBoxLength)
        {
            bool email = (contactTypeTag ?? string.Empty).IndexOf("mail", StringComparison.OrdinalIgnoreCase) >= 0 || (defaultAddress ?? string.Empty).Contains("@");
            List<string> daXml = IndirizziDaXml(xmlPublImpegnativa, contactTypeTag).ToList();
            List<string> candidati = daXml.Concat(Dividi(defaultAddress)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> validi = candidati.Where(a => Valido(a, email)).ToList();
            if (silent == Silent.Yes && validi.Count > 0)
            {
                selectedAddress = validi[0];
                return true;
            }
            string risposta = TopMostMessageBox.ShowInputBox(validi.Count > 0 ? message : messageToUseIfNoValidAddress, title, MessageBoxButtons.OKCancel,
                string.Join("; ", validi.Count > 0 ? validi : candidati), string.Empty, textBoxLength, false, string.Empty, false);
            selectedAddress = Dividi(risposta).FirstOrDefault(a => Valido(a, email)) ?? string.Empty;
            if (askToSave && selectedAddress.Length > 0 && !daXml.Contains(selectedAddress, StringComparer.OrdinalIgnoreCase))
            {
                SalvaIndirizzo(xmlPublImpegnativa, email ? "pa_email" : "pa_cell", selectedAddress, title);
            }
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

        /// <summary>Se l'utente conferma, scrive l'indirizzo nella colonna dell'anagrafica del paziente dell'XML (paziente/id_paziente).</summary>
        private static void SalvaIndirizzo(string xml, string colonna, string indirizzo, string title)
        {
            string idPaziente = IndirizziDaXml(xml, "id_paziente").FirstOrDefault();
            if (idPaziente == null || TopMostMessageBox.Show("Salvare " + indirizzo + " nell'anagrafica del paziente?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            using (var db = MilleDb.OpenMillePs())
            {
                db.Execute("UPDATE pazienti SET " + colonna + " = @indirizzo WHERE codice = @codice", "indirizzo", indirizzo, "codice", new IdMwPatient(idPaziente).IdStr);
            }
            logger.Info("Indirizzo " + indirizzo + " salvato per il paziente " + idPaziente);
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
    }
}
