// Stand-in for the regional DEMAT viewing plug-in (project MEF): answers from what the regional service stand-in stored.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Beans.Commons;
using Elvetia.Millewin.Contract;
using Regione;

namespace Elvetia.Millewin.Demat
{
    /// <summary>
    /// Il servizio di visualizzazione della ricetta dematerializzata (progetto MEF) non è raggiungibile:
    /// questo stand-in legge la ricetta dell'NRE dei parametri tra quelle che lo stand-in del servizio
    /// regionale ha registrato (&lt;NRE&gt;.xml nella cartella dell'impostazione ServizioRicetteFolder,
    /// se assente "regione" accanto al programma) e la restituisce; se non c'è, restituisce l'errore.
    /// </summary>
    public class DematMef : IDemat
    {
        public Action<string> DelegateLogFunction { get; set; }

        public Action<string, string> DelegateLogFileFunction { get; set; }

        public string DematVisualization(string previewParameters, X509Certificate2 cert, string urlPreview)
        {
            string nre = previewParameters.DecodeParameters().GetParameter("NRE");
            DelegateLogFunction?.Invoke("Visualizzazione DEMAT NRE " + nre + " da " + urlPreview + (cert != null ? " con il certificato " + cert.Subject : " senza certificato"));
            DelegateLogFileFunction?.Invoke(previewParameters, "VISUALIZZA_REQUEST_" + nre + ".xml");
            string file = ServizioRicette.FileRicetta(nre);
            string ret = !string.IsNullOrEmpty(nre) && File.Exists(file) ? File.ReadAllText(file) : "ERRORE: prescrizione con NRE " + nre + " non trovata";
            DelegateLogFileFunction?.Invoke(ret, "VISUALIZZA_RESPONSE_" + nre + ".xml");
            return ret;
        }
    }
}
