// Stand-in for the maker's Elvetia.Millewin.Contract library: the contract of the regional DEMAT plug-ins.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Elvetia.Millewin.Contract
{
    /// <summary>Plug-in regionale della ricetta dematerializzata.</summary>
    public interface IDemat
    {
        /// <summary>Riga di log (messaggio).</summary>
        Action<string> DelegateLogFunction { get; set; }

        /// <summary>Log di un file (contenuto, nome del file).</summary>
        Action<string, string> DelegateLogFileFunction { get; set; }

        /// <summary>Visualizza la ricetta dematerializzata; restituisce l'esito (il documento o l'errore).</summary>
        string DematVisualization(string previewParameters, X509Certificate2 cert, string urlPreview);
    }
}
