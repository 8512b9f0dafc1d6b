/*
 * Builds the status text and print stream shown for a selected queue row, counts pending
 * prescriptions in the local queue and on the cloud, and handles the form's buttons, menu items
 * and lifecycle events. A selected row goes through _showPrescriptionRow. On the UI thread it asks
 * GetAnteprima for the preview text and _showPrescriptionRowPre for the info text and print
 * stream, then hands the result to ucRicettaAdv1. Cloud counts run in background_LoadFromCloud.
 * prescription_get_cloud starts it only every few calls unless forced, DoWork calls
 * CountPrescriptionsOnCloud, and RunWorkerCompleted writes the counts on
 * btn_presription_get_from_cloud and re-enables btn_aggiorna. The fields _cloudActive,
 * _rrs_user/_rrs_pwd, SelectedID, prescription_check_attempt and iPrescriptionsOnCloud are shared
 * across these paths, and some login errors clear the credentials and set _cloudActive to false.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Beans;
using Beans.Commons;
using DAO;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework.forms;
using Elvetia.PDS.Gate;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Queue;
using Elvetia.PDS.Framework;
using Newtonsoft.Json;
using log4net;
using log4net.Config;
using Utility;
using GenericExtensionMethods = Eu.Teltaza.MilleCommons.Beans.Beans.GenericExtensionMethods;
using Point = System.Drawing.Point;

#endregion

namespace Elvetia.PDS.Framework
{
	public partial class Ricetta : Form
	{
                /// <summary>
                /// Permette la selezione delle ricette in base al ruolo dell'utente corrente.
                /// </summary>
                private void seleziona_ricette(bool elaborate)
                {
                        // The role check is done here and passed on as a flag, together with the
                        // unchanged elaborate argument; ucPrescriprion1 does the actual selection.
                        bool is_segretaria = PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria;
                        ucPrescriprion1.SelectPrescriptions(elaborate, is_segretaria);
                }

                /// <summary>
                /// Restituisce il testo di anteprima.
                /// </summary>
                /// <param name="row">riga selezionata</param>
                private string GetAnteprima(QueueRow row)
                {
                        // Stays empty, and is returned as is, when the row's DataExt decodes to no
                        // parameter set.
                        string anteprima = string.Empty;

                        System.Collections.Generic.Dictionary<string, QueueParameter> parameters = row.DataExt.DecodeParameters();

			if (parameters != null)
			{
				// A preview already stored with the row under "Anteprima" is returned at once, so
				// no number string is generated and GetMemoPreview is not called for that row.
				var prev = parameters.GetParameter("Anteprima");
				if (!String.IsNullOrEmpty(prev))
				{
					return prev;
				}

				// Without a stored preview, the text is built by GetMemoPreview from the row, the
				// "Progetto" parameter and a string generated from the row's patient and
				// prescription ids.
				string nosologico = PdsFrmwk.DataManager.Base.GeneraPublImpegnativaString(row.PatientId, row.PrescriptionId);

				anteprima = Elvetia.PDS.Gate.Utils.GetMemoPreview(row, parameters.GetParameter("Progetto"), nosologico);
			}

			return anteprima;
		}

                /// <summary>
                /// Mostra l'eventuale annotazione associata ad una riga
                /// </summary>
                /// <param name="prescription">Riga del database</param>
		private void _showPrescriptionRow(QueueRow prescription)
		{
			try
			{
				// Invoke runs the body on the form's UI thread and waits for it, so this method
				// can be called from other threads; an exception inside the delegate comes back
				// through Invoke and is logged by the catch below.
				this.Invoke(new MethodInvoker(() =>
				{
					string info_nota = string.Empty;
					// The info box is cleared first, so a null row leaves it empty and returns
					// before ucRicettaAdv1 is updated.
					txt_info.Text = "";
					if (prescription == null)
						return;

					// GetAnteprima is evaluated for every row, although _showPrescriptionRowPre
					// reads it only on the paths that stream the preview instead of the print
					// buffer.
					var img_prev = _showPrescriptionRowPre(prescription, ref info_nota, PdsFrmwk.DataManager.Base.User.CodiceRegione, PdsFrmwk.DataManager.Base.User.Tipo, GetAnteprima(prescription));
					txt_info.Text = info_nota;
					ucRicettaAdv1.ShowPrescription(prescription, img_prev, PdsFrmwk.DataManager.Base.User.CodiceRegione);
				}));

			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
		}

		/// <summary>
		/// Fills infoText from the row's status, dataset version, Note, Info and print flags, then
		/// picks which text goes to GenericUtils.GetPrintStream and returns that result. A status
		/// not listed in the switch leaves infoText as the caller passed it. Besides the returned
		/// pair, a SAASPE row may get a new PrintBuffer written onto the passed object.
		/// </summary>
		public static KeyValuePair<string, string> _showPrescriptionRowPre(QueueRow prescription, ref string infoText,
			string codiceRegione, TipoUtente tipoUtente, string anteprima)
		{
			var parameters = prescription.DataExt.DecodeParameters();
			switch (prescription.Status)
			{
				case PrescriptionStatus.InWaitingRequest:
					// The null-conditional chain counts a missing parameter set or missing
					// "Servizio" key as not SAASPE, which gives the plain waiting text.
					infoText = (parameters?.GetParameter("Servizio")?.Equals("SAASPE") == true) ? "Cancellazione richiesta dal collaboratore: in attesa di invio" : "In attesa di invio.";
					break;
				case PrescriptionStatus.Sent:
					case PrescriptionStatus.Processed:
						// True only when the parameter, trimmed and lower-cased, equals "true": "
						// TRUE " gives true, while a missing value or "yes" gives false.
						bool stampa_facsimile = "true".Equals(parameters?.GetParameter("Stampa_facsimile")?.Trim()?.ToLower());
						// The branches are tried in order: note prefix first, then exact dataset
						// versions, then the "0." prefix, then the generic "2." case, then the
						// fallback. A "2.3" row whose Note has that prefix therefore takes this
						// first branch. Note and DataSetVersion must be non-null here, because
						// StartsWith is called on them directly.
						if (prescription.Note.StartsWith("<InvioPrescrittoRichiesta>"))
						{
							// Only a Sent 1.x row that the sender printed, with sender and
							// receiver different, gets the collaborator-workstation text.
							if (prescription.Status == PrescriptionStatus.Sent &&
							    prescription.DataSetVersion.StartsWith("1.") &&
							    prescription.SenderId != prescription.ReceiverId &&
							    prescription.PrintedBySender)
							{
								infoText = "STAMPATA SU POSTAZIONE COLLABORATORE";
							}
							else
							{
								// A Processed row that nobody has printed, viewed by a secretary,
								// waits for print and for sending to the doctor; every other row
								// in this branch just waits to be sent.
								if (prescription.Status == PrescriptionStatus.Processed &&
								    prescription.PrintedBySender == false &&
								    prescription.Printed == false &&
								    tipoUtente == TipoUtente.Segretaria)
								{
									infoText = "In attesa di stampa e invio al medico.";
								}
								else
								{
									infoText = "In attesa di invio.";
								}
							}
						}
						else if (prescription.DataSetVersion == "2.3")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								// The facsimile flag wins over Printed; otherwise Printed selects
								// between the email-sent text and the email-failed text.
								infoText = stampa_facsimile
									? "RICETTA NON DEMAT (regime di LP, fini assicurativi o a carico del paziente) INVIATA PER EMAIL"
									: prescription.Printed ? "DEMATERIALIZZATA ED INVIATA PER EMAIL" : "DEMATERIALIZZATA MA FALLITO INVIO PER EMAIL";
								// Info is lower-cased before the phrase is removed, so the
								// lowercase phrase matches any casing: "La prescrizione verrà
								// inviata allo studio X" leaves " x" after CRLF.
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
							}
							else
							{
								infoText = "In attesa di invio.";
							}
						}
						else if (prescription.DataSetVersion == "3.3")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								// Version 3.3 ignores the facsimile flag and uses only Printed to
								// choose between the sent text and the failed text.
								infoText = prescription.Printed
									? "RICETTA NON SSN INVIATA PER EMAIL"
									: "RICETTA NON SSN: FALLITO INVIO PER EMAIL";
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
							}
							else
							{
								infoText = "In attesa di invio.";
							}
						}
						else if (prescription.DataSetVersion == "2.7")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								// Same rule as 2.3, with texts that name the NRE sent by email.
								infoText = stampa_facsimile
									? "RICETTA NON DEMAT (regime di LP, fini assicurativi o a carico del paziente) INVIATA PER EMAIL"
									: prescription.Printed ? "DEMATERIALIZZATA ED INVIATO NRE PER EMAIL" : "DEMATERIALIZZATA MA FALLITO INVIO NRE PER EMAIL";
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
							}
							else
							{
								infoText = "In attesa di invio.";
							}
						}
						else if (prescription.DataSetVersion == "2.6")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								string testo_invio_mancato = "DEMATERIALIZZATA MA FALLITO INVIO PER SMS";
								// Only the region code "120" replaces the short failure text with
								// multi-line instructions; every other code keeps the short text.
								if (codiceRegione == "120")
								{
									testo_invio_mancato = "DEMATERIALIZZATA ma fallito invio NRE per SMS per credenziali errate o mancanti (Errore 401)." + Environment.NewLine + "Per inviare l'NRE per SMS procedere come segue:" + Environment.NewLine +
									                      "1. verificare le credenziali di accesso su Salute Lazio e inserire in Scambio dati -> Integrazione Lazio -> Strumenti -> Opzioni -> Imposta credenziali LAZIO" + Environment.NewLine + "2. selezionare la prescrizione in Gestione Studio e cliccare sull’icona SMS";
								}
								// The Info suffix is appended to either text, so the instructions
								// above are followed by the cleaned Info.
								infoText = prescription.Printed ? "DEMATERIALIZZATA ED INVIATA PER SMS" : testo_invio_mancato;
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
							}
							else
							{
								infoText = "In attesa di invio.";
							}
						}
						else if (prescription.DataSetVersion == "2.4")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								// Same choice as 2.3, with MILLEBOOK texts; the Info suffix is
								// added by the separate check below, which uses the same Processed
								// condition.
								infoText = stampa_facsimile
									? "RICETTA NON DEMAT (regime di LP, fini assicurativi o a carico del paziente) INVIATA SU MILLEBOOK"
									: prescription.Printed ? "DEMATERIALIZZATA ED INVIATA SU MILLEBOOK" : "DEMATERIALIZZATA MA FALLITO INVIO A MILLEBOOK";
							}
							else
							{
								infoText = "In attesa di invio.";
							}
							if (prescription.Status == PrescriptionStatus.Processed)
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
						}
						else if (prescription.DataSetVersion == "3.4")
						{
							if (prescription.Status == PrescriptionStatus.Processed)
							{
								// Version 3.4 has no facsimile case, and its Info suffix follows
								// the same separate Processed check as 2.4.
								infoText = prescription.Printed ? "RICETTA NON SSN INVIATA SU MILLEBOOK" : "RICETTA NON SSN: FALLITO INVIO A MILLEBOOK";
							}
							else
							{
								infoText = "In attesa di invio.";
							}
							if (prescription.Status == PrescriptionStatus.Processed)
								infoText += CRLF +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
						}
						else if (prescription.DataSetVersion.StartsWith("0."))
						{
							// For "0." versions, Sent and Processed are treated alike: Note alone,
							// or Note plus Info on a new line when the lower-cased Info contains
							// "nre mancanti".
							infoText = prescription.Info.ToLower().Contains("nre mancanti")
								? prescription.Note + Environment.NewLine + prescription.Info
								: prescription.Note;
						}
						else if (prescription.DataSetVersion.StartsWith("2.") && prescription.Printed == false &&
						         prescription.PrintedBySender == false && prescription.Status == PrescriptionStatus.Processed)
						{//ricetta in attesa di stampa o invio
							// Reached only by 2.x versions not matched above, while unprinted on
							// both sides and Processed. When Note contains "PROGETTO", the text
							// from its first occurrence to the end is appended: Note "abc PROGETTO
							// X" gives "In attesa di stampa - INVIATA AL PROGETTO X", then CRLF
							// and the cleaned Info.
							infoText = "In attesa di stampa";
							if (prescription.Note.Contains("PROGETTO"))
							{
								infoText += " - INVIATA AL " +
								            prescription.Note.Substring(prescription.Note.IndexOf("PROGETTO")) +
								            (string.IsNullOrEmpty(infoText) ? string.Empty : CRLF) +
								            prescription.Info.ToLower().Replace("la prescrizione verrà inviata allo studio",
									            string.Empty);
							}
						}
						else
						{
							// The CRLF separator is added only when infoText is non-empty, so an
							// empty Note yields just the cleaned Info.
							infoText = stampa_facsimile ? "RICETTA NON DEMAT (regime di LP, fini assicurativi o a carico del paziente) STAMPATA" : prescription.Note;
							if (prescription.Status == PrescriptionStatus.Processed)
								infoText += (string.IsNullOrEmpty(infoText) ? string.Empty : CRLF) +
								            prescription.Info.ToLower()
									            .Replace("la prescrizione verrà inviata allo studio", string.Empty);
						}

						break;
					case PrescriptionStatus.FailedTransmission:
						// A row refused by the regional service shows the service's message.
						infoText = prescription.Note;
						break;
					case PrescriptionStatus.Deleted:
						// An empty or null Note falls back to the fixed cancellation text.
						infoText = !string.IsNullOrEmpty(prescription.Note) ? prescription.Note : "Prescrizione Annullata.";
						break;
				}

				KeyValuePair<string, string> res = default(KeyValuePair<string, string>);

				// SAASPE rows go first, whatever their status. A row holding the placeholder
				// marker with a non-blank Iup borrows the PrintBuffer of the queue row found by
				// that NRE, and the passed row keeps it afterwards.
				if (parameters?.GetParameter("Servizio")?.Equals("SAASPE") == true)
				{
					// A DAO connection is opened for every SAASPE row and disposed by the using
					// block, even when no lookup is needed.
					using (var queueDao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
					{
						if (prescription.PrintBuffer.Equals("PLACE_HOLDER_SAASPE") &&
						    !string.IsNullOrWhiteSpace(prescription.Iup))
						{
							var q = queueDao.FindByNre(prescription.Iup);
							if (q != null)
							{
								prescription.PrintBuffer = q.PrintBuffer;
							}
						}

						// When the buffer is still blank or still the marker, because no row was
						// found or Iup was blank, the preview text is streamed instead.
						if (!string.IsNullOrWhiteSpace(prescription.PrintBuffer) &&
						    !prescription.PrintBuffer.Equals("PLACE_HOLDER_SAASPE"))
						{
							res = GenericUtils.GetPrintStream(prescription.PrintBuffer);
						}
						else
						{
							res = GenericUtils.GetPrintStream(anteprima);
						}
					}
				}
				else if (prescription.Status == PrescriptionStatus.Sent ||
				         prescription.Status == PrescriptionStatus.InWaitingRequest)
				{
					//chiamata MEMO
					if (prescription.DataSetVersion.StartsWith("2.") && !prescription.DataSetVersion.Equals("2.5"))
					{
						// Sent or waiting rows with a 2.x version other than 2.5 stream the
						// preview; all other versions, and every other status, stream the stored
						// PrintBuffer.
						res = GenericUtils.GetPrintStream(anteprima);
					}
					else
					{
						res = GenericUtils.GetPrintStream(prescription.PrintBuffer);
					}
				}
				else
				{
					//chiamata RDLC
					res = GenericUtils.GetPrintStream(prescription.PrintBuffer);
				}

				return res;
			}

		/// <summary>
		/// Returns the JSON from the PrescriptionStream that the MultiCountPrescriptionsFromCloud
		/// handler sets, invoked with a null sender. When the cloud isn't usable or no handler is
		/// attached, "{}" is returned, which the caller deserializes to an empty dictionary.
		/// </summary>
		private string MultiCountPrescriptionFromCloud(IdMwUser user, string user_rrs, string user_cf, List<PrescriptionStatus> status)
		{
			string res = "{}";
			// ottiene IP da parametri cloud
			string server_ip = CloudUtility.GetCloudUrl(
				_SHTTP_RemoteServerIsHttps,
				_SHTTP_RemoteServerIpAddress,
				_SHTTP_RemoteServerPortNumber);

			string filtro_status = string.Empty;
			foreach (PrescriptionStatus s in status)
			{
				filtro_status += ((int)s).ToString();
				filtro_status += ",";
			}
			if (filtro_status.Length > 0)
				filtro_status = filtro_status.Substring(0, filtro_status.Length - 1);

			User u = cmb_utenti.Items.Cast<User>().FirstOrDefault(usr => usr.IdMw == user);
			// The handler runs only when IsCloudUsable accepts the SSO flag, the combo user's
			// fiscal code and the stored RRS credentials.
			if (SyncTokenJWT.IsCloudUsable(isSSOActive, u.CodiceFiscale, _rrs_user, _rrs_pwd) &&
				MultiCountPrescriptionsFromCloud != null)
			{
				prescriptionCloudArgs args = new prescriptionCloudArgs(user, _rrs_user, user_cf, status);
				MultiCountPrescriptionsFromCloud.Invoke(null, args);
				res = args.PrescriptionStream;
			}

			return res;
		}

                /// <summary>
                /// Restituisce il numero di prescrizioni sul cloud di un utente per ciascuno degli stati indicati.
                /// </summary>
                /// <param name="status">Elenco degli stati della prescrizione</param>
                private CloudPrescriptions GetPrescriptionOnTheCloudByStatusList(IdMwUser mwId, IUser user, List<PrescriptionStatus> status)
                {
                        CloudPrescriptions cloud_res = new CloudPrescriptions();

			// The JSON maps each status's int value to its count.
			Dictionary<int, int> counts = JsonConvert.DeserializeObject<Dictionary<int, int>>(MultiCountPrescriptionFromCloud(mwId, user.RrsnetUsername, user.CodiceFiscale, status));

			foreach (PrescriptionStatus s in status)
			{
				// Only the requested statuses are read: extra keys are ignored, and a status
				// missing from the reply keeps the CloudPrescriptions default.
				if (counts.ContainsKey((int)s))
					cloud_res.SetValue(s, counts[(int)s]);
			}

			return cloud_res;
		}

		/// <summary>
		/// Conta le prescrizioni sul cloud
		/// </summary>
		/// <returns>conteggi per stato</returns>
                private CloudPrescriptions CountPrescriptionsOnCloud(IdMwUser user_id)
                {
                        // Returned even when the cloud call fails, still holding the defaults, so
                        // the worker always hands a CloudPrescriptions to RunWorkerCompleted.
                        CloudPrescriptions res = new CloudPrescriptions();

			try
			{
				// The user is read from the back-end by id string, to supply the RRS username and
				// fiscal code for the request.
				IUser u = new UserAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams()).GetUserFromId(user_id.IdStr);

				List<PrescriptionStatus> statuses = new List<PrescriptionStatus>();
				// Four statuses are requested in one call, and their counts are copied field by
				// field into res.
				statuses.Add(PrescriptionStatus.InWaitingRequest);
				statuses.Add(PrescriptionStatus.Processed);
				statuses.Add(PrescriptionStatus.Sent);
				statuses.Add(PrescriptionStatus.Deleted);

				CloudPrescriptions cloudStatuses = GetPrescriptionOnTheCloudByStatusList(user_id, u, statuses);

				res.New = cloudStatuses.New;
				res.Sended = cloudStatuses.Sended;
				res.Processed = cloudStatuses.Processed;
				res.Deleted = cloudStatuses.Deleted;
			}
			catch (Exception ex)
			{
				// pulizia credenziali per una prossima rilettura
				if (ex.Message.ToLower().Contains("password scaduta")
					|| ex.Message.ToLower().Contains("password invalida")
					|| ex.Message.ToLower().Contains("credenziali bloccate"))
				{
					// The match is on the lower-cased message, so casing doesn't matter. Only the
					// stored password is emptied, and the username stays saved.
					using (MilleDbStorage context = new MilleDbStorage(PdsFrmwk.BackEnd.CloneToDbConnectionParams()))
					{
						context.SetCredenzialiRRSNet(user_id.IdStr, _rrs_user, string.Empty);
					}
					_rrs_user = string.Empty;
					_rrs_pwd = string.Empty;
					// Clearing the in-memory credentials and _cloudActive makes _check_pendings
					// and _aggiorna skip cloud work afterwards; any other error is only logged.
					_cloudActive = false;
				}
				logger.Error(ex);
			}

			return res;
		}

		private void Ricetta_FormClosing(object sender, FormClosingEventArgs e)
		{
			// In viewer mode the form closes normally.
			if (isPrescriptionViewer)
			{
				return;
			}

			try
			{
				// Any close other than an Application.Exit call is cancelled and the window
				// minimized instead; only an exit call lets the form close, after pending
				// notifications are disabled.
				if (e.CloseReason != CloseReason.ApplicationExitCall)
				{
					e.Cancel = true;
					this.WindowState = FormWindowState.Minimized;
				}
				else
				{
					EnableNotifyPrescriptionsPending(false);
				}
			}
			catch (Exception exp)
			{
				logger.Error(exp);
			}
		}

		private void Ricetta_Shown(object sender, EventArgs e)
		{
			btn_cloudExplorer.Enabled = _cloudActive;
			btn_presription_get_from_cloud.Enabled = _cloudActive;
			// SSO counts as active only when the property is exactly "yes"; the comparison is
			// case-sensitive.
			isSSOActive = "yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForNation(string.Empty, "SSO_attiva"));

			if (_cloudActive)
			{
				// The cloud address is read before anything else. Credentials are loaded only
				// without SSO, because with SSO IsCloudUsable is given no stored password.
				CloudUtility.ReadCloudProperties(ref _SHTTP_RemoteServerIpAddress, ref _SHTTP_RemoteServerPortNumber, ref _SHTTP_RemoteServerIsHttps);
				if (!isSSOActive)
				{
					_loadCloudCredentialAtStartup();
				}
			}

			_adjust_control();

			List<IdMwUser> users = new List<IdMwUser>();
			users.Add(Beans.IdMwUser.GetIdMw("DEMO_3Q"));
			// carica in tendina i medici e ne imposta il fast search
			LoadUser(_load_lista_associati(), users);

			// Not forced, so at startup the cloud count starts only if prescription_check_attempt
			// already exceeds prescription_check_cycle.
			_check_pendings(false);
		}

		/// <summary>
		/// Overrides the timer period and the cloud check cycle from properties; an empty, missing
		/// or "0" value keeps the current field.
		/// </summary>
		private void ReadTimerFromProperties()
		{
			string str_svalue = null;
			str_svalue = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("",
				"GestioneStudio_Timer_secondi");

			if (!string.IsNullOrEmpty(str_svalue) && str_svalue != "0")
			{
				// Seconds become milliseconds: "30" gives 30000. Non-numeric text makes
				// Convert.ToInt32 throw a FormatException, which this method doesn't catch.
				_ping_period = Convert.ToInt32(str_svalue) * 1000;
			}

			str_svalue = ManagerProxy.getInstance().PropertiesManager.getResourceForNation(""
				, "CLOUD_IntervalliPerRecuperoPrescrizioni");
			if (!string.IsNullOrEmpty(str_svalue) && str_svalue != "0")
			{
				// The number of unforced prescription_get_cloud calls allowed between two
				// background cloud counts.
				prescription_check_cycle = Convert.ToInt32(str_svalue);
			}
		}

		private void _check_pendings(bool checkForced = false)
		{
			// The original color is restored after the catch, so the yellow marker is cleared even
			// when the check fails.
			Color cBack = btn_cloudExplorer.BackColor;
			if (_cloudActive)
			{
				btn_cloudExplorer.BackColor = Color.Yellow;
				btn_cloudExplorer.Refresh();
			}

			try
			{
				int prescrizioni_locali = 0;
				// Secretaries have no local count of their own; for other users it is the waiting
				// prescriptions addressed to them plus those they submitted themselves.
				if (PdsFrmwk.DataManager.Base.User.Tipo != TipoUtente.Segretaria)
				{
					prescrizioni_locali = prescription_get_local(PdsFrmwk.DataManager.Base.User.IdMw);
					prescrizioni_locali += prescription_get_local_selfsubmitted(PdsFrmwk.DataManager.Base.User.IdMw);
				}


				if (SelectedID != null && _cloudActive)
				{
					btn_cloudExplorer.Text = prescrizioni_locali.ToString();
				}

				if (_cloudActive)
				{
					prescription_get_cloud(this.SelectedID, checkForced);
				}
				// The list is reloaded with true only when it shows fewer rows than the local
				// pending count.
				if (ucPrescriprion1.PrescriptionsCount() < prescrizioni_locali && prescrizioni_locali > 0)
				{
					LoadAndShowPrescriptions(true);
				}
				else
				{
					LoadAndShowPrescriptions(false);
				}

				if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria && _cloudActive)
				{
					// iPrescriptionsOnCloud holds the Processed count from the last completed
					// background run, not from a run started in this call, since the worker
					// completes asynchronously.
					prescrizioni_locali += iPrescriptionsOnCloud;
					// Verifica se vi sono alert per prescrizioni cancellate
					_commonFeature.ManageDeletedPrescriptionNotifications(GetPrescriptionsDeletedFromDB(),
						_ping_period);
				}

				if (prescrizioni_locali > 0)
				{
					// A positive total flashes with the count; zero passes true and 0.
					Flash(false, prescrizioni_locali);
				}
				else
				{
					Flash(true, 0);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}

			btn_cloudExplorer.BackColor = cBack;
		}
		private void gestioneSostitutiToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The dialog is modal, so the substitution is reloaded only after it closes; a reload
			// failure is logged and not shown.
			var form = new GestioneUtenti(PdsFrmwk.DataManager.Base.User.IdMw);
			form.ShowDialog();

			/* ricarica dati sostituito */
			try
			{
				string filtroFigure = Pds.get_user_figure_info(PdsFrmwk.DataManager.Base.User.IdMw);
				PdsFrmwk.DataManager.Base.ReloadSubstitution(filtroFigure);
			}
			catch (Exception exception)
			{
				logger.Error(exception);
			}
		}
		private void stampantiToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ConfiguazioneStampanti cs = new ConfiguazioneStampanti(PdsFrmwk.DataManager.Base, false);
			// The printer configuration is re-read only when the dialog returns OK.
			if (cs.ShowDialog() == DialogResult.OK)
				PdsFrmwk.DataManager.Base.ForzaRiletturaConfigurazioneStampanti();
		}
		private void mnuStampaDiretta_Click(object sender, EventArgs e)
		{
			mnuStampaDiretta.Checked = !mnuStampaDiretta.Checked;
			PdsPreferences.Current.StampaDiretta = mnuStampaDiretta.Checked;
			PdsPreferences.Current.Save();
			// The global flag is copied from the saved preference, so it always matches the menu's
			// check mark.
			GlobalsPds.StampaDiretta = PdsPreferences.Current.StampaDiretta;
		}

		private void anteprimaInStampaDirettaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Each click switches the preview on or off, and the menu item's check mark follows.
			PdsPreferences.Current.PreviewStampaDiretta = !PdsPreferences.Current.PreviewStampaDiretta;
			PdsPreferences.Current.Save();
			if (sender is ToolStripMenuItem item)
				item.Checked = PdsPreferences.Current.PreviewStampaDiretta;
		}

		private void Ricetta_FormClosed(object sender, FormClosedEventArgs e)
		{
			base.Dispose();
		}

		private void minimizzaDuranteInvioToolStripMenuItem_Click(object sender, EventArgs e)
		{
			minimizzaDuranteInvioToolStripMenuItem.Checked = !minimizzaDuranteInvioToolStripMenuItem.Checked;
			PdsPreferences.Current.MinimizzaDuranteInvio = minimizzaDuranteInvioToolStripMenuItem.Checked;
			PdsPreferences.Current.Save();
		}

		private void eliminaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Deletion without asking for a reason; the handler below passes true for deletion
			// with a reason.
			EliminaPrescrizioni(false);
		}

		private void eliminaConMotivazioneToolStripMenuItem_Click(object sender, EventArgs e)
		{
			EliminaPrescrizioni(true);
		}

		private void PatientCurrentSet()
		{
			// With no current row nothing happens.
			QueueRow row = ucPrescriprion1.CurrentPrescription;
			if (row == null)
				return;

			//settaggio assistito
			string patient_id = row.PatientId;
			int patientIdLength = patient_id.Length;
			// A 22-character id is converted by StringToHex and upper-cased; ids of any other
			// length are passed as they are.
			if (patientIdLength == 22)
			{
				patient_id = patient_id.StringToHex().ToUpper();
			}

			try
			{
				// A return of 0 is treated as failure and thrown, so it is logged; on success the
				// first process found by that name, if any, is brought to the foreground.
				if (PdsFrmwk.DataManager.Base.SetCurrentPatient(patient_id) == 0)
				{
					throw new Exception("Errore SetCurrentPatient");
				}
				else
				{
					Process[] p = Process.GetProcessesByName("millewin");
					if (p.Length > 0)
					{
						WindowsHelper.SetForegroundWindow(p[0].MainWindowHandle);
					}
				}
			}
			catch (Exception exp)
			{
				logger.Error(exp);
			}
		}

		private async void btnStampa_Click(object sender, EventArgs e)
		{
			// The button and pending notifications stay off while the work runs on a thread-pool
			// thread; after each await the code resumes on the UI thread and can touch the
			// controls.
			btnStampa.Enabled = false;
			EnableNotifyPrescriptionsPending(false);
			if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
			{
				await Task.Run(() =>
				{
					_stampa_dpcm_dm_collaboratore();
				});
			}
			else
			{
				await Task.Run(() =>
				{
					_invia_ricette_selezionate();
				});
			}

			if (_cloudActive)
			{
				// The local count is shown for the selected doctor, or for the logged-in user when
				// none is selected.
				IdMwUser id = (SelectedID == null) ? PdsFrmwk.DataManager.Base.User.IdMw : SelectedID;
				btn_cloudExplorer.Text = prescription_get_local(id).ToString();
			}
			this.ucPrescriprion1.UncheckPrescriptions();

			EnableNotifyPrescriptionsPending(true);
			btnStampa.Enabled = true;
		}

		private void btn_assistito_Click(object sender, EventArgs e)
		{
			PatientCurrentSet();
		}

		private void btn_aggiorna_Click(object sender, EventArgs e)
		{
			//forzo l'aggiornamento
			_aggiorna();
		}

		private void _aggiorna()
		{
			// The wait cursor and the disabled button cover credential reload, cloud count start
			// and list reload.
			this.Cursor = Cursors.WaitCursor;
			btn_aggiorna.Enabled = false;

			if (_cloudActive)
			{
				if (!isSSOActive)
				{
					_loadCloudCredentialAtStartup();
				}

				//Se non è stato ancora selezionato dall'utente un paziente usa quello di default
				IdMwUser idToGetPrescription = SelectedID ?? PdsFrmwk.DataManager.Base.User.IdMw;
				// With no doctor selected the id is the logged-in user's, who may not be in the combo
				// (a collaborator never is); then the logged-in user is taken as he is.
				User u = cmb_utenti.Items.Cast<User>().FirstOrDefault(usr => usr.IdMw == idToGetPrescription) ?? PdsFrmwk.DataManager.Base.User;

				// When the cloud isn't usable, a warning is shown and _cloudActive is set to
				// false, so the counts are skipped; otherwise the local count is shown and a
				// forced cloud count starts.
				if (!SyncTokenJWT.IsCloudUsable(isSSOActive, u.CodiceFiscale, _rrs_user, _rrs_pwd))
				{
					TopMostMessageBox.Show("ATTENZIONE: verificare le credenziali inserite per l'accesso alle funzionalità cloud.", "Gestione Studio",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					_cloudActive = false;
				}
				else
				{
					btn_cloudExplorer.Text = prescription_get_local(idToGetPrescription).ToString();
					prescription_get_cloud(this.SelectedID, true);
				}

			}
			LoadAndShowPrescriptions(true);
			// While the background count runs, the button stays disabled until it completes; when
			// no count was started, it is enabled here.
			if (!_cloudActive || !background_LoadFromCloud.IsBusy)
				btn_aggiorna.Enabled = true;

			this.Cursor = Cursors.Default;
		}

		private void btn_seleziona_Click(object sender, EventArgs e)
		{
			toolStripStatusLabel1.Text = "Seleziona ricette........";
			this.Cursor = Cursors.WaitCursor;
			btn_seleziona.Enabled = false;

			// False is passed as elaborate.
			seleziona_ricette(false);

			btn_seleziona.Enabled = true;
			toolStripStatusLabel1.Text = "";
			this.Cursor = Cursors.Default;
		}

		private void chk_prescrNuove_CheckedChanged(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			// Each of the three filter checkboxes reloads the list with false.
			LoadAndShowPrescriptions(false);
			this.Cursor = Cursors.Default;
		}

		private void chk_prescrElaborate_CheckedChanged(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			LoadAndShowPrescriptions(false);
			this.Cursor = Cursors.Default;
		}

		private void chk_prescrCancellate_CheckedChanged(object sender, EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			LoadAndShowPrescriptions(false);
			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// Restituisce il numero di prescrizioni in attesa in locale
		/// </summary>
		/// <returns>Int32</returns>
		private int prescription_get_local(IdMwUser user_id)
		{
			// A fresh DAO is opened for each call and disposed on return; the count covers waiting
			// prescriptions whose receiver is user_id.
			int res = 0;
			using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
			{
				res = dao.GetWaitingPrescriptionFromReceiver(user_id);
			}
			return (res);
		}

		private int prescription_get_local_selfsubmitted(IdMwUser user_id)
		{
			int res = 0;
			using (AdoQueueDao dao = new AdoQueueDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
			{
				// Counts the waiting prescriptions that the user submitted to himself, using a
				// separate DAO connection.
				res = dao.GetWaitingPrescriptionsSelfSubmitted(user_id);
			}
			return (res);
		}

		/// <summary>
		/// Avvia in background il conteggio delle prescrizioni presenti sul cloud
		/// </summary>
		private void prescription_get_cloud(IdMwUser user_id, bool checkForced)
		{
			// Secretaries and nurses with no selected doctor skip the cloud count; other users
			// fall back to their own id.
			if (user_id == null && (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria ||
			                        PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Infermiere))
				return;
			if (user_id == null)
			{
				user_id = PdsFrmwk.DataManager.Base.User.IdMw;
			}

			if (checkForced)
			{
				// Pushes the counter past the cycle so that this call starts the count.
				prescription_check_attempt = prescription_check_cycle + 1;
			}
			logger.Info("prescription_get_cloud(" + user_id + ") called");

			try
			{
				// With cycle 3, after a run the counter is 0 and then 1; the following calls leave
				// 2, 3 and 4, and the next one runs, so one run in every cycle+1 calls. A busy
				// worker keeps the counter, so the next call tries again. The label and the yellow
				// color are set even when the worker is busy.
				if (prescription_check_attempt > prescription_check_cycle)
				{
					lblInvio.Text = "Controllo prescrizioni sul Cloud in corso.....";
					btn_presription_get_from_cloud.BackColor = Color.Yellow;
					btn_presription_get_from_cloud.Refresh();
					if (!background_LoadFromCloud.IsBusy)
					{
						background_LoadFromCloud.RunWorkerAsync(user_id);
						prescription_check_attempt = 0;
					}
				}
				prescription_check_attempt++;
			}
			catch (Exception exp)
			{
				logger.Error(exp);
				MessageBox.Show(exp.Message, "Prescriptions Inspector", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void background_LoadFromCloud_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread; the argument is the IdMwUser given to RunWorkerAsync, and
			// the result, possibly all defaults, goes to RunWorkerCompleted.
			IdMwUser user_id = (IdMwUser)e.Argument;
			e.Result = CountPrescriptionsOnCloud(user_id);
		}
		private void background_LoadFromCloud_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// eaccezione verficatasi
				logger.Error(e.Error);
			}
			else if (!e.Cancelled)
			{
				// operazione completata
				CloudPrescriptions cloudPrescriptions = (CloudPrescriptions)e.Result;
				// The text reads "waiting+sent - processed - deleted": New 2, Sended 1, Processed
				// 5, Deleted 0 gives "3 - 5 - 0  ".
				string statusOnCloud = "";
				statusOnCloud = statusOnCloud + (cloudPrescriptions.New + cloudPrescriptions.Sended).ToString() + " - ";
				statusOnCloud = statusOnCloud + cloudPrescriptions.Processed.ToString() + " - ";
				iPrescriptionsOnCloud = cloudPrescriptions.Processed;
				statusOnCloud = statusOnCloud + cloudPrescriptions.Deleted.ToString() + "  ";
				btn_presription_get_from_cloud.Text = statusOnCloud;
				lblInvio.Text = "Ultimo aggiornamento dal Cloud avvenuto alle ore: " + DateTime.Now.ToShortTimeString();
			}

			// Restored on every outcome, including errors, and re-enables btn_aggiorna, which
			// _aggiorna leaves disabled while the worker is busy.
			btn_presription_get_from_cloud.BackColor = SystemColors.Control;
			btn_aggiorna.Enabled = true;
		}
	}
}
