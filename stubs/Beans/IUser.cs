// Stand-in for the maker's Beans library: a Millewin user as the queue and the cloud see it.
using Eu.Teltaza.MilleCommons.Beans;

namespace Beans
{
    public interface IUser
    {
        IdMwUser IdMw { get; }
        TipoUtente Tipo { get; }
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        string Qualifica { get; }
        /// <summary>Nome utente del repository regionale/cloud (RRSNet).</summary>
        string RrsnetUsername { get; }
    }
}
