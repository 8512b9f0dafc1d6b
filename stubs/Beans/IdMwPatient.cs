// Stand-in for the maker's Beans library: the id of a Millewin patient, in its forms.
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Utility;

namespace Beans
{
    /// <summary>
    /// Id di un paziente Millewin (16 byte). Arriva in esadecimale (IdEsa, 32 cifre: la forma della
    /// coda e del programma ospite) o in base64 (22 caratteri); IdStr è l'id grezzo come sta nel
    /// database (un carattere per byte).
    /// </summary>
    public class IdMwPatient
    {
        public IdMwPatient(string idPatient)
        {
            string id = Tools.ConvertToHexIfNeeded(idPatient, 22);
            IdStr = IdMwUser.IsHex(id) ? id.HexToString() : (id ?? string.Empty);
        }

        public string IdStr { get; private set; }

        public string IdEsa
        {
            get { return IdStr.StringToHex(); }
        }

        /// <summary>L'id nella forma che Millewin accetta (esadecimale), da qualsiasi forma.</summary>
        public static string GetIdMw(string idPatient)
        {
            return new IdMwPatient(idPatient).IdEsa;
        }
    }
}
