// Stand-in for the maker's MilleBook patient portal (HealthBook) and its token service: the portal's folder (MilleBookDirectory) has a folder per registered doctor under medici\ and per enrolled patient under pazienti\, where the documents sent are stored.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using log4net;

namespace MyHealthBook.Client
{
    public static class MilleBookPortal
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MilleBookPortal));

        /// <summary>I token rilasciati: token → codice fiscale del medico titolare.</summary>
        private static readonly ConcurrentDictionary<string, string> Token = new ConcurrentDictionary<string, string>();

        /// <summary>La cartella del portale: MilleBookDirectory del .config (predefinita "millebook").</summary>
        private static string Cartella(string tipo, string codiceFiscale)
        {
            return Path.Combine(Path.GetFullPath(ConfigurationManager.AppSettings["MilleBookDirectory"] ?? "millebook"), tipo, codiceFiscale ?? string.Empty);
        }

        /// <summary>Il token per agire per il medico titolare; rifiuta un medico non registrato sul portale.</summary>
        public static string GetToken(string codiceFiscaleTitolare, string userIdStr)
        {
            if (string.IsNullOrEmpty(codiceFiscaleTitolare) || !Directory.Exists(Cartella("medici", codiceFiscaleTitolare)))
            {
                throw new UnauthorizedAccessException("Il medico " + codiceFiscaleTitolare + " non è registrato su MilleBook");
            }
            string token = Guid.NewGuid().ToString("N");
            Token[token] = codiceFiscaleTitolare;
            logger.Info("Token MilleBook per " + codiceFiscaleTitolare + " all'utente " + userIdStr);
            return token;
        }

        /// <summary>Mette il documento nella cartella del paziente; rifiuta un token sconosciuto o un paziente non arruolato.</summary>
        public static void InviaDocumento(string token, string codiceFiscalePaziente, string nome, byte[] documento)
        {
            string medico;
            if (token == null || !Token.TryGetValue(token, out medico))
            {
                throw new UnauthorizedAccessException("Token MilleBook non valido");
            }
            string dir = Cartella("pazienti", codiceFiscalePaziente);
            if (string.IsNullOrEmpty(codiceFiscalePaziente) || !Directory.Exists(dir))
            {
                throw new InvalidOperationException("Il paziente " + codiceFiscalePaziente + " non è arruolato su MilleBook");
            }
            File.WriteAllBytes(Path.Combine(dir, nome), documento);
            logger.Info("Documento " + nome + " del medico " + medico + " al paziente " + codiceFiscalePaziente);
        }
    }
}
