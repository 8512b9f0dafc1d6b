using System;
using Beans;
using Elvetia.Millewin.Contract;

namespace Elvetia.PDS.Contract
{
    /// <summary>
    /// The printers of one kind of form (red, white, demat) of a user: the one of the doctor's own
    /// station and the one of the collaborator's station.
    /// </summary>
    [Serializable]
    public class Printer
    {
        public PdsPrinterSettings Default { get; set; } = new PdsPrinterSettings();
        public PdsPrinterSettings Collaboratore { get; set; } = new PdsPrinterSettings();
    }

    /// <summary>Chooses the printer a queue row is printed on, from the room's printer settings.</summary>
    public class PrintersLogic
    {
        // Collaborator printers set to this are not used.
        private const string Ignora = "#IGNORE#";

        private readonly PrintersInfo _printers;
        private readonly string _whitePrinter;
        private readonly bool _collaboratore;
        private readonly IdMwUser _userSettings;
        private readonly string _stampante;

        /// <summary>
        /// collaboratore: the row is printed at the collaborator's station. stampante: a printer
        /// that overrides the settings when given.
        /// </summary>
        public PrintersLogic(QueueRow q, PrintersInfo printers, string redPrinter, string whitePrinter, bool collaboratore, IMillewin millewin, IdMwUser userSettings, string stampante)
        {
            _printers = printers;
            _whitePrinter = whitePrinter;
            _collaboratore = collaboratore;
            _userSettings = userSettings;
            _stampante = stampante;
        }

        /// <summary>
        /// The printer of the promemoria (the demat form, plain paper): the user's demat printer,
        /// the collaborator's one when printing there, and the white printer when no demat printer
        /// is set.
        /// </summary>
        public Printer GetPromPrinter(QueueRow q)
        {
            PdsUserPrinterSettings settings = _printers.UserSelectedPrinter_get(_userSettings) ?? new PdsUserPrinterSettings();
            PdsPrinterSettings collaboratore = settings.Demat.Collaboratore;
            bool usaCollaboratore = _collaboratore && !string.IsNullOrEmpty(collaboratore.Name) && collaboratore.Name != Ignora;
            PdsPrinterSettings chosen = usaCollaboratore ? collaboratore : settings.Demat.Default;
            if (string.IsNullOrEmpty(chosen.Name))
            {
                chosen = !string.IsNullOrEmpty(settings.White.Default.Name) ? settings.White.Default : new PdsPrinterSettings { Name = _whitePrinter };
            }
            if (!string.IsNullOrEmpty(_stampante))
            {
                chosen = new PdsPrinterSettings { Name = _stampante, SourceName = chosen.SourceName, Orientamento = chosen.Orientamento, PaperSize = chosen.PaperSize };
            }
            return new Printer { Default = chosen, Collaboratore = settings.Demat.Collaboratore };
        }
    }
}
