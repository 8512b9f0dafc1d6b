// Stand-in for the maker's Beans library: the connection to the back end (the Millewin database) of the session.
using Newtonsoft.Json.Linq;

namespace Beans
{
    public class BackEndConnectionsParams
    {
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string DataBaseName { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }

        public static BackEndConnectionsParams CloneFromDbConnectionParams(DBConnectionParams p)
        {
            return new BackEndConnectionsParams
            {
                HostName = p.HostName,
                PortNumber = p.PortNumber,
                DataBaseName = p.DataBaseName,
                UserName = p.UserName,
                UserPassword = p.UserPassword
            };
        }

        public DBConnectionParams CloneToDbConnectionParams()
        {
            return new DBConnectionParams
            {
                HostName = HostName,
                PortNumber = PortNumber,
                DataBaseName = DataBaseName,
                UserName = UserName,
                UserPassword = UserPassword
            };
        }

        /// <summary>
        /// I parametri di connessione in JSON, come li legge Gestione Studio e il servizio cloud.
        /// Con findOnMillenet il servizio cerca il database dell'utente per codice fiscale.
        /// </summary>
        public JObject GetJsonConnectionParameters(bool findOnMillenet, string codiceFiscale)
        {
            JObject param = new JObject();
            param.Add("FindOnMillenet", findOnMillenet);
            param.Add("UserName", UserName);
            param.Add("CodiceFiscale", codiceFiscale);
            param.Add("HostName", HostName);
            param.Add("DataBaseName", DataBaseName);
            param.Add("UserPassword", UserPassword);
            param.Add("PortNumber", PortNumber);
            return param;
        }
    }
}
