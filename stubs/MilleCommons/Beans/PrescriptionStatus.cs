// Stand-in for the maker's MilleCommons library: the status of a prescription queue row.
namespace Eu.Teltaza.MilleCommons.Beans
{
    /// <summary>
    /// Stato di una riga della coda prescrizioni. Il valore numerico è quello salvato nella coda e
    /// usato dal cloud (conteggi per stato: 0, 2, 3); la lettera tra parentesi è il codice con cui
    /// ucPrescription colora la riga (N, S, P, D, E, O), nell'ordine dei valori.
    /// </summary>
    public enum PrescriptionStatus
    {
        /// <summary>(N) Richiesta nuova, in attesa di invio al medico.</summary>
        InWaitingRequest = 0,
        /// <summary>(S) Inviata al medico/allo studio, in attesa di convalida e trasmissione.</summary>
        Sent = 1,
        /// <summary>(P) Elaborata: convalidata e trasmessa, da stampare/inviare al paziente.</summary>
        Processed = 2,
        /// <summary>(D) Annullata.</summary>
        Deleted = 3,
        /// <summary>(E) Invio fallito (trasmissione o autorizzazione): si può inviare di nuovo.</summary>
        FailedTransmission = 4,
        /// <summary>(O) Predisposta per il collaboratore, che la stampa.</summary>
        ReadyForCollaborator = 5
    }
}
