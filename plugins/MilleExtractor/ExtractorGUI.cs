// Stand-in for the ACN extractor plug-in (MilleExtractor.dll): the regional flow is written to a folder.
using Elvetia.PDS.Plugins;

namespace MilleExtractor
{
    /// <summary>L'estrattore dei flussi ACN (Puglia, Campania, Lazio) del medico dato (vedi FlussoRegionale).</summary>
    public static class ExtractorGUI
    {
        public static void OpenGUI(string userId, string p1, string p2, string p3, string p4, string p5)
        {
            FlussoRegionale.Apri("ACN", userId);
        }
    }
}
