/*
 * A dialog that lists users in a two-column list view (name and type) and returns the one
 * double-clicked. The caller creates it, fills it with LoadUsers or LoadPatientsOfDoctor (both
 * skip ids found in an excluded list), then shows it. The double-click handler turns the chosen
 * row's Tag back into an IdMwUser, stores it in SelectedUser, sets DialogResult to OK and disposes
 * the form. Both loaders open database access objects built from GlobalsPds.BackEnd connection
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge.Queue;
using Elvetia.PDS.Contract;

namespace PDS.Framework
{
	internal class UserSelectionForm : Form
	{
		/// <summary>
		/// When true, choosing a row whose type column reads ASSISTITO first asks for a Yes/No
		/// confirmation.
		/// </summary>
		private bool confirmAssisted;

		private IdMwUser selectedUser;

		private IContainer components;

		private ListView lvwUsers;

		private ColumnHeader colName;

		private ColumnHeader colType;

		public UserSelectionForm(bool confirmAssisted)
		{
			KS9wbpEwKpOTZURdj38.JaomJ2ER1FW0Qr05Aob.KIGgIguDPF();
			InitializeComponent();
			this.confirmAssisted = confirmAssisted;
		}

		public IdMwUser SelectedUser
		{
			get
			{
				return selectedUser;
			}
			set
			{
				selectedUser = value;
			}
		}

		/// <summary>
		/// Rows for users who have a current substitute show the substitute's name joined to the
		/// user's name, and carry the substitute's type and id, so picking that row selects the
		/// substitute instead.
		/// </summary>
		public void LoadUsers(List<User> users, List<IdMwUser> excluded)
		{
			foreach (User user in users)
			{
				// A null or empty excluded list lets every user through.
				if (excluded == null || excluded.Count == 0 || !excluded.Contains(user.IdMw))
				{
					ListViewItem listViewItem = new ListViewItem();
					if (user.SostitutoAttualeIdMw != null)
					{
						// A separate DAO is opened and disposed for each substitute lookup.
						using (AdoUserDao adoUserDao = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
						{
							IUser substitute = adoUserDao.FindById(user.SostitutoAttualeIdMw);
							listViewItem.Text = ((IPdsUser)substitute).Nome + TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(49700) + user.Nome + TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(4904);
							listViewItem.SubItems.Add(substitute.Tipo.ToString());
							listViewItem.Tag = substitute.IdMw.IdStr;
						}
					}
					else
					{
						listViewItem.Text = user.Nome;
						listViewItem.SubItems.Add(user.Tipo.ToString());
						listViewItem.Tag = user.IdMw.IdStr;
					}
					lvwUsers.Items.Add(listViewItem);
				}
			}
		}

		/// <summary>
		/// Only figures linked to the doctor with type PAZIENTE or ASSISTITO are listed. Unlike
		/// LoadUsers, the Tag is always the patient's own id; a substitute for the figure's doctor
		/// only changes the displayed text.
		/// </summary>
		public void LoadPatientsOfDoctor(IdMwUser doctor, List<IdMwUser> excluded)
		{
			using (AdoFiguraDao adoFiguraDao = new AdoFiguraDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
			{
				using (AdoUserDao adoUserDao = new AdoUserDao(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
				{
					foreach (Figura figure in adoFiguraDao.getFigureFromMedico(doctor))
					{
						if (figure.TipoUtente == TipoUtente.PAZIENTE || figure.TipoUtente == TipoUtente.ASSISTITO)
						{
							// Both users are fetched before the exclusion check, even for rows
							// that end up skipped.
							User user = adoUserDao.FindById(figure.CodiceUtente);
							User doctorUser = adoUserDao.FindById(figure.CodiceMedico);
							if (excluded == null || excluded.Count == 0 || !excluded.Contains(user.IdMw))
							{
								ListViewItem listViewItem = new ListViewItem();
								if (doctorUser.SostitutoAttualeIdMw != null)
								{
									listViewItem.Text = user.Nome + TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(49700) + doctorUser.Nome + TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(4904);
									listViewItem.SubItems.Add(user.Tipo.ToString());
									listViewItem.Tag = user.IdMw.IdStr;
								}
								else
								{
									listViewItem.Text = user.Nome;
									listViewItem.SubItems.Add(user.Tipo.ToString());
									listViewItem.Tag = user.IdMw.IdStr;
								}
								lvwUsers.Items.Add(listViewItem);
							}
						}
					}
				}
			}
		}

		private void lvwUsers_DoubleClick(object sender, EventArgs e)
		{
			IdMwUser idMwUser = null;
			ListView.SelectedListViewItemCollection selectedItems = ((ListView)sender).SelectedItems;
			// MultiSelect is off, so at most one item is processed. Answering No returns with the
			// form still open and SelectedUser unchanged.
			foreach (ListViewItem item in selectedItems)
			{
				if (confirmAssisted && item.SubItems[1].Text.Equals(TipoUtente.ASSISTITO.ToString()) && TopMostMessageBox.Show(TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(49726) + Environment.NewLine + TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50044), TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50098), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				{
					return;
				}
				idMwUser = IdMwUser.GetIdMw(item.Tag.ToString());
			}
			// With no selected item, idMwUser stays null, yet DialogResult is still set to OK.
			SelectedUser = idMwUser;
			DialogResult = DialogResult.OK;
			Dispose();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(UserSelectionForm));
			lvwUsers = new System.Windows.Forms.ListView();
			colName = new System.Windows.Forms.ColumnHeader();
			colType = new System.Windows.Forms.ColumnHeader();
			SuspendLayout();
			lvwUsers.BorderStyle = BorderStyle.FixedSingle;
			lvwUsers.Columns.AddRange(new ColumnHeader[2] { colName, colType });
			lvwUsers.Dock = DockStyle.Fill;
			lvwUsers.Font = new Font(TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50220), 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
			lvwUsers.FullRowSelect = true;
			lvwUsers.GridLines = true;
			lvwUsers.Location = new Point(0, 0);
			lvwUsers.MultiSelect = false;
			lvwUsers.Name = TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50266);
			lvwUsers.Size = new Size(544, 269);
			lvwUsers.TabIndex = 0;
			lvwUsers.UseCompatibleStateImageBehavior = false;
			lvwUsers.View = View.Details;
			lvwUsers.DoubleClick += lvwUsers_DoubleClick;
			colName.Text = TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50288);
			colName.Width = 410;
			colType.Text = TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50304);
			colType.Width = 69;
			base.AutoScaleMode = AutoScaleMode.None;
			base.ClientSize = new Size(544, 269);
			base.Controls.Add(lvwUsers);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (Icon)resources.GetObject(TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(17260));
			base.MaximizeBox = false;
			base.Name = TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50318);
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = TdUDhdODASeK5DBh00G.P389f3OTlrMyFo6DmY3.qRWlBT7f9g(50346);
			ResumeLayout(false);
		}
	}
}
