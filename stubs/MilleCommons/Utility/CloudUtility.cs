// Stand-in for the maker's MilleCommons cloud settings (CloudUtility): the cloud server's address, read from the registry.
using Microsoft.Win32;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class CloudUtility
    {
        private const string ChiaveCloud = @"SOFTWARE\Elvetia-Teltaza\SHTTP";

        /// <summary>Url base del server cloud: http(s)://indirizzo[:porta].</summary>
        public static string GetCloudUrl(bool isHttps, string ipAddress, string portNumber)
        {
            return (isHttps ? "https://" : "http://") + ipAddress + (string.IsNullOrEmpty(portNumber) ? string.Empty : ":" + portNumber);
        }

        /// <summary>
        /// Legge indirizzo, porta e https del server cloud da HKLM\SOFTWARE\Elvetia-Teltaza\SHTTP
        /// (RemoteServerIpAddress, RemoteServerPortNumber, RemoteServerIsHttps); un valore assente lascia quello dato.
        /// </summary>
        public static void ReadCloudProperties(ref string ipAddress, ref string portNumber, ref bool isHttps)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ChiaveCloud, false))
            {
                if (key == null)
                {
                    return;
                }
                ipAddress = key.GetValue("RemoteServerIpAddress") as string ?? ipAddress;
                portNumber = key.GetValue("RemoteServerPortNumber")?.ToString() ?? portNumber;
                object https = key.GetValue("RemoteServerIsHttps");
                if (https != null)
                {
                    string s = https.ToString().Trim().ToLower();
                    isHttps = s == "1" || s == "true" || s == "yes" || s == "si";
                }
            }
        }
    }
}
