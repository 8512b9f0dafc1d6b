using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Microsoft.VisualBasic;
using Elvetia.Millewin.Contract;
using Elvetia.PDS.Contract;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Elvetia.PDS.Framework;
using Utility;

namespace Elvetia.PDS.Framework
{

    public class ConfiguazioneStampanti : Form
    {
        enum PrintersType { Red = 0, White, Promemoria };
        /// <summary>
        /// The control whose menu is open. button_Click, button_set_Click and
        /// gridCollaboratori_CellContentClick set it; its Tag is either a slot label or a grid
        /// cell. tspPrinter_Click resets it to null when it finishes, and SetAlignement and
        /// SetPaperSize read it to find the slot.
        /// </summary>
        Control _ctlButton;
        private PrintersInfo _pInfo;
        private readonly IMillewin _millewin;
        
        private readonly IUser _userMw;
        /// <summary>
        /// Evaluated as a field initializer, before the constructor body runs. The holder lookups
        /// in Configura and the template query in GetRicettario use it, while the collaborator grid
        /// uses GlobalsPds.BackEnd instead.
        /// </summary>
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>
        /// The profile being edited. CaricaDati loads it from GlobalsPds.PrinterSettings, every
        /// slot handler changes it, and button8_Click hands it back through UserSelectedPrinter_set
        /// before saving.
        /// </summary>
        PdsUserPrinterSettings pdsSelectedPrint;

        /// <summary>
        /// While true, cmbAmbulatori_SelectedIndexChanged and cmbSost_SelectedIndexChanged return
        /// at once, so setting SelectedItem from code does not start a reload.
        /// </summary>
        bool refreshDisabled = false;
        private IContainer components;
        private Button button8;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private GroupBox groupBox2;
        private Label lblDematCollaboratore;
        private Label lblDemat;
        private Button button5;
        private Button button6;
        private GroupBox groupBox1;
        private Label lblBiancheCollaboratore;
        private Label lblBianche;
        private Button button4;
        private Button button3;
        private GroupBox groupRossaSSN;
        private Label lblSsnCollaboratore;
        private Label lblSsn;
        private Button button2;
        private Button button1;
        private bool _bInvokedByMillewin;
        /// <summary>
        /// Shared printer picker for all slot buttons and grid cells. CaricaMenuStampanti refills
        /// it, and its first item carries the Tag "EMPTY" to mean no printer.
        /// </summary>
        public ContextMenuStrip menuStripStampanti;
        private PictureBox pictureBox1;
        private ImageList bulletIcons;
        private PictureBox pictureBox6;
        private PictureBox pictureBox5;
        private PictureBox pictureBox4;
        private PictureBox pictureBox3;
        private PictureBox pictureBox2;
        private DataGridView gridCollaboratori;
        private DataGridViewTextBoxColumn colCollaboratore;
        private DataGridViewLinkColumn colSSN;
        private DataGridViewLinkColumn colFasciaC;
        private DataGridViewLinkColumn colDemat;
        private TabPage tabPage3;
        private GroupBox groupBox4;
        private CheckBox checkBox7;
        private CheckBox checkBox6;
        private CheckBox checkBox5;
        private CheckBox checkBox4;
        private CheckBox checkBox3;
        private TextBox txtML;
        private TextBox txtMT;
        private Label label2;
        private Label label1;
        private ComboBox comboBox1;
        private GroupBox groupBox3;
        private CheckBox chkSelezionaStampante;
        private CheckBox chkGrassetto;
        private Button btnSetPromCollab;
        private Button btnSetProm;
        private Button btnSetBiancheCollab;
        private Button btnSetBianche;
        private Button btnSetSSN;
        private Button btnSetSSNCollab;
        private ContextMenuStrip menuPrinterSettings;
        private ToolStripMenuItem deToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem orientamentoStampaToolStripMenuItem;
        private ToolStripMenuItem automaticoToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem orizzontaleToolStripMenuItem;
        private ToolStripMenuItem verticaleToolStripMenuItem;
        private ToolStripMenuItem formatoToolStripMenuItem;
        private ToolStripMenuItem automaticoToolStripMenuItem1;
        private ToolStripMenuItem a4ToolStripMenuItem;
        private ToolStripMenuItem a5ToolStripMenuItem;
        private CheckBox chkAdatta;
        private CheckBox chkRiduci;
        private SplitContainer splitContainer1;
        private TreeView treeView1;
        private PropertyGrid propertyGrid1;
        private GroupBox groupBox5;
        private Button btnRinominaAmb;
        private ComboBox cmbAmbulatori;
        private PictureBox pictureBox7;
        private Button btnEliminaAmb;
        private TabPage tabPage4;

        /// <summary>
        /// The host and its user are stored before Configura runs, because Configura reads _userMw
        /// and _millewin. InitializeComponent must come first as well, since Configura fills
        /// controls it creates.
        /// </summary>
        public ConfiguazioneStampanti(IMillewin mille, bool bInvokedByMillewin = false)
        {
            _bInvokedByMillewin = bInvokedByMillewin;
            _userMw = mille.User;
            _millewin = mille;
            InitializeComponent();
            Configura();
        }

        /// <summary>
        /// Rebuilds the whole window from GlobalsPds.PrinterSettings. It runs on open and again
        /// after each room or holder change, with refreshDisabled raised for the duration.
        /// </summary>
        private void Configura()
        {
            refreshDisabled = true;
            // Rooms load first. Selecting the one marked InUso would otherwise fire
            // cmbAmbulatori_SelectedIndexChanged while settings are still half loaded.
            CaricaAmbulatori();
            CaricaMenuStampanti();
            if (_userMw.Tipo != TipoUtente.Segretaria)
            {
                // Users of type Segretaria get no collaborator grid or tree; InizializzaButtons
                // also removes that tab for them.
                CaricaGrigliaStampanti();
            }
            // CaricaDati must run before AggiornaLabelStampanti and VerificaStampanti, because
            // both read the slots of pdsSelectedPrint that it loads.
            CaricaDati();
            AggiornaLabelStampanti();
            VerificaStampanti();
            CaricaRicettarioPersonale();

            // Links each slot button to its label through Tag, which is how tspPrinter_Click,
            // button_set_Click, SetAlignement and SetPaperSize tell the six slots apart.
            InizializzaButtons();

            // Only a substitute sees lblSost and cmbSost. These let the user choose which holder's
            // profile the form edits.
            if (_millewin.User.Tipo == TipoUtente.Sostituto)
            {
                lblSost.Visible = true;
                cmbSost.Visible = true;
                // Cleared first because Configura runs again after every room or holder change.
                cmbSost.Items.Clear();
                var titolari = _millewin.User.TitolariAssociati;
                // The user's own CodiceFiscale is added once to the list of holders, so their own
                // profile can be chosen as well.
                if (!titolari.Contains(_millewin.User.CodiceFiscale))
                {
                    titolari.Add(_millewin.User.CodiceFiscale);
                }
                foreach (var t in titolari)
                {
                    try
                    {
                        IUser p;
                        // Each holder is looked up with a new adapter. If the lookup throws, the
                        // catch below skips that holder, so it is left out of the combo.
                        using (var adapter = new MilleBridge.Adapter.UserAdapter(_connectionParams))
                        {
                            p = adapter.GetUserFromCF(t);
                        }
                        // A holder is listed only if UserSelectedPrinters has at least one entry
                        // whose UserId equals the holder's IdStr.
                        if (GlobalsPds.PrinterSettings.UserSelectedPrinters.FindAll(u => u.UserId == p.IdMw.IdStr).Count > 0)
                        {
                            ComboboxItem cmbi = new ComboboxItem();
                            cmbi.Text = p.Cognome + " " + p.Nome;
                            // The combo stores the IdEsa form. cmbSost_SelectedIndexChanged copies
                            // it into GlobalsPds.UserIdPrinterSettings, and CaricaDati and the
                            // preselection check rebuild an IdMwUser from it, so the comparisons
                            // happen on IdStr.
                            cmbi.Value = p.IdMw.IdEsa;
                            cmbSost.Items.Add(cmbi);
                            // Preselects the holder whose settings are currently loaded. This
                            // happens while refreshDisabled is true, so it does not trigger a
                            // reload.
                            if (p.IdMw.IdStr == new IdMwUser(GlobalsPds.UserIdPrinterSettings).IdStr)
                            {
                                cmbSost.SelectedItem = cmbi;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // non lo trovo
                    }
                }
            }

            // Lowered only after every control is filled, so later selections made by the user
            // reach their handlers again.
            refreshDisabled = false;
        }

        /// <summary>
        /// Loads the three template choices from session options that hold a mille_testi rowid. A
        /// non-empty option checks its box and shows its combo. Each combo is bound to the
        /// GetRicettario list for type "T", "A" or "R", with Key as value and Value as the
        /// displayed title.
        /// </summary>
        private void CaricaRicettarioPersonale()
        {
            var fnTer = _millewin.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC");
            var fnAcc = _millewin.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC_ACC");
            var fnRia = _millewin.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC_RIA");

            chkModuloTER.Checked = !string.IsNullOrEmpty(fnTer);
            chkModuloACC.Checked = !string.IsNullOrEmpty(fnAcc);
            chkModuloRIC.Checked = !string.IsNullOrEmpty(fnRia);
            cmbModuloRIC.Visible = chkModuloRIC.Checked;
            cmbModuloTER.Visible = chkModuloTER.Checked;
            cmbModuloACC.Visible = chkModuloACC.Checked;

            cmbModuloTER.DataSource = GetRicettario("T");
            cmbModuloTER.ValueMember = "Key";
            cmbModuloTER.DisplayMember = "Value";

            cmbModuloACC.DataSource = GetRicettario("A");
            cmbModuloACC.ValueMember = "Key";
            cmbModuloACC.DisplayMember = "Value";

            cmbModuloRIC.DataSource = GetRicettario("R");
            cmbModuloRIC.ValueMember = "Key";
            cmbModuloRIC.DisplayMember = "Value";

            // Set only after DataSource and ValueMember, because SelectedValue is matched against
            // the Key of the bound pairs.
            cmbModuloRIC.SelectedValue = fnRia;
            cmbModuloTER.SelectedValue = fnTer;
            cmbModuloACC.SelectedValue = fnAcc;

            // The handlers are attached after the boxes are loaded, so setting Checked above does
            // not trigger them.
            chkModuloTER.CheckedChanged += ChkModulo_CheckedChanged;
            chkModuloACC.CheckedChanged += ChkModulo_CheckedChanged;
            chkModuloRIC.CheckedChanged += ChkModulo_CheckedChanged;
        }

        /// <summary>
        /// Controls visibility only. The chosen template is written only when SalvaRicettari runs
        /// on save.
        /// </summary>
        private void ChkModulo_CheckedChanged(object sender, EventArgs e)
        {
            cmbModuloTER.Visible = chkModuloTER.Checked;
            cmbModuloACC.Visible = chkModuloACC.Checked;
            cmbModuloRIC.Visible = chkModuloRIC.Checked;
        }

        /// <summary>
        /// Returns the non-library rows of mille_testi for one tipo as pairs of rowid and titolo,
        /// both as strings, sorted by title. If no row matches, the list is empty and the combo
        /// bound to it has nothing to choose. The query runs on a connection made by
        /// CreateConnection with the same connection string.
        /// </summary>
        private List<KeyValuePair<string, string>> GetRicettario(string tipo)
        {
            var rc = new List<KeyValuePair<string, string>>();
            using (var dao = new MilleBridge.MilleDbStorage(_connectionParams))
            {
                var df = dao.ProviderFactory;
                using (var conn = CreateConnection(_connectionParams.ConnectionString()))
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "SELECT rowid, titolo FROM mille_testi WHERE ( tipo = @tipo ) AND ( biblioteca <> 1 ) ORDER BY titolo ASC ";
                        var parTipo = command.CreateParameter();
                        parTipo.ParameterName = "tipo";
                        // A null tipo is sent as DBNull, and no row can match a NULL comparison.
                        parTipo.Value = (object)tipo ?? DBNull.Value;
                        command.Parameters.Add(parTipo);

                        using (var dr = command.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Both columns are converted with ToString, so Key is the rowid as
                                // text. That is the form in which the session options store it and
                                // in which SelectedValue compares it.
                                rc.Add(new KeyValuePair<string, string>(dr[0].ToString(), dr[1].ToString()));
                            }
                        }
                    }
                }
            }
            return rc;
        }

