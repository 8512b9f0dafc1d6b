// Stand-in for the maker's MillePDF rasteriser: PDF pages rendered by PDFium through the NuGet package Docnet.Core.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace MillePDF
{
    internal static class Pdfium
    {
        private static readonly object _lock = new object();

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        // The library beside the program is loaded first, so that Docnet.Core finds it even when its
        // assembly runs from a shadow copy (as under the test runner).
        static Pdfium()
        {
            string so = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpdfium.so");
            if (File.Exists(so))
                dlopen(so, 0x102); // RTLD_NOW | RTLD_GLOBAL
        }

        /// <summary>Pages first..last (1-based; last 0 = to the end) at dpi, on a white background.</summary>
        internal static List<Bitmap> Render(byte[] pdf, string password, int dpi, int first, int last)
        {
            var pages = new List<Bitmap>();
            // PDFium is not thread-safe.
            lock (_lock)
            {
                using (IDocReader doc = DocLib.Instance.GetDocReader(pdf, string.IsNullOrEmpty(password) ? null : password, new PageDimensions(dpi / 72.0)))
                {
                    int end = last > 0 ? Math.Min(last, doc.GetPageCount()) : doc.GetPageCount();
                    for (int i = Math.Max(first, 1) - 1; i < end; i++)
                    {
                        using (IPageReader page = doc.GetPageReader(i))
                            pages.Add(ToBitmap(page.GetImage(), page.GetPageWidth(), page.GetPageHeight(), dpi));
                    }
                }
            }
            return pages;
        }

        private static Bitmap ToBitmap(byte[] bgra, int width, int height, int dpi)
        {
            using (var raw = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                BitmapData data = raw.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                raw.UnlockBits(data);

                var page = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                page.SetResolution(dpi, dpi);
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.DrawImageUnscaled(raw, 0, 0);
                }
                return page;
            }
        }
    }
}
