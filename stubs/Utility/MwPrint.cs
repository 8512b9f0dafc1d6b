// Stand-in for the maker's Millewin print class: a queue row's print buffer printed through System.Drawing.Printing (CUPS under Mono).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MillePDF;

namespace Utility
{
    public class MwPrint : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(MwPrint));
        private readonly IMillewin _millewin;

        public MwPrint(IMillewin millewin)
        {
            _millewin = millewin;
        }

        /// <summary>The printer's paper source with that name; RawKind -1 when the printer has none such.</summary>
        public static PaperSource GetPaperSourceFromName(string printerName, string sourceName)
        {
            var settings = new PrinterSettings();
            if (!string.IsNullOrEmpty(printerName))
                settings.PrinterName = printerName;
            return settings.PaperSources.Cast<PaperSource>().FirstOrDefault(s => string.Equals(s.SourceName, sourceName, StringComparison.OrdinalIgnoreCase))
                ?? new PaperSource { SourceName = sourceName, RawKind = -1 };
        }

        /// <summary>The payload of a &lt;printStream&gt; buffer; any other buffer as it is.</summary>
        public static string GetPrintStreamValue(string printBuffer)
        {
            return GenericUtils.GetPrintStream(printBuffer).Value;
        }

        /// <summary>
        /// Prints the row's print buffer: "RTF" + Base64 as a laid-out document, otherwise the
        /// Millewin FONT/TESTO lines on the prescription form. The printer is the one given, else
        /// Millewin's white (fascia C) printer for a non-SSN row and its red (TAR) printer otherwise.
        /// </summary>
        public void Print(QueueRow row, bool bianca, bool selezionaStampante, bool stampaDiretta, string stampante)
        {
            string buffer = GetPrintStreamValue(row.PrintBuffer);
            string printer = !string.IsNullOrEmpty(stampante) ? stampante
                : _millewin.GetOpzione(TipoOpzione.Sessione, bianca ? @"STAMPANTI\fasciac" : @"STAMPANTI\TAR");
            logger.InfoFormat("Stampa della prescrizione {0} su '{1}'", row.Id, printer);

            if (buffer.StartsWith("RTF"))
            {
                byte[] pdf = MillePdf.Utils.StreamToByteArray(MillePdf.Utils.RtfToPdfStream(buffer.Substring(3).DecodeFrom64()));
                using (var engine = new PdfPrintEngine())
                    engine.Print(printer, row.Id, pdf, "", MillePDF.PaperSize.A4, PageOrientation.Portrait, -1, 1, 0, 2, false);
                return;
            }

            using (var doc = new PrintDocument())
            {
                doc.DocumentName = row.Id;
                if (!string.IsNullOrEmpty(printer))
                    doc.PrinterSettings.PrinterName = printer;
                if (selezionaStampante)
                {
                    using (var dialog = new PrintDialog { Document = doc, UseEXDialog = true })
                        if (dialog.ShowDialog() != DialogResult.OK)
                            return;
                }
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidPrinterException(doc.PrinterSettings);

                bool maiGrassetto = _millewin.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\stampa_mai_grassetto") == "1";
                // Margins of the printer in millimetres, kept by Millewin per printer.
                string opzione = ("stampanti\\" + doc.PrinterSettings.PrinterName + "\\formato_interno_").Replace("\\\\", "\\");
                float ml = Millimetri(_millewin.GetOpzione(TipoOpzione.Sessione, opzione + "ML"));
                float mt = Millimetri(_millewin.GetOpzione(TipoOpzione.Sessione, opzione + "MT"));
                doc.PrintPage += (sender, e) =>
                {
                    e.Graphics.TranslateTransform(ml / 25.4f * 100f, mt / 25.4f * 100f);
                    DrawPrintBuffer(e.Graphics, buffer, maiGrassetto);
                };

                if (stampaDiretta)
                {
                    doc.Print();
                }
                else
                {
                    using (var preview = new PrintPreviewDialog { Document = doc })
                        preview.ShowDialog();
                }
            }
        }

        private static float Millimetri(string value)
        {
            float mm;
            return float.TryParse((value ?? "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out mm) ? mm : 0f;
        }

        /// <summary>
        /// Millewin's print lines in hundredths of an inch: FONT|?|hex name|size|weight and
        /// TESTO|x|y|spacing|max width|?|font index|hex text.
        /// </summary>
        private static void DrawPrintBuffer(Graphics g, string buffer, bool maiGrassetto)
        {
            var fonts = new List<Font>();
            using (var reader = new StringReader(buffer))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] f = line.Split('|');
                    if (f[0] == "FONT")
                    {
                        bool bold = !maiGrassetto && int.Parse(f[4]) > 400;
                        fonts.Add(new Font(f[2].HexToString(), Math.Abs(float.Parse(f[3], CultureInfo.InvariantCulture)), bold ? FontStyle.Bold : FontStyle.Regular));
                    }
                    else if (f[0] == "TESTO")
                    {
                        float x = int.Parse(f[1]), y = int.Parse(f[2]), width = int.Parse(f[4]);
                        int spacing = int.Parse(f[3]), index = int.Parse(f[6]);
                        string text = f[7].HexToString();
                        if (spacing != 0)
                        {
                            foreach (char c in text)
                            {
                                g.DrawString(c.ToString(), fonts[index], Brushes.Black, x, y);
                                x += spacing / 25.4f;
                            }
                            continue;
                        }
                        // A text wider than its room shrinks its font in half points.
                        while (width > 0 && g.MeasureString(text, fonts[index]).Width > width && fonts[index].Size > 1f)
                            fonts[index] = new Font(fonts[index].FontFamily, fonts[index].Size - 0.5f, fonts[index].Style);
                        g.DrawString(text, fonts[index], Brushes.Black, x, y);
                    }
                }
            }
            foreach (Font font in fonts)
                font.Dispose();
        }

        public void Dispose()
        {
        }
    }
}
