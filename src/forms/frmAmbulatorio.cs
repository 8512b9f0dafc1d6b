/*
 * Lists the printer configurations found as XML files under PDS\Ambulatori, resolved from the
 * current directory, and lets the user pick one. Files are read in case-insensitive name order.
 * The files list and the list box grow together, so list index i always names files[i]. The choice
 * is written only when the dialog closes with OK and a selected row, and then every listed file is
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Elvetia.PDS.Contract;
using log4net;

namespace Elvetia.PDS.Framework.forms
{
    /// <summary>
    /// Scelta dell'ambulatorio in cui si lavora, tra le configurazioni stampanti di PDS\Ambulatori.
    /// Con OK l'ambulatorio scelto diventa quello in uso (InUso nel suo file, tolto dagli altri) e
    /// le sue stampanti quelle correnti.
    /// </summary>
    public class frmAmbulatorio : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(frmAmbulatorio));

        private readonly ListBox lstAmbulatori;
        private readonly List<string> files = new List<string>();

        public frmAmbulatorio()
        {
            Text = "Ambulatorio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(320, 250);

            Label lbl = new Label { Text = "In quale ambulatorio si trova?", Location = new Point(12, 12), AutoSize = true };
            lstAmbulatori = new ListBox { Location = new Point(12, 34), Size = new Size(296, 168), IntegralHeight = false };
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 212), Width = 75 };
            Button btnCancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(233, 212), Width = 75 };
            Controls.AddRange(new Control[] { lbl, lstAmbulatori, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            string[] nomi = Directory.GetFiles(Path.Combine("PDS", "Ambulatori"), "*.xml");
            Array.Sort(nomi, StringComparer.OrdinalIgnoreCase);
            foreach (string file in nomi)
            {
                try
                {
                    // A file that fails to read or parse is logged and left out of both lists,
                    // which keeps their indexes aligned.
                    PrintersInfo pi = PrintersInfo.Deserialize(File.ReadAllText(file));
                    files.Add(file);
                    // The label is the Ambulatorio name, or the file name without .xml when that
                    // name is empty.
                    lstAmbulatori.Items.Add(string.IsNullOrEmpty(pi.Ambulatorio) ? Path.GetFileNameWithoutExtension(file) : pi.Ambulatorio);
                    if (pi.InUso)
                    {
                        // Preselects the file marked in use. If several are marked, the last one
                        // in name order wins.
                        lstAmbulatori.SelectedIndex = lstAmbulatori.Items.Count - 1;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Configurazione stampanti illeggibile: " + file, ex);
                }
            }
            // Setting DialogResult on a modal form closes it, so a double-click on an entry acts
            // like OK.
            lstAmbulatori.DoubleClick += (s, e) => { if (lstAmbulatori.SelectedIndex >= 0) { DialogResult = DialogResult.OK; } };
            FormClosing += (s, e) =>
            {
                // OK without a selection closes the dialog without changing any file.
                if (DialogResult == DialogResult.OK && lstAmbulatori.SelectedIndex >= 0)
                {
                    ImpostaInUso(files[lstAmbulatori.SelectedIndex]);
                }
            };
        }

        private void ImpostaInUso(string scelto)
        {
            foreach (string file in files)
            {
                // Each file is read again and saved with InUso true for the chosen one and false
                // for all the others.
                PrintersInfo pi = PrintersInfo.Deserialize(File.ReadAllText(file));
                pi.InUso = file == scelto;
                pi.SaveXml(file);
                if (pi.InUso)
                {
                    // GlobalsPds.PrinterSettings now points at the object just saved for the
                    // chosen file.
                    GlobalsPds.PrinterSettings = pi;
                }
            }
        }
    }
}
