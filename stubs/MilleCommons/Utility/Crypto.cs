// Stand-in for the maker's MilleCommons text cipher (Crypto): AES-256-CBC with HMAC-SHA256, keys derived by PBKDF2.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Cifratura dei testi del programma host. Il testo cifrato è base64(salt | iv | dati | hmac):
    /// una chiave sbagliata o un testo alterato non passano il controllo dell'hmac e danno CryptographicException.
    /// </summary>
    public static class Crypto
    {
        // Chiave dell'applicazione, usata da EncryptText/DecryptText e quando il chiamante non ne dà una.
        private const string ChiaveApplicazione = "Eu.Teltaza.MilleCommons.Utility.Crypto";
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterazioni = 10000;

        public static string EncryptText(string strText)
        {
            return Encrypt(strText, ChiaveApplicazione);
        }

        public static string DecryptText(string strText)
        {
            return Decrypt(strText, ChiaveApplicazione);
        }

        public static string Encrypt(string strText, string strEncrKey)
        {
            byte[] salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            DeriveKeys(strEncrKey, salt, out byte[] aesKey, out byte[] macKey);

            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(strText);
                byte[] cipher;
                using (var enc = aes.CreateEncryptor())
                {
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                }
                byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                {
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
        }

        public static string Decrypt(string strText, string strEncrKey)
        {
            byte[] data = Convert.FromBase64String(strText);
            if (data.Length < SaltSize + IvSize + 16 + MacSize)
            {
                throw new CryptographicException("Testo cifrato non valido.");
            }
            byte[] body = data.Take(data.Length - MacSize).ToArray();
            byte[] mac = data.Skip(data.Length - MacSize).ToArray();
            DeriveKeys(strEncrKey, body.Take(SaltSize).ToArray(), out byte[] aesKey, out byte[] macKey);

            using (var hmac = new HMACSHA256(macKey))
            {
                byte[] atteso = hmac.ComputeHash(body);
                int diff = 0;
                for (int i = 0; i < MacSize; i++)
                {
                    diff |= atteso[i] ^ mac[i];
                }
                if (diff != 0)
                {
                    throw new CryptographicException("Chiave errata o testo cifrato alterato.");
                }
            }

            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = body.Skip(SaltSize).Take(IvSize).ToArray();
                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(body, SaltSize + IvSize, body.Length - SaltSize - IvSize);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static void DeriveKeys(string key, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            using (var kdf = new Rfc2898DeriveBytes(string.IsNullOrEmpty(key) ? ChiaveApplicazione : key, salt, Iterazioni))
            {
                aesKey = kdf.GetBytes(32);
                macKey = kdf.GetBytes(32);
            }
        }
    }
}
