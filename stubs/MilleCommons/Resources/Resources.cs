// Stand-in for the maker's MilleCommons.Resources library: its shared resources class.
namespace Eu.Teltaza.MilleCommons.Resources
{
    /// <summary>Risorse comuni di MilleCommons (PDS non ne legge nessuna da qui).</summary>
    public static class Resources
    {
    }
}
