using System;
using System.Windows.Forms;
using System.Data.SqlTypes;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;

using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json;
using Eu.Teltaza.MilleCommons.Resources;
using Elvetia.PDS.Framework.forms;

namespace Elvetia.PDS.Framework
{
	public partial class Ricetta : System.Windows.Forms.Form
	{
    #region Designer

		/// <summary>
		/// Designer-generated layout. The form opens minimized. Controls are docked in reverse
		/// order of adding: the menu strip takes the top edge first, then the status strip, then
		/// the left list, and the render panel fills the rest. Reordering these Add calls changes
		/// the layout. AutoScaleMode.None keeps all sizes as fixed pixels.
		/// </summary>
		private void InitializeComponent()
		{
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ricetta));
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.ucPrescriprion1 = new Elvetia.PDS.Framework.forms.ucPrescription();
      this.contextMenuCercaPaziente = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.selezionaCartellaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.cercaPazienteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.attivaFiltroPazienteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.eliminaFiltroPazienteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.marksAsPrintedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.stampaPromeoriaSelezionatitoolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.stampaNREPerRicetteSelezionateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.inviaMailAOneEmergenzaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.oltreCupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.annullaPrenotazioneCupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.pnl_buttons_container = new System.Windows.Forms.Panel();
      this.btn_seleziona_elaborate = new System.Windows.Forms.Button();
      this.btn_aggiorna = new System.Windows.Forms.Button();
      this.btn_seleziona = new System.Windows.Forms.Button();
      this.btnStampa = new System.Windows.Forms.Button();
      this.btn_presription_get_from_cloud = new System.Windows.Forms.Button();
      this.btn_cloudExplorer = new System.Windows.Forms.Button();
      this.btnCancella = new System.Windows.Forms.Button();
      this.contextMenuStrip3 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.eliminaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.eliminaConMotivazioneToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.btn_assistito = new System.Windows.Forms.Button();
      this.cmb_utenti = new System.Windows.Forms.ComboBox();
      this.statusStrip1 = new System.Windows.Forms.StatusStrip();
      this.lblInvio = new System.Windows.Forms.ToolStripStatusLabel();
      this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
      this.impostazioniToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
      this.informazioniSuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.groupBox4 = new System.Windows.Forms.GroupBox();
      this.txt_info = new System.Windows.Forms.TextBox();
      this.impostazioniToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
      this.gestioneSostitutiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.stampantiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.firmaFasciaCToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuStampaDiretta = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this.minimizzaDuranteInvioToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.VisualizzaSoloOdierne = new System.Windows.Forms.ToolStripMenuItem();
      this.menuStrip1 = new System.Windows.Forms.MenuStrip();
      this.stampeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuNoPrintSecretaryDematPrescriptions = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuPrintDemaDuring = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuPrintDemaAfter = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuModoInvioMail = new System.Windows.Forms.ToolStripMenuItem();
      this.mnuMailConPromemoriaInChiaro = new System.Windows.Forms.ToolStripMenuItem();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.btn_DataPicker = new System.Windows.Forms.Button();
      this.contextDatePicker = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.toolStripMenuDatePickerGoToDay = new System.Windows.Forms.ToolStripMenuItem();
      this.chk_pending = new System.Windows.Forms.CheckBox();
      this.grpb_prescription_to_show = new System.Windows.Forms.GroupBox();
      this.rbt_prescriptions_to_show_secretary = new System.Windows.Forms.RadioButton();
      this.rbt_prescriptions_to_show_all = new System.Windows.Forms.RadioButton();
      this.chk_prescrCancellate = new System.Windows.Forms.CheckBox();
      this.chk_prescrElaborate = new System.Windows.Forms.CheckBox();
      this.chk_prescrNuove = new System.Windows.Forms.CheckBox();
      this.nupd_dgQueryLimit = new System.Windows.Forms.NumericUpDown();
      this.ping_timer = new System.Windows.Forms.Timer(this.components);
      this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
      this.gestioneUtentiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.background_LoadFromCloud = new System.ComponentModel.BackgroundWorker();
      this.pnl_render_main = new System.Windows.Forms.Panel();
      this.ucRicettaAdv1 = new ucRicettaAdv();
      this.pnl_render_bottom = new System.Windows.Forms.Panel();
      this.groupBox1.SuspendLayout();
      this.contextMenuCercaPaziente.SuspendLayout();
      this.pnl_buttons_container.SuspendLayout();
      this.contextMenuStrip3.SuspendLayout();
      this.statusStrip1.SuspendLayout();
      this.groupBox4.SuspendLayout();
      this.menuStrip1.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.contextDatePicker.SuspendLayout();
      this.grpb_prescription_to_show.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.nupd_dgQueryLimit)).BeginInit();
      this.pnl_render_main.SuspendLayout();
      this.pnl_render_bottom.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.ucPrescriprion1);
      this.groupBox1.Controls.Add(this.pnl_buttons_container);
      this.groupBox1.Controls.Add(this.cmb_utenti);
      this.groupBox1.Dock = System.Windows.Forms.DockStyle.Left;
      this.groupBox1.Location = new System.Drawing.Point(0, 24);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(201, 516);
      this.groupBox1.TabIndex = 2;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Elenco ricette";
      // 
      // ucPrescriprion1
      // 
      this.ucPrescriprion1.AutoScroll = true;
      this.ucPrescriprion1.BackColor = System.Drawing.Color.Gainsboro;
      this.ucPrescriprion1.ContextMenuStrip = this.contextMenuCercaPaziente;
      this.ucPrescriprion1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.ucPrescriprion1.Location = new System.Drawing.Point(3, 37);
      this.ucPrescriprion1.Name = "ucPrescriprion1";
      this.ucPrescriprion1.Size = new System.Drawing.Size(195, 332);
      this.ucPrescriprion1.TabIndex = 12;
      // 
      // contextMenuCercaPaziente
      // 
      this.contextMenuCercaPaziente.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.selezionaCartellaToolStripMenuItem,
            this.cercaPazienteToolStripMenuItem,
            this.attivaFiltroPazienteToolStripMenuItem,
            this.eliminaFiltroPazienteToolStripMenuItem,
            this.marksAsPrintedToolStripMenuItem,
            this.stampaPromeoriaSelezionatitoolStripMenuItem,
            this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem,
            this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem,
            this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem,
            this.stampaNREPerRicetteSelezionateToolStripMenuItem,
            this.inviaMailAOneEmergenzaToolStripMenuItem,
            this.oltreCupToolStripMenuItem,
            this.annullaPrenotazioneCupToolStripMenuItem});
      this.contextMenuCercaPaziente.Name = "contextMenuCercaPaziente";
      this.contextMenuCercaPaziente.Size = new System.Drawing.Size(332, 268);
      this.contextMenuCercaPaziente.Text = "Cerca Paziente";
      this.contextMenuCercaPaziente.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuCercaPaziente_Opening);
      // 
      // selezionaCartellaToolStripMenuItem
      // 
      this.selezionaCartellaToolStripMenuItem.Name = "selezionaCartellaToolStripMenuItem";
      this.selezionaCartellaToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.selezionaCartellaToolStripMenuItem.Text = "Apri Cartella";
      this.selezionaCartellaToolStripMenuItem.Visible = false;
      this.selezionaCartellaToolStripMenuItem.Click += new System.EventHandler(this.selezionaCartellaToolStripMenuItem_Click);
      // 
      // cercaPazienteToolStripMenuItem
      // 
      this.cercaPazienteToolStripMenuItem.Name = "cercaPazienteToolStripMenuItem";
      this.cercaPazienteToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.cercaPazienteToolStripMenuItem.Text = "Cerca Paziente";
      this.cercaPazienteToolStripMenuItem.Click += new System.EventHandler(this.cercaPazienteToolStripMenuItem_Click);
      // 
      // attivaFiltroPazienteToolStripMenuItem
      // 
      this.attivaFiltroPazienteToolStripMenuItem.Name = "attivaFiltroPazienteToolStripMenuItem";
      this.attivaFiltroPazienteToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.attivaFiltroPazienteToolStripMenuItem.Text = "Attiva filtro paziente";
      this.attivaFiltroPazienteToolStripMenuItem.Click += new System.EventHandler(this.attivaFiltroPazienteToolStripMenuItem_Click);
      // 
      // eliminaFiltroPazienteToolStripMenuItem
      // 
      this.eliminaFiltroPazienteToolStripMenuItem.Name = "eliminaFiltroPazienteToolStripMenuItem";
      this.eliminaFiltroPazienteToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.eliminaFiltroPazienteToolStripMenuItem.Text = "Elimina filtro paziente";
      this.eliminaFiltroPazienteToolStripMenuItem.Click += new System.EventHandler(this.eliminaFiltroPazienteToolStripMenuItem_Click);
      // 
      // marksAsPrintedToolStripMenuItem
      // 
      this.marksAsPrintedToolStripMenuItem.Name = "marksAsPrintedToolStripMenuItem";
      this.marksAsPrintedToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.marksAsPrintedToolStripMenuItem.Text = "Segna come stampate";
      this.marksAsPrintedToolStripMenuItem.Click += new System.EventHandler(this.marksAsPrintedToolStripMenuItem_Click);
      // 
      // stampaPromeoriaSelezionatitoolStripMenuItem
      // 
      this.stampaPromeoriaSelezionatitoolStripMenuItem.Name = "stampaPromeoriaSelezionatitoolStripMenuItem";
      this.stampaPromeoriaSelezionatitoolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.stampaPromeoriaSelezionatitoolStripMenuItem.Text = "Stampa promemoria selezionati";
      this.stampaPromeoriaSelezionatitoolStripMenuItem.Click += new System.EventHandler(this.stampaPromeoriaSelezionatitoolStripMenuItem_Click);
      // 
      // inviaSmsPerPromemoriaSelezionatiToolStripMenuItem
      // 
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem.Name = "inviaSmsPerPromemoriaSelezionatiToolStripMenuItem";
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem.Text = "Invia NRE per SMS per ricette selezionate";
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem.Visible = false;
      this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem.Click += new System.EventHandler(this.inviaSmsPerPromemoriaSelezionatiToolStripMenuItem_Click);
      // 
      // inviaMailPerPromemoriaSelezionatiToolStripMenuItem
      // 
      this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem.Name = "inviaMailPerPromemoriaSelezionatiToolStripMenuItem";
      this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem.Text = "Invia promemoria per mail per ricette selezionate";
      this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem.Click += new System.EventHandler(this.inviaMailPerPromemoriaSelezionatiToolStripMenuItem_Click);
      // 
      // stampaNREPerRicetteSelezionateToolStripMenuItem
      // 
      this.stampaNREPerRicetteSelezionateToolStripMenuItem.Name = "stampaNREPerRicetteSelezionateToolStripMenuItem";
      this.stampaNREPerRicetteSelezionateToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.stampaNREPerRicetteSelezionateToolStripMenuItem.Text = "Stampa NRE per ricette selezionate";
      this.stampaNREPerRicetteSelezionateToolStripMenuItem.Click += new System.EventHandler(this.stampaNREPerRicetteSelezionateToolStripMenuItem_Click);
      // 
      // inviaNREPerMailPerRicetteSelezionateToolStripMenuItem
      // 
      this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem.Name = "inviaNREPerMailPerRicetteSelezionateToolStripMenuItem";
      this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem.Text = "Invia NRE per mail per ricette selezionate";
      this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem.Click += new System.EventHandler(this.inviaNREPerMailPerRicetteSelezionateToolStripMenuItem_Click);
      // 
      // inviaMailAOneEmergenzaToolStripMenuItem
      // 
      this.inviaMailAOneEmergenzaToolStripMenuItem.Name = "inviaMailAOneEmergenzaToolStripMenuItem";
      this.inviaMailAOneEmergenzaToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.inviaMailAOneEmergenzaToolStripMenuItem.Text = "Invia mail a One Emergenza";
      this.inviaMailAOneEmergenzaToolStripMenuItem.Click += new System.EventHandler(this.inviaMailAOneEmergenzaToolStripMenuItem_Click);
      // 
      // oltreCupToolStripMenuItem
      // 
      this.oltreCupToolStripMenuItem.Name = "oltreCupToolStripMenuItem";
      this.oltreCupToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.oltreCupToolStripMenuItem.Text = "Prenotazione Cup";
      this.oltreCupToolStripMenuItem.Visible = false;
      this.oltreCupToolStripMenuItem.Click += new System.EventHandler(this.oltreCupToolStripMenuItem_Click);
      // 
      // annullaPrenotazioneCupToolStripMenuItem
      // 
      this.annullaPrenotazioneCupToolStripMenuItem.Name = "annullaPrenotazioneCupToolStripMenuItem";
      this.annullaPrenotazioneCupToolStripMenuItem.Size = new System.Drawing.Size(331, 22);
      this.annullaPrenotazioneCupToolStripMenuItem.Text = "Annulla Prenotazione Cup";
      this.annullaPrenotazioneCupToolStripMenuItem.Click += new System.EventHandler(this.annullaPrenotazioneCupToolStripMenuItem_Click);
      // 
      // pnl_buttons_container
      // 
      this.pnl_buttons_container.Controls.Add(this.btn_seleziona_elaborate);
      this.pnl_buttons_container.Controls.Add(this.btn_aggiorna);
      this.pnl_buttons_container.Controls.Add(this.btn_seleziona);
      this.pnl_buttons_container.Controls.Add(this.btnStampa);
      this.pnl_buttons_container.Controls.Add(this.btn_presription_get_from_cloud);
      this.pnl_buttons_container.Controls.Add(this.btn_cloudExplorer);
      this.pnl_buttons_container.Controls.Add(this.btnCancella);
      this.pnl_buttons_container.Controls.Add(this.btn_assistito);
      this.pnl_buttons_container.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.pnl_buttons_container.Location = new System.Drawing.Point(3, 369);
      this.pnl_buttons_container.Name = "pnl_buttons_container";
      this.pnl_buttons_container.Size = new System.Drawing.Size(195, 144);
      this.pnl_buttons_container.TabIndex = 13;
      // 
      // btn_seleziona_elaborate
      // 
      this.btn_seleziona_elaborate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_seleziona_elaborate.Image = ((System.Drawing.Image)(resources.GetObject("btn_seleziona_elaborate.Image")));
      this.btn_seleziona_elaborate.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_seleziona_elaborate.Location = new System.Drawing.Point(98, 38);
      this.btn_seleziona_elaborate.Name = "btn_seleziona_elaborate";
      this.btn_seleziona_elaborate.Size = new System.Drawing.Size(98, 35);
      this.btn_seleziona_elaborate.TabIndex = 11;
      this.btn_seleziona_elaborate.Text = "Seleziona";
      this.btn_seleziona_elaborate.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.toolTip1.SetToolTip(this.btn_seleziona_elaborate, " Seleziona le prescrizioni da stampare/inviare per e.mail/inviare al portale millebo" +
              "ok");
      this.btn_seleziona_elaborate.UseVisualStyleBackColor = true;
      this.btn_seleziona_elaborate.Click += new System.EventHandler(this.btn_seleziona_elaborate_Click);
      // 
      // btn_aggiorna
      // 
      this.btn_aggiorna.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_aggiorna.Image = ((System.Drawing.Image)(resources.GetObject("btn_aggiorna.Image")));
      this.btn_aggiorna.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_aggiorna.Location = new System.Drawing.Point(0, 3);
      this.btn_aggiorna.Name = "btn_aggiorna";
      this.btn_aggiorna.Size = new System.Drawing.Size(98, 35);
      this.btn_aggiorna.TabIndex = 1;
      this.btn_aggiorna.Text = "     Aggiorna";
      this.toolTip1.SetToolTip(this.btn_aggiorna, " Aggiorna lista prescrizioni");
      this.btn_aggiorna.UseVisualStyleBackColor = true;
      this.btn_aggiorna.Click += new System.EventHandler(this.btn_aggiorna_Click);
      // 
      // btn_seleziona
      // 
      this.btn_seleziona.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_seleziona.Image = ((System.Drawing.Image)(resources.GetObject("btn_seleziona.Image")));
      this.btn_seleziona.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_seleziona.Location = new System.Drawing.Point(0, 38);
      this.btn_seleziona.Name = "btn_seleziona";
      this.btn_seleziona.Size = new System.Drawing.Size(98, 35);
      this.btn_seleziona.TabIndex = 2;
      this.btn_seleziona.Text = "Da Approvare";
      this.btn_seleziona.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.toolTip1.SetToolTip(this.btn_seleziona, "Seleziona le prescrizioni da validare");
      this.btn_seleziona.UseVisualStyleBackColor = true;
      this.btn_seleziona.Click += new System.EventHandler(this.btn_seleziona_Click);
      // 
      // btnStampa
      // 
      this.btnStampa.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btnStampa.Image = ((System.Drawing.Image)(resources.GetObject("btnStampa.Image")));
      this.btnStampa.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnStampa.Location = new System.Drawing.Point(0, 73);
      this.btnStampa.Name = "btnStampa";
      this.btnStampa.Size = new System.Drawing.Size(98, 35);
      this.btnStampa.TabIndex = 0;
      this.btnStampa.Text = "   Invia";
      this.btnStampa.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.toolTip1.SetToolTip(this.btnStampa, "Invia le prescrizioni preparate dal collaboratore");
      this.btnStampa.UseVisualStyleBackColor = true;
      this.btnStampa.Click += new System.EventHandler(this.btnStampa_Click);
      // 
      // btn_presription_get_from_cloud
      // 
      this.btn_presription_get_from_cloud.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_presription_get_from_cloud.BackColor = System.Drawing.SystemColors.Control;
      this.btn_presription_get_from_cloud.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
      this.btn_presription_get_from_cloud.Image = ((System.Drawing.Image)(resources.GetObject("btn_presription_get_from_cloud.Image")));
      this.btn_presription_get_from_cloud.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_presription_get_from_cloud.Location = new System.Drawing.Point(98, 108);
      this.btn_presription_get_from_cloud.Name = "btn_presription_get_from_cloud";
      this.btn_presription_get_from_cloud.Size = new System.Drawing.Size(98, 35);
      this.btn_presription_get_from_cloud.TabIndex = 10;
      this.btn_presription_get_from_cloud.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.toolTip1.SetToolTip(this.btn_presription_get_from_cloud, "Recupera prescrizioni dal cloud:\r\n   - prescrizioni inviate e in attesa di convali" +
              "da\r\n   - prescrizioni convalidate \r\n   - prescrizioni annullate ");
      this.btn_presription_get_from_cloud.UseVisualStyleBackColor = false;
      this.btn_presription_get_from_cloud.Click += new System.EventHandler(this.btn_presription_get_from_cloud_Click);
      // 
      // btn_cloudExplorer
      // 
      this.btn_cloudExplorer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_cloudExplorer.BackColor = System.Drawing.SystemColors.Control;
      this.btn_cloudExplorer.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
      this.btn_cloudExplorer.Image = ((System.Drawing.Image)(resources.GetObject("btn_cloudExplorer.Image")));
      this.btn_cloudExplorer.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_cloudExplorer.Location = new System.Drawing.Point(0, 108);
      this.btn_cloudExplorer.Name = "btn_cloudExplorer";
      this.btn_cloudExplorer.Size = new System.Drawing.Size(98, 35);
      this.btn_cloudExplorer.TabIndex = 6;
      this.btn_cloudExplorer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      this.toolTip1.SetToolTip(this.btn_cloudExplorer, "Invia prescrizioni al cloud");
      this.btn_cloudExplorer.UseVisualStyleBackColor = false;
      this.btn_cloudExplorer.Click += new System.EventHandler(this.btn_cloudExplorer_Click);
      // 
      // btnCancella
      // 
      this.btnCancella.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btnCancella.ContextMenuStrip = this.contextMenuStrip3;
      this.btnCancella.Image = ((System.Drawing.Image)(resources.GetObject("btnCancella.Image")));
      this.btnCancella.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btnCancella.Location = new System.Drawing.Point(98, 73);
      this.btnCancella.Name = "btnCancella";
      this.btnCancella.Size = new System.Drawing.Size(98, 35);
      this.btnCancella.TabIndex = 1;
      this.btnCancella.Text = "  Cancella";
      this.btnCancella.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.btnCancella.UseVisualStyleBackColor = true;
      this.btnCancella.Click += new System.EventHandler(this.btnCancella_Click);
      // 
      // contextMenuStrip3
      // 
      this.contextMenuStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.eliminaToolStripMenuItem,
            this.eliminaConMotivazioneToolStripMenuItem});
      this.contextMenuStrip3.Name = "contextMenuStrip2";
      this.contextMenuStrip3.Size = new System.Drawing.Size(205, 48);
      // 
      // eliminaToolStripMenuItem
      // 
      this.eliminaToolStripMenuItem.Name = "eliminaToolStripMenuItem";
      this.eliminaToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.eliminaToolStripMenuItem.Text = "Elimina";
      this.eliminaToolStripMenuItem.Click += new System.EventHandler(this.eliminaToolStripMenuItem_Click);
      // 
      // eliminaConMotivazioneToolStripMenuItem
      // 
      this.eliminaConMotivazioneToolStripMenuItem.Name = "eliminaConMotivazioneToolStripMenuItem";
      this.eliminaConMotivazioneToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.eliminaConMotivazioneToolStripMenuItem.Text = "Elimina con motivazione";
      this.eliminaConMotivazioneToolStripMenuItem.Click += new System.EventHandler(this.eliminaConMotivazioneToolStripMenuItem_Click);
      // 
      // btn_assistito
      // 
      this.btn_assistito.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.btn_assistito.Image = ((System.Drawing.Image)(resources.GetObject("btn_assistito.Image")));
      this.btn_assistito.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_assistito.Location = new System.Drawing.Point(98, 3);
      this.btn_assistito.Name = "btn_assistito";
      this.btn_assistito.Size = new System.Drawing.Size(98, 35);
      this.btn_assistito.TabIndex = 3;
      this.btn_assistito.Text = "Apri Cartella";
      this.btn_assistito.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.toolTip1.SetToolTip(this.btn_assistito, "Apri cartella paziente");
      this.btn_assistito.UseVisualStyleBackColor = true;
      this.btn_assistito.Click += new System.EventHandler(this.btn_assistito_Click);
      // 
      // cmb_utenti
      // 
      this.cmb_utenti.Dock = System.Windows.Forms.DockStyle.Top;
      this.cmb_utenti.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.cmb_utenti.FormattingEnabled = true;
      this.cmb_utenti.Location = new System.Drawing.Point(3, 16);
      this.cmb_utenti.Name = "cmb_utenti";
      this.cmb_utenti.Size = new System.Drawing.Size(195, 21);
      this.cmb_utenti.TabIndex = 10;
      this.cmb_utenti.SelectedIndexChanged += new System.EventHandler(this.cmb_utenti_SelectedIndexChanged);
      // 
      // statusStrip1
      // 
      this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblInvio,
            this.toolStripStatusLabel1});
      this.statusStrip1.Location = new System.Drawing.Point(0, 540);
      this.statusStrip1.Name = "statusStrip1";
      this.statusStrip1.Padding = new System.Windows.Forms.Padding(1, 0, 15, 0);
      this.statusStrip1.Size = new System.Drawing.Size(784, 22);
      this.statusStrip1.TabIndex = 3;
      this.statusStrip1.Text = "statusStrip1";
      // 
      // lblInvio
      // 
      this.lblInvio.Name = "lblInvio";
      this.lblInvio.Size = new System.Drawing.Size(0, 17);
      // 
      // toolStripStatusLabel1
      // 
      this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
      this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
      // 
      // impostazioniToolStripMenuItem
      // 
      this.impostazioniToolStripMenuItem.Name = "impostazioniToolStripMenuItem";
      this.impostazioniToolStripMenuItem.Size = new System.Drawing.Size(87, 20);
      this.impostazioniToolStripMenuItem.Text = "Impostazioni";
      // 
      // toolStripMenuItem1
      // 
      this.toolStripMenuItem1.Name = "toolStripMenuItem1";
      this.toolStripMenuItem1.Size = new System.Drawing.Size(24, 20);
      this.toolStripMenuItem1.Text = "?";
      // 
      // informazioniSuToolStripMenuItem
      // 
      this.informazioniSuToolStripMenuItem.Name = "informazioniSuToolStripMenuItem";
      this.informazioniSuToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
      this.informazioniSuToolStripMenuItem.Text = "Informazioni su...";
      // 
      // groupBox4
      // 
      this.groupBox4.Controls.Add(this.txt_info);
      this.groupBox4.Dock = System.Windows.Forms.DockStyle.Fill;
      this.groupBox4.Location = new System.Drawing.Point(0, 0);
      this.groupBox4.Name = "groupBox4";
      this.groupBox4.Size = new System.Drawing.Size(273, 78);
      this.groupBox4.TabIndex = 7;
      this.groupBox4.TabStop = false;
      this.groupBox4.Text = "Stato invio ricetta";
      // 
      // txt_info
      // 
      this.txt_info.Dock = System.Windows.Forms.DockStyle.Fill;
      this.txt_info.Location = new System.Drawing.Point(3, 16);
      this.txt_info.Multiline = true;
      this.txt_info.Name = "txt_info";
      this.txt_info.ReadOnly = true;
      this.txt_info.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.txt_info.Size = new System.Drawing.Size(267, 59);
      this.txt_info.TabIndex = 0;
      // 
      // impostazioniToolStripMenuItem1
      // 
      this.impostazioniToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.gestioneSostitutiToolStripMenuItem,
            this.stampantiToolStripMenuItem,
            this.firmaFasciaCToolStripMenuItem,
            this.mnuStampaDiretta,
            this.toolStripSeparator1,
            this.minimizzaDuranteInvioToolStripMenuItem,
            this.VisualizzaSoloOdierne});
      this.impostazioniToolStripMenuItem1.Name = "impostazioniToolStripMenuItem1";
      this.impostazioniToolStripMenuItem1.Size = new System.Drawing.Size(87, 20);
      this.impostazioniToolStripMenuItem1.Text = "Impostazioni";
      // 
      // gestioneSostitutiToolStripMenuItem
      // 
      this.gestioneSostitutiToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("gestioneSostitutiToolStripMenuItem.Image")));
      this.gestioneSostitutiToolStripMenuItem.Name = "gestioneSostitutiToolStripMenuItem";
      this.gestioneSostitutiToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.gestioneSostitutiToolStripMenuItem.Text = "Gestione sostituti";
      this.gestioneSostitutiToolStripMenuItem.Click += new System.EventHandler(this.gestioneSostitutiToolStripMenuItem_Click);
      // 
      // stampantiToolStripMenuItem
      // 
      this.stampantiToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("stampantiToolStripMenuItem.Image")));
      this.stampantiToolStripMenuItem.Name = "stampantiToolStripMenuItem";
      this.stampantiToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.stampantiToolStripMenuItem.Text = "Stampanti";
      this.stampantiToolStripMenuItem.Click += new System.EventHandler(this.stampantiToolStripMenuItem_Click);
      // 
      // firmaFasciaCToolStripMenuItem
      // 
      this.firmaFasciaCToolStripMenuItem.Image = global::Elvetia.PDS.Framework.Properties.Resources.icon;
      this.firmaFasciaCToolStripMenuItem.Name = "firmaFasciaCToolStripMenuItem";
      this.firmaFasciaCToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.firmaFasciaCToolStripMenuItem.Text = "Configura firma Fascia C";
      this.firmaFasciaCToolStripMenuItem.Click += new System.EventHandler(this.firmaFasciaCToolStripMenuItem_Click);
      // 
      // mnuStampaDiretta
      // 
      this.mnuStampaDiretta.Checked = true;
      this.mnuStampaDiretta.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mnuStampaDiretta.Name = "mnuStampaDiretta";
      this.mnuStampaDiretta.Size = new System.Drawing.Size(204, 22);
      this.mnuStampaDiretta.Text = "Modalità stampa diretta";
      this.mnuStampaDiretta.Click += new System.EventHandler(this.mnuStampaDiretta_Click);
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(201, 6);
      // 
      // minimizzaDuranteInvioToolStripMenuItem
      // 
      this.minimizzaDuranteInvioToolStripMenuItem.Checked = true;
      this.minimizzaDuranteInvioToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
      this.minimizzaDuranteInvioToolStripMenuItem.Name = "minimizzaDuranteInvioToolStripMenuItem";
      this.minimizzaDuranteInvioToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
      this.minimizzaDuranteInvioToolStripMenuItem.Text = "Minimizza durante invio";
      this.minimizzaDuranteInvioToolStripMenuItem.Click += new System.EventHandler(this.minimizzaDuranteInvioToolStripMenuItem_Click);
      // 
      // VisualizzaSoloOdierne
      // 
      this.VisualizzaSoloOdierne.Checked = true;
      this.VisualizzaSoloOdierne.CheckState = System.Windows.Forms.CheckState.Checked;
      this.VisualizzaSoloOdierne.Name = "VisualizzaSoloOdierne";
      this.VisualizzaSoloOdierne.Size = new System.Drawing.Size(204, 22);
      this.VisualizzaSoloOdierne.Text = "Visualizza solo odierne";
      this.VisualizzaSoloOdierne.Visible = false;
      // 
      // menuStrip1
      // 
      this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.impostazioniToolStripMenuItem1,
            this.stampeToolStripMenuItem,
            this.mnuModoInvioMail});
      this.menuStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
      this.menuStrip1.Location = new System.Drawing.Point(0, 0);
      this.menuStrip1.Name = "menuStrip1";
      this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
      this.menuStrip1.Size = new System.Drawing.Size(784, 24);
      this.menuStrip1.TabIndex = 6;
      this.menuStrip1.Text = "menuStrip1";
      this.menuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStrip1_ItemClicked);
      // 
      // stampeToolStripMenuItem
      // 
      this.stampeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuNoPrintSecretaryDematPrescriptions,
            this.mnuPrintDemaDuring,
            this.mnuPrintDemaAfter});
      this.stampeToolStripMenuItem.Name = "stampeToolStripMenuItem";
      this.stampeToolStripMenuItem.Size = new System.Drawing.Size(121, 20);
      this.stampeToolStripMenuItem.Text = "Modalità di stampa";
      // 
      // mnuNoPrintSecretaryDematPrescriptions
      // 
      this.mnuNoPrintSecretaryDematPrescriptions.Name = "mnuNoPrintSecretaryDematPrescriptions";
      this.mnuNoPrintSecretaryDematPrescriptions.Size = new System.Drawing.Size(493, 22);
      this.mnuNoPrintSecretaryDematPrescriptions.Text = "Non stampare le ricette dematerializzate preparate dal collaboratore";
      this.mnuNoPrintSecretaryDematPrescriptions.Click += new System.EventHandler(this.NoPrintSecretaryDematPrescriptions_Click);
      // 
      // mnuPrintDemaDuring
      // 
      this.mnuPrintDemaDuring.Name = "mnuPrintDemaDuring";
      this.mnuPrintDemaDuring.Size = new System.Drawing.Size(493, 22);
      this.mnuPrintDemaDuring.Text = "Stampa i promemoria preparati dal collaboratore durante la dematerializzazione";
      this.mnuPrintDemaDuring.Click += new System.EventHandler(this.mnuPrintDemaDuring_Click);
      // 
      // mnuPrintDemaAfter
      // 
      this.mnuPrintDemaAfter.Checked = true;
      this.mnuPrintDemaAfter.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mnuPrintDemaAfter.Name = "mnuPrintDemaAfter";
      this.mnuPrintDemaAfter.Size = new System.Drawing.Size(493, 22);
      this.mnuPrintDemaAfter.Text = "Stampa i promemoria preparati dal collaboratore dopo la dematerializzazione";
      this.mnuPrintDemaAfter.Click += new System.EventHandler(this.mnuPrintDemaAfter_Click);
      // 
      // mnuModoInvioMail
      // 
      this.mnuModoInvioMail.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuMailConPromemoriaInChiaro});
      this.mnuModoInvioMail.Name = "mnuModoInvioMail";
      this.mnuModoInvioMail.Size = new System.Drawing.Size(134, 20);
      this.mnuModoInvioMail.Text = "Modalità di invio mail";
      // 
      // mnuMailConPromemoriaInChiaro
      // 
      this.mnuMailConPromemoriaInChiaro.Checked = true;
      this.mnuMailConPromemoriaInChiaro.CheckOnClick = true;
      this.mnuMailConPromemoriaInChiaro.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mnuMailConPromemoriaInChiaro.Name = "mnuMailConPromemoriaInChiaro";
      this.mnuMailConPromemoriaInChiaro.Size = new System.Drawing.Size(312, 22);
      this.mnuMailConPromemoriaInChiaro.Text = "Invio mail con promemoria allegato in chiaro";
      this.mnuMailConPromemoriaInChiaro.Click += new System.EventHandler(this.mnuMailConPromemoriaInChiaro_Click);
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.btn_DataPicker);
      this.groupBox2.Controls.Add(this.chk_pending);
      this.groupBox2.Controls.Add(this.grpb_prescription_to_show);
      this.groupBox2.Controls.Add(this.chk_prescrCancellate);
      this.groupBox2.Controls.Add(this.chk_prescrElaborate);
      this.groupBox2.Controls.Add(this.chk_prescrNuove);
      this.groupBox2.Controls.Add(this.nupd_dgQueryLimit);
      this.groupBox2.Dock = System.Windows.Forms.DockStyle.Right;
      this.groupBox2.Location = new System.Drawing.Point(273, 0);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(306, 78);
      this.groupBox2.TabIndex = 9;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "----";
      // 
      // btn_DataPicker
      // 
      this.btn_DataPicker.ContextMenuStrip = this.contextDatePicker;
      this.btn_DataPicker.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btn_DataPicker.Image = ((System.Drawing.Image)(resources.GetObject("btn_DataPicker.Image")));
      this.btn_DataPicker.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.btn_DataPicker.Location = new System.Drawing.Point(6, 41);
      this.btn_DataPicker.Name = "btn_DataPicker";
      this.btn_DataPicker.Size = new System.Drawing.Size(150, 23);
      this.btn_DataPicker.TabIndex = 13;
      this.btn_DataPicker.Text = "01/01/01";
      this.btn_DataPicker.UseVisualStyleBackColor = true;
      this.btn_DataPicker.Click += new System.EventHandler(this.btn_DataPicker_Click);
      // 
      // contextDatePicker
      // 
      this.contextDatePicker.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuDatePickerGoToDay});
      this.contextDatePicker.Name = "contextDatePicker";
      this.contextDatePicker.Size = new System.Drawing.Size(126, 26);
      // 
      // toolStripMenuDatePickerGoToDay
      // 
      this.toolStripMenuDatePickerGoToDay.Name = "toolStripMenuDatePickerGoToDay";
      this.toolStripMenuDatePickerGoToDay.Size = new System.Drawing.Size(125, 22);
      this.toolStripMenuDatePickerGoToDay.Text = "Vai a oggi";
      this.toolStripMenuDatePickerGoToDay.Click += new System.EventHandler(this.toolStripMenuDatePickerGoToDay_Click);
      // 
      // chk_pending
      // 
      this.chk_pending.AutoSize = true;
      this.chk_pending.Cursor = System.Windows.Forms.Cursors.Default;
      this.chk_pending.Location = new System.Drawing.Point(235, 16);
      this.chk_pending.Name = "chk_pending";
      this.chk_pending.Size = new System.Drawing.Size(67, 17);
      this.chk_pending.TabIndex = 10;
      this.chk_pending.Text = "In attesa";
      this.toolTip1.SetToolTip(this.chk_pending, "Prescrizioni in attesa di convalida e/o da inviare" + System.Environment.NewLine +
              "perché l\'invio è fallito in precedenza");
      this.chk_pending.UseVisualStyleBackColor = true;
      this.chk_pending.CheckedChanged += new System.EventHandler(this.chk_pending_CheckedChanged);
      // 
      // grpb_prescription_to_show
      // 
      this.grpb_prescription_to_show.Controls.Add(this.rbt_prescriptions_to_show_secretary);
      this.grpb_prescription_to_show.Controls.Add(this.rbt_prescriptions_to_show_all);
      this.grpb_prescription_to_show.Cursor = System.Windows.Forms.Cursors.Default;
      this.grpb_prescription_to_show.Location = new System.Drawing.Point(157, 33);
      this.grpb_prescription_to_show.Name = "grpb_prescription_to_show";
      this.grpb_prescription_to_show.Size = new System.Drawing.Size(143, 34);
      this.grpb_prescription_to_show.TabIndex = 11;
      this.grpb_prescription_to_show.TabStop = false;
      // 
      // rbt_prescriptions_to_show_secretary
      // 
      this.rbt_prescriptions_to_show_secretary.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      this.rbt_prescriptions_to_show_secretary.AutoSize = true;
      this.rbt_prescriptions_to_show_secretary.Cursor = System.Windows.Forms.Cursors.Default;
      this.rbt_prescriptions_to_show_secretary.Location = new System.Drawing.Point(55, 11);
      this.rbt_prescriptions_to_show_secretary.Name = "rbt_prescriptions_to_show_secretary";
      this.rbt_prescriptions_to_show_secretary.Size = new System.Drawing.Size(87, 17);
      this.rbt_prescriptions_to_show_secretary.TabIndex = 1;
      this.rbt_prescriptions_to_show_secretary.Text = "Collaboratore";
      this.rbt_prescriptions_to_show_secretary.UseVisualStyleBackColor = true;
      this.rbt_prescriptions_to_show_secretary.CheckedChanged += new System.EventHandler(this.rbt_prescriptions_to_show_secretary_CheckedChanged);
      // 
      // rbt_prescriptions_to_show_all
      // 
      this.rbt_prescriptions_to_show_all.AutoSize = true;
      this.rbt_prescriptions_to_show_all.Checked = true;
      this.rbt_prescriptions_to_show_all.Cursor = System.Windows.Forms.Cursors.Default;
      this.rbt_prescriptions_to_show_all.Location = new System.Drawing.Point(5, 11);
      this.rbt_prescriptions_to_show_all.Name = "rbt_prescriptions_to_show_all";
      this.rbt_prescriptions_to_show_all.Size = new System.Drawing.Size(50, 17);
      this.rbt_prescriptions_to_show_all.TabIndex = 0;
      this.rbt_prescriptions_to_show_all.TabStop = true;
      this.rbt_prescriptions_to_show_all.Text = "Tutte";
      this.rbt_prescriptions_to_show_all.UseVisualStyleBackColor = true;
      // 
      // chk_prescrCancellate
      // 
      this.chk_prescrCancellate.AutoSize = true;
      this.chk_prescrCancellate.Location = new System.Drawing.Point(150, 16);
      this.chk_prescrCancellate.Name = "chk_prescrCancellate";
      this.chk_prescrCancellate.Size = new System.Drawing.Size(76, 17);
      this.chk_prescrCancellate.TabIndex = 2;
      this.chk_prescrCancellate.Text = "Cancellate";
      this.toolTip1.SetToolTip(this.chk_prescrCancellate, "Prescrizioni annullate");
      this.chk_prescrCancellate.UseVisualStyleBackColor = true;
      this.chk_prescrCancellate.CheckedChanged += new System.EventHandler(this.chk_prescrCancellate_CheckedChanged);
      // 
      // chk_prescrElaborate
      // 
      this.chk_prescrElaborate.AutoSize = true;
      this.chk_prescrElaborate.Location = new System.Drawing.Point(72, 16);
      this.chk_prescrElaborate.Name = "chk_prescrElaborate";
      this.chk_prescrElaborate.Size = new System.Drawing.Size(71, 17);
      this.chk_prescrElaborate.TabIndex = 1;
      this.chk_prescrElaborate.Text = "Elaborate";
      this.toolTip1.SetToolTip(this.chk_prescrElaborate, "Prescrizioni da stampare/inviare per e-mail");
      this.chk_prescrElaborate.UseVisualStyleBackColor = true;
      this.chk_prescrElaborate.CheckedChanged += new System.EventHandler(this.chk_prescrElaborate_CheckedChanged);
      // 
      // chk_prescrNuove
      // 
      this.chk_prescrNuove.AutoSize = true;
      this.chk_prescrNuove.Location = new System.Drawing.Point(6, 16);
      this.chk_prescrNuove.Name = "chk_prescrNuove";
      this.chk_prescrNuove.Size = new System.Drawing.Size(58, 17);
      this.chk_prescrNuove.TabIndex = 0;
      this.chk_prescrNuove.Text = "Nuove";
      this.toolTip1.SetToolTip(this.chk_prescrNuove, " Prescrizioni in attesa di convalida");
      this.chk_prescrNuove.UseVisualStyleBackColor = true;
      this.chk_prescrNuove.CheckedChanged += new System.EventHandler(this.chk_prescrNuove_CheckedChanged);
      // 
      // nupd_dgQueryLimit
      // 
      this.nupd_dgQueryLimit.Location = new System.Drawing.Point(260, 43);
      this.nupd_dgQueryLimit.Name = "nupd_dgQueryLimit";
      this.nupd_dgQueryLimit.Size = new System.Drawing.Size(38, 20);
      this.nupd_dgQueryLimit.TabIndex = 12;
      this.toolTip1.SetToolTip(this.nupd_dgQueryLimit, "Numero massino delle prescrizioni restituite, impostare 0 per tutte");
      this.nupd_dgQueryLimit.Visible = false;
      // 
      // toolStripButton1
      // 
      this.toolStripButton1.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
      this.toolStripButton1.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.toolStripButton1.Name = "toolStripButton1";
      this.toolStripButton1.Size = new System.Drawing.Size(75, 22);
      this.toolStripButton1.Text = "Aggiorna";
      // 
      // gestioneUtentiToolStripMenuItem
      // 
      this.gestioneUtentiToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("gestioneUtentiToolStripMenuItem.Image")));
      this.gestioneUtentiToolStripMenuItem.Name = "gestioneUtentiToolStripMenuItem";
      this.gestioneUtentiToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
      this.gestioneUtentiToolStripMenuItem.Text = "Gestione utenti...";
      this.gestioneUtentiToolStripMenuItem.Click += new System.EventHandler(this.gestioneUtentiToolStripMenuItem_Click);
      // 
      // background_LoadFromCloud
      // 
      this.background_LoadFromCloud.WorkerReportsProgress = true;
      this.background_LoadFromCloud.WorkerSupportsCancellation = true;
      this.background_LoadFromCloud.DoWork += new System.ComponentModel.DoWorkEventHandler(this.background_LoadFromCloud_DoWork);
      this.background_LoadFromCloud.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.background_LoadFromCloud_RunWorkerCompleted);
      // 
      // pnl_render_main
      // 
      this.pnl_render_main.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.pnl_render_main.Controls.Add(this.ucRicettaAdv1);
      this.pnl_render_main.Controls.Add(this.pnl_render_bottom);
      this.pnl_render_main.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pnl_render_main.Location = new System.Drawing.Point(201, 24);
      this.pnl_render_main.Name = "pnl_render_main";
      this.pnl_render_main.Size = new System.Drawing.Size(583, 516);
      this.pnl_render_main.TabIndex = 10;
      // 
      // ucRicettaAdv1
      // 
      this.ucRicettaAdv1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.ucRicettaAdv1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.ucRicettaAdv1.Location = new System.Drawing.Point(0, 0);
      this.ucRicettaAdv1.Margin = new System.Windows.Forms.Padding(4);
      this.ucRicettaAdv1.Name = "ucRicettaAdv1";
      this.ucRicettaAdv1.Refreshing = false;
      this.ucRicettaAdv1.Size = new System.Drawing.Size(581, 434);
      this.ucRicettaAdv1.TabIndex = 8;
      // 
      // pnl_render_bottom
      // 
      this.pnl_render_bottom.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.pnl_render_bottom.Controls.Add(this.groupBox4);
      this.pnl_render_bottom.Controls.Add(this.groupBox2);
      this.pnl_render_bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.pnl_render_bottom.Location = new System.Drawing.Point(0, 434);
      this.pnl_render_bottom.Name = "pnl_render_bottom";
      this.pnl_render_bottom.Size = new System.Drawing.Size(581, 80);
      this.pnl_render_bottom.TabIndex = 10;
      // 
      // Ricetta
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.ClientSize = new System.Drawing.Size(784, 562);
      this.Controls.Add(this.pnl_render_main);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.statusStrip1);
      this.Controls.Add(this.menuStrip1);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MinimumSize = new System.Drawing.Size(800, 600);
      this.Name = "Ricetta";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Gestione studio";
      this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Ricetta_FormClosing);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Ricetta_FormClosed);
      this.Shown += new System.EventHandler(this.Ricetta_Shown);
      this.Resize += new System.EventHandler(this.Ricetta_Resize);
      this.groupBox1.ResumeLayout(false);
      this.contextMenuCercaPaziente.ResumeLayout(false);
      this.pnl_buttons_container.ResumeLayout(false);
      this.contextMenuStrip3.ResumeLayout(false);
      this.statusStrip1.ResumeLayout(false);
      this.statusStrip1.PerformLayout();
      this.groupBox4.ResumeLayout(false);
      this.groupBox4.PerformLayout();
      this.menuStrip1.ResumeLayout(false);
      this.menuStrip1.PerformLayout();
      this.groupBox2.ResumeLayout(false);
      this.groupBox2.PerformLayout();
      this.contextDatePicker.ResumeLayout(false);
      this.grpb_prescription_to_show.ResumeLayout(false);
      this.grpb_prescription_to_show.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.nupd_dgQueryLimit)).EndInit();
      this.pnl_render_main.ResumeLayout(false);
      this.pnl_render_bottom.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

		}
		
		#endregion
	}
}
