/*
 * Builds its layout in code: a search box, a three-column grid and two buttons. Cerca fills the
 * grid from the pazienti table and keeps each row's codice in the row Tag. Seleziona turns the
 * current row's Tag into SelectedID before raising OnSelectPatient, so handlers read the choice
 * from the property, not from the event arguments. The closing flag separates a close asked for by
 * the owner through CloseForm, which raises nothing, from one done by the user, which raises
 * OnCloseForm once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Beans;
using Elvetia.PDS.Contract;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;
using Npgsql;

namespace Elvetia.PDS.Framework.forms
{
    /// <summary>
    /// Ricerca di un paziente di Millewin per cognome (e nome) o codice fiscale. La scelta di una
    /// riga (doppio clic, Invio o "Seleziona") rende il paziente in SelectedID e lo dice con
    /// OnSelectPatient; la chiusura della finestra lo dice con OnCloseForm.
    /// </summary>
    public class FindPatient : Form
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(FindPatient));

        public event EventHandler<SelectedGridItemChangedEventArgs> OnSelectPatient;
        public event EventHandler<EventHandler> OnCloseForm;

        private readonly TextBox txtCerca;
        private readonly DataGridView grid;
        private bool closing;

        public FindPatient()
        {
            Text = "Cerca paziente";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 360);

            Label lbl = new Label { Text = "Cognome e nome o codice fiscale:", Location = new Point(8, 10), AutoSize = true };
            txtCerca = new TextBox { Location = new Point(8, 28), Width = 318, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Button btnCerca = new Button { Text = "Cerca", Location = new Point(334, 26), Width = 78, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            grid = new DataGridView
            {
                Location = new Point(8, 58),
                Size = new Size(404, 258),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            grid.Columns.Add("cognome", "Cognome");
            grid.Columns.Add("nome", "Nome");
            grid.Columns.Add("codfisc", "Codice fiscale");
            Button btnSeleziona = new Button { Text = "Seleziona", Location = new Point(334, 324), Width = 78, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.AddRange(new Control[] { lbl, txtCerca, btnCerca, grid, btnSeleziona });
            // Enter in the search box runs Cerca. In the grid, Enter is caught below so that it
            // selects instead.
            AcceptButton = btnCerca;

            btnCerca.Click += (s, e) => Cerca();
            btnSeleziona.Click += (s, e) => Seleziona();
            // RowIndex is -1 for the header row, which must not select anything.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Seleziona(); };
            // Marked handled so the grid does not also process Enter, for example by moving to the
            // next row.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Seleziona(); } };
            FormClosed += (s, e) =>
            {
                // The flag also makes sure OnCloseForm fires at most once.
                if (!closing)
                {
                    closing = true;
                    OnCloseForm?.Invoke(this, null);
                }
            };
        }

        /// <summary>Il paziente scelto, o null.</summary>
        public IdMwPatient SelectedID { get; private set; }

        public void CloseForm()
        {
            closing = true;
            Close();
        }

        private void Cerca()
        {
            // Old results are cleared first, so an empty search leaves an empty grid.
            grid.Rows.Clear();
            string testo = txtCerca.Text.Trim();
            if (testo.Length == 0)
            {
                return;
            }
            try
            {
                // Matches "cognome nome" as a case-insensitive prefix, so "rossi m" finds Rossi
                // Mario, or the whole codice fiscale ignoring case. Patients with pa_accorpato_in
                // set are left out, and at most 200 rows come back, ordered by surname and name.
                using (NpgsqlConnection conn = new NpgsqlConnection(GlobalsPds.BackEnd.CloneToDbConnectionParams().ConnectionString()))
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT codice, pa_cogn, pa_nome, pa_codfisc FROM pazienti WHERE pa_accorpato_in IS NULL AND (coalesce(pa_cogn, '') || ' ' || coalesce(pa_nome, '') ILIKE @testo || '%' OR pa_codfisc ILIKE @testo) ORDER BY pa_cogn, pa_nome LIMIT 200", conn))
                {
                    // The text is bound as a parameter; the query itself appends the % wildcard.
                    cmd.Parameters.AddWithValue("testo", testo);
                    conn.Open();
                    using (NpgsqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The as string casts turn database NULLs into empty cells.
                            int i = grid.Rows.Add(r["pa_cogn"] as string, r["pa_nome"] as string, r["pa_codfisc"] as string);
                            grid.Rows[i].Tag = (string)r["codice"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed search is logged and shown to the user. The grid keeps any rows read
                // before the failure.
                logger.Error(ex);
                MessageBox.Show(this, "Ricerca dei pazienti non riuscita: " + ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Seleziona()
        {
            // With no current row, for example after an empty search, nothing happens and
            // SelectedID keeps its last value.
            if (grid.CurrentRow == null)
            {
                return;
            }
            // SelectedID is set before the event is raised, since the event arguments carry
            // nothing.
            SelectedID = new IdMwPatient(((string)grid.CurrentRow.Tag).StringToHex());
            OnSelectPatient?.Invoke(this, new SelectedGridItemChangedEventArgs(null, null));
        }
    }
}
