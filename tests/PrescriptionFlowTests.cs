/*
 * Runs the prescription queue jobs on the configured database with the sample prescription from
 * ricetta.txt. It uses both a bare host Pds and `_medico`, which is built like Gestione Studio's
 * login. Tests push rows, read them back with Row to check status, notes and print flags, and
 * Dispose deletes every "p4a" row plus the hex form of the async id. Jobs that call Gestione
 * Studio back are answered by an HttpListener, and windows are driven by a Forms timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using DAO.Millewin;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleBridge.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>
    /// The prescription flow (P3, P4, P5, P25) with the host's sample prescription (ricetta.txt), through Pds as
    /// the host creates it and as Gestione Studio creates it at LOGIN. Rows use prescription ids "p4a...".
    /// </summary>
    public class PrescriptionFlowTests : IDisposable
    {
        /// <summary>
        /// Built once from the configured DSN. CloneToDbConnectionParams turns it back into the
        /// form the queue DAO takes.
        /// </summary>
        private static readonly BackEndConnectionsParams BackEnd = BackEndConnectionsParams.CloneFromDbConnectionParams(
            Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()));

        /// <summary>The arguments of the sample's PrescriptionPush line.</summary>
        private static readonly string[] Sample = File.ReadLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ricetta.txt"))
            .First(l => !l.StartsWith("#")).Split('\t').Skip(1).ToArray();

        /// <summary>
        /// The hex form of M001, as PrescriptionDelete takes user codes.
        /// </summary>
        private static readonly string M001 = "M001".StringToHex();

        /// <summary>Gestione Studio's Pds of the doctor.</summary>
        private readonly Pds _medico = new Pds("Medico", "rossi", "rossi", BackEnd);

        public void Dispose()
        {
            _medico.Dispose();
            // The async id is stored as ConvertToHexIfNeeded(7) of the id, so it is deleted by
            // that value and not by the "p4a" prefix.
            SessionTests.Sql("DELETE FROM app_queue WHERE prescription_id LIKE 'p4a%' OR prescription_id = @id", "id", AsyncId.ConvertToHexIfNeeded(7));
            SessionTests.Sql("DELETE FROM impegnative_ext WHERE prescription_id LIKE 'p4a%'");
        }

        private static bool Push(IPdsCom pds, string id, string receiver = "M001", string dataset = "2.0", string project = "DEMAT", string ext = null, string iup = "")
        {
            // The defaults are receiver M001, dataset 2.0, project DEMAT and an empty iup. Each
            // test changes only the named arguments it needs.
            return pds.PrescriptionPush(ext ?? Sample[0], Sample[1], Sample[2], Sample[3], id, Sample[5], receiver, project, dataset, iup);
        }

        private static QueueRow Row(string prescriptionId)
        {
            using (var dao = new AdoQueueDao(BackEnd.CloneToDbConnectionParams()))
            {
                // Gives null when no row has that prescription id, which the p4aS4 check relies
                // on.
                return dao.SelectSingleByField("prescription_id", prescriptionId, DbType.String);
            }
        }

        /// <summary>The row ids that FineCicloPrescrittivo hands to Gestione Studio (PROCESS_ROW_LIST), answered here.</summary>
        private static string ProcessRowList(HttpListener gestioneStudio, Pds host)
        {
            // FineCicloPrescrittivo runs on a pool thread because its request can only be answered
            // here, once GetContext receives it on this thread.
            Task fine = Task.Run(() => host.FineCicloPrescrittivo());
            HttpListenerContext context = gestioneStudio.GetContext();
            RGRegoleFuncProt func;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                func = JsonConvert.DeserializeObject<RGRegoleFuncProt>(reader.ReadToEnd());
            }
            // The request body is sent back unchanged as the answer.
            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(func));
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
            // Waiting after the response lets the cycle end before the rows are checked. An
            // exception thrown by the job surfaces here.
            fine.Wait();
            Assert.Equal("PROCESS_ROW_LIST", func.FuncName);
            // Params[0] is JSON whose "_rows" property is itself a JSON-encoded string, hence the
            // second deserialize. The result puts "|" before each row id, as in "|12|13".
            return JsonConvert.DeserializeObject<string>((string)JObject.Parse(func.Params[0])["_rows"]);
        }

        [Fact]
        public void A_cycle_queues_its_pushes_and_hands_them_to_Gestione_Studio_once()
        {
            Pds host = new Pds();
            host.Init("Medico", "rossi", "rossi", BackEnd); // what Login sets up, without starting Gestione Studio
            using (var gestioneStudio = new HttpListener())
            {
                // The library's Gestione Studio calls must reach this prefix, so the port has to
                // be free on the test machine.
                gestioneStudio.Prefixes.Add("http://127.0.0.1:10101/bs/osm/");
                gestioneStudio.Start();

                host.InizioCicloPrescrittivo();
                Assert.True(Push(host, "p4aC1"));
                Assert.True(Push(host, "p4aC2"));
                // An empty id throws ArgumentNullException and queues nothing, so the list below
                // holds just the two pushes, in push order.
                Assert.Throws<ArgumentNullException>(() => Push(host, ""));
                Assert.Equal("|" + Row("p4aC1").Id + "|" + Row("p4aC2").Id, ProcessRowList(gestioneStudio, host));
                // Handing the rows to Gestione Studio leaves them Sent.
                Assert.Equal(PrescriptionStatus.Sent, Row("p4aC2").Status);

                // A second cycle with no new pushes hands over an empty list, so earlier rows are
                // handed over only once.
                host.InizioCicloPrescrittivo();
                Assert.Equal("", ProcessRowList(gestioneStudio, host));
            }
        }

        [Fact]
        public void After_push_the_row_waits_for_its_receiver_and_the_sender_prints_paper_for_others()
        {
            Push(_medico, "p4aS1");
            // Receiver M002 makes a row for another user, and NO_DEMAT makes a paper prescription.
            Push(_medico, "p4aS2", receiver: "M002", dataset: "1.0");
            Push(_medico, "p4aS3", project: "NO_DEMAT");

            QueueRow own = Row("p4aS1"), other = Row("p4aS2"), paper = Row("p4aS3");
            Assert.Equal(PrescriptionStatus.Sent, own.Status);
            Assert.Equal(new IdMwPatient(Sample[3]).IdEsa, own.PatientId); // the form the window filters by
            Assert.Equal("PRONTA PER INVIO AL PROGETTO DEMAT VENETO", own.Note);
            Assert.False(own.PrintedBySender);
            Assert.Equal(new[] { "RSSMRA60A01H501U", "SI" }, new[] { own.TitolareCF, own.ConcessoSSN });
            Assert.Equal(PrescriptionStatus.Sent, other.Status);
            Assert.True(other.PrintedBySender);
            Assert.StartsWith("STAMPATA SU POSTAZIONE COLLABORATORE", other.Note);
            // The paper prescription does not wait: it is Processed and printed at once.
            Assert.Equal(PrescriptionStatus.Processed, paper.Status);
            Assert.True(paper.Printed);

            // A row that can't be stored (here no Progetto) is no success.
            Assert.ThrowsAny<Exception>(() => Push(_medico, "p4aS4", receiver: "M002", dataset: "1.0", ext: Sample[0].Replace("<Param Name=\"Progetto\">VENETO</Param>", "")));
            Assert.Null(Row("p4aS4"));
        }

        [Fact]
        public void ProcessPrescriptionWithBw_sends_the_doctors_own_rows_and_selects_the_first()
        {
            // The doctor's Demat default printer is set in GlobalsPds before the job runs, since
            // processing prints the doctor's own row.
            var printers = new PdsUserPrinterSettings { UserId = "M001" };
            printers.Demat.Default.Name = "PDF"; // the doctor's promemoria printer
            GlobalsPds.PrinterSettings = new PrintersInfo();
            GlobalsPds.PrinterSettings.UserSelectedPrinter_add(printers);
            Push(_medico, "p4aB1");
            Push(_medico, "p4aB2", receiver: "M002");
            string selected = null;
            var done = new ManualResetEventSlim();
            // The event comes from the background job. The handler records the id and releases the
            // wait.
            _medico.SelectVisualPrescription += (s, e) => { selected = e.PrescriptionId; done.Set(); };

            // The job continues in the background. done.Wait allows it up to 30 seconds to select
            // a row.
            _medico.ProcessPrescriptionWithBw(new List<QueueRow> { Row("p4aB1"), Row("p4aB2") });

            Assert.True(done.Wait(30000));
            QueueRow own = Row("p4aB1");
            Assert.Equal(PrescriptionStatus.Processed, own.Status);
            // The NRE assigned for the sent row is "050A" followed by 11 digits.
            Assert.Matches("^050A[0-9]{11}$", own.Nre);
            Assert.True(own.Printed);
            Assert.Equal(own.Id, selected);
            // The row for M002 stays Sent, and its lock flag is not checked here.
            Assert.Equal(PrescriptionStatus.Sent, Row("p4aB2").Status);
            // Once processed, the doctor's own row is no longer locked for a cycle.
            Assert.False(_medico.IsPrescriptionLockedForCicloPrescrittivo("p4aB1"));
        }

        private const string AsyncId = "p4aAs01";

        /// <summary>
        /// Polls every 100 ms for up to 20 seconds while the outcome is -1. It returns the last
        /// value read, so a timeout gives -1.
        /// </summary>
        private int Outcome(string prescriptionId)
        {
            DateTime limit = DateTime.Now.AddSeconds(20);
            int outcome;
            while ((outcome = _medico.GetPrescriptionAsyncOutcome(prescriptionId)) == -1 && DateTime.Now < limit)
            {
                Thread.Sleep(100);
            }
            return outcome;
        }

        [Fact]
        public void An_async_cancellation_gives_its_outcome_once()
        {
            string nre = Regione.ServizioRicette.Invia("050", Sample[3], "p4aA0", Sample[1]).Nre;
            // Servizio=SAASPE and AsyncSendCancellation=1 make the push a cancellation sent in the
            // background. iup carries the NRE of the prescription just stored under "p4aA0".
            string ext = Sample[0].DecodeParameters().AddParameter("Servizio", "SAASPE").AddParameter("AsyncSendCancellation", "1").EncodeParameters();

            Assert.True(Push(_medico, AsyncId, ext: ext, iup: nre)); // an id in base64, stored in hex
            // The first read gives 1 and the next gives 2, so an outcome is handed out once. Later
            // reads, like an empty id, give 2.
            Assert.Equal(1, Outcome(AsyncId));
            Assert.Equal(2, _medico.GetPrescriptionAsyncOutcome(AsyncId));
            // The row is looked up by the same hex key that Dispose deletes.
            Assert.Equal(PrescriptionStatus.Processed, Row(AsyncId.ConvertToHexIfNeeded(7)).Status);

            // A second cancellation of the same NRE gives outcome 0 and leaves the row
            // FailedTransmission.
            Assert.True(Push(_medico, "p4aA2", ext: ext, iup: nre));
            Assert.Equal(0, Outcome("p4aA2"));
            Assert.Equal(PrescriptionStatus.FailedTransmission, Row("p4aA2").Status);
            Assert.Equal(2, _medico.GetPrescriptionAsyncOutcome(""));
        }

        private static void LockForCycle(string prescriptionId, DateTime since)
        {
            using (var dao = new AdoQueueDao(BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow row = dao.SelectSingleByField("prescription_id", prescriptionId, DbType.String);
                // The lock is an extended parameter that holds its start time in the sortable "s"
                // format. Writing it directly lets the test start a lock in the past or now.
                row.DataExt = row.DataExt.DecodeParameters().AddParameter("locked_per_avvio_ciclo_prescrittivo", since.ToString("s")).EncodeParameters();
                dao.Update(row);
            }
        }

        [Fact]
        public void A_row_locked_for_its_cycle_stays_locked_until_the_timeout()
        {
            const string timeout = "gestionestudio_timeout_lock_prescription_for_delete_secondi";
            Push(_medico, "p4aL1");
            Assert.False(_medico.IsPrescriptionLockedForCicloPrescrittivo("p4aL1"));
            try
            {
                // A lock started an hour ago still holds under the default timeout.
                LockForCycle("p4aL1", DateTime.Now.AddHours(-1));
                Assert.True(_medico.IsPrescriptionLockedForCicloPrescrittivo("p4aL1"));

                // With a 60-second timeout, the lock from an hour ago has expired, while a lock
                // started now still holds.
                ManagerProxy.getInstance().PropertiesManager.setResourceForNation("mw_gate", timeout, "60");
                Assert.False(_medico.IsPrescriptionLockedForCicloPrescrittivo("p4aL1"));
                LockForCycle("p4aL1", DateTime.Now);
                Assert.True(_medico.IsPrescriptionLockedForCicloPrescrittivo("p4aL1"));
            }
            finally
            {
                // Deleting the property restores the default timeout for the other tests.
                SessionTests.Sql("DELETE FROM mw_properties WHERE sezione = 'mw_gate' AND chiave = @chiave", "chiave", timeout);
            }
        }

        [Fact]
        public void Only_the_prescriptor_cancels_and_the_collaborator_only_before_sending()
        {
            Push(_medico, "p4aD1");
            // A user code other than the prescriptor's, S001 here, cannot cancel the Sent row, and
            // its status stays Sent.
            Assert.False(_medico.PrescriptionDelete("p4aD1", "S001".StringToHex(), M001, "20261214 120000"));
            Assert.Equal(PrescriptionStatus.Sent, Row("p4aD1").Status);

            Assert.True(_medico.PrescriptionDelete("p4aD1", M001, M001, "20261214 120000"));
            Assert.Equal(PrescriptionStatus.Deleted, Row("p4aD1").Status);
            // After the cancellation, the published prescription XML shows PROTOCOLLO ANNULLATA.
            Assert.Contains("<PROTOCOLLO>ANNULLATA</PROTOCOLLO>", _medico.DataManager.Base.GeneraPublImpegnativaString(Sample[3], "p4aD1"));

            Push(_medico, "p4aD2");
            // EliminaPrescrizioni takes the queue row Id, not the prescription id, and stores the
            // reason as the row note.
            _medico.EliminaPrescrizioni("Annullata dallo studio", Row("p4aD2").Id);
            Assert.Equal(new object[] { PrescriptionStatus.Deleted, "Annullata dallo studio" }, new object[] { Row("p4aD2").Status, Row("p4aD2").Note });

            Push(_medico, "p4aD3");
            using (var dao = new AdoQueueDao(BackEnd.CloneToDbConnectionParams()))
            {
                QueueRow sent = Row("p4aD3");
                // Setting the row to Processed makes it count as already sent.
                sent.Status = PrescriptionStatus.Processed;
                dao.Update(sent);
            }
            // Once the row is Processed, the collaborator's cancellation is refused and the status
            // stays as it was.
            Assert.False(_medico.PrescriptionDeleteForCollaboratore("p4aD3", M001, M001, "20261214 120000"));
            Assert.Equal(PrescriptionStatus.Processed, Row("p4aD3").Status);
        }

        [Fact]
        public void PrescriptionViewer_shows_the_prescription_read_only()
        {
            Push(_medico, "p4aV1");
            string title = null;
            bool menuShown = true;
            // The timer is armed first because PrescriptionViewer returns only after its form
            // closes. The tick records the title and whether the menu strip or the button panel is
            // visible, then closes the form.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form viewer = Application.OpenForms.OfType<Ricetta>().FirstOrDefault();
                if (viewer != null)
                {
                    timer.Stop();
                    title = viewer.Text;
                    menuShown = viewer.Controls.Find("menuStrip1", true)[0].Visible || viewer.Controls.Find("pnl_buttons_container", true)[0].Visible;
                    viewer.Close();
                }
            };
            timer.Start();

            // A new host Pds gets the patient, the prescription id, "050", the receiver and the
            // login, and here it answers with an empty string.
            Assert.Equal("", new Pds().PrescriptionViewer(Sample[3], "p4aV1", "050", "M001", "rossi", "rossi"));
            Assert.Equal("Visualizza impegnativa", title);
            Assert.False(menuShown);
        }
    }
}
