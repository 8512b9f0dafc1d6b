/*
 * Lets the user pick an installed printer, loads the barcode stored for that printer through an
 * IBarcodeClient, splits it into five text boxes and writes the edited value back. Selecting a
 * printer runs CaricaBarcode, which reads the barcode and passes it to DisplayBarcode. Conferma
 * runs CheckData, then SaveData, then sets DialogResult to OK. The boxes take 3, 2, 7, 2 and 1
 * characters, and the barcode is those parts joined in that order, 15 characters in all. A
 * non-zero status from the client is logged and thrown as an exception out of the event handler.
 */
using Elvetia.PDS.BusinessLogic;
using System;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Elvetia.PDS.Framework.forms
{
    public partial class BarcodeRicetta : Form
    {
        #region Variables
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(BarcodeRicetta));
        /// <summary>
        /// Set by both constructors: the three-argument one uses the caller's client, the
        /// four-argument one creates its own and initialises it.
        /// </summary>
        private Barcode.Client.IBarcodeClient _client;
        /// <summary>
        /// _codiceRegione and _anno are shown only as defaults when the selected printer has no
        /// stored barcode.
        /// </summary>
        private string _codiceRegione;
        private string _anno;
        /// <summary>
        /// Used only when logging a saved pad; it stays null with the three-argument constructor.
        /// </summary>
        private string _userId;
        private MillewinDataManager _millewinDataManager;
        #endregion

        #region Constructor
        /// <summary>
        /// Leaves _userId and _millewinDataManager null, so CheckData skips the already-sent test
        /// and the pad log gets a null user.
        /// </summary>
        public BarcodeRicetta(Barcode.Client.IBarcodeClient client, string codiceRegione, string anno)
        {
            _client = client;
            _codiceRegione = codiceRegione;
            _anno = anno;
            InitializeComponent();
        }

        public BarcodeRicetta(string codiceRegione, string anno, string userId, MillewinDataManager millewinDataManager)
        {
            _client = new Barcode.Client.BarcodeClient();
            // Init must run before any read or write on the client.
            _client.Init(Utility.GenericUtils.GetMillewinServerIp(), 10084);
            
            _codiceRegione = codiceRegione;
            _anno = anno;
            _userId = userId;
            InitializeComponent();
            _millewinDataManager = millewinDataManager;
        }
        #endregion

        #region Events
        private void cmbStampanti_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Convert.ToString turns a null SelectedItem into an empty string.
            CaricaBarcode(Convert.ToString(cmbStampanti.SelectedItem));
        }

        private void CaricaBarcode(string stampante)
        {
            bool ordineInverso = false;
            int status = 0;
            // The client reports failure through a non-zero status and returns the stored order
            // flag through ordineInverso.
            string brcData = _client.ReadBarcode(stampante, out ordineInverso, out status);
            if (status != 0)
            {
                logger.Error("Errore da maschera barcode: " + status);
                // The selection has already changed at this point, but the boxes still show the
                // previous printer's values.
                throw new Exception("Something went wrong");
            }
            DisplayBarcode(brcData, ordineInverso);
        }

        private void DisplayBarcode(string barcode, bool ordineinverso)
        {
            // Clearing first keeps values from a previously selected printer from surviving a
            // partial load.
            tbCodReg.Text = "";
            tbAnno.Text = "";
            tbBlocchetto.Text = "";
            tbRicetta.Text = "";
            tbControllo.Text = "";
            cbOrdineInverso.Checked = false;

            // An empty stored barcode means nothing is saved for this printer, so only the region
            // code and year defaults are filled in.
            if (string.IsNullOrEmpty(barcode))
            {
                tbCodReg.Text = _codiceRegione;
                tbAnno.Text = _anno;
            }
            else
            {
                // Fixed offsets, e.g. "AAAYYBBBBBBBRRC" gives AAA, YY, BBBBBBB, RR, C. A string
                // shorter than 15 characters makes Substring throw, and characters after position
                // 14 are ignored. Each assignment also fires the TextChanged handlers below, which
                // can move focus.
                tbCodReg.Text = barcode.Substring(0, 3);
                tbAnno.Text = barcode.Substring(3, 2);
                tbBlocchetto.Text = barcode.Substring(5, 7);
                tbRicetta.Text = barcode.Substring(12, 2);
                tbControllo.Text = barcode.Substring(14, 1);
                cbOrdineInverso.Checked = ordineinverso;
            }
        }

        private void SaveData()
        {
            int status = 0;
            string stampante = Convert.ToString(cmbStampanti.SelectedItem);
            // Same concatenation as in CheckData, so the validated string is the one sent to the
            // printer.
            string brcData = tbCodReg.Text + tbAnno.Text + tbBlocchetto.Text + tbRicetta.Text + tbControllo.Text;
            bool ordineInverso = cbOrdineInverso.Checked;
            _client.SetBarcode(stampante, brcData, ordineInverso, out status);

            // The pad log is written before status is checked, so a failed save is still logged.
            Barcode.Client.BarcodeClient.ScriviLogBlocchetto(stampante, brcData, _userId);

            if (status != 0)
            {
                logger.Error("Errore da maschera barcode: "  + status );
                // Thrown before btnOk_Click sets DialogResult, so the dialog stays open.
                throw new Exception("Errore nel salvataggio del blocchetto. ("+status.ToString()+")");
            }
        }

        private void BarcodeRicetta_Load(object sender, EventArgs e)
        {
            // If no printer is installed the list is empty, and CheckData rejects every confirm.
            foreach (string sPrinter in PrinterSettings.InstalledPrinters)
            {
                cmbStampanti.Items.Add(sPrinter.ToString());
            }
        }

        private void btnAnnulla_Click(object sender, EventArgs e)
        {
            // ControlBox is false, so this button and Conferma are the only ways to close the
            // dialog.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (!CheckData())
            {
                return;
            }

            // SaveData throws on failure, which skips setting DialogResult to OK.
            SaveData();

            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private bool CheckData()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // Checks run in field order, first for empty fields and then for exact lengths.
                // The control box has MaxLength 1, so once it is non-empty it needs no length
                // test.
                if (string.IsNullOrEmpty(Convert.ToString(cmbStampanti.SelectedItem)))
                {
                    MessageBox.Show(@"Selezionare la stampante", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (string.IsNullOrEmpty(tbCodReg.Text))
                {
                    MessageBox.Show(@"Inserire il codice regione", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (string.IsNullOrEmpty(tbAnno.Text))
                {
                    MessageBox.Show(@"Inserire l'anno", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (string.IsNullOrEmpty(tbBlocchetto.Text))
                {
                    MessageBox.Show(@"Inserire il blocchetto", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (string.IsNullOrEmpty(tbRicetta.Text))
                {
                    MessageBox.Show(@"Inserire il numero ricetta", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (string.IsNullOrEmpty(tbControllo.Text))
                {
                    MessageBox.Show(@"Inserire il codice di controllo", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (tbCodReg.Text.Length != 3)
                {
                    MessageBox.Show(@"Il codice regione DEVE essere lungo 3 caratteri", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (tbAnno.Text.Length != 2)
                {
                    MessageBox.Show(@"L'anno DEVE essere lungo 2 caratteri", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (tbBlocchetto.Text.Length != 7)
                {
                    MessageBox.Show(@"Il blocchetto DEVE essere lungo 7 caratteri", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                if (tbRicetta.Text.Length != 2)
                {
                    MessageBox.Show(@"Il numero ricetta DEVE essere lungo 2 caratteri", @"Errore", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }

                // Built again here because the control-character check and the database check need
                // the full 15-character string.
                var barCode = tbCodReg.Text + tbAnno.Text + tbBlocchetto.Text + tbRicetta.Text + tbControllo.Text;

                // A mismatch is only a warning: answering Yes goes on to the next check.
                if (!_client.CheckCodiceControllo(barCode, tbControllo.Text))
                {
                    if (MessageBox.Show(@"il carattere di controllo sembra non essere corretto. Proseguire comunque?", @"Attenzione", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return false;
                    }
                }

                // A pad already sent is also only a warning. _millewinDataManager is set only by
                // the four-argument constructor; with the three-argument one there is no data
                // manager to ask, and the test is skipped.
                if (_millewinDataManager != null && _millewinDataManager.Base.EsisteBarCodeInDB(barCode))
                {
                    if (MessageBox.Show(@"Risultano già inviate ricette appartenenti al blocchetto indicato."
                        + Environment.NewLine + @" Proseguire comunque?", @"Attenzione", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Rethrowing unchanged leaves exceptions to the caller while the finally block
                // still restores the cursor.
                throw;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// When a box reaches its MaxLength, focus moves to the next part, so the user can type the
        /// whole code in one pass.
        /// </summary>
        private void tbCodReg_TextChanged(object sender, EventArgs e)
        {
            if (((TextBox)sender).TextLength == ((TextBox)sender).MaxLength)
            {
                tbAnno.Focus();
            }
        }

        private void tbAnno_TextChanged(object sender, EventArgs e)
        {
            if (((TextBox)sender).TextLength == ((TextBox)sender).MaxLength)
            {
                tbBlocchetto.Focus();
            }
        }

        private void tbBlocchetto_TextChanged(object sender, EventArgs e)
        {
            if (((TextBox)sender).TextLength == ((TextBox)sender).MaxLength)
            {
                tbRicetta.Focus();
            }

        }

        /// <summary>
        /// tbControllo has no handler because it is the last part.
        /// </summary>
        private void tbRicetta_TextChanged(object sender, EventArgs e)
        {
            if (((TextBox)sender).TextLength == ((TextBox)sender).MaxLength)
            {
                tbControllo.Focus();
            }
        }
        #endregion
    }
}
