// Shared by the stand-ins of the regional data-flow plug-ins (Plugin_IVAQC, MilleExtractor, FlussiAcnVeneto): the regional receiving services can't be reached, so the flow is written to a folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge.Queue;
using Utility;

namespace Elvetia.PDS.Plugins
{
    /// <summary>
    /// La finestra del flusso regionale: per il medico e il periodo scelti estrae dal database le
    /// prescrizioni elaborate (inviate alla regione) e consegna il flusso come file XML nella cartella
    /// dell'impostazione FlussiRegionaliFolder (se assente "flussi" accanto al programma).
    /// </summary>
    internal static class FlussoRegionale
    {
        /// <summary>
        /// Shows a fixed modal dialog for picking a date range. Each click on Invia calls Genera
        /// for the chosen flow and doctor and writes the resulting path or the error into the
        /// label, so the user can retry or send another period without reopening.
        /// </summary>
        public static void Apri(string flusso, string userId)
        {
            using (Form form = new Form { Text = "Invio flusso " + flusso, Size = new Size(420, 190), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                // The defaults cover the whole previous month: opened on 15 March, inizioMese is 1
                // March, so dal is 1 February and al is the last day of February.
                DateTime inizioMese = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var dal = new DateTimePicker { Value = inizioMese.AddMonths(-1), Location = new Point(60, 15), Width = 130, Format = DateTimePickerFormat.Short };
                var al = new DateTimePicker { Value = inizioMese.AddDays(-1), Location = new Point(250, 15), Width = 130, Format = DateTimePickerFormat.Short };
                var esito = new Label { Location = new Point(15, 55), Size = new Size(380, 50) };
                var invia = new Button { Text = "Invia", Location = new Point(220, 115), AutoSize = true };
                var chiudi = new Button { Text = "Chiudi", Location = new Point(310, 115), AutoSize = true, DialogResult = DialogResult.Cancel };
                invia.Click += (s, e) =>
                {
                    // Any failure in Genera (unknown user, database, file writing) is only shown
                    // in the label; the dialog stays open.
                    try
                    {
                        // Date drops the time part the pickers may carry, so Genera receives whole
                        // days.
                        esito.Text = "Flusso consegnato: " + Genera(flusso, userId, dal.Value.Date, al.Value.Date);
                    }
                    catch (Exception ex)
                    {
                        esito.Text = "Errore: " + ex.Message;
                    }
                };
                form.Controls.AddRange(new Control[] { new Label { Text = "Dal", Location = new Point(15, 18), AutoSize = true }, dal,
                    new Label { Text = "al", Location = new Point(215, 18), AutoSize = true }, al, esito, invia, chiudi });
                // Esc triggers chiudi, whose DialogResult.Cancel closes the modal form.
                form.CancelButton = chiudi;
                // Blocks until the dialog closes; the using block then disposes the form and its
                // controls.
                form.ShowDialog();
            }
        }

        /// <summary>Scrive il flusso del medico per i giorni da dal ad al e ne restituisce il file.</summary>
        public static string Genera(string flusso, string userId, DateTime dal, DateTime al)
        {
            // Both DAOs below share these connection parameters, taken from the Mille DSN
            // connection string.
            DBConnectionParams connessione = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            User medico;
            List<QueueRow> righe;
            using (var utenti = new AdoUserDao(connessione))
            {
                // A missing user raises ArgumentException, which reaches the Invia handler as an
                // error message.
                medico = utenti.FindById(IdMwUser.GetIdMw(userId)) ?? throw new ArgumentException("Utente " + userId + " non trovato");
            }
            using (var coda = new AdoQueueDao(connessione))
            {
                // Only Processed rows of this doctor dated from dal to al are read; the other
                // filters are passed empty or zero.
                righe = coda.GetList(new List<PrescriptionStatus> { PrescriptionStatus.Processed }, new List<IdMwUser> { medico.IdMw }, string.Empty, string.Empty, 0, dal, al, 0);
            }
            // Null fields become empty strings because XAttribute rejects a null value; dates are
            // written as yyyy-MM-dd.
            XElement documento = new XElement("flusso", new XAttribute("tipo", flusso), new XAttribute("medico", medico.CodiceFiscale ?? string.Empty),
                new XAttribute("regione", medico.CodiceRegione ?? string.Empty), new XAttribute("dal", dal.ToString("yyyy-MM-dd")), new XAttribute("al", al.ToString("yyyy-MM-dd")),
                righe.Select(r => new XElement("prescrizione", new XAttribute("nre", r.Nre ?? string.Empty), new XAttribute("assistito", r.PatientId ?? string.Empty),
                    new XAttribute("progetto", r.ProjectName ?? string.Empty), new XAttribute("data", r.DataPrescrizione.ToString("yyyy-MM-dd")))));
            string dir = ConfigurationManager.AppSettings["FlussiRegionaliFolder"];
            // An empty or missing setting falls back to the "flussi" folder under the program's
            // base directory.
            dir = string.IsNullOrEmpty(dir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flussi") : dir;
            // Creates the folder if it does not exist; an existing folder is left as it is.
            Directory.CreateDirectory(dir);
            // For IVAQC from 1 to 30 April the name is IVAQC_<codice
            // fiscale>_YYYY0401_YYYY0430.xml; sending the same period again overwrites that file.
            string file = Path.Combine(dir, string.Format("{0}_{1}_{2:yyyyMMdd}_{3:yyyyMMdd}.xml", flusso, medico.CodiceFiscale, dal, al));
            documento.Save(file);
            return file;
        }
    }
}
