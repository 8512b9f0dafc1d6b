using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Cifratura AES-256 dei file allegati di Millewin con una chiave di questa macchina: la chiave
    /// (32 byte per AES, 32 per l'HMAC) si crea al primo uso, a caso, nei dati applicazione comuni a
    /// tutti gli utenti (Elvetia\PDS\attachment.key), quindi un file cifrato qui si decifra solo qui.
    /// Il file cifrato è il vettore di inizializzazione (16 byte), i dati cifrati (CBC, PKCS7) e
    /// l'HMAC-SHA256 dei due (32 byte): un file alterato, o cifrato altrove, non si decifra.
    /// </summary>
    public class CryptoAttachment
    {
        private static readonly object keyLock = new object();

        public void EncryptFile(string inFile, string outFile)
        {
            File.WriteAllBytes(outFile, Cifra(File.ReadAllBytes(inFile)));
        }

        public void DecryptFile(string inFile, string outFile)
        {
            File.WriteAllBytes(outFile, Decifra(File.ReadAllBytes(inFile)));
        }

        internal static byte[] Cifra(byte[] data)
        {
            byte[] chiave = ChiaveMacchina();
            using (Aes aes = Aes.Create())
            using (MemoryStream ms = new MemoryStream())
            {
                aes.Key = chiave.Take(32).ToArray();
                aes.GenerateIV();
                ms.Write(aes.IV, 0, aes.IV.Length);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }
                byte[] cifrati = ms.ToArray();
                return cifrati.Concat(Hmac(chiave, cifrati, cifrati.Length)).ToArray();
            }
        }

        internal static byte[] Decifra(byte[] data)
        {
            byte[] chiave = ChiaveMacchina();
            int lunghezza = data.Length - 32;
            if (lunghezza < 32 || !Hmac(chiave, data, lunghezza).SequenceEqual(data.Skip(lunghezza)))
            {
                throw new CryptographicException("Allegato alterato o cifrato su un'altra macchina");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = chiave.Take(32).ToArray();
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, lunghezza - 16);
                }
            }
        }

        private static byte[] Hmac(byte[] chiave, byte[] data, int count)
        {
            using (HMACSHA256 hmac = new HMACSHA256(chiave.Skip(32).ToArray()))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        /// <summary>La chiave della macchina; la crea se ancora non c'è.</summary>
        private static byte[] ChiaveMacchina()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elvetia", "PDS");
            string file = Path.Combine(dir, "attachment.key");
            lock (keyLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(dir);
                    byte[] key = new byte[64];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(key);
                    }
                    File.WriteAllBytes(file, key);
                }
                return File.ReadAllBytes(file);
            }
        }
    }
}
