namespace Elvetia.PDS.Framework.forms
{
  partial class ucPrescription
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.ImageList imageList1;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucPrescription));
      this.imageList1 = new System.Windows.Forms.ImageList(this.components);
      this.SuspendLayout();
      // 
      // imageList1
      // 
      this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
      this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
      this.imageList1.Images.SetKeyName(0, "print.png");
      this.imageList1.Images.SetKeyName(1, "envelope-o.png");
      this.imageList1.Images.SetKeyName(2, "icon-MILLEBOOK.png");
      this.imageList1.Images.SetKeyName(3, "ricetta.png");
      this.imageList1.Images.SetKeyName(4, "file-pdf-o.png");
      this.imageList1.Images.SetKeyName(5, "calendar_7.png");
      this.imageList1.Images.SetKeyName(6, "SMS-bubble-icon.png");
      // 
      // ucPrescription
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoScroll = true;
      this.BackColor = System.Drawing.Color.Gainsboro;
      this.DoubleBuffered = true;
      this.Name = "ucPrescription";
      this.Size = new System.Drawing.Size(167, 252);
      this.ResumeLayout(false);

    }

    #endregion
  }
}
