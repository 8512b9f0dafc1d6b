// Stand-in for the maker's Elvetia.Millewin.Contract library: the host program's data manager as the PDS sees it.
using System.Collections.Generic;
using Beans;

namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Il data manager di Millewin: l'utente collegato, le sue opzioni, i pazienti e le impegnative.
    /// </summary>
    public interface IMillewin
    {
        /// <summary>L'utente collegato.</summary>
        User User { get; }

        List<User> GetListaUtenti();

        /// <summary>Rilegge l'utente collegato e il suo sostituto attuale (filtroFigure: le figure dell'utente in XML).</summary>
        void ReloadSubstitution(string filtroFigure);

        string GetOpzione(TipoOpzione tipo, string nome);

        void SetOpzione(TipoOpzione tipo, string nome, string valore);

        /// <summary>Un'opzione del titolare associato (dal codice fiscale); stringa vuota se manca.</summary>
        string GetOpzionePerAssociante(string codiceFiscaleAssociante, string nome);

        /// <summary>Rilegge le opzioni dal database.</summary>
        void RefreshOpzioni();

        /// <summary>Rilegge la configurazione delle stampanti (le opzioni STAMPANTI\...).</summary>
        void ForzaRiletturaConfigurazioneStampanti();

        Paziente GetPaziente(string idPaziente);

        /// <summary>Rende corrente il paziente; 0 se non esiste.</summary>
        int SetCurrentPatient(string patient_id);

        /// <summary>I dati del paziente e dell'impegnativa in XML (publ_impegnativa).</summary>
        string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa);

        void SetExtendedImpegnativa(string idPaziente, string idImpegnativa, string chiave, string valore);

        void InserisciIupNre(string idPaziente, string idImpegnativa, string iup, string nre);

        /// <summary>Se risultano già inviate ricette del blocchetto di quel codice a barre.</summary>
        bool EsisteBarCodeInDB(string barCode);

        /// <summary>Se è in corso una sincronizzazione dei dati con il cloud (RRS) avviata dal medico.</summary>
        bool IsRrsSyncInProgress();
    }
}
