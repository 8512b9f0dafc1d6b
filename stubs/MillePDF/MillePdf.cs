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
                string dir = Path.Combine(Path.GetTempPath(), "rtf-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    File.WriteAllText(Path.Combine(dir, "doc.rtf"), rtf);
                    // A profile of its own, so that a running LibreOffice does not take the job.
                    string args = string.Format("-env:UserInstallation=file://{0}/profile --headless --norestore --convert-to pdf --outdir \"{0}\" \"{0}/doc.rtf\"", dir);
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
                        return new MemoryStream(File.ReadAllBytes(pdf));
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
