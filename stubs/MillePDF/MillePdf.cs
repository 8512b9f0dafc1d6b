// Stand-in for the maker's MillePDF library: RTF laid out as PDF by LibreOffice headless (Debian package libreoffice-writer-nogui), stream helpers.
using System;
using System.Diagnostics;
using System.IO;

namespace MillePDF
{
    public static class MillePdf
    {
        public static class Utils
        {
            /// <summary>The RTF document laid out as a PDF, read from the start.</summary>
            public static Stream RtfToPdfStream(string rtf)
            {
                return new MemoryStream(LibreOfficePdf(System.Text.Encoding.UTF8.GetBytes(rtf), "rtf", "", "pdf"));
            }

            /// <summary>
            /// The document (extension ext) laid out by LibreOffice headless and exported as PDF with the
            /// given conversion (e.g. "pdf" or a writer_pdf_Export with options); infilter picks the import filter.
            /// </summary>
            internal static byte[] LibreOfficePdf(byte[] document, string ext, string infilter, string conversion)
            {
                string dir = Path.Combine(Path.GetTempPath(), "soffice-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    File.WriteAllBytes(Path.Combine(dir, "doc." + ext), document);
                    // A profile of its own, so that a running LibreOffice does not take the job.
                    string args = string.Format("-env:UserInstallation=file://{0}/profile --headless --norestore {1} --convert-to {2} --outdir \"{0}\" \"{0}/doc.{3}\"", dir, infilter, conversion, ext);
                    var psi = new ProcessStartInfo("soffice", args)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (Process p = Process.Start(psi))
                    {
                        p.StandardOutput.ReadToEndAsync();
                        string err = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        string pdf = Path.Combine(dir, "doc.pdf");
                        if (!File.Exists(pdf))
                            throw new InvalidOperationException("soffice: " + err.Trim());
                        return File.ReadAllBytes(pdf);
                    }
                }
                finally
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }

            /// <summary>All the bytes of the stream from its start.</summary>
            public static byte[] StreamToByteArray(Stream stream)
            {
                if (stream.CanSeek)
                    stream.Position = 0;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
