// Stand-in for the maker's DAO library: the MilleBridge synchronisation queue (table sync_queue) on PostgreSQL.
using System;
using System.Collections.Generic;
using Beans;
using MilleBridge;

namespace DAO
{
    public class SyncQueueDao : IDisposable
    {
        private readonly MilleDb _db;

        public SyncQueueDao(DBConnectionParams connectionParams)
        {
            _db = new MilleDb(connectionParams);
        }

        /// <summary>Le voci di sincronizzazione del paziente (id esadecimale), dalla più vecchia.</summary>
        public List<SyncQueueRow> GetList(string patientIdEsa)
        {
            return _db.Query("SELECT direction, status FROM sync_queue WHERE upper(patient_id) = upper(@id) ORDER BY data_ins, id",
                r => new SyncQueueRow { Direction = MilleDb.Str(r, "direction"), Status = MilleDb.Str(r, "status") },
                "id", patientIdEsa);
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }

    /// <summary>Una voce della coda di sincronizzazione: direzione S(invio)/R(icezione), stato P(endente)/D(one)/E(rrore).</summary>
    public class SyncQueueRow
    {
        public string Direction { get; set; }
        public string Status { get; set; }
    }
}
