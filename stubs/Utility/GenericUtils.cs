// Stand-in for the maker's Utility library: GenericUtils (MillePs DSN, server address, processes, print streams).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;

namespace Utility
{
    /// <summary>
    /// Impostazioni lette dal .config del programma in esecuzione:
    /// <list type="bullet">
    /// <item>MillePs (connectionStrings o appSettings): il DSN del database Millewin, in stile ODBC
    /// (Server=...;Port=...;Database=...;Uid=...;Pwd=...) o Npgsql (Host=...;Username=...;Password=...);</item>
    /// <item>MillewinServerIp (appSettings): l'indirizzo del server Millewin; se manca è l'host del DSN;</item>
    /// <item>ModalitaPortatile (appSettings): "true"/"si" se il portatile lavora sul database locale.</item>
    /// </list>
    /// </summary>
    public static class GenericUtils
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(GenericUtils));

        public const string MillePsName = "MillePs";

        #region DSN MillePs

        /// <summary>La stringa di connessione del DSN MillePs, o null se il programma non la ha.</summary>
        public static string MilleDbCnnString()
        {
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings[MillePsName];
            string ret = cs != null ? cs.ConnectionString : ConfigurationManager.AppSettings[MillePsName];
            if (string.IsNullOrWhiteSpace(ret))
            {
                logger.Error("DSN '" + MillePsName + "' non configurato nel file .config del programma");
            }
            return ret;
        }

        /// <summary>I parametri di connessione dal DSN (chiavi ODBC o Npgsql, maiuscole indifferenti).</summary>
        public static DBConnectionParams GetParamsFromMillePs_dsn(string dsn)
        {
            if (string.IsNullOrWhiteSpace(dsn))
            {
                throw new ConfigurationErrorsException("DSN '" + MillePsName + "' non configurato");
            }
            var builder = new DbConnectionStringBuilder { ConnectionString = dsn };
            Func<string[], string> get = keys =>
            {
                foreach (string k in keys)
                {
                    object v;
                    if (builder.TryGetValue(k, out v) && !string.IsNullOrEmpty(Convert.ToString(v)))
                    {
                        return Convert.ToString(v);
                    }
                }
                return null;
            };
            var parametri = new DBConnectionParams
            {
                HostName = get(new[] { "Server", "Servername", "Host", "Data Source" }) ?? "127.0.0.1",
                DataBaseName = get(new[] { "Database", "Initial Catalog" }),
                UserName = get(new[] { "Uid", "User Id", "Username", "User Name", "User" }),
                UserPassword = get(new[] { "Pwd", "Password" })
            };
            string port = get(new[] { "Port" });
            if (!string.IsNullOrEmpty(port))
            {
                parametri.PortNumber = int.Parse(port);
            }
            return parametri;
        }

        #endregion

        #region Server Millewin

        public static string GetMillewinServerIp()
        {
            string ip = ConfigurationManager.AppSettings["MillewinServerIp"];
            if (string.IsNullOrWhiteSpace(ip))
            {
                ip = GetParamsFromMillePs_dsn(MilleDbCnnString()).HostName;
            }
            return ip;
        }

        /// <summary>Controlla che il server PDS risponda; se non risponde lo scrive nel log.</summary>
        public static void CheckPdsServerService(string serverIp)
        {
            try
            {
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(serverIp, 2000);
                    if (reply.Status != IPStatus.Success)
                    {
                        logger.Warn("Il server PDS " + serverIp + " non risponde: " + reply.Status);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn("Verifica del server PDS " + serverIp + " non riuscita: " + e.Message);
            }
        }

        /// <summary>Vera se il portatile lavora sul database locale (ModalitaPortatile nel .config).</summary>
        public static bool ModalitaPortatileAttiva()
        {
            return string2logic(ConfigurationManager.AppSettings["ModalitaPortatile"]);
        }

        #endregion

        #region Processi

        /// <summary>Vera se il processo gira nella sessione di questo utente.</summary>
        public static bool IsProcessRunning(string name)
        {
            int session = Process.GetCurrentProcess().SessionId;
            return ProcessesByName(name).Any(p => p.SessionId == session);
        }

        /// <summary>
        /// I processi di quel nome; sotto Mono un programma .NET gira come "mono", quindi vale anche il
        /// nome del suo .exe nella riga di comando (/proc/&lt;pid&gt;/cmdline).
        /// </summary>
        private static IEnumerable<Process> ProcessesByName(string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return Process.GetProcessesByName(name);
            }
            return Process.GetProcesses().Where(p => CommandLineRuns(p.Id, name + ".exe") || Named(p, name)).ToList();
        }

        private static bool Named(Process p, string name)
        {
            try
            {
                return p.ProcessName == name;
            }
            catch (InvalidOperationException)
            {
                return false; // terminato nel frattempo
            }
        }

        private static bool CommandLineRuns(int pid, string exe)
        {
            try
            {
                string[] args = System.IO.File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0');
                return args.Take(3).Any(a => System.IO.Path.GetFileName(a) == exe);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Vera se il processo gira, in qualsiasi sessione.</summary>
        public static bool IsProcessRunningByName(string name)
        {
            return ProcessesByName(name).Any();
        }

        /// <summary>Termina le istanze del processo avviate in questa sessione.</summary>
        public static void FindAndKillProcess(string name)
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Process p in ProcessesByName(name).Where(p => p.SessionId == session))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    logger.Warn("Impossibile terminare " + name + " (" + p.Id + "): " + e.Message);
                }
            }
        }

        #endregion

        #region Conversioni

        /// <summary>"si", "s", "yes", "y", "true", "1" (maiuscole indifferenti) sono vere; il resto è falso.</summary>
        public static bool string2logic(string value)
        {
            return value.StringToLogic();
        }

        public static byte[] base64Decode(string data)
        {
            return Convert.FromBase64String(data ?? string.Empty);
        }

        /// <summary>
        /// Il tipo e il contenuto di un buffer di stampa. Un buffer
        /// <c>&lt;printStream&gt;&lt;type&gt;fop&lt;/type&gt;&lt;data&gt;...&lt;/data&gt;&lt;/printStream&gt;</c>
        /// dà (tipo, contenuto): fop/pdf (base64), rossa/bianca (righe FONT|/TESTO|), RTF...; un buffer
        /// senza printStream è la ricetta rossa tradizionale e dà ("rossa", buffer). Mai null.
        /// </summary>
        public static KeyValuePair<string, string> GetPrintStream(string printBuffer)
        {
            printBuffer = printBuffer ?? string.Empty;
            int start = printBuffer.IndexOf("<printStream>", StringComparison.Ordinal);
            if (start < 0)
            {
                return new KeyValuePair<string, string>("rossa", printBuffer);
            }
            const string close = "</printStream>";
            int end = printBuffer.IndexOf(close, start, StringComparison.Ordinal);
            XElement ps = XElement.Parse(end < 0 ? printBuffer.Substring(start) : printBuffer.Substring(start, end - start + close.Length));
            XElement type = ps.Element("type");
            XElement data = ps.Element("data");
            return new KeyValuePair<string, string>(
                type != null ? type.Value.Trim() : string.Empty,
                data != null ? data.Value.Trim() : (ps.HasElements ? string.Empty : ps.Value.Trim()));
        }

        #endregion

        /// <summary>Se il cloud si può usare (vedi SyncTokenJWT.IsCloudUsable).</summary>
        public static bool IsCloudUsable(bool isSSOActive, string codiceFiscale, string rrsUser, string rrsPwd)
        {
            return SyncTokenJWT.IsCloudUsable(isSSOActive, codiceFiscale, rrsUser, rrsPwd);
        }
    }
}
