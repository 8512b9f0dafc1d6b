// Stand-in for the maker's MilleCommons TopMostMessageBox: MessageBox and input box shown above every other window.
using System.Drawing;
using System.Windows.Forms;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string text)
        {
            return Show(text, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption)
        {
            return Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form owner = CreaProprietario())
            {
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
        }

        /// <summary>
        /// Chiede un testo all'utente. Rende il testo inserito, o stringa vuota se annullato.
        /// </summary>
        /// <param name="prompt">domanda</param>
        /// <param name="caption">titolo</param>
        /// <param name="buttons">OK (solo conferma) oppure OKCancel</param>
        /// <param name="defaultText">testo iniziale</param>
        /// <param name="description">nota sotto la domanda (vuota: nessuna)</param>
        /// <param name="maxLength">lunghezza massima (≤ 0: nessun limite)</param>
        /// <param name="multiline">casella di più righe</param>
        /// <param name="passwordChar">carattere di mascheratura (vuoto: '*')</param>
        /// <param name="password">testo mascherato</param>
        public static string ShowInputBox(string prompt, string caption, MessageBoxButtons buttons, string defaultText, string description, int maxLength, bool multiline, string passwordChar, bool password)
        {
            using (Form owner = CreaProprietario())
            using (Form form = new Form())
            {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.TopMost = true;
                form.ClientSize = new Size(400, multiline ? 200 : 120);

                Label label = new Label { Text = prompt, Left = 10, Top = 10, Width = 380, AutoSize = false, Height = 18 };
                form.Controls.Add(label);
                int top = 32;
                if (!string.IsNullOrEmpty(description))
                {
                    form.Controls.Add(new Label { Text = description, Left = 10, Top = top, Width = 380, Height = 18 });
                    top += 22;
                    form.ClientSize = new Size(400, form.ClientSize.Height + 22);
                }

                TextBox textBox = new TextBox { Text = defaultText ?? string.Empty, Left = 10, Top = top, Width = 380, Multiline = multiline };
                if (multiline)
                {
                    textBox.Height = 100;
                    textBox.ScrollBars = ScrollBars.Vertical;
                }
                if (maxLength > 0)
                {
                    textBox.MaxLength = maxLength;
                }
                if (password)
                {
                    textBox.PasswordChar = string.IsNullOrEmpty(passwordChar) ? '*' : passwordChar[0];
                }
                form.Controls.Add(textBox);

                int buttonsTop = textBox.Bottom + 10;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 230, Top = buttonsTop, Width = 75 };
                form.Controls.Add(ok);
                form.AcceptButton = multiline ? null : ok;
                if (buttons == MessageBoxButtons.OKCancel)
                {
                    Button cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 315, Top = buttonsTop, Width = 75 };
                    form.Controls.Add(cancel);
                    form.CancelButton = cancel;
                }
                else
                {
                    ok.Left = 315;
                }
                form.ClientSize = new Size(400, buttonsTop + 35);

                return form.ShowDialog(owner) == DialogResult.OK ? textBox.Text : string.Empty;
            }
        }

        // Finestra invisibile in primo piano che fa da proprietaria, così il messaggio resta sopra le altre.
        private static Form CreaProprietario()
        {
            Form owner = new Form
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
                Size = new Size(1, 1)
            };
            owner.Show();
            return owner;
        }
    }
}
