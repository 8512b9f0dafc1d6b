// Stand-in for the maker's PDS.Framework.Core.Utilities library: a patient's base data.
namespace PDS.Framework.Core.Utilities.Base
{
    public interface IPazienteBase
    {
        string Cognome { get; }
        string Nome { get; }
    }
}
