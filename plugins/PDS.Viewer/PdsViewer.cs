using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elvetia.PDS.Contract;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;

namespace Elvetia.PDS.Framework
{
    /// <summary>
    /// Il visualizzatore dei documenti (CDA, referti, html): mostra il testo del documento, trasformato
    /// prima col foglio xsl se dato, in una finestra con i pulsanti richiesti. Restituisce il pulsante
    /// scelto: "DELETE", "PRINT", il testo di un pulsante personalizzato, o "" se la finestra si chiude.
    /// </summary>
    public class PdsViewer : IPdsViewer
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PdsViewer));

        public string PdsPreview(string data, string type, bool deleteButton, string xsl, bool printButton, string customButton1, string customButton2, string customButton3)
        {
            string documento = string.IsNullOrEmpty(xsl) ? data : MilleUtils.TransformXml(data, xsl);
            logger.Info("Visualizzazione documento " + type);
            using (Form form = new Form { Text = "Visualizzazione documento " + type, Size = new Size(800, 600), StartPosition = FormStartPosition.CenterScreen })
            {
                var testo = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10), Text = Testo(documento) };
                var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
                string scelta = string.Empty;
                void Pulsante(string testoPulsante, string valore)
                {
                    var bottone = new Button { Text = testoPulsante, AutoSize = true };
                    bottone.Click += (s, e) => { scelta = valore; form.Close(); };
                    pulsanti.Controls.Add(bottone);
                }
                Pulsante("Chiudi", string.Empty);
                foreach (string custom in new[] { customButton3, customButton2, customButton1 }.Where(c => !string.IsNullOrEmpty(c)))
                {
                    Pulsante(custom, custom);
                }
                if (printButton)
                {
                    Pulsante("Stampa", "PRINT");
                }
                if (deleteButton)
                {
                    Pulsante("Elimina", "DELETE");
                }
                form.Shown += (s, e) => testo.Select(0, 0);
                form.Controls.Add(testo);
                form.Controls.Add(pulsanti);
                form.ShowDialog();
                return scelta;
            }
        }

        /// <summary>Il testo del documento xml o html: una riga per blocco, celle separate da tabulazioni.</summary>
        private static string Testo(string documento)
        {
            string t = Regex.Replace(documento ?? string.Empty, @"<(script|style)\b.*?</\1\s*>|<!--.*?-->|<\?.*?\?>|<!DOCTYPE[^>]*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, @"</t[dh]\s*>", "\t", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<br\s*/?>|</(p|div|tr|li|h\d|title|caption|paragraph|section|table|component|recordTarget|author|name|addr)\s*>", "\n", RegexOptions.IgnoreCase);
            t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", " "));
            return string.Join(Environment.NewLine, t.Split('\n').Select(r => Regex.Replace(r, @" {2,}", " ").Trim()).Where(r => r.Length > 0));
        }
    }
}
