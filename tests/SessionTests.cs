/*
 * These xUnit tests drive Pds, the Gestione Studio launcher and the Ricetta window against a live
 * PostgreSQL database reached through the Millewin DSN. The tests share no in-memory state, but
 * they do share database rows (mw_properties, utenti, sync_queue, sync_lock, pazienti, app_queue)
 * and the PDS.ThinChatClient process. Each test therefore resets the rows it reads, and restores
 * them or kills the process in a finally block. Sql is the single database helper. Rispondi
 * answers modal input boxes through a WinForms timer. Private launcher members are reached by
 * reflection.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Framework;
using Elvetia.PDS.Framework.forms;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Npgsql;
using Utility;
using Xunit;

namespace PDS.Tests
{
    /// <summary>Session, patient guard and merge (P1, P2, P6, P8, P9, P12) and the Gestione Studio list (G1, G2, G12).</summary>
    public class SessionTests
    {
        /// <summary>
        /// Rebuilds the connection parameters from the Millewin DSN on every call, so Sql and the
        /// Pds constructors always point at the same database.
        /// </summary>
        internal static BackEndConnectionsParams BackEnd()
        {
            return BackEndConnectionsParams.CloneFromDbConnectionParams(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
        }

        internal static object Sql(string sql, params object[] nameValues)
        {
            // A fresh connection is opened and disposed for every call, so no transaction or
            // session state carries over between statements.
            using (var conn = new NpgsqlConnection(BackEnd().CloneToDbConnectionParams().ConnectionString()))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                // Steps by two so each iteration consumes one name and its value.
                for (int i = 0; i < nameValues.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                // Every statement in the text runs, so the two DELETEs on the sync tables are
                // executed by one call.
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void Login_starts_Gestione_Studio_and_Logout_ends_it()
        {
            var pds = new Pds();
            try
            {
                // The empty value that Login writes when the key is missing leaves A4 to A5 off.
                Sql("INSERT INTO mw_properties (sezione, chiave, regione, valore) VALUES ('', 'GestioneStudio_Promemoria_A4_to_A5', '', '') ON CONFLICT (sezione, chiave, regione) DO UPDATE SET valore = ''");
                // The first user and password are checked, the doctor code M001 selects the user,
                // and the last argument is the role.
                Assert.True(pds.Login("rossi", "rossi", "M001", "Medico"));
                Assert.False(Elvetia.PDS.Contract.GlobalsPds.A4toA5);
                // RUNNING here shows that Login started the Gestione Studio client.
                Assert.Equal("RUNNING", pds.GetChatStatus());
                Assert.True(pds.SelectPatient("P001"));
                // A .req file named after the event is placed in the notifiche folder, and
                // NotificaEvento is expected to answer it with a matching .resp file containing
                // the payload.
                string richiesta = System.IO.Path.Combine(System.IO.Directory.CreateDirectory("notifiche").FullName, "SISS_TOKEN_test");
                System.IO.File.WriteAllText(richiesta + ".req", "empty");
                Assert.Equal("OK", pds.NotificaEvento("SISS_TOKEN", "<token/>", ""));
                Assert.Equal("<token/>", System.IO.File.ReadAllText(richiesta + ".resp"));
                // Both files are removed so a later run does not find a stale request.
                System.IO.File.Delete(richiesta + ".req");
                System.IO.File.Delete(richiesta + ".resp");
                Assert.True(pds.Logout("M001"));
                // The client closes asynchronously after Logout, so status is polled for up to 50
                // × 100 ms = 5 s.
                for (int i = 0; i < 50 && pds.GetChatStatus() == "RUNNING"; i++)
                    Thread.Sleep(100);
                Assert.Equal("CLOSED", pds.GetChatStatus());
            }
            finally
            {
                // Killing in finally keeps a failed assertion from leaving the client running for
                // the next test.
                GenericUtils.FindAndKillProcess("PDS.ThinChatClient");
            }
        }

        [Fact]
        public void OpenCloudConfiguration_stores_the_typed_credentials_and_the_reopened_window_uses_the_cloud()
        {
            // Starts with no stored cloud credentials so the first OPEN_CLOUD_CONFIG has nothing
            // to reuse.
            Sql("UPDATE utenti SET rrsnet_username = NULL, rrsnet_password = NULL WHERE id = 'M001'");
            var gestioneStudio = new GestioneStudioLauncher(); // Gestione Studio, run here: its functions as the host sends them
            // Builds each call the way the host sends it: function name plus JSON parameters, with
            // the backend connection JSON attached, passed to the private Execute method. The
            // string result is returned.
            Func<string, string, string> funzione = (nome, parametri) =>
            {
                var func = new RGRegoleFuncProt(nome);
                func.AddParamByRef(parametri);
                func.JsonConnectionParameters = BackEnd().GetJsonConnectionParameters(false, string.Empty).ToString();
                return (string)typeof(GestioneStudioLauncher).GetMethod("Execute", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gestioneStudio, new object[] { func });
            };
            try
            {
                Assert.Equal("READY", funzione("LOGIN", "{\"username\":\"rossi\",\"password\":\"rossi\",\"role\":\"Medico\"}"));
                // The timer must be armed before the call because the input box is modal and
                // blocks until answered. An empty answer must store nothing and return an empty
                // string.
                Rispondi("");
                Assert.Equal(string.Empty, funzione("OPEN_CLOUD_CONFIG", "{\"codice\":\"M001\",\"origine\":\"MILLEWIN\"}"));
                Assert.Equal(DBNull.Value, Sql("SELECT rrsnet_username FROM utenti WHERE id = 'M001'"));

                // Two boxes follow in order, username first and then password.
                Rispondi("rrsrossi", "segreta");
                Assert.Equal("OK", funzione("OPEN_CLOUD_CONFIG", "{\"codice\":\"M001\",\"origine\":\"MILLEWIN\"}"));
                // Filtering on the username in the same query proves both values landed on the
                // same user row.
                Assert.Equal("segreta", Sql("SELECT rrsnet_password FROM utenti WHERE id = 'M001' AND rrsnet_username = 'rrsrossi'"));
                var ricetta = (Form)typeof(GestioneStudioLauncher).GetField("_ricetta", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gestioneStudio);
                Button cloud = ricetta.Controls.Find("btn_cloudExplorer", true).OfType<Button>().Single();
                // The button text is filled in later, so messages are pumped for up to 100 × 50 ms
                // = 5 s before expecting digits.
                for (int i = 0; i < 100 && cloud.Text.Length == 0; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Matches("^[0-9]+$", cloud.Text);
            }
            finally
            {
                // Chiudi closes the window, and closing the listener releases its HTTP prefix for
                // later tests.
                typeof(GestioneStudioLauncher).GetMethod("Chiudi", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gestioneStudio, null);
                ((HttpListener)typeof(GestioneStudioLauncher).GetField("_listener", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gestioneStudio)).Close();
                Sql("UPDATE utenti SET rrsnet_username = NULL, rrsnet_password = NULL WHERE id = 'M001'");
            }
        }

        /// <summary>Answers the next input boxes, one text each, with OK.</summary>
        private static void Rispondi(params string[] testi)
        {
            // The queue order is the order in which the boxes are answered.
            var coda = new System.Collections.Generic.Queue<string>(testi);
            // A WinForms timer ticks on the UI thread, and the modal box's message loop keeps
            // dispatching it while the caller is blocked.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The box is found as a modal open form holding a text box. When none is open yet,
                // the tick does nothing and the next tick retries.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Controls.OfType<TextBox>().Any());
                if (box == null)
                    return;
                // Single requires the box to hold exactly one text box.
                box.Controls.OfType<TextBox>().Single().Text = coda.Dequeue();
                // The timer is disposed before the click, so no later tick tries to dequeue from
                // the empty queue.
                if (coda.Count == 0)
                    timer.Dispose();
                box.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void Login_with_a_wrong_password_is_refused()
        {
            var pds = new Pds();
            try
            {
                // A wrong password makes Login return false, while the logging-in constructor
                // throws instead.
                Assert.False(pds.Login("rossi", "sbagliata", "M001", "Medico"));
                Assert.Throws<UnauthorizedAccessException>(() => new Pds("Medico", "rossi", "sbagliata", BackEnd()));
            }
            finally
            {
                // Login starts Gestione Studio before it checks the user: it is ended once it runs.
                for (int i = 0; i < 50 && !GenericUtils.IsProcessRunningByName("PDS.ThinChatClient"); i++)
                    Thread.Sleep(100);
                GenericUtils.FindAndKillProcess("PDS.ThinChatClient");
            }
        }

        [Fact]
        public void Patient_access_waits_for_a_pending_sync_and_the_lock_is_set_and_cleared()
        {
            // This constructor logs in directly with role, user, password and backend, without
            // calling Login.
            var pds = new Pds("Medico", "rossi", "rossi", BackEnd());
            // sync_queue keys patients by the hex form, whereas sync_lock uses the plain code.
            string hex = "P002".StringToHex();
            Sql("DELETE FROM sync_queue WHERE patient_id = @p; DELETE FROM sync_lock WHERE id = 'P002'", "p", hex);
            // An empty string means access is allowed.
            Assert.Equal(string.Empty, pds.IsAccessToPatientAllowed("P002"));

            // Neither an 'R' row nor an 'S' row with status 'D' blocks access. Only the pending
            // 'S' row added next produces a message.
            Sql("INSERT INTO sync_queue (patient_id, direction, status) VALUES (@p, 'R', 'P'), (@p, 'S', 'D')", "p", hex);
            Assert.Equal(string.Empty, pds.IsAccessToPatientAllowed("P002"));
            Sql("INSERT INTO sync_queue (patient_id, direction, status) VALUES (@p, 'S', 'P')", "p", hex);
            Assert.NotEqual(string.Empty, pds.IsAccessToPatientAllowed("P002"));
            Sql("DELETE FROM sync_queue WHERE patient_id = @p", "p", hex);

            pds.LockPatient("P002");
            var scadenza = (DateTime)Sql("SELECT scadenza FROM sync_lock WHERE tipo = 'PATIENT' AND id = 'P002'");
            // Accepts an expiry between 200 and 260 seconds from now.
            Assert.InRange((scadenza - DateTime.Now).TotalSeconds, 200, 260);
            pds.UnlockPatient("P002");
            // Null rather than DBNull shows the lock row was deleted, not just emptied.
            Assert.Null(Sql("SELECT scadenza FROM sync_lock WHERE id = 'P002'"));
        }

        [Fact]
        public void MergePatient_merges_into_the_duplicate_or_keeps_the_patient()
        {
            var pds = new Pds("Medico", "rossi", "rossi", BackEnd());
            try
            {
                // Merging P001 returns its target P003 in hex form and records P003 in
                // pa_accorpato_in. A patient with no duplicate comes back as its plain code.
                Assert.Equal("P003".StringToHex(), pds.MergePatient("M001", "P001"));
                Assert.Equal("P003", Sql("SELECT pa_accorpato_in FROM pazienti WHERE codice = 'P001'"));
                Assert.Equal("P002", pds.MergePatient("M001", "P002"));
            }
            finally
            {
                // Clears merge marks on every patient, not only P001.
                Sql("UPDATE pazienti SET pa_accorpato_in = NULL");
            }
        }

        [Fact]
        public void Secretary_sees_her_doctor_and_his_substitute_and_the_schema_is_current()
        {
            var pds = new Pds("Segretaria", "bianchi", "bianchi", BackEnd());
            IPdsCom com = pds;
            // The secretary's lookup for M001 yields M001 itself.
            Assert.Equal("M001", com.GetMySostituteIdMwEsa("M001"));
            Sql("DROP TABLE IF EXISTS versione_schema"); // a database at the base version
            // Rebuilds versione_schema and writes the latest version that AggiornamentoSchemaDll
            // reports.
            com.UpdateDbSchema();
            Assert.Equal(new Utility.Schema.AggiornamentoSchemaDll().DammiUltimaVersioneSchema(), Sql("SELECT versione FROM versione_schema"));
            Assert.Contains("<nome>Mario</nome>", Pds.get_user_figure_info(IdMwUser.GetIdMw("S001")));
        }

        [Fact]
        public void The_window_lists_the_doctors_rows_and_filters_them_by_patient()
        {
            Sql("DELETE FROM app_queue WHERE id LIKE 'SESS%'");
            // Five rows cover the filters. SESS3 (status 3) and SESS4 (receiver S001) should be
            // hidden, and SESS5 is shown because its receiver is M001 even though S001 sent it.
            Sql("INSERT INTO app_queue (id, data_ext, patient_id, prescription_id, receiver_id, sender_id, status, dataset_version) VALUES " +
                "('SESS1', '', @p1, 'RX-SESS1', 'M001', 'M001', 0, '1.0'), ('SESS2', '', @p2, 'RX-SESS2', 'M001', 'M001', 2, '1.0'), " +
                "('SESS3', '', @p2, 'RX-SESS3', 'M001', 'M001', 3, '1.0'), ('SESS4', '', @p1, 'RX-SESS4', 'S001', 'S001', 0, '1.0'), " +
                "('SESS5', '', @p1, 'RX-SESS5', 'M001', 'S001', 2, '1.0')",
                "p1", "P001".StringToHex(), "p2", "P002".StringToHex());
            var pds = new Pds("Medico", "rossi", "rossi", BackEnd());
            using (var icon = new NotifyIcon())
            using (var window = new Ricetta(icon, pds, false, null))
            {
                try
                {
                    window.Show();
                    // Pumping messages lets the window finish loading its list before it is read.
                    Application.DoEvents();
                    var list = window.Controls.Find("ucPrescriprion1", true).OfType<ucPrescription>().Single();
                    Assert.Equal(new[] { "SESS1", "SESS2", "SESS5" }, list.Prescriptions.Select(r => r.Id).Where(id => id.StartsWith("SESS")).OrderBy(id => id));

                    // Once the patient filter is on, selecting P002 leaves only SESS2, since SESS3
                    // is already excluded by status.
                    Menu(list, "attivaFiltroPazienteToolStripMenuItem").PerformClick();
                    window.SelectPatient("P002");
                    Assert.Equal(new[] { "SESS2" }, list.Prescriptions.Select(r => r.Id).Where(id => id.StartsWith("SESS")));

                    Menu(list, "cercaPazienteToolStripMenuItem").PerformClick();
                    var cerca = Application.OpenForms.OfType<FindPatient>().Single();
                    // The search for "verdi" should return P001 and P003, identified through each
                    // grid row's Tag.
                    cerca.Controls.OfType<TextBox>().Single().Text = "verdi";
                    cerca.Controls.OfType<Button>().Single(b => b.Text == "Cerca").PerformClick();
                    var grid = cerca.Controls.OfType<DataGridView>().Single();
                    Assert.Equal(new[] { "P001", "P003" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag).OrderBy(t => t));
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "P001").Cells[0];
                    // Choosing P001 in the dialog narrows the list to its two visible rows, SESS1
                    // and SESS5.
                    cerca.Controls.OfType<Button>().Single(b => b.Text == "Seleziona").PerformClick();
                    Assert.Equal(new[] { "SESS1", "SESS5" }, list.Prescriptions.Select(r => r.Id).Where(id => id.StartsWith("SESS")).OrderBy(id => id));
                    cerca.CloseForm();

                    Menu(list, "eliminaFiltroPazienteToolStripMenuItem").PerformClick();
                    // Removing the filter brings back the three rows visible to M001.
                    Assert.Equal(3, list.Prescriptions.Count(r => r.Id.StartsWith("SESS")));
                }
                finally
                {
                    // Removes the test rows even when an assertion fails, so later runs start from
                    // the same data.
                    Sql("DELETE FROM app_queue WHERE id LIKE 'SESS%'");
                }
            }
        }

        /// <summary>
        /// Only the top-level items of the control's context menu are searched, and exactly one
        /// must carry the given Name.
        /// </summary>
        private static ToolStripMenuItem Menu(Control list, string name)
        {
            return list.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Name == name);
        }
    }
}
