// Stand-in for the maker's MilleCommons string/hex conversions of the Millewin ids (IdStr <-> IdEsa).
using System;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    /// <summary>
    /// Un id Millewin in forma stringa (IdStr) diventa l'id esadecimale (IdEsa) scrivendo ogni carattere
    /// (un byte, Latin-1) con due cifre esadecimali maiuscole; HexToString fa il contrario. Servono anche
    /// per i testi esadecimali del buffer di stampa.
    /// </summary>
    public static class HexExtensionMethods
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public static string StringToHex(this string self)
        {
            if (self == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(self.Length * 2);
            foreach (byte b in Latin1.GetBytes(self))
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string HexToString(this string self)
        {
            if (self == null)
            {
                return null;
            }
            string hex = self.Trim();
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Stringa esadecimale di lunghezza dispari: " + self);
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return Latin1.GetString(bytes);
        }
    }
}
