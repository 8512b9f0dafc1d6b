// Stand-in for the maker's Beans library: a patient's record in Millewin.
namespace Beans
{
    public class Paziente
    {
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string Cellulare { get; set; }
        public string Email { get; set; }
    }
}
