/*
 * Exercises the Pds printer, room, pad-code, visibility and settings-menu features through the
 * real modal windows. Each test builds a Pds session on the Mille database with Session, and seeds
 * room XML files under PDS/Ambulatori and a host cfg.xml. Drive then opens a window and lets a
 * WinForms timer apply one queued step at a time to whichever window is newest. The tests share
 * state through the GlobalsPds statics, the room files on disk and option rows in the database.
 * The constructor resets all three, and Dispose restores the preferences and host cfg and deletes
 * the rows the tests add. Assertions read back what the windows saved, by deserialising room files
 * with PrintersInfo or querying options through DataManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Contract.Firma;
using Elvetia.PDS.Framework;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>
    /// P7 printers, rooms and pad barcodes, P20 document visibility, G14 the settings menu: through Pds
    /// as Gestione Studio creates it and the windows as Pds and Ricetta open them, driven by a timer.
    /// </summary>
    public class PrintersTests : IDisposable
    {
        /// <summary>
        /// A relative path, so the room files live under the test process's current directory;
        /// every test starts with this folder empty.
        /// </summary>
        private static readonly string Rooms = Path.Combine("PDS", "Ambulatori");
        private static readonly string HostCfg = Path.Combine(Application.StartupPath, "temp", "cfg.xml");
        private static readonly string Prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elvetia", "GestioneStudio", "PdsPreferences.json");

        /// <summary>
        /// Field initialisers run before the constructor body, so these capture the files before
        /// the constructor overwrites the host cfg. A null means the file was absent, and Dispose
        /// then leaves whatever the test wrote in place.
        /// </summary>
        private readonly string _prefs = File.Exists(Prefs) ? File.ReadAllText(Prefs) : null;
        private readonly string _hostCfg = File.Exists(HostCfg) ? File.ReadAllText(HostCfg) : null;

        public PrintersTests()
        {
            // The whole PDS tree is wiped so ReloadPrintersConfiguration and RetrievePrinterInfo
            // see only the rooms this test writes. Directory.Delete throws on a missing folder,
            // hence the Exists check.
            if (Directory.Exists("PDS"))
                Directory.Delete("PDS", true);
            Directory.CreateDirectory(Rooms);
            // File.Delete does not throw for a missing file. Clearing "#" here means the room
            // test's final assertion that it is absent reflects only that test's run.
            File.Delete("#");
            Directory.CreateDirectory(Path.GetDirectoryName(HostCfg));
            // The host's printers: the SSN (red) printer is PDF.
            File.WriteAllText(HostCfg, "<configurazione><stampanti><proprieta nome=\"tar\">PDF</proprieta>" +
                "<stampante nome=\"PDF\" formato_interno_ML=\"1\" formato_interno_MT=\"2\"/></stampanti></configurazione>");
            // Clearing the statics makes the next reload read the room files again instead of
            // reusing the previous test's settings.
            GlobalsPds.PrinterSettings = null;
            GlobalsPds.UserIdPrinterSettings = null;
        }

        public void Dispose()
        {
            // PDS always exists here because the constructor created it, so the Delete cannot fail
            // on a missing folder; Rooms is recreated empty for the next test.
            GlobalsPds.UserIdPrinterSettings = null;
            Directory.Delete("PDS", true);
            Directory.CreateDirectory(Rooms);
            if (_hostCfg != null)
                File.WriteAllText(HostCfg, _hostCfg);
            if (_prefs != null)
                File.WriteAllText(Prefs, _prefs);
            // Matches the 'p6 ...' templates the first test inserts.
            SessionTests.Sql("DELETE FROM mille_testi WHERE titolo LIKE 'p6 %'");
            // Removes the options the printer window saves for M001. The final underscore of the
            // LIKE pattern is a one-character wildcard, so both the ML and MT margin keys go.
            SessionTests.Sql("DELETE FROM opzioni WHERE utente = 'M001' AND (chiave IN ('STAMPANTI\\ModuloC', 'STAMPANTI\\ModuloC_ACC') OR chiave LIKE 'stampanti\\\\PDF\\\\formato_interno_M_')");
        }

        #region P7 printers and rooms

        /// <summary>
        /// The first step's button6 opens the printer context menu, and the second picks PDF from
        /// it. The third sets the templates and confirms with button8.
        /// </summary>
        [Fact]
        public void ConfiguraStampanti_writes_the_chosen_printer_to_the_room_file_and_ReloadPrintersConfiguration_prints_with_it()
        {
            Pds pds = Session("rossi");
            // Two templates are inserted; the next steps expect only the biblioteca 0 one ("p6
            // Terapie") among the TER choices, and select it by the kept rowid.
            int rowid = Convert.ToInt32(SessionTests.Sql("INSERT INTO mille_testi (tipo, titolo, biblioteca) VALUES ('T', 'p6 Terapie', 0), ('T', 'p6 Biblioteca', 1) RETURNING rowid"));
            pds.ReloadPrintersConfiguration();
            // Single throws unless the reload created exactly one room file, which holds because
            // the constructor emptied Rooms.
            string room = Directory.GetFiles(Rooms).Single();

            Drive(pds.ConfiguraStampanti,
                f => Field<Button>(f, "button6").PerformClick(),
                f => Field<ContextMenuStrip>(f, "menuStripStampanti").Items.Cast<ToolStripItem>().Single(i => i.Text == "PDF").PerformClick(),
                f =>
                {
                    ComboBox modulo = Field<ComboBox>(f, "cmbModuloTER");
                    Assert.Equal(new[] { "p6 Terapie" }, modulo.Items.Cast<KeyValuePair<string, string>>().Select(i => i.Value).Where(t => t.StartsWith("p6")));
                    Field<CheckBox>(f, "chkModuloTER").Checked = true;
                    modulo.SelectedValue = rowid.ToString();
                    // ACC is checked while its combo has no entries, so the saved ModuloC_ACC
                    // option comes out as "" (asserted below).
                    Assert.Empty(Field<ComboBox>(f, "cmbModuloACC").Items); // checked with no template of its type
                    Field<CheckBox>(f, "chkModuloACC").Checked = true;
                    Field<Button>(f, "button8").PerformClick();
                });

            PrintersInfo saved = PrintersInfo.Deserialize(File.ReadAllText(room));
            Assert.Equal("PDF", saved.UserSelectedPrinter_get(new IdMwUser("M001")).Demat.Default.Name);
            Assert.Equal(rowid.ToString(), pds.DataManager.Base.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC"));
            Assert.Equal("", pds.DataManager.Base.GetOpzione(TipoOpzione.Sessione, @"STAMPANTI\ModuloC_ACC"));

            // Clearing the statics forces the reload to read the room file just saved.
            // PrintersLogic then resolves the promemoria printer from what was persisted, not from
            // the window's in-memory copy.
            GlobalsPds.PrinterSettings = null;
            pds.ReloadPrintersConfiguration();
            Assert.Equal("PDF", new PrintersLogic(new QueueRow(), GlobalsPds.PrinterSettings, "", "", false, pds.DataManager.Base, new IdMwUser("M001"), "").GetPromPrinter(new QueueRow()).Default.Name);
        }

        /// <summary>
        /// Of three rooms only "Sala 2" is marked in use. Its red slot and margins are empty or
        /// zero in the file, so they must come from the host cfg written by the constructor.
        /// </summary>
        [Fact]
        public void RetrievePrinterInfo_loads_the_room_in_use_and_fills_its_empty_slots_from_the_host()
        {
            Pds pds = Session("rossi");
            Room("Sala 1", false, "");
            string inUse = Room("Sala 2", true, "");
            Room("Sala 3", false, "");

            pds.RetrievePrinterInfo();

            Assert.Equal("Sala 2", GlobalsPds.PrinterSettings.Ambulatorio);
            PrintersInfo saved = PrintersInfo.Deserialize(File.ReadAllText(inUse));
            Assert.Equal("PDF", saved.UserSelectedPrinter_get(new IdMwUser("M001")).Red.Default.Name);
            // Room wrote MT "0" for PDF; after the retrieve it reads "2", the host cfg's
            // formato_interno_MT attribute.
            Assert.Equal("2", saved.Printer_get("PDF", new IdMwUser("M001")).MT);
            // Still three files: retrieving creates and deletes no room.
            Assert.Equal(3, Directory.GetFiles(Rooms).Length);
        }

        /// <summary>
        /// Index 1 of cmbAmbulatori opens the name input box, which the next step fills. An empty
        /// name keeps the default room "Ambulatorio" selected. The name "Sala 2" creates a room
        /// that becomes the only one in use. Reselecting "Ambulatorio" moves the in-use mark back,
        /// and btnEliminaAmb then deletes it.
        /// </summary>
        [Fact]
        public void A_room_created_in_the_printer_window_is_the_only_one_in_use_and_deleting_it_puts_the_other_in_use()
        {
            Pds pds = Session("rossi");
            pds.ReloadPrintersConfiguration();
            // The default room's file, which must be gone after the deletion.
            string first = Directory.GetFiles(Rooms).Single();

            Drive(pds.ConfiguraStampanti,
                f => Field<ComboBox>(f, "cmbAmbulatori").SelectedIndex = 1,
                f =>
                {
                    Controls(f).OfType<TextBox>().Single().Text = ""; // no name: the room in use stays selected
                    f.AcceptButton.PerformClick();
                },
                f =>
                {
                    Assert.Equal("Ambulatorio", Field<ComboBox>(f, "cmbAmbulatori").Text);
                    Field<ComboBox>(f, "cmbAmbulatori").SelectedIndex = 1;
                },
                f =>
                {
                    Assert.Equal("Ambulatorio", f.Text);
                    Controls(f).OfType<TextBox>().Single().Text = "Sala 2";
                    f.AcceptButton.PerformClick();
                },
                f =>
                {
                    Assert.Equal(new[] { "Sala 2" }, InUse());
                    Assert.Equal("Sala 2", Field<ComboBox>(f, "cmbAmbulatori").Text);
                    Field<ComboBox>(f, "cmbAmbulatori").SelectedIndex = Field<ComboBox>(f, "cmbAmbulatori").FindStringExact("Ambulatorio");
                },
                f =>
                {
                    Assert.Equal(new[] { "Ambulatorio" }, InUse());
                    Field<Button>(f, "btnEliminaAmb").PerformClick();
                },
                f => Field<Button>(f, "button8").PerformClick());

            Assert.False(File.Exists(first));
            Assert.False(File.Exists("#"));
            // Deleting the room in use leaves the remaining room, "Sala 2", as the only one in
            // use.
            Assert.Equal(new[] { "Sala 2" }, InUse());
        }

        [Fact]
        public void GestioneAmbulatori_puts_the_chosen_room_in_use()
        {
            Pds pds = Session("rossi");
            Room("Sala 1", true, "");
            Room("Sala 2", false, "PDF");

            Drive(pds.GestioneAmbulatori,
                f =>
                {
                    // The list preselects the room in use, "Sala 1", before the test picks "Sala
                    // 2" and accepts.
                    ListBox rooms = f.Controls.OfType<ListBox>().Single();
                    Assert.Equal("Sala 1", rooms.Text);
                    rooms.SelectedIndex = rooms.FindStringExact("Sala 2");
                    f.AcceptButton.PerformClick();
                });

            Assert.Equal(new[] { "Sala 2" }, InUse());
            // After the reload, the demat printer is the "PDF" stored in Sala 2's file, proving
            // the switch took effect.
            pds.ReloadPrintersConfiguration();
            Assert.Equal("PDF", GlobalsPds.PrinterSettings.UserSelectedPrinter_get(new IdMwUser("M001")).Demat.Default.Name);
        }

        [Fact]
        public void The_tray_button_of_a_slot_whose_printer_is_no_longer_installed_does_not_crash()
        {
            Pds pds = Session("rossi");
            // "Spenta" is a printer name not present on the machine, stored as the demat default.
            string room = Room("Sala 1", true, "Spenta");
            pds.RetrievePrinterInfo();

            Drive(pds.ConfiguraStampanti,
                f => Field<Button>(f, "btnSetProm").PerformClick(),
                f => Field<Button>(f, "button8").PerformClick());

            // Clicking the tray button and saving leaves the uninstalled name stored unchanged.
            Assert.Equal("Spenta", PrintersInfo.Deserialize(File.ReadAllText(room)).UserSelectedPrinter_get(new IdMwUser("M001")).Demat.Default.Name);
        }

        [Fact]
        public void Margins_typed_before_choosing_a_printer_or_for_one_with_none_stored_go_to_its_entry()
        {
            Pds pds = Session("rossi");
            pds.ReloadPrintersConfiguration();
            // Emptying Printers leaves PDF with no stored entry, so the window must create one.
            GlobalsPds.PrinterSettings.Printers.Clear();

            Drive(pds.ConfiguraStampanti,
                f =>
                {
                    // "3" is typed before any printer is chosen. Selecting PDF resets the box to
                    // "0", and the "4" typed afterwards lands directly in PDF's ML.
                    Field<TextBox>(f, "txtMT").Text = "3";
                    ComboBox printers = Field<ComboBox>(f, "comboBox1");
                    printers.SelectedIndex = printers.FindStringExact("PDF");
                    Assert.Equal("0", Field<TextBox>(f, "txtMT").Text);
                    Field<TextBox>(f, "txtML").Text = "4";
                    Assert.Equal("4", GlobalsPds.PrinterSettings.Printer_get("PDF", new IdMwUser("M001")).ML);
                    Field<Button>(f, "button8").PerformClick();
                });
        }

        [Fact]
        public void Editing_a_holder_s_profile_keeps_its_scaling_out_of_the_user_s_own_profile()
        {
            Pds pds = Session("rossi");
            pds.ReloadPrintersConfiguration();
            string room = Directory.GetFiles(Rooms).Single();
            // Adds a profile for M003 with PageScaling 2. Setting UserIdPrinterSettings to M003
            // makes the window edit that profile instead of M001's.
            GlobalsPds.PrinterSettings.UserSelectedPrinter_add(new PdsUserPrinterSettings { UserId = "M003", PageScaling = 2 });
            GlobalsPds.UserIdPrinterSettings = "M003";

            Drive(pds.ConfiguraStampanti,
                f =>
                {
                    // chkRiduci shows PageScaling 2. Checking chkAdatta saves 1 for M003 and
                    // leaves M001 at 0, as asserted below.
                    Assert.True(Field<CheckBox>(f, "chkRiduci").Checked);
                    Field<CheckBox>(f, "chkAdatta").Checked = true;
                    Field<Button>(f, "button8").PerformClick();
                });

            PrintersInfo saved = PrintersInfo.Deserialize(File.ReadAllText(room));
            Assert.Equal(1, saved.UserSelectedPrinter_get(new IdMwUser("M003")).PageScaling);
            Assert.Equal(0, saved.UserSelectedPrinter_get(new IdMwUser("M001")).PageScaling);
        }

        #endregion

        #region P7 pad barcodes

        [Fact]
        public void ConfiguraBarcodeStampanti_saves_the_pad_code_of_the_printer()
        {
            Pds pds = Session("rossi");
            Barcode.Client.BarcodeClient client = new Barcode.Client.BarcodeClient();
            // The stored code is cleared first, so the read at the end sees only what the dialog
            // saved.
            client.SetBarcode("PDF", "", false, out int status);

            Drive(pds.ConfiguraBarcodeStampanti,
                f => Field<ComboBox>(f, "cmbStampanti").SelectedItem = "PDF",
                f => Pad(f, "050", "26", "1234567", "02", "0"),
                f => Field<Button>(f, "btnOk").PerformClick());

            // The five fields are concatenated in order: 050 + 26 + 1234567 + 02 + 0 =
            // "050261234567020".
            Assert.Equal("050261234567020", client.ReadBarcode("PDF", out bool inverso, out status));
            // Each save appends a line ending in tab-separated printer, code and login.
            Assert.EndsWith("\tPDF\t050261234567020\trossi", File.ReadLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blocchetti.log")).Last());
        }

        [Fact]
        public void The_pad_dialog_built_with_its_own_client_saves_the_pad_code()
        {
            Barcode.Client.BarcodeClient client = new Barcode.Client.BarcodeClient();
            client.SetBarcode("PDF", "", false, out int status);

            // The dialog is built directly with the client and the region and year values,
            // bypassing Pds.
            Drive(() => new Elvetia.PDS.Framework.forms.BarcodeRicetta(client, "050", "26").ShowDialog(),
                f => Field<ComboBox>(f, "cmbStampanti").SelectedItem = "PDF",
                f => Pad(f, "050", "26", "1234567", "02", "0"),
                f => Field<Button>(f, "btnOk").PerformClick());

            Assert.Equal("050261234567020", client.ReadBarcode("PDF", out bool inverso, out status));
        }

        [Fact]
        public void The_pad_code_needs_fields_of_the_right_length_and_asks_before_saving_a_wrong_check_character()
        {
            Pds pds = Session("rossi");
            Barcode.Client.BarcodeClient client = new Barcode.Client.BarcodeClient();
            // A code is stored first so the dialog's fields start filled; tbBlocchetto shows its
            // "1234567" part.
            client.SetBarcode("PDF", "050261234567020", false, out int status);

            Drive(pds.ConfiguraBarcodeStampanti,
                f => Field<ComboBox>(f, "cmbStampanti").SelectedItem = "PDF",
                f =>
                {
                    Assert.Equal("1234567", Field<TextBox>(f, "tbBlocchetto").Text);
                    // A six-digit pad number fails the length check, and the "Errore" box is
                    // dismissed with OK.
                    Pad(f, "050", "26", "123456", "03", "1");
                    Field<Button>(f, "btnOk").PerformClick();
                },
                f =>
                {
                    Assert.Equal("Errore", f.Text);
                    f.DialogResult = DialogResult.OK;
                },
                f =>
                {
                    // Lengths are now right but the check character "2" does not match, so
                    // "Attenzione" asks. Answering No and then cancelling leaves the stored code
                    // untouched, as the final read shows.
                    Pad(f, "050", "26", "1234567", "03", "2");
                    Field<Button>(f, "btnOk").PerformClick();
                },
                f =>
                {
                    Assert.Equal("Attenzione", f.Text);
                    f.DialogResult = DialogResult.No;
                },
                f => Field<Button>(f, "btnAnnulla").PerformClick());

            Assert.Equal("050261234567020", client.ReadBarcode("PDF", out bool inverso, out status));
        }

        #endregion

        #region P20 document visibility

        [Fact]
        public void GetVisibilitySettings_of_N_returns_the_choice_made_in_the_dialog()
        {
            IPdsCom pds = new Pds();

            // Starting from "N", choosing Riservato and P98 yields "R|P98".
            string value = Visibility(() => pds.GetVisibilitySettings("N", true), false, "rdbRiservato", "chkP98");

            Assert.Equal("R|P98", value);
        }

        [Fact]
        public void The_visibility_codes_keep_P99_with_V_and_once_on_the_record()
        {
            IPdsCom pds = new Pds();

            // Maggior tutela raises the P99 warning and returns "V|P99". From "V|P99", choosing
            // Normale and P97 keeps P99 exactly once: "N|P97|P99".
            Assert.Equal("V|P99", Visibility(() => pds.GetVisibilitySettings("N", true), true, "rdbMaggiorTutela"));
            Assert.Equal("N|P97|P99", Visibility(() => pds.GetVisibilitySettings("V|P99", true), false, "rdbNormale", "chkP97"));
            // With the second argument false, choosing Normale returns the value it was given,
            // "R|P97".
            Assert.Equal("R|P97", Visibility(() => pds.GetVisibilitySettings("R|P97", false), false, "rdbNormale"));
            string cancelled = null;
            // Cancelling the dialog returns "", not null and not the value passed in.
            Drive(() => cancelled = pds.GetVisibilitySettings("N", true), f => Field<Button>(f, "btnAnnulla").PerformClick());
            Assert.Equal("", cancelled);
        }

        #endregion

        #region G14 settings menu

        [Fact]
        public void Each_item_of_the_settings_menu_opens_or_toggles_what_it_names()
        {
            using (Ricetta doctor = Window("rossi"))
            {
                // The initial values are read first, so the asserts hold whatever the stored
                // preferences were: each click must flip its value.
                bool minimise = PdsPreferences.Current.MinimizzaDuranteInvio;
                bool direct = PdsPreferences.Current.StampaDiretta;
                Field<ToolStripMenuItem>(doctor, "minimizzaDuranteInvioToolStripMenuItem").PerformClick();
                Field<ToolStripMenuItem>(doctor, "mnuStampaDiretta").PerformClick();
                Field<ToolStripMenuItem>(doctor, "mnuPrintDemaAfter").PerformClick();
                Field<ToolStripMenuItem>(doctor, "mnuPrintDemaDuring").PerformClick();
                PdsPreferences saved = PdsPreferences.LoadPreferences();
                Assert.Equal(!minimise, saved.MinimizzaDuranteInvio);
                Assert.Equal(!direct, saved.StampaDiretta);
                Assert.Equal(!direct, GlobalsPds.StampaDiretta);
                // Clicking After and then During leaves only During set; the demat print choices
                // exclude each other.
                Assert.True(saved.PrintDematPrescriptionsDuring && !saved.PrintDematPrescriptionsAfter && !saved.NoPrintSecretaryDematPrescriptions);
                // Choosing "no print of secretary demat" clears During.
                Field<ToolStripMenuItem>(doctor, "mnuNoPrintSecretaryDematPrescriptions").PerformClick();
                saved = PdsPreferences.LoadPreferences();
                Assert.True(saved.NoPrintSecretaryDematPrescriptions && !saved.PrintDematPrescriptionsDuring);

                Drive(Field<ToolStripMenuItem>(doctor, "stampantiToolStripMenuItem").PerformClick,
                    f => Field<Button>(Assert.IsType<ConfiguazioneStampanti>(f), "button8").PerformClick());
                Drive(Field<ToolStripMenuItem>(doctor, "firmaFasciaCToolStripMenuItem").PerformClick,
                    f => Assert.IsType<ConfiguraFirma>(f).DialogResult = DialogResult.Cancel);
            }
            using (Ricetta secretary = Window("bianchi"))
            {
                // The secretary login gets the substitutes manager. The step closes it directly
                // because it is not a dialog with a result.
                Drive(Field<ToolStripMenuItem>(secretary, "gestioneSostitutiToolStripMenuItem").PerformClick,
                    f =>
                    {
                        Assert.Equal("GestioneUtenti", f.GetType().Name);
                        f.Close();
                    });
            }
        }

        #endregion

        #region helpers

        /// <summary>Pds as Gestione Studio creates it at LOGIN; the host's Login also keeps the user id.</summary>
        private static Pds Session(string user)
        {
            // Connection parameters come from the Mille DSN. The role is "Medico" for the doctor
            // login and "Segretaria" for anything else.
            BackEndConnectionsParams backEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
            Pds pds = new Pds(user == "rossi" ? "Medico" : "Segretaria", user, user, backEnd);
            // Sets the private _userId by reflection to the logged user's IdMw. If the field were
            // renamed, GetField would return null and SetValue would throw NullReferenceException.
            typeof(Pds).GetField("_userId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(pds, pds.DataManager.Base.User.IdMw);
            return pds;
        }

        private static Ricetta Window(string user)
        {
            Pds pds = Session(user);
            // Printer settings are loaded before the window is built, as in a normal start.
            pds.ReloadPrintersConfiguration();
            Ricetta window = new Ricetta(new NotifyIcon(), pds, false, null);
            window.Show();
            // DoEvents lets the window process its show and load messages before the test clicks
            // its menus.
            Application.DoEvents();
            return window;
        }

        /// <summary>A room file of the doctor M001 with the given demat printer.</summary>
        private static string Room(string name, bool inUse, string demat)
        {
            // A room for M001 with the given demat printer and a PDF entry whose margins are "0".
            PrintersInfo room = new PrintersInfo { Ambulatorio = name, InUso = inUse };
            PdsUserPrinterSettings user = new PdsUserPrinterSettings { UserId = "M001" };
            user.Demat.Default.Name = demat;
            room.UserSelectedPrinter_add(user);
            room.Printer_add(new PdsPrinterSettings { Name = "PDF", UserId = "M001", ML = "0", MT = "0" });
            // Spaces become underscores in the file name: "Sala 1" gives PDS.Printers.Sala_1.xml.
            string file = Path.Combine(Rooms, "PDS.Printers." + name.Replace(' ', '_') + ".xml");
            room.SaveXml(file);
            return file;
        }

        private static IEnumerable<string> InUse()
        {
            // Lazy: the files are read and parsed when the caller enumerates the result, so each
            // assertion sees the disk as it is at that moment.
            return Directory.GetFiles(Rooms).Select(f => PrintersInfo.Deserialize(File.ReadAllText(f))).Where(p => p.InUso).Select(p => p.Ambulatorio);
        }

        /// <summary>A click of the user: nothing on a control that can't be selected.</summary>
        private static void Click(ButtonBase b)
        {
            // A radio button is clicked so its group unchecks the others, while a check box is
            // toggled. Any other ButtonBase, or one that cannot be selected, is left alone.
            if (b is RadioButton r && r.CanSelect)
                r.PerformClick();
            else if (b is CheckBox c && c.CanSelect)
                c.Checked = !c.Checked;
        }

        private static IEnumerable<Control> Controls(Control c)
        {
            // Flattens the control tree depth-first, each parent before its children.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
        }

        private static void Pad(Form f, params string[] fields)
        {
            // The values map in order onto these five boxes; fewer than five values throws
            // IndexOutOfRangeException.
            string[] names = { "tbCodReg", "tbAnno", "tbBlocchetto", "tbRicetta", "tbControllo" };
            for (int i = 0; i < names.Length; i++)
                Field<TextBox>(f, names[i]).Text = fields[i];
        }

        /// <summary>Clicks the choices, answers the P99 warning when warned, then Invia.</summary>
        private static string Visibility(Func<string> open, bool warned, params string[] choices)
        {
            string value = null;
            // The first step clicks every choice in order. When warned is true a step answers the
            // "ATTENZIONE" box with OK, and the last step presses Invia; value is set once open
            // returns.
            List<Action<Form>> steps = new List<Action<Form>> { f => Array.ForEach(choices, c => Click(Field<ButtonBase>(f, c))) };
            if (warned)
                steps.Add(f =>
                {
                    Assert.Equal("ATTENZIONE", f.Text);
                    f.DialogResult = DialogResult.OK;
                });
            steps.Add(f => Field<Button>(f, "btnInvia").PerformClick());
            Drive(() => value = open(), steps.ToArray());
            return value;
        }

        /// <summary>
        /// Opens a modal window with open and, one at a time, applies each step to the newest window
        /// (a dialog, a message box, an input box). A failed step or a window left open closes every
        /// window and fails.
        /// </summary>
        private static void Drive(Action open, params Action<Form>[] steps)
        {
            // The timer is the WinForms one: it ticks on the UI thread inside the modal loop that
            // open() runs, which is the only way steps reach the window.
            Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
            Exception failed = null;
            // busy stops a second tick from dequeuing another step before the posted one has
            // started.
            bool busy = false;
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is in opening order, so the last visible one is the newest. The main
                // window and balloon tips are skipped because they are not the window being
                // driven.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && !(x is Ricetta) && !x.GetType().Name.Contains("Balloon"));
                if (f == null || busy)
                    return;
                // Once a step has failed or the queue is empty, any window counts as unexpected.
                // It records the failure and is closed with DialogResult.Yes, so the modal call in
                // open() still returns.
                Action<Form> step = failed == null && queue.Count > 0 ? queue.Dequeue() : x =>
                {
                    failed = failed ?? new Exception("Unexpected window: " + x.Text);
                    x.DialogResult = DialogResult.Yes;
                };
                busy = true;
                // The step is posted rather than run in the tick. A step that opens another modal
                // box then blocks inside the posted call while the timer keeps ticking in the
                // nested loop. busy is cleared before the step runs so that nested box gets its
                // own step.
                f.BeginInvoke(new Action(() =>
                {
                    busy = false;
                    try
                    {
                        step(f);
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept, since later ones usually follow from it.
                        failed = failed ?? ex;
                    }
                }));
            };
            timer.Start();
            try
            {
                open();
            }
            finally
            {
                // The timer is disposed even when open throws, so it cannot drive windows of the
                // next test.
                timer.Dispose();
            }
            if (failed != null)
                throw new Exception("Step failed", failed);
            // Fails if the windows closed before every step had run.
            Assert.Empty(queue);
        }

        private static T Field<T>(object o, string name)
        {
            // Looks only at fields declared on the runtime type, public or private. A wrong name
            // makes GetField return null and the call throw NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        #endregion
    }
}
