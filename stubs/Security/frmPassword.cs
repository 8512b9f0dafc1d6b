// Stand-in for the maker's Elvetia.Security library: the password dialog.
using System.Drawing;
using System.Windows.Forms;

namespace Elvetia.Security
{
    public class frmPassword : Form
    {
        private readonly TextBox txtPassword;

        public frmPassword()
        {
            Text = "Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(300, 90);

            Controls.Add(new Label { Text = "Password:", Left = 10, Top = 14, Width = 70 });
            txtPassword = new TextBox { Left = 85, Top = 10, Width = 205, UseSystemPasswordChar = true };
            Controls.Add(txtPassword);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 134, Top = 52, Width = 75 };
            Button annulla = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 215, Top = 52, Width = 75 };
            Controls.Add(ok);
            Controls.Add(annulla);
            AcceptButton = ok;
            CancelButton = annulla;
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }
    }
}
