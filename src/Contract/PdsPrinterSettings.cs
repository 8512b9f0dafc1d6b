using System;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// Una stampante come la configura Gestione Studio: il nome, il cassetto, l'orientamento e il
    /// formato scelti, e i margini del formato interno di Millewin (ML sinistro, MT superiore).
    /// Per le stampanti dell'elenco UserId è l'utente (IdStr) a cui appartengono i margini.
    /// </summary>
    [Serializable]
    public class PdsPrinterSettings
    {
        public string Name { get; set; }
        public string SourceName { get; set; }
        /// <summary>"Orizzontale", "Verticale" o "" (automatico).</summary>
        public string Orientamento { get; set; }
        /// <summary>"A4", "A5" o "" (automatico).</summary>
        public string PaperSize { get; set; }
        public string ML { get; set; }
        public string MT { get; set; }
        public string StampaNomeBasso { get; set; }
        public string UserId { get; set; }

        /// <summary>Dimentica la stampante scelta e le sue impostazioni di cassetto, orientamento e formato.</summary>
        public void Clear()
        {
            Name = string.Empty;
            SourceName = string.Empty;
            Orientamento = string.Empty;
            PaperSize = string.Empty;
        }
    }
}
