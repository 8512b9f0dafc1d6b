/*
 * A dialog that lists every user of type Medico with their current substitute, and lets the
 * operator set or clear the substitute for each row, saving each change through AdoUserDao. The
 * constructor first runs SynchronizeGuest, which writes substitutes for guest doctors to the
 * database, and then LoadUsers, so the grid already shows those writes. The database parameters
 * are cloned before checkCloudActive, which needs them. Clicks on the button columns go to
 * viewUtenti_CellClick. Closing is cancelled while CheckGuestUserSubstitution finds a guest doctor
 * with no usable substitute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using Utility;
using MilleBridge;
using Beans;
using MilleBridge.Queue;
using System.Linq;
using Elvetia.PDS.Contract;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Beans;
using Newtonsoft.Json;
using Elvetia.PDS.Gate;

namespace Elvetia.PDS.Framework
{
    internal class GestioneUtenti : Form
    {
        private static ILog logger = LogManager.GetLogger(typeof(GestioneUtenti));
        /// <summary>
        /// Set by the first constructor; the parameterless one leaves it null, so checkCloudActive
        /// resolves it from the session.
        /// </summary>
        private IdMwUser _currentUserId;
        private string _objCfg = String.Empty;
        /// <summary>
        /// Filled in the constructor after LoadUsers; checkCloudActive and viewUtenti_CellClick
        /// open MilleDbStorage with it.
        /// </summary>
        private DBConnectionParams _dbParams;
        /// <summary>
        /// Becomes true once any associated doctor has new RRS enabled; viewUtenti_CellClick does
        /// its per-user check only when this is set.
        /// </summary>
        private Boolean _isCloudActive;

        private IContainer components;
        private GroupBox groupBox1;
        private DataGridView viewUtenti;
        private StatusStrip ss_Settings;
        private ToolStripStatusLabel toolStripStatus_info;
        private TextBox txtMessaggio;
        private DataGridViewTextBoxColumn MedicoTitolare;
        private DataGridViewTextBoxColumn SostituitoDa;
        private DataGridViewButtonColumn SceltaSostituto;
        private DataGridViewButtonColumn RimuoviSostituzione;

        public String ObjectConfiguration
        {
            get { return _objCfg; }
        }
        public GestioneUtenti(IdMwUser userId)
        {
            _currentUserId = userId;
            InitializeComponent();
            toolStripStatus_info.Text = "Non ci sono sostituzioni attive.";
            SynchronizeGuest();

            LoadUsers();
            // Must come before checkCloudActive, which passes _dbParams to UserAdapter and
            // MilleDbStorage.
            _dbParams = GlobalsPds.BackEnd.CloneToDbConnectionParams();

            checkCloudActive();

        }

        /// <summary>
        /// With no user id, checkCloudActive reads the logged user from the session key
        /// PDS_LOGGED_USERID.
        /// </summary>
        public GestioneUtenti()
        {
            InitializeComponent();
            toolStripStatus_info.Text = "Non ci sono sostituzioni attive.";
            SynchronizeGuest();

            LoadUsers();
            _dbParams = GlobalsPds.BackEnd.CloneToDbConnectionParams();

            checkCloudActive();

        }

        /// <summary>
        /// Reads the associated doctors' codici fiscali as a JSON string list from
        /// PDS_LOGGED_USER_ASSOCIATI and maps each one to its MW id through GetUserFromCF. It stops
        /// at the first id whose repository has new RRS enabled. Any exception is only logged, so
        /// the flag stays false unless it was already set.
        /// </summary>
        private void checkCloudActive()
        {
            try
            {
                if (_currentUserId == null)
                {
                    string userId = MW_SessionParams.Get("PDS_LOGGED_USERID");
                    if (!string.IsNullOrEmpty(userId))
                        _currentUserId = new IdMwUser(userId);
                }
                if (_currentUserId != null)
                {
                    using (MilleBridge.Adapter.UserAdapter ua = new MilleBridge.Adapter.UserAdapter(_dbParams))
                    {
                        // vedo lista medici accessori
                        IList<string> list = JsonConvert.DeserializeObject<IList<string>>(MW_SessionParams.Get("PDS_LOGGED_USER_ASSOCIATI"));
                        // A separate MilleDbStorage is opened and disposed for each codice
                        // fiscale.
                        foreach (string codiceFiscale in list)
                        {
                            //vedo se al medico fiscale è assegnato il repository
                            using (MilleBridge.MilleDbStorage mdbs = new MilleBridge.MilleDbStorage(_dbParams))
                            {
                                string userIdMw = ua.GetUserFromCF(codiceFiscale).IdMw.IdStr;
                                if (mdbs.IsNewRRSEnabled(userIdMw))
                                {
                                    _isCloudActive = true;
                                    // One enabled associated doctor is enough, so the remaining
                                    // codici fiscali are not checked.
                                    break;
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        /// <summary>
        /// Column indexes follow the order in InitializeComponent. Column 0 holds the doctor's User
        /// in its Tag, column 1 holds the substitute User or null, column 2 is the Scegli button
        /// and column 3 is the x button. RowIndex &gt;= 0 skips header clicks, which report -1.
        /// </summary>
        private void viewUtenti_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 2 && e.RowIndex >= 0)
            {
                IdMwUser userIdMw = ((User)(viewUtenti.Rows[e.RowIndex].Cells[0].Tag)).IdMw;

                //Verifica che l'utente abbia abilitato le feature cloud 
                bool cloudEnabledForUser = false;
                // When no associated doctor is cloud-enabled, SceltaUtente is built with false and
                // the database is not queried.
                if (_isCloudActive == true)
                {
                    using (MilleBridge.MilleDbStorage mdbs = new MilleBridge.MilleDbStorage(_dbParams))
                    {
                        cloudEnabledForUser = mdbs.IsNewRRSEnabled(userIdMw.IdStr);
                    }
                }
                SceltaUtente su = new SceltaUtente(cloudEnabledForUser);
                // Holds the clicked doctor plus each doctor whose row already has a substitute. If
                // the clicked row is already substituted, its id appears twice.
                List<IdMwUser> ids = new List<IdMwUser>();
                ids.Add(((User)(viewUtenti.Rows[e.RowIndex].Cells[0].Tag)).IdMw);

                foreach (DataGridViewRow dgvr in viewUtenti.Rows)
                {
                    if (dgvr.Cells[1].Tag != null)
                    {
                        // non inseriamo in elenco l'utente sostituito stesso (altrimenti resterebbe nell'elenco finche non facciamo accesso)
                        ids.Add(((User)(dgvr.Cells[0].Tag)).IdMw);
                    }
                }
                su.CaricaUtentiDaFigure(userIdMw, ids);
                su.TopMost = true;
                su.TopLevel = true;
                su.ShowDialog();
                // A null SelectedID means the picker closed without a choice, and nothing changes.
                if (su.SelectedID != null)
                {
                    using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        User sostit = adoUser.FindById(su.SelectedID);
                        if (sostit != null)
                        {
                            // The grid is updated first. The saved record is then read fresh with
                            // FindById, not taken from the row Tag.
                            viewUtenti.Rows[e.RowIndex].Cells[1].Value = sostit.Nome;
                            viewUtenti.Rows[e.RowIndex].Cells[1].Tag = sostit;
                            User medicoSostituito = adoUser.FindById(userIdMw);  // medico su cui è stato premuto il pulsante della sostituzione
                            medicoSostituito.SostitutoAttualeIdMw = sostit.IdMw;
                            adoUser.SaveOrUpdateFromMW(medicoSostituito, false);
                        }
                    }
                }
            }
            // This is a separate if, not an else. The x button acts only when column 1 holds a
            // substitute, so clicking it on an empty row does nothing.
            if (e.ColumnIndex == 3 && e.RowIndex >= 0 && viewUtenti.Rows[e.RowIndex].Cells[1].Tag != null)
            {
                using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    // Applico traccia di modifica su utente nel caso l'utente di riferimento 
                    IdMwUser idMwUser = ((User)(viewUtenti.Rows[e.RowIndex].Cells[0].Tag)).IdMw;
                    User utente = adoUser.FindById(idMwUser);
                    // Setting the substitute to null and saving clears the substitution in the
                    // database before the cells are emptied.
                    utente.SostitutoAttualeIdMw = null;
                    adoUser.SaveOrUpdateFromMW(utente, false);
                    viewUtenti.Rows[e.RowIndex].Cells[1].Value = "";
                    viewUtenti.Rows[e.RowIndex].Cells[1].Tag = null;
                }
            }
        }
        /// <summary>
        /// Adds one row per Medico and appends " (Medico Ospite)" for guests. A substitute is shown
        /// only if it resolves and its Nome differs from the doctor's. A guest whose substitute is
        /// himself therefore shows an empty cell. Errors are logged and rethrown as a generic
        /// Exception, which leaves the constructor.
        /// </summary>
        private void LoadUsers()
        {
            try
            {
                List<User> users = new List<User>();
                using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    users = adoUser.FindAll();

                }

                foreach (User user in users)
                {
                    if (user.Tipo == TipoUtente.Medico)
                    {
                        int rowNumber = viewUtenti.Rows.Add();
                        viewUtenti.Rows[rowNumber].Cells[0].Value = user.Nome + (user.SonoOspite ? " (Medico Ospite)" : "");
                        viewUtenti.Rows[rowNumber].Cells[0].Tag = user;

                        if (user.SostitutoAttualeIdMw != null)
                        {
                            // Opens another DAO for every doctor who has a substitute.
                            using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                            {
                                User medicoSostituto = adoUser.FindById(user.SostitutoAttualeIdMw);
                                if (medicoSostituto != null && !(medicoSostituto.Nome.Equals(user.Nome)))
                                {
                                    // The label keeps its initial text unless at least one
                                    // substitute is shown.
                                    toolStripStatus_info.Text = "Ci sono sostituzioni attive.";
                                    viewUtenti.Rows[rowNumber].Cells[1].Value = medicoSostituto.Nome;
                                    viewUtenti.Rows[rowNumber].Cells[1].Tag = medicoSostituto;
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw (new Exception("Errore nel caricamento degli utenti (LoadUsers)"));
            }
        }

        /// <summary>
        /// A true result from the check keeps the dialog open.
        /// </summary>
        private void GestioneUtenti_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = CheckGuestUserSubstitution();
        }

        /// <summary>
        /// Returns true when any guest Medico has a null substitute or a substitute equal to his
        /// own id. For example, a guest A with SostitutoAttualeIdMw equal to A's id gives true, and
        /// the warning is shown.
        /// </summary>
        public static bool CheckGuestUserSubstitution()
        {
            List<User> users = new List<User>();
            using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                users = adoUser.FindAll();
            }
            // per ogni utente ospite, verifico se il suo sostituto attuale è lui stesso oppure null
            // Se per almeno un utente vera la condizione, restituisco false in modo da non far chiudere il popup.
            bool result = users.Where(u => u.Tipo == TipoUtente.Medico && u.SonoOspite && (u.SostitutoAttualeIdMw == null || u.SostitutoAttualeIdMw.IdStr == u.IdMw.IdStr)).Select(u => u.IdMw).Count() > 0;

            if (result)
            {
                TopMostMessageBox.Show("Attenzione! E' obbligatorio impostare una sostituzione per i medici ospiti.", "Sostituzione", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

            return result;
        }

        /// <summary>
        /// Compila i campi Sostituto attuale per i medici ospiti sulla base della figura definita in Medico principale.
        /// Questo perchè se un medico è associato come ospite a un solo medico significa che quella relazione è univoca 
        /// e tutti i pazienti creati/modificati dal medico ospite devono essere associati al medico di riferimento.
        /// </summary>
        private void SynchronizeGuest()
        {
            // For each guest Medico with a non-empty id, counts the figures that are not
            // ConsultazioneReferti and whose CodiceMedico differs from CodiceUtente.
            try
            {
                List<User> users = new List<User>();
                using (AdoUserDao adoUser = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    users = adoUser.FindAll();
                }

                using (AdoUserDao adoUserDao = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                using (AdoFiguraDao adoFigura = new AdoFiguraDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                {
                    foreach (User utente in users)
                    {
                        if (utente != null &&
                                !string.IsNullOrEmpty(utente.IdMw.IdStr) &&
                                utente.Tipo == TipoUtente.Medico &&
                                utente.SonoOspite)
                        {
                            // Example: figures [ConsultazioneReferti, one pointing to Y] give a
                            // count of 1, so Y is saved as substitute. Figures [Y, Z] reach 2 and
                            // break, so nothing is written. With no figures nothing is written
                            // either.
                            IEnumerable<Figura> figure = adoFigura.getFigureFromMedico(utente.IdMw);

                            int numFigureContate = 0;
                            // This placeholder is read only when the count is 1, and in that case
                            // it has already been replaced by the single figure's CodiceUtente.
                            IdMwUser id = new IdMwUser();
                            foreach (Figura f in figure)
                            {
                                // Aggiungo controllo per non prendere in considerazione le associazioni Medico Ospite / Contabilizzazione
                                if (f.TipoUtente != TipoUtente.ConsultazioneReferti &&
                                    f.CodiceMedico.IdStr != f.CodiceUtente.IdStr)
                                {
                                    numFigureContate++;
                                    if (numFigureContate > 1)
                                        break;
                                    else
                                        id = f.CodiceUtente;
                                }
                            }

                            if (numFigureContate == 1)
                            {
                                // The guest is re-read through the second DAO and saved with
                                // SostitutoAttualeIdMw set.
                                User ospite = adoUserDao.FindById(utente.IdMw);
                                ospite.SostitutoAttualeIdMw = id;
                                adoUserDao.SaveOrUpdateFromMW(ospite, false);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged at Debug level and swallowed, so construction goes on to
                // LoadUsers.
                logger.Debug(e);
            }
        }

        /// <summary>
        /// Disposes the designer container, if one exists, before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the four grid columns in the order that viewUtenti_CellClick's indexes rely on. It
        /// also wires the CellClick and FormClosing handlers.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(GestioneUtenti));
            this.groupBox1 = new GroupBox();
            this.txtMessaggio = new TextBox();
            this.ss_Settings = new StatusStrip();
            this.toolStripStatus_info = new ToolStripStatusLabel();
            this.viewUtenti = new DataGridView();
            this.MedicoTitolare = new DataGridViewTextBoxColumn();
            this.SostituitoDa = new DataGridViewTextBoxColumn();
            this.SceltaSostituto = new DataGridViewButtonColumn();
            this.RimuoviSostituzione = new DataGridViewButtonColumn();
            this.groupBox1.SuspendLayout();
            this.ss_Settings.SuspendLayout();
            ((ISupportInitialize)(this.viewUtenti)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtMessaggio);
            this.groupBox1.Controls.Add(this.ss_Settings);
            this.groupBox1.Controls.Add(this.viewUtenti);
            this.groupBox1.Location = new Point(3, 2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(572, 405);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // txtMessaggio
            // 
            this.txtMessaggio.BackColor = SystemColors.Control;
            this.txtMessaggio.BorderStyle = BorderStyle.FixedSingle;
            this.txtMessaggio.Dock = DockStyle.Top;
            this.txtMessaggio.Location = new Point(3, 16);
            this.txtMessaggio.Multiline = true;
            this.txtMessaggio.Name = "txtMessaggio";
            this.txtMessaggio.Size = new Size(566, 26);
            this.txtMessaggio.TabIndex = 14;
            this.txtMessaggio.Text = "Se un medico è assente scegli chi firma per lui oppure chiudi";
            // 
            // ss_Settings
            // 
            this.ss_Settings.Items.AddRange(new ToolStripItem[] {
            this.toolStripStatus_info});
            this.ss_Settings.Location = new Point(3, 380);
            this.ss_Settings.Name = "ss_Settings";
            this.ss_Settings.Size = new Size(566, 22);
            this.ss_Settings.TabIndex = 13;
            this.ss_Settings.Text = "Settings";
            // 
            // toolStripStatus_info
            // 
            this.toolStripStatus_info.Name = "toolStripStatus_info";
            this.toolStripStatus_info.Size = new Size(0, 17);
            // 
            // viewUtenti
            // 
            this.viewUtenti.AllowUserToAddRows = false;
            this.viewUtenti.AllowUserToDeleteRows = false;
            this.viewUtenti.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.viewUtenti.Columns.AddRange(new DataGridViewColumn[] {
            this.MedicoTitolare,
            this.SostituitoDa,
            this.SceltaSostituto,
            this.RimuoviSostituzione});
            this.viewUtenti.EnableHeadersVisualStyles = false;
            this.viewUtenti.Location = new Point(3, 42);
            this.viewUtenti.Name = "viewUtenti";
            this.viewUtenti.RowHeadersVisible = false;
            this.viewUtenti.RowTemplate.Height = 25;
            this.viewUtenti.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.viewUtenti.Size = new Size(566, 335);
            this.viewUtenti.TabIndex = 0;
            this.viewUtenti.CellClick += new DataGridViewCellEventHandler(this.viewUtenti_CellClick);
            // 
            // MedicoTitolare
            // 
            this.MedicoTitolare.HeaderText = "Medico titolare";
            this.MedicoTitolare.Name = "MedicoTitolare";
            this.MedicoTitolare.ReadOnly = true;
            this.MedicoTitolare.Width = 200;
            // 
            // SostituitoDa
            // 
            this.SostituitoDa.HeaderText = "Sostituito da";
            this.SostituitoDa.Name = "SostituitoDa";
            this.SostituitoDa.ReadOnly = true;
            this.SostituitoDa.Width = 200;
            // 
            // SceltaSostituto
            // 
            this.SceltaSostituto.HeaderText = "";
            this.SceltaSostituto.Name = "SceltaSostituto";
            this.SceltaSostituto.ReadOnly = true;
            this.SceltaSostituto.Text = "Scegli";
            this.SceltaSostituto.UseColumnTextForButtonValue = true;
            this.SceltaSostituto.Width = 40;
            // 
            // RimuoviSostituzione
            // 
            this.RimuoviSostituzione.HeaderText = "";
            this.RimuoviSostituzione.Name = "RimuoviSostituzione";
            this.RimuoviSostituzione.Text = "x";
            this.RimuoviSostituzione.UseColumnTextForButtonValue = true;
            this.RimuoviSostituzione.Width = 30;
            // 
            // GestioneUtenti
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(579, 410);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "GestioneUtenti";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "GestioneUtenti";
            this.FormClosing += new FormClosingEventHandler(this.GestioneUtenti_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ss_Settings.ResumeLayout(false);
            this.ss_Settings.PerformLayout();
            ((ISupportInitialize)(this.viewUtenti)).EndInit();
            this.ResumeLayout(false);
        }
    }


}
