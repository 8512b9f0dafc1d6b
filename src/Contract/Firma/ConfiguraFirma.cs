/*
 * Shows a dialog that loads the stored remote-signature username, password and PIN into three text
 * boxes. When the dialog is closed with Salva, it writes them back through
 * EncryptedCredentialsWrapper. Loading and saving use the same service id, an empty holder code
 * and the same username suffix, so both address the same entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Beans;

namespace Elvetia.PDS.Contract.Firma
{
    /// <summary>
    /// Le credenziali della firma remota con cui il medico firma le ricette bianche (fascia C)
    /// mandate per email: utente, password e PIN, salvati cifrati per l'utente Millewin
    /// (EncryptedCredentialsWrapper, servizio "FIRMA_FASCIA_C").
    /// </summary>
    public class ConfiguraFirma : Form
    {
        private const string CredentialsId = "FIRMA_FASCIA_C";
        /// <summary>
        /// The username is stored under the field "username_uid"; a different suffix would address
        /// a different entry.
        /// </summary>
        private const string UsernameSuffix = "_uid";

        private readonly User _user;
        private readonly TextBox txtUsername, txtPassword, txtPin;

        /// <param name="userId">L'utente Millewin (IdStr).</param>
        public ConfiguraFirma(string userId)
        {
            _user = new User { IdMw = IdMwUser.GetIdMw(userId) };

            Text = "Configura firma Fascia C";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(330, 160);

            // A '\0' PasswordChar shows the username as plain text, while the password and PIN are
            // masked.
            txtUsername = Campo("Utente firma remota:", 15, '\0');
            txtPassword = Campo("Password:", 45, '*');
            txtPin = Campo("PIN:", 75, '*');
            Button btnOk = new Button { Text = "Salva", DialogResult = DialogResult.OK, Location = new Point(162, 118), Width = 75 };
            Button btnCancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Location = new Point(243, 118), Width = 75 };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
            // cert is required by the signature but always comes back null. A locked password
            // loads as empty text.
            Credenziali c = EncryptedCredentialsWrapper.GetCredenziali(CredentialsId, true, string.Empty, _user, out cert, UsernameSuffix);
            txtUsername.Text = c.Username;
            txtPassword.Text = c.Password;
            txtPin.Text = c.Pincode;

            FormClosing += (s, e) =>
            {
                // DialogResult is OK only when Salva is clicked or Enter triggers the
                // AcceptButton; Annulla or Esc save nothing.
                if (DialogResult == DialogResult.OK)
                {
                    // Only the username is trimmed. Saving an unchanged password keeps its renewal
                    // date.
                    Credenziali nuove = new Credenziali { Username = txtUsername.Text.Trim(), Password = txtPassword.Text, Pincode = txtPin.Text };
                    EncryptedCredentialsWrapper.SetCredenziali(CredentialsId, true, string.Empty, _user, nuove, UsernameSuffix);
                }
            };
        }

        private TextBox Campo(string etichetta, int y, char passwordChar)
        {
            Controls.Add(new Label { Text = etichetta, Location = new Point(12, y + 3), AutoSize = true });
            // Labels sit 3 pixels lower so they line up with the box text. The boxes span x 140 to
            // 318, the same right edge as Annulla (243 + 75).
            TextBox t = new TextBox { Location = new Point(140, y), Width = 178, PasswordChar = passwordChar };
            Controls.Add(t);
            return t;
        }
    }
}
