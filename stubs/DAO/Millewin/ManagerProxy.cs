// Stand-in for the maker's DAO library: ManagerProxy, the access point to Millewin's managers (debug log, properties, XSLT).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using log4net;
using MilleBridge;
using Utility;

namespace DAO.Millewin
{
    /// <summary>
    /// Unica istanza dei gestori di Millewin. Impostazioni nel .config del programma (appSettings):
    /// MwDebug (messaggi di debug attivi), PdsLogDir (cartella dei log di richieste e risposte,
    /// predefinita "log" accanto al programma), XsltDir (cartella dei fogli XSLT, predefinita
    /// "XSLT" accanto al programma). Le proprietà stanno nella tabella mw_properties del DSN MillePs.
    /// </summary>
    public sealed class ManagerProxy
    {
        private static readonly ManagerProxy _instance = new ManagerProxy();

        private ManagerProxy()
        {
        }

        public static ManagerProxy getInstance()
        {
            return _instance;
        }

        public DebugMessageManager DebugMessageManager { get; } = new DebugMessageManager();

        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();

        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();

        public XsltManager XsltManager { get; } = new XsltManager();

        /// <summary>Il resolver per i fogli XSLT (include e import relativi o per URL).</summary>
        public XmlResolver XmlResolver { get; } = new XmlUrlResolver();

        internal static string BaseDir(string setting, string defaultName)
        {
            string dir = ConfigurationManager.AppSettings[setting];
            return string.IsNullOrWhiteSpace(dir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultName) : dir;
        }
    }

    /// <summary>Messaggi di debug di Millewin: vanno nel log (log4net, logger "MwDebug").</summary>
    public class DebugMessageManager
    {
        private static readonly ILog logger = LogManager.GetLogger("MwDebug");

        /// <summary>Vero se il debug di Millewin è attivo (MwDebug nel .config).</summary>
        public bool IsMwDebugging()
        {
            return GenericUtils.string2logic(ConfigurationManager.AppSettings["MwDebug"]);
        }

        public void MsgDbg(string message)
        {
            logger.Debug(message);
        }

        /// <summary>Messaggio con un dettaglio; un dettaglio che è un livello (LogLevel) ne dà il livello.</summary>
        public void MsgDbg(string message, string detail)
        {
            switch ((detail ?? string.Empty).ToUpperInvariant())
            {
                case "ERROR":
                case "SEVERE":
                    logger.Error(message);
                    break;
                case "WARNING":
                case "WARN":
                    logger.Warn(message);
                    break;
                default:
                    logger.Debug(message + (string.IsNullOrEmpty(detail) ? "" : ": " + detail));
                    break;
            }
        }

        public void MsgDbg(string message, string level, string context)
        {
            MsgDbg("[" + context + "] " + message, level);
        }
    }

    /// <summary>Scrive richieste, risposte e altri testi in file sotto la cartella dei log.</summary>
    public class DebugLogManager
    {
        public void LogRequest(string logString, string project, string service, string fileExt, bool sovrascrivi)
        {
            Write(logString, Path.Combine(project ?? string.Empty, service + "_request"), fileExt, sovrascrivi);
        }

        public void LogResponse(string logString, string project, string service, string fileExt, bool sovrascrivi)
        {
            Write(logString, Path.Combine(project ?? string.Empty, service + "_response"), fileExt, sovrascrivi);
        }

        /// <summary>Scrive nel file relFileName (relativo alla cartella dei log).</summary>
        public void LogFile(string logString, string relFileName, bool sovrascrivi)
        {
            Write(logString, Path.ChangeExtension(relFileName, null), Path.GetExtension(relFileName), sovrascrivi);
        }

        /// <summary>Con sovrascrivi il file ha sempre lo stesso nome; altrimenti un nome nuovo con data e ora.</summary>
        private static void Write(string text, string relName, string ext, bool sovrascrivi)
        {
            relName = relName.Replace('\\', Path.DirectorySeparatorChar);
            string path = Path.Combine(ManagerProxy.BaseDir("PdsLogDir", "log"), relName);
            if (!sovrascrivi)
            {
                path += "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            }
            path += string.IsNullOrEmpty(ext) ? ".log" : ext;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text ?? string.Empty, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Le proprietà di Millewin per sezione e chiave (tabella mw_properties): il valore nazionale ha
    /// regione vuota; un valore regionale vale per la sua regione. Una proprietà assente è null.
    /// </summary>
    public class PropertiesManager
    {
        public string getResourceForNation(string sezione, string chiave)
        {
            return getResourceForRegion(sezione, chiave, null);
        }

        /// <summary>Il valore della regione, se c'è, altrimenti quello nazionale.</summary>
        public string getResourceForRegion(string sezione, string chiave, string regione)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                return (string)db.Scalar("SELECT valore FROM mw_properties WHERE sezione = @sezione AND chiave = @chiave AND regione IN ('', @regione) ORDER BY regione DESC LIMIT 1",
                    "sezione", sezione ?? string.Empty, "chiave", chiave, "regione", regione ?? string.Empty);
            }
        }

        public void setResourceForNation(string sezione, string chiave, string valore)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                db.Execute("INSERT INTO mw_properties (sezione, chiave, regione, valore) VALUES (@sezione, @chiave, '', @valore) ON CONFLICT (sezione, chiave, regione) DO UPDATE SET valore = EXCLUDED.valore",
                    "sezione", sezione ?? string.Empty, "chiave", chiave, "valore", valore);
            }
        }
    }

    /// <summary>I fogli XSLT di Millewin, dalla cartella XSLT (XsltDir nel .config).</summary>
    public class XsltManager
    {
        /// <summary>Il testo del foglio; il nome del file non distingue maiuscole e minuscole.</summary>
        public string getResource(string name)
        {
            string dir = ManagerProxy.BaseDir("XsltDir", "XSLT");
            string path = Directory.Exists(dir)
                ? Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (path == null)
            {
                throw new FileNotFoundException("Foglio XSLT non trovato: " + name, Path.Combine(dir, name));
            }
            return File.ReadAllText(path, Encoding.UTF8);
        }
    }
}
