using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Beans;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// La configurazione che Millewin scrive in temp\cfg.xml, per la parte che legge Gestione
    /// Studio: la sezione delle stampanti. Le proprietà della sezione sono le opzioni
    /// STAMPANTI\&lt;nome&gt; (tar, fasciac, moduloc, stampa_mai_grassetto, ...), le stampanti sono le
    /// opzioni stampanti\&lt;stampante&gt;\formato_interno_ML/MT e stampa_nome_basso. Esempio:
    /// <code>
    /// &lt;configurazione&gt;
    ///   &lt;stampanti&gt;
    ///     &lt;proprieta nome="tar"&gt;HP LaserJet&lt;/proprieta&gt;
    ///     &lt;stampante nome="HP LaserJet" formato_interno_ML="0" formato_interno_MT="0" stampa_nome_basso="0"/&gt;
    ///   &lt;/stampanti&gt;
    /// &lt;/configurazione&gt;
    /// </code>
    /// Nomi di elementi e attributi senza distinzione tra maiuscole e minuscole.
    /// </summary>
    public class Configurazione
    {
        public SezioneStampanti Stampanti { get; private set; } = new SezioneStampanti();

        public class SezioneStampanti
        {
            /// <summary>Le opzioni della sezione, per nome (maiuscole indifferenti).</summary>
            public Dictionary<string, string> Properties { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public List<Stampante> Stampanti { get; private set; } = new List<Stampante>();
        }

        public static Configurazione Deserialize(string xml)
        {
            Configurazione cfg = new Configurazione();
            XElement sezione = Figli(XDocument.Parse(xml).Root, "stampanti").FirstOrDefault();
            if (sezione == null)
            {
                return cfg;
            }
            foreach (XElement p in Figli(sezione, "proprieta"))
            {
                cfg.Stampanti.Properties[Attributo(p, "nome")] = p.Value;
            }
            foreach (XElement s in Figli(sezione, "stampante"))
            {
                string nomeBasso = Attributo(s, "stampa_nome_basso");
                cfg.Stampanti.Stampanti.Add(new Stampante
                {
                    Nome = Attributo(s, "nome"),
                    FormatoInternoML = Attributo(s, "formato_interno_ML") ?? "0",
                    FormatoInternoMT = Attributo(s, "formato_interno_MT") ?? "0",
                    StampaNomeBasso = nomeBasso == "1" || "true".Equals(nomeBasso, StringComparison.OrdinalIgnoreCase)
                });
            }
            return cfg;
        }

        private static IEnumerable<XElement> Figli(XElement e, string nome)
        {
            return e.Elements().Where(x => string.Equals(x.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));
        }

        private static string Attributo(XElement e, string nome)
        {
            XAttribute a = e.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, nome, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a.Value;
        }
    }
}
