/*
 * Drives the Ricetta prescription window end to end, on a live database and a CUPS printer. Each
 * test inserts its own queue rows with Insert, opens the window with Open under a doctor or
 * secretary login, and selects or checks rows. It then clicks toolbar items, buttons and menu
 * items reached by reflection, and reads the rows back with Row to check status, notes and print
 * flags. Printing is proved by PrintedSince, which waits for a new PDF in the output folder after
 * WaitPrinterIdle has let earlier jobs drain. Modal boxes are answered by Answer's timer, and Pump
 * runs the message loop because the window is not under Application.Run. Dispose closes the window
 * and deletes every row the instance inserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleBridge.Queue;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>
    /// The Gestione Studio window (Ricetta) as the launcher opens it at LOGIN, on the seeded users:
    /// preview, Invia, printing, CUP booking and delete on the window's own rows (ids p4b-...).
    /// Printing goes to the CUPS printer PDF, whose jobs land in ~/PDF.
    /// </summary>
    public class RicettaWindowTests : IDisposable
    {
        /// <summary>
        /// Path.Combine throws ArgumentNullException if HOME is unset.
        /// </summary>
        private static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
        private readonly BackEndConnectionsParams _backEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
        /// <summary>
        /// Ids of the rows this instance inserted, deleted in Dispose.
        /// </summary>
        private readonly List<string> _rows = new List<string>();
        private Ricetta _ricetta;

        [Fact]
        public void Selecting_a_row_shows_its_pdf_preview_and_status()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0");
            Open("Medico", "rossi");

            // Selecting a row loads the preview asynchronously; Pump gives it time to finish
            // before the fields are read.
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            ucRicettaAdv adv = Field<ucRicettaAdv>("ucRicettaAdv1");
            Assert.Equal(id, adv.PrescriptionId);
            // The preview file name is the row id, "_", the NRE and ".pdf":
            // p4b-xxxxxxxx_050A0000001.pdf.
            Assert.Equal(id + "_050A0000001.pdf", adv.ImgPdfFileName);
            // The preview bytes must equal the decoded print stream stored on the row.
            Assert.Equal(GenericUtils.GetPrintStream(Row(id).PrintBuffer).Value, Convert.ToBase64String(adv.ImgPdfArray));
            Assert.Equal("In attesa di stampa", Field<TextBox>("txt_info").Text);
        }

        [Fact]
        public void Toolbar_print_prints_the_promemoria_and_marks_the_row()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0");
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            DateTime start = DateTime.Now;
            // Printing marks the row printed and writes the DEMAT note.
            Toolbar("Stampa").PerformClick();

            Assert.True(PrintedSince(start));
            QueueRow row = Row(id);
            Assert.True(row.Printed);
            Assert.Equal("STAMPATA - INVIATA AL PROGETTO DEMAT", row.Note);
        }

        [Fact]
        public void Save_pdf_writes_the_promemoria_to_the_chosen_file()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0");
            string file = Path.Combine(Path.GetTempPath(), id + ".pdf");
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            // Answer must be armed before the click, because the click blocks inside the modal
            // save dialog until it is answered.
            Answer(f => SaveAs(f, file));
            Toolbar("Salva").PerformClick();

            Assert.Equal(GenericUtils.GetPrintStream(Row(id).PrintBuffer).Value, Convert.ToBase64String(File.ReadAllBytes(file)));
            File.Delete(file);
        }

        [Fact]
        public void Invia_sends_the_checked_rows_and_prints_them_after()
        {
            // Info is null, as the push code stores it. Invia sends the row, turning it Processed
            // with an NRE, and then prints it.
            string id = Insert(PrescriptionStatus.Sent, "2.0", change: r => r.Info = null); // as PrescriptionPush stores it
            Open("Medico", "rossi");
            Check(id);

            DateTime start = DateTime.Now;
            // Click waits until the button is enabled again, which is when the send and print are
            // done.
            Click("btnStampa");

            QueueRow row = Row(id);
            Assert.Equal(PrescriptionStatus.Processed, row.Status);
            Assert.StartsWith("050A", row.Nre);
            Assert.True(row.Printed);
            Assert.True(PrintedSince(start));
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);
            Assert.Equal(id, Field<ucRicettaAdv>("ucRicettaAdv1").PrescriptionId);
            // After the send, the info box shows the NRE the row received.
            Assert.Contains(row.Nre, Field<TextBox>("txt_info").Text);
        }

        [Fact]
        public void A_refused_send_stays_among_the_new_rows_with_its_note_and_Invia_sends_it_again()
        {
            // Shortening the holder's fiscal code to "RSSMRA" makes the send fail. The row becomes
            // FailedTransmission and the refusal text shows in the info box.
            string id = Insert(PrescriptionStatus.Sent, "2.0", change: r => r.DataInt = r.DataInt.Replace("RSSMRA60A01H501U", "RSSMRA"));
            Open("Medico", "rossi");
            Check(id);
            Click("btnStampa");

            QueueRow row = Row(id);
            Assert.Equal(PrescriptionStatus.FailedTransmission, row.Status);
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);
            Assert.Equal(id, Field<ucRicettaAdv>("ucRicettaAdv1").PrescriptionId);
            Assert.Equal("Codice fiscale del medico titolare non valido", Field<TextBox>("txt_info").Text);

            Check(id);
            Click("btnStampa");
            // A second Invia sends the refused row again, proved by its newer DateUpd.
            Assert.True(Row(id).DateUpd > row.DateUpd);
        }

        [Fact]
        public void Stampa_of_the_secretary_prints_the_checked_prescription_and_notes_it()
        {
            // Sent by the collaborator S001 and printed from the secretary login, so
            // PrintedBySender is set and the note carries the regional variant.
            string id = Insert(PrescriptionStatus.Processed, "2.0", "S001");
            Open("Segretaria", "bianchi");
            Check(id);

            DateTime start = DateTime.Now;
            Click("btnStampa");

            QueueRow row = Row(id);
            Assert.True(row.Printed);
            Assert.True(row.PrintedBySender);
            Assert.Equal("STAMPATA - INVIATA AL PROGETTO DEMAT VENETO", row.Note);
            Assert.True(PrintedSince(start));
        }

        [Fact]
        public void Stampa_promemoria_selezionati_prints_a_mailed_prescription_on_paper()
        {
            // Dataset 2.3 marks a mailed prescription. Printing it on paper turns its
            // DataSetVersion into "2.0".
            string id = Insert(PrescriptionStatus.Processed, "2.3");
            Open("Medico", "rossi");
            Check(id);

            DateTime start = DateTime.Now;
            Field<ToolStripMenuItem>("stampaPromeoriaSelezionatitoolStripMenuItem").PerformClick();

            QueueRow row = Row(id);
            Assert.Equal("2.0", row.DataSetVersion);
            Assert.True(row.Printed);
            Assert.True(PrintedSince(start));
        }

        [Fact]
        public void Segna_come_stampate_marks_the_checked_rows()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0");
            Open("Medico", "rossi");
            Check(id);

            Field<ToolStripMenuItem>("marksAsPrintedToolStripMenuItem").PerformClick();

            Assert.True(Row(id).Printed);
        }

        [Fact]
        public void Stampa_NRE_prints_the_patient_NRE_sheet()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0");
            Open("Medico", "rossi");
            Check(id);

            DateTime start = DateTime.Now;
            Field<ToolStripMenuItem>("stampaNREPerRicetteSelezionateToolStripMenuItem").PerformClick();

            Assert.True(Row(id).Printed);
            Assert.True(PrintedSince(start));
        }

        [Fact]
        public void Prenotazione_Cup_books_the_checked_prescription_and_the_cancellation_removes_the_booking()
        {
            // The row belongs to M003, opened with that doctor's login, so the booking uses M003's
            // region.
            string id = Insert(PrescriptionStatus.Processed, "2.0", "M003", r => r.ReceiverId = "M003"); // region 080
            Open("Medico", "gialli");
            Check(id);

            string message = null;
            // The confirmation box's texts are captured, so the booking code can be found in them.
            Answer(f => { message = Texts(f); f.Close(); });
            Field<ToolStripMenuItem>("oltreCupToolStripMenuItem").PerformClick();

            string booking = Row(id).DataExt.DecodeParameters().GetParameter("CupReservation");
            Assert.StartsWith("CUP", booking);
            Assert.Contains(booking, message);
            // Booking stores both the CupReservation code and the CUP document as a pdf print
            // stream in DataExt.
            Assert.StartsWith("<printStream><type>pdf</type>", Row(id).DataExt.DecodeParameters().GetParameter("CupDocument"));
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);
            Assert.True(Toolbar("Prenota CUP").Enabled);

            Check(id);
            // Once booked, the checked row offers the cancellation item, and clicking it removes
            // CupReservation.
            Assert.True(Field<ToolStripMenuItem>("annullaPrenotazioneCupToolStripMenuItem").Available);
            Field<ToolStripMenuItem>("annullaPrenotazioneCupToolStripMenuItem").PerformClick();

            Assert.Null(Row(id).DataExt.DecodeParameters().GetParameter("CupReservation"));
        }

        [Fact]
        public void Elimina_con_motivazione_cancels_the_checked_prescription_with_the_reason()
        {
            string id = Insert(PrescriptionStatus.Sent, "2.0");
            Open("Medico", "rossi");
            Check(id);
            // btnCancella only opens the choice of deletion mode; the menu item below performs the
            // deletion.
            Click("btnCancella");

            Answer(f =>
            {
                // The reason box's first TextBox takes the reason, which ends up in the row's note
                // after the fixed prefix.
                f.Controls.OfType<TextBox>().First().Text = "rinuncia del paziente";
                f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            });
            Field<ToolStripMenuItem>("eliminaConMotivazioneToolStripMenuItem").PerformClick();

            QueueRow row = Row(id);
            Assert.Equal(PrescriptionStatus.Deleted, row.Status);
            Assert.Equal("Prescrizione eliminata con motivazione: rinuncia del paziente", row.Note);
        }

        [Fact]
        public void Fascia_C_toolbar_prints_the_rtf_prescription()
        {
            // Dataset 3.0 with an "RTF" buffer and ConcessoSSN "NO" is a Fascia C prescription
            // printed from RTF.
            string id = Insert(PrescriptionStatus.Processed, "3.0", change: r => { r.PrintBuffer = Rtf; r.ConcessoSSN = "NO"; });
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            DateTime start = DateTime.Now;
            Toolbar("Stampa").PerformClick();

            Assert.True(Row(id).Printed);
            Assert.True(PrintedSince(start));
        }

        [Fact]
        public void Fascia_C_toolbar_saves_the_rtf_prescription()
        {
            string id = Insert(PrescriptionStatus.Processed, "3.0", change: r => { r.PrintBuffer = Rtf; r.ConcessoSSN = "NO"; });
            string file = Path.Combine(Path.GetTempPath(), id + ".rtf");
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            Answer(f => SaveAs(f, file));
            Toolbar("Salva").PerformClick();

            // The saved file equals RtfText: the "RTF" prefix is dropped and the rest
            // base64-decoded.
            Assert.Equal(RtfText, File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void Visualizza_documento_CDA_shows_the_signed_document_in_the_viewer()
        {
            string xslDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT");
            Directory.CreateDirectory(xslDir);
            // The stylesheet is written into the XSLT folder beside the binaries, where the row's
            // XslPerVisualizzazioneCda names it.
            File.WriteAllText(Path.Combine(xslDir, "p4b_cda.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:template match=\"/\"><html><body><p>Assistito: <xsl:value-of select=\"//name\"/></p></body></html></xsl:template></xsl:stylesheet>");
            // The CDA is stored base64 in PublImpegnativa; the viewer shows it after the
            // transform, so only the paragraph text appears.
            string cda = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<ClinicalDocument><recordTarget><name>Verdi Giuseppe</name></recordTarget></ClinicalDocument>"));
            string id = Insert(PrescriptionStatus.Processed, "2.0", change: r => r.DataExt = r.DataExt.DecodeParameters()
                .AddParameter("PublImpegnativa", cda).AddParameter("XslPerVisualizzazioneCda", "p4b_cda.xsl").EncodeParameters());
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            string shown = null;
            Answer(f => { shown = f.Controls.OfType<TextBox>().Single().Text; f.Close(); });
            ((ToolStripMenuItem)typeof(ucRicettaAdv).GetField("visualizzaCDA2ToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Field<ucRicettaAdv>("ucRicettaAdv1"))).PerformClick();

            Assert.Equal("Assistito: Verdi Giuseppe", shown);
            // The stylesheet is removed so it does not outlive the test.
            File.Delete(Path.Combine(xslDir, "p4b_cda.xsl"));
        }

        #region rules the jobs rest on

        [Fact]
        public void Preview_marks_unsent_rows_and_draws_rtf_and_red_prescriptions()
        {
            // Four rows cover the preview cases. A Sent PDF row keeps its preview but hides the
            // viewer toolbar. An RTF row's name uses Nrbe when set and the NRE otherwise. A
            // dataset 1.0 row with a drawing buffer gets no preview file and disables Stampa.
            string unsent = Insert(PrescriptionStatus.Sent, "2.0");
            string rtf = Insert(PrescriptionStatus.Processed, "3.0", change: r => { r.PrintBuffer = Rtf; r.ConcessoSSN = "NO"; r.DataExt = r.DataExt.DecodeParameters().AddParameter("Nrbe", "NRBE1").EncodeParameters(); });
            string red = Insert(PrescriptionStatus.Processed, "1.0", change: r => r.PrintBuffer = "FONT|0|" + "Arial".StringToHex() + "|12|700\r\nTESTO|100|130|0|0|0|0|" + "VERDI GIUSEPPE".StringToHex());
            // an RTF row whose stored preview has an empty stream
            string rtfPreview = Insert(PrescriptionStatus.Sent, "2.0", change: r => { r.PrintBuffer = Rtf; r.DataExt = r.DataExt.DecodeParameters().AddParameter("Anteprima", "<printStream><type>rossa</type><data></data></printStream>").EncodeParameters(); });
            Open("Medico", "rossi");
            ucRicettaAdv adv = Field<ucRicettaAdv>("ucRicettaAdv1");

            _ricetta.Riposiziona_su_ricetta_corrente(unsent);
            Pump(500);
            Assert.Equal(unsent + "_050A0000001.pdf", adv.ImgPdfFileName);
            Assert.False(adv.ucPdfViewer1.tsPdfViewer.Visible);

            _ricetta.Riposiziona_su_ricetta_corrente(rtf);
            Pump(500);
            // With Nrbe set, the name is id + "_FasciaC" + "NRBE1" + ".rtf".
            Assert.Equal(rtf + "_FasciaCNRBE1.rtf", adv.ImgPdfFileName);
            Assert.True(Toolbar("Stampa").Enabled);

            _ricetta.Riposiziona_su_ricetta_corrente(rtfPreview);
            Pump(500);
            // Without Nrbe, the NRE takes its place. The stored Anteprima has an empty stream, so
            // the RTF buffer itself must be drawn.
            Assert.Equal(rtfPreview + "_FasciaC050A0000001.rtf", adv.ImgPdfFileName);
            Bitmap shown = (Bitmap)((PictureBox)adv.ucPdfViewer1.GetType().GetField("picture", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(adv.ucPdfViewer1)).Image;
            // Every second pixel in both directions is sampled; one with brightness below 0.5
            // proves something dark was drawn.
            Assert.True(shown != null && Enumerable.Range(0, shown.Width / 2).Any(x => Enumerable.Range(0, shown.Height / 2).Any(y => shown.GetPixel(x * 2, y * 2).GetBrightness() < 0.5f)), "the row's RTF is drawn");

            _ricetta.Riposiziona_su_ricetta_corrente(red);
            Pump(500);
            Assert.Equal(red, adv.PrescriptionId);
            Assert.Equal(string.Empty, adv.ImgPdfFileName);
            Assert.False(Toolbar("Stampa").Enabled);
        }

        [Fact]
        public void Invia_prints_the_other_rows_during_the_send_but_not_the_collaborator_demat_ones_when_so_chosen()
        {
            string demat = Insert(PrescriptionStatus.Sent, "2.0", "S001");
            string dpcm = Insert(PrescriptionStatus.Sent, "1.0", "S001");
            Open("Medico", "rossi");
            // Both print choices are set directly on the menu items, so printing happens during
            // the send and skips the collaborator's demat rows.
            Field<ToolStripMenuItem>("mnuNoPrintSecretaryDematPrescriptions").Checked = true;
            Field<ToolStripMenuItem>("mnuPrintDemaDuring").Checked = true;
            Check(demat, dpcm);

            Click("btnStampa");

            var sw = Stopwatch.StartNew();
            // Printing during the send runs in the background, so the test polls for up to 30 s
            // for the 1.0 row to be printed.
            while (!Row(dpcm).Printed && sw.ElapsedMilliseconds < 30000)
                Pump(200);
            Assert.True(Row(dpcm).Printed);
            Assert.Equal(PrescriptionStatus.Processed, Row(demat).Status);
            Assert.False(Row(demat).Printed);
        }

        [Fact]
        public void A_printed_promemoria_is_printed_again_as_a_copy_and_marking_skips_unprocessed_rows()
        {
            // An already printed row is printed again as a copy. The Sent row is left unmarked
            // because marking skips rows not yet processed.
            string printed = Insert(PrescriptionStatus.Processed, "2.0", change: r => r.Printed = true);
            string sent = Insert(PrescriptionStatus.Sent, "2.0");
            Open("Medico", "rossi");
            Check(printed, sent);

            DateTime start = DateTime.Now;
            Field<ToolStripMenuItem>("stampaPromeoriaSelezionatitoolStripMenuItem").PerformClick();
            Assert.True(PrintedSince(start));

            Check(sent);
            Field<ToolStripMenuItem>("marksAsPrintedToolStripMenuItem").PerformClick();
            Assert.False(Row(sent).Printed);
        }

        [Fact]
        public void Prenotazione_Cup_refuses_a_prescription_without_NRE()
        {
            // With an empty NRE the booking is refused with a message, and no CupReservation is
            // stored.
            string id = Insert(PrescriptionStatus.Processed, "2.0", change: r => r.Nre = string.Empty);
            Open("Medico", "rossi");
            Check(id);

            string message = null;
            Answer(f => { message = Texts(f); f.Close(); });
            Field<ToolStripMenuItem>("oltreCupToolStripMenuItem").PerformClick();

            Assert.Contains("senza NRE", message);
            Assert.Null(Row(id).DataExt.DecodeParameters().GetParameter("CupReservation"));
        }

        /// <summary>
        /// Deletion without a reason changes only the Sent row; the Processed row keeps its status.
        /// </summary>
        [Fact]
        public void Elimina_without_reason_cancels_only_the_unsent_checked_rows()
        {
            string sent = Insert(PrescriptionStatus.Sent, "2.0");
            string processed = Insert(PrescriptionStatus.Processed, "2.0");
            Open("Medico", "rossi");
            Check(sent, processed);
            Click("btnCancella");

            Field<ToolStripMenuItem>("eliminaToolStripMenuItem").PerformClick();

            Assert.Equal(PrescriptionStatus.Deleted, Row(sent).Status);
            Assert.Equal("Prescrizione eliminata dalla maschera del Gestione studio", Row(sent).Note);
            Assert.Equal(PrescriptionStatus.Processed, Row(processed).Status);
        }

        [Fact]
        public void Stampa_promemoria_selezionati_tells_the_user_when_a_print_fails()
        {
            // The data is not valid base64, so printing fails and the error box appears instead of
            // an exception.
            string id = Insert(PrescriptionStatus.Processed, "2.3", change: r => r.PrintBuffer = "<printStream><type>pdf</type><data>@@ non base64 @@</data></printStream>");
            Open("Medico", "rossi");
            Check(id);

            string message = null;
            Answer(f => { message = Texts(f); f.Close(); });
            Field<ToolStripMenuItem>("stampaPromeoriaSelezionatitoolStripMenuItem").PerformClick();

            Assert.Contains("Errore nella stampa della prescrizione", message);
        }

        [Fact]
        public void Email_refused_for_a_prescription_not_granted_by_the_SSN_leaves_the_window_ready()
        {
            string id = Insert(PrescriptionStatus.Processed, "2.0", change: r => r.ConcessoSSN = "NO");
            Open("Medico", "rossi");
            _ricetta.Riposiziona_su_ricetta_corrente(id);
            Pump(500);

            string message = null;
            Answer(f => { message = Texts(f); f.Close(); });
            Toolbar("Email").PerformClick();
            Assert.Contains("non è valida per l'invio per email", message);
            // After the refusal the update button is enabled and the status label is empty, so the
            // window is usable again.
            Assert.True(Field<Button>("btn_aggiorna").Enabled);
            Assert.Equal(string.Empty, Field<ToolStripStatusLabel>("toolStripStatusLabel1").Text);

            // The NRE mail, which the toolbar offers only where the region switches it on.
            message = null;
            Answer(f => { message = Texts(f); f.Close(); });
            // The NRE mail handler is private and is invoked with null sender and args, as an
            // event would call it.
            typeof(Ricetta).GetMethod("ucRicettaAdv1_OnPrescriptionMailNRE", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_ricetta, new object[] { null, null });
            Assert.Contains("non è valida per l'invio NRE per email", message);
            Assert.True(Field<Button>("btn_aggiorna").Enabled);
            Assert.Equal(string.Empty, Field<ToolStripStatusLabel>("toolStripStatusLabel1").Text);
        }

        [Fact]
        public void Aggiorna_of_the_secretary_with_no_doctor_selected_enables_the_button_again_with_the_cloud_active()
        {
            // The test needs the cloud configured and fails with the given hint otherwise.
            Assert.True(CommonFeature.IsCloudConfigurato(), "start the cloud stand-in: tools/start-cloud.sh");
            Open("Segretaria", "bianchi");
            // With no doctor selected and both private flags forced on, the update takes its cloud
            // path.
            _ricetta.SelectedID = null;
            typeof(Ricetta).GetField("isSSOActive", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_ricetta, true);
            typeof(Ricetta).GetField("_cloudActive", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_ricetta, true);

            Click("btn_aggiorna");

            Assert.True(Field<Button>("btn_aggiorna").Enabled);
        }

        [Fact]
        public void The_collaborator_print_setting_is_off_when_its_registry_key_is_missing()
        {
            // The test runs only where this key is absent under LocalMachine.
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Elvetia-Dedalus"));
            MethodInfo check = typeof(Elvetia.PDS.Framework.Utils).GetMethod("GestioneStudio_CollaboratoreStampaNonConcessi", BindingFlags.Static | BindingFlags.NonPublic);

            Assert.False((bool)check.Invoke(null, null));
        }

        #endregion

        #region the window and its rows

        /// <summary>The texts a message box holds (Mono draws them itself, from its fields).</summary>
        private static string Texts(Form box)
        {
            // Joins every private string field of the box with "|", title and message included, so
            // Contains can find any of them; null fields join as empty.
            return string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
        }

        /// <summary>Answers Mono's save dialog with the file.</summary>
        private static void SaveAs(Form dialog, string file)
        {
            // The editable combo is the file-name box, while the DropDownList combos choose types
            // or folders.
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = file;
            dialog.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
        }

        /// <summary>Answers the next modal dialog that the window opens.</summary>
        private void Answer(Action<Form> respond)
        {
            // One-shot: the timer is disposed on the first modal form other than the window, and
            // respond then runs on the UI thread inside that form's modal loop.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _ricetta && f.Modal);
                if (dialog != null)
                {
                    timer.Dispose();
                    respond(dialog);
                }
            };
            timer.Start();
        }

        /// <summary>Opens the window as the launcher does at LOGIN, with the user's promemoria printer set to PDF.</summary>
        private void Open(string role, string user)
        {
            // The settings are replaced by a fresh PrintersInfo holding only this user's profile,
            // whose demat default is PDF.
            var pds = new Pds(role, user, user, _backEnd);
            var settings = new PdsUserPrinterSettings { UserId = pds.DataManager.Base.User.IdMw.IdStr };
            settings.Demat.Default.Name = "PDF";
            GlobalsPds.PrinterSettings = new PrintersInfo();
            GlobalsPds.PrinterSettings.UserSelectedPrinter_add(settings);
            WaitPrinterIdle();
            // The window's awaits come back on this thread, as on Gestione Studio's. Mono's
            // WindowsFormsSynchronizationContext posts to one control of its own, made on the thread that first
            // used WinForms, which the runner's pool need not give to this test: that control is made here again.
            var control = new Control();
            control.CreateControl();
            // The null-conditional leaves nothing set when the runtime has no such field.
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, control);
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _ricetta = new Ricetta(new NotifyIcon(), pds, false, null);
            _ricetta.Show();
            // 1500 ms of pumping lets the window load its rows before the test selects or checks
            // them.
            Pump(1500);
        }

        private T Field<T>(string name)
        {
            // Only Ricetta's own non-public fields are reachable here; a wrong name throws
            // NullReferenceException.
            return (T)typeof(Ricetta).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_ricetta);
        }

        private ToolStripItem Toolbar(string text)
        {
            // Items are matched by their visible text; the first match is used.
            return Field<ucRicettaAdv>("ucRicettaAdv1").ucPdfViewer1.tsPdfViewer.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        /// <summary>Clicks the window's button and waits for the work it starts to end (the button enabled again).</summary>
        private void Click(string button)
        {
            // The do-while pumps at least once, so a button that never disables still gets 200 ms.
            // The wait ends after 60 s even if the button is still disabled.
            Button b = Field<Button>(button);
            b.PerformClick();
            var sw = Stopwatch.StartNew();
            do
                Pump(200);
            while (!b.Enabled && sw.ElapsedMilliseconds < 60000);
        }

        private void Check(params string[] ids)
        {
            // Each check box is named by a row id. Listed ids are checked and all others
            // unchecked, so every call replaces the previous selection.
            foreach (CheckBox c in Field<Control>("ucPrescriprion1").Controls)
                c.Checked = ids.Contains(c.Name);
        }

        private static void Pump(int ms)
        {
            // DoEvents every 10 ms keeps timers, posted calls and async continuations running
            // while the test waits.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>Waits (up to 30 s) for the printer to end the jobs of earlier tests.</summary>
        private static void WaitPrinterIdle()
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 30000)
            {
                // lpstat -o PDF lists the printer's pending jobs, and empty output means idle.
                // After 30 s the wait ends without failing.
                var lpstat = new ProcessStartInfo("lpstat", "-o PDF") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process p = Process.Start(lpstat))
                {
                    string jobs = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (jobs.Trim().Length == 0)
                        return;
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>Waits (up to 30 s) for a PDF that the printer writes after since.</summary>
        private static bool PrintedSince(DateTime since)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 30000)
            {
                // Any non-empty PDF written at or after since counts, so a job still pending from
                // an earlier test could satisfy it; WaitPrinterIdle in Open guards against that.
                if (Directory.Exists(PdfDir) && new DirectoryInfo(PdfDir).GetFiles("*.pdf").Any(f => f.LastWriteTime >= since && f.Length > 0))
                    return true;
                Pump(200);
            }
            return false;
        }

        private const string RtfText = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fs28 RICETTA BIANCA\par Paracetamolo 500 mg\par}";

        /// <summary>
        /// Row buffers mark RTF content with an "RTF" prefix followed by the base64 text.
        /// </summary>
        private static readonly string Rtf = "RTF" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(RtfText));

        private static string Pdf(string text)
        {
            // Draws the text on a white bitmap, saves it as PNG, and converts it to a one-page PDF
            // with MillePDF, returned as base64.
            using (var bmp = new Bitmap(595, 842))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString("PROMEMORIA " + text, new Font("Arial", 24), Brushes.Black, 40, 40);
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(new MillePDF.PdfRenderEngine().ConvertImgToPdf(new List<byte[]> { ms.ToArray() }));
            }
        }

        /// <summary>
        /// The defaults make a processed-style DEMAT row for M001 with an NRE and a PDF promemoria.
        /// change runs before Push, so a test can override any field.
        /// </summary>
        private string Insert(PrescriptionStatus status, string dataset, string sender = "M001", Action<QueueRow> change = null)
        {
            using (var dao = new AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                var row = new QueueRow
                {
                    Id = "p4b-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    DataExt = "<Params><Param Name=\"Progetto\">VENETO</Param><Param Name=\"Regione\">050</Param><Param Name=\"TipoImpegnativa\">SPEC</Param></Params>",
                    DataInt = "<Elenco_impegnative><IMPEGNATIVA cf_titolare=\"RSSMRA60A01H501U\"><PRESTAZIONE codice=\"89.7\"/></IMPEGNATIVA></Elenco_impegnative>",
                    PatientId = "P001",
                    PrescriptionId = "p4b" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    ReceiverId = "M001",
                    SenderId = sender,
                    Status = status,
                    DataSetVersion = dataset,
                    PrintBuffer = "<printStream><type>pdf</type><data>" + Pdf("p4b") + "</data></printStream>",
                    ProjectName = "DEMAT",
                    ConcessoSSN = "SI",
                    Nre = "050A0000001",
                    Note = string.Empty,
                    Info = string.Empty,
                    TimeLast = DateTime.Today
                };
                change?.Invoke(row);
                row = dao.Push(row);
                // The id is kept for Dispose. The id returned by Push is used, not the one built
                // above.
                _rows.Add(row.Id);
                return row.Id;
            }
        }

        private QueueRow Row(string id)
        {
            // A new DAO per read gives the current database state; the result is null once the row
            // is gone.
            using (var dao = new AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
                return dao.FindById(id);
        }

        public void Dispose()
        {
            // The window is closed first so it holds no rows while they are deleted. Rows already
            // removed are skipped by the null filter.
            _ricetta?.Dispose();
            using (var dao = new AdoQueueDao(_backEnd.CloneToDbConnectionParams()))
            {
                foreach (QueueRow r in _rows.Select(dao.FindById).Where(r => r != null))
                    dao.Delete(r.PrescriptionId, r.PatientId, "RicettaWindowTests");
            }
        }

        #endregion
    }
}
