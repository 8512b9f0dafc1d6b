/*
 * Gathers helper types used around the prescription form: event argument classes for prescription
 * lists, date ranges, chat messages and cloud queries; a dialog that lists users for picking one;
 * static utilities; and an HTTP helper. The dialog fills its list from user or figure lookups,
 * stores each row's user id as a string in the item Tag, and turns it back into an id on
 * double-click. Cloud counts go through MultiCountPrescriptionFromCloud, which builds a JSON
 * request with GetJsonConnectionParameters and sends it through BsRestApiCaller, which folds every
 * transport failure into an ErrorMessage reply. PdsHttHelper builds its URLs from the host, port
 * and scheme fixed at construction, and its PostData overloads tag each request with a
 * per-instance session cookie.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Net;

using Microsoft.Win32;

using log4net;

using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;

using Elvetia.PDS.Contract;
using Elvetia.PDS.BusinessLogic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Elvetia.PDS.Framework
{
	public partial class Ricetta : System.Windows.Forms.Form
	{
		private static ILog logger = LogManager.GetLogger(typeof(Ricetta));
        /// <summary>
        /// Static, so one GateParameters instance is shared by every Ricetta form in the process.
        /// </summary>
        private static GateParameters ricettaParams = new GateParameters();
        public delegate void SetPrinterEventHandler(string printerName);
		/// <summary>
		/// The remote server settings and credentials below are static, so a value set through one
		/// Ricetta instance is seen by all the others.
		/// </summary>
		private static string _SHTTP_RemoteServerIpAddress = "api.remote-server.example";
		private static string _SHTTP_RemoteServerPortNumber = "";
		private static bool _SHTTP_RemoteServerIsHttps = true;
		private static string _rrs_user = string.Empty;
		private static string _rrs_pwd = string.Empty;
		private static System.Net.WebProxy _proxy = null;

		private static int iPrescriptionsOnCloud = 0;
		private static int prescription_check_cycle = 10;
		/// <summary>
		/// Starts at 11, one past the cycle length of 10. Static field initializers run in textual
		/// order, so prescription_check_cycle already holds 10 when this is computed.
		/// </summary>
		private static int prescription_check_attempt = (prescription_check_cycle + 1);

		private static int maxThreads = 10;

		private const int PERIODO_INIT = 100;

		/// <summary>
		/// Has the shape of a Predicate&lt;Beans.User&gt;, so it can be passed to List.Find or
		/// FindAll to pick the user whose IdMw equals the form's SelectedID.
		/// </summary>
		private bool MatchesSelectedId(Beans.User u)
		{
			return u.IdMw == SelectedID;
		}
	}

    internal struct PrescriptionsDateSpam
    {
        /// <summary>
        /// Start date of prescription
        /// </summary>
        public DateTime Start;

        /// <summary>
        /// End date of prescription
        /// </summary>
        public DateTime End;

        public PrescriptionsDateSpam(DateTime start, DateTime end)
        {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Because this is a struct, calling UpdateStart on a copy changes only that copy. This
        /// includes a value read from a list indexer or a readonly field, and the stored value
        /// keeps its old Start.
        /// </summary>
        public void UpdateStart(DateTime start)
        {
            this.Start = start;
        }
    }

    public class CloudPrescriptions
    {
        public int New { get; set; }
        public int DPCM { get; set; }
        public int Processed { get; set; }
        public int Sended { get; set; }
        public int Deleted { get; set; }
        public int Notofication { get; set; }
        public int LocalFromSecretary { get; set; }
        /// <summary>
        /// Maps only four statuses onto counters. Any other status falls to default and is ignored,
        /// leaving every counter unchanged, and DPCM, Notofication and LocalFromSecretary are never
        /// touched here.
        /// </summary>
        public void SetValue(PrescriptionStatus status, int value)
        {
            switch (status)
            {
                case PrescriptionStatus.InWaitingRequest:
                    this.New = value;
                    break;
                case PrescriptionStatus.Sent:
                    this.Sended = value;
                    break;
                case PrescriptionStatus.Processed:
                    this.Processed = value;
                    break;
                case PrescriptionStatus.Deleted:
                    this.Deleted = value;
                    break;
                default:
                    break;
            }
        }
    }

	public class selectPrescriptionsArgs : EventArgs
    {
		private List<Beans.QueueRow> _prescriptions;

		private bool _showToolBar = true;

        /// <summary>
        /// A call with only the list binds to this constructor, because C# prefers the overload
        /// that needs no default argument. Both constructors leave ShowToolBar true unless told
        /// otherwise, and they store the list reference as given rather than copying it.
        /// </summary>
        public selectPrescriptionsArgs(List<Beans.QueueRow> prescriptions)
		{
			_prescriptions = prescriptions ;
		}

        public selectPrescriptionsArgs(List<Beans.QueueRow> prescriptions, bool showToolBar = true)
        {
            this._prescriptions = prescriptions;
			this._showToolBar = showToolBar;
        }

		public bool ShowToolBar
		{
			get { return _showToolBar;}
			set { _showToolBar = value;}
		}

		public List<Beans.QueueRow> Prescriptions
		{
			get
			{
				return _prescriptions ;
			}
		}
	}

	public class DateIntervalArgs : EventArgs
	{
        private DateTime _start, _end;
		private int _iDaySelected = 1;
        /// <summary>
        /// Stores the values as given; nothing checks that start precedes end or that daySelected
        /// falls in any range.
        /// </summary>
        public DateIntervalArgs(DateTime start, DateTime end, int daySelected)
        {
            _start = start;
            _end = end;
			_iDaySelected = daySelected;
        }

        public DateTime Start
		{
			get
			{
				return _start;
			}
		}
		public DateTime End
		{
			get
			{
				return _end;
			}
		}

		public int DaySelected
		{
			get
			{
				return _iDaySelected;
			}
		}
	}

	public class ChatMessageArgs : EventArgs
	{
		private Elvetia.PDS.Contract.ChatMessage _chatMessage;
		public ChatMessageArgs(Elvetia.PDS.Contract.ChatMessage chatMessage)
		{
			_chatMessage = chatMessage;
		}

		public Elvetia.PDS.Contract.ChatMessage Chat_Message
		{
			get { return _chatMessage; }
		}
	}

	public class prescriptionCloudArgs : EventArgs
	{
		private Beans.IdMwUser _userIdMw;
		private string _user_cf;
		private string _userName_rrs;
		private Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus _status;
		private List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus> _statusList;

		private string _prescriptions_stream;
		private int _prescriptionsCount;

		/// <summary>
		/// Single-status form: StatusList starts as an empty list, never null.
		/// </summary>
		public prescriptionCloudArgs(Beans.IdMwUser userIdMw, string userName_rrs, string user_cf, Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus status)
		{
			_userIdMw = userIdMw;
			_user_cf = user_cf;
			_userName_rrs = userName_rrs;
			_status = status;
			_statusList = new List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus>();
		}

		/// <summary>
		/// List form: Status keeps the enum's default (zero) value, and StatusList is whatever
		/// reference the caller passed, null included.
		/// </summary>
		public prescriptionCloudArgs(Beans.IdMwUser userIdMw, string userName_rrs, string user_cf, List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus> statusList)
		{
			_userIdMw = userIdMw;
			_user_cf = user_cf;
			_userName_rrs = userName_rrs;
			_statusList = statusList;
		}

		/// <summary>
		/// PrescriptionsCount and PrescriptionStream are the only settable members; everything else
		/// is fixed at construction.
		/// </summary>
		public int PrescriptionsCount
		{
			get
			{
				return _prescriptionsCount;
			}
			set
			{
				_prescriptionsCount = value;
			}
		}
		public string PrescriptionStream
		{
			get
			{
				return _prescriptions_stream;
			}
			set
			{
				_prescriptions_stream = value;
			}
		}

		public Beans.IdMwUser UserIdMw
		{
			get
			{
				return _userIdMw;
			}
		}

		public string User_cf
		{
			get
			{
				return _user_cf;
			}
		}

		public string User_rrs
		{
			get
			{
				return _userName_rrs;
			}
		}

		public Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus Status
		{
			get
			{
				return _status;
			}
		}

		public List<Eu.Teltaza.MilleCommons.Beans.PrescriptionStatus> StatusList
		{
			get
			{
				return _statusList;
			}
		}
	}

	/// <summary>
	/// The caller fills the list with CaricaUtenti or CaricaUtentiDaFigure, then reads SelectedID
	/// once a double-click has set DialogResult to OK.
	/// </summary>
	internal class SceltaUtente : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView lvwUtenti;
		private System.Windows.Forms.ColumnHeader Utente;
		private System.Windows.Forms.ColumnHeader Ruolo;
	    /// <summary>
	    /// When true, picking a row whose role column shows Segretaria first asks for confirmation.
	    /// </summary>
	    private bool isCloudActive;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		public SceltaUtente(bool isCloudActive)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            this.isCloudActive = isCloudActive;
        }

        public Beans.IdMwUser SelectedID { get; set; }

		/// <summary>
		/// Adds one row per user not in excludedID. A null or empty exclusion list adds every user,
		/// and each call appends to the rows already present.
		/// </summary>
		public void CaricaUtenti(List<Beans.User> users , 
            List<Beans.IdMwUser> excludedID)
              
		{
			foreach (Beans.User u in users)
			{
				// Exclusion is tested against the listed user's own IdMw, even when the row ends
				// up showing that user's substitute.
				if(excludedID == null || excludedID.Count == 0 || ! (excludedID.Contains(u.IdMw)) ) 
				{
					System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem() ;
					if(u.SostitutoAttualeIdMw != null)
					{
						// A DAO is opened and disposed for each substituted user, so a list with
						// many substitutes makes that many lookups.
						using(MilleBridge.Queue.AdoUserDao userDao = new MilleBridge.Queue.AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
						{
							Beans.IUser sost = userDao.FindById(u.SostitutoAttualeIdMw);
							// The row shows the substitute's name, role and id with the original
							// user's name in brackets. The cast throws InvalidCastException if
							// FindById returns an IUser that is not an IPdsUser.
							item.Text = ((Beans.IPdsUser)sost).Nome + " (Sost. di " + u.Nome + ")" ;
							item.SubItems.Add(sost.Tipo.ToString());
							item.Tag = sost.IdMw.IdStr ;
						}
					}
					else
					{
						item.Text = u.Nome ;
						item.SubItems.Add(u.Tipo.ToString());
						item.Tag = u.IdMw.IdStr ;
					}
				
					lvwUtenti.Items.Add(item);
				}
			}
		}

		/// <summary>
		/// Both DAOs are opened once and reused for every figure of the doctor. Rows are appended,
		/// and exclusion applies to the figure's user id.
		/// </summary>
		public void CaricaUtentiDaFigure(Beans.IdMwUser idMedico, 
            List<Beans.IdMwUser> excludedID)
		{
			//in caso di tipologie paziente o collaboratore verifico le figure assegnate al medico:
			using(MilleBridge.Queue.AdoFiguraDao figureDao = new MilleBridge.Queue.AdoFiguraDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
			{
				using(MilleBridge.Queue.AdoUserDao userDao = new MilleBridge.Queue.AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
				{
					foreach(Beans.Figura f in figureDao.getFigureFromMedico(idMedico))
					{
						// Only figures whose TipoUtente is PAZIENTE or Segretaria produce a row;
						// other types are skipped without a lookup.
						if(f.TipoUtente == TipoUtente.PAZIENTE || f.TipoUtente == TipoUtente.Segretaria)
						{
							
							Beans.User usr = userDao.FindById(f.CodiceUtente);
							Beans.User med = userDao.FindById(f.CodiceMedico);

							if (excludedID == null || excludedID.Count == 0 || !(excludedID.Contains(usr.IdMw)))
							{
								System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem();
								// Both branches set the same role and Tag; only the label differs,
								// noting the doctor's name when that doctor has a current
								// substitute.
								if (med.SostitutoAttualeIdMw != null)
								{
									item.Text = usr.Nome + " (Sost. di " + med.Nome + ")";
									item.SubItems.Add(usr.Tipo.ToString());
									item.Tag = usr.IdMw.IdStr;
								}
								else
								{
									item.Text = usr.Nome;
									item.SubItems.Add(usr.Tipo.ToString());
									item.Tag = usr.IdMw.IdStr;
								}
								lvwUtenti.Items.Add(item);
							}
						}
					}
				}
			}
		}

		private void listView1_DoubleClick(object sender, EventArgs e)
		{
			Beans.IdMwUser idUser = null;
			// The list has MultiSelect off, so this loop runs at most once. With nothing selected,
			// idUser stays null and SelectedID is set to null with DialogResult still OK.
			foreach(ListViewItem itemC in ((ListView) sender).SelectedItems)
			{
				if(this.isCloudActive)
				{
					// Column 1 holds the role text written by CaricaUtenti and
					// CaricaUtentiDaFigure, so this comparison depends on Tipo.ToString() matching
					// TipoUtente.Segretaria.ToString().
					if (itemC.SubItems[1].Text.Equals(TipoUtente.Segretaria.ToString()))
					{
						if (TopMostMessageBox.Show("Attivando questa sostituzione il medico selezionato non avrà la possibilità di gestire tramite i servizi Cloud le prescrizioni predisposte dal collaboratore." + Environment.NewLine + "Attivare la sostituzione?", "Attenzione: Restrizioni sulle prescrizioni per il sostituto", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
						{
							// Answering No returns before SelectedID or DialogResult are touched,
							// so the dialog stays open and the user can pick another row.
							return;
						}
					}
				}
				// Rebuilds the id from the IdStr string that the loading methods stored in Tag.
				idUser = Beans.IdMwUser.GetIdMw(itemC.Tag.ToString()) ;
				
			}
			
			// SelectedID is an auto-property set before Dispose, so the caller can still read it
			// from the form instance afterwards.
			this.SelectedID = idUser;
			this.DialogResult = DialogResult.OK;
			this.Dispose();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SceltaUtente));
			this.lvwUtenti = new System.Windows.Forms.ListView();
			this.Utente = new System.Windows.Forms.ColumnHeader();
			this.Ruolo = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// lvwUtenti
			// 
			this.lvwUtenti.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lvwUtenti.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.Utente,
            this.Ruolo});
			this.lvwUtenti.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lvwUtenti.Font = new System.Drawing.Font("Arial Rounded MT Bold", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lvwUtenti.FullRowSelect = true;
			this.lvwUtenti.GridLines = true;
			this.lvwUtenti.Location = new System.Drawing.Point(0, 0);
			this.lvwUtenti.MultiSelect = false;
			this.lvwUtenti.Name = "lvwUtenti";
			this.lvwUtenti.Size = new System.Drawing.Size(544, 269);
			this.lvwUtenti.TabIndex = 0;
			this.lvwUtenti.UseCompatibleStateImageBehavior = false;
			this.lvwUtenti.View = System.Windows.Forms.View.Details;
			this.lvwUtenti.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
			// 
			// Utente
			// 
			this.Utente.Text = "Utente";
			this.Utente.Width = 410;
			// 
			// Ruolo
			// 
			this.Ruolo.Text = "Ruolo";
			this.Ruolo.Width = 69;
			// 
			// SceltaUtente
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(544, 269);
			this.Controls.Add(this.lvwUtenti);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "SceltaUtente";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Selezione Medico";
			this.ResumeLayout(false);

		}
		#endregion
	}

	public static class Utils
	{
		/// <summary>
		/// Scales by the smaller of the two ratios so the aspect ratio is kept. For example,
		/// 400x200 into 100x100 gives ratios 0.25 and 0.5; 0.25 is used, giving 100x50. Images
		/// smaller than the box are enlarged.
		/// </summary>
		public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
		{
			double ratioX = (double)maxWidth / image.Width;
			double ratioY = (double)maxHeight / image.Height;
			double ratio = Math.Min(ratioX, ratioY);

			var newWidth = (int)(image.Width * ratio);
			var newHeight = (int)(image.Height * ratio);

			// The int casts truncate, so a 1000x1 image into 100x100 gives height 0 and the Bitmap
			// constructor throws ArgumentException. The new bitmap belongs to the caller, and the
			// source image is not disposed.
			var newImage = new Bitmap(newWidth, newHeight);
			using (var g = Graphics.FromImage(newImage))
			{
				g.DrawImage(image, 0, 0, newWidth, newHeight);
			}

			return newImage;
		}
		/// <summary>
		/// Calls the BackService REST API "GetPrescriptionMultiCount" procedure and returns a JSON string in the format:
		/// {
		///		0: value,
		///		2: value,
		///		3: value
		/// }
		/// </summary>
		public static string MultiCountPrescriptionFromCloud(string url, string user, string user_rrs, string user_cf, string status, string rrs_usr, string rrs_pwd, System.Net.WebProxy proxy)
		{
			// The BackEnd block carries only the two user identifiers; host, database, password
			// and port are sent empty or zero.
			JObject param = new JObject();
			param.Add("BackEnd", GetJsonConnectionParameters(true, user_rrs, user_cf, "", "", "", 0));
			param.Add("Status", status);
			param.Add("Codice", user);
			param.Add("Dataset", "0");
			// Joined as "user:password", which BsRestApiCaller turns into a Basic authorization
			// value.
			string auth = rrs_usr +  ":" +  rrs_pwd;
			// Uses a 5000 ms timeout; a timeout comes back as an ErrorMessage reply, not an
			// exception.
			string res = BsRestApiCaller(url, "GetPrescriptionMultiCount", param, auth, 5000, proxy);
            JToken errorMessage;
            // JObject.Parse throws if the reply is not a JSON object.
            if (JObject.Parse(res).TryGetValue("ErrorMessage", out errorMessage))
            {
                // Credential errors are matched case-insensitively by substring and are the only
                // errors raised to the caller.
                if (errorMessage.ToString().ToLower().Contains("password scaduta") || errorMessage.ToString().ToLower().Contains("password invalida") || errorMessage.ToString().ToLower().Contains("credenziali bloccate"))
                {
                    throw new Exception(errorMessage.ToString());
                }
                else if (!String.IsNullOrEmpty(errorMessage.ToString()))
                {
                    // Any other non-empty error is swapped for the success-shaped reply with every
                    // count set to "-1". An empty ErrorMessage leaves the raw reply unchanged.
                    res = "{0:\"-1\",2:\"-1\",3:\"-1\"}";
                }
            }
			return res;
		}

		internal static string BsRestApiCaller(string base_url, string funcName, JObject param, string auth, int timeout, System.Net.WebProxy proxy)
		{
			string tb_response = string.Empty;
			string apiURL = base_url + "/" + "bs/rest" + "/" + funcName + ".do";
			try
			{
				BReq bReq = new BReq();
				// Base64 of the UTF-8 bytes of "user:password", prefixed with "Basic ", as HTTP
				// Basic authentication defines.
				auth = "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(auth), Base64FormattingOptions.None);
				tb_response = bReq.HttpPost(apiURL, JsonConvert.SerializeObject(param), @"application/json", auth, null, timeout, proxy);
			}
			catch (Exception ex)
			{
				// Every failure, including timeouts, becomes a JSON object with ErrorMessage, so
				// this method never throws. The exception text is written as a JSON string, so a
				// message containing a double quote or a backslash still parses in the caller.
				tb_response = "{ErrorMessage:" + JsonConvert.ToString(ex.Message) + "}";
			}
			return tb_response;
		}
		/// <summary>
		/// Helper function to calculate JSon connection parameters
		/// </summary>
		internal static JObject GetJsonConnectionParameters(bool findOnMillenet, string userName, string CodiceFiscale,
			string hostName, string dbName, string UserPassword, int PortNumber)
		{
			// Builds the connection block with fixed key names; the server side reads these names,
			// so renaming a key changes the request.
			JObject param = new JObject();
			param.Add("FindOnMillenet", findOnMillenet);
			param.Add("UserName", userName);
			param.Add("CodiceFiscale", CodiceFiscale);
			param.Add("HostName", hostName);
			param.Add("DataBaseName", dbName);
			param.Add("UserPassword", UserPassword);
			param.Add("PortNumber", PortNumber);
			return param;
		}
		/// <summary>
		/// Returns true only when the registry value exists and is an affirmative word. Every
		/// failure to open or read the key gives false.
		/// </summary>
		internal static bool GestioneStudio_CollaboratoreStampaNonConcessi()
		{
			bool notConcession = false;
			String sNotConcession = String.Empty;

			RegistryKey oKey = null;
			// CONTROLLO ESISTENZA CHIAVE DI REGISTRO, SE NON C'È LA CREO
			try
			{
				// Opening HKLM for writing needs administrative rights; without them the open throws
				// and the result stays false.
				oKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Dedalus", true);
				// GetValue returns null for a missing value, so ToString throws here and the catch
				// creates it. If the key itself is missing, oKey is null, this line throws too and
				// the result stays false.
				sNotConcession = oKey.GetValue("GestioneStudio_CollaboratoreStampaNonConcessi").ToString();
				if (!String.IsNullOrEmpty(sNotConcession))
				{
					// This is a substring test against the pipe-joined list after lowering case.
					// "SI" becomes "si" and gives true, and so does any other value that appears
					// inside that text.
					notConcession = "yes|si|1|true".Contains(sNotConcession.ToLower());
				}
			}
			catch (Exception)
			{
				// Creates the value empty so later reads find it; an empty value leaves
				// notConcession false.
				if (oKey != null)
					oKey.SetValue("GestioneStudio_CollaboratoreStampaNonConcessi", "");
			}
			finally
			{
				// Runs on every path, including after the catch has written the value, so the
				// registry handle is always released.
				if (oKey != null)
					oKey.Close();
			}

			return notConcession;
		}

		internal static void PushIupMW(string idPaziente, string idImpegnativa, string iup, string nre, MillewinDataManager dataManager)
		{
			// Only the two ids are required; iup and nre pass through unchecked.
			if (string.IsNullOrEmpty(idPaziente)) throw new ArgumentNullException("idPaziente");
			if (string.IsNullOrEmpty(idImpegnativa)) throw new ArgumentNullException("idImpegnativa");
			try
			{
				// Ids already in uppercase hex are kept, and others are converted with
				// StringToHex. A lowercase id such as "0a1f" fails the check and is converted too.
				if (!VerifyHex(idPaziente))
				{
					idPaziente = idPaziente.StringToHex();
				}
				if (!VerifyHex(idImpegnativa))
				{
					idImpegnativa = idImpegnativa.StringToHex();
				}

				dataManager.Base.InserisciIupNre(idPaziente, idImpegnativa, iup, nre);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Built once and shared, this matches one or more uppercase hex digits, CR or LF, and
		/// nothing else. "0A1F" matches; "0a1f" and the empty string do not.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex hexPattern = new System.Text.RegularExpressions.Regex(
		  "^[0-9A-F\\r\\n]+$");
		/// <summary>
		/// Regex.Match throws ArgumentNullException for null input.
		/// </summary>
		public static bool VerifyHex(string hex)
		{
		    return hexPattern.Match(hex).Success;
		}
	}

	/// <summary>
	/// Returns Text from ToString, so a ComboBox with no DisplayMember shows Text while Value
	/// carries the payload.
	/// </summary>
	public class ComboboxItem
	{
		public string Text { get; set; }
		public object Value { get; set; }

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// The scheme, host and port are fixed at construction, and every URL is rebuilt from them on
	/// each call. Unlike BsRestApiCaller, these methods pass exceptions to the caller.
	/// </summary>
	public class PdsHttHelper: BReq
	{
		private bool _isHttps = false;
		private Int32 _port = 10100;
		private string _ipaddress = "127.0.0.1";
		/// <summary>
		/// A new Guid per instance, sent as the session cookie by every PostData overload, so all
		/// posts from one helper share a session.
		/// </summary>
		private Guid _userid = Guid.Empty;

        /// <summary>
        /// The trailing "?" leaves an empty query; the payload travels in the POST body.
        /// </summary>
        private const string _cmd_Func = "/bs/osm/Func.do?";

        public PdsHttHelper(string ipaddress, Int32 port, bool isHttps = false)
		{
			_userid = Guid.NewGuid();

			_ipaddress = ipaddress;
			_port = port;
			_isHttps = isHttps;
        }
		/// <summary>
		/// Calls a REST procedure of the server and returns its JSON response
		/// </summary>
		/// <returns></returns>
		public string RestApiCaller(string funcName, Newtonsoft.Json.Linq.JObject param)
		{
			string tb_response = string.Empty;
			string api = @"/bs/rest/";
			string baseUrl = _isHttps ? "https://" : "http://";
			baseUrl += _ipaddress;

			if (_port > 0)
			{
				baseUrl += ":";
				baseUrl += _port.ToString();
			}
			string url = baseUrl + api + funcName + ".do";
			try
			{
				// Sends no cookie and an empty authorization value, with a fixed 60000 ms timeout.
				tb_response = HttpPost(url, Newtonsoft.Json.JsonConvert.SerializeObject(param), @"application/json", "", null, 60000, null);
			}
			catch (System.TimeoutException tex)
			{
				throw tex;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return tb_response;
		}
		/// <summary>
		/// method is appended straight after host and port, so it must start with "/". Passing
		/// "/bs/osm/Func.do?" reproduces the two-argument overload.
		/// </summary>
		public string PostData(string method, string param, int timeout)
		{
			string response = string.Empty;
			try
			{
				string baseUrl = _isHttps ? "https://" : "http://";
				baseUrl += _ipaddress;
				if (_port > 0)
				{
					baseUrl += ":";
					baseUrl += _port.ToString();
				}

				baseUrl += method;

				// The cookie is rebuilt on every call from the same _userid, so its value never
				// changes for this instance.
				Cookie mySessionCookie = new Cookie("__tiny_sessid", _userid.ToString());

				response = HttpPost(baseUrl, param, @"application/json", "", mySessionCookie, timeout, null);
			}
			catch (System.TimeoutException tex)
			{
				throw tex;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return response;
		}
		/// <summary>
		/// Posts to the fixed Func endpoint with a caller-chosen timeout in milliseconds.
		/// </summary>
		public string PostData(string param, int timeout)
		{
			string response = string.Empty;
			try
			{
				string baseUrl = _isHttps ? "https://" : "http://";
				baseUrl += _ipaddress;
				if (_port > 0)
				{
					baseUrl += ":";
					baseUrl += _port.ToString();
				}
				baseUrl += _cmd_Func;

				Cookie mySessionCookie = new Cookie("__tiny_sessid", _userid.ToString());

				response = HttpPost(baseUrl, param, @"application/json", "", mySessionCookie, timeout, null);
			}
			catch (System.TimeoutException tex)
			{
				throw tex;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return response;
		}
		/// <summary>
		/// Same as the two-argument overload with the timeout fixed at 60000 ms.
		/// </summary>
		public string PostData(string param)
		{
			string response = string.Empty;
			try
			{
				string baseUrl = _isHttps ? "https://" : "http://";
				baseUrl += _ipaddress;
				if (_port > 0)
				{
					baseUrl += ":";
					baseUrl += _port.ToString();
				}
				baseUrl += _cmd_Func;

				Cookie mySessionCookie = new Cookie("__tiny_sessid", _userid.ToString());

				response = HttpPost(baseUrl, param, @"application/json", "", mySessionCookie, 60000, null);
			}
			catch (System.TimeoutException tex)
			{
				throw tex;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return response;
		}
	}
}
