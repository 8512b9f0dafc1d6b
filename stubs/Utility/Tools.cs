// Stand-in for the maker's Utility library: Tools (id conversion, compressed text, COM array unpacking, add-on licence list).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using log4net;

namespace Utility
{
    public static class Tools
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Tools));

        /// <summary>
        /// Gli id (pazienti, ricette) arrivano o in base64 (per un id di 16 byte: 22 caratteri, senza "==")
        /// o già come id esadecimale "Virtual" (32 cifre). Un id lungo esattamente lunghezzaBase64
        /// viene decodificato e reso in esadecimale maiuscolo; un id di altra lunghezza resta com'è.
        /// </summary>
        public static string ConvertToHexIfNeeded(this string id, int lunghezzaBase64 = 22)
        {
            if (string.IsNullOrEmpty(id) || id.Length != lunghezzaBase64)
            {
                return id;
            }
            string padded = id.PadRight((id.Length + 3) / 4 * 4, '=');
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(padded);
            }
            catch (FormatException)
            {
                // Non è base64 (es. id di altri progetti della stessa lunghezza): resta com'è.
                return id;
            }
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Testo compresso (base64 di un gzip del testo UTF-8, come arriva dal cloud) reso in chiaro.
        /// </summary>
        public static string UncompressedString(this string compressed)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(compressed)))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Converte l'array arrivato via COM (SAFEARRAY come object) in un array di T.
        /// </summary>
        public static T[] GetArrayFromObject<T>(object array)
        {
            if (array == null)
            {
                return null;
            }
            if (array is T[] typed)
            {
                return typed;
            }
            return ((Array)array).Cast<object>().Select(o => o == null ? default(T) : (T)Convert.ChangeType(o, typeof(T))).ToArray();
        }

        /// <summary>
        /// Elenco degli addon associati all'utente, dal servizio licenze (ASSO) all'url dato.
        /// Il servizio licenze non è disponibile: lo stand-in rifiuta sempre, quindi nessun addon.
        /// </summary>
        public static List<(string idAddon, string dataInizio, string note, string dataFine, string idLicenza, string idUtente, string cfUtente)> GetAddonListFromCloud(string userCf, string url)
        {
            logger.Warn("Servizio licenze (" + url + ") non disponibile: nessun addon concesso a " + userCf);
            return new List<(string idAddon, string dataInizio, string note, string dataFine, string idLicenza, string idUtente, string cfUtente)>();
        }

        /// <summary>Nessuna operazione (punto d'appoggio nei rami vuoti).</summary>
        public static void Nop()
        {
        }
    }
}
