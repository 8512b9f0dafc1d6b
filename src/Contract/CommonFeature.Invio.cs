using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Beans;
using DAO.Millewin;
using ElveTia.Fo;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Queue;
using MilleSMS;
using MyHealthBook.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Utility;
using Utility.SMTPEmail;

namespace Elvetia.PDS.Contract
{
    public partial class CommonFeature
    {
        #region Mail, SMS, MilleBook

        /// <summary>
        /// Manda al paziente una mail con le ricette ids: per il dataset 2.7 solo gli NRE, altrimenti
        /// anche i promemoria PDF allegati (protetti con il codice fiscale del paziente se il medico
        /// non li vuole in chiaro). Le righe inviate diventano Printed (inviate).
        /// </summary>
        public void Send_mail_do(string patient_id, string email, List<string> ids)
        {
            if (!new EmailAddress(email).IsValid)
            {
                throw new MailException("Il paziente non ha un indirizzo e-mail valido (\"" + email + "\"): la mail non è stata inviata.");
            }
            Paziente paziente = _pds.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded()) ?? new Paziente();
            bool inChiaro = Ricetta.SendPromemoriaByMailInChiaro(_pds.DataManager.Base.User.IdMw);
            using (var dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                List<QueueRow> righe = Righe(dao, patient_id, ids);
                bool soloNre = righe.All(r => r.DataSetVersion == "2.7");
                using (MailMessage mail = NuovaMail(email, soloNre ? "NRE delle ricette" : "Promemoria delle ricette",
                    "Gentile " + paziente.Nome + " " + paziente.Cognome + "," + Environment.NewLine + "le sue ricette: " + string.Join(", ", righe.Select(Nre)) + "." +
                    (soloNre || inChiaro ? string.Empty : Environment.NewLine + "I promemoria allegati si aprono con il suo codice fiscale.")))
                {
                    foreach (QueueRow r in righe.Where(r => !soloNre))
                    {
                        byte[] pdf = PdfPromemoria(r);
                        if (pdf != null)
                        {
                            mail.Attachments.Add(new Attachment(new MemoryStream(inChiaro ? pdf : Proteggi(pdf, paziente.CodiceFiscale)), r.Id + "_" + Nre(r) + ".pdf", "application/pdf"));
                        }
                    }
                    SmtpMail.Send(mail);
                }
                SegnaInviate(dao, righe, null);
            }
            logger.Info("Mail delle ricette " + string.Join(",", ids) + " a " + email);
        }

