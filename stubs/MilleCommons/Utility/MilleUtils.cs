// Stand-in for the maker's MilleCommons utilities (MilleUtils): Code 128 font strings, XML/XSLT helpers, print buffer IUP.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Eu.Teltaza.MilleCommons.Beans.Beans;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class MilleUtils
    {
        /// <summary>Set di partenza del Code 128 imposto dal chiamante.</summary>
        public enum C128StartType
        {
            B
        }

        // Segnaposto dell'IUP nel buffer di stampa e nei dati estesi della prescrizione.
        private const string SegnapostoIup = "ID_IMP_SIST_MW";

        /// <summary>
        /// Stringa per il font "code128.ttf": valori 0-94 → caratteri 32-126 (lo 0 come Â), 95-106 → 195-206;
        /// start B = Ì, start C = Í, passaggi a C = Ç e a B = È, stop = Î; con carattere di controllo.
        /// Usa il set C per le sequenze di cifre (almeno 4 a inizio o fine testo, 6 altrove), altrimenti il B.
        /// </summary>
        public static string Code128(string text)
        {
            return Code128(text, true);
        }

        /// <summary>Come Code128(text), ma tutto nel set di partenza indicato.</summary>
        public static string Code128(string text, C128StartType startType)
        {
            return Code128(text, false);
        }

        private static string Code128(string text, bool usaSetC)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            if (text.Any(c => c < 32 || c > 126))
            {
                throw new ArgumentException("Carattere non codificabile in Code 128: " + text);
            }

            var valori = new System.Collections.Generic.List<int>();
            bool setB = true;
            int i = 0;
            while (i < text.Length)
            {
                if (setB)
                {
                    int minimo = (i == 0 || i + 4 == text.Length) ? 4 : 6;
                    if (usaSetC && Cifre(text, i) >= minimo)
                    {
                        valori.Add(i == 0 ? 105 : 99);
                        setB = false;
                    }
                    else if (i == 0)
                    {
                        valori.Add(104);
                    }
                }
                if (!setB)
                {
                    if (Cifre(text, i) >= 2)
                    {
                        valori.Add(int.Parse(text.Substring(i, 2)));
                        i += 2;
                    }
                    else
                    {
                        valori.Add(100);
                        setB = true;
                    }
                }
                if (setB)
                {
                    valori.Add(text[i] - 32);
                    i++;
                }
            }

            int somma = valori[0];
            for (int k = 1; k < valori.Count; k++)
            {
                somma += k * valori[k];
            }
            valori.Add(somma % 103);

            StringBuilder sb = new StringBuilder();
            foreach (int v in valori)
            {
                sb.Append(v == 0 ? (char)194 : (char)(v < 95 ? v + 32 : v + 100));
            }
            return sb.Append((char)206).ToString();
        }

        private static int Cifre(string text, int start)
        {
            int n = 0;
            while (start + n < text.Length && text[start + n] >= '0' && text[start + n] <= '9')
            {
                n++;
            }
            return n;
        }

        /// <summary>
        /// Converte l'array arrivato via COM (SAFEARRAY come object) in un array di T.
        /// </summary>
        public static T[] GetArrayFromObject<T>(object array)
        {
            return global::Utility.Tools.GetArrayFromObject<T>(array);
        }

        /// <summary>Numero dei nodi che rispondono all'xpath.</summary>
        public static int GetOccurrences(XmlDocument xml, string xpath)
        {
            return xml.SelectNodes(xpath).Count;
        }

        /// <summary>Testo del primo nodo che risponde all'xpath, stringa vuota se non c'è.</summary>
        public static string GetValue(XmlDocument xml, string xpath)
        {
            return xml.SelectSingleNode(xpath)?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// Mette l'IUP al posto del segnaposto ID_IMP_SIST_MW nel buffer di stampa, sia in chiaro sia nei
        /// testi esadecimali delle righe TESTO.
        /// </summary>
        public static string SetIupPrintBuffer(string iup, string printBuffer)
        {
            if (string.IsNullOrEmpty(printBuffer))
            {
                return printBuffer;
            }
            iup = iup ?? string.Empty;
            return printBuffer.Replace(SegnapostoIup, iup).Replace(SegnapostoIup.StringToHex(), iup.StringToHex());
        }

        /// <summary>Applica il foglio XSLT (testo, o percorso del file) all'XML e rende il risultato.</summary>
        public static string TransformXml(string xml, string xslt)
        {
            return TransformXml(xml, xslt, null);
        }

        public static string TransformXml(string xml, string xslt, XmlResolver resolver)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            using (XmlReader xslReader = xslt.TrimStart().StartsWith("<")
                ? XmlReader.Create(new StringReader(xslt))
                : XmlReader.Create(xslt))
            {
                transform.Load(xslReader, new XsltSettings(true, false), resolver ?? new XmlUrlResolver());
            }
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml)))
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, transform.OutputSettings))
                {
                    transform.Transform(xmlReader, null, writer, resolver);
                }
                return sw.ToString();
            }
        }
    }
}
