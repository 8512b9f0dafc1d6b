// Stand-in for the maker's MilleCommons PDF/A tools (PdfUtils); the PDF/A conversions are a job of their own (P18).
using System;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class PdfUtils
    {
        /// <summary>Converte un PDF in PDF/A-3.</summary>
        public static byte[] PdfToPdfA3Converter(byte[] pdf)
        {
            throw new NotImplementedException();
        }

        /// <summary>Contenuto (base64) di ogni allegato del PDF/A.</summary>
        public static string[] PdfA3_ExtractEmbeddedFiles(byte[] pdf)
        {
            throw new NotImplementedException();
        }

        /// <summary>PDF/A-3 con gli allegati dati (nome, descrizione, contenuto base64).</summary>
        public static byte[] PdfA3_InjectEmbeddedFiles(byte[] pdf, (string name, string desc, string base64)[] files)
        {
            throw new NotImplementedException();
        }

        /// <summary>PDF/A-3 da un html completo (immagini data-uri, css e javascript esterni).</summary>
        public static byte[] HtmlToPdfA3(byte[] html)
        {
            throw new NotImplementedException();
        }

        /// <summary>PDF/A-3 dall'html che il foglio xslt produce dall'xml.</summary>
        public static byte[] XmlToPdfA3(byte[] xml, string xsltFile)
        {
            throw new NotImplementedException();
        }

        /// <summary>PDF/A-2 da un html completo (immagini data-uri, css e javascript inline).</summary>
        public static byte[] HtmlToPdfA2(byte[] html)
        {
            throw new NotImplementedException();
        }

        /// <summary>PDF/A-2 dall'html che il foglio xslt produce dall'xml.</summary>
        public static byte[] XmlToPdfA2(byte[] xml, string xsltFile)
        {
            throw new NotImplementedException();
        }
    }
}
