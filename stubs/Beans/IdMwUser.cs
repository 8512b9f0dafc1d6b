// Stand-in for the maker's Beans library: the id of a Millewin user, in its two forms.
using System;
using System.Linq;
using Eu.Teltaza.MilleCommons.Beans.Beans;

namespace Beans
{
    /// <summary>
    /// Id di un utente Millewin: IdStr è il codice così come sta nel database (es. "DEMO_3Q"),
    /// IdEsa lo stesso codice in esadecimale (due cifre maiuscole per carattere), la forma che
    /// passa tra il programma ospite, la coda e Gestione Studio. Due id sono uguali se hanno lo
    /// stesso IdStr.
    /// </summary>
    public class IdMwUser
    {
        public IdMwUser()
            : this(string.Empty)
        {
        }

        /// <summary>Dall'id esadecimale; un testo che non è esadecimale è preso come IdStr.</summary>
        public IdMwUser(string idEsa)
        {
            IdStr = IsHex(idEsa) ? idEsa.HexToString() : (idEsa ?? string.Empty);
        }

        public string IdStr { get; private set; }

        public string IdEsa
        {
            get { return IdStr.StringToHex(); }
        }

        /// <summary>Dall'IdStr (il codice come sta nel database).</summary>
        public static IdMwUser GetIdMw(string idStr)
        {
            return new IdMwUser { IdStr = idStr ?? string.Empty };
        }

        internal static bool IsHex(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Length % 2 == 0 && s.All(Uri.IsHexDigit);
        }

        public override bool Equals(object obj)
        {
            IdMwUser other = obj as IdMwUser;
            return other != null && other.IdStr == IdStr;
        }

        public override int GetHashCode()
        {
            return IdStr.GetHashCode();
        }

        public static bool operator ==(IdMwUser a, IdMwUser b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(IdMwUser a, IdMwUser b)
        {
            return !(a == b);
        }
    }
}
