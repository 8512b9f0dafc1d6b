using Elvetia.PDS.BusinessLogic;

namespace Elvetia.PDS.Framework.forms
{
    partial class BarcodeRicetta
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbStampanti = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbControllo = new System.Windows.Forms.TextBox();
            this.tbRicetta = new System.Windows.Forms.TextBox();
            this.tbAnno = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbBlocchetto = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbCodReg = new System.Windows.Forms.TextBox();
            this.cbOrdineInverso = new System.Windows.Forms.CheckBox();
            this.btnAnnulla = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cmbStampanti
            // 
            this.cmbStampanti.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStampanti.FormattingEnabled = true;
            this.cmbStampanti.Location = new System.Drawing.Point(133, 25);
            this.cmbStampanti.Name = "cmbStampanti";
            this.cmbStampanti.Size = new System.Drawing.Size(213, 21);
            this.cmbStampanti.TabIndex = 9;
            this.cmbStampanti.SelectedIndexChanged += new System.EventHandler(this.cmbStampanti_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(64, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Stampante";
            // 
            // tbControllo
            // 
            this.tbControllo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbControllo.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.tbControllo.Location = new System.Drawing.Point(325, 64);
            this.tbControllo.MaxLength = 1;
            this.tbControllo.Name = "tbControllo";
            this.tbControllo.Size = new System.Drawing.Size(21, 20);
            this.tbControllo.TabIndex = 15;
            // 
            // tbRicetta
            // 
            this.tbRicetta.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbRicetta.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.tbRicetta.Location = new System.Drawing.Point(290, 64);
            this.tbRicetta.MaxLength = 2;
            this.tbRicetta.Name = "tbRicetta";
            this.tbRicetta.Size = new System.Drawing.Size(32, 20);
            this.tbRicetta.TabIndex = 13;
            this.tbRicetta.TextChanged += new System.EventHandler(this.tbRicetta_TextChanged);
            // 
            // tbAnno
            // 
            this.tbAnno.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbAnno.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.tbAnno.Location = new System.Drawing.Point(127, 64);
            this.tbAnno.MaxLength = 2;
            this.tbAnno.Name = "tbAnno";
            this.tbAnno.Size = new System.Drawing.Size(32, 20);
            this.tbAnno.TabIndex = 11;
            this.tbAnno.TextChanged += new System.EventHandler(this.tbAnno_TextChanged);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(169, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(15, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Y";
            // 
            // tbBlocchetto
            // 
            this.tbBlocchetto.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbBlocchetto.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.tbBlocchetto.Location = new System.Drawing.Point(190, 64);
            this.tbBlocchetto.MaxLength = 7;
            this.tbBlocchetto.Name = "tbBlocchetto";
            this.tbBlocchetto.Size = new System.Drawing.Size(96, 20);
            this.tbBlocchetto.TabIndex = 12;
            this.tbBlocchetto.TextChanged += new System.EventHandler(this.tbBlocchetto_TextChanged);
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(52, 67);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(15, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "S";
            // 
            // tbCodReg
            // 
            this.tbCodReg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.tbCodReg.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.tbCodReg.Location = new System.Drawing.Point(73, 64);
            this.tbCodReg.MaxLength = 3;
            this.tbCodReg.Name = "tbCodReg";
            this.tbCodReg.Size = new System.Drawing.Size(50, 20);
            this.tbCodReg.TabIndex = 10;
            this.tbCodReg.TextChanged += new System.EventHandler(this.tbCodReg_TextChanged);
            // 
            // cbOrdineInverso
            // 
            this.cbOrdineInverso.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbOrdineInverso.AutoSize = true;
            this.cbOrdineInverso.Location = new System.Drawing.Point(67, 110);
            this.cbOrdineInverso.Name = "cbOrdineInverso";
            this.cbOrdineInverso.Size = new System.Drawing.Size(191, 17);
            this.cbOrdineInverso.TabIndex = 16;
            this.cbOrdineInverso.Text = "Impostazione Codice descrescente";
            this.cbOrdineInverso.UseVisualStyleBackColor = true;
            // 
            // btnAnnulla
            // 
            this.btnAnnulla.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAnnulla.Location = new System.Drawing.Point(271, 145);
            this.btnAnnulla.Name = "btnAnnulla";
            this.btnAnnulla.Size = new System.Drawing.Size(75, 23);
            this.btnAnnulla.TabIndex = 19;
            this.btnAnnulla.Text = "Annulla";
            this.btnAnnulla.UseVisualStyleBackColor = true;
            this.btnAnnulla.Click += new System.EventHandler(this.btnAnnulla_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOk.Location = new System.Drawing.Point(67, 145);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 17;
            this.btnOk.Text = "Conferma";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // BarcodeRicetta
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(368, 186);
            this.ControlBox = false;
            this.Controls.Add(this.tbControllo);
            this.Controls.Add(this.tbRicetta);
            this.Controls.Add(this.tbAnno);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbBlocchetto);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbCodReg);
            this.Controls.Add(this.cbOrdineInverso);
            this.Controls.Add(this.btnAnnulla);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.cmbStampanti);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BarcodeRicetta";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Allinea";
            this.Load += new System.EventHandler(this.BarcodeRicetta_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox cmbStampanti;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbControllo;
        private System.Windows.Forms.TextBox tbRicetta;
        private System.Windows.Forms.TextBox tbAnno;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbBlocchetto;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbCodReg;
        private System.Windows.Forms.CheckBox cbOrdineInverso;
        private System.Windows.Forms.Button btnAnnulla;
        private System.Windows.Forms.Button btnOk;
    }
}
