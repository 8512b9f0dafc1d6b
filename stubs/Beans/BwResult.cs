// Stand-in for the maker's Beans library: the outcome of one queue row processed by the background worker.
namespace Beans
{
    public class BwResult
    {
        public QueueRow row { get; set; }

        /// <summary>Esito dell'invio (promemoria) della riga.</summary>
        public PrescriptionSummary promemoria { get; set; }
    }
}
