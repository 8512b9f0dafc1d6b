// Stand-in for the maker's MilleCommons PDF/A tools (PdfUtils): PDFsharp writes the PDF/A parts (sRGB output intent, XMP identification, PDF/A-3 embedded files), LibreOffice headless lays out HTML as PDF/A, XSLT turns XML into that HTML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class PdfUtils
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Converte un PDF in PDF/A-3.</summary>
        public static byte[] PdfToPdfA3Converter(byte[] pdf)
        {
            return PdfA(pdf, 3, new (string, string, string, byte[])[0]);
        }

        /// <summary>Contenuto (base64) di ogni allegato del PDF/A.</summary>
        public static string[] PdfA3_ExtractEmbeddedFiles(byte[] pdf)
        {
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.ReadOnly))
            {
                return Allegati(doc).Select(a => Convert.ToBase64String(((PdfDictionary)a.Value.Elements.GetDictionary("/EF").Elements.GetObject("/F")).Stream.UnfilteredValue)).ToArray();
            }
        }

        /// <summary>PDF/A-3 con gli allegati dati (nome, descrizione, contenuto base64).</summary>
        public static byte[] PdfA3_InjectEmbeddedFiles(byte[] pdf, (string name, string desc, string base64)[] files)
        {
            return PdfA(pdf, 3, files.Select(f => (f.name, f.desc, "application/octet-stream", Convert.FromBase64String(f.base64))).ToArray());
        }

        /// <summary>
        /// PDF/A-3 da un html completo (immagini data-uri, css e javascript esterni); ogni tag object
        /// con title e data (data-uri base64) diventa un allegato chiamato come il title.
        /// </summary>
        public static byte[] HtmlToPdfA3(byte[] html)
        {
            string testo = Encoding.UTF8.GetString(html);
            var allegati = new List<(string, string, string, byte[])>();
            foreach (Match tag in Regex.Matches(testo, @"<object\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string title = Attributo(tag.Value, "title");
                Match data = Regex.Match(Attributo(tag.Value, "data") ?? string.Empty, @"^data:([^;,]*)(;[^,]*)?;base64,(.*)$", RegexOptions.Singleline);
                if (!string.IsNullOrEmpty(title) && data.Success)
                {
                    allegati.Add((title, title, data.Groups[1].Value.Length > 0 ? data.Groups[1].Value : "application/octet-stream", Convert.FromBase64String(data.Groups[3].Value)));
                }
            }
            byte[] pdf = HtmlToPdf(html, 3);
            return allegati.Count == 0 ? pdf : PdfA(pdf, 3, allegati.ToArray());
        }

        /// <summary>PDF/A-3 dall'html che il foglio xslt produce dall'xml.</summary>
        public static byte[] XmlToPdfA3(byte[] xml, string xsltFile)
        {
            return HtmlToPdfA3(Trasforma(xml, xsltFile));
        }

        /// <summary>PDF/A-2 da un html completo (immagini data-uri, css e javascript inline).</summary>
        public static byte[] HtmlToPdfA2(byte[] html)
        {
            return HtmlToPdf(html, 2);
        }

        /// <summary>PDF/A-2 dall'html che il foglio xslt produce dall'xml.</summary>
        public static byte[] XmlToPdfA2(byte[] xml, string xsltFile)
        {
            return HtmlToPdfA2(Trasforma(xml, xsltFile));
        }

        #region PDF/A

        /// <summary>
        /// Il PDF come PDF/A-parte (conformità B): profilo sRGB come output intent se manca, gli
        /// allegati aggiunti a quelli che ci sono (file associati del documento, PDF/A-3), poi
        /// l'identificazione PDF/A nei metadati XMP.
        /// </summary>
        private static byte[] PdfA(byte[] pdf, int parte, (string nome, string descrizione, string mime, byte[] dati)[] nuovi)
        {
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
            {
                PdfCatalog catalogo = doc.Internals.Catalog;
                if (!catalogo.Elements.ContainsKey("/OutputIntents"))
                {
                    PdfDictionary profilo = Oggetto(doc);
                    profilo.Elements.SetInteger("/N", 3);
                    using (Stream icc = typeof(PdfDocument).Assembly.GetManifestResourceStream("PdfSharp.Resources.sRGB2014.icc"))
                    using (var ms = new MemoryStream())
                    {
                        icc.CopyTo(ms);
                        profilo.CreateStream(ms.ToArray());
                    }
                    PdfDictionary intent = new PdfDictionary(doc);
                    intent.Elements.SetName("/Type", "/OutputIntent");
                    intent.Elements.SetName("/S", "/GTS_PDFA1");
                    intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
                    intent.Elements.SetReference("/DestOutputProfile", profilo);
                    catalogo.Elements["/OutputIntents"] = new PdfArray(doc, intent);
                }
                List<KeyValuePair<string, PdfDictionary>> allegati = Allegati(doc).ToList();
                foreach (var nuovo in nuovi)
                {
                    PdfDictionary file = Oggetto(doc);
                    file.Elements.SetName("/Type", "/EmbeddedFile");
                    file.Elements.SetName("/Subtype", "/" + nuovo.mime);
                    PdfDictionary param = new PdfDictionary(doc);
                    param.Elements.SetInteger("/Size", nuovo.dati.Length);
                    param.Elements.SetDateTime("/ModDate", DateTime.Now);
                    file.Elements["/Params"] = param;
                    file.CreateStream(nuovo.dati);
                    PdfDictionary ef = new PdfDictionary(doc);
                    ef.Elements.SetReference("/F", file);
                    ef.Elements.SetReference("/UF", file);
                    PdfDictionary spec = Oggetto(doc);
                    spec.Elements.SetName("/Type", "/Filespec");
                    spec.Elements.SetString("/F", nuovo.nome);
                    spec.Elements.SetString("/UF", nuovo.nome);
                    spec.Elements.SetString("/Desc", nuovo.descrizione ?? string.Empty);
                    spec.Elements.SetName("/AFRelationship", "/Data");
                    spec.Elements["/EF"] = ef;
                    allegati.Add(new KeyValuePair<string, PdfDictionary>(nuovo.nome, spec));
                }
                if (allegati.Count > 0)
                {
                    PdfArray nomi = new PdfArray(doc);
                    PdfArray af = new PdfArray(doc);
                    foreach (var a in allegati.OrderBy(a => a.Key, StringComparer.Ordinal))
                    {
                        if (!a.Value.Elements.ContainsKey("/AFRelationship"))
                        {
                            a.Value.Elements.SetName("/AFRelationship", "/Unspecified");
                        }
                        nomi.Elements.Add(new PdfString(a.Key));
                        PdfItem voce = (PdfItem)a.Value.Reference ?? a.Value;
                        nomi.Elements.Add(voce);
                        af.Elements.Add(voce);
                    }
                    PdfDictionary alberoNomi = catalogo.Elements.GetDictionary("/Names") ?? new PdfDictionary(doc);
                    PdfDictionary embedded = new PdfDictionary(doc);
                    embedded.Elements["/Names"] = nomi;
                    alberoNomi.Elements["/EmbeddedFiles"] = embedded;
                    catalogo.Elements["/Names"] = alberoNomi;
                    catalogo.Elements["/AF"] = af;
                }
                // PDFsharp scrive nei metadati XMP la data di creazione anche come data di modifica.
                if (!doc.Info.Elements.ContainsKey("/CreationDate"))
                {
                    doc.Info.CreationDate = DateTime.Now;
                }
                doc.Info.Elements.Remove("/ModDate");
                using (var ms = new MemoryStream())
                {
                    doc.Save(ms, false);
                    PdfDictionary metadati = (PdfDictionary)catalogo.Elements.GetObject("/Metadata");
                    return Identifica(ms.ToArray(), metadati.Reference.ObjectNumber, Latin1.GetString(metadati.Stream.UnfilteredValue), parte);
                }
            }
        }

        /// <summary>
        /// Il salvataggio di PDFsharp riscrive sempre i metadati XMP, senza l'identificazione PDF/A:
        /// la si aggiunge con un aggiornamento incrementale che sostituisce l'oggetto dei metadati.
        /// </summary>
        private static byte[] Identifica(byte[] pdf, int numero, string xmp, int parte)
        {
            string testo = Latin1.GetString(pdf);
            Match trailer = Regex.Match(testo.Substring(Math.Max(0, testo.LastIndexOf("trailer", StringComparison.Ordinal))), @"^trailer\s*<<(.*?)>>.*?startxref\s*(\d+)\s*%%EOF\s*$", RegexOptions.Singleline);
            if (!trailer.Success)
            {
                throw new InvalidOperationException("Trailer del PDF non trovato");
            }
            xmp = xmp.Replace("</rdf:RDF>", "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>" + parte
                + "</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description></rdf:RDF>");
            var sb = new StringBuilder(testo);
            if (!testo.EndsWith("\n"))
            {
                sb.Append('\n');
            }
            int oggetto = sb.Length;
            sb.Append(numero).Append(" 0 obj\n<</Type/Metadata/Subtype/XML/Length ").Append(xmp.Length).Append(">>\nstream\n").Append(xmp).Append("\nendstream\nendobj\n");
            int xref = sb.Length;
            sb.Append("xref\n0 1\n0000000000 65535 f \n").Append(numero).Append(" 1\n").Append(oggetto.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<<").Append(Regex.Replace(trailer.Groups[1].Value, @"/Prev\s+\d+", "")).Append("/Prev ").Append(trailer.Groups[2].Value).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(sb.ToString());
        }

        /// <summary>Gli allegati del documento (nome, specifica del file), dall'albero dei nomi EmbeddedFiles.</summary>
        private static IEnumerable<KeyValuePair<string, PdfDictionary>> Allegati(PdfDocument doc)
        {
            PdfDictionary nodo = doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
            return nodo == null ? Enumerable.Empty<KeyValuePair<string, PdfDictionary>>() : Foglie(nodo);
        }

        private static IEnumerable<KeyValuePair<string, PdfDictionary>> Foglie(PdfDictionary nodo)
        {
            PdfArray nomi = nodo.Elements.GetArray("/Names");
            for (int i = 0; nomi != null && i + 1 < nomi.Elements.Count; i += 2)
            {
                yield return new KeyValuePair<string, PdfDictionary>(nomi.Elements.GetString(i), nomi.Elements.GetDictionary(i + 1));
            }
            PdfArray figli = nodo.Elements.GetArray("/Kids");
            for (int i = 0; figli != null && i < figli.Elements.Count; i++)
            {
                foreach (var foglia in Foglie(figli.Elements.GetDictionary(i)))
                {
                    yield return foglia;
                }
            }
        }

        private static PdfDictionary Oggetto(PdfDocument doc)
        {
            PdfDictionary d = new PdfDictionary(doc);
            doc.Internals.AddObject(d);
            return d;
        }

        #endregion

        #region HTML

        private static string Attributo(string tag, string nome)
        {
            Match m = Regex.Match(tag, @"\b" + nome + @"\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[2].Value + m.Groups[3].Value : null;
        }

        private static byte[] Trasforma(byte[] xml, string xsltFile)
        {
            using (var reader = new StreamReader(new MemoryStream(xml), Encoding.UTF8, true))
            {
                return Encoding.UTF8.GetBytes(MilleUtils.TransformXml(reader.ReadToEnd(), xsltFile));
            }
        }

        /// <summary>L'html impaginato da LibreOffice headless ed esportato come PDF/A-parte (conformità B).</summary>
        private static byte[] HtmlToPdf(byte[] html, int parte)
        {
            // L'html si impagina in Writer.
            return MillePDF.MillePdf.Utils.LibreOfficePdf(html, "html", "--infilter=\"HTML (StarWriter)\"",
                "\"pdf:writer_pdf_Export:{\\\"SelectPdfVersion\\\":{\\\"type\\\":\\\"long\\\",\\\"value\\\":\\\"" + parte + "\\\"}}\"");
        }

        #endregion
    }
}
