// Stand-in for the maker's ElveTia.Fo engine: XML through an XSL-FO stylesheet, laid out as PDF by Apache FOP (Debian package fop).
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace ElveTia.Fo
{
    public class FOEngine
    {
        /// <summary>Transforms the XML with the XSL-FO stylesheet and returns the PDF in Base64.</summary>
        public string RenderBase64(string xslt, string xml)
        {
            string dir = Path.Combine(Path.GetTempPath(), "fo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string fo = Path.Combine(dir, "doc.fo");
                string pdf = Path.Combine(dir, "doc.pdf");
                var transform = new XslCompiledTransform();
                using (XmlReader style = XmlReader.Create(new StringReader(xslt)))
                    transform.Load(style, new XsltSettings(true, false), new XmlUrlResolver());
                using (XmlReader input = XmlReader.Create(new StringReader(xml)))
                using (XmlWriter output = XmlWriter.Create(fo, transform.OutputSettings))
                    transform.Transform(input, output);

                var psi = new ProcessStartInfo("fop", string.Format("-q -fo \"{0}\" -pdf \"{1}\"", fo, pdf))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEndAsync();
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0 || !File.Exists(pdf))
                        throw new InvalidOperationException("fop: " + err.Trim());
                }
                return Convert.ToBase64String(File.ReadAllBytes(pdf));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
