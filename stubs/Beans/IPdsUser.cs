// Stand-in for the maker's Beans library: the user's data that the prescription services need.
namespace Beans
{
    public interface IPdsUser
    {
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        string CodiceRegione { get; }
        string CodiceAsl { get; }
    }
}
