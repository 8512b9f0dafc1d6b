// Stand-in for the maker's Utility library: SyncTokenJWT, whether the prescription cloud can be used.
using Eu.Teltaza.MilleCommons.Utility;

namespace Utility
{
    public static class SyncTokenJWT
    {
        /// <summary>
        /// Il cloud è usabile se il suo server è configurato e ci sono le credenziali per il token: con SSO il codice
        /// fiscale dell'utente, senza SSO utente e password RRS.
        /// </summary>
        public static bool IsCloudUsable(bool isSSOActive, string codiceFiscale, string rrsUser, string rrsPwd)
        {
            string ip = string.Empty;
            string porta = string.Empty;
            bool https = false;
            CloudUtility.ReadCloudProperties(ref ip, ref porta, ref https);
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }
            return isSSOActive
                ? !string.IsNullOrEmpty(codiceFiscale)
                : !string.IsNullOrEmpty(rrsUser) && !string.IsNullOrEmpty(rrsPwd);
        }
    }
}