        /// <summary>Manda a One Emergenza (mw_gate VENETO_oneemergenza_email) il PDF degli NRE del paziente.</summary>
        public void Send_mail_to_OneEmergenza(byte[] bytes, string name, string patientId)
        {
            string indirizzo = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "VENETO_oneemergenza_email");
            if (!new EmailAddress(indirizzo).IsValid)
            {
                throw new MailException("Indirizzo e-mail di One Emergenza non configurato (mw_gate VENETO_oneemergenza_email).");
            }
            Paziente paziente = _pds.DataManager.Base.GetPaziente(Tools.ConvertToHexIfNeeded(patientId, 22)) ?? new Paziente();
            using (MailMessage mail = NuovaMail(indirizzo, name, "NRE del paziente " + paziente.Cognome + " " + paziente.Nome + " (" + paziente.CodiceFiscale + ")."))
            {
                mail.Attachments.Add(new Attachment(new MemoryStream(bytes), name + ".pdf", "application/pdf"));
                SmtpMail.Send(mail);
            }
        }

        /// <summary>
        /// Manda per SMS gli NRE delle ricette ids al cellulare dato (italiano, anche con +39/0039);
        /// le righe passano al dataset 2.6 e diventano Printed (inviate).
        /// </summary>
        public void Send_sms_do(string patient_id, string mobilenumber, List<string> ids)
        {
            Match numero = Regex.Match(Regex.Replace(mobilenumber ?? string.Empty, @"[\s\-./]", string.Empty), @"^(?:\+39|0039)?(3\d{8,9})$");
            if (!numero.Success)
            {
                throw new SmsException("Numero di cellulare non valido: " + mobilenumber, "Il numero di cellulare \"" + mobilenumber + "\" non è valido: l'SMS non è stato inviato.");
            }
            Paziente paziente = _pds.DataManager.Base.GetPaziente(patient_id.ConvertToHexIfNeeded()) ?? new Paziente();
            using (var dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                List<QueueRow> righe = Righe(dao, patient_id, ids);
                SmsGateway.Invia("+39" + numero.Groups[1].Value, "Ricette di " + paziente.Cognome + " " + paziente.Nome + ", NRE: " + string.Join(", ", righe.Select(Nre)));
                SegnaInviate(dao, righe, "2.6");
            }
        }

        /// <summary>
        /// Manda il promemoria PDF della prescrizione al paziente su MilleBook; la riga passa al
        /// dataset 2.4 (3.4 se non SSN) e diventa Printed (inviata).
        /// </summary>
        public void SendDocumentToMilleBook(string patientId, string prescriptionIdMw)
        {
            using (var dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow row = dao.FindAllQueueRow(new List<string> { prescriptionIdMw }, patientId).LastOrDefault();
                if (row == null)
                {
                    throw new InvalidOperationException("Prescrizione " + prescriptionIdMw + " non trovata in coda");
                }
                User user = _pds.DataManager.Base.User;
                string token = SP_GetJwtToken(user.IdMw.IdStr, string.IsNullOrEmpty(row.TitolareCF) ? user.CodiceFiscale : row.TitolareCF);
                if (string.IsNullOrEmpty(token))
                {
                    throw new UnauthorizedAccessException("Il medico non è abilitato all'invio a MilleBook");
                }
                byte[] pdf = PdfPromemoria(row) ?? throw new InvalidOperationException("Il promemoria della prescrizione non è in PDF");
                Paziente paziente = _pds.DataManager.Base.GetPaziente(patientId.ConvertToHexIfNeeded()) ?? new Paziente();
                MilleBookPortal.InviaDocumento(token, paziente.CodiceFiscale, row.Id + "_" + Nre(row) + ".pdf", pdf);
                SegnaInviate(dao, new List<QueueRow> { row }, row.DataSetVersion.StartsWith("3.") ? "3.4" : "2.4");
            }
        }

        /// <summary>Il token JWT di MilleBook del medico per il titolare; vuoto se non c'è.</summary>
        public string SP_GetJwtToken(string userIdStr, string codiceFiscaleTitolare)
        {
            try
            {
                return MilleBookPortal.GetToken(codiceFiscaleTitolare, userIdStr);
            }
            catch (UnauthorizedAccessException e)
            {
                logger.Info(e.Message);
                return string.Empty;
            }
        }

        /// <summary>I progetti regionali (es. integrazione_marche) del medico: l'opzione utente progetti, separati da | o ;.</summary>
        public List<string> GetListaProgettiMedico(IdMwUser idMedico)
        {
            using (var storage = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                return storage.GetGenericUserOpzioni(idMedico.IdStr, " opzione = 'progetti'")
                    .SelectMany(o => (o.valore ?? string.Empty).Split('|', ';')).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            }
        }

        /// <summary>Le righe ids della coda; solleva MailException se una non è del paziente.</summary>
        private static List<QueueRow> Righe(AdoQueueDao dao, string patientId, List<string> ids)
        {
            List<QueueRow> righe = ids.Select(dao.FindById).Where(r => r != null).ToList();
            QueueRow altra = righe.FirstOrDefault(r => new IdMwPatient(r.PatientId).IdStr != new IdMwPatient(patientId).IdStr);
            if (altra != null)
            {
                throw new MailException("La ricetta " + altra.PrescriptionId + " non è del paziente a cui si sta inviando.", altra.PatientId, patientId, altra.PrescriptionId);
            }
            return righe;
        }

        private static string Nre(QueueRow r)
        {
            return string.IsNullOrEmpty(r.Nre) ? r.Nrbe : r.Nre;
        }

        /// <summary>Segna le righe come inviate al paziente (Printed) e, se dato, nel dataset dell'invio.</summary>
        private static void SegnaInviate(AdoQueueDao dao, List<QueueRow> righe, string datasetVersion)
        {
            foreach (QueueRow r in righe)
            {
                r.Printed = true;
                r.DataSetVersion = datasetVersion ?? r.DataSetVersion;
                dao.Update(r);
            }
        }

        /// <summary>Il PDF del promemoria della riga (printStream pdf, o fop reso con XML_COPY.xsl); null se non ne ha.</summary>
        private static byte[] PdfPromemoria(QueueRow row)
        {
            KeyValuePair<string, string> stream = GenericUtils.GetPrintStream(row.PrintBuffer);
            switch (stream.Key.ToLower())
            {
                case "pdf":
                    return Convert.FromBase64String(stream.Value);
                case "fop":
                    return Convert.FromBase64String(new FOEngine().RenderBase64(ManagerProxy.getInstance().XsltManager.getResource("XML_COPY.xsl"), Encoding.UTF8.GetString(GenericUtils.base64Decode(stream.Value))));
                default:
                    return null;
            }
        }

        /// <summary>Il PDF protetto: si apre con la password data.</summary>
        private static byte[] Proteggi(byte[] pdf, string password)
        {
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
            using (var ms = new MemoryStream())
            {
                doc.SecuritySettings.UserPassword = password;
                doc.SecuritySettings.OwnerPassword = password;
                doc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>Una mail del medico collegato (mittente senza risposta) all'indirizzo dato.</summary>
        private MailMessage NuovaMail(string a, string oggetto, string testo)
        {
            User u = _pds.DataManager.Base.User;
            return new MailMessage(new MailAddress("no-reply@studio-mailer.example", (string.IsNullOrEmpty(u.Qualifica) ? string.Empty : u.Qualifica + " ") + u.Nome + " " + u.Cognome), new MailAddress(a))
            {
                Subject = oggetto,
                Body = testo,
                BodyEncoding = new UTF8Encoding(false)
            };
        }

        #endregion

        #region Cloud

        /// <summary>SendPrescriptionsToCloud di Ricetta: sposta sul cloud le righe ricevute dall'utente nello stato dato.</summary>
        public void InviaAlCloud(object sender, prescriptionCloudArgs e)
        {
            using (var storage = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            using (var dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                List<app_queue> righe = JsonConvert.DeserializeObject<List<app_queue>>((string)JObject.Parse(storage.GetPrescriptions(e.UserIdMw.IdStr, "0", 0, false, 2, "0"))["app_queue"])
                    .Where(r => r.status == e.Status).ToList();
                Cloud("SendPrescriptions", e, new JObject { { "app_queue", JArray.FromObject(righe) } });
                righe.ForEach(r => dao.Delete(r.prescription_id, r.patient_id, "Inviata al cloud"));
                e.PrescriptionsCount = righe.Count;
            }
        }

        /// <summary>RetreivePrescriptionsFromCloud di Ricetta: riporta nella coda le righe dell'utente nello stato dato, togliendole dal cloud.</summary>
        public void RecuperaDalCloud(object sender, prescriptionCloudArgs e)
        {
            List<app_queue> righe = JsonConvert.DeserializeObject<List<app_queue>>((string)JObject.Parse(Cloud("GetPrescriptions", e, new JObject { { "Status", ((int)e.Status).ToString() }, { "Remove", true } })["PrescriptionStream"].ToString().UncompressedString())["app_queue"]);
            using (var storage = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                storage.SaveBeans(new List<object> { righe }, DateTime.Now, false);
            }
            e.PrescriptionsCount = righe.Count;
        }

        /// <summary>GetPrescriptionsFromCloud di Ricetta: l'elenco compresso delle righe dell'utente nello stato dato.</summary>
        public void LeggiDalCloud(object sender, prescriptionCloudArgs e)
        {
            e.PrescriptionStream = (string)Cloud("GetPrescriptions", e, new JObject { { "Status", ((int)e.Status).ToString() } })["PrescriptionStream"];
        }

        /// <summary>MultiCountPrescriptionsFromCloud di Ricetta: i conteggi per stato delle righe dell'utente sul cloud.</summary>
        public void ContaSulCloud(object sender, prescriptionCloudArgs e)
        {
            string user = string.Empty, pwd = string.Empty;
            CredenzialiCloud(ref user, ref pwd);
            e.PrescriptionStream = Utils.MultiCountPrescriptionFromCloud(CloudUrl(), e.UserIdMw.IdStr, e.User_rrs, e.User_cf, string.Join(",", e.StatusList.Select(s => (int)s)), user, pwd, DaoTools.GetProxy(GlobalsPds.BackEnd.CloneToDbConnectionParams()));
        }

        /// <summary>Se le impostazioni del cloud (CloudUtility) ne danno l'indirizzo.</summary>
        public static bool IsCloudConfigurato()
        {
            return CloudUrl().Length > 0;
        }

        private static string CloudUrl()
        {
            string ip = string.Empty, porta = string.Empty;
            bool https = false;
            CloudUtility.ReadCloudProperties(ref ip, ref porta, ref https);
            return string.IsNullOrEmpty(ip) ? string.Empty : CloudUtility.GetCloudUrl(https, ip, porta);
        }

        private void CredenzialiCloud(ref string user, ref string pwd)
        {
            using (var storage = new MilleDbStorage(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                storage.GetCredenzialiRRSNet(_pds.DataManager.Base.User.IdMw.IdStr, ref user, ref pwd);
            }
        }

        /// <summary>Chiama la funzione del cloud per l'utente degli argomenti; un errore del cloud diventa eccezione.</summary>
        private JObject Cloud(string funzione, prescriptionCloudArgs e, JObject param)
        {
            string user = string.Empty, pwd = string.Empty;
            CredenzialiCloud(ref user, ref pwd);
            param.Add("BackEnd", Utils.GetJsonConnectionParameters(true, e.User_rrs, e.User_cf, "", "", "", 0));
            param.Add("Codice", e.UserIdMw.IdStr);
            JObject res = JObject.Parse(Utils.BsRestApiCaller(CloudUrl(), funzione, param, user + ":" + pwd, 30000, DaoTools.GetProxy(GlobalsPds.BackEnd.CloneToDbConnectionParams())));
            if (res["ErrorMessage"] != null)
            {
                throw new InvalidOperationException("Cloud, " + funzione + ": " + res["ErrorMessage"]);
            }
            return res;
        }

        #endregion
    }
}
