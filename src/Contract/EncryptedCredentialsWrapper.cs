/*
 * Keeps each service's username, password and PIN, plus when the password and PIN last changed, in
 * one flat string dictionary. The dictionary is saved as JSON, encoded as UTF-8 and passed through
 * CryptoAttachment before it is written to the file. Every entry key is a prefix built by Chiave
 * followed by a field name, so one store holds any mix of user, holder and service. Reads go
 * through Leggi and return a fresh snapshot. Every write goes through Modifica, which reloads,
 * changes and rewrites the whole file under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Beans;
using Newtonsoft.Json;

namespace Elvetia.PDS.Contract
{
    /// <summary>Le credenziali di un servizio, con le date dell'ultimo rinnovo di password e pin.</summary>
    public class Credenziali
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
        public DateTime? DataUltimoRinnovoPassword { get; set; }
        public DateTime? DataUltimoRinnovoPincode { get; set; }
    }

    /// <summary>
    /// Le credenziali dei servizi (utente, password, pin) salvate cifrate per l'utente Millewin, il
    /// servizio (credentialsId) e l'intestatario delle credenziali (codice fiscale). L'archivio è un
    /// file nei dati applicazione dell'utente (Elvetia\PDS\credenziali.dat), cifrato con la chiave
    /// di questa macchina (vedi CryptoAttachment). Lo username si salva col suffisso dato, quindi
    /// suffissi diversi sono username diversi. Una password bloccata (LockPassword) non si
    /// restituisce più finché non se ne salva una nuova.
    /// </summary>
    public static class EncryptedCredentialsWrapper
    {
        /// <summary>
        /// These are field names appended to the Chiave prefix; renaming one orphans the values
        /// already saved under the old name.
        /// </summary>
        private const string Password = "password";
        private const string Pin = "pin";
        private const string DataPassword = "password_data";
        private const string DataPin = "pin_data";
        private const string Bloccata = "password_bloccata";

        /// <summary>
        /// Guards file access between threads of this process. Modifica holds it while calling
        /// Leggi, which takes it again; this works because a C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private static readonly object storeLock = new object();

        public static Credenziali GetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, User user, out X509Certificate2 cert, string usernameSuffix)
        {
            // Le chiavi sono di questa macchina, non di un certificato.
            cert = null;
            // One read feeds every field, so all values come from the same snapshot. With
            // isPinRequired false, the PIN and its date come back null even when they are stored.
            Dictionary<string, string> store = Leggi();
            string k = Chiave(credentialsId, codiceFiscaleIntestatarioCredenziali, user);
            return new Credenziali
            {
                Username = Valore(store, k, "username" + usernameSuffix),
                Password = PasswordUsabile(store, k),
                Pincode = isPinRequired ? Valore(store, k, Pin) : null,
                DataUltimoRinnovoPassword = Data(Valore(store, k, DataPassword)),
                DataUltimoRinnovoPincode = isPinRequired ? Data(Valore(store, k, DataPin)) : null
            };
        }

        public static void SetCredenziali(string credentialsId, bool isPinRequired, string codiceFiscaleIntestatarioCredenziali, User user, Credenziali credenzialiSalvate, string usernameSuffix)
        {
            // The username is always overwritten. The PIN is touched only when required, so an
            // existing PIN survives a save made without one.
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) =>
            {
                store[k + "username" + usernameSuffix] = credenzialiSalvate.Username;
                ImpostaPassword(store, k, credenzialiSalvate.Password);
                if (isPinRequired)
                {
                    ImpostaPin(store, k, credenzialiSalvate.Pincode);
                }
            });
        }

        public static string GetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user, string usernameSuffix)
        {
            return Valore(Leggi(), Chiave(credentialsId, codiceFiscaleIntestatarioCredenziali, user), "username" + usernameSuffix);
        }

        public static void SetUsername(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user, string username, string usernameSuffix)
        {
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) => store[k + "username" + usernameSuffix] = username);
        }

        public static string GetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user)
        {
            return PasswordUsabile(Leggi(), Chiave(credentialsId, codiceFiscaleIntestatarioCredenziali, user));
        }

        public static void SetPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user, string password)
        {
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) => ImpostaPassword(store, k, password));
        }

        public static string GetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user)
        {
            return Valore(Leggi(), Chiave(credentialsId, codiceFiscaleIntestatarioCredenziali, user), Pin);
        }

        public static void SetPin(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user, string pin)
        {
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) => ImpostaPin(store, k, pin));
        }

        /// <summary>Blocca la password salvata: non si restituisce più finché non se ne salva una nuova.</summary>
        public static void LockPassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user)
        {
            // Only the flag is written; the password stays in the store and PasswordUsabile hides
            // it.
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) => store[k + Bloccata] = "1");
        }

        public static void DeletePassword(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user)
        {
            // Removes the password, its date and the lock flag together, so the next save starts
            // unlocked. The username and PIN stay.
            Modifica(credentialsId, codiceFiscaleIntestatarioCredenziali, user, (store, k) =>
            {
                store.Remove(k + Password);
                store.Remove(k + DataPassword);
                store.Remove(k + Bloccata);
            });
        }

        #region archivio

        /// <summary>
        /// A null IdMw yields an empty user part. Example: user part "U", empty holder code and
        /// service "FIRMA_FASCIA_C" give "U||FIRMA_FASCIA_C|", so the PIN is stored under
        /// "U||FIRMA_FASCIA_C|pin".
        /// </summary>
        private static string Chiave(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user)
        {
            string userId = user.IdMw == null ? string.Empty : user.IdMw.IdStr;
            return userId + "|" + codiceFiscaleIntestatarioCredenziali + "|" + credentialsId + "|";
        }

        private static string Valore(Dictionary<string, string> store, string k, string campo)
        {
            string v;
            // A missing entry gives null, which callers read as never saved.
            return store.TryGetValue(k + campo, out v) ? v : null;
        }

        private static string PasswordUsabile(Dictionary<string, string> store, string k)
        {
            // A locked password comes back as an empty string rather than null, so callers can
            // tell a locked password from one never saved.
            return Valore(store, k, Bloccata) == "1" ? string.Empty : Valore(store, k, Password);
        }

        /// <summary>Una password diversa da quella salvata ne rinnova la data e la sblocca.</summary>
        private static void ImpostaPassword(Dictionary<string, string> store, string k, string password)
        {
            // The first save counts as a change because the stored value is null. Re-saving the
            // identical password after LockPassword neither unlocks it nor moves its date.
            if (Valore(store, k, Password) != password)
            {
                store[k + DataPassword] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                store.Remove(k + Bloccata);
            }
            store[k + Password] = password;
        }

        private static void ImpostaPin(Dictionary<string, string> store, string k, string pin)
        {
            if (Valore(store, k, Pin) != pin)
            {
                store[k + DataPin] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            }
            store[k + Pin] = pin;
        }

        private static DateTime? Data(string s)
        {
            // Null or empty means no date. RoundtripKind reads back the "o" text written by
            // ImpostaPassword and ImpostaPin and keeps its Local kind. Text in any other format
            // makes Parse throw.
            return string.IsNullOrEmpty(s) ? (DateTime?)null : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static string FileArchivio()
        {
            // Uses the per-user application data folder, so each Windows account has its own
            // store.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elvetia", "PDS", "credenziali.dat");
        }

        private static Dictionary<string, string> Leggi()
        {
            lock (storeLock)
            {
                string file = FileArchivio();
                // With no file yet, the store is empty; the first Modifica creates the file.
                if (!File.Exists(file))
                {
                    return new Dictionary<string, string>();
                }
                string json = Encoding.UTF8.GetString(CryptoAttachment.Decifra(File.ReadAllBytes(file)));
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
        }

        private static void Modifica(string credentialsId, string codiceFiscaleIntestatarioCredenziali, User user, Action<Dictionary<string, string>, string> modifica)
        {
            lock (storeLock)
            {
                // Reading inside the same lock stops another thread's write from landing between
                // this read and the rewrite, where it would be lost.
                Dictionary<string, string> store = Leggi();
                modifica(store, Chiave(credentialsId, codiceFiscaleIntestatarioCredenziali, user));
                string file = FileArchivio();
                // Creates the Elvetia\PDS folders on the first save and does nothing when they
                // already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Replaces the whole file with the entire dictionary, not just the changed
                // entries.
                File.WriteAllBytes(file, CryptoAttachment.Cifra(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(store))));
            }
        }

        #endregion
    }
}