        /// <summary>
        /// Resolves the ADO.NET factory registered under the invariant name "Npgsql" and returns an
        /// unopened connection. The caller opens it and disposes it.
        /// </summary>
        static private DbConnection CreateConnection(string connectionString)
        {
            var factory = DbProviderFactories.GetFactory("Npgsql");
            var ris = factory.CreateConnection();
            ris.ConnectionString = connectionString;
            return ris;
        }

        /// <summary>
        /// Fills the collaborator tab. Every user of type Segretaria gets a tree node, and also a
        /// grid row when a figure record exists for them together with the current user. Each tree
        /// node has three leaves whose Tags hold the Default entry of the Red, White and Demat
        /// slots of the collaborator profile kept for the current user.
        /// </summary>
        private void CaricaGrigliaStampanti()
        {
            List<IUser> list = new List<IUser>();
            using (var ua = new MilleBridge.Adapter.UserAdapter(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
            {
                list = ua.GetList();
            }


            treeView1.Nodes.Clear();
            // Both views are cleared first because Configura can run this again.
            gridCollaboratori.Rows.Clear();
            treeView1.Nodes.Add("root", "Collaboratori");

            foreach (User o in list)
            {
                if (o.Tipo == TipoUtente.Segretaria)
                {
                    using (MilleBridge.Queue.AdoFiguraDao daoToUse = new MilleBridge.Queue.AdoFiguraDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        // If no figure is found, no grid row is added for that collaborator, but
                        // the tree node below is still created.
                        var fig = daoToUse.FindById(o.IdMw, _millewin.User.IdMw);
                        if (fig != null)
                        {
                            int index = this.gridCollaboratori.Rows.Add();
                            DataGridViewRow row = this.gridCollaboratori.Rows[index];
                            row.Cells[0].Value = o.Nome;
                            row.Cells[0].Tag = o.IdMw.IdStr;
                            // An empty printer name is shown as the placeholder text. Every cell's
                            // Tag holds the collaborator's IdStr.
                            row.Cells[1].Value = string.IsNullOrEmpty(fig.PrnRed) ? "<Seleziona stampante>" : fig.PrnRed;
                            row.Cells[1].Tag = o.IdMw.IdStr;
                            row.Cells[2].Value = string.IsNullOrEmpty(fig.PrnWhite) ? "<Seleziona stampante>" : fig.PrnWhite;
                            row.Cells[2].Tag = o.IdMw.IdStr;
                            row.Cells[3].Value = string.IsNullOrEmpty(fig.PrnProm) ? "<Seleziona stampante>" : fig.PrnProm;
                            row.Cells[3].Tag = o.IdMw.IdStr;
                        }
                    }

                    treeView1.Nodes["root"].Nodes.Add(o.IdMw.IdStr, o.Nome);
                    // Profiles are keyed by both the current user and the collaborator. If none
                    // exists, an empty one is created and added to the shared settings, so it is
                    // written the next time the room is saved.
                    var collaboratorSettings = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(_millewin.User.IdMw, o.IdMw);
                    if (collaboratorSettings == null)
                    {
                        collaboratorSettings = new PdsUserPrinterSettings();
                        collaboratorSettings.AssociatedId = o.IdMw.IdStr;
                        collaboratorSettings.UserId = _millewin.User.IdMw.IdStr;
                        GlobalsPds.PrinterSettings.UserSelectedPrinter_add(collaboratorSettings);
                    }

                    // Only these leaves carry a Tag. treeView1_NodeMouseClick shows a Tag in
                    // propertyGrid1 only when it is a PdsPrinterSettings, so clicking the root or
                    // a collaborator node does nothing.
                    TreeNode tn_Red = new TreeNode() { Text = "Ricetta Rossa", Tag = collaboratorSettings.Red.Default, Name = "prnRed" };
                    TreeNode tn_White = new TreeNode() { Text = "Ricetta Bianca", Tag = collaboratorSettings.White.Default, Name = "prnWhite" };
                    TreeNode tn_Proms = new TreeNode() { Text = "Ricetta Dematerializzata", Tag = collaboratorSettings.Demat.Default, Name = "prnDem" };
                    treeView1.Nodes["root"].Nodes[o.IdMw.IdStr].Nodes.Add(tn_Red);
                    treeView1.Nodes["root"].Nodes[o.IdMw.IdStr].Nodes.Add(tn_White);
                    treeView1.Nodes["root"].Nodes[o.IdMw.IdStr].Nodes.Add(tn_Proms);



                }
            }

        }

        /// <summary>
        /// Rebuilds the printer picker: first "&lt;Nessuna Stampante&gt;", tagged "EMPTY", then one
        /// item for each name in PrinterSettings.InstalledPrinters. comboBox1 gets the same names
        /// without the empty entry, and each Item uses the name as both text and value.
        /// </summary>
        private void CaricaMenuStampanti()
        {
            menuStripStampanti.Items.Clear();
            comboBox1.Items.Clear();
            ToolStripMenuItem tsm1 = new ToolStripMenuItem("<Nessuna Stampante>");
            tsm1.Tag = "EMPTY";
            tsm1.Click += tspPrinter_Click;
            menuStripStampanti.Items.Add(tsm1);
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                ToolStripMenuItem tsm = new ToolStripMenuItem(p);
                tsm.Click += tspPrinter_Click;
                menuStripStampanti.Items.Add(tsm);
                comboBox1.Items.Add(new Item(p, p));
            }
        }

        /// <summary>
        /// Each picture box shows one slot's status: boxes 1 and 2 are the Red Default and
        /// Collaboratore entries, 3 and 4 the White ones, and 5 and 6 the Demat ones.
        /// </summary>
        private void VerificaStampanti()
        {
            pictureBox1.Image = ImpostaBullet(pdsSelectedPrint.Red.Default.Name);
            pictureBox2.Image = ImpostaBullet(pdsSelectedPrint.Red.Collaboratore.Name);
            pictureBox3.Image = ImpostaBullet(pdsSelectedPrint.White.Default.Name);
            pictureBox4.Image = ImpostaBullet(pdsSelectedPrint.White.Collaboratore.Name);
            pictureBox5.Image = ImpostaBullet(pdsSelectedPrint.Demat.Default.Name);
            pictureBox6.Image = ImpostaBullet(pdsSelectedPrint.Demat.Collaboratore.Name);
        }

        /// <summary>
        /// Picks image 0 of bulletIcons when CheckPrinter accepts the name, and image 1 otherwise.
        /// </summary>
        private Image ImpostaBullet(string printer)
        {
            Image res;
            if (CheckPrinter(printer))
                res = bulletIcons.Images[0];
            else
                res = bulletIcons.Images[1];

            return res;
        }

        /// <summary>
        /// Public and static. It returns true only when a PrintDocument set to this name reports
        /// IsValid. Any exception is treated as a missing printer and gives false.
        /// </summary>
        public static bool CheckPrinter(string printerName)
        {
            bool printerExists;
            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = printerName;
                    printerExists = doc.PrinterSettings.IsValid;
                }
            }
            catch
            {
                printerExists = false;
            }
            return printerExists;
        }

        /// <summary>
        /// Loads the profile of the holder stored in GlobalsPds.UserIdPrinterSettings when that
        /// value is set, which happens after a substitute picks one; otherwise it loads the
        /// logged-in user's profile. Then it copies the profile's flags into the check boxes.
        /// </summary>
        private void CaricaDati()
        {
            var currentUserId = _millewin.User.IdMw;
            if (!string.IsNullOrEmpty(GlobalsPds.UserIdPrinterSettings))
            {
                currentUserId = new IdMwUser(GlobalsPds.UserIdPrinterSettings);
            }

            pdsSelectedPrint = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(currentUserId);
            chkGrassetto.CheckStateChanged -= chkGrassetto_CheckStateChanged;
            chkGrassetto.Checked = pdsSelectedPrint.StampaMaiGrassetto;
            // The handler of chkSelezionaStampante stays attached. If this assignment changes the
            // box, its session option is written during loading.
            chkSelezionaStampante.Checked = pdsSelectedPrint.SelezionaStampantePrimaDiStampare;
            // The bold-text handler is detached before the Checked assignment and attached again
            // after it, so loading does not write the session option.
            chkGrassetto.CheckStateChanged += chkGrassetto_CheckStateChanged;

            // Maps PageScaling onto the two boxes: 2 checks Riduci, 1 checks Adatta, and any other
            // value clears both. Setting these boxes runs their handlers, which write the same
            // value back through SetPageScaling; for example, 2 checks Riduci, that unchecks
            // Adatta, and PageScaling stays 2.
            if (pdsSelectedPrint.PageScaling == 2)
            {
                chkAdatta.Checked = false;
                chkRiduci.Checked = true;
            }
            else if (pdsSelectedPrint.PageScaling == 1)
            {
                chkAdatta.Checked = true;
                chkRiduci.Checked = false;
            }
            else
            {
                chkAdatta.Checked = false;
                chkRiduci.Checked = false;
            }
        }

        /// <summary>
        /// Writes "1" or "0" to the session option at once, then mirrors the value into the edited
        /// profile.
        /// </summary>
        private void chkGrassetto_CheckStateChanged(object sender, EventArgs e)
        {
            _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\stampa_mai_grassetto", chkGrassetto.Checked ? "1" : "0");
            pdsSelectedPrint.StampaMaiGrassetto = chkGrassetto.Checked;
        }

        /// <summary>
        /// Stores the printer picked from menuStripStampanti into the slot whose label is the Tag
        /// of the opener. The "EMPTY" item stores an empty name. When the Tag is not a label, it is
        /// the grid cell passed in by gridCollaboratori_CellContentClick, and the cell is handed to
        /// button_set_Click. Any exception is swallowed, and _ctlButton is still reset.
        /// </summary>
        void tspPrinter_Click(object sender, EventArgs e)
        {
            try
            {
                var tip = ((ToolStripMenuItem)sender).Tag;
                // A right-click on button1 opens this menu as its context menu, without button_Click.
                Control ctlLabel = (_ctlButton ?? menuStripStampanti.SourceControl).Tag as Control;
                if (ctlLabel != null)
                {
                    string printerName;

                    if (tip != "EMPTY")
                    {
                        printerName = ((ToolStripMenuItem)sender).Text;
                    }
                    else
                    {
                        printerName = "";
                    }

                    // Each opener's Tag is one distinct label, so only one of these checks
                    // matches. Only the Red and White default slots also write a session option at
                    // once; the other four change only the profile. Every slot is cleared before
                    // it gets the new name.
                    if (ctlLabel == lblSsn)
                    {
                        _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\TAR", printerName);
                        this.pdsSelectedPrint.Red.Default.Clear();
                        this.pdsSelectedPrint.Red.Default.Name = printerName;
                    }
                    if (ctlLabel == lblBianche)
                    {
                        _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\fasciac", printerName);
                        this.pdsSelectedPrint.White.Default.Clear();
                        this.pdsSelectedPrint.White.Default.Name = printerName;
                    }
                    if (ctlLabel == lblSsnCollaboratore)
                    {
                        this.pdsSelectedPrint.Red.Collaboratore.Clear();
                        this.pdsSelectedPrint.Red.Collaboratore.Name = printerName;
                    }
                    if (ctlLabel == lblBiancheCollaboratore)
                    {
                        this.pdsSelectedPrint.White.Collaboratore.Clear();
                        this.pdsSelectedPrint.White.Collaboratore.Name = printerName;
                    }
                    if (ctlLabel == lblDemat)
                    {
                        this.pdsSelectedPrint.Demat.Default.Clear();
                        this.pdsSelectedPrint.Demat.Default.Name = printerName;
                    }
                    if (ctlLabel == lblDematCollaboratore)
                    {
                        this.pdsSelectedPrint.Demat.Collaboratore.Clear();
                        this.pdsSelectedPrint.Demat.Collaboratore.Name = printerName;
                    }
                    // Refreshes the text and bullet of all six slots, so the new printer's status
                    // shows at once.
                    AggiornaLabelStampanti();
                    VerificaStampanti();
                }
                else
                {
                    // The picked printer name is not used on this path. button_set_Click lists the
                    // trays of the printer already shown in the cell.
                    DataGridViewCell dataControl = (DataGridViewCell)_ctlButton.Tag;
                    button_set_Click(dataControl, null);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Reset on every path, so a later menu never acts on a stale opener.
                _ctlButton = null;
            }
        }

        /// <summary>
        /// Every picker button and settings button gets its slot label as Tag. Users of type
        /// Segretaria can set only the default slots: the collaborator pickers are disabled, the
        /// collaborator tab is removed and btnStrumenti is hidden. For other users btnStrumenti
        /// stays visible only to an Administrator.
        /// </summary>
        private void InizializzaButtons()
        {
            this.button1.Click += new System.EventHandler(this.button_Click);
            this.button1.Tag = lblSsn;
            this.button3.Click += new System.EventHandler(this.button_Click);
            this.button3.Tag = lblBianche;

            if (_userMw.Tipo != TipoUtente.Segretaria)
            {
                this.button2.Click += new System.EventHandler(this.button_Click);
                this.button2.Tag = lblSsnCollaboratore;
                this.button4.Click += new System.EventHandler(this.button_Click);
                this.button4.Tag = lblBiancheCollaboratore;
                this.button5.Click += new System.EventHandler(this.button_Click);
                this.button5.Tag = lblDematCollaboratore;
                if(_userMw.Tipo != TipoUtente.Administrator)
                    btnStrumenti.Visible = false;
            }
            else
            {
                this.button2.Enabled = false;
                this.button4.Enabled = false;
                this.button5.Enabled = false;
                if (tabControl1.TabPages.Count > 1)
                {
                    // In the order the designer adds the tabs, index 1 is tabPage2, the
                    // collaborator tab.
                    tabControl1.TabPages.RemoveAt(1);
                }
                btnStrumenti.Visible = false;
            }

            btnSetSSN.Click += button_set_Click;
            btnSetSSN.Tag = lblSsn;
            btnSetSSNCollab.Click += button_set_Click;
            btnSetSSNCollab.Tag = lblSsnCollaboratore;
            btnSetBianche.Click += button_set_Click;
            btnSetBianche.Tag = lblBianche;
            btnSetBiancheCollab.Click += button_set_Click;
            btnSetBiancheCollab.Tag = lblBiancheCollaboratore;
            btnSetProm.Click += button_set_Click;
            btnSetProm.Tag = lblDemat;
            btnSetPromCollab.Click += button_set_Click;
            btnSetPromCollab.Tag = lblDematCollaboratore;

            // The Demat default picker is wired for every user type, after the branch above.
            this.button6.Click += new System.EventHandler(this.button_Click);
            this.button6.Tag = lblDemat;
        }

        /// <summary>
        /// Records the sender so that tspPrinter_Click can find the slot label through its Tag,
        /// then opens the picker at the cursor.
        /// </summary>
        private void button_Click(object sender, EventArgs e)
        {
            _ctlButton = (Control)sender;
            menuStripStampanti.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Saves in this order: the edited profile goes back into the shared settings, the whole
        /// settings object is written to the file of the selected room (the item Value is its
        /// path), the template options are written, and the host reloads its options. Clearing
        /// _closeWithMessage stops FormClosing from asking for confirmation.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            GlobalsPds.PrinterSettings.UserSelectedPrinter_set(pdsSelectedPrint);
            GlobalsPds.PrinterSettings.SaveXml(((ComboboxItem)cmbAmbulatori.SelectedItem).Value.ToString());
            SalvaRicettari();
            _millewin.RefreshOpzioni();
            _closeWithMessage = false;
            this.Close();
        }

        /// <summary>
        /// Only checked types are written. Unchecking a box does not remove a template that was
        /// saved earlier. A checked type with no template chosen is written empty, which means no
        /// specific template.
        /// </summary>
        private void SalvaRicettari()
        {
            if (chkModuloTER.Checked)
            {
                _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC", Convert.ToString(cmbModuloTER.SelectedValue));
            }
            if (chkModuloACC.Checked)
            {
                _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC_ACC", Convert.ToString(cmbModuloACC.SelectedValue));
            }
            if (chkModuloRIC.Checked)
            {
                _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC_RIA", Convert.ToString(cmbModuloRIC.SelectedValue));
            }
        }

        /// <summary>
        /// Lists the room files in PDS\Ambulatori. A PDS.printers.xml found in the working
        /// directory is first moved there; if the move fails, for example because the target
        /// already exists, the file stays where it is. Files that fail to deserialize are skipped.
        /// If several rooms are marked InUso, the last one read stays selected.
        /// </summary>
        private void CaricaAmbulatori()
        {
            if (File.Exists("PDS.printers.xml"))
            {
                try
                {
                    File.Move("PDS.printers.xml", Path.Combine("PDS", "Ambulatori", "PDS.printers.xml"));
                }
                catch (Exception ex)
                {

                }
            }
            cmbAmbulatori.Items.Clear();
            var files = Directory.GetFiles(Path.Combine("PDS", "Ambulatori"), "*.xml");
            foreach (var file in files)
            {
                try
                {
                    var pi = PrintersInfo.Deserialize(File.ReadAllText(file));
                    ComboboxItem cmb = new ComboboxItem();
                    cmb.Text = pi.Ambulatorio;
                    cmb.Value = file;
                    cmbAmbulatori.Items.Add(cmb);
                    if (pi.InUso)
                    {
                        cmbAmbulatori.SelectedItem = cmb;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            ComboboxItem cmb_ = new ComboboxItem();
            cmb_.Text = "<Crea nuovo configurazione stampanti ambulatorio...>";
            // The "#" value marks the entry that creates a new room; it is always the last item.
            cmb_.Value = "#";
            cmbAmbulatori.Items.Add(cmb_);
            // Delete is enabled only when there are at least two room files, so the last room
            // cannot be removed. The count includes files that failed to deserialize.
            if (files.Length > 1)
            {
                btnEliminaAmb.Enabled = true;
            }
            else
            {
                btnEliminaAmb.Enabled = false;
            }
        }

        /// <summary>
        /// Column 0 holds the collaborator name, so only the printer columns react. The current
        /// cell is wrapped in the Tag of a new Button that is never shown, so tspPrinter_Click can
        /// reach it through _ctlButton. A cell is not a Control, so the label branch there is
        /// skipped.
        /// </summary>
        private void gridCollaboratori_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex > 0)
            {
                Button button = new Button();
                button.Tag = ((DataGridView)sender).CurrentCell;
                _ctlButton = button;
                menuStripStampanti.Show(Cursor.Position.X, Cursor.Position.Y);
            }
        }

        /// <summary>
        /// Returns true when the named printer reports more than one paper source. It returns false
        /// for one source or none, and when an exception is thrown.
        /// </summary>
        public bool HasMorethanOnePaperSource(string printerName)
        {
            bool printerExists = false;
            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = printerName;
                    if (doc.PrinterSettings.PaperSources.Count > 1)
                        return true;
                }
            }
            catch
            {
                printerExists = false;
            }
            return printerExists;
        }

        /// <summary>
        /// Opens the tray, orientation and size menu for a slot button or a grid cell. The tray
        /// submenu is rebuilt from the paper sources of that slot's current printer, if it is
        /// installed.
        /// </summary>
        private void button_set_Click(object sender, EventArgs e)
        {
            string printerName = string.Empty;
            // Clearing also removes the designer separator, so after the first opening the tray
            // submenu holds only trays.
            deToolStripMenuItem.DropDownItems.Clear();
            if (sender is Button)
            {
                _ctlButton = (Control)sender;
                Control ctlLabel = _ctlButton.Tag as Control;
                // AggiornaLabelStampanti always writes at least the three spaces between its four
                // fields, so this test stops only labels that still show the designer's "-".
                if (ctlLabel != null && ctlLabel.Text.Length > 1)
                {
                    if (ctlLabel == lblSsn) { printerName = pdsSelectedPrint.Red.Default.Name; }
                    if (ctlLabel == lblBianche) { printerName = pdsSelectedPrint.White.Default.Name; }
                    if (ctlLabel == lblSsnCollaboratore) { printerName = pdsSelectedPrint.Red.Collaboratore.Name; }
                    if (ctlLabel == lblBiancheCollaboratore) { printerName = pdsSelectedPrint.White.Collaboratore.Name; }
                    if (ctlLabel == lblDemat) { printerName = pdsSelectedPrint.Demat.Default.Name; }
                    if (ctlLabel == lblDematCollaboratore) { printerName = pdsSelectedPrint.Demat.Collaboratore.Name; }
                    menuPrinterSettings.Show(Cursor.Position.X, Cursor.Position.Y);
                }
            }

            if (sender is DataGridViewCell)
            {
                // A grid cell may hold the placeholder text instead of a printer name. Like a
                // printer no longer installed, it is no valid printer, so no trays are listed.
                printerName = ((DataGridViewCell)sender).Value.ToString();
            }

            // With no name, or a printer that is not installed, the method returns and the tray
            // submenu stays empty.
            if (printerName == string.Empty || !CheckPrinter(printerName))
                return;

            using (PrintDocument doc = new PrintDocument())
            {
                
                doc.PrinterSettings.PrinterName = printerName;
                foreach (PaperSource p in doc.PrinterSettings.PaperSources)
                {
                    // Only sources whose RawKind is below 1000 are listed; for example, a source
                    // with RawKind 7 appears and one with 1025 does not.
                    if (p.RawKind < 1000)
                    {
                        ToolStripMenuItem tsm = new ToolStripMenuItem(p.SourceName);
                        tsm.Click += tsm_Click;
                        // The opener, a button or a grid cell, rides along in the item's Tag, so
                        // tsm_Click can tell which slot the tray belongs to.
                        tsm.Tag = sender;
                        deToolStripMenuItem.DropDownItems.Add(tsm);
                    }
                }
            }
            menuPrinterSettings.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Maps the tray choice to a slot by the designer Name of the button. Renaming those
        /// buttons silently stops the tray from being saved, and a grid-cell sender matches no
        /// slot.
        /// </summary>
        void tsm_Click(object sender, EventArgs e)
        {
            // The value saved is the item text, that is the SourceName of the chosen PaperSource.
            var val = ((ToolStripMenuItem)sender).Text;
            var ctr = ((ToolStripMenuItem)sender).Tag;
            string name_button = (ctr as Button)?.Name;
            switch (name_button)
            {
                case "btnSetSSN":
                    pdsSelectedPrint.Red.Default.SourceName = val;
                    break;
                case "btnSetSSNCollab":
                    pdsSelectedPrint.Red.Collaboratore.SourceName = val;
                    break;
                case "btnSetBianche":
                    pdsSelectedPrint.White.Default.SourceName = val;
                    break;
                case "btnSetBiancheCollab":
                    pdsSelectedPrint.White.Collaboratore.SourceName = val;
                    break;
                case "btnSetProm":
                    pdsSelectedPrint.Demat.Default.SourceName = val;
                    break;
                case "btnSetPromCollab":
                    pdsSelectedPrint.Demat.Collaboratore.SourceName = val;
                    break;
            }
            AggiornaLabelStampanti();
        }

        /// <summary>
        /// Stores the orientation text for the slot of the current opener. The slot label must
        /// already hold more than one character. If _ctlButton is null, for example after
        /// tspPrinter_Click has reset it, nothing changes.
        /// </summary>
        void SetAlignement(string align)
        {
            Control ctlLabel = _ctlButton?.Tag as Control;
            if (ctlLabel != null && ctlLabel.Text.Length > 1)
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    if (ctlLabel == lblSsn) { pdsSelectedPrint.Red.Default.Orientamento = align; }
                    if (ctlLabel == lblBianche) { pdsSelectedPrint.White.Default.Orientamento = align; }
                    if (ctlLabel == lblSsnCollaboratore) { pdsSelectedPrint.Red.Collaboratore.Orientamento = align; }
                    if (ctlLabel == lblBiancheCollaboratore) { pdsSelectedPrint.White.Collaboratore.Orientamento = align; }
                    if (ctlLabel == lblDemat) { pdsSelectedPrint.Demat.Default.Orientamento = align; }
                    if (ctlLabel == lblDematCollaboratore) { pdsSelectedPrint.Demat.Collaboratore.Orientamento = align; }
                }
                AggiornaLabelStampanti();
            }
        }

        /// <summary>
        /// Each label joins name, tray, orientation and paper size with single spaces, and empty
        /// fields stay in place. For example, "Laser1", "Vassoio 2", "" and "A4" give "Laser1
        /// Vassoio 2  A4".
        /// </summary>
        private void AggiornaLabelStampanti()
        {
            lblSsn.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.Red.Default.Name, pdsSelectedPrint.Red.Default.SourceName, pdsSelectedPrint.Red.Default.Orientamento, pdsSelectedPrint.Red.Default.PaperSize);
            lblBianche.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.White.Default.Name, pdsSelectedPrint.White.Default.SourceName, pdsSelectedPrint.White.Default.Orientamento, pdsSelectedPrint.White.Default.PaperSize);
            lblSsnCollaboratore.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.Red.Collaboratore.Name, pdsSelectedPrint.Red.Collaboratore.SourceName, pdsSelectedPrint.Red.Collaboratore.Orientamento, pdsSelectedPrint.Red.Collaboratore.PaperSize);
            lblBiancheCollaboratore.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.White.Collaboratore.Name, pdsSelectedPrint.White.Collaboratore.SourceName, pdsSelectedPrint.White.Collaboratore.Orientamento, pdsSelectedPrint.White.Collaboratore.PaperSize);
            lblDemat.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.Demat.Default.Name, pdsSelectedPrint.Demat.Default.SourceName, pdsSelectedPrint.Demat.Default.Orientamento, pdsSelectedPrint.Demat.Default.PaperSize);
            lblDematCollaboratore.Text = String.Format("{0} {1} {2} {3}", pdsSelectedPrint.Demat.Collaboratore.Name, pdsSelectedPrint.Demat.Collaboratore.SourceName, pdsSelectedPrint.Demat.Collaboratore.Orientamento, pdsSelectedPrint.Demat.Collaboratore.PaperSize);
        }

        /// <summary>
        /// Works like SetAlignement but fills PaperSize; the menu passes "A4", "A5" or an empty
        /// string for automatic.
        /// </summary>
        void SetPaperSize(string papersize)
        {
            Control ctlLabel = _ctlButton?.Tag as Control;
            if (ctlLabel != null && ctlLabel.Text.Length > 1)
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    if (ctlLabel == lblSsn) { pdsSelectedPrint.Red.Default.PaperSize = papersize; }
                    if (ctlLabel == lblBianche) { pdsSelectedPrint.White.Default.PaperSize = papersize; }
                    if (ctlLabel == lblSsnCollaboratore) { pdsSelectedPrint.Red.Collaboratore.PaperSize = papersize; }
                    if (ctlLabel == lblBiancheCollaboratore) { pdsSelectedPrint.White.Collaboratore.PaperSize = papersize; }
                    if (ctlLabel == lblDemat) { pdsSelectedPrint.Demat.Default.PaperSize = papersize; }
                    if (ctlLabel == lblDematCollaboratore) { pdsSelectedPrint.Demat.Collaboratore.PaperSize = papersize; }
                }
                AggiornaLabelStampanti();
            }
        }

        /// <summary>
        /// The menu text itself becomes the saved orientation value, so renaming these items
        /// changes what gets stored. The automatic item stores an empty string.
        /// </summary>
        private void orizzontaleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetAlignement(((ToolStripMenuItem)sender).Text);
        }

        private void verticaleToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetAlignement(((ToolStripMenuItem)sender).Text);
        }

        private void automaticoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetAlignement("");
        }

        /// <summary>
        /// Shows the stored top and left margins of the chosen printer. A printer with no entry
        /// gets one with "0" for both, which the margin boxes then edit.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Margins are keyed by printer name and by the logged-in user, not by the holder
                // chosen in cmbSost.
                PdsPrinterSettings printer = GlobalsPds.PrinterSettings.Printer_get(((Item)comboBox1.SelectedItem).Value, _millewin.User.IdMw);
                if (printer == null)
                {
                    printer = new PdsPrinterSettings { Name = ((Item)comboBox1.SelectedItem).Value, UserId = _millewin.User.IdMw.IdStr, ML = "0", MT = "0" };
                    GlobalsPds.PrinterSettings.Printer_add(printer);
                }
                // When the text changes, these assignments fire txtMT_TextChanged and
                // txtML_TextChanged, which write the loaded values back to the entry and to the
                // session options.
                txtMT.Text = printer.MT;
                txtML.Text = printer.ML;
            }
            catch
            {
                // On any exception the boxes show "0". Nothing is added to the settings in that
                // case, though setting the text can still fire the margin handlers.
                txtMT.Text = "0";
                txtML.Text = "0";
            }
        }

        /// <summary>
        /// Rewrites every '.' in the box as ',', which fires this handler again once, then parses
        /// with the current culture allowing only a decimal point. Under a comma-decimal culture,
        /// "1.5" becomes "1,5" and is stored as 1.5; "-1" or "abc" fail to parse and leave the
        /// stored margin unchanged. The entry exists because comboBox1_SelectedIndexChanged adds
        /// one for each printer picked.
        /// </summary>
        private void txtMT_TextChanged(object sender, EventArgs e)
        {
            txtMT.Text = txtMT.Text.Replace(".", ",");
            double mt;
            if (comboBox1.SelectedItem != null && double.TryParse(txtMT.Text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out mt))
            {
                GlobalsPds.PrinterSettings.Printer_get(((Item)comboBox1.SelectedItem).Value, _millewin.User.IdMw).MT = mt.ToString();
                var nomeOpzione = "stampanti\\" + ((Item)comboBox1.SelectedItem).Value + "\\formato_interno_MT";
                // Collapses each pair of adjacent backslashes into one in a single pass. A plain
                // name such as "Laser1" gives "stampanti\Laser1\formato_interno_MT" unchanged.
                nomeOpzione = nomeOpzione.Replace("\\\\", "\\");
                _millewin.SetOpzione(TipoOpzione.Sessione, nomeOpzione, mt.ToString());
            }
        }

        /// <summary>
        /// Works like txtMT_TextChanged, but the '.' to ',' replacement applies only to the parsed
        /// copy, so the box keeps what the user typed.
        /// </summary>
        private void txtML_TextChanged(object sender, EventArgs e)
        {
            double ml;
            if (comboBox1.SelectedItem != null && double.TryParse(txtML.Text.Replace(".", ","), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out ml))
            {
                GlobalsPds.PrinterSettings.Printer_get(((Item)comboBox1.SelectedItem).Value, _millewin.User.IdMw).ML = ml.ToString();
                var nomeOpzione = "stampanti\\" + ((Item)comboBox1.SelectedItem).Value + "\\formato_interno_ML";
                nomeOpzione = nomeOpzione.Replace("\\\\", "\\");
                _millewin.SetOpzione(TipoOpzione.Sessione, nomeOpzione, ml.ToString());
            }
        }

        /// <summary>
        /// Written to the session option at once, not on save, and also mirrored into the edited
        /// profile.
        /// </summary>
        private void chkSelezionaStampante_CheckedChanged(object sender, EventArgs e)
        {
            _millewin.SetOpzione(TipoOpzione.Sessione, @"STAMPANTI\formato_interno_printsetup", chkSelezionaStampante.Checked ? "1" : "0");
            pdsSelectedPrint.SelezionaStampantePrimaDiStampare = chkSelezionaStampante.Checked;
        }

        /// <summary>
        /// As with orientation, the menu text "A4" or "A5" is stored verbatim as the paper size.
        /// </summary>
        private void a4ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetPaperSize(((ToolStripMenuItem)sender).Text);
        }

        private void a5ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetPaperSize(((ToolStripMenuItem)sender).Text);
        }

        private void automaticoToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            SetPaperSize("");
        }

        /// <summary>
        /// Adatta and Riduci exclude each other. Checking Adatta while Riduci is checked clears
        /// Riduci, whose handler sets PageScaling to 1, and this handler then sets 1 again.
        /// </summary>
        private void chkAdatta_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAdatta.Checked) { chkRiduci.Checked = false; }
            SetPageScaling(pdsSelectedPrint);
        }

        /// <summary>
        /// Maps the two boxes onto PageScaling: neither gives 0, only Adatta gives 1, only Riduci
        /// gives 2. If both are checked, no branch matches and the value stays as it was; the two
        /// handlers never leave both checked.
        /// </summary>
        private void SetPageScaling(PdsUserPrinterSettings pdsPrint)
        {
            if (!chkAdatta.Checked && !chkRiduci.Checked)
            {
                pdsPrint.PageScaling = 0;
                return;
            }
            if (!chkAdatta.Checked && chkRiduci.Checked)
            {
                pdsPrint.PageScaling = 2;
                return;
            }
            if (chkAdatta.Checked && !chkRiduci.Checked)
            {
                pdsPrint.PageScaling = 1;
                return;
            }
        }

        private void chkRiduci_CheckedChanged(object sender, EventArgs e)
        {
            if (chkRiduci.Checked) { chkAdatta.Checked = false; }
            SetPageScaling(pdsSelectedPrint);
        }

        private void btnSetSSN_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The property grid edits the selected object directly, so changes made there apply to the
        /// entry held in the node's Tag.
        /// </summary>
        private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            var nodeTag = e.Node.Tag;
            if (nodeTag is Contract.PdsPrinterSettings)
            {
                propertyGrid1.SelectedObject = e.Node.Tag;
            }
        }

        /// <summary>
        /// For a real room, every room file is read again and saved with InUso set only on the
        /// selected path. The selected file's contents replace GlobalsPds.PrinterSettings, and
        /// Configura reloads the form from them, so edits that were not saved are not carried over.
        /// </summary>
        private void cmbAmbulatori_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refreshDisabled == true)
                return;

            refreshDisabled = true;
            if (((ComboboxItem)cmbAmbulatori.SelectedItem).Value.ToString() != "#")
            {
                var files = Directory.GetFiles(Path.Combine("PDS", "Ambulatori"), "*.xml");
                foreach (var file in files)
                {
                    PrintersInfo pi = Contract.PrintersInfo.Deserialize(File.ReadAllText(file));
                    if (file == ((ComboboxItem)cmbAmbulatori.SelectedItem).Value.ToString())
                    {
                        pi.InUso = true;
                        GlobalsPds.PrinterSettings = pi;
                    }
                    else
                    {
                        pi.InUso = false;
                    }
                    pi.SaveXml(file);
                }
                Configura();
            }
            else
            {
                // The "#" entry creates a room. An empty name or Cancel leaves everything
                // unchanged and reselects the room in use.
                string strStab = Interaction.InputBox("Nuova configurazione stampanti ambulatorio", "Ambulatorio", "", -1, -1);
                if (strStab != string.Empty)
                {
                    // The current room is saved as not in use in its own file.
                    GlobalsPds.PrinterSettings.InUso = false;
                    GlobalsPds.PrinterSettings.SaveXml(GlobalsPds.PrinterSettings.FileName);
                    GlobalsPds.PrinterSettings.InUso = true;
                    GlobalsPds.PrinterSettings.Ambulatorio = strStab;
                    // The room name comes first and a new GUID second, so two rooms with the same
                    // name still get different files. "Sala 2" gives
                    // "PDS.Printers.Sala_2.<guid>.xml". The new file is a copy of the current
                    // settings, with only the room name and InUso changed.
                    string newfile = string.Format(@"PDS.Printers.{1}.{0}.xml", System.Guid.NewGuid(), strStab);
                    newfile = RemoveInvalidChars(newfile);
                    newfile = Path.Combine("PDS", "Ambulatori", newfile);
                    GlobalsPds.PrinterSettings.SaveXml(newfile);
                    Configura();
                }
                else
                {
                    // The room in use stays selected, so save and rename keep writing its file.
                    cmbAmbulatori.SelectedItem = cmbAmbulatori.Items.Cast<ComboboxItem>().FirstOrDefault(i => i.Value.ToString() == GlobalsPds.PrinterSettings.FileName);
                }
            }
            refreshDisabled = false;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name, and every space, with '_'.
        /// "Sala 2/B" becomes "Sala_2_B". It runs on the bare file name, before the directory is
        /// combined with it, so the path separators are kept.
        /// </summary>
        private static string RemoveInvalidChars(string myUniqueFileName)
        {
            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
            {
                myUniqueFileName = myUniqueFileName.Replace(invalidFileNameChar, '_');
            }
            myUniqueFileName = myUniqueFileName.Replace(' ', '_');
            return myUniqueFileName;
        }

        /// <summary>
        /// The input box starts with the current name; an empty answer, which Cancel also gives,
        /// changes nothing. The shared settings are saved under the new name to the selected room's
        /// file. Configura then rebuilds the list from the files on disk.
        /// </summary>
        private void btnRinominaAmb_Click(object sender, EventArgs e)
        {
            refreshDisabled = true;
            string StabNew = Interaction.InputBox("Rinomina ambulatorio", "Rinomina", ((ComboboxItem)cmbAmbulatori.SelectedItem).Text, -1, -1);
            if (StabNew != string.Empty)
            {
                GlobalsPds.PrinterSettings.Ambulatorio = StabNew;
                GlobalsPds.PrinterSettings.SaveXml(((ComboboxItem)cmbAmbulatori.SelectedItem).Value.ToString());
                ((ComboboxItem)cmbAmbulatori.SelectedItem).Text = StabNew;
            }
            refreshDisabled = false;
            Configura();
        }

        /// <summary>
        /// Deletes the selected room's file and entry, selects the first entry with the guard raised, then
        /// runs the selection handler once to load it and mark it in use.
        /// </summary>
        private void btnEliminaAmb_Click(object sender, EventArgs e)
        {
            refreshDisabled = true;
            File.Delete(((ComboboxItem)cmbAmbulatori.SelectedItem).Value.ToString());
            cmbAmbulatori.Items.Remove(cmbAmbulatori.SelectedItem);
            cmbAmbulatori.SelectedIndex = 0;
            refreshDisabled = false;
            // Called with null arguments because the handler reads only the combo. Rooms are
            // listed before the "#" entry and deletion needs at least two files, so index 0 is a
            // room whenever at least one remaining file could be read.
            cmbAmbulatori_SelectedIndexChanged(null, null);
        }

        private Button btnStrumenti;
        private ContextMenuStrip mnuAdmin;
        private ToolStripMenuItem clonaSuTuttiGliUtentiToolStripMenuItem;

        /// <summary>
        /// Opens the admin menu. InizializzaButtons leaves this button visible only to users of
        /// type Administrator.
        /// </summary>
        private void btnStrumenti_Click(object sender, EventArgs e)
        {
            mnuAdmin.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// After confirmation and a successful password check, copies the logged-in user's profile
        /// from GlobalsPds.PrinterSettings to every other user returned by GetListaUtenti. Each
        /// copy gets that user's UserId and is added or replaces the existing entry. The change
        /// stays in memory until the room is saved, and the cursor is reset in finally because
        /// VerificaAmministratore sets WaitCursor.
        /// </summary>
        private void clonaSuTuttiGliUtentiToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("L'operazione scelta comporterà la sovrascrittura di tutte le configurazioni esistenti.\r\nSi desidera continuare?", "Attenzione", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                try
                {
                    if (VerificaAmministratore())
                    {
                        List<User> users = _millewin.GetListaUtenti();
                        var currentUserConfiguration = GlobalsPds.PrinterSettings.UserSelectedPrinter_get(_millewin.User.IdMw);
                        foreach (var u in users)
                        {
                            if (u.IdMw.IdStr != _millewin.User.IdMw.IdStr)
                            {
                                var un = (PdsUserPrinterSettings)currentUserConfiguration.Clone();
                                un.UserId = u.IdMw.IdStr;
                                if (!GlobalsPds.PrinterSettings.UserSelectedPrinterIsPresent(u.IdMw))
                                {
                                    GlobalsPds.PrinterSettings.UserSelectedPrinter_add(un);
                                }
                                else
                                {
                                    GlobalsPds.PrinterSettings.UserSelectedPrinter_set(un);
                                }
                            }
                        }
                        MessageBox.Show("Operazione terminata con successo!", "Gestione Studio");
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
        }

        /// <summary>
        /// Asks for a password and tries to connect with it under the fixed account name passed to
        /// Connetti. The check passes only if Connetti does not throw; any exception shows an error
        /// and returns false. Disconnetti runs in every case. A cancelled dialog still tries an
        /// empty password, and the wait cursor is left for the caller to reset.
        /// </summary>
        private bool VerificaAmministratore()
        {
            bool ret = false;
            string strPassword = string.Empty;
            Security.frmPassword dettaglioPassword = new Security.frmPassword();
            if (dettaglioPassword.ShowDialog() == DialogResult.OK)
            {
                strPassword = dettaglioPassword.Password;
            }
            this.Cursor = Cursors.WaitCursor;

            DAO.Millewin.Millewin mille = new DAO.Millewin.Millewin();
            try
            {
                mille.Connetti("ConfigurazioneStampanti", "GestioneStudio", "amministratore", strPassword, null);
                ret = true;
            }
            catch
            {
                MessageBox.Show("Password errata!", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                mille.Disconnetti();
            }

            return ret;
        }

        /// <summary>
        /// True until button8_Click clears it, so any close other than saving asks for confirmation
        /// in FormClosing.
        /// </summary>
        private bool _closeWithMessage = true;
        private Label lblSost;
        private ComboBox cmbSost;
        private ComboBox cmbModuloACC;
        private ComboBox cmbModuloRIC;
        private ComboBox cmbModuloTER;
        private CheckBox chkModuloACC;
        private CheckBox chkModuloRIC;
        private CheckBox chkModuloTER;

        /// <summary>
        /// Asks before closing when saving has not cleared the flag and DialogResult is not OK;
        /// answering No cancels the close. The message box is shown topmost.
        /// </summary>
        private void ConfiguazioneStampanti_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_closeWithMessage && DialogResult != DialogResult.OK && Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Uscita forzata dalla configurazione stampanti.\r\nPerderai tutte le eventuali modifiche non salvate. Continuare?", "Configurazione stampanti", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Stores the chosen holder's id in the shared GlobalsPds.UserIdPrinterSettings, which
        /// lasts beyond this form, and reruns Configura so that CaricaDati loads that holder's
        /// profile.
        /// </summary>
        private void cmbSost_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (refreshDisabled == true)
                return;
            GlobalsPds.UserIdPrinterSettings = ((ComboboxItem)cmbSost.SelectedItem).Value.ToString();
            Configura();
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
        /// Designer layout. It creates the controls and wires most handlers. chkGrassetto and the
        /// three template boxes get their handlers in code, and button1 also opens
        /// menuStripStampanti as its context menu.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfiguazioneStampanti));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this.button8 = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnSetPromCollab = new System.Windows.Forms.Button();
            this.btnSetProm = new System.Windows.Forms.Button();
            this.pictureBox6 = new System.Windows.Forms.PictureBox();
            this.pictureBox5 = new System.Windows.Forms.PictureBox();
            this.lblDematCollaboratore = new System.Windows.Forms.Label();
            this.lblDemat = new System.Windows.Forms.Label();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnSetBiancheCollab = new System.Windows.Forms.Button();
            this.btnSetBianche = new System.Windows.Forms.Button();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.lblBiancheCollaboratore = new System.Windows.Forms.Label();
            this.lblBianche = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.groupRossaSSN = new System.Windows.Forms.GroupBox();
            this.btnSetSSN = new System.Windows.Forms.Button();
            this.btnSetSSNCollab = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblSsnCollaboratore = new System.Windows.Forms.Label();
            this.lblSsn = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.menuStripStampanti = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.propertyGrid1 = new System.Windows.Forms.PropertyGrid();
            this.gridCollaboratori = new System.Windows.Forms.DataGridView();
            this.colCollaboratore = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colSSN = new System.Windows.Forms.DataGridViewLinkColumn();
            this.colFasciaC = new System.Windows.Forms.DataGridViewLinkColumn();
            this.colDemat = new System.Windows.Forms.DataGridViewLinkColumn();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.checkBox7 = new System.Windows.Forms.CheckBox();
            this.checkBox6 = new System.Windows.Forms.CheckBox();
            this.checkBox5 = new System.Windows.Forms.CheckBox();
            this.checkBox4 = new System.Windows.Forms.CheckBox();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.txtML = new System.Windows.Forms.TextBox();
            this.txtMT = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.chkRiduci = new System.Windows.Forms.CheckBox();
            this.chkAdatta = new System.Windows.Forms.CheckBox();
            this.chkSelezionaStampante = new System.Windows.Forms.CheckBox();
            this.chkGrassetto = new System.Windows.Forms.CheckBox();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.cmbModuloACC = new System.Windows.Forms.ComboBox();
            this.cmbModuloRIC = new System.Windows.Forms.ComboBox();
            this.cmbModuloTER = new System.Windows.Forms.ComboBox();
            this.chkModuloACC = new System.Windows.Forms.CheckBox();
            this.chkModuloRIC = new System.Windows.Forms.CheckBox();
            this.chkModuloTER = new System.Windows.Forms.CheckBox();
            this.bulletIcons = new System.Windows.Forms.ImageList(this.components);
            this.menuPrinterSettings = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.deToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.orientamentoStampaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.automaticoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.orizzontaleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.verticaleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.formatoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.automaticoToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.a4ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.a5ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.btnStrumenti = new System.Windows.Forms.Button();
            this.btnEliminaAmb = new System.Windows.Forms.Button();
            this.btnRinominaAmb = new System.Windows.Forms.Button();
            this.cmbAmbulatori = new System.Windows.Forms.ComboBox();
            this.pictureBox7 = new System.Windows.Forms.PictureBox();
            this.mnuAdmin = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.clonaSuTuttiGliUtentiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lblSost = new System.Windows.Forms.Label();
            this.cmbSost = new System.Windows.Forms.ComboBox();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.groupRossaSSN.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tabPage2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridCollaboratori)).BeginInit();
            this.tabPage3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.menuPrinterSettings.SuspendLayout();
            this.groupBox5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox7)).BeginInit();
            this.mnuAdmin.SuspendLayout();
            this.SuspendLayout();
            // 
            // button8
            // 
            this.button8.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button8.Location = new System.Drawing.Point(503, 379);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(162, 30);
            this.button8.TabIndex = 4;
            this.button8.Text = "Salva e Chiudi";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Location = new System.Drawing.Point(5, 60);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(660, 320);
            this.tabControl1.TabIndex = 5;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox2);
            this.tabPage1.Controls.Add(this.groupBox1);
            this.tabPage1.Controls.Add(this.groupRossaSSN);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(652, 294);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Stampanti";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnSetPromCollab);
            this.groupBox2.Controls.Add(this.btnSetProm);
            this.groupBox2.Controls.Add(this.pictureBox6);
            this.groupBox2.Controls.Add(this.pictureBox5);
            this.groupBox2.Controls.Add(this.lblDematCollaboratore);
            this.groupBox2.Controls.Add(this.lblDemat);
            this.groupBox2.Controls.Add(this.button5);
            this.groupBox2.Controls.Add(this.button6);
            this.groupBox2.Location = new System.Drawing.Point(6, 199);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(640, 83);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Promemoria dematerializzata";
            // 
            // btnSetPromCollab
            // 
            this.btnSetPromCollab.Image = ((System.Drawing.Image)(resources.GetObject("btnSetPromCollab.Image")));
            this.btnSetPromCollab.Location = new System.Drawing.Point(209, 48);
            this.btnSetPromCollab.Name = "btnSetPromCollab";
            this.btnSetPromCollab.Size = new System.Drawing.Size(24, 23);
            this.btnSetPromCollab.TabIndex = 11;
            this.btnSetPromCollab.UseVisualStyleBackColor = true;
            // 
            // btnSetProm
            // 
            this.btnSetProm.Image = ((System.Drawing.Image)(resources.GetObject("btnSetProm.Image")));
            this.btnSetProm.Location = new System.Drawing.Point(209, 19);
            this.btnSetProm.Name = "btnSetProm";
            this.btnSetProm.Size = new System.Drawing.Size(24, 23);
            this.btnSetProm.TabIndex = 10;
            this.btnSetProm.UseVisualStyleBackColor = true;
            // 
            // pictureBox6
            // 
            this.pictureBox6.Location = new System.Drawing.Point(237, 50);
            this.pictureBox6.Name = "pictureBox6";
            this.pictureBox6.Size = new System.Drawing.Size(16, 16);
            this.pictureBox6.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox6.TabIndex = 9;
            this.pictureBox6.TabStop = false;
            // 
            // pictureBox5
            // 
            this.pictureBox5.Location = new System.Drawing.Point(237, 21);
            this.pictureBox5.Name = "pictureBox5";
            this.pictureBox5.Size = new System.Drawing.Size(16, 16);
            this.pictureBox5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox5.TabIndex = 8;
            this.pictureBox5.TabStop = false;
            // 
            // lblDematCollaboratore
            // 
            this.lblDematCollaboratore.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDematCollaboratore.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDematCollaboratore.Location = new System.Drawing.Point(259, 45);
            this.lblDematCollaboratore.Name = "lblDematCollaboratore";
            this.lblDematCollaboratore.Size = new System.Drawing.Size(370, 26);
            this.lblDematCollaboratore.TabIndex = 6;
            this.lblDematCollaboratore.Text = "-";
            this.lblDematCollaboratore.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDemat
            // 
            this.lblDemat.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDemat.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDemat.Location = new System.Drawing.Point(259, 16);
            this.lblDemat.Name = "lblDemat";
            this.lblDemat.Size = new System.Drawing.Size(370, 26);
            this.lblDemat.TabIndex = 5;
            this.lblDemat.Text = "-";
            this.lblDemat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(6, 48);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(199, 23);
            this.button5.TabIndex = 4;
            this.button5.Text = "Assegna la stampante da collaboratore";
            this.button5.UseVisualStyleBackColor = true;
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(6, 19);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(199, 23);
            this.button6.TabIndex = 3;
            this.button6.Text = "Assegna la stampante di default";
            this.button6.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnSetBiancheCollab);
            this.groupBox1.Controls.Add(this.btnSetBianche);
            this.groupBox1.Controls.Add(this.pictureBox4);
            this.groupBox1.Controls.Add(this.pictureBox3);
            this.groupBox1.Controls.Add(this.lblBiancheCollaboratore);
            this.groupBox1.Controls.Add(this.lblBianche);
            this.groupBox1.Controls.Add(this.button4);
            this.groupBox1.Controls.Add(this.button3);
            this.groupBox1.Location = new System.Drawing.Point(6, 102);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(640, 82);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Ricette su ricettario personale";
            // 
            // btnSetBiancheCollab
            // 
            this.btnSetBiancheCollab.Image = ((System.Drawing.Image)(resources.GetObject("btnSetBiancheCollab.Image")));
            this.btnSetBiancheCollab.Location = new System.Drawing.Point(209, 48);
            this.btnSetBiancheCollab.Name = "btnSetBiancheCollab";
            this.btnSetBiancheCollab.Size = new System.Drawing.Size(24, 23);
            this.btnSetBiancheCollab.TabIndex = 9;
            this.btnSetBiancheCollab.UseVisualStyleBackColor = true;
            // 
            // btnSetBianche
            // 
            this.btnSetBianche.Image = ((System.Drawing.Image)(resources.GetObject("btnSetBianche.Image")));
            this.btnSetBianche.Location = new System.Drawing.Point(209, 19);
            this.btnSetBianche.Name = "btnSetBianche";
            this.btnSetBianche.Size = new System.Drawing.Size(24, 23);
            this.btnSetBianche.TabIndex = 8;
            this.btnSetBianche.UseVisualStyleBackColor = true;
            // 
            // pictureBox4
            // 
            this.pictureBox4.Location = new System.Drawing.Point(237, 53);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(16, 16);
            this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox4.TabIndex = 7;
            this.pictureBox4.TabStop = false;
            // 
            // pictureBox3
            // 
            this.pictureBox3.Location = new System.Drawing.Point(237, 21);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(16, 16);
            this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox3.TabIndex = 6;
            this.pictureBox3.TabStop = false;
            // 
            // lblBiancheCollaboratore
            // 
            this.lblBiancheCollaboratore.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblBiancheCollaboratore.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBiancheCollaboratore.Location = new System.Drawing.Point(259, 45);
            this.lblBiancheCollaboratore.Name = "lblBiancheCollaboratore";
            this.lblBiancheCollaboratore.Size = new System.Drawing.Size(370, 26);
            this.lblBiancheCollaboratore.TabIndex = 4;
            this.lblBiancheCollaboratore.Text = "-";
            this.lblBiancheCollaboratore.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblBianche
            // 
            this.lblBianche.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblBianche.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBianche.Location = new System.Drawing.Point(259, 16);
            this.lblBianche.Name = "lblBianche";
            this.lblBianche.Size = new System.Drawing.Size(370, 26);
            this.lblBianche.TabIndex = 3;
            this.lblBianche.Text = "-";
            this.lblBianche.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(6, 48);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(199, 23);
            this.button4.TabIndex = 2;
            this.button4.Text = "Assegna la stampante da collaboratore";
            this.button4.UseVisualStyleBackColor = true;
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(6, 19);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(199, 23);
            this.button3.TabIndex = 1;
            this.button3.Text = "Assegna la stampante di default";
            this.button3.UseVisualStyleBackColor = true;
            // 
            // groupRossaSSN
            // 
            this.groupRossaSSN.Controls.Add(this.btnSetSSN);
            this.groupRossaSSN.Controls.Add(this.btnSetSSNCollab);
            this.groupRossaSSN.Controls.Add(this.pictureBox2);
            this.groupRossaSSN.Controls.Add(this.pictureBox1);
            this.groupRossaSSN.Controls.Add(this.lblSsnCollaboratore);
            this.groupRossaSSN.Controls.Add(this.lblSsn);
            this.groupRossaSSN.Controls.Add(this.button2);
            this.groupRossaSSN.Controls.Add(this.button1);
            this.groupRossaSSN.Location = new System.Drawing.Point(6, 6);
            this.groupRossaSSN.Name = "groupRossaSSN";
            this.groupRossaSSN.Size = new System.Drawing.Size(640, 81);
            this.groupRossaSSN.TabIndex = 4;
            this.groupRossaSSN.TabStop = false;
            this.groupRossaSSN.Text = "Ricette su modulo SSN";
            // 
            // btnSetSSN
            // 
            this.btnSetSSN.Image = ((System.Drawing.Image)(resources.GetObject("btnSetSSN.Image")));
            this.btnSetSSN.Location = new System.Drawing.Point(209, 19);
            this.btnSetSSN.Margin = new System.Windows.Forms.Padding(1);
            this.btnSetSSN.Name = "btnSetSSN";
            this.btnSetSSN.Size = new System.Drawing.Size(24, 23);
            this.btnSetSSN.TabIndex = 7;
            this.btnSetSSN.UseVisualStyleBackColor = true;
            // 
            // btnSetSSNCollab
            // 
            this.btnSetSSNCollab.Image = ((System.Drawing.Image)(resources.GetObject("btnSetSSNCollab.Image")));
            this.btnSetSSNCollab.Location = new System.Drawing.Point(209, 48);
            this.btnSetSSNCollab.Margin = new System.Windows.Forms.Padding(1);
            this.btnSetSSNCollab.Name = "btnSetSSNCollab";
            this.btnSetSSNCollab.Size = new System.Drawing.Size(24, 23);
            this.btnSetSSNCollab.TabIndex = 6;
            this.btnSetSSNCollab.UseVisualStyleBackColor = true;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Location = new System.Drawing.Point(237, 50);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(16, 16);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox2.TabIndex = 5;
            this.pictureBox2.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(237, 24);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(16, 16);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // lblSsnCollaboratore
            // 
            this.lblSsnCollaboratore.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSsnCollaboratore.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSsnCollaboratore.Location = new System.Drawing.Point(259, 45);
            this.lblSsnCollaboratore.Name = "lblSsnCollaboratore";
            this.lblSsnCollaboratore.Size = new System.Drawing.Size(370, 26);
            this.lblSsnCollaboratore.TabIndex = 3;
            this.lblSsnCollaboratore.Text = "-";
            this.lblSsnCollaboratore.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblSsn
            // 
            this.lblSsn.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSsn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSsn.Location = new System.Drawing.Point(259, 16);
            this.lblSsn.Name = "lblSsn";
            this.lblSsn.Size = new System.Drawing.Size(370, 26);
            this.lblSsn.TabIndex = 2;
            this.lblSsn.Text = "-";
            this.lblSsn.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(6, 48);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(199, 23);
            this.button2.TabIndex = 1;
            this.button2.Text = "Assegna la stampante da collaboratore";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.ContextMenuStrip = this.menuStripStampanti;
            this.button1.Location = new System.Drawing.Point(6, 19);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(199, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Assegna la stampante di default";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // menuStripStampanti
            // 
            this.menuStripStampanti.Name = "menuStripStampanti";
            this.menuStripStampanti.Size = new System.Drawing.Size(61, 4);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.splitContainer1);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(652, 294);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Stampanti collaboratore";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeView1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.propertyGrid1);
            this.splitContainer1.Panel2.Controls.Add(this.gridCollaboratori);
            this.splitContainer1.Size = new System.Drawing.Size(646, 288);
            this.splitContainer1.SplitterDistance = 215;
            this.splitContainer1.TabIndex = 6;
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.Location = new System.Drawing.Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(215, 288);
            this.treeView1.TabIndex = 6;
            this.treeView1.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseClick);
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.propertyGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid1.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.Size = new System.Drawing.Size(427, 288);
            this.propertyGrid1.TabIndex = 5;
            // 
            // gridCollaboratori
            // 
            this.gridCollaboratori.AllowUserToAddRows = false;
            this.gridCollaboratori.AllowUserToDeleteRows = false;
            this.gridCollaboratori.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridCollaboratori.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.gridCollaboratori.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridCollaboratori.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colCollaboratore,
            this.colSSN,
            this.colFasciaC,
            this.colDemat});
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.gridCollaboratori.DefaultCellStyle = dataGridViewCellStyle2;
            this.gridCollaboratori.Location = new System.Drawing.Point(-388, -53);
            this.gridCollaboratori.Name = "gridCollaboratori";
            this.gridCollaboratori.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridCollaboratori.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.gridCollaboratori.Size = new System.Drawing.Size(643, 282);
            this.gridCollaboratori.TabIndex = 2;
            this.gridCollaboratori.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridCollaboratori_CellContentClick);
            // 
            // colCollaboratore
            // 
            this.colCollaboratore.HeaderText = "Collaboratore";
            this.colCollaboratore.Name = "colCollaboratore";
            this.colCollaboratore.ReadOnly = true;
            this.colCollaboratore.Width = 140;
            // 
            // colSSN
            // 
            this.colSSN.HeaderText = "Ricetta Rossa";
            this.colSSN.Name = "colSSN";
            this.colSSN.ReadOnly = true;
            this.colSSN.Width = 130;
            // 
            // colFasciaC
            // 
            this.colFasciaC.HeaderText = "Ricetta Bianca";
            this.colFasciaC.Name = "colFasciaC";
            this.colFasciaC.ReadOnly = true;
            this.colFasciaC.Width = 130;
            // 
            // colDemat
            // 
            this.colDemat.HeaderText = "Ricetta dematerializzata";
            this.colDemat.Name = "colDemat";
            this.colDemat.ReadOnly = true;
            this.colDemat.Width = 130;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.groupBox4);
            this.tabPage3.Controls.Add(this.groupBox3);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(652, 294);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Opzioni di stampa";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.checkBox7);
            this.groupBox4.Controls.Add(this.checkBox6);
            this.groupBox4.Controls.Add(this.checkBox5);
            this.groupBox4.Controls.Add(this.checkBox4);
            this.groupBox4.Controls.Add(this.checkBox3);
            this.groupBox4.Controls.Add(this.txtML);
            this.groupBox4.Controls.Add(this.txtMT);
            this.groupBox4.Controls.Add(this.label2);
            this.groupBox4.Controls.Add(this.label1);
            this.groupBox4.Controls.Add(this.comboBox1);
            this.groupBox4.Location = new System.Drawing.Point(3, 76);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(643, 212);
            this.groupBox4.TabIndex = 1;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Opzioni Stampante *";
            // 
            // checkBox7
            // 
            this.checkBox7.AutoSize = true;
            this.checkBox7.Location = new System.Drawing.Point(17, 168);
            this.checkBox7.Name = "checkBox7";
            this.checkBox7.Size = new System.Drawing.Size(206, 17);
            this.checkBox7.TabIndex = 9;
            this.checkBox7.Text = "Prendi la dimensione modulo dal driver";
            this.checkBox7.UseVisualStyleBackColor = true;
            this.checkBox7.Visible = false;
            // 
            // checkBox6
            // 
            this.checkBox6.AutoSize = true;
            this.checkBox6.Location = new System.Drawing.Point(329, 145);
            this.checkBox6.Name = "checkBox6";
            this.checkBox6.Size = new System.Drawing.Size(182, 17);
            this.checkBox6.TabIndex = 8;
            this.checkBox6.Text = "Stampa nome paziente più basso";
            this.checkBox6.UseVisualStyleBackColor = true;
            this.checkBox6.Visible = false;
            // 
            // checkBox5
            // 
            this.checkBox5.AutoSize = true;
            this.checkBox5.Location = new System.Drawing.Point(329, 122);
            this.checkBox5.Name = "checkBox5";
            this.checkBox5.Size = new System.Drawing.Size(168, 17);
            this.checkBox5.TabIndex = 7;
            this.checkBox5.Text = "Stampa senza usare il clipping";
            this.checkBox5.UseVisualStyleBackColor = true;
            this.checkBox5.Visible = false;
            // 
            // checkBox4
            // 
            this.checkBox4.AutoSize = true;
            this.checkBox4.Location = new System.Drawing.Point(17, 145);
            this.checkBox4.Name = "checkBox4";
            this.checkBox4.Size = new System.Drawing.Size(195, 17);
            this.checkBox4.TabIndex = 6;
            this.checkBox4.Text = "Forza dimensione modulo  corto (6\")";
            this.checkBox4.UseVisualStyleBackColor = true;
            this.checkBox4.Visible = false;
            // 
            // checkBox3
            // 
            this.checkBox3.AutoSize = true;
            this.checkBox3.Location = new System.Drawing.Point(17, 122);
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.Size = new System.Drawing.Size(105, 17);
            this.checkBox3.TabIndex = 5;
            this.checkBox3.Text = "Modulo continuo";
            this.checkBox3.UseVisualStyleBackColor = true;
            this.checkBox3.Visible = false;
            // 
            // txtML
            // 
            this.txtML.Location = new System.Drawing.Point(144, 83);
            this.txtML.Name = "txtML";
            this.txtML.Size = new System.Drawing.Size(87, 20);
            this.txtML.TabIndex = 4;
            this.txtML.TextChanged += new System.EventHandler(this.txtML_TextChanged);
            // 
            // txtMT
            // 
            this.txtMT.Location = new System.Drawing.Point(144, 58);
            this.txtMT.Name = "txtMT";
            this.txtMT.Size = new System.Drawing.Size(87, 20);
            this.txtMT.TabIndex = 3;
            this.txtMT.TextChanged += new System.EventHandler(this.txtMT_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 86);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(97, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Margine sinistro cm";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 61);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(108, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Margine superiore cm";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(17, 31);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(570, 21);
            this.comboBox1.TabIndex = 0;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.chkRiduci);
            this.groupBox3.Controls.Add(this.chkAdatta);
            this.groupBox3.Controls.Add(this.chkSelezionaStampante);
            this.groupBox3.Controls.Add(this.chkGrassetto);
            this.groupBox3.Location = new System.Drawing.Point(3, 6);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(643, 64);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Opzioni globali";
            // 
            // chkRiduci
            // 
            this.chkRiduci.AutoSize = true;
            this.chkRiduci.Location = new System.Drawing.Point(329, 41);
            this.chkRiduci.Name = "chkRiduci";
            this.chkRiduci.Size = new System.Drawing.Size(248, 17);
            this.chkRiduci.TabIndex = 3;
            this.chkRiduci.Text = "Riduci dimensioni documento all'area di stampa";
            this.chkRiduci.UseVisualStyleBackColor = true;
            this.chkRiduci.CheckedChanged += new System.EventHandler(this.chkRiduci_CheckedChanged);
            // 
            // chkAdatta
            // 
            this.chkAdatta.AutoSize = true;
            this.chkAdatta.Location = new System.Drawing.Point(14, 41);
            this.chkAdatta.Name = "chkAdatta";
            this.chkAdatta.Size = new System.Drawing.Size(249, 17);
            this.chkAdatta.TabIndex = 2;
            this.chkAdatta.Text = "Adatta dimensioni documento all'area di stampa";
            this.chkAdatta.UseVisualStyleBackColor = true;
            this.chkAdatta.CheckedChanged += new System.EventHandler(this.chkAdatta_CheckedChanged);
            // 
            // chkSelezionaStampante
            // 
            this.chkSelezionaStampante.AutoSize = true;
            this.chkSelezionaStampante.Location = new System.Drawing.Point(14, 19);
            this.chkSelezionaStampante.Name = "chkSelezionaStampante";
            this.chkSelezionaStampante.Size = new System.Drawing.Size(209, 17);
            this.chkSelezionaStampante.TabIndex = 1;
            this.chkSelezionaStampante.Text = "Seleziona stampante prima di stampare";
            this.chkSelezionaStampante.UseVisualStyleBackColor = true;
            this.chkSelezionaStampante.CheckedChanged += new System.EventHandler(this.chkSelezionaStampante_CheckedChanged);
            // 
            // chkGrassetto
            // 
            this.chkGrassetto.AutoSize = true;
            this.chkGrassetto.Location = new System.Drawing.Point(329, 19);
            this.chkGrassetto.Name = "chkGrassetto";
            this.chkGrassetto.Size = new System.Drawing.Size(197, 17);
            this.chkGrassetto.TabIndex = 0;
            this.chkGrassetto.Text = "Non usare grassetto su modulo SSN";
            this.chkGrassetto.UseVisualStyleBackColor = true;
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.cmbModuloACC);
            this.tabPage4.Controls.Add(this.cmbModuloRIC);
            this.tabPage4.Controls.Add(this.cmbModuloTER);
            this.tabPage4.Controls.Add(this.chkModuloACC);
            this.tabPage4.Controls.Add(this.chkModuloRIC);
            this.tabPage4.Controls.Add(this.chkModuloTER);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(652, 294);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Ricette su ricettario personale";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // cmbModuloACC
            // 
            this.cmbModuloACC.FormattingEnabled = true;
            this.cmbModuloACC.Location = new System.Drawing.Point(214, 82);
            this.cmbModuloACC.Name = "cmbModuloACC";
            this.cmbModuloACC.Size = new System.Drawing.Size(413, 21);
            this.cmbModuloACC.TabIndex = 5;
            // 
            // cmbModuloRIC
            // 
            this.cmbModuloRIC.FormattingEnabled = true;
            this.cmbModuloRIC.Location = new System.Drawing.Point(214, 133);
            this.cmbModuloRIC.Name = "cmbModuloRIC";
            this.cmbModuloRIC.Size = new System.Drawing.Size(413, 21);
            this.cmbModuloRIC.TabIndex = 4;
            // 
            // cmbModuloTER
            // 
            this.cmbModuloTER.FormattingEnabled = true;
            this.cmbModuloTER.Location = new System.Drawing.Point(214, 31);
            this.cmbModuloTER.Name = "cmbModuloTER";
            this.cmbModuloTER.Size = new System.Drawing.Size(413, 21);
            this.cmbModuloTER.TabIndex = 3;
            // 
            // chkModuloACC
            // 
            this.chkModuloACC.AutoSize = true;
            this.chkModuloACC.Location = new System.Drawing.Point(18, 84);
            this.chkModuloACC.Name = "chkModuloACC";
            this.chkModuloACC.Size = new System.Drawing.Size(171, 17);
            this.chkModuloACC.TabIndex = 2;
            this.chkModuloACC.Text = "Modulo specifico Accertamenti";
            this.chkModuloACC.UseVisualStyleBackColor = true;
            // 
            // chkModuloRIC
            // 
            this.chkModuloRIC.AutoSize = true;
            this.chkModuloRIC.Location = new System.Drawing.Point(18, 135);
            this.chkModuloRIC.Name = "chkModuloRIC";
            this.chkModuloRIC.Size = new System.Drawing.Size(153, 17);
            this.chkModuloRIC.TabIndex = 1;
            this.chkModuloRIC.Text = "Modulo specifico Richieste";
            this.chkModuloRIC.UseVisualStyleBackColor = true;
            // 
            // chkModuloTER
            // 
            this.chkModuloTER.AutoSize = true;
            this.chkModuloTER.Location = new System.Drawing.Point(18, 33);
            this.chkModuloTER.Name = "chkModuloTER";
            this.chkModuloTER.Size = new System.Drawing.Size(145, 17);
            this.chkModuloTER.TabIndex = 0;
            this.chkModuloTER.Text = "Modulo specifico Terapie";
            this.chkModuloTER.UseVisualStyleBackColor = true;
            // 
            // bulletIcons
            // 
            this.bulletIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("bulletIcons.ImageStream")));
            this.bulletIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.bulletIcons.Images.SetKeyName(0, "bullet_green.png");
            this.bulletIcons.Images.SetKeyName(1, "bullet_red.png");
            // 
            // menuPrinterSettings
            // 
            this.menuPrinterSettings.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deToolStripMenuItem,
            this.orientamentoStampaToolStripMenuItem,
            this.formatoToolStripMenuItem});
            this.menuPrinterSettings.Name = "menuPrinterSettings";
            this.menuPrinterSettings.Size = new System.Drawing.Size(211, 70);
            // 
            // deToolStripMenuItem
            // 
            this.deToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem1});
            this.deToolStripMenuItem.Name = "deToolStripMenuItem";
            this.deToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.deToolStripMenuItem.Text = "Seleziona carta da vassoio";
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(57, 6);
            // 
            // orientamentoStampaToolStripMenuItem
            // 
            this.orientamentoStampaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.automaticoToolStripMenuItem,
            this.toolStripMenuItem2,
            this.orizzontaleToolStripMenuItem,
            this.verticaleToolStripMenuItem});
            this.orientamentoStampaToolStripMenuItem.Name = "orientamentoStampaToolStripMenuItem";
            this.orientamentoStampaToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.orientamentoStampaToolStripMenuItem.Text = "Orientamento stampa";
            // 
            // automaticoToolStripMenuItem
            // 
            this.automaticoToolStripMenuItem.Name = "automaticoToolStripMenuItem";
            this.automaticoToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.automaticoToolStripMenuItem.Text = "Automatico";
            this.automaticoToolStripMenuItem.Click += new System.EventHandler(this.automaticoToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(134, 6);
            // 
            // orizzontaleToolStripMenuItem
            // 
            this.orizzontaleToolStripMenuItem.Name = "orizzontaleToolStripMenuItem";
            this.orizzontaleToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.orizzontaleToolStripMenuItem.Text = "Orizzontale";
            this.orizzontaleToolStripMenuItem.Click += new System.EventHandler(this.orizzontaleToolStripMenuItem_Click);
            // 
            // verticaleToolStripMenuItem
            // 
            this.verticaleToolStripMenuItem.Name = "verticaleToolStripMenuItem";
            this.verticaleToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.verticaleToolStripMenuItem.Text = "Verticale";
            this.verticaleToolStripMenuItem.Click += new System.EventHandler(this.verticaleToolStripMenuItem_Click);
            // 
            // formatoToolStripMenuItem
            // 
            this.formatoToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.automaticoToolStripMenuItem1,
            this.a4ToolStripMenuItem,
            this.a5ToolStripMenuItem});
            this.formatoToolStripMenuItem.Name = "formatoToolStripMenuItem";
            this.formatoToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.formatoToolStripMenuItem.Text = "Formato";
            // 
            // automaticoToolStripMenuItem1
            // 
            this.automaticoToolStripMenuItem1.Name = "automaticoToolStripMenuItem1";
            this.automaticoToolStripMenuItem1.Size = new System.Drawing.Size(137, 22);
            this.automaticoToolStripMenuItem1.Text = "Automatico";
            this.automaticoToolStripMenuItem1.Click += new System.EventHandler(this.automaticoToolStripMenuItem1_Click);
            // 
            // a4ToolStripMenuItem
            // 
            this.a4ToolStripMenuItem.Name = "a4ToolStripMenuItem";
            this.a4ToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.a4ToolStripMenuItem.Text = "A4";
            this.a4ToolStripMenuItem.Click += new System.EventHandler(this.a4ToolStripMenuItem_Click);
            // 
            // a5ToolStripMenuItem
            // 
            this.a5ToolStripMenuItem.Name = "a5ToolStripMenuItem";
            this.a5ToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.a5ToolStripMenuItem.Text = "A5";
            this.a5ToolStripMenuItem.Click += new System.EventHandler(this.a5ToolStripMenuItem_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.btnStrumenti);
            this.groupBox5.Controls.Add(this.btnEliminaAmb);
            this.groupBox5.Controls.Add(this.btnRinominaAmb);
            this.groupBox5.Controls.Add(this.cmbAmbulatori);
            this.groupBox5.Controls.Add(this.pictureBox7);
            this.groupBox5.Location = new System.Drawing.Point(5, 9);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(656, 49);
            this.groupBox5.TabIndex = 6;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Selezionare l'ambulatorio corrente";
            // 
            // btnStrumenti
            // 
            this.btnStrumenti.Image = ((System.Drawing.Image)(resources.GetObject("btnStrumenti.Image")));
            this.btnStrumenti.Location = new System.Drawing.Point(31, 18);
            this.btnStrumenti.Margin = new System.Windows.Forms.Padding(1);
            this.btnStrumenti.Name = "btnStrumenti";
            this.btnStrumenti.Size = new System.Drawing.Size(24, 23);
            this.btnStrumenti.TabIndex = 8;
            this.btnStrumenti.UseVisualStyleBackColor = true;
            this.btnStrumenti.Click += new System.EventHandler(this.btnStrumenti_Click);
            // 
            // btnEliminaAmb
            // 
            this.btnEliminaAmb.Image = global::Elvetia.PDS.Framework.Properties.Resources.delete2;
            this.btnEliminaAmb.Location = new System.Drawing.Point(564, 18);
            this.btnEliminaAmb.Name = "btnEliminaAmb";
            this.btnEliminaAmb.Size = new System.Drawing.Size(86, 24);
            this.btnEliminaAmb.TabIndex = 3;
            this.btnEliminaAmb.Text = "ELIMINA";
            this.btnEliminaAmb.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnEliminaAmb.UseVisualStyleBackColor = true;
            this.btnEliminaAmb.Click += new System.EventHandler(this.btnEliminaAmb_Click);
            // 
            // btnRinominaAmb
            // 
            this.btnRinominaAmb.Image = global::Elvetia.PDS.Framework.Properties.Resources.pencil2;
            this.btnRinominaAmb.Location = new System.Drawing.Point(476, 18);
            this.btnRinominaAmb.Name = "btnRinominaAmb";
            this.btnRinominaAmb.Size = new System.Drawing.Size(86, 24);
            this.btnRinominaAmb.TabIndex = 2;
            this.btnRinominaAmb.Text = "RINOMINA";
            this.btnRinominaAmb.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnRinominaAmb.UseVisualStyleBackColor = true;
            this.btnRinominaAmb.Click += new System.EventHandler(this.btnRinominaAmb_Click);
            // 
            // cmbAmbulatori
            // 
            this.cmbAmbulatori.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbAmbulatori.FormattingEnabled = true;
            this.cmbAmbulatori.Location = new System.Drawing.Point(55, 19);
            this.cmbAmbulatori.Name = "cmbAmbulatori";
            this.cmbAmbulatori.Size = new System.Drawing.Size(415, 21);
            this.cmbAmbulatori.TabIndex = 1;
            this.cmbAmbulatori.SelectedIndexChanged += new System.EventHandler(this.cmbAmbulatori_SelectedIndexChanged);
            // 
            // pictureBox7
            // 
            this.pictureBox7.Image = global::Elvetia.PDS.Framework.Properties.Resources.office_building;
            this.pictureBox7.Location = new System.Drawing.Point(6, 18);
            this.pictureBox7.Name = "pictureBox7";
            this.pictureBox7.Size = new System.Drawing.Size(24, 24);
            this.pictureBox7.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox7.TabIndex = 0;
            this.pictureBox7.TabStop = false;
            // 
            // mnuAdmin
            // 
            this.mnuAdmin.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clonaSuTuttiGliUtentiToolStripMenuItem});
            this.mnuAdmin.Name = "menuPrinterSettings";
            this.mnuAdmin.Size = new System.Drawing.Size(196, 26);
            // 
            // clonaSuTuttiGliUtentiToolStripMenuItem
            // 
            this.clonaSuTuttiGliUtentiToolStripMenuItem.Name = "clonaSuTuttiGliUtentiToolStripMenuItem";
            this.clonaSuTuttiGliUtentiToolStripMenuItem.Size = new System.Drawing.Size(195, 22);
            this.clonaSuTuttiGliUtentiToolStripMenuItem.Text = "Clona su tutti gli utenti";
            this.clonaSuTuttiGliUtentiToolStripMenuItem.Click += new System.EventHandler(this.clonaSuTuttiGliUtentiToolStripMenuItem_Click);
            // 
            // lblSost
            // 
            this.lblSost.AutoSize = true;
            this.lblSost.Location = new System.Drawing.Point(9, 387);
            this.lblSost.Name = "lblSost";
            this.lblSost.Size = new System.Drawing.Size(120, 13);
            this.lblSost.TabIndex = 7;
            this.lblSost.Text = "Configurazione utilizzata";
            this.lblSost.Visible = false;
            // 
            // cmbSost
            // 
            this.cmbSost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSost.FormattingEnabled = true;
            this.cmbSost.Location = new System.Drawing.Point(143, 384);
            this.cmbSost.Name = "cmbSost";
            this.cmbSost.Size = new System.Drawing.Size(276, 21);
            this.cmbSost.TabIndex = 8;
            this.cmbSost.Visible = false;
            this.cmbSost.SelectedIndexChanged += new System.EventHandler(this.cmbSost_SelectedIndexChanged);
            // 
            // ConfiguazioneStampanti
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(667, 410);
            this.Controls.Add(this.cmbSost);
            this.Controls.Add(this.lblSost);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.button8);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ConfiguazioneStampanti";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configurazione Stampanti";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfiguazioneStampanti_FormClosing);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.groupRossaSSN.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridCollaboratori)).EndInit();
            this.tabPage3.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.tabPage4.PerformLayout();
            this.menuPrinterSettings.ResumeLayout(false);
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox7)).EndInit();
            this.mnuAdmin.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
