/*
 * Part of the Ricetta form that sends a doctor's queued prescriptions to the cloud, filters the
 * prescription list by date range, patient and doctor, keeps the print preferences for
 * dematerialised prescriptions, and emails selected specialist prescriptions as a barcode PDF. The
 * handlers share form state: the date range in _pdSpam, the patient filter in
 * _selected_patient_id, the chosen doctor in SelectedID, and the cloud flag and credentials in
 * _cloudActive, _rrs_user and _rrs_pwd. Most of them end by calling LoadAndShowPrescriptions.
 * Loading and sending run between EnableNotifyPrescriptionsPending(false) and
 * EnableNotifyPrescriptionsPending(true), so pending-prescription notifications stay paused while
 * the list or the queue changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Beans;
using Beans.Commons;
using DAO.Millewin;
using Elvetia.PDS.Contract;
using Elvetia.PDS.Framework.forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Queue;

namespace Elvetia.PDS.Framework
{
	public partial class Ricetta : Form
	{
		/// <summary>
		/// Sends the chosen doctor's prescriptions to the cloud. The checks run in this order: a
		/// secretary with no doctor selected, credentials, cloud usability, and a running RRS sync.
		/// Each failed check returns before notifications are paused, so nothing has to be restored
		/// on those paths.
		/// </summary>
		private void btn_cloudExplorer_Click(object sender, EventArgs e)
		{
			IdMwUser idMwUser = null;
			if (SelectedID == null && PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
			{
				return;
			}
			this.disableButtonsWithTimer();
			// Without SSO, the RRS credentials used by IsCloudUsable are read for the logged-in
			// user, not for the selected doctor, and are kept in _rrs_user and _rrs_pwd for later
			// handlers.
			if (!this.isSSOActive)
			{
				using (MilleDbStorage milleDbStorage = new MilleDbStorage(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
				{
					milleDbStorage.GetCredenzialiRRSNet(PdsFrmwk.DataManager.Base.User.IdMw.IdStr, ref _rrs_user, ref _rrs_pwd);
				}
			}
			// An explicit selection wins; otherwise the logged-in user's own id is used.
			idMwUser = SelectedID ?? PdsFrmwk.DataManager.Base.User.IdMw;
			// The doctor is looked up in the combo items. If the id is not in the list, selectedUser is
			// null and the next line throws before the try block.
			User selectedUser = cmb_utenti.Items.Cast<User>().FirstOrDefault(u => u.IdMw == idMwUser);
			if (!Utility.SyncTokenJWT.IsCloudUsable(this.isSSOActive, selectedUser.CodiceFiscale, _rrs_user, _rrs_pwd))
			{
				TopMostMessageBox.Show("ATTENZIONE: verificare le credenziali inserite per l'accesso alle funzionalità cloud.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				// Clearing _cloudActive tells the other handlers that the cloud is not usable with
				// the current credentials.
				_cloudActive = false;
				return;
			}
			if (PdsFrmwk.DataManager.Base.IsRrsSyncInProgress())
			{
				MessageBox.Show(this, "ATTENZIONE Impossibile inviare/recuperare informazioni da cloud Elvetia sino al termine della sincronizzazione dati avviata dal medico.\r\n Riprovare in un secondo momento", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			// From here the finally block below restores the ping timer, the cursor and
			// notifications, including when the user declines the substitute dialog and the method
			// returns inside the try.
			this.EnableNotifyPrescriptionsPending(false);
			this.Cursor = Cursors.WaitCursor;
			try
			{
				btn_cloudExplorer.Enabled = false;
				IUser userFromId = new UserAdapter(PdsFrmwk.BackEnd.CloneToDbConnectionParams()).GetUserFromId(idMwUser.IdStr);
				try
				{
					// A substitute's queued prescriptions are moved to the titular doctor of each
					// patient before sending, and the substitution is cleared.
					if (userFromId.Tipo == TipoUtente.Sostituto)
					{
						if (MessageBox.Show("Per poter inviare le prescrizioni al cloud al medico sostituto, occorre disattivare la sostituzione da Gestione Firmatari." + Environment.NewLine + "Successivamente sarà necessario selezionare ciascun titolare dalla lista dei medici presente in questa maschera e procedere con l invio delle prescrizioni al cloud." + Environment.NewLine + "Vuoi procedere adesso alla disattivazione?", "Gestione Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
						{
							return;
						}
						using (MilleDbStorage milleDbStorage = new MilleDbStorage(PdsFrmwk.BackEnd.CloneToDbConnectionParams()))
						{
							// The storage returns JSON whose "app_queue" property is itself a
							// string. It is cast to string and deserialized a second time to get
							// the queue rows.
							List<app_queue> list = JsonConvert.DeserializeObject<List<app_queue>>((string)JObject.Parse(milleDbStorage.GetPrescriptions(userFromId.IdMw.IdStr, "0", 0, false, 2, "0"))["app_queue"]);
							foreach (app_queue item in list)
							{
								List<pazienti_nos02> patientsInfoFromIdentifiers = milleDbStorage.LoadPatientsInfoFromIdentifiers(new List<string>
								{
									new IdMwPatient(item.patient_id).IdStr
								});
								// A row whose patient is not found is skipped, so it keeps its
								// original receiver and signer.
								if (patientsInfoFromIdentifiers.Count <= 0)
								{
									continue;
								}
								using (AdoUserDao adoUserDao = new AdoUserDao(PdsFrmwk.BackEnd.CloneToDbConnectionParams()))
								{
									// The patient's titular doctor (pa_medi) loses the current
									// substitute and is saved, then the logged-in user's
									// substitution state is reloaded. This runs once per queue
									// row, so the same doctor can be saved several times. A failed
									// reload is only logged.
									User medico = adoUserDao.FindById(new IdMwUser(patientsInfoFromIdentifiers[0].pa_medi));
									medico.SostitutoAttualeIdMw = null;
									adoUserDao.SaveOrUpdateFromMW(medico, false);
									try
									{
										string user_figure_info = Pds.get_user_figure_info(PdsFrmwk.DataManager.Base.User.IdMw);
										PdsFrmwk.DataManager.Base.ReloadSubstitution(user_figure_info);
									}
									catch (Exception exception)
									{
										logger.Error(exception);
									}
								}
								// The receiver and the signer parameter inside data_ext both point
								// to the titular doctor. The parameter is removed first so the new
								// id replaces the old signer.
								item.receiver_id = new IdMwUser(patientsInfoFromIdentifiers[0].pa_medi).IdStr;
								Dictionary<string, QueueParameter> parameters = item.data_ext.DecodeParameters();
								parameters.Remove("IdFirmatarioPrescrizioneMw");
								parameters.AddParameter("IdFirmatarioPrescrizioneMw", new IdMwUser(patientsInfoFromIdentifiers[0].pa_medi).IdStr);
								item.data_ext = parameters.EncodeParameters();
							}
							// The whole modified list is saved as one bean in a single SaveBeans
							// call.
							List<object> beans = new List<object>();
							beans.Add(list);
							milleDbStorage.SaveBeans(beans, DateTime.Now, false);
						}
					}
				}
				catch (Exception ex)
				{
					// A failure in the substitute step is only logged, and the send below still
					// runs for idMwUser.
					logger.Error("Errore nella gestione delle prescrizioni da inviare al cloud per il sostituto: " + idMwUser.IdStr + " - " + userFromId.Cognome + " " + userFromId.Nome);
					logger.Error(ex);
				}
				// The send is raised only when a handler is attached. It carries the user's id,
				// RRS username and fiscal code, with status Sent, and is followed by a pending
				// check.
				if (SendPrescriptionsToCloud != null)
				{
					SendPrescriptionsToCloud(null, new prescriptionCloudArgs(idMwUser, userFromId.RrsnetUsername, userFromId.CodiceFiscale, PrescriptionStatus.Sent));
					_check_pendings(true);
				}
				LoadAndShowPrescriptions(forceRefresh: true);
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			finally
			{
				// After every attempt that reaches the try, the ping timer is set to 10000 ms,
				// which is 10 seconds.
				ping_timer.Interval = 10000;
				this.Cursor = Cursors.Default;
				EnableNotifyPrescriptionsPending(enable: true);
			}
		}

		/// <summary>
		/// Keeps a single calendar window. Its Left is the form's X minus the calendar width,
		/// clamped at 0. For example, X=600 with width 250 gives 350, and X=100 gives 0.
		/// </summary>
		private void _show_MonthCalendar()
		{
			if (_pdsMonthCalendar == null)
			{
				_pdsMonthCalendar = new Elvetia.PDS.Framework.forms.PdsMonthCalendar(_pdSpam.Start, _pdSpam.End);
				_pdsMonthCalendar.Left = ((base.Location.X - _pdsMonthCalendar.Size.Width < 0) ? 0 : (base.Location.X - _pdsMonthCalendar.Size.Width));
				_pdsMonthCalendar.OnSetDateInterval += _pdsMonthCalendar_OnSetDateInterval;
				_pdsMonthCalendar.OnUndoDateInterval += _pdsMonthCalendar_OnUndoDateInterval;
				_pdsMonthCalendar.OnCloseForm += _pdsMonthCalendar_OnCloseForm;
				_pdsMonthCalendar.Show();
			}
			else
			{
				_pdsMonthCalendar.BringToFront();
			}
		}

		/// <summary>
		/// Dropping the reference lets the next _show_MonthCalendar call build a new window.
		/// </summary>
		private void _pdsMonthCalendar_OnCloseForm(object sender, EventHandler e)
		{
			if (_pdsMonthCalendar != null)
			{
				_pdsMonthCalendar.CloseForm();
			}
			_pdsMonthCalendar = null;
		}

		/// <summary>
		/// Undo resets the range to today only, with start and end both at today's midnight, and
		/// reloads with forceRefresh.
		/// </summary>
		private void _pdsMonthCalendar_OnUndoDateInterval(object sender, EventHandler e)
		{
			DateTime now = DateTime.Now.Date;
			_pdSpam = new PrescriptionsDateSpam(now, now);
			btn_DataPicker.TextAlign = ContentAlignment.MiddleCenter;
			btn_DataPicker.Text = now.ToShortDateString();
			Cursor = Cursors.WaitCursor;
			LoadAndShowPrescriptions(forceRefresh: true);
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// A one-day range shows a single centred date. A longer range shows both dates in
		/// brackets, right-aligned.
		/// </summary>
		private void _pdsMonthCalendar_OnSetDateInterval(object sender, DateIntervalArgs e)
		{
			_pdSpam = new PrescriptionsDateSpam(e.Start, e.End);
			if (_pdSpam.Start.Date.Equals(_pdSpam.End.Date))
			{
				btn_DataPicker.TextAlign = ContentAlignment.MiddleCenter;
				btn_DataPicker.Text = _pdSpam.Start.ToShortDateString();
			}
			else
			{
				btn_DataPicker.TextAlign = ContentAlignment.MiddleRight;
				btn_DataPicker.Text = "[" + _pdSpam.Start.ToShortDateString() + "] [" + _pdSpam.End.ToShortDateString() + "]";
			}
			Cursor = Cursors.WaitCursor;
			LoadAndShowPrescriptions(forceRefresh: true);
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// Keeps a single patient-search window, placed left of the form with the same clamp to 0
		/// and aligned with the form's top.
		/// </summary>
		private void _find_patients()
		{
			if (_FP == null)
			{
				_FP = new FindPatient();
				_FP.Left = ((base.Location.X - _FP.Size.Width < 0) ? 0 : (base.Location.X - _FP.Size.Width));
				_FP.Top = base.Top;
				_FP.OnSelectPatient += _FP_OnSelectPatient;
				_FP.OnCloseForm += _FP_OnCloseForm;
				_FP.Show();
			}
			else
			{
				_FP.BringToFront();
			}
		}

		private void cercaPazienteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			_find_patients();
		}

		private void _FP_OnCloseForm(object sender, EventHandler e)
		{
			if (_FP != null)
			{
				_FP.CloseForm();
			}
			_FP = null;
		}

		private void _FP_OnSelectPatient(object sender, SelectedGridItemChangedEventArgs e)
		{
			try
			{
				// The chosen patient becomes the filter and the window title. The reload does not
				// force a refresh.
				_selected_patient_id = _FP.SelectedID;
				Text = _getWndTitle(_selected_patient_id);
				LoadAndShowPrescriptions();
			}
			catch
			{
			}
		}

		private void contextMenuCercaPaziente_Opening(object sender, CancelEventArgs e)
		{
			// Printing the selected reminders is offered only while at least one prescription is
			// checked.
			stampaPromeoriaSelezionatitoolStripMenuItem.Visible = ucPrescriprion1.SelectedPrescriptions().Count > 0;
		}

		private void eliminaFiltroPazienteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Clears the patient filter and the menu check, rebuilds the title without a patient,
			// and reloads.
			attivaFiltroPazienteToolStripMenuItem.Checked = false;
			_patientMw_filter_enabled = false;
			_selected_patient_id = null;
			Text = _wndTitle;
			Text = _getWndTitle(_selected_patient_id);
			LoadAndShowPrescriptions();
		}

		private void nupd_previusTime_ValueChanged(object sender, EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			LoadAndShowPrescriptions();
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// In normal mode the list is loaded for the current range. In viewer mode the rows in
		/// prescriptionViewerRows are rendered only once: if the control already holds
		/// prescriptions, the method returns, so forceRefresh has no effect there. The first row is
		/// then opened.
		/// </summary>
		public void LoadAndShowPrescriptions(bool forceRefresh = false)
		{
			if (!isPrescriptionViewer)
			{
				LoadAndShowPrescriptionCore(forceRefresh);
			}
			else
			{
				if (ucPrescriprion1.PrescriptionsCount() > 0)
				{
					return;
				}
				ucPrescriprion1.RenderPrescriptions(prescriptionViewerRows.ToList(), false, true);
				if (prescriptionViewerRows.Count > 0)
				{
					ucPrescriprion1.ShowPrescription(prescriptionViewerRows[0].Id);
				}
			}
		}

		private void LoadAndShowPrescriptionCore(bool forceRefresh)
		{
			// The range is read from _pdSpam once, before loading, so both ends come from the same
			// range.
			DateTime start = _pdSpam.Start;
			DateTime end = _pdSpam.End;
			try
			{
				EnableNotifyPrescriptionsPending(enable: false);
				LoadPrescriptionListview(forceRefresh, start, end);
			}
			catch (Exception)
			{
			}
			finally
			{
				EnableNotifyPrescriptionsPending(enable: true);
			}
		}

		/// <summary>
		/// The three print menu items act as a radio group. Clicking an unchecked item checks it,
		/// unchecks the other two and saves. Clicking the item that is already checked does
		/// nothing, so one option always stays on.
		/// </summary>
		private void NoPrintSecretaryDematPrescriptions_Click(object sender, EventArgs e)
		{
			if (!mnuNoPrintSecretaryDematPrescriptions.Checked)
			{
				mnuNoPrintSecretaryDematPrescriptions.Checked = !mnuNoPrintSecretaryDematPrescriptions.Checked;
				if (mnuNoPrintSecretaryDematPrescriptions.Checked)
				{
					mnuPrintDemaAfter.Checked = false;
					mnuPrintDemaDuring.Checked = false;
				}
				_save_print_preferences();
			}
		}

		private void mnuPrintDemaDuring_Click(object sender, EventArgs e)
		{
			if (!mnuPrintDemaDuring.Checked)
			{
				mnuPrintDemaDuring.Checked = !mnuPrintDemaDuring.Checked;
				if (mnuPrintDemaDuring.Checked)
				{
					mnuNoPrintSecretaryDematPrescriptions.Checked = false;
					mnuPrintDemaAfter.Checked = false;
				}
				_save_print_preferences();
			}
		}

		private void mnuPrintDemaAfter_Click(object sender, EventArgs e)
		{
			if (!mnuPrintDemaAfter.Checked)
			{
				mnuPrintDemaAfter.Checked = !mnuPrintDemaAfter.Checked;
				if (mnuPrintDemaAfter.Checked)
				{
					mnuPrintDemaDuring.Checked = false;
					mnuNoPrintSecretaryDematPrescriptions.Checked = false;
				}
				_save_print_preferences();
			}
		}

		/// <summary>
		/// Persists the three flags exactly as the menu items show them, then saves the
		/// preferences.
		/// </summary>
		private void _save_print_preferences()
		{
			PdsPreferences.Current.NoPrintSecretaryDematPrescriptions = mnuNoPrintSecretaryDematPrescriptions.Checked;
			PdsPreferences.Current.PrintDematPrescriptionsDuring = mnuPrintDemaDuring.Checked;
			PdsPreferences.Current.PrintDematPrescriptionsAfter = mnuPrintDemaAfter.Checked;
			PdsPreferences.Current.Save();
		}

		private void stampaPromeoriaSelezionatitoolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if (ucPrescriprion1.SelectedPrescriptionsCount() != 0)
				{
					EnableNotifyPrescriptionsPending(enable: false);
					bool forceRefresh = false;
					// _stampa_ricette_selezionate reports through forceRefresh whether the list
					// must be reloaded. The checks are cleared either way.
					_stampa_ricette_selezionate(out forceRefresh);
					ucPrescriprion1.UncheckPrescriptions();
					if (forceRefresh)
					{
						LoadAndShowPrescriptions(forceRefresh: true);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				TopMostMessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				EnableNotifyPrescriptionsPending(enable: true);
			}
		}

		private void inviaMailPerPromemoriaSelezionatiToolStripMenuItem_Click(object sender, EventArgs e)
		{
			bool forceRefresh = false;
			_send_mail(out forceRefresh, "2.3");
			if (forceRefresh)
			{
				LoadAndShowPrescriptions(forceRefresh: true);
			}
		}

		private void inviaMailAOneEmergenzaToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			// The cursor is reset here when nothing is selected. Otherwise
			// _send_mail_to_one_emergenza also resets it in its finally.
			List<QueueRow> list = ucPrescriprion1.SelectedPrescriptions();
			if (list.Count > 0)
			{
				_send_mail_to_one_emergenza(list);
			}
			Cursor = Cursors.Default;
		}

		private void _send_mail_to_one_emergenza(List<QueueRow> selectedPrescriptions)
		{
			// Three checks run in order, and the first that fails shows its message and stops: one
			// patient only, a DataSetVersion starting with "2" on every row, and ">ACC<" inside
			// every row's DataExt.
			if (selectedPrescriptions.Select(x => x.PatientId).Distinct().Count() > 1)
			{
				MessageBox.Show(this, "ATTENZIONE: Selezionare ricette relative ad un unico paziente per utilizzare questa funzionalità!", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			if (selectedPrescriptions.Exists((QueueRow x) => !x.DataSetVersion.StartsWith("2")))
			{
				MessageBox.Show(this, "ATTENZIONE: Selezionare solo ricette dematerializzate!", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			if (selectedPrescriptions.Exists((QueueRow x) => !x.DataExt.Contains(">ACC<")))
			{
				MessageBox.Show(this, "ATTENZIONE: Selezionare solo prescrizioni specialistiche!", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			try
			{
				toolStripStatusLabel1.Text = "Invio mail in corso......";
				// The patient is loaded from the first row's id, which is valid because all rows
				// share one patient.
				Paziente paziente = PdsFrmwk.DataManager.Base.GetPaziente(Utility.Tools.ConvertToHexIfNeeded(selectedPrescriptions[0].PatientId, 22));
				List<string> ids = new List<string>();
				foreach (QueueRow selectedPrescription in selectedPrescriptions)
				{
					ids.Add(selectedPrescription.Id);
				}
				List<PrescriptionSummary> summaries = _commonFeature.PrescriptionInfoGetById(ids, true);
				byte[] pdf = GetPDF_OneEmergenza(summaries, PdsFrmwk.DataManager.Base.User.CodiceFiscale, paziente.CodiceFiscale);
				// Builds the file name from the prefix, the first summary's insertion date and the
				// first row's Nre. The prefix is "D1" when the resource equals "103" and "D2"
				// otherwise, giving for example "D2_<MMddyyyy>_<Nre>".
				string prefix = (ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "VENETO_asl_pre_accorpamento") == "103") ? "D1" : "D2";
				string name = prefix + "_" + summaries.First().DataInserimento.ToString("MMddyyyy") + "_" + selectedPrescriptions[0].Nre;
				_commonFeature.Send_mail_to_OneEmergenza(pdf, name, selectedPrescriptions[0].PatientId);
				MessageBox.Show(this, "Mail inviata correttamente.", "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				// Notes are written only after the send returned without throwing and the user saw
				// the success message.
				InsertNoteForOneEmergenza(selectedPrescriptions);
				ucPrescriprion1.UncheckPrescriptions();
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				MessageBox.Show(ex.Message, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			finally
			{
				toolStripStatusLabel1.Text = "";
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Adds one "Inviato a OneEmergenza" note per prescription, each through its own DAO. A
		/// note is skipped when cart_virtual already has a row for that patient and sub-id whose
		/// valore matches 'oneemergenza' under ilike, which ignores case. A failure on one row is
		/// logged and the loop goes on.
		/// </summary>
		private void InsertNoteForOneEmergenza(List<QueueRow> selectedPrescriptions)
		{
			foreach (QueueRow selectedPrescription in selectedPrescriptions)
			{
				try
				{
					using (AdoQueueDao adoQueueDao = new AdoQueueDao(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
					{
						// Single quotes are doubled because these values go inside quoted SQL
						// literals. A null id becomes an empty string.
						string patientCode = (new IdMwPatient(selectedPrescription.PatientId).IdStr ?? string.Empty).Replace("'", "''");
						string subId = (selectedPrescription.PrescriptionId.HexToString() ?? string.Empty).Replace("'", "''");
						object existingNote = adoQueueDao.ExecuteScalarSQL("select * from cart_virtual where codice = '" + patientCode + "' and virtual_sub_id = '" + subId + "' and valore ilike '%oneemergenza%'");
						if (existingNote == null)
						{
							adoQueueDao.InsertNoteInCartVirtual("Inviato a OneEmergenza", new IdMwPatient(selectedPrescription.PatientId), PdsFrmwk.DataManager.Base.User.IdMw, selectedPrescription.PrescriptionId.HexToString());
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error("Errore inserendo nota nella cart_Virtual per invio a oneEmergenza: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Builds the barcode XML, transforms it with NRE_to_OneEmergenza.xsl, then renders the PDF
		/// through XML_COPY.xsl.
		/// </summary>
		public static byte[] GetPDF_OneEmergenza(List<PrescriptionSummary> selectedPrescriptions, string cfMedico, string cfPaziente)
		{
			// Each code is written twice: as a Code128 barcode string in the *128 element and as
			// plain text beside it. The order is patient, then the list of NREs, then doctor.
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml("<OneEmergenza />");
			XmlElement xmlElement = xmlDocument.CreateElement("CFPaziente128");
			xmlElement.InnerText = MilleUtils.Code128(cfPaziente);
			// When the default Code128 output contains the character Ï, the value is encoded again
			// with start type B. The same check follows every barcode below.
			if (xmlElement.InnerText.Contains("Ï"))
			{
				xmlElement.InnerText = MilleUtils.Code128(cfPaziente, MilleUtils.C128StartType.B);
			}
			xmlDocument.DocumentElement.AppendChild(xmlElement);
			xmlElement = xmlDocument.CreateElement("CFPaziente");
			xmlElement.InnerText = cfPaziente;
			xmlDocument.DocumentElement.AppendChild(xmlElement);
			XmlElement elencoNre = xmlDocument.CreateElement("ElencoNre");
			foreach (PrescriptionSummary selectedPrescription in selectedPrescriptions)
			{
				XmlElement nreElement = xmlDocument.CreateElement("Nre");
				// Each NRE is split after its fifth character into two barcodes. An NRE shorter
				// than five characters makes Substring throw ArgumentOutOfRangeException.
				string nre1 = selectedPrescription.NRE.Substring(0, 5);
				string nre2 = selectedPrescription.NRE.Substring(5);
				xmlElement = xmlDocument.CreateElement("Nre128_1");
				xmlElement.InnerText = MilleUtils.Code128(nre1);
				if (xmlElement.InnerText.Contains("Ï"))
				{
					xmlElement.InnerText = MilleUtils.Code128(nre1, MilleUtils.C128StartType.B);
				}
				nreElement.AppendChild(xmlElement);
				xmlElement = xmlDocument.CreateElement("Nre_1");
				xmlElement.InnerText = nre1;
				nreElement.AppendChild(xmlElement);
				xmlElement = xmlDocument.CreateElement("Nre128_2");
				xmlElement.InnerText = MilleUtils.Code128(nre2);
				if (xmlElement.InnerText.Contains("Ï"))
				{
					xmlElement.InnerText = MilleUtils.Code128(nre2, MilleUtils.C128StartType.B);
				}
				nreElement.AppendChild(xmlElement);
				xmlElement = xmlDocument.CreateElement("Nre_2");
				xmlElement.InnerText = nre2;
				nreElement.AppendChild(xmlElement);
				xmlElement = xmlDocument.CreateElement("Data");
				xmlElement.InnerText = selectedPrescription.DataInserimento.ToString("dd/MM/yyyy");
				nreElement.AppendChild(xmlElement);
				elencoNre.AppendChild(nreElement);
			}
			xmlDocument.DocumentElement.AppendChild(elencoNre);
			xmlElement = xmlDocument.CreateElement("CFMedico128");
			xmlElement.InnerText = MilleUtils.Code128(cfMedico);
			if (xmlElement.InnerText.Contains("Ï"))
			{
				xmlElement.InnerText = MilleUtils.Code128(cfMedico, MilleUtils.C128StartType.B);
			}
			xmlDocument.DocumentElement.AppendChild(xmlElement);
			xmlElement = xmlDocument.CreateElement("CFMedico");
			xmlElement.InnerText = cfMedico;
			xmlDocument.DocumentElement.AppendChild(xmlElement);
			string resource = ManagerProxy.getInstance().XsltManager.getResource("NRE_to_OneEmergenza.xsl");
			string s = MilleUtils.TransformXml(xmlDocument.InnerXml, resource, ManagerProxy.getInstance().XmlResolver);
			// The transformed XML goes through UTF-8 bytes and back into a string. The FO engine
			// then renders it with XML_COPY.xsl as base64, which is decoded into the PDF bytes.
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			ElveTia.Fo.FOEngine foEngine = new ElveTia.Fo.FOEngine();
			string xslt = ManagerProxy.getInstance().XsltManager.getResource("XML_COPY.xsl");
			return Convert.FromBase64String(foEngine.RenderBase64(xslt, Encoding.UTF8.GetString(bytes)));
		}

		private void cmb_utenti_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The flag lets the form change the combo's selection without running this handler.
			if (_skip_SelectedIndexChanged)
			{
				return;
			}
			EnableNotifyPrescriptionsPending(enable: false);
			User user = (User)cmb_utenti.SelectedItem;
			SelectedID = user.IdMw;
			Cursor = Cursors.WaitCursor;
			// Cloud usability is computed again with the selected doctor's fiscal code. When the
			// cloud is usable, the button shows the local prescription count and the cloud
			// prescriptions are fetched.
			_cloudActive = Utility.SyncTokenJWT.IsCloudUsable(this.isSSOActive, user.CodiceFiscale, _rrs_user, _rrs_pwd);
			if (_cloudActive)
			{
				IdMwUser idFromSelection = SelectedID ?? PdsFrmwk.DataManager.Base.User.IdMw;
				btn_cloudExplorer.Text = prescription_get_local(idFromSelection).ToString();
				prescription_get_cloud(SelectedID, true);
			}
			// MilleBook is enabled only when HealthBook.dll sits in the startup folder and a
			// non-empty JWT token comes back for the logged-in user and the selected doctor's
			// fiscal code.
			if (File.Exists(System.IO.Path.Combine(Application.StartupPath, "HealthBook.dll")))
			{
				ucRicettaAdv1.IsMilleBookEnabled = !string.IsNullOrEmpty(_commonFeature.SP_GetJwtToken(PdsFrmwk.DataManager.Base.User.IdMw.IdStr, user.CodiceFiscale));
			}
			else
			{
				ucRicettaAdv1.IsMilleBookEnabled = false;
			}
			Cursor = Cursors.Default;
			// For a secretary, the PSSP_RRS_9 option is checked against the current substitute's
			// fiscal code when the doctor has a substitute with one, and against the doctor's own
			// code otherwise. The cache entry is queried again on every change. Both cloud buttons
			// turn on only when the option is non-empty and the cloud is active.
			if (PdsFrmwk.DataManager.Base.User.Tipo == TipoUtente.Segretaria)
			{
				string codiceFiscale = user.CodiceFiscale;
				if (user.SostitutoAttualeIdMw != null)
				{
					using (AdoUserDao adoUserDao = new AdoUserDao(Elvetia.PDS.Contract.GlobalsPds.BackEnd.CloneToDbConnectionParams()))
					{
						User sostituto = adoUserDao.FindById(user.SostitutoAttualeIdMw);
						if (sostituto != null && !string.IsNullOrEmpty(sostituto.CodiceFiscale))
						{
							codiceFiscale = sostituto.CodiceFiscale;
						}
					}
				}
				if (!isCloudEnabledForUser.ContainsKey(codiceFiscale))
				{
					isCloudEnabledForUser.Add(codiceFiscale, PdsFrmwk.DataManager.Base.GetOpzionePerAssociante(codiceFiscale, "PSSP_RRS_9").Length != 0);
				}
				else
				{
					isCloudEnabledForUser[codiceFiscale] = PdsFrmwk.DataManager.Base.GetOpzionePerAssociante(codiceFiscale, "PSSP_RRS_9").Length != 0;
				}
				bool enabled = isCloudEnabledForUser[codiceFiscale] && _cloudActive;
				btn_cloudExplorer.Enabled = enabled;
				btn_presription_get_from_cloud.Enabled = enabled;
			}
			LoadAndShowPrescriptions();
			EnableNotifyPrescriptionsPending(enable: true);
		}

		private bool IsCloudEnabledForUser(string cffirmatario)
		{
			// A missing or empty "cloudenabled" option means disabled. Any other value is
			// converted by string2logic.
			string opzionePerAssociante = PdsFrmwk.DataManager.Base.GetOpzionePerAssociante(cffirmatario, "cloudenabled");
			if (string.IsNullOrEmpty(opzionePerAssociante))
			{
				return false;
			}
			return Utility.GenericUtils.string2logic(opzionePerAssociante);
		}
	}
}
