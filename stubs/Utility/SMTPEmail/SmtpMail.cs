// Stand-in for the maker's Utility.SMTPEmail library: mail is composed with System.Net.Mail and delivered as an .eml file to the pickup folder that MailPickupDirectory names.
using System.Configuration;
using System.IO;
using System.Net.Mail;

namespace Utility.SMTPEmail
{
    public static class SmtpMail
    {
        /// <summary>
        /// Consegna la mail: un file .eml nella cartella MailPickupDirectory del .config
        /// (predefinita "mail"; un percorso relativo vale dalla cartella corrente).
        /// </summary>
        public static void Send(MailMessage mail)
        {
            string dir = Path.GetFullPath(ConfigurationManager.AppSettings["MailPickupDirectory"] ?? "mail");
            Directory.CreateDirectory(dir);
            using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = dir })
            {
                smtp.Send(mail);
            }
        }
    }
}
