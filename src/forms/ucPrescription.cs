/*
 * Shows a vertical list of queue rows as one CheckBox each, whose Name holds the row Id, and maps
 * every user action back to its row through that Id. RenderPrescriptions must run first: it fills
 * Prescriptions and Controls together, and the other members cast every child to CheckBox and look
 * its Name up in Prescriptions. Focusing an entry highlights it and raises OnSelectPrescriptions.
 * SelectPrescriptions checks entries by status rules, and the query methods read back the checked
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Beans.Commons;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;

namespace Elvetia.PDS.Framework.forms
{
  public partial class ucPrescription : UserControl {
    /// <summary>
    /// The entry last passed to _show_prescription while a handler was attached, or null after a
    /// render, so btn_GotFocus can tell a refocus from a new selection.
    /// </summary>
    private Control _current_target = null;
    /// <summary>
    /// Created on the first hover and registered in components, so it is disposed together with the
    /// control.
    /// </summary>
    private ToolTip _toolTip = null;

    /// <summary>
    /// The rows being displayed, in display order; RenderPrescriptions replaces the list instead of
    /// changing it.
    /// </summary>
    public List<Beans.QueueRow> Prescriptions { get; private set; } = new List<Beans.QueueRow>();
    /// <summary>
    /// Copied from hideCheck; while true, hover tooltips and UncheckPrescriptions do nothing.
    /// </summary>
    private bool isPrescriptionPreview = false;
    public ucPrescription() {
      InitializeComponent();
    }

    /// <summary>
    /// Assigned only in _show_prescription, and only when OnSelectPrescriptions has a subscriber.
    /// </summary>
    public Beans.QueueRow CurrentPrescription { get; private set; }
    public bool ForceRefresh { get; private set; }
    /// <summary>
    /// Handlers receive null as sender and a single-row list in the args.
    /// </summary>
    public event SelectPrescriptionsEventHandler OnSelectPrescriptions = null;

    public int PrescriptionsCount() { return Prescriptions.Count; }
    /// <summary>
    /// Rebuilds the list from scratch: old controls are disposed and the previous Prescriptions list
    /// and current row are dropped, so every entry in Controls is a CheckBox whose Name is an Id held
    /// in Prescriptions.
    /// </summary>
    public void RenderPrescriptions(List<Beans.QueueRow> prescriptions, bool onlySecretary = false, bool hideCheck = false) {
      // The children are copied with ToList before being disposed, because disposing a child
      // removes it from Controls and would change the collection during the loop.
      foreach (Control c in base.Controls.Cast<Control>().ToList()) c.Dispose();
      base.Controls.Clear();
      _current_target = null;

      int top = 5;
      // Width kept free beside the check glyph; when checks are hidden it is 0 and Left -15 moves
      // the glyph out of view.
      int controlwidth = hideCheck ? 0 : 15;
      isPrescriptionPreview = hideCheck;
      Prescriptions = new List<Beans.QueueRow>();
      ForceRefresh = false;

      foreach (var prescription in prescriptions) {
        // Deleted DEMAT rows whose DataExt contains SAASPE are skipped, so they appear neither on
        // screen nor in Prescriptions.
        if (prescription.ProjectName == "DEMAT" && prescription.DataExt.Contains("SAASPE")) {
          if (prescription.Status.Equals(PrescriptionStatus.Deleted)) {
            //Se la ricetta è stata annullata e genera un demat
            //allora non la mostro
            continue;
          }
        }
        // With onlySecretary, rows whose sender equals their receiver are left out; otherwise
        // every remaining row is shown.
        if (!onlySecretary || !(prescription.SenderId.Equals(prescription.ReceiverId))) {
          Prescriptions.Add(prescription);
          // Once set, ForceRefresh stays true: one self-sent row still in Sent
          // is enough.
          if (!ForceRefresh) ForceRefresh = (prescription.Status == PrescriptionStatus.Sent && (prescription.SenderId == prescription.ReceiverId));
          var check = new CheckBox();
          // This Name is the only link back to the row, and the lookups use Single, so two rows
          // with the same Id would make them throw.
          check.Name = prescription.Id;
          check.Appearance = Appearance.Normal;
          check.TextAlign = ContentAlignment.MiddleLeft;
          check.ImageAlign = ContentAlignment.MiddleRight;

          check.Image = GetImage(prescription);
          GetColor(prescription, check);
          // The prefix is T when the row was sent to its own sender and C otherwise, followed by
          // the prescription date and time.
          check.Text = $"[{(prescription.SenderId.Equals(prescription.ReceiverId) ? "T" : "C")}] {prescription.DataPrescrizione.ToString("dd/MM/yy - HH:mm:ss")}";

          check.GotFocus += btn_GotFocus;
          check.LostFocus += btn_LostFocus;
          check.MouseHover += btn_MouseHover;
          check.MouseClick += btn_MouseClick;
          check.KeyDown += btn_KeyDown;

          check.Height = 30;
          check.Width = this.Width - controlwidth;
          check.Top = top;
          check.Left = hideCheck ? -15 : 2;
          // Each entry is 30 px high with a 2 px gap, so entry n (counting from 0) sits at top 5 +
          // 32n; the third entry is at 69.
          top += check.Height + 2;

          base.Controls.Add(check);
        }
      }
    }

    private Beans.QueueRow _prescriptionGetFromList(Control c) {
      return _prescriptionGetFromList(c.Name);
    }

    /// <summary>
    /// Throws if no row, or more than one row, has the Id.
    /// </summary>
    private Beans.QueueRow _prescriptionGetFromList(string id) {
      return Prescriptions.Single(r => r.Id.Equals(id));
    }

    private void btn_KeyDown(object sender, KeyEventArgs e) {
      var prescription = _prescriptionGetFromList(sender as Control);
      // F1 opens an object viewer for the row, with the row Id as the window title.
      if (e.KeyCode == Keys.F1) {
        var fo = new prescriptionObjectViewer() { Text = prescription.Id };
        fo.Show();
        fo.ShowPrescription(prescription);
      }
      if (e.KeyCode == Keys.F2) {
        if (prescription.Status == PrescriptionStatus.Processed && prescription.Printed) {
          // F2 shows the DevicePrinter value decoded from DataExt, only for Processed rows that
          // are printed and only when the value is non-empty.
          var dest_printer = Beans.Commons.QueueParameterExtensionMethods.GetParameter(prescription.DataExt.DecodeParameters(), "DevicePrinter");
          if (!string.IsNullOrEmpty(dest_printer)) {
            TopMostMessageBox.Show(dest_printer, "Gestione Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
          }
        }
      }
    }

    private void btn_LostFocus(object sender, EventArgs e) {
      // Restores the status colours, replacing the LightBlue focus highlight.
      GetColor(_prescriptionGetFromList(sender as Control), sender as CheckBox);
    }

    private void btn_GotFocus(object sender, EventArgs e) {
      var target = sender as Control;
      target.BackColor = Color.LightBlue;

      // Focusing the entry that is already current keeps the highlight but does not raise the
      // selection event again.
      if (_current_target != null) {
        if (target.Name == _current_target.Name) return;
      }

      deselectPrescription();

      _show_prescription(target);
      
    }
    private void deselectPrescription() {
    }
    private void _show_prescription(Control target) {
      target.BackColor = Color.LightBlue;
      if (OnSelectPrescriptions != null) {
        // _current_target is set before Focus(), so the GotFocus that Focus() triggers returns
        // early instead of re-entering this method.
        _current_target = target;
        if (!_current_target.Focused) _current_target.Focus();
        var prescription = _prescriptionGetFromList(target);
        CurrentPrescription = prescription;
        var args = new selectPrescriptionsArgs(new List<Beans.QueueRow>() { prescription }) {
          // The toolbar is requested only for a Processed row, and only while at most one entry is
          // checked.
          ShowToolBar = (CurrentPrescription != null && CurrentPrescription.Status == PrescriptionStatus.Processed) && SelectedPrescriptions().Count <= 1
        };
        OnSelectPrescriptions.Invoke(null, args);
      }
    }

    private void btn_MouseClick(object sender, MouseEventArgs e) {
      var check = sender as CheckBox;
      // Only clicks inside the check glyph, x 0–12 and y 2–17, keep the toggle; a click anywhere
      // else on the entry leaves it unchecked.
      if (e.X < 0 || e.X > 12 || e.Y < 2 || e.Y > 17) {
        check.Checked = false;
        return;
      }
      var prescription = _prescriptionGetFromList(check);
      // A self-sent row that is still in Sent cannot be checked by clicking.
      if (prescription.Status == PrescriptionStatus.Sent && prescription.SenderId == prescription.ReceiverId) check.Checked = false;
      
      
    }

    private void btn_MouseHover(object sender, EventArgs e) {
      if (isPrescriptionPreview) return;
      var btn = sender as CheckBox;
      if (_toolTip == null) _toolTip = new ToolTip(components);
      _toolTip.SetToolTip(btn,"Tasto destro del mouse per le funzionalità aggiuntive");
    }

    /// <summary>
    /// The checks run in order and later matches overwrite earlier ones. For example, "2.0" printed
    /// gives image 0, "2.1" gives 4 and "1.1" gives 3. A CupReservation parameter overrides every
    /// version, and a version matching nothing gives null.
    /// </summary>
    private System.Drawing.Image GetImage(Beans.QueueRow prescription) {
      System.Drawing.Image ret = null;

      string dsv = prescription.DataSetVersion;

      if (dsv == "2.0" && prescription.Printed) {
        ret = imageList1.Images[0];
      }
      if (dsv == "2.0" && !prescription.Printed) {
        ret = imageList1.Images[4];
      }
      if (dsv == "2.1" || dsv == "2.2") {
        ret = imageList1.Images[4];
      }
      if (dsv.StartsWith("0.") || dsv == "1.0" || dsv == "1.1") {
        ret = imageList1.Images[3];
      } else if (dsv == "2.3" || dsv == "2.7") {
        ret = imageList1.Images[1];
      } else if (dsv == "2.4") {
        ret = imageList1.Images[2];
      } else if (dsv == "2.6") {
        ret = imageList1.Images[6];
      } else if (dsv == "2.5") {
        ret = imageList1.Images[3];
      } else if (dsv == "3.3") {
        ret = imageList1.Images[1];
      } else if (dsv == "3.4") {
        ret = imageList1.Images[2];
      }

      if (prescription.DataExt.DecodeParameters().ContainsKey("CupReservation")) {
        ret = imageList1.Images[5];
      }

      return ret;
    }


    //G = Generica S = RAO O = RAO errore E = Errore 
    private void GetColor(Beans.QueueRow prescription, CheckBox check) {
      check.BackColor = Color.Black;
      check.ForeColor = Color.Black;
      // The status's integer value picks a letter by position in the string, so value 0 gives "N"
      // and value 2 gives "P".
      var Status = "NSPDEO"[(int)prescription.Status].ToString();
      var stampata = prescription.Printed;
      var stampataOrigine = prescription.PrintedBySender;

      switch (Status) {
        case "P":
          // A row printed by neither receiver nor sender is white with bold green text; otherwise
          // it is light green.
          if (stampata == false && stampataOrigine == false) {
            check.BackColor = Color.White;
            check.ForeColor = Color.Green;
            check.Font = new Font(check.Font, FontStyle.Bold);
          } else {
            check.BackColor = Color.LightGreen;
          }
          break;
        case "O":
          check.BackColor = Color.Orange;
          break;
        case "D":
          check.BackColor = Color.FromArgb(160, 160, 160);
          break;
        case "E":
          check.BackColor = Color.Red;
          break;
        case "N":
        case "S":
          var parameters = prescription.DataExt.DecodeParameters();
          // The null-conditional chain sends rows without parameters, or without a Servizio value,
          // to the white branch.
          if (parameters?.GetParameter("Servizio")?.Equals("SAASPE") == true) {//SAASPE
            check.BackColor = Color.Yellow;
            check.Font = new Font(check.Font, FontStyle.Bold);
          } else {
            check.BackColor = Color.White;
            check.Font = new Font(check.Font, FontStyle.Bold);
          }
          break;
      }
    }

    public void ShowPrescription(int index) {
      if (Controls.Count == 0) return;
      // The index is not range-checked; only an empty list is handled.
      _show_prescription(Controls[index]);
    }

    public void ShowPrescription(string id) {
      if (Controls.Count == 0) return;
      // Searches only direct children for a Name equal to the Id; an unknown Id does nothing.
      var ctrs = Controls.Find(id, false);
      if (ctrs.Length == 0) return;
      deselectPrescription();
      //Active new prescription
      _show_prescription(ctrs[0]);
    }

    /// <summary>
    /// Decides whether SelectPrescriptions checks a row. When not in processed mode, a secretary
    /// first gets collaborator-ready rows, then the general rules apply. A self-sent Sent row last
    /// updated 20 seconds ago is not selected; one updated 40 seconds ago is.
    /// </summary>
    bool _select_prescription(Beans.QueueRow prescription, bool isProcessed, bool isSecretary) {
      var Status = prescription.Status;
      var stampata = prescription.Printed;
      string dsv = prescription.DataSetVersion;
      if (!isProcessed) {
        if (isSecretary) {
          if (Status == PrescriptionStatus.ReadyForCollaborator 
            || (Status == PrescriptionStatus.Processed && stampata == false && dsv.StartsWith("1.")))
            return true;
        }
        // A self-sent row waiting in Sent is selected only once it has not been
        // updated for over 30 seconds.
        if (((prescription.SenderId == prescription.ReceiverId)
          && ((prescription.DateUpd.AddSeconds(30) < DateTime.Now) && Status == PrescriptionStatus.Sent))
          || (Status == PrescriptionStatus.Sent && prescription.SenderId != prescription.ReceiverId)
          || (Status == PrescriptionStatus.FailedTransmission) //Indirizzo aut non valido IT224, indirizzo non valido
          || (Status == PrescriptionStatus.Processed && stampata == false && prescription.PrintedBySender==false && (dsv.StartsWith("1.") || dsv.StartsWith("0."))))
          return true;
      } else {
        // In processed mode, only unprinted Processed rows with dataset 2.x or 3.x are selected.
        if (Status == PrescriptionStatus.Processed) {
          if (stampata == false && (dsv.StartsWith("2.") || dsv.StartsWith("3.")))
            return true;
        }
      }
      return false;
    }
    public void SelectPrescriptions(bool isProcessed, bool isSecretary) {
      //seleziono massimo 25 ricette
      int ricette_selezionabili = 25;
      // The counter drops for each checked entry, and the loop stops right after the 25th. Entries
      // after that point keep their previous Checked state and are not cleared.
      foreach (CheckBox ctrl in Controls) {
        ctrl.Checked = _select_prescription(_prescriptionGetFromList(ctrl),isProcessed,isSecretary);
        if (ctrl.Checked) ricette_selezionabili--;
        if (ricette_selezionabili == 0) break;
      }
    }
    public List<Beans.QueueRow> ErasablePrescriptions() {
      var ret = new List<Beans.QueueRow>();
      // The CheckBox cast holds because RenderPrescriptions adds nothing else to Controls.
      foreach (CheckBox c in Controls) {
        if (c.Checked) {
          var prescription = _prescriptionGetFromList(c);
          // Only checked rows still in Sent are returned as erasable.
          if (prescription.Status == PrescriptionStatus.Sent) {
            ret.Add(prescription);
          }
        }
      }
      return ret;
    }
    public List<Beans.QueueRow> SelectedPrescriptions() {
      var ret = new List<Beans.QueueRow>();
      // Returns the checked rows in display order.
      foreach (CheckBox c in Controls) {
        if (c.Checked) {
          ret.Add(_prescriptionGetFromList(c));
        }
      }
      return ret;
    }
    public int SelectedPrescriptionsCount() {
      int ret = 0;
      // Counts checked boxes directly, without looking up their rows.
      foreach (var c in Controls) {
        if (((CheckBox)c).Checked) ret++;
      }
      return ret;
    }
    public void UncheckPrescriptions() {
      // In preview mode the checks are hidden, and their state is left unchanged.
      if (isPrescriptionPreview) return;
      foreach (var c in Controls) {
        ((CheckBox)c).Checked = false;
      }
    }
  }
}
