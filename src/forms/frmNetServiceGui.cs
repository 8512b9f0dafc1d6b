/*
 * Builds a small dialog whose wording depends on type. Only enFrmNetType.sms switches to phone
 * wording; every other value shows the email wording. The OK button checks the trimmed value
 * before letting the dialog close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Beans;

namespace Elvetia.PDS.Framework.forms
{
    /// <summary>
    /// Chiede a chi mandare la ricetta: l'indirizzo email (enFrmNetType.mail) o il numero di
    /// cellulare (enFrmNetType.sms) del paziente, proposto e modificabile. Con OK il valore
    /// scritto è in email_address.
    /// </summary>
    public class frmNetServiceGui : Form
    {
        private readonly TextBox txtAddress;

        public frmNetServiceGui(string address, string title, enFrmNetType type)
        {
            bool sms = type == enFrmNetType.sms;
            Text = (sms ? "Invio SMS" : "Invio email") + " - " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 110);

            Label lbl = new Label { Text = sms ? "Numero di cellulare:" : "Indirizzo email:", Location = new Point(12, 15), AutoSize = true };
            txtAddress = new TextBox { Text = address, Location = new Point(12, 35), Width = 356 };
            Button btnOk = new Button { Text = sms ? "Invia SMS" : "Invia email", DialogResult = DialogResult.OK, Location = new Point(212, 72), Width = 75 };
            Button btnCancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(293, 72), Width = 75 };
            btnOk.Click += (s, e) =>
            {
                // For SMS any non-blank text is accepted; for email the text must pass
                // EmailAddress.IsValid.
                if (sms ? string.IsNullOrWhiteSpace(email_address) : !new EmailAddress(email_address).IsValid)
                {
                    // Resetting DialogResult to None keeps the dialog open after the warning, so
                    // the user can correct the value.
                    DialogResult = DialogResult.None;
                    MessageBox.Show(this, sms ? "Inserire il numero di cellulare." : "Inserire un indirizzo email valido.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.AddRange(new Control[] { lbl, txtAddress, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Holds the phone number in SMS mode as well. It returns the text trimmed, so " abc "
        /// comes back as "abc".
        /// </summary>
        public string email_address
        {
            get { return txtAddress.Text.Trim(); }
        }
    }
}
