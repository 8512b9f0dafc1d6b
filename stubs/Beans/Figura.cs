// Stand-in for the maker's Beans library: a figure, the link between a doctor and another user.
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    /// <summary>Associazione di un utente (CodiceUtente) a un medico (CodiceMedico), col suo tipo.</summary>
    public class Figura
    {
        public IdMwUser CodiceMedico { get; set; }
        public IdMwUser CodiceUtente { get; set; }
        public TipoUtente TipoUtente { get; set; }
    }
}
