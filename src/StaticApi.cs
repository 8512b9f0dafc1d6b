using System.Xml;
using Beans.Commons;

namespace Elvetia.PDS.Framework
{
    /// <summary>Letture dai dati di una prescrizione (DataInt: l'XML dell'impegnativa, DataExt: i parametri).</summary>
    public static class StaticApi
    {
        /// <summary>Fascia C: la prescrizione non è concessa dal SSN (parametro ConcessoSsn = false).</summary>
        public static bool isFasciaC(string dataInt, string dataExt)
        {
            var parameters = dataExt.DecodeParameters();
            string concesso = parameters != null ? parameters.GetParameter("ConcessoSsn") : null;
            if (string.IsNullOrEmpty(concesso))
            {
                XmlElement impegnativa = Impegnativa(dataInt);
                concesso = impegnativa != null ? impegnativa.GetAttribute("concesso_ssn") : null;
            }
            return "false".Equals((concesso ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Codice fiscale e nome del medico titolare dell'impegnativa (attributi cf_titolare, nome_titolare).</summary>
        public static void getTitolare(string dataInt, ref string cf_titolare, ref string nome_titolare)
        {
            XmlElement impegnativa = Impegnativa(dataInt);
            if (impegnativa != null)
            {
                cf_titolare = impegnativa.GetAttribute("cf_titolare");
                nome_titolare = impegnativa.GetAttribute("nome_titolare");
            }
        }

        private static XmlElement Impegnativa(string dataInt)
        {
            if (string.IsNullOrWhiteSpace(dataInt) || !dataInt.TrimStart().StartsWith("<"))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(dataInt);
            return doc.SelectSingleNode("//Elenco_impegnative/IMPEGNATIVA") as XmlElement;
        }
    }
}
