// Stand-in for the maker's Beans library: the outcome (promemoria) of sending one prescription.
using System;

namespace Beans
{
    public class PrescriptionSummary
    {
        /// <summary>Id della riga di coda.</summary>
        public string Id { get; set; }
        public string IdPrescrizione { get; set; }
        public string NRE { get; set; }
        public DateTime DataInserimento { get; set; }
        /// <summary>Esito dell'invio, col codice del servizio regionale (8 = errore).</summary>
        public int Status { get; set; }
    }
}
