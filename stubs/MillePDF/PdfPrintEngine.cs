// Stand-in for the maker's MillePDF print engine: PDF pages rasterised by PDFium (Docnet.Core) and printed through System.Drawing.Printing (CUPS under Mono).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace MillePDF
{
    public class PdfPrintEngine : IDisposable
    {
        private const int Dpi = 300;
        private List<Bitmap> _pages = new List<Bitmap>();

        /// <summary>
        /// Prints pages fromPage..toPage of the PDF on the named printer (empty = default printer).
        /// sourceRawKind -1 keeps the printer's tray. pageScaling: 0 = actual size, 1 = fit to the
        /// printable area, 2 = shrink only when larger. a4ToA5 prints the upper half of each A4
        /// page on A5 landscape.
        /// </summary>
        public void Print(string printerName, string documentName, byte[] pdf, string password, PaperSize paperSize,
            PageOrientation orientation, int sourceRawKind, int fromPage, int toPage, int pageScaling, bool a4ToA5)
        {
            Dispose();
            _pages = Pdfium.Render(pdf, password, Dpi, fromPage, toPage);
            if (a4ToA5)
            {
                paperSize = PaperSize.A5;
                orientation = PageOrientation.Landscape;
            }

            using (var doc = new PrintDocument())
            {
                doc.DocumentName = documentName;
                if (!string.IsNullOrEmpty(printerName))
                    doc.PrinterSettings.PrinterName = printerName;
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidPrinterException(doc.PrinterSettings);

                PageSettings ps = doc.DefaultPageSettings;
                ps.Landscape = orientation == PageOrientation.Landscape;
                PaperKind kind = paperSize == PaperSize.A5 ? PaperKind.A5 : PaperKind.A4;
                // Mono lists CUPS sizes as Custom kinds named after the paper.
                System.Drawing.Printing.PaperSize paper = doc.PrinterSettings.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
                    .FirstOrDefault(p => p.Kind == kind || p.PaperName == kind.ToString());
                if (paper != null)
                    ps.PaperSize = paper;
                if (sourceRawKind >= 0)
                {
                    PaperSource source = doc.PrinterSettings.PaperSources.Cast<PaperSource>().FirstOrDefault(s => s.RawKind == sourceRawKind);
                    if (source != null)
                        ps.PaperSource = source;
                }

                int index = 0;
                doc.PrintPage += (sender, e) =>
                {
                    Bitmap page = _pages[index];
                    RectangleF part = new RectangleF(0, 0, page.Width, a4ToA5 ? page.Height / 2f : page.Height);
                    // Hundredths of an inch, the unit of the printer's Graphics.
                    SizeF size = new SizeF(part.Width * 100f / Dpi, part.Height * 100f / Dpi);
                    // Mono gives no printable area: the whole page is used then.
                    RectangleF area = e.PageSettings.PrintableArea;
                    SizeF room = area.IsEmpty ? e.PageBounds.Size : e.PageSettings.Landscape ? new SizeF(area.Height, area.Width) : area.Size;
                    float scale = Math.Min(room.Width / size.Width, room.Height / size.Height);
                    if (pageScaling == 0 || (pageScaling == 2 && scale > 1f))
                        scale = 1f;
                    e.Graphics.DrawImage(page, new RectangleF(0, 0, size.Width * scale, size.Height * scale), part, GraphicsUnit.Pixel);
                    e.HasMorePages = ++index < _pages.Count;
                };
                doc.Print();
            }
        }

        public void Dispose()
        {
            foreach (Bitmap page in _pages)
                page.Dispose();
            _pages.Clear();
        }
    }
}
