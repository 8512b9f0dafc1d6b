using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Beans;
using DAO.Millewin;
using Elvetia.Millewin.Contract;
using Elvetia.PDS.BusinessLogic;
using log4net;

namespace Elvetia.PDS.DematClient
{
    /// <summary>Caricamento e appoggi dei plug-in regionali della ricetta dematerializzata.</summary>
    public static class DEMAT_client
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DEMAT_client));

        /// <summary>
        /// Carica il plug-in fileName dalla cartella pluginDir e ne crea il tipo assemblyName (o il
        /// primo che implementa IDemat); null se il file manca.
        /// </summary>
        public static IDemat GetDematInstance(string assemblyName, string fileName, string pluginDir, string codiceRegione)
        {
            string path = Path.Combine(pluginDir ?? AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                logger.Error("Plug-in DEMAT mancante per la regione " + codiceRegione + ": " + path);
                return null;
            }
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = (string.IsNullOrEmpty(assemblyName) ? null : assembly.GetType(assemblyName))
                ?? assembly.GetTypes().FirstOrDefault(t => typeof(IDemat).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            return type != null ? (IDemat)Activator.CreateInstance(type) : null;
        }

        /// <summary>Il progetto dal nome del plug-in: l'ultima parte del nome (es. Demat.VENETO.dll → VENETO).</summary>
        public static string GetProjectIdFromFilename(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            return name.Split('.', '_', '-').Last().ToUpperInvariant();
        }

        /// <summary>Il log delle righe del plug-in.</summary>
        public static Action<string> GetLogFunction
        {
            get { return message => logger.Info(message); }
        }

        /// <summary>Il log dei file (richieste e risposte) del plug-in, nella cartella della regione.</summary>
        public static Action<string, string> GetLogFileFunction(string regionName)
        {
            return (content, fileName) => ManagerProxy.getInstance().DebugLogManager.LogFile(content, Path.Combine(regionName, fileName), true);
        }

        /// <summary>
        /// Il certificato di autenticazione del medico per il servizio DEMAT: quello dell'archivio
        /// personale con il nome utente delle credenziali nel soggetto; null se non c'è.
        /// </summary>
        public static X509Certificate2 GetCertificatoAutenticazionePerDemat(string projectId, Credentials credentials, GateParameters glbParams)
        {
            if (credentials == null || string.IsNullOrEmpty(credentials.Username))
            {
                return null;
            }
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey && c.Subject.IndexOf(credentials.Username, StringComparison.OrdinalIgnoreCase) >= 0 && c.NotAfter > DateTime.Now)
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }
    }
}
