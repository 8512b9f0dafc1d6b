using System.Collections.Generic;

namespace Elvetia.PDS.BusinessLogic
{
    /// <summary>Parametri del gate condivisi nella sessione, per nome.</summary>
    public class GateParameters
    {
        public Dictionary<string, object> Parameter { get; } = new Dictionary<string, object>();
    }
}
