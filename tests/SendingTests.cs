/*
 * Tests the sending paths end to end against the real database and file system. Each test first
 * pushes queue rows with ids starting "p5-" through AdoQueueDao, then opens the Ricetta window on
 * a Pds session and waits until those rows are listed. It then calls the window's private handlers
 * by reflection and checks the effects: files in the mail, SMS and MilleBook directories, the
 * rows' dataset version and Printed flag, and the message texts captured by Rispondi. Rows must be
 * inserted before Finestra, because Finestra waits for exactly those rows; Seleziona needs the
 * open window. Dispose brings cloud rows back, disposes windows and sessions, and deletes
 * everything with the p5 prefixes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework;
using Elvetia.PDS.Framework.forms;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleBridge.Queue;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>
    /// Mail, SMS, MilleBook, One Emergenza and cloud (G6-G9, G13, P17, P21) through the Gestione Studio window and Pds
    /// as Gestione Studio creates them. Rows have ids "p5-..."; the cloud runs for a doctor of its own (P5MED), added
    /// here. The cloud stand-in must be running (tools/start-cloud.sh).
    /// </summary>
    public class SendingTests : IDisposable
    {
        /// <summary>
        /// Built once for the whole class from the Mille DSN; every DAO and Pds gets it or a clone
        /// made by CloneToDbConnectionParams.
        /// </summary>
        private static readonly BackEndConnectionsParams BackEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
        /// <summary>
        /// Ids inserted by the current test; Finestra waits until each has a control in the list.
        /// Cleanup does not use this list: it deletes by the "p5-" prefix.
        /// </summary>
        private readonly List<string> _rows = new List<string>();
        private readonly List<string> _messaggi = new List<string>();
        /// <summary>
        /// Disposed in reverse order of registration, so a window goes before the Pds and
        /// NotifyIcon it was built with.
        /// </summary>
        private readonly List<IDisposable> _daChiudere = new List<IDisposable>();
        private Pds _pds;
        private Ricetta _ricetta;
        /// <summary>
        /// Set only by MedicoCloud when the cloud is configured; it makes Dispose pull every status
        /// back from the cloud before the rows are deleted.
        /// </summary>
        private bool _cloud;

        /// <summary>Kept to be disposed at the end: left to the finalizer, windows and sessions can block the test run's unload.</summary>
        private T Tieni<T>(T x) where T : IDisposable
        {
            _daChiudere.Add(x);
            return x;
        }

        private static string Cartella(string setting, string predefinita)
        {
            // A missing setting falls back to a relative default, which GetFullPath resolves
            // against the current directory; for example "mail" becomes the "mail" folder under
            // the working directory.
            return Path.GetFullPath(ConfigurationManager.AppSettings[setting] ?? predefinita);
        }

        private static string[] Files(string setting, string predefinita, string filtro)
        {
            string dir = Cartella(setting, predefinita);
            // A missing directory gives an empty array, so the before/after Except comparisons
            // also work before anything has been written there.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, filtro) : new string[0];
        }

        /// <summary>
        /// Builds a one-page PDF from a blank 200x280 PNG and embeds it as base64 in PrintBuffer.
        /// The param fragment is placed inside the Params element, after the two fixed entries,
        /// which lets a test add or override values such as SMS_number or Branca.
        /// </summary>
        private string Insert(string patient, PrescriptionStatus status, string dataset, string receiver = "M001", string sender = "M001", string param = "")
        {
            string pdf;
            using (var bmp = new Bitmap(200, 280))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                pdf = Convert.ToBase64String(new MillePDF.PdfRenderEngine().ConvertImgToPdf(new List<byte[]> { ms.ToArray() }));
            }
            using (var dao = new AdoQueueDao(BackEnd.CloneToDbConnectionParams()))
            {
                // Eight hex characters of a new Guid after the "p5-" prefix, for example
                // "p5-1a2b3c4d".
                string id = "p5-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The other keys are derived from the id. For "p5-1a2b3c4d", PrescriptionId is
                // StringToHex("p51a2b3c4d") and Nre is "050A1a2b3c4d". The tests rebuild the
                // expected attachment name as id + "_050A" + id.Substring(3) + ".pdf", and
                // cart_virtual rows use "p5" + id.Substring(3).
                dao.Push(new QueueRow
                {
                    Id = id, PatientId = patient, PrescriptionId = ("p5" + id.Substring(3)).StringToHex(), ReceiverId = receiver, SenderId = sender,
                    DataExt = "<Params><Param Name=\"Progetto\">DEMAT</Param><Param Name=\"TipoImpegnativa\">SPEC</Param>" + param + "</Params>",
                    DataInt = "", Status = status, DataSetVersion = dataset, ProjectName = "DEMAT", ConcessoSSN = "SI", Nre = "050A" + id.Substring(3),
                    PrintBuffer = "<printStream><type>pdf</type><data>" + pdf + "</data></printStream>", TitolareCF = "RSSMRA60A01H501U", Note = "", Info = ""
                });
                _rows.Add(id);
                return id;
            }
        }

        private static QueueRow Row(string id)
        {
            // A new DAO on each call, so the row reflects what the handler has just written; the
            // cloud test relies on the result being null once the row has left app_queue.
            using (var dao = new AdoQueueDao(BackEnd.CloneToDbConnectionParams()))
            {
                return dao.FindById(id);
            }
        }

        /// <summary>The doctor's window as Gestione Studio opens it at his LOGIN, with the rows listed.</summary>
        private Ricetta Finestra(string utente = "rossi", bool cloud = false)
        {
            // Both objects are registered for disposal; the window gets its own NotifyIcon, also
            // registered.
            _pds = Tieni(new Pds("Medico", utente, utente, BackEnd));
            _ricetta = Tieni(new Ricetta(Tieni(new NotifyIcon()), _pds, cloud, null));
            if (cloud)
            {
                // The four cloud events are bound to a CommonFeature on the same session before
                // Show, so the cloud buttons go through it.
                var cf = new CommonFeature(_pds);
                _ricetta.SendPrescriptionsToCloud += cf.InviaAlCloud;
                _ricetta.RetreivePrescriptionsFromCloud += cf.RecuperaDalCloud;
                _ricetta.GetPrescriptionsFromCloud += cf.LeggiDalCloud;
                _ricetta.MultiCountPrescriptionsFromCloud += cf.ContaSulCloud;
            }
            _ricetta.Show();
            // Waits up to 15 seconds for every inserted row to appear as a control keyed by its
            // id. On timeout it returns without failing, and the gap shows up later, for example
            // as a null control in Seleziona.
            Pump(() => _rows.All(id => Lista().Controls.ContainsKey(id)));
            return _ricetta;
        }

        private ucPrescription Lista()
        {
            // The name must match the private field exactly; GetField returns null for any other
            // spelling, and GetValue then throws.
            return (ucPrescription)Campo("ucPrescriprion1");
        }

        private object Campo(string nome)
        {
            // Reads only non-public instance fields of Ricetta, so public members cannot be
            // reached this way.
            return typeof(Ricetta).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_ricetta);
        }

        private void Esegui(string handler, params object[] args)
        {
            // Invoke wraps anything the handler throws in a TargetInvocationException, so a
            // failing handler fails the test with that wrapper.
            typeof(Ricetta).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_ricetta, args);
        }

        /// <summary>
        /// Keeps the test thread's message loop running so the window can load and repaint while
        /// the condition is polled every 20 ms. It never fails on its own; callers assert
        /// afterwards.
        /// </summary>
        private static void Pump(Func<bool> fatto, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!fatto() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs act answering the modal windows as a user would: OK on the address dialog (Annulla if it is still
        /// open after that), OK on the messages, whose texts are kept in _messaggi.
        /// </summary>
        private void Rispondi(Action act)
        {
            // vistiOk holds the dialogs whose accept button has already been clicked. inCorso
            // stops a second click being posted while one is still queued.
            var vistiOk = new HashSet<Form>();
            bool inCorso = false;
            // A WinForms Timer ticks on this thread's message loop. It only fires while act pumps
            // messages, which is the case while a modal dialog runs its own loop.
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // A message box is recognised by its private msgbox_text field. Its text is
                    // recorded, and setting DialogResult closes the modal form.
                    FieldInfo testo = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (testo != null)
                    {
                        _messaggi.Add((string)testo.GetValue(f));
                        f.DialogResult = DialogResult.OK;
                    }
                    else if (f is frmNetServiceGui g && !inCorso)
                    {
                        // posted, so that a message the click opens is answered by the next ticks
                        inCorso = true;
                        // Add returns true the first time, so the first click on a dialog is OK;
                        // if the same dialog is still open on a later tick, Add returns false and
                        // Cancel is clicked, which ends a loop on an address that is refused.
                        g.BeginInvoke((MethodInvoker)(() =>
                        {
                            ((Button)(vistiOk.Add(g) ? g.AcceptButton : g.CancelButton)).PerformClick();
                            inCorso = false;
                        }));
                    }
                }
            };
            timer.Start();
            try
            {
                act();
            }
            finally
            {
                // Disposing stops the timer, so dialogs that open after act returns are not
                // answered.
                timer.Dispose();
            }
        }

        /// <summary>
        /// Each row's CheckBox is keyed by its id in the list; the menu handlers for mail and One
        /// Emergenza act on the checked rows.
        /// </summary>
        private void Seleziona(params string[] ids)
        {
            foreach (string id in ids)
            {
                ((CheckBox)Lista().Controls[id]).Checked = true;
            }
        }

        [Fact]
        public void Promemoria_by_mail_of_two_rows_sends_one_message_with_both_PDFs_and_marks_the_rows_sent()
        {
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0"), b = Insert("P001", PrescriptionStatus.Processed, "2.0");
            Finestra();
            // The directory is shared with other runs, so new files are found as those missing
            // from this snapshot and are then filtered by content.
            string[] prima = Files("MailPickupDirectory", "mail", "*.eml");
            Seleziona(a, b);

            Rispondi(() => Esegui("inviaMailPerPromemoriaSelezionatiToolStripMenuItem_Click", null, EventArgs.Empty));

            string[] nuove = Files("MailPickupDirectory", "mail", "*.eml").Except(prima).Where(f => File.ReadAllText(f).Contains(a)).ToArray();
            string mail = File.ReadAllText(Assert.Single(nuove));
            Assert.Contains("giuseppe.verdi@example.org", mail);
            // Counts the "application/pdf" parts: the split gives one piece more than there are
            // occurrences, so two attachments give 3 pieces, and 3 - 1 = 2.
            Assert.Equal(2, mail.Split(new[] { "application/pdf" }, StringSplitOptions.None).Length - 1);
            Assert.Contains(b + "_050A" + b.Substring(3) + ".pdf", mail);
            // After a mail, both rows are at dataset version "2.3" and Printed is true.
            Assert.All(new[] { Row(a), Row(b) }, r => Assert.Equal(new object[] { "2.3", true }, new object[] { r.DataSetVersion, r.Printed }));
            Assert.Contains("Promemoria inviato correttamente per Verdi Giuseppe", _messaggi);
        }

        [Fact]
        public void With_the_mail_mode_not_in_clear_the_promemoria_goes_out_protected()
        {
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0");
            Finestra();
            string[] prima = Files("MailPickupDirectory", "mail", "*.eml");
            ((ToolStripMenuItem)Campo("mnuMailConPromemoriaInChiaro")).PerformClick();
            Seleziona(a);

            Rispondi(() => Esegui("inviaMailPerPromemoriaSelezionatiToolStripMenuItem_Click", null, EventArgs.Empty));

            string mail = File.ReadAllText(Assert.Single(Files("MailPickupDirectory", "mail", "*.eml").Except(prima), f => File.ReadAllText(f).Contains(a)));
            // Finds the attachment by its file name and splits at blank lines with a limit of 3.
            // Piece [1] is the base64 body between the part headers and the next blank line, and
            // decoding it gives the raw PDF, where "/Encrypt" marks an encrypted document.
            string pdf = Encoding.ASCII.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf(a + "_050A")).Split(new[] { "\r\n\r\n", "\n\n" }, 3, StringSplitOptions.None)[1]));
            Assert.Contains("/Encrypt", pdf);
        }

        [Fact]
        public void A_patient_without_an_address_gets_no_mail_the_user_is_told_and_the_row_stays_as_it_was()
        {
            // P002 is the patient the asserts treat as having no mail address.
            string a = Insert("P002", PrescriptionStatus.Processed, "2.0");
            Finestra();
            string[] prima = Files("MailPickupDirectory", "mail", "*.eml");
            Seleziona(a);

            Rispondi(() => Esegui("inviaMailPerPromemoriaSelezionatiToolStripMenuItem_Click", null, EventArgs.Empty));

            Assert.Empty(Files("MailPickupDirectory", "mail", "*.eml").Except(prima).Where(f => File.ReadAllText(f).Contains(a)));
            Assert.Contains("Inserire un indirizzo email valido.", _messaggi);
            // A refusal changes nothing: the version stays "2.0" and Printed stays false.
            Assert.Equal(new object[] { "2.0", false }, new object[] { Row(a).DataSetVersion, Row(a).Printed });
        }

        [Fact]
        public void Sms_of_the_shown_row_lands_in_the_outbox_with_its_NRE_to_the_patients_mobile()
        {
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0");
            // The SMS handler works on the row shown in the window, not on the checked rows, so
            // row a is brought into view first.
            Finestra().Riposiziona_su_ricetta_corrente(a);
            string[] prima = Files("SmsOutboxDirectory", "sms", "*.txt");

            Rispondi(() => Esegui("UcRicettaAdv1_OnPrescriptionSms", null, null));

            // The file name carries the number and the content carries the row's NRE, which keeps
            // out files left by other tests.
            string sms = File.ReadAllText(Assert.Single(Files("SmsOutboxDirectory", "sms", "*393331234567*.txt").Except(prima), f => File.ReadAllText(f).Contains("050A" + a.Substring(3))));
            Assert.StartsWith("A: +393331234567", sms);
            // A sent SMS sets version "2.6" and Printed.
            Assert.Equal(new object[] { "2.6", true }, new object[] { Row(a).DataSetVersion, Row(a).Printed });
        }

        [Fact]
        public void Sms_to_a_number_that_is_not_a_mobile_is_refused_and_the_user_is_told()
        {
            // The SMS_number param gives the row a number the handler must refuse.
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0", param: "<Param Name=\"SMS_number\">12345</Param>");
            Finestra().Riposiziona_su_ricetta_corrente(a);
            string[] prima = Files("SmsOutboxDirectory", "sms", "*.txt");

            Rispondi(() => Esegui("UcRicettaAdv1_OnPrescriptionSms", null, null));

            Assert.Empty(Files("SmsOutboxDirectory", "sms", "*.txt").Except(prima).Where(f => File.ReadAllText(f).Contains("050A" + a.Substring(3))));
            Assert.Contains("Il numero di cellulare \"12345\" non è valido: l'SMS non è stato inviato.", _messaggi);
            Assert.Equal(new object[] { "2.0", false }, new object[] { Row(a).DataSetVersion, Row(a).Printed });
        }

        [Fact]
        public void MilleBook_stores_the_promemoria_for_an_enrolled_patient_and_refuses_one_not_enrolled()
        {
            // The asserts treat the folders created under medici and pazienti as enrolment; no
            // folder is created for P002's patient, so that one is refused.
            string portale = Cartella("MilleBookDirectory", "millebook");
            Directory.CreateDirectory(Path.Combine(portale, "medici", "RSSMRA60A01H501U"));
            Directory.CreateDirectory(Path.Combine(portale, "pazienti", "VRDGPP50A01H501Z"));
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0"), b = Insert("P002", PrescriptionStatus.Processed, "2.0");
            var pds = Tieni(new Pds("Medico", "rossi", "rossi", BackEnd));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HealthBook.dll"))); // what the window looks for beside Gestione Studio

            foreach (string id in new[] { a, b })
            {
                _ricetta = Tieni(new Ricetta(pds, new List<string> { Row(id).PrescriptionId }, Row(id).PatientId)); // the viewer of PrescriptionViewer
                _ricetta.Show();
                // This constructor loads a single prescription; the handler is only called once
                // ucRicettaAdv1 has its row.
                Pump(() => ((ucRicettaAdv)Campo("ucRicettaAdv1")).RowRicetta != null);
                Rispondi(() => Esegui("ucRicettaAdv1_OnPrescriptionMilleBook", null, new prescriptionArgs(Row(id).PatientId, Row(id).PrescriptionId)));
            }

            Assert.True(File.Exists(Path.Combine(portale, "pazienti", "VRDGPP50A01H501Z", a + "_050A" + a.Substring(3) + ".pdf")));
            Assert.Equal(new object[] { "2.4", true }, new object[] { Row(a).DataSetVersion, Row(a).Printed });
            // Exact order: the success message for a, then the refusal for b.
            Assert.Equal(new[] { "Prescrizione inviata correttamente al portale milleBook", "Il paziente NRELSU55B41H501Y non è arruolato su MilleBook" }, _messaggi);
            Assert.False(Row(b).Printed);
        }

        [Fact]
        public void One_Emergenza_gets_the_NRE_sheet_by_mail_and_the_patients_record_gets_a_note()
        {
            // ON CONFLICT DO NOTHING keeps any value that is already there; Dispose removes only
            // values starting "p5.".
            SessionTests.Sql("INSERT INTO mw_properties (sezione, chiave, valore) VALUES ('mw_gate', 'VENETO_oneemergenza_email', 'p5.oneemergenza@example.org') ON CONFLICT DO NOTHING");
            string a = Insert("P001", PrescriptionStatus.Processed, "2.0", param: "<Param Name=\"Branca\">ACC</Param>");
            Finestra();
            string[] prima = Files("MailPickupDirectory", "mail", "*.eml");
            Seleziona(a);

            Rispondi(() => Esegui("inviaMailAOneEmergenzaToolStripMenuItem_Click", null, EventArgs.Empty));

            Assert.Equal(new[] { "Mail inviata correttamente." }, _messaggi);
            string mail = File.ReadAllText(Assert.Single(Files("MailPickupDirectory", "mail", "*.eml").Except(prima), f => File.ReadAllText(f).Contains("p5.oneemergenza@example.org")));
            Assert.Contains("_050A" + a.Substring(3) + ".pdf", mail);
            // The note is stored in cart_virtual under "p5" plus the row's eight characters.
            Assert.Equal("Inviato a OneEmergenza", SessionTests.Sql("SELECT valore FROM cart_virtual WHERE virtual_sub_id = @sub", "sub", "p5" + a.Substring(3)));
        }

        /// <summary>
        /// Receiver of the cloud rows and the key passed to IdMwUser.GetIdMw.
        /// </summary>
        private const string Medico = "P5MED";

        /// <summary>A doctor of the cloud tests, with RRSNet credentials, and the window opened as his Gestione Studio.</summary>
        private void MedicoCloud()
        {
            // ON CONFLICT keeps an existing P5MED user; Dispose deletes it in every case.
            SessionTests.Sql("INSERT INTO utenti (id, username, password, nome, cognome, codice_fiscale, tipo, codice_regione, rrsnet_username, rrsnet_password) " +
                "VALUES (@id, 'p5med', 'p5med', 'Piero', 'Cloud', 'CLDPRI60A01H501K', 'Medico', '050', 'p5rrs', 'p5pwd') ON CONFLICT (id) DO NOTHING", "id", Medico);
            // _cloud is set inside the assert, so once the cloud is configured, Dispose still
            // pulls the rows back even if the test fails later.
            Assert.True(_cloud = CommonFeature.IsCloudConfigurato(), "start the cloud stand-in: tools/start-cloud.sh");
        }

        [Fact]
        public void Send_to_cloud_moves_the_waiting_rows_there_and_get_from_cloud_brings_them_back()
        {
            MedicoCloud();
            // Rows received by P5MED from S001, in Sent status, which is what the cloud button
            // moves.
            string a = Insert("P001", PrescriptionStatus.Sent, "2.0", Medico, "S001"), b = Insert("P002", PrescriptionStatus.Sent, "2.0", Medico, "S001");
            Finestra("p5med", true);

            // After the send the rows are no longer in app_queue, so Row returns null.
            Esegui("btn_cloudExplorer_Click", null, EventArgs.Empty);
            Assert.Null(Row(a));
            Assert.Null(Row(b));

            // Getting them back restores both rows with status Sent.
            Esegui("btn_presription_get_from_cloud_Click", null, EventArgs.Empty);
            Assert.Equal(PrescriptionStatus.Sent, Row(a).Status);
            Assert.Equal(PrescriptionStatus.Sent, Row(b).Status);
        }

        [Fact]
        public void The_cloud_counts_the_doctors_rows_by_status()
        {
            MedicoCloud();
            Insert("P001", PrescriptionStatus.Sent, "2.0", Medico, "S001");
            Insert("P002", PrescriptionStatus.Sent, "2.0", Medico, "S001");
            Insert("P001", PrescriptionStatus.InWaitingRequest, "2.0", Medico, "S001");
            Finestra("p5med", true);
            Esegui("btn_cloudExplorer_Click", null, EventArgs.Empty);
            // Sends the InWaitingRequest row with its own call, so the cloud ends up with one row
            // in that status and two Sent rows.
            new CommonFeature(_pds).InviaAlCloud(null, new prescriptionCloudArgs(IdMwUser.GetIdMw(Medico), "p5rrs", "CLDPRI60A01H501K", PrescriptionStatus.InWaitingRequest));

            // CountPrescriptionsOnCloud is private and is called with the same GetIdMw key used
            // for the send.
            var conti = (CloudPrescriptions)typeof(Ricetta).GetMethod("CountPrescriptionsOnCloud", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_ricetta, new object[] { IdMwUser.GetIdMw(Medico) });

            Assert.Equal(new[] { 1, 2, 0, 0 }, new[] { conti.New, conti.Sended, conti.Processed, conti.Deleted });
        }

        [Fact]
        public void SendMailBulk_of_two_patients_gives_two_messages_that_MailStatus_and_MailReport_count()
        {
            // Used through IPdsCom, the interface the bulk-mail, status and report calls belong
            // to.
            IPdsCom pds = Tieni(new Pds("Medico", "rossi", "rossi", BackEnd));
            string[] prima = Files("MailPickupDirectory", "mail", "*.eml");

            // Three recipients, the third an invalid address; the attachment is four bytes in
            // base64.
            JObject res = JObject.Parse(pds.SendMailBulk("M001", "{\"lista\":[{\"email\":\"p5.uno@example.org\"},{\"email\":\"p5.due@example.org\"},{\"email\":\"p5 non valido\"}]}",
                "Avviso p5", "Studio chiuso", "", Convert.ToBase64String(new byte[] { 37, 80, 68, 70 }), "avviso.pdf"));
            // The batch id returned here selects the batch in MailStatus, is passed to MailReport
            // and is used for cleanup.
            string id = (string)res["id"];
            try
            {
                Assert.Equal(2, Files("MailPickupDirectory", "mail", "*.eml").Except(prima).Count(f => File.ReadAllText(f).Contains("Avviso p5")));
                Assert.Contains("p5 non valido", (string)res["msg"]);
                // The invalid address is reported in msg and left out of the batch, so the total
                // is 2, with 2 sent and 0 errors.
                JToken invio = JArray.Parse(pds.MailStatus("RSSMRA60A01H501U")).Single(i => (string)i["id"] == id);
                Assert.Equal(new[] { 2, 2, 0 }, new[] { (int)invio["totale"], (int)invio["inviate"], (int)invio["errori"] });
                Assert.Equal(2, JArray.Parse(pds.MailReport("RSSMRA60A01H501U", id, "INVIATA", "", "")).Count);
            }
            finally
            {
                // Guid.Parse followed by ToString() gives the lowercase hyphenated form, whatever
                // form the id was returned in.
                SessionTests.Sql("DELETE FROM mail_inviate WHERE id_invio = @id", "id", Guid.Parse(id).ToString());
            }
        }

        [Fact]
        public void GetContactAddress_in_silent_mode_takes_the_first_valid_address_of_the_prescription()
        {
            IPdsCom pds = Tieni(new Pds());
            string xml = "<publ_impegnativa><paziente><data_indirizzo_email_paziente>non valido; p5@example.org</data_indirizzo_email_paziente></paziente></publ_impegnativa>";

            // The first entry, "non valido", is skipped and the call returns true with the second
            // address; no dialog is answered, since Rispondi is not used here.
            Assert.True(pds.GetContactAddress("Indirizzo:", "Nessun indirizzo:", "Mail", "data_indirizzo_email_paziente", xml, 1, false, out string indirizzo));
            Assert.Equal("p5@example.org", indirizzo);
        }

        public void Dispose()
        {
            // Pulls back each status in turn so the cloud rows return to app_queue, where the
            // deletes below can reach them.
            if (_cloud)
            {
                var cf = new CommonFeature(_pds);
                foreach (PrescriptionStatus s in Enum.GetValues(typeof(PrescriptionStatus)))
                {
                    cf.RecuperaDalCloud(null, new prescriptionCloudArgs(IdMwUser.GetIdMw(Medico), "", "", s));
                }
            }
            // Reverses the list in place so the most recently kept objects are disposed first.
            _daChiudere.Reverse();
            _daChiudere.ForEach(d => d.Dispose());
            // Cleanup works by prefix and fixed keys, so rows left by an earlier interrupted run
            // are removed as well.
            SessionTests.Sql("DELETE FROM app_queue WHERE id LIKE 'p5-%'");
            SessionTests.Sql("DELETE FROM cart_virtual WHERE virtual_sub_id LIKE 'p5%'");
            SessionTests.Sql("DELETE FROM user_opzioni WHERE user_id = 'M001' AND opzione = 'mail_promemoria_in_chiaro'");
            SessionTests.Sql("DELETE FROM mw_properties WHERE chiave = 'VENETO_oneemergenza_email' AND valore LIKE 'p5.%'");
            SessionTests.Sql("DELETE FROM utenti WHERE id = @id", "id", Medico);
        }
    }
}
