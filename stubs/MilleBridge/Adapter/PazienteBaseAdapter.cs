// Stand-in for the maker's MilleBridge library: a patient's base data (table pazienti).
using System.Linq;
using Beans;
using PDS.Framework.Core.Utilities.Base;

namespace MilleBridge.Adapter
{
    public class PazienteBaseAdapter
    {
        private readonly DBConnectionParams _connectionParams;

        public PazienteBaseAdapter(DBConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        /// <summary>Cognome e nome del paziente con quel codice (IdStr), o null.</summary>
        public IPazienteBase GetPatientFromId(string idStr)
        {
            using (var db = new MilleDb(_connectionParams))
            {
                return db.Query("SELECT pa_cogn, pa_nome FROM pazienti WHERE codice = @codice",
                    r => new PazienteBase { Cognome = MilleDb.Str(r, "pa_cogn"), Nome = MilleDb.Str(r, "pa_nome") },
                    "codice", idStr).FirstOrDefault();
            }
        }

        private class PazienteBase : IPazienteBase
        {
            public string Cognome { get; set; }
            public string Nome { get; set; }
        }
    }
}
