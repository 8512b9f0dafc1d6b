using System;
using System.IO;
using System.Security.Cryptography;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Cifratura AES-256 dei file allegati di Millewin con una chiave di questa macchina: la chiave
    /// si crea al primo uso, a caso, nei dati applicazione dell'utente
    /// (Elvetia\PDS\attachment.key), quindi un file cifrato qui si decifra solo qui. Il file cifrato
    /// è il vettore di inizializzazione (16 byte) seguito dai dati cifrati (CBC, PKCS7).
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
            using (Aes aes = Aes.Create())
            {
                aes.Key = ChiaveMacchina();
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        internal static byte[] Decifra(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = ChiaveMacchina();
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }

        /// <summary>La chiave della macchina; la crea se ancora non c'è.</summary>
        private static byte[] ChiaveMacchina()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elvetia", "PDS");
            string file = Path.Combine(dir, "attachment.key");
            lock (keyLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(dir);
                    byte[] key = new byte[32];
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
