using Beans;

namespace Elvetia.PDS.Contract
{
    /// <summary>Impostazioni globali della sessione PDS.</summary>
    public static class GlobalsPds
    {
        /// <summary>Connessione alla base dati della sessione.</summary>
        public static BackEndConnectionsParams BackEnd { get; set; }

        /// <summary>Cartella dei plug-in (PDS.Viewer.dll, Plugin_IVAQC.dll, i plug-in DEMAT regionali).</summary>
        public static string PluginPathDir { get; set; }

        /// <summary>Configurazione delle stampanti degli utenti.</summary>
        public static PrintersInfo PrinterSettings { get; set; }

        /// <summary>Utente di cui si usano le impostazioni delle stampanti.</summary>
        public static string UserIdPrinterSettings { get; set; }

        /// <summary>Stampa diretta delle prescrizioni, senza anteprima.</summary>
        public static bool StampaDiretta { get; set; }

        /// <summary>Stampa del promemoria A4 ridotto in A5.</summary>
        public static bool A4toA5 { get; set; }
    }
}
