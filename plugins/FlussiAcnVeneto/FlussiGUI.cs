// Stand-in for the Veneto ACN data-flow plug-in (FlussiAcnVeneto.dll): the regional flow is written to a folder.
using Elvetia.Millewin.Contract;
using Elvetia.PDS.Plugins;

namespace Elvetia.Veneto
{
    /// <summary>I flussi ACN del Veneto del medico collegato (vedi FlussoRegionale).</summary>
    public static class FlussiGUI
    {
        public static void OpenGUI(IMillewin millewin)
        {
            FlussoRegionale.Apri("ACN_VENETO", millewin.User.IdMw.IdStr);
        }
    }
}
