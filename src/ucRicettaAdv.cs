/*
 * Shows one queued prescription as an image inside an embedded PDF viewer control, and passes the
 * viewer's print, save, mail, SMS, CUP and MilleBook actions on through this control's own events.
 * ShowPrescription picks one of three render paths: a FOP or PDF stream, an RTF document, or a
 * line-based print buffer drawn over a form bitmap. Each path sets _renderPrescriptionType and
 * _imgPdfFileName, and the print and save forwarders read these to choose which event to raise.
 * Static helpers decide which viewer buttons are enabled, using queue parameters, regional
 * properties, a registry value and the doctors' project lists. A context menu item transforms the
 * CDA document and opens it in a viewer loaded from a plugin assembly at run time.
 */
using DAO;
using DAO.Millewin;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using Microsoft.Win32;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework.forms;
using Elvetia.PDS.Framework.Properties;
using Elvetia.PDS.Gate;
using ElveTia.Fo;
using MillePDF;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Utility;
using Beans;
using Beans.Commons;
using QueueParameter=Beans.Commons.QueueParameter;
using System.Reflection;
using System.IO;

namespace Elvetia.PDS.Framework
{

    public class ucRicettaAdv : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Set by each render path in ShowPrescription and read by the print and save forwarders:
        /// Promemoria routes to the PDF events, FasciaC to the RTF events (print) or to OnRtfSave
        /// or OnPrescriptionSave (save), and Rossa raises nothing on print.
        /// </summary>
        private enum RenderPrescriptionType
        {
            Promemoria,
            FasciaC,
            Rossa
        }
        /// <summary>
        /// Used only in the "120" and "110" region branches of ShowPrescription to read the project
        /// lists of two doctors; it must be assigned before such a row is shown.
        /// </summary>
        public CommonFeature commonFeature { get; set; }

        private string _prescriptionId = string.Empty;
        private string _patientId = string.Empty;
        private string _imgPdfFileName = string.Empty;

        /// <summary>
        /// Raised with a null sender and null arguments by the forwarders below, except
        /// OnPrescriptionMilleBook, which gets the current row's patient and prescription ids.
        /// </summary>
        public event PrintEventHandler OnPrescriptionPrint;
        public event PrintEventHandler OnPrescriptionPrintCup;
        public event PrintRtfEventHandler OnRtfPrint;
        public event MailEventHandler OnPrescriptionMail;
        public event MailEventHandler OnPrescriptionMailNRE;
        public event SmsEventHandler OnPrescriptionSms;
        public event MilleBookEventHandler OnPrescriptionMilleBook;
        public event SaveEventHandler OnPrescriptionSave;
        public event SaveRtfEventHandler OnRtfSave;

        /// <summary>
        /// Write-only switch; the MilleBook flag passed to the viewer is true only when this is set
        /// and the row has a patient id.
        /// </summary>
        private bool _is_millebook_attivo;
        public bool IsMilleBookEnabled { set { _is_millebook_attivo = value; } }
        /// <summary>
        /// True while ShowPrescription runs; the finally block resets it even when rendering
        /// throws.
        /// </summary>
        private bool refreshing;
        public bool Refreshing { get { return refreshing; } set { refreshing = value; } }

        /// <summary>
        /// PDF bytes of the last render, filled by _render_pdf_to_image on the PDF path or by
        /// ConvertImgToPdf on the QR-code print buffer path; the RTF and plain print buffer paths
        /// leave the previous value in place.
        /// </summary>
        private byte[] _imgPdfArray;
        public byte[] ImgPdfArray { get { return _imgPdfArray; } }
        public string ImgPdfFileName { get { return _imgPdfFileName; } }

        /// <summary>
        /// Starts as Rossa, so print does nothing until a row has been shown through the PDF or RTF
        /// path.
        /// </summary>
        private RenderPrescriptionType _renderPrescriptionType = RenderPrescriptionType.Rossa;

        public string PrescriptionId { get { return _prescriptionId; } }
        public string PatientId { get { return _patientId; } }
        public QueueRow RowRicetta { get { return _rowRicetta; } }
        /// <summary>
        /// Cached XSL text used to turn FOP XML into PDF; loaded from the XSLT manager on first use
        /// and reused afterwards.
        /// </summary>
        private string _xml_copy = string.Empty;
        /// <summary>
        /// The viewer's events are wired once here; each handler below raises the matching public
        /// event only if it has subscribers.
        /// </summary>
        public ucRicettaAdv()
        {
            InitializeComponent();
            ucPdfViewer1.OnPrescriptionPrint += UcPdfViewer1_OnPrescriptionPrint;
            ucPdfViewer1.OnPrescriptionMail += UcPdfViewer1_OnPrescriptionMail;
            ucPdfViewer1.OnPrescriptionMailNRE += UcPdfViewer1_OnPrescriptionMailNRE;
            ucPdfViewer1.OnPrescriptionSms += UcPdfViewer1_OnPrescriptionSms;
            ucPdfViewer1.OnPrescriptionMilleBook += UcPdfViewer1_OnPrescriptionMilleBook;
            ucPdfViewer1.OnPrescriptionSave += UcPdfViewer1_OnPrescriptionSave;
            ucPdfViewer1.OnPrescriptionPrintCup += ucPdfViewer1_OnPrescriptionPrintCup;
        }

        private void UcPdfViewer1_OnPrescriptionSms(object sender, EventHandler e)
        {
            if (OnPrescriptionSms != null)
            {
                OnPrescriptionSms(null, null);
            }
        }

