// Stand-in for the maker's Beans library: a printer of the Millewin printer configuration.
namespace Beans
{
    public class Stampante
    {
        public string Nome { get; set; }
        /// <summary>Margine sinistro del formato interno.</summary>
        public string FormatoInternoML { get; set; }
        /// <summary>Margine superiore del formato interno.</summary>
        public string FormatoInternoMT { get; set; }
        public bool StampaNomeBasso { get; set; }
    }
}
