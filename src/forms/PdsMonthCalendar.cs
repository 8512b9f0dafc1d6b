/*
 * Shows two date pickers, seeded with the dates of start and end, and reports the chosen span
 * through its events. Applica always sends an ordered interval with its day count. Oggi resets
 * both pickers to today and raises OnUndoDateInterval without sending an interval. As in
 * FindPatient, the closing flag keeps OnCloseForm for closes made by the user, not for those asked
 * for through CloseForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Elvetia.PDS.Framework.forms
{
    /// <summary>
    /// Finestrella per scegliere il periodo delle ricette (dal giorno, al giorno): "Applica" manda
    /// il periodo (OnSetDateInterval), "Oggi" torna al giorno corrente (OnUndoDateInterval), la
    /// chiusura della finestra lo dice a chi l'ha aperta (OnCloseForm).
    /// </summary>
    public class PdsMonthCalendar : Form
    {
        public event EventHandler<DateIntervalArgs> OnSetDateInterval;
        public event EventHandler<EventHandler> OnUndoDateInterval;
        public event EventHandler<EventHandler> OnCloseForm;

        private readonly DateTimePicker dtpDal, dtpAl;
        private bool closing;

        public PdsMonthCalendar(DateTime start, DateTime end)
        {
            Text = "Periodo";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(200, 100);

            dtpDal = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(40, 8), Width = 152, Value = start.Date };
            dtpAl = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(40, 36), Width = 152, Value = end.Date };
            Button btnApplica = new Button { Text = "Applica", Location = new Point(8, 68), Width = 88 };
            Button btnOggi = new Button { Text = "Oggi", Location = new Point(104, 68), Width = 88 };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Dal", Location = new Point(8, 12), AutoSize = true }, dtpDal,
                new Label { Text = "Al", Location = new Point(8, 40), AutoSize = true }, dtpAl,
                btnApplica, btnOggi
            });
            AcceptButton = btnApplica;

            btnApplica.Click += (s, e) =>
            {
                DateTime from = dtpDal.Value.Date;
                DateTime to = dtpAl.Value.Date;
                // A reversed choice is swapped rather than rejected.
                if (to < from)
                {
                    DateTime t = from;
                    from = to;
                    to = t;
                }
                // The count includes both ends: 3 to 5 gives 3 days, and the same day twice gives
                // 1.
                OnSetDateInterval?.Invoke(this, new DateIntervalArgs(from, to, (to - from).Days + 1));
            };
            btnOggi.Click += (s, e) =>
            {
                dtpDal.Value = DateTime.Today;
                dtpAl.Value = DateTime.Today;
                OnUndoDateInterval?.Invoke(this, null);
            };
            FormClosed += (s, e) =>
            {
                if (!closing)
                {
                    closing = true;
                    OnCloseForm?.Invoke(this, null);
                }
            };
        }

        public void CloseForm()
        {
            // Set before Close so that the FormClosed handler does not raise OnCloseForm back at
            // the caller who asked for the close.
            closing = true;
            Close();
        }
    }
}
