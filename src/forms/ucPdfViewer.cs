/*
 * Shows one image under a toolbar of seven text buttons, and each click raises its own event; the
 * control does no printing or sending itself. The host passes images through setPdfImage, switches
 * commands on or off with EnableButtons and handles the events. The control keeps a private copy
 * of the shown image and disposes it when it is replaced and on Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Elvetia.PDS.Framework.forms
{
    /// <summary>
    /// Anteprima di una ricetta (l'immagine della sua prima pagina) con la barra dei comandi:
    /// stampa, salva, email, email NRE, SMS, MilleBook e prenotazione CUP. Ogni comando alza il suo
    /// evento; EnableButtons dice quali comandi valgono per la ricetta mostrata.
    /// </summary>
    public class ucPdfViewer : UserControl
    {
        /// <summary>
        /// Every event, OnPrescriptionMilleBook included, is raised with this control as sender and
        /// null as the argument, so handlers must not read the second parameter.
        /// </summary>
        public event EventHandler<EventHandler> OnPrescriptionPrint;
        public event EventHandler<EventHandler> OnPrescriptionSave;
        public event EventHandler<EventHandler> OnPrescriptionMail;
        public event EventHandler<EventHandler> OnPrescriptionMailNRE;
        public event EventHandler<EventHandler> OnPrescriptionSms;
        public event EventHandler<EventHandler> OnPrescriptionPrintCup;
        public event EventHandler<prescriptionArgs> OnPrescriptionMilleBook;

        private readonly ToolStrip _tsPdfViewer;
        private readonly PictureBox picture;
        private readonly ToolStripButton btnPrint, btnSave, btnMail, btnMilleBook, btnCup, btnSms, btnMailNre;

        public ucPdfViewer()
        {
            picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gray };
            // Must be created before the AggiungiComando calls, which add their buttons to it; the
            // order of those calls sets the left-to-right order of the buttons.
            _tsPdfViewer = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            btnPrint = AggiungiComando("Stampa", (s, e) => OnPrescriptionPrint?.Invoke(this, null));
            btnSave = AggiungiComando("Salva", (s, e) => OnPrescriptionSave?.Invoke(this, null));
            btnMail = AggiungiComando("Email", (s, e) => OnPrescriptionMail?.Invoke(this, null));
            btnMilleBook = AggiungiComando("MilleBook", (s, e) => OnPrescriptionMilleBook?.Invoke(this, null));
            btnCup = AggiungiComando("Prenota CUP", (s, e) => OnPrescriptionPrintCup?.Invoke(this, null));
            btnSms = AggiungiComando("SMS", (s, e) => OnPrescriptionSms?.Invoke(this, null));
            btnMailNre = AggiungiComando("Email NRE", (s, e) => OnPrescriptionMailNRE?.Invoke(this, null));
            // WinForms docks from the last-added control backwards, so the toolbar takes the top
            // strip first and the Fill picture gets only the remaining area.
            Controls.Add(picture);
            Controls.Add(_tsPdfViewer);
            EnableButtons(false, false, false, false, false, false, false);
        }

        public ToolStrip tsPdfViewer
        {
            get { return _tsPdfViewer; }
        }

        /// <summary>Mostra una copia dell'immagine: chi chiama può liberare la sua subito dopo.</summary>
        public void setPdfImage(Image img)
        {
            // The old image is always a copy made here, so this control owns it; it is disposed
            // only after the replacement is set, so the box never paints a disposed bitmap, and a
            // null img just clears the view.
            Image old = picture.Image;
            picture.Image = img == null ? null : new Bitmap(img);
            if (old != null)
            {
                old.Dispose();
            }
        }

        /// <summary>
        /// The flags follow the button order, not the order the events are declared in: the fourth
        /// is MilleBook and the fifth is CUP.
        /// </summary>
        public void EnableButtons(bool print, bool save, bool mail, bool milleBook, bool cup, bool sms, bool mailNre)
        {
            btnPrint.Enabled = print;
            btnSave.Enabled = save;
            btnMail.Enabled = mail;
            btnMilleBook.Enabled = milleBook;
            btnCup.Enabled = cup;
            btnSms.Enabled = sms;
            btnMailNre.Enabled = mailNre;
        }

        private ToolStripButton AggiungiComando(string text, EventHandler click)
        {
            ToolStripButton button = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            button.Click += click;
            _tsPdfViewer.Items.Add(button);
            return button;
        }

        protected override void Dispose(bool disposing)
        {
            // The owned copy is freed and detached before base.Dispose tears down the child
            // controls.
            if (disposing && picture.Image != null)
            {
                picture.Image.Dispose();
                picture.Image = null;
            }
            base.Dispose(disposing);
        }
    }
}
