using System.Collections.Generic;
using Beans;
using Elvetia.Millewin.Contract;

namespace Elvetia.PDS.Contract
{
    /// <summary>Plug-in regionale di prenotazione CUP (OltreCup, PIUMAWeb, CUPMarche...).</summary>
    public interface IPdsPrenotazioneCup
    {
        void Init(IMillewin millewin);

        /// <summary>Prenota la prescrizione; proceed dice se proseguire, cupMessage il messaggio per l'utente.</summary>
        void Manager(QueueRow row, ref bool proceed, ref string cupMessage);

        /// <summary>Prenotazione multipla delle prescrizioni selezionate; valr l'eventuale valore restituito dal CUP.</summary>
        void Manager(QueueRow row, List<QueueRow> prescrizioniSelezionate, ref bool ok, ref string manager_message, ref string valr);

        /// <summary>Annulla la prenotazione della prescrizione.</summary>
        void Cancellation(QueueRow row);
    }

    /// <summary>Plug-in del flusso regionale IVAQC (Plugin_IVAQC.dll).</summary>
    public interface IPdsIVAQC
    {
        void Init(IMillewin millewin);

        /// <summary>Apre la finestra del flusso.</summary>
        void Manager();
    }

    /// <summary>Visualizzatore dei documenti (PDS.Viewer.dll).</summary>
    public interface IPdsViewer
    {
        /// <summary>Mostra il documento data di tipo type (trasformato con xsl se dato); restituisce il pulsante scelto.</summary>
        string PdsPreview(string data, string type, bool deleteButton, string xsl, bool printButton, string customButton1, string customButton2, string customButton3);
    }

    /// <summary>Messaggio della chat di Gestione Studio.</summary>
    public class ChatMessage
    {
    }
}