        /// <summary>
        /// Promemoria renders and the QR-code print buffer render (file name "bitmap") raise
        /// OnPrescriptionSave; other FasciaC renders, which come from RTF, raise OnRtfSave; Rossa
        /// raises nothing.
        /// </summary>
        private void UcPdfViewer1_OnPrescriptionSave(object sender, EventHandler e)
        {
            if (_renderPrescriptionType == RenderPrescriptionType.Promemoria || _imgPdfFileName.Equals("bitmap"))
            {
                if (OnPrescriptionSave != null)
                {
                    OnPrescriptionSave(null, null);
                }
            }
            else if (_renderPrescriptionType == RenderPrescriptionType.FasciaC)
            {
                if (OnRtfSave != null)
                    OnRtfSave(null, null);
            }
        }

        /// <summary>
        /// Builds the event arguments from _rowRicetta, so a row must have been shown before the
        /// viewer raises this event.
        /// </summary>
        private void UcPdfViewer1_OnPrescriptionMilleBook(object sender, Framework.prescriptionArgs e)
        {
            if (OnPrescriptionMilleBook != null)
            {
                prescriptionArgs pa = new prescriptionArgs(_rowRicetta.PatientId, _rowRicetta.PrescriptionId);
                OnPrescriptionMilleBook(null, pa);
            }
        }

        private void UcPdfViewer1_OnPrescriptionMail(object sender, EventHandler e)
        {
            if (OnPrescriptionMail != null)
            {
                OnPrescriptionMail(null, null);
            }
        }

        private void UcPdfViewer1_OnPrescriptionMailNRE(object sender, EventHandler e)
        {
            if (OnPrescriptionMailNRE != null)
            {
                OnPrescriptionMailNRE(null, null);
            }
        }

        /// <summary>
        /// Unlike save, print checks only the render type, so the QR-code print buffer render,
        /// which is FasciaC, raises OnRtfPrint here.
        /// </summary>
        private void UcPdfViewer1_OnPrescriptionPrint(object sender, EventHandler e)
        {
            if (_renderPrescriptionType == RenderPrescriptionType.Promemoria)
            {
                if (OnPrescriptionPrint != null)
                {
                    OnPrescriptionPrint(null, null);
                }
            }
            else if (_renderPrescriptionType == RenderPrescriptionType.FasciaC)
            {
                if (OnRtfPrint != null)
                    OnRtfPrint(null, null);
            }
        }

        private void ucPdfViewer1_OnPrescriptionPrintCup(object sender, EventHandler e)
        {
            if (OnPrescriptionPrintCup != null)
            {
                OnPrescriptionPrintCup(null, null);
            }
        }

        /// <summary>
        /// Returns the lowercased project name, except that for "demat" (any case) the Progetto
        /// queue parameter, if present and non-empty, is returned instead. Example: ("DEMAT",
        /// parameters with Progetto "Abc") gives "abc"; ("Demat", no Progetto) gives "demat".
        /// </summary>
        string GetProjectName(string projectName, string parameters)
        {
            if (projectName.ToLower() == "demat")
            {
                // DecodeParameters can return null, in which case the "demat" name itself is
                // returned.
                var keys = QueueParameterExtensionMethods.DecodeParameters(parameters);
                if (keys != null)
                {
                    string projParam = QueueParameterExtensionMethods.GetParameter(keys, Enums.QueueParameters.Progetto.ToString());

                    if (!string.IsNullOrEmpty(projParam))
                        return projParam.ToLower();
                }
            }

            return projectName.ToLower();
        }

