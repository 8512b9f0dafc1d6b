/*
 * Edits a document's visibility as a pipe-separated string: a confidentiality letter (N, R or V)
 * followed by optional P97, P98 and P99 codes. The constructor parses the incoming string into
 * radio buttons and check boxes. Invia rebuilds the string into RetValue and closes with OK, while
 * Annulla closes with Cancel. When the input already holds P99, isCheckedOnFSE locks the P99 box
 * and silences its warning, and choosing V forces P99 on.
 */
using Eu.Teltaza.MilleCommons.Utility;
using System;
using System.Windows.Forms;

namespace Elvetia.PDS.Framework.forms
{
    public class frmVisibilitaDocumento : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnInvia;
        private GroupBox grbRiservatezza;
        private GroupBox grbOscuramento;
        private RadioButton rdbMaggiorTutela;
        private RadioButton rdbRiservato;
        private RadioButton rdbNormale;
        private CheckBox chkP98;
        private CheckBox chkP97;
        private CheckBox chkP99;
        private Button btnAnnulla;
        private const string MSG_P99 = "il livello di oscuramento P99, se impostato, potrà essere rimosso solo dal paziente";

        public string RetValue { get; set; }
        /// <summary>
        /// True only when the incoming value contains P99; from then on P99 stays checked and
        /// disabled whatever radio is chosen.
        /// </summary>
        public bool isCheckedOnFSE { get; private set; }

        public frmVisibilitaDocumento(string value, bool updateRiservatezza)
        {
            InitializeComponent();
            this.ControlBox = false;
            if (String.IsNullOrEmpty(value))
            {
                this.rdbNormale.Checked = true;
            }
            else
            {
                // Example: "R|P97|P99" splits to ["R","P97","P99"], checking Riservato and P97,
                // and checking and locking P99. Unknown tokens are skipped, and a first token
                // other than N, R or V leaves no radio checked.
                var currentValue = value.Split('|');
                if (currentValue.Length > 0)
                {
                    var riservatezza = currentValue[0];

                    #region Riservatezza

                    switch (riservatezza)
                    {
                        case "N":
                            this.rdbNormale.Checked = true;
                            break;
                        case "R":
                            this.rdbRiservato.Checked = true;
                            break;
                        case "V":
                            // Checking V runs rdbMaggiorTutela_CheckedChanged, which forces P99
                            // on; detaching the P99 handler meanwhile keeps the warning box from
                            // appearing while the form is still being built.
                            chkP99.CheckedChanged -= ChkP99_CheckedChanged;
                            this.rdbMaggiorTutela.Checked = true;
                            chkP99.CheckedChanged += ChkP99_CheckedChanged;
                            break;
                    }

                    #endregion

                    for (int i = 1; i < currentValue.Length; i++)
                    {
                        var oscuramento = currentValue[i];

                        switch (oscuramento)
                        {
                            case "P97":
                                this.chkP97.Checked = true;
                                continue;
                            case "P98":
                                this.chkP98.Checked = true;
                                continue;
                            case "P99":
                                // The flag is set before Checked so that ChkP99_CheckedChanged
                                // sees it and shows no warning.
                                this.isCheckedOnFSE = true;
                                this.chkP99.Checked = true;
                                this.chkP99.Enabled = false;
                                continue;
                        }
                    }
                }
            }

            this.grbRiservatezza.Enabled = updateRiservatezza;
            // The caption gets " ()" when updateRiservatezza is true and " (non modificabile)"
            // when it is false.
            this.grbRiservatezza.Text += " (" + (updateRiservatezza ? String.Empty : "non modificabile") + ")";

            this.Text = this.Text + " - " + (updateRiservatezza ? "Invio" : "Modifica oscuramento");
        }

        private void rdbMaggiorTutela_CheckedChanged(object sender, EventArgs e)
        {
            // Example: input "N", user picks V, so P99 becomes checked and disabled; the user then
            // picks R, so P99 is enabled again and unchecked, unless P99 came from the input.
            chkP99.Enabled = !isCheckedOnFSE && !rdbMaggiorTutela.Checked;
            chkP99.Checked = isCheckedOnFSE || rdbMaggiorTutela.Checked;
        }

        private void btnAnnulla_Click(object sender, EventArgs e)
        {
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Close();
        }

