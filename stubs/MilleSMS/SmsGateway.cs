// Stand-in for the maker's MilleSMS gateway: each SMS is written, with the number it goes to, as a text file in the outbox folder that SmsOutboxDirectory names.
using System;
using System.Configuration;
using System.IO;
using log4net;

namespace MilleSMS
{
    public static class SmsGateway
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SmsGateway));

        /// <summary>
        /// Consegna l'SMS: il file &lt;data-ora&gt;_&lt;numero&gt;.txt nella cartella SmsOutboxDirectory
        /// del .config (predefinita "sms"), con il numero nella prima riga e il testo dopo.
        /// </summary>
        public static void Invia(string numero, string testo)
        {
            string dir = Path.GetFullPath(ConfigurationManager.AppSettings["SmsOutboxDirectory"] ?? "sms");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + numero.TrimStart('+') + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            File.WriteAllText(file, "A: " + numero + Environment.NewLine + testo);
            logger.Info("SMS a " + numero + " in " + file);
        }
    }
}