        private QueueRow _rowRicetta;
        /// <summary>
        /// Entry point for displaying a row: it tries the FOP/PDF stream first, then an RTF buffer,
        /// and finally falls back to drawing the print buffer, returning as soon as one path has
        /// set the viewer image and buttons. prtStream's key names the stream format and its value
        /// holds the content; regionCode selects regional button rules.
        /// </summary>
        internal void ShowPrescription(QueueRow rowRicetta, KeyValuePair<string, string> prtStream, string regionCode)
        {
            // Calls from other threads are sent to the UI thread synchronously and the original
            // call returns without doing any work.
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() =>
                        ShowPrescription(rowRicetta, prtStream, regionCode)));
                return;
            }

            try
            {
                // The control is made visible before the null check, which hides it again when
                // there is no row.
                Visible = true;

                _rowRicetta = rowRicetta;
                refreshing = true;

                bool concessoSSN = true;
                string prescriptionType = string.Empty;
                try
                {
                    if (_rowRicetta == null)
                    {
                        Visible = false;
                        return;
                    }

                    _prescriptionId = rowRicetta.Id;
                    _patientId = rowRicetta.PatientId;

                    // Yields "bianca" or "rossa" when the print buffer holds a print stream of
                    // that kind, or otherwise stays empty; it later selects the white background
                    // and the QR-code path.
                    prescriptionType = CheckDematType(rowRicetta, prescriptionType);

                    string projectName = GetProjectName(rowRicetta.ProjectName, rowRicetta.DataExt);


                    // Only the exact text "NO" counts as not granted; it then selects Nrbe instead
                    // of Nre for the file name.
                    concessoSSN = rowRicetta.ConcessoSSN != "NO";


                    // An empty stream value skips the PDF path and goes straight to the RTF and
                    // print buffer checks.
                    if (prtStream.Value != string.Empty)
                    {
                        if (prtStream.Key.ToLower() == "fop" || prtStream.Key.ToLower() == "pdf")
                        {

                            string b64Result = prtStream.Value;
                            // A FOP value is base64 XML that is rendered to base64 PDF through the
                            // cached XSL; a PDF value is already base64 PDF and is used as is.
                            if (prtStream.Key.ToLower() == "fop")
                            {
                                FOEngine fox = new FOEngine();
                                byte[] dataXML = Utility.GenericUtils.base64Decode(prtStream.Value);

                                // The XSL is fetched only once per control instance.
                                if (string.IsNullOrEmpty(_xml_copy))
                                    _xml_copy = ManagerProxy.getInstance().XsltManager.getResource("XML_COPY.xsl");

                                b64Result = fox.RenderBase64(_xml_copy, Encoding.UTF8.GetString(dataXML));

                            }


                            // Invalid base64 throws here, and the exception leaves the method
                            // after the finally block resets refreshing.
                            var pdfData = Convert.FromBase64String(b64Result);

                            // Renders the first page and stores the PDF bytes in _imgPdfArray; the
                            // image is disposed when the block ends, after the viewer has been
                            // given it.
                            using (Image img = _render_pdf_to_image(pdfData, out _imgPdfArray))
                            {
                                // Shown by default; the watermark branch below hides it again.
                                ucPdfViewer1.tsPdfViewer.Visible = true;
                                // Only new, sent or cancelled rows get a watermark, and
                                // those rows also have their viewer toolbar hidden.
                                if (rowRicetta.Status == PrescriptionStatus.InWaitingRequest ||
                                    rowRicetta.Status == PrescriptionStatus.Sent ||
                                rowRicetta.Status == PrescriptionStatus.Deleted)
                                {
                                    Graphics g = Graphics.FromImage(img);
                                    Font _oFont = new Font("Helvetica", 60);
                                    SolidBrush _oBrush = new SolidBrush(Color.FromArgb(50, Color.Red));
                                    PointF _oPointF = new PointF(250, 0);

                                    // Rotating the graphics by 30 degrees makes the text drawn at
                                    // (250, 0) run diagonally down the page in 60-point red at
                                    // alpha 50.
                                    g.RotateTransform(30);
                                    var queueParameters = QueueParameterExtensionMethods.DecodeParameters(rowRicetta.DataExt);
                                    // The Servizio value "SAASPE" takes precedence over the
                                    // Deleted status when choosing the watermark text.
                                    if (queueParameters?.GetParameter("Servizio")?.Equals("SAASPE") == true)

                                        g.DrawString("DA CANCELLARE", _oFont,
                                                 _oBrush,
                                                 _oPointF);
                                    else if (rowRicetta.Status == PrescriptionStatus.Deleted)

                                        g.DrawString("ANNULLATA", _oFont,
                                                 _oBrush,
                                                 _oPointF);
                                    else
                                        g.DrawString("ANTEPRIMA", _oFont,
                                                 _oBrush,
                                                 _oPointF);
                                    _oBrush.Dispose();
                                    _oFont.Dispose();
                                    g.Dispose();
                                    ucPdfViewer1.tsPdfViewer.Visible = false;
                                }

                                // Set before the name and buttons, so the viewer's print and save
                                // actions route to the PDF events.
                                _renderPrescriptionType = RenderPrescriptionType.Promemoria;
                                // Example: Id "42" with Nre "X1" gives "42_X1.pdf"; if ConcessoSSN
                                // is "NO", the Nrbe is used instead.
                                _imgPdfFileName = rowRicetta.Id + "_" + (concessoSSN ? rowRicetta.Nre: rowRicetta.Nrbe) + ".pdf";

                                ucPdfViewer1.setPdfImage(img);
                                List<string> progettiTitolare = new List<string>();
                                List<string> progettiUtenteCorrente = new List<string>();
                                // The project lists stay empty for other region codes, and also
                                // when either lookup throws, which turns off the project-dependent
                                // CUP and SMS rules.
                                if (regionCode == "120" || regionCode == "110")
                                {
                                    Dictionary<string, QueueParameter> par = QueueParameterExtensionMethods.DecodeParameters(rowRicetta.DataExt);
                                    string idtit = QueueParameterExtensionMethods.GetParameter(par, Enums.QueueParameters.IdTitolareAssistitoMw.ToString());
                                    string iddoc = QueueParameterExtensionMethods.GetParameter(par, Enums.QueueParameters.IdIntestatarioMw.ToString());
                                    try
                                    {
                                        progettiTitolare = commonFeature.GetListaProgettiMedico(new IdMwUser(idtit));
                                        progettiUtenteCorrente = commonFeature.GetListaProgettiMedico(new IdMwUser(iddoc));
                                    }
                                    catch (Exception) { }

                                }
                                // The flags passed are: mail when a patient id exists, MilleBook
                                // when a patient id exists and MilleBook is enabled, CUP from
                                // WithCupReservation, SMS from IsSmsActive, and NRE mail when a
                                // patient id exists and IsMailNREActive agrees.
                                ucPdfViewer1.EnableButtons(true, true, IsMailButtonActive(rowRicetta.DataSetVersion, rowRicetta.ConcessoSSN == "NO" ? rowRicetta.Nrbe : rowRicetta.Nre, rowRicetta.ConcessoSSN), !string.IsNullOrEmpty(_patientId) && _is_millebook_attivo,
                                    WithCupReservation(rowRicetta.DataExt, regionCode, progettiTitolare, progettiUtenteCorrente),
                                    IsSmsActive(rowRicetta.DataExt, regionCode, progettiTitolare, progettiUtenteCorrente),
                                    !string.IsNullOrEmpty(_patientId) && IsMailNREActive(rowRicetta.DataExt, regionCode));
                                return;
                            }
                        }
                    }


                    // Reached when there is no usable stream. An RTF prefix on either the row's
                    // print buffer or the stream value selects the RTF path, and the print buffer
                    // wins when both have it.
                    if (rowRicetta.PrintBuffer.StartsWith("RTF") || prtStream.Value.StartsWith("RTF"))
                    {
                        // The three-character "RTF" prefix is removed and the rest is
                        // base64-decoded into RTF text.
                        var plainTextRtf = rowRicetta.PrintBuffer.StartsWith("RTF") ? RichTextBoxExtensions.DecodeFrom64(rowRicetta.PrintBuffer.Substring(3)) : RichTextBoxExtensions.DecodeFrom64(prtStream.Value.Substring(3));
                        using (Bitmap fascia = ImageFromRTF(plainTextRtf))
                        {
                            // FasciaC routes print to OnRtfPrint and save to OnRtfSave, because
                            // the file name does not contain "bitmap".
                            _renderPrescriptionType = RenderPrescriptionType.FasciaC;
                            _imgPdfFileName = rowRicetta.Id + "_FasciaC" + (concessoSSN ? rowRicetta.Nre: rowRicetta.Nrbe) + ".rtf";
                            // Mail follows the same patient id rule as the PDF path, and the
                            // MilleBook flag is always true here; the CUP, SMS and NRE mail flags
                            // are off.
                            ucPdfViewer1.EnableButtons(true, true, IsMailButtonActive(rowRicetta.DataSetVersion, rowRicetta.ConcessoSSN == "NO" ? rowRicetta.Nrbe : rowRicetta.Nre, rowRicetta.ConcessoSSN), true, false, false, false);
                            ucPdfViewer1.setPdfImage(fascia);
                            return;
                        }
                    }

                    bool nre = false;
                    // Compared ignoring case, unlike the exact "NO" test above.
                    bool noprint = rowRicetta.ConcessoSSN.ToUpper().Equals("NO");

                    // The grey NRE watermark is drawn for dataset versions starting with "2."
                    // except exactly "2.5", and only when ConcessoSSN is not "no". Examples: "2.3"
                    // gives true, "2.5" gives false, "3.0" gives false.
                    if (rowRicetta.DataSetVersion.StartsWith("2.") && !rowRicetta.DataSetVersion.Equals("2.5") && !noprint)
                        nre = true;

                    bool TesseraSanitariaElettronica = false;
                    if (!string.IsNullOrEmpty(prescriptionType))
                    {
                        // A "bianca" type draws the text on a blank white page instead of the form
                        // bitmap.
                        TesseraSanitariaElettronica = (prescriptionType.ToLower() == "bianca");
                    }

                    string printBuffer = rowRicetta.PrintBuffer;
                    if (string.IsNullOrEmpty(rowRicetta.Iup)) //IUP non salvato dal C# ma impostato nel campo iup della dematerializzata
                    {
                        // The IUP is first written into the buffer and the print stream value is
                        // then extracted from the result, before drawing.
                        printBuffer = MilleUtils.SetIupPrintBuffer(rowRicetta.Iup, printBuffer);
                        printBuffer = MwPrint.GetPrintStreamValue(printBuffer);

                    }
                    // The QR-code path needs both a Caller parameter equal to "millelight" (any
                    // case) and a "bianca" type.
                    bool isPrintableWithQRCodes = rowRicetta.DataExt.DecodeParameters().GetParameter("Caller")?.ToLower()== "millelight" && prescriptionType?.ToLower() == "bianca";
                    using (Bitmap promemoria = ImageFromPrintBuffer(printBuffer, nre, TesseraSanitariaElettronica))
                    {
                        // On the QR-code path, FasciaC together with the "bitmap" file name makes
                        // print raise OnRtfPrint and save raise OnPrescriptionSave.
                        _renderPrescriptionType = isPrintableWithQRCodes ? RenderPrescriptionType.FasciaC : RenderPrescriptionType.Rossa;
                        _imgPdfFileName = isPrintableWithQRCodes ?"bitmap":string.Empty ;
                        if (isPrintableWithQRCodes)
                        {
                            // The drawn form is fitted onto a 595x842 page, saved as PNG and
                            // turned into a one-page PDF in _imgPdfArray, which keeps the
                            // displayed bitmap unchanged.
                            using (var ms = new System.IO.MemoryStream())
                            using (Bitmap a4 = ConvertToA4(promemoria))
                            {
                                a4.Save(ms, ImageFormat.Png);
                                List<byte[]> ls = new List<byte[]>() { ms.ToArray() };
                                var renderEngine = new PdfRenderEngine();
                                _imgPdfArray = renderEngine.ConvertImgToPdf(ls);
                            }
                        }
                        // Only the first two buttons depend on the QR-code path; every other
                        // button is turned off for print buffer renders.
                        ucPdfViewer1.EnableButtons(isPrintableWithQRCodes, isPrintableWithQRCodes, false, false, false, false, false);
                        ucPdfViewer1.setPdfImage(promemoria);
                    }
                    return;

                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns of each render path and the
                // null-row case.
                refreshing = false;
            }
        }
        /// <summary>
        /// Returns a new 595x842 white bitmap with the source scaled to fit and centered
        /// horizontally at the top; the caller owns both bitmaps and must dispose them.
        /// </summary>
        public static Bitmap ConvertToA4(Bitmap originalBitmap)
        {
            Bitmap a4Bitmap = new Bitmap(595, 842); // A4 size in pixels at 72 DPI

            using (Graphics g = Graphics.FromImage(a4Bitmap))
            {
                g.Clear(Color.White); // Set the background color to white
                // Calculate the scaling factor
                float scale = Math.Min((float)595 / originalBitmap.Width, (float)842 / originalBitmap.Height);

                // Scale the original bitmap
                int scaledWidth = (int)(originalBitmap.Width * scale);
                // Example: a 1000x1400 source gives scale min(0.595, 0.601) = 0.595, so it is
                // drawn at 595x833 with x = 0, leaving 9 white rows at the bottom; a smaller
                // source such as 300x400 is scaled up to 595x793.
                int scaledHeight = (int)(originalBitmap.Height * scale);

                // Center the image horizontally, aligned to the top
                int x = (595 - scaledWidth) / 2;
                int y = 0;

                // Draw the scaled bitmap on the A4 bitmap
                g.DrawImage(originalBitmap, x, y, scaledWidth, scaledHeight);
            }

            return a4Bitmap;
        }
        /// <summary>
        /// The result depends only on whether the current patient id is set; the arguments do not
        /// change it.
        /// </summary>
        bool IsMailButtonActive(string datasetVersion, string nre, string concessoSSN)
        {
            return !string.IsNullOrEmpty(_patientId);
        }


        /// <summary>
        /// For region "110", returns true when the registry value under HKLM contains "yes", either
        /// doctor has the "integrazione_marche" project and TipoImpegnativa is not "TER". In every
        /// other case it needs both the CupReservation and CupDocument parameters.
        /// </summary>
        static bool WithCupReservation(string parameters, string regionCode, List<string> progettiTitolare, List<string> progettiUtenteCorrente)
        {
            Dictionary<string, QueueParameter> keys = QueueParameterExtensionMethods.DecodeParameters(parameters);
            if (regionCode == "110")
            {
                bool abilita_test = false;
                // A missing key or an empty value leaves the region rule off, so only the generic
                // parameter check can enable CUP.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Elvetia-Teltaza\mw_gate"))
                {
                    string valAbilitaTest = null;
                    if (rk != null)
                    {
                        valAbilitaTest = (string)rk.GetValue("MARCHE_Attiva_Servizi_CUP");
                        if (!string.IsNullOrEmpty(valAbilitaTest))
                        {
                            abilita_test = valAbilitaTest.Contains("yes");
                        }
                    }
                }
                // TipoImpegnativa must be present in the parameters for region "110", otherwise
                // the dictionary indexer throws KeyNotFoundException.
                string TipoImpegnativa = keys["TipoImpegnativa"].Value;

                if ((progettiTitolare.Contains("integrazione_marche") || progettiUtenteCorrente.Contains("integrazione_marche")) && TipoImpegnativa != "TER" && abilita_test == true)
                {
                    return true;

                }

            }
            return keys.ContainsKey("CupReservation") && keys.ContainsKey("CupDocument");
        }

        /// <summary>
        /// Order of checks: a facsimile print turns SMS off; region "120" also requires the
        /// "integrazione_lazio" project for either doctor; then the regional property for the
        /// prescription type decides; for non-"TER" prescriptions a regional rule on the
        /// prescription codes can hide it.
        /// </summary>
        static bool IsSmsActive(string parameters, string regionCode, List<string> progettiTitolare, List<string> progettiUtenteCorrente)
        {
            Dictionary<string, QueueParameter> keys = QueueParameterExtensionMethods.DecodeParameters(parameters);
            // "true" is matched after trimming and ignoring case, so " TRUE " also disables SMS.
            if (QueueParameterExtensionMethods.GetParameter(keys, "Stampa_facsimile")?.Trim()?.ToLower() == "true")
            {

                return false;
            }

            if (regionCode == "120")
            {
                

                if (progettiTitolare.Contains("integrazione_lazio") || progettiUtenteCorrente.Contains("integrazione_lazio"))
                {
                    Tools.Nop();
                }
                else
                {
                    return false;
                }
            }
           

            // Read with the indexer, so a missing TipoImpegnativa throws KeyNotFoundException
            // instead of returning false.
            string TipoImpegnativa = keys["TipoImpegnativa"].Value;
            bool isSmsEnabled = false;
            if (TipoImpegnativa.Equals("TER"))
            {
                // A ConcessoSsn value of "false" selects the fascia C pharmaceutical property; any
                // other value selects the plain pharmaceutical one, and the property must equal
                // "yes" exactly.
                bool concessoSsnIsFalse = QueueParameterExtensionMethods.GetParameter(keys, "ConcessoSsn").Trim().ToLower() == "false";
                isSmsEnabled = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                    concessoSsnIsFalse ? "DEMAT_attiva_dematerializzata_fascia_c_farmaceutica_sms" : "DEMAT_attiva_dematerializzata_farmaceutica_sms", regionCode) == "yes";
            }
            else
            {
                isSmsEnabled = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate",
                "DEMAT_attiva_dematerializzata_specialistica_sms", regionCode) == "yes";


                if (isSmsEnabled)
                {
                    // Codes are quoted and comma-joined for the rule lookup. Example: codes A1 and
                    // B2 give "'A1','B2'"; an empty list gives an empty string.
                    List<string> codici_nomenclatori = GetPrescriptionCodeFromPublImpegnativa(parameters);
                    string args = string.Empty;
                    foreach (var item in codici_nomenclatori)
                    {
                        args += $"'{item}',";
                    }
                    args = args?.TrimEnd(',');

                    // A true NASCONDI_DEMAT_ACC rule for these codes hides SMS even though the
                    // regional property enables it.
                    isSmsEnabled = !DAO_BASE.RGRegole.get_opzione_rgregole_s("NASCONDI_DEMAT_ACC", "false", regionCode, string.Empty, "sms=true", args, string.Empty).StringToLogic();
                }

            }

            return isSmsEnabled;

        }
        /// <summary>
        /// Pulls the prescription codes from the base64 XML in the PublImpegnativa parameter,
        /// reading the accertamenti list if it has any nodes and otherwise the varie list. Any
        /// exception stops the parsing and returns the codes collected so far, so the result may be
        /// empty or partial.
        /// </summary>
        private static List<string> GetPrescriptionCodeFromPublImpegnativa(string dataExt)
        {
            List<string> retVal = new List<string>();
            try
            {
                string publ_impegnativa_b64 = QueueParameterExtensionMethods.GetParameter(QueueParameterExtensionMethods.DecodeParameters(dataExt), "PublImpegnativa");

                if (!string.IsNullOrEmpty(publ_impegnativa_b64))
                {
                    publ_impegnativa_b64 =
                        System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(publ_impegnativa_b64));
                    XmlDocument xml_impegnativa = new XmlDocument();
                    xml_impegnativa.LoadXml(publ_impegnativa_b64);
                    string nomeRadice = xml_impegnativa.DocumentElement.Name;

                    // The two lists are not merged: if the accertamenti list exists, the varie
                    // list is never read.
                    if (xml_impegnativa.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_accertamenti").Count > 0)
                    {
                        int occurrences = MilleUtils.GetOccurrences(xml_impegnativa, "//Publ_Impegnativa/Elenco_prescrizioni_accertamenti/PRESCRIZIONE_ACCERTAMENTO");

                        // XPath positions start at 1, so the loop runs from 1 up to and including
                        // the occurrence count.
                        for (int i = 1; i <= occurrences; i++)
                        {
                            string pCode = MilleUtils.GetValue(xml_impegnativa, "//Publ_Impegnativa/Elenco_prescrizioni_accertamenti/PRESCRIZIONE_ACCERTAMENTO[" + i.ToString() + "]/CODICE_PRESCRIZIONE/codice");
                            // Items without a code are skipped, so the result can be shorter than
                            // the occurrence count.
                            if (!string.IsNullOrEmpty(pCode))
                                retVal.Add(pCode);
                        }
                    }
                    else if (xml_impegnativa.SelectNodes("//Publ_Impegnativa/Elenco_prescrizioni_varie").Count > 0)
                    {
                        int occurrences = MilleUtils.GetOccurrences(xml_impegnativa, "//Publ_Impegnativa/Elenco_prescrizioni_varie/PRESCRIZIONE_VARIA");

                        for (int i = 1; i <= occurrences; i++)
                        {
                            string pCode = MilleUtils.GetValue(xml_impegnativa, "//Publ_Impegnativa/Elenco_prescrizioni_varie/PRESCRIZIONE_VARIA[" + i.ToString() + "]/CODICE_PRESCRIZIONE/codice");
                            if (!string.IsNullOrEmpty(pCode))
                                retVal.Add(pCode);
                        }
                    }

                }
            }
            catch (Exception ex)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Returns false for facsimile prints; otherwise "TER" prescriptions need the
        /// pharmaceutical NRE-only email property set to "yes" and all others the specialist one. A
        /// missing TipoImpegnativa makes the indexer throw.
        /// </summary>
        static bool IsMailNREActive(string parameters, string regionCode)
        {
            Dictionary<string, QueueParameter> keys = QueueParameterExtensionMethods.DecodeParameters(parameters);
            if (QueueParameterExtensionMethods.GetParameter(keys, "Stampa_facsimile")?.Trim()?.ToLower() == "true")
            {

                return false;
            }
            string TipoImpegnativa = keys["TipoImpegnativa"].Value;
            string farma = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_dematerializzata_farmaceutica_email_solo_nre", regionCode);
            string speciali = ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "DEMAT_attiva_dematerializzata_specialistica_email_solo_nre", regionCode);

            return ((TipoImpegnativa == "TER" && farma == "yes") || (TipoImpegnativa != "TER" && speciali == "yes"));

        }


        /// <summary>
        /// Draws a line-based print buffer onto a copy of the form bitmap, or onto a blank white
        /// page of the same size and pixel format when noBackgroundImage is true. All lines are
        /// parsed first and drawing happens afterwards. The caller owns the returned bitmap.
        /// </summary>
        internal static Bitmap ImageFromPrintBuffer(string printBuffer, bool nre, bool noBackgroundImage = false)
        {
            Bitmap bitmap = null;
            if (noBackgroundImage)
            {
                // Only the form's width, height and pixel format are used; the temporary copy is
                // disposed at once.
                using (var ricetta = new Bitmap(Resources.ricetta))
                {
                    bitmap = new Bitmap(ricetta.Width, ricetta.Height, ricetta.PixelFormat);
                    using (Graphics gs = Graphics.FromImage(bitmap))
                    {
                        using (var whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255)))
                        {
                            gs.FillRectangle(whiteBrush, 0, 0, ricetta.Width, ricetta.Height);
                        }
                    }
                }
            }
            else
                bitmap = new Bitmap(Resources.ricetta);



            // Fonts are indexed in the order of the FONT lines, and each TESTO line refers to one
            // of them by its zero-based position.
            List<Font> fonts = new List<Font>();

            List<Beans.Commons.PrintBufferText> printBufferTextList = new List<Beans.Commons.PrintBufferText>();

            using (StringReader reader = new StringReader(printBuffer))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Fields are separated by '|'. A FONT line carries a hex-encoded name at index
                    // 2, a size at 3 and a weight at 4; a TESTO line carries x, y, spacing and
                    // width at 1 to 4, the font index at 6 and hex-encoded text at 7. Other lines
                    // are ignored.
                    string[] elements = line.Split('|');

                    if (elements[0] == "FONT")
                    {
                        string fontName = elements[2].HexToString();
                        float fontSize = float.Parse(elements[3]);

                        FontStyle fontStyle = FontStyle.Regular;
                        // Weights above 400 are drawn bold and everything else regular, so 700 is
                        // bold and 400 is not.
                        if (int.Parse(elements[4]) > 400)
                            fontStyle = FontStyle.Bold;

                        if (fontName == "3 of 9 Barcode")
                            fontName = "Free 3 of 9";

                        // When the free barcode font is missing, the extended variant is used
                        // instead.
                        if ((fontName.ToLower() == "free 3 of 9") && !IsFontInstalled(fontName))
                            fontName = "Free 3 of 9 Extended";

                        // The absolute size is used, so a buffer size of -12 gives a 12-point
                        // font.
                        Font f = new Font(fontName, Math.Abs(fontSize), fontStyle);
                        fonts.Add(f);
                    }
                    else if (elements[0] == "TESTO")
                    {
                        Beans.Commons.PrintBufferText pb = new Beans.Commons.PrintBufferText();
                        pb.FontIndex = int.Parse(elements[6]);
                        pb.PointX = int.Parse(elements[1]);
                        pb.PointY = int.Parse(elements[2]);
                        pb.Testo = elements[7].HexToString();
                        pb.Spacing = int.Parse(elements[3]);
                        pb.Width = int.Parse(elements[4]);

                        printBufferTextList.Add(pb);
                    }
                }
            }

            // The brushes below and the NRE watermark font are created for drawing only.
            using (Graphics ricetta = Graphics.FromImage(bitmap))
            {
                SolidBrush black = new SolidBrush(Color.FromArgb(255, 0, 0, 0));
                SolidBrush grey = new SolidBrush(Color.FromArgb(40, 0, 0, 0));
                foreach (Beans.Commons.PrintBufferText pb in printBufferTextList)
                {
                    if (pb.Spacing == 0)
                    {
                        // A width of zero means the text is not fitted and is drawn at its font
                        // size, shifted by (+5, -30) from its position.
                        if (pb.Width == 0f)
                        {
                            ricetta.DrawString(pb.Testo, fonts[pb.FontIndex], black, new PointF(pb.PointX + 5, pb.PointY - 30));
                        }
                        else
                        {
                            SizeF textSize = ricetta.MeasureString(pb.Testo, fonts[pb.FontIndex]);

                            // The font shrinks in 0.5-point steps until the text fits the width.
                            // The smaller font replaces the shared list entry, so later texts with
                            // the same font index also use it.
                            while (textSize.Width > pb.Width)
                            {
                                var oldSize = fonts[pb.FontIndex].Size;
                                var newSize = oldSize - 0.5f;
                                Font newFont = new Font(fonts[pb.FontIndex].FontFamily, newSize, fonts[pb.FontIndex].Style);
                                fonts[pb.FontIndex] = newFont;
                                textSize = ricetta.MeasureString(pb.Testo, fonts[pb.FontIndex]);
                            }

                            ricetta.DrawString(pb.Testo, fonts[pb.FontIndex], black, new PointF(pb.PointX + 5, pb.PointY - 30));
                        }
                    }
                    else
                    {
                        // Spaced text is drawn one character at a time, starting at the same
                        // 5-pixel offset as unspaced text.
                        float x = 5;

                        for (int c = 0; c <= pb.Testo.Length - 1; c++)
                        {
                            ricetta.DrawString(pb.Testo[c].ToString(), fonts[pb.FontIndex], black, new PointF(pb.PointX + x, pb.PointY - 30));
                            // Each character moves x by Spacing / 25.4, so a spacing of 254 places
                            // characters 10 pixels apart.
                            x += (float)(pb.Spacing / 25.4);
                        }
                    }
                }

                // Drawn last, so the 250-point grey NRE text at alpha 40 lies over all the drawn
                // text.
                if (nre == true)
                {
                    ricetta.DrawString("NRE", new Font("Arial", 250), grey, new PointF(0, 100));
                }
            }

            return bitmap;
        }


        /// <summary>
        /// Turns RTF into a PDF and renders its first page at 150 DPI as a bitmap. Input that still
        /// starts with "RTF" is decoded once more before the conversion. A failure while rendering
        /// returns null.
        /// </summary>
        internal static Bitmap ImageFromRTF(string plainTextRtf)
        {
            plainTextRtf = plainTextRtf.StartsWith("RTF") ? RichTextBoxExtensions.DecodeFrom64(plainTextRtf.Substring(3)) : plainTextRtf;
            var pdfStream = MillePdf.Utils.RtfToPdfStream(plainTextRtf);
            byte[] pdfBytes = MillePdf.Utils.StreamToByteArray(pdfStream);

            System.Drawing.Image outImage = null;

            try
            {
                using (MillePDF.PdfRenderEngine pdfRen = new MillePDF.PdfRenderEngine())
                {
                    outImage = pdfRen.Render(pdfBytes, "", 150, MillePDF.PdfRenderImageFormat.Bmp,1);
                    return outImage as System.Drawing.Bitmap;
                }
            }
            catch
            {
            }
            return outImage as System.Drawing.Bitmap;

        }
        static bool IsFontInstalled(string fontName)
        {
            // GDI+ falls back to another family when the requested one is missing, so comparing
            // names ignoring case shows whether the font is installed.
            using (Font testFont = new Font(fontName, 8))
                return 0 == string.Compare(fontName, testFont.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Shows or hides the viewer toolbar, switching to the UI thread when needed; errors while
        /// setting it are ignored.
        /// </summary>
        internal void ShowToolBar(bool bShow)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() =>
                   ShowToolBar(bShow)));
                return;
            }
            try
            {
                ucPdfViewer1.tsPdfViewer.Visible = bShow;
            }
            catch
            { }
        }

        /// <summary>
        /// Returns the print stream key in lowercase when it is "bianca" or "rossa", and otherwise
        /// the value passed in; a null buffer, a buffer without "&lt;printStream&gt;" or a parse
        /// error also returns the value passed in.
        /// </summary>
        private string CheckDematType(QueueRow rowRicetta, string prescriptionType)
        {
            if (rowRicetta.PrintBuffer != null && rowRicetta.PrintBuffer.Contains("<printStream>"))
            {
                try
                {
                    KeyValuePair<string, string> prtInfo = Utility.GenericUtils.GetPrintStream(rowRicetta.PrintBuffer);
                    if (prtInfo.Key.ToLower() == "bianca" || prtInfo.Key.ToLower() == "rossa")
                    {
                        prescriptionType = prtInfo.Key.ToLower();
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return prescriptionType;
        }

        /// <summary>
        /// Renders page 1 at 150 DPI as PNG and returns the engine's PDF source bytes through
        /// pdfSource.
        /// </summary>
        private System.Drawing.Image _render_pdf_to_image(byte[] pdfData, out byte[] pdfSource)
        {
            // The engine is disposed before the image is returned, so pdfSource must be read
            // inside the using block.
            System.Drawing.Image image = null;
            pdfSource = null;
            using (MillePDF.PdfRenderEngine renderEngine = new MillePDF.PdfRenderEngine())
            {
                image = renderEngine.Render(pdfData, "", 150, MillePDF.PdfRenderImageFormat.Png,1);
                pdfSource = renderEngine.PdfSource;

            }

            int resolutionInDpi = 150; // DPI
            // 8.27 x 150 = 1240.5, truncated to 1240; an image 1754 pixels tall is cropped to its
            // top 877 rows, while one 1200 pixels tall is kept whole.
            int a4HeightInPixels = (int)(8.27 * resolutionInDpi);
            if (image.Height > a4HeightInPixels)
            {
                // Keep only the upper half of the image
                image = ImageProcessing.cropImage(image, new Rectangle(0, 0, image.Width, image.Height / 2));
            }



            return image;
        }





        /// <summary>
        /// Shows the CDA document behind the current row: the XML is transformed with the XSL named
        /// in the queue parameters and passed to a viewer created by reflection from the plugin
        /// directory.
        /// </summary>
        private void visualizzaCDA2ToolStripMenuItem_Click(object sender, EventArgs e)
        {

            Dictionary<string, QueueParameter> prescrizioneParameters = _rowRicetta.DataExt.DecodeParameters();
            string _xslFileName = prescrizioneParameters.GetParameter("XslPerVisualizzazioneCda");
            // When PublImpegnativa decodes to an empty string, the XML is taken from
            // PublImpegnativaPerAnteprimaPromemoria instead.
            string cdaXml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(prescrizioneParameters.GetParameter("PublImpegnativa")));         //Visualizza la CDA originale
            if (string.IsNullOrEmpty(cdaXml))
                cdaXml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(prescrizioneParameters.GetParameter("PublImpegnativaPerAnteprimaPromemoria")));  //Visualizza l'antepima dalla demat (accade se l'impegnativa non è stata firmata)
            // The variable holding the file name is replaced by the XSL text read from the XSLT
            // folder under the application base directory.
            _xslFileName = System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT"), _xslFileName));
            string pdsViewerInputXml = MilleUtils.TransformXml(cdaXml, _xslFileName);

            IPdsViewer pdsViewer;
            string assemblyName = "PDS.Viewer.dll";
            string assemblyPath = Path.Combine(GlobalsPds.PluginPathDir, assemblyName);
            // A missing plugin assembly throws here, outside the try block, so the exception
            // reaches the menu's click handling.
            if (!File.Exists(assemblyPath))
                throw new Exception($"Missing {assemblyName} file in working directory");
            var assembly = Assembly.LoadFile(assemblyPath);
            Type pdsViewerType = assembly.GetType("Elvetia.PDS.Framework.PdsViewer");

            try
            {
                // Creation or preview errors are ignored, and if the type does not implement
                // IPdsViewer nothing is shown.
                pdsViewer = Activator.CreateInstance(pdsViewerType) as IPdsViewer;
                if (pdsViewer != null)
                    pdsViewer.PdsPreview(pdsViewerInputXml, "PUGLIA", false, "", false, "", "", "");
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// Disposes the designer components container before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mnuVisionaXml = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.visualizzaCDA2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ucPdfViewer1 = new Elvetia.PDS.Framework.forms.ucPdfViewer();
            this.mnuVisionaXml.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuVisionaXml
            // 
            this.mnuVisionaXml.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.visualizzaCDA2ToolStripMenuItem});
            this.mnuVisionaXml.Name = "mnuVisionaXml";
            this.mnuVisionaXml.Size = new System.Drawing.Size(217, 26);
            // 
            // visualizzaCDA2ToolStripMenuItem
            // 
            this.visualizzaCDA2ToolStripMenuItem.Name = "visualizzaCDA2ToolStripMenuItem";
            this.visualizzaCDA2ToolStripMenuItem.Size = new System.Drawing.Size(216, 22);
            this.visualizzaCDA2ToolStripMenuItem.Text = "Visualizza documento CDA";
            this.visualizzaCDA2ToolStripMenuItem.Click += new System.EventHandler(this.visualizzaCDA2ToolStripMenuItem_Click);
            // 
            // ucPdfViewer1
            // 
            this.ucPdfViewer1.ContextMenuStrip = this.mnuVisionaXml;
            this.ucPdfViewer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ucPdfViewer1.Location = new System.Drawing.Point(0, 0);
            this.ucPdfViewer1.Name = "ucPdfViewer1";
            this.ucPdfViewer1.Size = new System.Drawing.Size(889, 651);
            this.ucPdfViewer1.TabIndex = 4;
            // 
            // ucRicettaAdv
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.ucPdfViewer1);
            this.DoubleBuffered = true;
            this.Name = "ucRicettaAdv";
            this.Size = new System.Drawing.Size(889, 651);
            this.mnuVisionaXml.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        public Elvetia.PDS.Framework.forms.ucPdfViewer ucPdfViewer1;
        private System.Windows.Forms.ContextMenuStrip mnuVisionaXml;
        private System.Windows.Forms.ToolStripMenuItem visualizzaCDA2ToolStripMenuItem;


    }
}
