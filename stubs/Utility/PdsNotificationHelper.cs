// Stand-in for the maker's Utility library: PdsNotificationHelper, the events Gestione Studio sends to the host program (e.g. regional token requests), exchanged through files.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using log4net;

namespace Utility
{
    public static class PdsNotificationHelper
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PdsNotificationHelper));

        /// <summary>
        /// Notifica l'evento al programma host e ne attende la risposta (es. il token regionale) fino a timeoutMs.
        /// Lo scambio avviene nella cartella dell'impostazione PdsNotificationFolder: la richiesta è scritta in
        /// &lt;evento&gt;_&lt;id&gt;.req (dati xml, poi regole, su due righe), la risposta è letta da &lt;evento&gt;_&lt;id&gt;.resp.
        /// Senza cartella o senza risposta entro il tempo rende stringa vuota.
        /// </summary>
        public static string NotificaEvento(string nomeEvento, string datiXml, string regole, int timeoutMs)
        {
            string cartella = ConfigurationManager.AppSettings["PdsNotificationFolder"];
            if (string.IsNullOrEmpty(cartella))
            {
                logger.Warn("Evento " + nomeEvento + " non notificato: impostazione PdsNotificationFolder assente");
                return string.Empty;
            }

            Directory.CreateDirectory(cartella);
            string nome = Path.Combine(cartella, nomeEvento + "_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(nome + ".req", datiXml + Environment.NewLine + regole, Encoding.UTF8);
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    if (File.Exists(nome + ".resp"))
                    {
                        try
                        {
                            string risposta = File.ReadAllText(nome + ".resp", Encoding.UTF8).Trim();
                            File.Delete(nome + ".resp");
                            return risposta;
                        }
                        catch (IOException)
                        {
                            // La risposta è ancora in scrittura.
                        }
                    }
                    Thread.Sleep(100);
                }
                logger.Warn("Evento " + nomeEvento + ": nessuna risposta entro " + timeoutMs + " ms");
                return string.Empty;
            }
            finally
            {
                File.Delete(nome + ".req");
            }
        }
    }
}