        private void btnInvia_Click(object sender, EventArgs e)
        {
            #region Riservatezza

            // RetValue is only reset when a radio is checked; otherwise the codes append to its
            // previous value, so null gives e.g. "|P97".
            if (this.rdbNormale.Checked)
            {
                this.RetValue = "N";
            }

            else if (this.rdbRiservato.Checked)
            {
                this.RetValue = "R";
            }

            else if (this.rdbMaggiorTutela.Checked)
            {
                this.RetValue = "V";
            }

            #endregion

            #region Oscuramento

            // Codes are appended in the fixed order P97, P98, P99, the same form the constructor
            // parses, e.g. "V|P98|P99".
            if (this.chkP97.Checked)
            {
                this.RetValue += "|P97";
            }
            if (this.chkP98.Checked)
            {
                this.RetValue += "|P98";
            }
            if (this.chkP99.Checked)
            {
                this.RetValue += "|P99";
            }

            #endregion

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ChkP99_CheckedChanged(object sender, EventArgs e)
        {
            // The warning appears only for a P99 newly set in this dialog, not one loaded from the
            // input.
            if (((CheckBox)sender).Checked && !isCheckedOnFSE)
            {
                TopMostMessageBox.Show("ATTENZIONE: " + MSG_P99, "ATTENZIONE");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the CheckedChanged handlers of rdbMaggiorTutela and chkP99, so they already fire
        /// when the constructor sets Checked after this call.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnInvia = new System.Windows.Forms.Button();
            this.grbRiservatezza = new System.Windows.Forms.GroupBox();
            this.rdbMaggiorTutela = new System.Windows.Forms.RadioButton();
            this.rdbRiservato = new System.Windows.Forms.RadioButton();
            this.rdbNormale = new System.Windows.Forms.RadioButton();
            this.grbOscuramento = new System.Windows.Forms.GroupBox();
            this.chkP98 = new System.Windows.Forms.CheckBox();
            this.chkP97 = new System.Windows.Forms.CheckBox();
            this.chkP99 = new System.Windows.Forms.CheckBox();
            this.btnAnnulla = new System.Windows.Forms.Button();
            this.grbRiservatezza.SuspendLayout();
            this.grbOscuramento.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnInvia
            // 
            this.btnInvia.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnInvia.Location = new System.Drawing.Point(278, 234);
            this.btnInvia.Name = "btnInvia";
            this.btnInvia.Size = new System.Drawing.Size(75, 23);
            this.btnInvia.TabIndex = 43;
            this.btnInvia.Text = "Invia";
            this.btnInvia.UseVisualStyleBackColor = true;
            this.btnInvia.Click += new System.EventHandler(this.btnInvia_Click);
            // 
            // grbRiservatezza
            // 
            this.grbRiservatezza.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grbRiservatezza.Controls.Add(this.rdbMaggiorTutela);
            this.grbRiservatezza.Controls.Add(this.rdbRiservato);
            this.grbRiservatezza.Controls.Add(this.rdbNormale);
            this.grbRiservatezza.Location = new System.Drawing.Point(8, 20);
            this.grbRiservatezza.Name = "grbRiservatezza";
            this.grbRiservatezza.Size = new System.Drawing.Size(426, 101);
            this.grbRiservatezza.TabIndex = 45;
            this.grbRiservatezza.TabStop = false;
            this.grbRiservatezza.Text = "Livello di riservatezza";
            // 
            // rdbMaggiorTutela
            // 
            this.rdbMaggiorTutela.AutoSize = true;
            this.rdbMaggiorTutela.Location = new System.Drawing.Point(6, 65);
            this.rdbMaggiorTutela.Name = "rdbMaggiorTutela";
            this.rdbMaggiorTutela.Size = new System.Drawing.Size(373, 17);
            this.rdbMaggiorTutela.TabIndex = 2;
            this.rdbMaggiorTutela.TabStop = true;
            this.rdbMaggiorTutela.Text = "Maggiore tutela (V) - Dati che richiedono anonimato o riservatezza elevata";
            this.rdbMaggiorTutela.UseVisualStyleBackColor = true;
            this.rdbMaggiorTutela.CheckedChanged += new System.EventHandler(this.rdbMaggiorTutela_CheckedChanged);
            // 
            // rdbRiservato
            // 
            this.rdbRiservato.AutoSize = true;
            this.rdbRiservato.Location = new System.Drawing.Point(6, 42);
            this.rdbRiservato.Name = "rdbRiservato";
            this.rdbRiservato.Size = new System.Drawing.Size(229, 17);
            this.rdbRiservato.TabIndex = 1;
            this.rdbRiservato.TabStop = true;
            this.rdbRiservato.Text = "Riservato (R) - Dati fortemente confidenziali";
            this.rdbRiservato.UseVisualStyleBackColor = true;
            // 
            // rdbNormale
            // 
            this.rdbNormale.AutoSize = true;
            this.rdbNormale.Location = new System.Drawing.Point(6, 19);
            this.rdbNormale.Name = "rdbNormale";
            this.rdbNormale.Size = new System.Drawing.Size(313, 17);
            this.rdbNormale.TabIndex = 0;
            this.rdbNormale.TabStop = true;
            this.rdbNormale.Text = "Normale (N) - Dati sanitari generici, senza restrizioni particolari";
            this.rdbNormale.UseVisualStyleBackColor = true;
            // 
            // grbOscuramento
            // 
            this.grbOscuramento.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grbOscuramento.Controls.Add(this.chkP98);
            this.grbOscuramento.Controls.Add(this.chkP97);
            this.grbOscuramento.Controls.Add(this.chkP99);
            this.grbOscuramento.Location = new System.Drawing.Point(8, 127);
            this.grbOscuramento.Name = "grbOscuramento";
            this.grbOscuramento.Size = new System.Drawing.Size(426, 101);
            this.grbOscuramento.TabIndex = 46;
            this.grbOscuramento.TabStop = false;
            this.grbOscuramento.Text = "Livello di oscuramento";
            // 
            // chkP98
            // 
            this.chkP98.AutoSize = true;
            this.chkP98.Location = new System.Drawing.Point(6, 42);
            this.chkP98.Name = "chkP98";
            this.chkP98.Size = new System.Drawing.Size(230, 17);
            this.chkP98.TabIndex = 2;
            this.chkP98.Text = "P98 - Oscura temporaneamente al paziente";
            this.chkP98.UseVisualStyleBackColor = true;
            // 
            // chkP97
            // 
            this.chkP97.AutoSize = true;
            this.chkP97.Location = new System.Drawing.Point(6, 19);
            this.chkP97.Name = "chkP97";
            this.chkP97.Size = new System.Drawing.Size(258, 17);
            this.chkP97.TabIndex = 1;
            this.chkP97.Text = "P97 - Oscura ai genitori/tutori del paziente minore";
            this.chkP97.UseVisualStyleBackColor = true;
            // 
            // chkP99
            // 
            this.chkP99.AutoSize = true;
            this.chkP99.Location = new System.Drawing.Point(6, 65);
            this.chkP99.Name = "chkP99";
            this.chkP99.Size = new System.Drawing.Size(405, 17);
            this.chkP99.TabIndex = 0;
            this.chkP99.Text = "P99 - Oscura completamente su richiesta del paziente o per tutela dell\'anonimato";
            this.chkP99.UseVisualStyleBackColor = true;
            this.chkP99.CheckedChanged += new System.EventHandler(this.ChkP99_CheckedChanged);
            // 
            // btnAnnulla
            // 
            this.btnAnnulla.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAnnulla.Location = new System.Drawing.Point(359, 234);
            this.btnAnnulla.Name = "btnAnnulla";
            this.btnAnnulla.Size = new System.Drawing.Size(75, 23);
            this.btnAnnulla.TabIndex = 47;
            this.btnAnnulla.Text = "Annulla";
            this.btnAnnulla.UseVisualStyleBackColor = true;
            this.btnAnnulla.Click += new System.EventHandler(this.btnAnnulla_Click);
            // 
            // frmVisibilitaDocumento
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(446, 269);
            this.Controls.Add(this.btnAnnulla);
            this.Controls.Add(this.grbOscuramento);
            this.Controls.Add(this.grbRiservatezza);
            this.Controls.Add(this.btnInvia);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "frmVisibilitaDocumento";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Gestione visibilità del documento";
            this.grbRiservatezza.ResumeLayout(false);
            this.grbRiservatezza.PerformLayout();
            this.grbOscuramento.ResumeLayout(false);
            this.grbOscuramento.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
