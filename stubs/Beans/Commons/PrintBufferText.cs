// Stand-in for the maker's Beans library: one TESTO item of a Millewin print buffer.
namespace Beans.Commons
{
    /// <summary>
    /// Un testo del buffer di stampa: posizione, spaziatura tra i caratteri (0 = testo intero),
    /// larghezza massima (0 = nessun limite) e indice del font nell'elenco dei FONT del buffer.
    /// </summary>
    public class PrintBufferText
    {
        public float PointX { get; set; }
        public float PointY { get; set; }
        public int Spacing { get; set; }
        public float Width { get; set; }
        public int FontIndex { get; set; }
        public string Testo { get; set; }
    }
}
