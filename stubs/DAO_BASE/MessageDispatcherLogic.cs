// Stand-in for the maker's DAO_BASE library: the bulk mail gateway. Mails go to a pickup folder (System.Net.Mail) and are recorded in mail_inviate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using log4net;
using MilleBridge;
using Newtonsoft.Json;
using Utility.SMTPEmail;

namespace DAO_BASE
{
    /// <summary>
    /// Il servizio di invio mail dello studio. Qui ogni mail è consegnata da SmtpMail (un file .eml
    /// nella cartella MailPickupDirectory) e registrata in mail_inviate; stato e resoconto si leggono
    /// da lì. Il proxy non serve, non c'è rete.
    /// </summary>
    public static class MessageDispatcherLogic
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MessageDispatcherLogic));

        /// <summary>
        /// Invia la stessa mail (con l'allegato, se c'è) a ogni destinatario, una per uno. Restituisce
        /// JSON {"id": id dell'invio, "msg": "OK ..." o l'elenco degli errori, "inviate": n}.
        /// </summary>
        public static string SendMailBulk(string from, List<string> toValidMails, string strSubject, string strBody, string filtro, string attachBase64, string attachName, string cfMedico, string codiceRegione, WebProxy proxy)
        {
            string idInvio = Guid.NewGuid().ToString();
            var errori = new List<string>();
            int inviate = 0;
            using (var db = MilleDb.OpenMillePs())
            {
                foreach (string to in toValidMails)
                {
                    string errore = null;
                    try
                    {
                        using (var mail = new MailMessage())
                        {
                            mail.From = new MailAddress(from);
                            mail.To.Add(to);
                            mail.Subject = strSubject;
                            mail.Body = strBody;
                            mail.IsBodyHtml = (strBody ?? string.Empty).TrimStart().StartsWith("<");
                            if (!string.IsNullOrEmpty(attachBase64))
                            {
                                mail.Attachments.Add(new Attachment(new MemoryStream(Convert.FromBase64String(attachBase64)), string.IsNullOrEmpty(attachName) ? "allegato" : attachName));
                            }
                            SmtpMail.Send(mail);
                        }
                        inviate++;
                    }
                    catch (Exception e)
                    {
                        errore = e.Message;
                        errori.Add(to + ": " + e.Message);
                        logger.Error("Invio mail a " + to + " non riuscito", e);
                    }
                    db.Execute("INSERT INTO mail_inviate (id_invio, cf_medico, mittente, destinatario, oggetto, filtro, stato, errore) VALUES (@id, @cf, @from, @to, @oggetto, @filtro, @stato, @errore)",
                        "id", idInvio, "cf", cfMedico, "from", from, "to", to, "oggetto", strSubject, "filtro", filtro,
                        "stato", errore == null ? "INVIATA" : "ERRORE", "errore", errore);
                }
            }
            logger.Info("Invio " + idInvio + " del medico " + cfMedico + " (regione " + codiceRegione + "): " + inviate + " mail su " + toValidMails.Count);
            string msg = errori.Count == 0 ? "OK - " + inviate + " mail inviate" : "Mail non inviate:" + Environment.NewLine + string.Join(Environment.NewLine, errori);
            return JsonConvert.SerializeObject(new { id = idInvio, msg = msg, inviate = inviate });
        }

        /// <summary>Gli invii del medico: JSON [{"id", "data", "totale", "inviate", "errori"}], i più recenti prima.</summary>
        public static string EmailStatus(string cfMedico, WebProxy proxy)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                var invii = db.Query("SELECT id_invio, min(data_invio) AS data, count(*) AS totale, count(*) FILTER (WHERE stato = 'INVIATA') AS inviate, count(*) FILTER (WHERE stato = 'ERRORE') AS errori " +
                    "FROM mail_inviate WHERE cf_medico = @cf GROUP BY id_invio ORDER BY min(data_invio) DESC",
                    r => new { id = MilleDb.Str(r, "id_invio"), data = MilleDb.Date(r, "data"), totale = Convert.ToInt32(r["totale"]), inviate = Convert.ToInt32(r["inviate"]), errori = Convert.ToInt32(r["errori"]) },
                    "cf", cfMedico);
                return JsonConvert.SerializeObject(invii);
            }
        }

        /// <summary>
        /// Le mail del medico, filtrate per invio (id), stato (INVIATA/ERRORE) e date (gg/mm/aaaa o
        /// aaaa-mm-gg, comprese); un filtro vuoto non filtra. JSON [{"id", "destinatario", ...}].
        /// </summary>
        public static string EmailReport(string cfMedico, string id, string status, string dataInizio, string dataFine, WebProxy proxy)
        {
            DateTime? inizio = ParseData(dataInizio);
            DateTime? fine = ParseData(dataFine);
            using (var db = MilleDb.OpenMillePs())
            {
                var mail = db.Query("SELECT id_invio, destinatario, oggetto, stato, errore, data_invio FROM mail_inviate WHERE cf_medico = @cf " +
                    "AND (@id = '' OR id_invio = @id) AND (@stato = '' OR upper(stato) = upper(@stato)) " +
                    "AND (@inizio::timestamp IS NULL OR data_invio >= @inizio) AND (@fine::timestamp IS NULL OR data_invio < @fine) ORDER BY data_invio, id",
                    r => new { id = MilleDb.Str(r, "id_invio"), destinatario = MilleDb.Str(r, "destinatario"), oggetto = MilleDb.Str(r, "oggetto"), stato = MilleDb.Str(r, "stato"), errore = MilleDb.Str(r, "errore"), data = MilleDb.Date(r, "data_invio") },
                    "cf", cfMedico, "id", id ?? string.Empty, "stato", status ?? string.Empty,
                    "inizio", inizio, "fine", fine.HasValue ? fine.Value.AddDays(1) : (DateTime?)null);
                return JsonConvert.SerializeObject(mail);
            }
        }

        private static DateTime? ParseData(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            return DateTime.ParseExact(s.Trim(), new[] { "dd/MM/yyyy", "yyyy-MM-dd", "yyyyMMdd", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None).Date;
        }
    }
}
