// Stand-in for the maker's MilleBridge library: the figures (doctor-user links, table figure) on PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Reads the figure table through its own MilleDb instance: one user-doctor pair's printer
    /// columns, or a doctor's linked users ordered by user code; Dispose releases that instance.
    /// </summary>
    public class AdoFiguraDao : IDisposable
    {
        private readonly MilleDb _db;

        public AdoFiguraDao(DBConnectionParams connectionParams)
        {
            _db = new MilleDb(connectionParams);
        }

        /// <summary>La figura dell'utente presso il medico, con le sue stampanti; null se non c'è.</summary>
        public figure FindById(IdMwUser codiceUtente, IdMwUser codiceMedico)
        {
            return _db.Query("SELECT prn_red, prn_white, prn_prom FROM figure WHERE codice_utente = @utente AND codice_medico = @medico",
                r => new figure
                {
                    PrnRed = MilleDb.Str(r, "prn_red"),
                    PrnWhite = MilleDb.Str(r, "prn_white"),
                    PrnProm = MilleDb.Str(r, "prn_prom")
                },
                "utente", codiceUtente.IdStr, "medico", codiceMedico.IdStr).FirstOrDefault();
        }

        /// <summary>Le figure associate al medico.</summary>
        public IEnumerable<Figura> getFigureFromMedico(IdMwUser codiceMedico)
        {
            return _db.Query("SELECT codice_medico, codice_utente, tipo_utente FROM figure WHERE codice_medico = @medico ORDER BY codice_utente",
                r => new Figura
                {
                    CodiceMedico = MilleDb.IdUser(r, "codice_medico"),
                    CodiceUtente = MilleDb.IdUser(r, "codice_utente"),
                    TipoUtente = MilleDb.Tipo(MilleDb.Str(r, "tipo_utente"))
                },
                "medico", codiceMedico.IdStr);
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
