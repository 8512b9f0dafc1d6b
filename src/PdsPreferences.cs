using System;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace Elvetia.PDS.Framework
{
    /// <summary>
    /// Preferenze di Gestione Studio dell'utente di Windows, salvate in
    /// %APPDATA%\Elvetia\GestioneStudio\PdsPreferences.json e condivise tra i processi del PDS.
    /// </summary>
    public class PdsPreferences
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PdsPreferences));

        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Elvetia", "GestioneStudio", "PdsPreferences.json");

        private static PdsPreferences _current;

        /// <summary>Le preferenze in uso (lette dal file la prima volta).</summary>
        public static PdsPreferences Current
        {
            get { return _current ?? (_current = LoadPreferences()); }
        }

        public bool StampaDiretta { get; set; }
        public bool PreviewStampaDiretta { get; set; }
        public bool MinimizzaDuranteInvio { get; set; }
        public bool CheckPending { get; set; }
        public bool VisualizzaSoloOdierne { get; set; }
        public bool NoPrintSecretaryDematPrescriptions { get; set; }
        public bool PrintDematPrescriptionsDuring { get; set; }
        public bool PrintDematPrescriptionsAfter { get; set; }

        /// <summary>Le preferenze salvate; quelle predefinite se il file manca o non si legge.</summary>
        public static PdsPreferences LoadPreferences()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonConvert.DeserializeObject<PdsPreferences>(File.ReadAllText(FilePath)) ?? new PdsPreferences();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Lettura delle preferenze da " + FilePath, ex);
            }
            return new PdsPreferences();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
