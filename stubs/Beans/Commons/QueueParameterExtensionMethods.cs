// Stand-in for the maker's Beans library: encoding of the queue row parameters (DataExt) as XML.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using log4net;

namespace Beans.Commons
{
    /// <summary>
    /// I parametri estesi di una riga di coda (DataExt) sono un XML
    /// <c>&lt;Params&gt;&lt;Param Name="Servizio"&gt;ACC&lt;/Param&gt;...&lt;/Params&gt;</c>:
    /// un elemento Param per parametro, col nome nell'attributo Name e il valore come testo.
    /// </summary>
    public static class QueueParameterExtensionMethods
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(QueueParameterExtensionMethods));

        private const string RootElement = "Params";
        private const string ParamElement = "Param";
        private const string NameAttribute = "Name";

        /// <summary>
        /// Legge i parametri dall'XML. Un testo vuoto dà un elenco vuoto; un XML non valido solleva
        /// XmlException. Un nome ripetuto tiene l'ultimo valore.
        /// </summary>
        public static Dictionary<string, QueueParameter> DecodeFromParamsXml(this string self)
        {
            var ret = new Dictionary<string, QueueParameter>();
            if (string.IsNullOrWhiteSpace(self))
            {
                return ret;
            }
            foreach (XElement p in XElement.Parse(self).Elements(ParamElement))
            {
                string name = (string)p.Attribute(NameAttribute);
                if (!string.IsNullOrEmpty(name))
                {
                    ret[name] = new QueueParameter(name, p.Value);
                }
            }
            return ret;
        }

        /// <summary>Come DecodeFromParamsXml, ma un XML non valido dà un elenco vuoto (e un errore nel log).</summary>
        public static Dictionary<string, QueueParameter> DecodeParameters(this string self)
        {
            try
            {
                return self.DecodeFromParamsXml();
            }
            catch (XmlException ex)
            {
                logger.Error("Parametri della prescrizione non leggibili: " + self, ex);
                return new Dictionary<string, QueueParameter>();
            }
        }

        public static string EncodeParameters(this Dictionary<string, QueueParameter> self)
        {
            var root = new XElement(RootElement,
                self.Values.Select(p => new XElement(ParamElement, new XAttribute(NameAttribute, p.Name), p.Value ?? string.Empty)));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Valore del parametro, o null se manca.</summary>
        public static string GetParameter(this Dictionary<string, QueueParameter> self, string name)
        {
            QueueParameter p;
            return self != null && self.TryGetValue(name, out p) ? p.Value : null;
        }

        /// <summary>Aggiunge il parametro (o ne sostituisce il valore) e restituisce lo stesso elenco.</summary>
        public static Dictionary<string, QueueParameter> AddParameter(this Dictionary<string, QueueParameter> self, string name, string value)
        {
            self[name] = new QueueParameter(name, value);
            return self;
        }
    }
}
