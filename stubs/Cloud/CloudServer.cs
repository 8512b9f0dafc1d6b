// Stand-in for the maker's prescription cloud (BackService REST API, POST <cloud>/bs/rest/<funzione>.do): a small HTTP server at the address of the cloud settings that keeps the rows sent to it and answers counts and lists from them.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace BackService
{
    public static class CloudServer
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CloudServer));

        /// <summary>
        /// Serve all'indirizzo delle impostazioni del cloud (CloudUtility); se mancano le registra come
        /// http://127.0.0.1:10090. Ogni riga ricevuta è un file JSON in cartella\&lt;Codice utente&gt;\.
        /// </summary>
        public static void Run(string cartella)
        {
            string ip = string.Empty, porta = string.Empty;
            bool https = false;
            CloudUtility.ReadCloudProperties(ref ip, ref porta, ref https);
            if (string.IsNullOrEmpty(ip))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Elvetia-Teltaza\SHTTP"))
                {
                    key.SetValue("RemoteServerIpAddress", ip = "127.0.0.1");
                    key.SetValue("RemoteServerPortNumber", porta = "10090");
                    key.SetValue("RemoteServerIsHttps", "no");
                }
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(CloudUtility.GetCloudUrl(false, ip, porta) + "/bs/rest/");
            listener.Start();
            Console.WriteLine("Cloud in ascolto su " + CloudUtility.GetCloudUrl(false, ip, porta));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string risposta;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        risposta = Esegui(Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath), JObject.Parse(reader.ReadToEnd()), cartella);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                    risposta = new JObject { { "ErrorMessage", e.Message } }.ToString();
                }
                byte[] data = Encoding.UTF8.GetBytes(risposta);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// SendPrescriptions salva le righe app_queue; GetPrescriptions rende in PrescriptionStream
        /// {"app_queue": "[...]"} compresso (gzip in base64) con le righe negli stati Status (Remove:
        /// e le toglie);
        /// GetPrescriptionMultiCount rende {stato: numero} per gli stati Status ("0,2,3").
        /// </summary>
        private static string Esegui(string funzione, JObject param, string cartella)
        {
            string codice = (string)param["Codice"] ?? string.Empty;
            if (!Regex.IsMatch(codice, @"^[\w\-]+$"))
            {
                throw new ArgumentException("Codice utente non valido: " + codice);
            }
            string dir = Directory.CreateDirectory(Path.Combine(cartella, codice)).FullName;
            int[] stati = ((string)param["Status"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            var righe = Directory.GetFiles(dir, "*.json").Select(f => new { File = f, Riga = JObject.Parse(File.ReadAllText(f)) })
                .Where(r => stati.Contains((int)r.Riga["status"])).ToList();
            switch (funzione)
            {
                case "SendPrescriptions":
                    JArray nuove = (JArray)param["app_queue"];
                    foreach (JObject r in nuove)
                    {
                        File.WriteAllText(Path.Combine(dir, Regex.Replace((string)r["id"], @"[^\w\-]", "_") + ".json"), r.ToString());
                    }
                    logger.Info(nuove.Count + " righe ricevute per " + codice);
                    return new JObject { { "Count", nuove.Count } }.ToString();
                case "GetPrescriptions":
                    if ((bool?)param["Remove"] == true)
                    {
                        righe.ForEach(r => File.Delete(r.File));
                    }
                    string json = new JObject { { "app_queue", new JArray(righe.Select(r => r.Riga)).ToString() } }.ToString();
                    using (var ms = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                        {
                            byte[] dati = Encoding.UTF8.GetBytes(json);
                            gzip.Write(dati, 0, dati.Length);
                        }
                        return new JObject { { "PrescriptionStream", Convert.ToBase64String(ms.ToArray()) } }.ToString();
                    }
                case "GetPrescriptionMultiCount":
                    return new JObject(stati.Select(s => new JProperty(s.ToString(), righe.Count(r => (int)r.Riga["status"] == s)))).ToString();
                default:
                    throw new NotSupportedException("Funzione sconosciuta: " + funzione);
            }
        }
    }
}
