// Stand-in for the maker's MillePDF render engine: PDF pages to images (PDFium through Docnet.Core), images to PDF (PDFsharp).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MillePDF
{
    public class PdfRenderEngine : IDisposable
    {
        /// <summary>The PDF that was last rendered.</summary>
        public byte[] PdfSource { get; private set; }

        /// <summary>Renders one page (1-based) of the PDF at the given resolution.</summary>
        public Image Render(byte[] pdf, string password, int dpi, PdfRenderImageFormat format, int page)
        {
            PdfSource = pdf;
            Bitmap image = Pdfium.Render(pdf, password, dpi, page, page)[0];
            if (format == PdfRenderImageFormat.Bmp)
                return image;
            var png = new MemoryStream();
            using (image)
                image.Save(png, ImageFormat.Png);
            return Image.FromStream(png);
        }

        /// <summary>One page per image, each page as large as its image at the image's resolution.</summary>
        public byte[] ConvertImgToPdf(List<byte[]> images)
        {
            using (var doc = new PdfDocument())
            {
                foreach (byte[] bytes in images)
                {
                    using (var ms = new MemoryStream(bytes))
                    using (XImage img = XImage.FromStream(ms))
                    {
                        PdfPage page = doc.AddPage();
                        page.Width = XUnit.FromPoint(img.PointWidth);
                        page.Height = XUnit.FromPoint(img.PointHeight);
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                            g.DrawImage(img, 0, 0, img.PointWidth, img.PointHeight);
                    }
                }
                using (var output = new MemoryStream())
                {
                    doc.Save(output, false);
                    return output.ToArray();
                }
            }
        }

        /// <summary>Writes the PDF as it is; the password is the one that opens it and is kept.</summary>
        public void SaveToFile(byte[] pdf, string password, string fileName)
        {
            File.WriteAllBytes(fileName, pdf);
        }

        public void Dispose()
        {
            PdfSource = null;
        }
    }
}
