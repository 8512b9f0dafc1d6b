/*
 * Runs Pds library jobs end to end against the configured database, the temp folder and real
 * WinForms windows. Every test works under `_id`, which serves as the shared-value key, the
 * credential owner, the temp file prefix and the queue row id, so Dispose can remove exactly what
 * the test made. Temp records each temp path in `_files`, and Studio keeps the logged-in Pds in
 * `_studio`, so Dispose can release both. Tests that open a window first call OnWindow, which arms
 * a timer to find the form by title once the blocking call shows it, and then fill it in or click
 * its buttons. xUnit creates a new instance for each test, so each test gets its own id and file
 * list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge.Queue;
using PdfSharp.Pdf;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>Library jobs on shared values, attachments, credentials, PDF/A, dictionaries, lab codes, add-ons and plug-ins.</summary>
    public class LibraryDataTests : IDisposable
    {
        /// <summary>
        /// Built with no arguments, as the host creates it, and used through IPdsCom for the jobs
        /// that need no login.
        /// </summary>
        private readonly IPdsCom _pds = new Pds();
        /// <summary>
        /// Parsed from the configured Mille DSN. The queue DAO in Flusso and Dispose uses it, and
        /// Studio uses it for the login.
        /// </summary>
        private readonly DBConnectionParams _db = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        /// <summary>
        /// Dispose deletes every path listed here. File.Delete does nothing for a missing file, so
        /// listing a file that a test never wrote does no harm.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        private Pds _studio;
        /// <summary>
        /// This is "p7" followed by the first 8 of the 32 hex digits of a new Guid, so each
        /// instance gets its own key, files and queue row, and repeated runs do not collide.
        /// </summary>
        private readonly string _id = "p7" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void PropertySet_publishes_the_value_under_Global_key()
        {
            // The path Global_<id> under PDS.MMF in the temp folder is listed before the call, so
            // Dispose deletes it even when an assertion fails.
            _files.Add(Path.Combine(Path.GetTempPath(), "PDS.MMF", "Global_" + _id));
            Assert.True(_pds.PropertySet(_id, "M001"));

            // Reading the value back through MW_SessionParams with the same key checks that it can
            // be seen outside the Pds that published it.
            Assert.Equal("M001", MW_SessionParams.Get(_id));
        }

        [Fact]
        public void EncryptAttachment_then_DecryptAttachment_gives_back_the_bytes()
        {
            byte[] data = Encoding.UTF8.GetBytes("<allegato>referto</allegato>");
            File.WriteAllBytes(Temp("in"), data);

            // The cipher file must differ from the plain bytes, and decrypting it to a third path
            // must give them back byte for byte. The three Temp names keep the input, the cipher
            // and the output apart.
            Assert.True(_pds.EncryptAttachment(Temp("in"), Temp("enc")));
            Assert.NotEqual(data, File.ReadAllBytes(Temp("enc")));
            Assert.True(_pds.DecryptAttachment(Temp("enc"), Temp("out")));
            Assert.Equal(data, File.ReadAllBytes(Temp("out")));
        }

        [Fact]
        public void A_corrupted_attachment_does_not_decrypt()
        {
            // The text is longer than one 16-byte AES block, so the cipher file is long enough for
            // index 20 to lie inside it.
            File.WriteAllText(Temp("in"), "<allegato>referto del paziente, più di un blocco AES</allegato>");
            _pds.EncryptAttachment(Temp("in"), Temp("enc"));
            byte[] enc = File.ReadAllBytes(Temp("enc"));
            // XOR with 1 flips only the lowest bit of that byte, a one-bit corruption.
            enc[20] ^= 1;
            File.WriteAllBytes(Temp("enc"), enc);

            Assert.False(_pds.DecryptAttachment(Temp("enc"), Temp("out")));
            // A failed decryption must also leave no output file behind, not just return false.
            Assert.False(File.Exists(Temp("out")));
        }

        [Fact]
        public void SetCredenziali_then_GetCredenziali_gives_back_username_password_and_pin()
        {
            // The arguments are the id, a flag, the same code twice and the receiver "M001", then
            // the username, password and pin that are stored together.
            _pds.SetCredenziali(_id, true, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001", "mrossi", "segreta", "1234");

            // The lookup uses the same id, flag, codes and receiver. It answers with the username,
            // password and pin, followed by the save date.
            string[] c = _pds.GetCredenziali(_id, true, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001");

            Assert.Equal(new[] { "mrossi", "segreta", "1234" }, c.Take(3));
            // The fourth element is the save date in yyyy-MM-dd form.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), c[3]);
        }

        [Fact]
        public void Credentials_rules_suffix_service_and_lock()
        {
            _pds.SetCredenziali(_id, true, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001", "mrossi", "segreta", "1234");
            // The "_cf" suffix writes a separate username entry and leaves the entry without a
            // suffix unchanged.
            _pds.SetUsername(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001", "altro", "_cf");

            // The suffix selects the entry. No suffix gives the first username and "_cf" gives the
            // second. "_pin" was never set and gives null, and so does an unknown id.
            Assert.Equal("mrossi", _pds.GetUsername(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001"));
            Assert.Equal("altro", _pds.GetUsername(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001", "_cf"));
            Assert.Null(_pds.GetUsername(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001", "_pin"));
            Assert.Null(_pds.GetPassword(_id + "x", "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001"));
            _pds.LockPassword(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001");
            // A locked password reads as an empty string, unlike the null of an unknown id, so a
            // caller can tell a locked entry from a missing one.
            Assert.Equal(string.Empty, _pds.GetPassword(_id, "RSGMQX33L75S853L", "RSGMQX33L75S853L", "M001"));
        }

        [Fact]
        public void PdfToPdfA3Converter_gives_a_PDF_A3_that_Inject_and_Extract_fill_and_read_back()
        {
            byte[] pdf;
            // A one-page PDF built in memory with PdfSharp is the input. Save(ms, false) leaves
            // the stream open, so ToArray can still read it.
            using (var doc = new PdfDocument())
            using (var ms = new MemoryStream())
            {
                doc.AddPage();
                doc.Save(ms, false);
                pdf = ms.ToArray();
            }
            // Attachment content goes in as base64, and extraction returns it in the same form.
            string cda = Convert.ToBase64String(Encoding.UTF8.GetBytes("<ClinicalDocument/>"));

            byte[] a3 = _pds.PdfToPdfA3Converter(pdf);
            // The names, descriptions and contents are parallel arrays, one entry for each
            // embedded file.
            byte[] filled = _pds.PdfA3_InjectEmbeddedFiles(a3, new[] { "cda.xml" }, new[] { "Il CDA" }, new[] { cda });

            // The PDF/A-3 part marker is searched for in the raw bytes read as ASCII.
            Assert.Contains("<pdfaid:part>3</pdfaid:part>", Encoding.ASCII.GetString(a3));
            // The bare conversion has no embedded files, so only the injected copy gives the CDA
            // back.
            Assert.Empty(_pds.PdfA3_ExtractEmbeddedFiles(a3));
            Assert.Equal(new[] { cda }, _pds.PdfA3_ExtractEmbeddedFiles(filled));
        }

        [Fact]
        public void XmlToPdfA3_lays_out_the_xslt_html_and_embeds_its_objects()
        {
            string dati = Convert.ToBase64String(Encoding.UTF8.GetBytes("<dati/>"));
            // The stylesheet writes the report title into an h1 and adds an object element whose
            // title names the file and whose data URI carries base64 content.
            File.WriteAllText(Temp("xsl"), "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'>"
                + "<html><body><h1><xsl:value-of select='referto/titolo'/></h1><object title='dati.xml' data='data:text/xml;base64," + dati + "'/></body></html></xsl:template></xsl:stylesheet>");

            byte[] pdf = _pds.XmlToPdfA3(Encoding.UTF8.GetBytes("<referto><titolo>Emocromo</titolo></referto>"), Temp("xsl"));

            Assert.Contains("<pdfaid:part>3</pdfaid:part>", Encoding.ASCII.GetString(pdf));
            // The data URI payload of that object comes back as the only embedded file, still in
            // base64.
            Assert.Equal(new[] { dati }, _pds.PdfA3_ExtractEmbeddedFiles(pdf));
        }

        [Fact]
        public void GetTypeCodeValue_and_GetTypeCodeKey_are_inverse()
        {
            // The two lookups map between a type code and its description in both directions. The
            // dictionary comes back as JSON text of code-to-description pairs.
            Assert.Equal("Referto di laboratorio", _pds.GetTypeCodeValue("11502-2"));
            Assert.Equal("11502-2", _pds.GetTypeCodeKey("Referto di laboratorio"));
            Assert.Contains("\"REF\":\"Referto\"", _pds.GetFseDictionary("ClassCode"));
        }

        [Fact]
        public void An_unknown_code_gives_an_empty_answer()
        {
            // Unknown codes, descriptions and dictionary names all give string.Empty rather than
            // null or an exception.
            Assert.Equal(string.Empty, _pds.GetTypeCodeValue("00000-0"));
            Assert.Equal(string.Empty, _pds.GetClassCodeKey("Nessuna classe"));
            Assert.Equal(string.Empty, _pds.GetFseDictionary("Nessuno"));
        }

        [Fact]
        public void GetAnalitaMw_then_GetPadreMw_gives_the_panel_of_the_analyte()
        {
            // The second argument is optional. The glucose lookup passes "050", and the same value
            // goes to GetPadreMw below.
            string hb = _pds.GetAnalitaMw("718-7");
            string glucosio = _pds.GetAnalitaMw("2345-7", "050");

            Assert.Contains("\"Codice\":\"EMO.HB\"", hb);
            // The input is a JSON array made by joining the two analyte answers. The answer must
            // list the parent panel of each analyte but not the analyte code itself.
            string padri = _pds.GetPadreMw("[" + hb + "," + glucosio + "]", "050");
            Assert.Contains("\"Codice\":\"90.62.2\"", padri);
            Assert.Contains("\"Codice\":\"90.27.1\"", padri);
            Assert.DoesNotContain("EMO.HB", padri);
        }

        [Fact]
        public void CallAndCheckMA_stops_before_the_call_without_a_registered_component()
        {
            // With no component registered for "ALG1", the call stops early and answers with a
            // fixed message.
            Assert.Equal("DLL non trovata.", _pds.CallAndCheckMA("ALG1", "{}", "test"));
        }

        [Fact]
        public void Addons_are_refused_by_the_licence_service_and_nothing_is_registered()
        {
            // The setting is added for this test only, and finally removes it even when an
            // assertion fails.
            SessionTests.Sql("INSERT INTO mw_properties (sezione, chiave, valore) VALUES ('mw_gate', 'ASSO_lista_addons_consentiti', 'ALL')");
            try
            {
                // The cast to long unboxes the scalar, and it needs the boxed value to be exactly
                // a long.
                long prima = (long)SessionTests.Sql("SELECT count(*) FROM addon");

                ((Pds)_pds).GetAndRegisterAssociatedUsersAddons("M001");

                // Equal counts before and after show that a refused addon adds no row.
                Assert.Equal(prima, (long)SessionTests.Sql("SELECT count(*) FROM addon"));
            }
            finally
            {
                SessionTests.Sql("DELETE FROM mw_properties WHERE sezione = 'mw_gate' AND chiave = 'ASSO_lista_addons_consentiti'");
            }
        }

        [Fact]
        public void PdsPreview_shows_the_CDA_and_gives_the_chosen_button()
        {
            // The preview opens a window, so it uses the Pds of a logged-in user.
            Pds pds = Studio();
            string shown = null;
            // OnWindow must be armed before the call, because PdsPreview blocks in its modal loop
            // and the timer ticks inside that loop. The action reads the only TextBox and clicks
            // "Stampa" among the buttons of the FlowLayoutPanel.
            OnWindow("Visualizzazione documento", f =>
            {
                shown = f.Controls.OfType<TextBox>().Single().Text;
                f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Stampa").PerformClick();
            });

            string scelta = pds.PdsPreview("<ClinicalDocument><title>Referto di laboratorio</title><text><table><tr><td>Emoglobina</td><td>14,2</td></tr></table></text></ClinicalDocument>", "PUGLIA", false, "", true);

            Assert.Equal("PRINT", scelta);
            // The text shows the title on one line, then each table row with its cells joined by a
            // tab and a space, as in "Emoglobina\t 14,2".
            Assert.Equal("Referto di laboratorio" + Environment.NewLine + "Emoglobina\t 14,2", shown);
        }

        [Fact]
        public void PrescriptionDematPreview_gives_the_prescription_stored_by_the_regional_service()
        {
            Pds pds = Studio();
            // A prescription is stored first with the regional service. The Nre it returns names
            // the file in the service folder that Dispose deletes.
            string nre = Regione.ServizioRicette.Invia("050", "P001", _id, "<IMPEGNATIVA cf_titolare=\"RSGMQX33L75S853L\"><PRESTAZIONE codice=\"90.62.2\"/></IMPEGNATIVA>").Nre;
            _files.Add(Path.Combine(Folder("ServizioRicetteFolder", "regione"), nre + ".xml"));

            // The parameter XML passes "050" and the NRE. The answer must carry the stored
            // prescription's nre attribute and its item code.
            string ret = pds.PrescriptionDematPreview("Demat.MEF.dll", "", "<Params><Param Name=\"REGIONE\">050</Param><Param Name=\"NRE\">" + nre + "</Param></Params>");

            Assert.Contains("nre=\"" + nre + "\"", ret);
            Assert.Contains("90.62.2", ret);
        }

        [Fact]
        public void InvioFlussoIVAQC_delivers_the_doctors_processed_prescriptions_of_the_period()
        {
            // Flusso runs the job and returns the flow file's text, which must contain the row
            // pushed with Nre = _id.
            Assert.Contains("nre=\"" + _id + "\"", Flusso(pds => pds.InvioFlussoIVAQC(), "Invio flusso IVAQC", "IVAQC"));
        }

        [Fact]
        public void InvioFlussoACN_of_a_doctor_of_Veneto_opens_the_Veneto_flow()
        {
            // The window title and the file prefix ACN_VENETO show which flow the job chose for
            // this doctor.
            Assert.Contains("nre=\"" + _id + "\"", Flusso(pds => pds.InvioFlussoACN(), "Invio flusso ACN_VENETO", "ACN_VENETO"));
        }

        /// <summary>
        /// Pushes one processed queue row for the doctor and arms the period window. It runs the
        /// job, then reads the flow file named after the flow, the code and today's date.
        /// </summary>
        private string Flusso(Action<Pds> invio, string titolo, string flusso)
        {
            Pds pds = Studio();
            using (var dao = new AdoQueueDao(_db))
            {
                // Id, PrescriptionId and Nre are all _id. Status is Processed, as the row has to
                // be for the flow to include it, and Dispose removes it by _id and "P001".
                dao.Push(new QueueRow { Id = _id, DataExt = "", DataInt = "", PatientId = "P001", PrescriptionId = _id, ReceiverId = "M001", SenderId = "M001",
                    Status = PrescriptionStatus.Processed, DataSetVersion = "2.0", PrintBuffer = "", ProjectName = "DEMAT", ConcessoSSN = "SI", Nre = _id, Note = "", Info = "", TimeLast = DateTime.Now });
            }
            OnWindow(titolo, f =>
            {
                // Both ends of the period are set to today, so the row just pushed falls inside
                // it. Close then ends the modal loop after the send.
                foreach (DateTimePicker p in f.Controls.OfType<DateTimePicker>())
                    p.Value = DateTime.Today;
                f.Controls.OfType<Button>().Single(b => b.Text == "Invia").PerformClick();
                f.Close();
            });

            invio(pds);

            // Both format items use argument 1, so today's date appears twice in yyyyMMdd form, as
            // the start and the end of the period.
            string file = Path.Combine(Folder("FlussiRegionaliFolder", "flussi"), string.Format("{0}_RSGMQX33L75S853L_{1:yyyyMMdd}_{1:yyyyMMdd}.xml", flusso, DateTime.Today));
            _files.Add(file);
            return File.ReadAllText(file);
        }

        /// <summary>Acts on the window with the title when the modal loop of the job shows it.</summary>
        private static void OnWindow(string titolo, Action<Form> azione)
        {
            // System.Windows.Forms.Timer ticks through the UI thread's message loop, so it keeps
            // firing while the job's modal window pumps messages.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The title is matched by prefix, so a title with extra text still matches, and
                // the first open form that matches wins.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith(titolo));
                if (f != null)
                {
                    // The timer stops before the action, so the action runs only once even if the
                    // click opens another loop that keeps ticking.
                    timer.Stop();
                    azione(f);
                }
            };
            timer.Start();
        }

        private static string Folder(string setting, string byDefault)
        {
            // An unset appSetting is null, so the folder falls back to the named subfolder of the
            // application base directory.
            return ConfigurationManager.AppSettings[setting] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, byDefault);
        }

        /// <summary>Pds as Gestione Studio creates it at login.</summary>
        private Pds Studio()
        {
            // The Pds is kept in `_studio` so Dispose can release it. Each call replaces the one
            // before, so only the last is disposed.
            return _studio = new Pds("Medico", "rossi", "rossi", BackEndConnectionsParams.CloneFromDbConnectionParams(_db));
        }

        private string Temp(string name)
        {
            // The name is <temp>/<id>.<name>, for example <temp>/p73f2a9c1b.enc.
            string file = Path.Combine(Path.GetTempPath(), _id + "." + name);
            if (!_files.Contains(file))
                _files.Add(file);
            return file;
        }

        public void Dispose()
        {
            // Dispose releases the logged-in Pds, then deletes the listed files, then deletes the
            // queue row with _id for patient "P001".
            _studio?.Dispose();
            foreach (string file in _files)
                File.Delete(file);
            using (var dao = new AdoQueueDao(_db))
                dao.Delete(_id, "P001", "test");
        }
    }
}
