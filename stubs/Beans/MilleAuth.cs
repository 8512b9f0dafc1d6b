// Stand-in for the maker's MilleAuth component: two-factor sign-in (OTP) of the regional prescription services, which can't be had here.
using System.Collections.Generic;
using log4net;

namespace Beans
{
    public class MilleAuth
    {
        public class Auth2FConstants
        {
            /// <summary>Servizio regionale per cui si chiede il secondo fattore.</summary>
            public enum Auth2FService
            {
                DEMAT_SSN,
                DEMAT_SOLOSTAMPA
            }
        }

        public interface IAuth
        {
            void setCredenzialiPerDemat(Credentials credentials);

            void setRegionalParams(Dictionary<string, string> regionalParams);

            /// <summary>"yes" (obbligatorio), "optional" (facoltativo) o "no".</summary>
            string IsAuth2FActive(string projectId, Auth2FConstants.Auth2FService sType, string codiceRegione);

            /// <summary>Il codice OTP, o vuoto se non ottenuto.</summary>
            string GetAuth2F(string projectId, Auth2FConstants.Auth2FService sType, User user, ref string keyLoginByAuth2F);

            /// <summary>Vero se la risposta del servizio dice che l'OTP non è valido e va richiesto di nuovo.</summary>
            bool VerifyNotValidAuth2F(string ret, string projectId, Auth2FConstants.Auth2FService sType, string codiceRegione, string codiceFiscale);
        }

        /// <summary>
        /// Il servizio di secondo fattore dei sistemi regionali non è raggiungibile: per nessun
        /// progetto il secondo fattore risulta attivo, quindi non si chiede né si verifica un OTP.
        /// </summary>
        public class MwinAuth2F : IAuth
        {
            private static readonly ILog logger = LogManager.GetLogger(typeof(MwinAuth2F));

            private Credentials credentials;
            private Dictionary<string, string> regionalParams = new Dictionary<string, string>();

            public void setCredenzialiPerDemat(Credentials credentials)
            {
                this.credentials = credentials;
            }

            public void setRegionalParams(Dictionary<string, string> regionalParams)
            {
                this.regionalParams = regionalParams ?? new Dictionary<string, string>();
            }

            public string IsAuth2FActive(string projectId, Auth2FConstants.Auth2FService sType, string codiceRegione)
            {
                logger.Info("Secondo fattore non disponibile per " + projectId + " (" + sType + ", regione " + codiceRegione + ")");
                return "no";
            }

            public string GetAuth2F(string projectId, Auth2FConstants.Auth2FService sType, User user, ref string keyLoginByAuth2F)
            {
                keyLoginByAuth2F = string.Empty;
                return string.Empty;
            }

            public bool VerifyNotValidAuth2F(string ret, string projectId, Auth2FConstants.Auth2FService sType, string codiceRegione, string codiceFiscale)
            {
                return false;
            }
        }
    }
}
