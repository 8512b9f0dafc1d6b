// Stand-in for the maker's DAO library: DaoTools lookups of the FSE dictionaries and lab analytes (tables fse_dizionari and analiti_mw of db/schema.sql), DEMAT credentials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beans;
using Elvetia.Millewin.Contract;
using MilleBridge;
using Newtonsoft.Json;

namespace DAO.Millewin
{
    public static partial class DaoTools
    {
        /// <summary>Un'analita di laboratorio di Millewin collegata a un codice LOINC, col codice della sua analita padre.</summary>
        public class AnalitaResult
        {
            public string Codice { get; set; }
            public string Descrizione { get; set; }
            public string CodiceLoinc { get; set; }
            public string CodicePadre { get; set; }
        }

        #region DEMAT

        /// <summary>
        /// Le credenziali del servizio DEMAT del progetto che il programma ha salvato nel PDS con
        /// SetCredenziali (servizio projectId, intestatario codiceFiscale, utente collegato).
        /// </summary>
        public static Credentials GetCredenzialiPerDemat(string projectId, bool nonSsn, string codiceFiscale, IMillewin mwDataManager)
        {
            // L'archivio delle credenziali è del PDS (PDS.Framework), che questa libreria non referenzia.
            MethodInfo get = Type.GetType("Elvetia.PDS.Contract.EncryptedCredentialsWrapper, PDS.Framework", true).GetMethod("GetCredenziali");
            dynamic c = get.Invoke(null, new object[] { projectId, true, codiceFiscale, mwDataManager.User, null, "_uid" });
            return new Credentials { Username = c.Username, Password = c.Password, Pin = c.Pincode };
        }

        #endregion

        #region Dizionari FSE

        /// <summary>Il dizionario (codice: descrizione) in JSON; stringa vuota se non c'è.</summary>
        public static string GetFseDictionary(string dictionaryName)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                Dictionary<string, string> voci = db.Query("SELECT codice, descrizione FROM fse_dizionari WHERE dizionario = @d ORDER BY codice",
                    r => new KeyValuePair<string, string>(MilleDb.Str(r, "codice"), MilleDb.Str(r, "descrizione")), "d", dictionaryName).ToDictionary(v => v.Key, v => v.Value);
                return voci.Count == 0 ? string.Empty : JsonConvert.SerializeObject(voci);
            }
        }

        public static string GetTypeCodeValue(string code) { return Descrizione("TypeCode", code); }

        public static string GetTypeCodeKey(string description) { return Codice("TypeCode", description); }

        public static string GetClassCodeValue(string code) { return Descrizione("ClassCode", code); }

        public static string GetClassCodeKey(string description) { return Codice("ClassCode", description); }

        public static string GetPracticeSettingCodeValue(string code) { return Descrizione("PracticeSettingCode", code); }

        public static string GetPracticeSettingCodeKey(string description) { return Codice("PracticeSettingCode", description); }

        public static string GetActiveTypeCodeValue(string code) { return Descrizione("ActiveTypeCode", code); }

        public static string GetActiveTypeCodeKey(string description) { return Codice("ActiveTypeCode", description); }

        public static string GetManagedTypeCodeValue(string code) { return Descrizione("ManagedTypeCode", code); }

        public static string GetManagedTypeCodeKey(string description) { return Codice("ManagedTypeCode", description); }

        /// <summary>La descrizione del codice nel dizionario; stringa vuota se il codice non c'è.</summary>
        private static string Descrizione(string dizionario, string codice)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                return (string)db.Scalar("SELECT descrizione FROM fse_dizionari WHERE dizionario = @d AND codice = @c", "d", dizionario, "c", codice) ?? string.Empty;
            }
        }

        /// <summary>Il codice della descrizione (maiuscole e minuscole uguali); stringa vuota se non c'è.</summary>
        private static string Codice(string dizionario, string descrizione)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                return (string)db.Scalar("SELECT codice FROM fse_dizionari WHERE dizionario = @d AND lower(descrizione) = lower(@t) ORDER BY codice LIMIT 1", "d", dizionario, "t", descrizione) ?? string.Empty;
            }
        }

        #endregion

        #region Analiti di laboratorio

        /// <summary>Le analiti di Millewin del codice LOINC, nazionali e della regione (se data).</summary>
        public static List<AnalitaResult> GetAnalitaMw(string codiceLoinc, string regione)
        {
            return Analiti("codice_loinc = @c", codiceLoinc, regione);
        }

        /// <summary>
        /// Le analiti padre da inviare per i risultati dati (per ogni codice LOINC le sue analiti): di
        /// ogni analita il padre, o lei stessa se non ne ha, una volta sola.
        /// </summary>
        public static List<AnalitaResult> GetPadreMw(List<List<AnalitaResult>> analitaResults, string regione)
        {
            string[] padri = analitaResults.SelectMany(l => l).Select(a => a.CodicePadre ?? a.Codice).Distinct().ToArray();
            return Analiti("codice = ANY(@c)", padri, regione);
        }

        private static List<AnalitaResult> Analiti(string condizione, object valore, string regione)
        {
            using (var db = MilleDb.OpenMillePs())
            {
                return db.Query("SELECT codice, descrizione, codice_loinc, codice_padre FROM analiti_mw WHERE " + condizione + " AND regione IN ('', @r) ORDER BY codice",
                    r => new AnalitaResult { Codice = MilleDb.Str(r, "codice"), Descrizione = MilleDb.Str(r, "descrizione"), CodiceLoinc = MilleDb.Str(r, "codice_loinc"), CodicePadre = MilleDb.Str(r, "codice_padre") },
                    "c", valore, "r", regione ?? string.Empty);
            }
        }

        #endregion
    }
}
