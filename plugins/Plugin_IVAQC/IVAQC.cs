// Stand-in for the IVAQC regional data-flow plug-in (Plugin_IVAQC.dll): the regional flow is written to a folder.
using Elvetia.Millewin.Contract;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Plugins;

namespace Plugin_IVAQC
{
    /// <summary>Il flusso regionale IVAQC del medico collegato (vedi FlussoRegionale).</summary>
    public class IVAQC : IPdsIVAQC
    {
        private IMillewin _millewin;

        public void Init(IMillewin millewin)
        {
            _millewin = millewin;
        }

        public void Manager()
        {
            FlussoRegionale.Apri("IVAQC", _millewin.User.IdMw.IdStr);
        }
    }
}
