// Stand-in for the maker's Beans library: the scope of a Millewin option.
namespace Beans
{
    public enum TipoOpzione
    {
        /// <summary>Opzione della postazione/sessione di lavoro.</summary>
        Sessione
    }
}
