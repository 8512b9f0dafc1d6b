// Stand-in for the maker's Beans library: the command (function call) posted as JSON to Gestione Studio.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Beans
{
    /// <summary>
    /// Chiamata di una funzione di Gestione Studio: nome della funzione, parametri (testo, di solito
    /// JSON), parametri di connessione al back end, e il valore restituito da chi la esegue.
    /// Viaggia serializzata con Newtonsoft.Json.
    /// </summary>
    public class RGRegoleFuncProt
    {
        [JsonConstructor]
        private RGRegoleFuncProt()
        {
        }

        public RGRegoleFuncProt(string funcName)
            : this(funcName, false)
        {
        }

        /// <param name="asynCall">Se vero, chi esegue la funzione risponde subito, senza attenderne la fine.</param>
        public RGRegoleFuncProt(string funcName, bool asynCall)
        {
            FuncName = funcName;
            AsynCall = asynCall;
        }

        public string FuncName { get; set; }

        public bool AsynCall { get; set; }

        public List<string> Params { get; set; } = new List<string>();

        public string JsonConnectionParameters { get; set; }

        public string RetValue { get; set; }

        /// <summary>Aggiunge un parametro, che la funzione può modificare e restituire.</summary>
        public void AddParamByRef(string value)
        {
            Params.Add(value);
        }
    }
}
