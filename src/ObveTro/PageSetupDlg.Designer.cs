namespace ObveTro {
  public partial class PageSetupDlg {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
        this.orientationPanel = new System.Windows.Forms.Panel();
        this.label6 = new System.Windows.Forms.Label();
        this.landscapeRadio = new System.Windows.Forms.RadioButton();
        this.portraitRadio = new System.Windows.Forms.RadioButton();
        this.fontPanel = new System.Windows.Forms.Panel();
        this.fontExample = new System.Windows.Forms.TextBox();
        this.footerRadio = new System.Windows.Forms.RadioButton();
        this.noteRadio = new System.Windows.Forms.RadioButton();
        this.headerRadio = new System.Windows.Forms.RadioButton();
        this.label4 = new System.Windows.Forms.Label();
        this.footerFontButton = new System.Windows.Forms.Button();
        this.noteFontButton = new System.Windows.Forms.Button();
        this.headerFontButton = new System.Windows.Forms.Button();
        this.okButton = new System.Windows.Forms.Button();
        this.cancelButton = new System.Windows.Forms.Button();
        this.fontDialog = new System.Windows.Forms.FontDialog();
        this.orientationPanel.SuspendLayout();
        this.fontPanel.SuspendLayout();
        this.SuspendLayout();
        // 
        // orientationPanel
        // 
        this.orientationPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.orientationPanel.Controls.Add(this.label6);
        this.orientationPanel.Controls.Add(this.landscapeRadio);
        this.orientationPanel.Controls.Add(this.portraitRadio);
        this.orientationPanel.Location = new System.Drawing.Point(18, 20);
        this.orientationPanel.Name = "orientationPanel";
        this.orientationPanel.Size = new System.Drawing.Size(142, 96);
        this.orientationPanel.TabIndex = 0;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label6.Location = new System.Drawing.Point(14, 14);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(69, 13);
        this.label6.TabIndex = 2;
        this.label6.Text = "Orientation";
        // 
        // landscapeRadio
        // 
        this.landscapeRadio.AutoSize = true;
        this.landscapeRadio.Location = new System.Drawing.Point(17, 61);
        this.landscapeRadio.Name = "landscapeRadio";
        this.landscapeRadio.Size = new System.Drawing.Size(78, 17);
        this.landscapeRadio.TabIndex = 1;
        this.landscapeRadio.Text = "Land&scape";
        this.landscapeRadio.UseVisualStyleBackColor = true;
        this.landscapeRadio.CheckedChanged += new System.EventHandler(this.landscapeRadio_CheckedChanged);
        // 
        // portraitRadio
        // 
        this.portraitRadio.AutoSize = true;
        this.portraitRadio.Checked = true;
        this.portraitRadio.Location = new System.Drawing.Point(17, 38);
        this.portraitRadio.Name = "portraitRadio";
        this.portraitRadio.Size = new System.Drawing.Size(58, 17);
        this.portraitRadio.TabIndex = 0;
        this.portraitRadio.TabStop = true;
        this.portraitRadio.Text = "&Portrait";
        this.portraitRadio.UseVisualStyleBackColor = true;
        this.portraitRadio.CheckedChanged += new System.EventHandler(this.portraitRadio_CheckedChanged);
        // 
        // fontPanel
        // 
        this.fontPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.fontPanel.Controls.Add(this.fontExample);
        this.fontPanel.Controls.Add(this.footerRadio);
        this.fontPanel.Controls.Add(this.noteRadio);
        this.fontPanel.Controls.Add(this.headerRadio);
        this.fontPanel.Controls.Add(this.label4);
        this.fontPanel.Controls.Add(this.footerFontButton);
        this.fontPanel.Controls.Add(this.noteFontButton);
        this.fontPanel.Controls.Add(this.headerFontButton);
        this.fontPanel.Location = new System.Drawing.Point(17, 122);
        this.fontPanel.Name = "fontPanel";
        this.fontPanel.Size = new System.Drawing.Size(290, 135);
        this.fontPanel.TabIndex = 1;
        // 
        // fontExample
        // 
        this.fontExample.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.fontExample.Location = new System.Drawing.Point(147, 39);
        this.fontExample.Multiline = true;
        this.fontExample.Name = "fontExample";
        this.fontExample.ReadOnly = true;
        this.fontExample.Size = new System.Drawing.Size(126, 66);
        this.fontExample.TabIndex = 13;
        this.fontExample.Text = "Here is an example of this font - ABCDEFG abcdefg 123456";
        // 
        // footerRadio
        // 
        this.footerRadio.AutoSize = true;
        this.footerRadio.Location = new System.Drawing.Point(16, 87);
        this.footerRadio.Name = "footerRadio";
        this.footerRadio.Size = new System.Drawing.Size(55, 17);
        this.footerRadio.TabIndex = 12;
        this.footerRadio.Text = "Footer";
        this.footerRadio.UseVisualStyleBackColor = true;
        this.footerRadio.CheckedChanged += new System.EventHandler(this.footerRadio_CheckedChanged);
        // 
        // noteRadio
        // 
        this.noteRadio.AutoSize = true;
        this.noteRadio.Checked = true;
        this.noteRadio.Location = new System.Drawing.Point(16, 64);
        this.noteRadio.Name = "noteRadio";
        this.noteRadio.Size = new System.Drawing.Size(48, 17);
        this.noteRadio.TabIndex = 11;
        this.noteRadio.TabStop = true;
        this.noteRadio.Text = "Note";
        this.noteRadio.UseVisualStyleBackColor = true;
        this.noteRadio.CheckedChanged += new System.EventHandler(this.noteRadio_CheckedChanged);
        // 
        // headerRadio
        // 
        this.headerRadio.AutoSize = true;
        this.headerRadio.Location = new System.Drawing.Point(16, 41);
        this.headerRadio.Name = "headerRadio";
        this.headerRadio.Size = new System.Drawing.Size(60, 17);
        this.headerRadio.TabIndex = 10;
        this.headerRadio.Text = "Header";
        this.headerRadio.UseVisualStyleBackColor = true;
        this.headerRadio.CheckedChanged += new System.EventHandler(this.headerRadio_CheckedChanged);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label4.Location = new System.Drawing.Point(13, 15);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(38, 13);
        this.label4.TabIndex = 9;
        this.label4.Text = "Fonts";
        // 
        // footerFontButton
        // 
        this.footerFontButton.Location = new System.Drawing.Point(82, 85);
        this.footerFontButton.Name = "footerFontButton";
        this.footerFontButton.Size = new System.Drawing.Size(52, 20);
        this.footerFontButton.TabIndex = 8;
        this.footerFontButton.Text = "Font...";
        this.footerFontButton.UseVisualStyleBackColor = true;
        this.footerFontButton.Click += new System.EventHandler(this.footerFontButton_Click);
        // 
        // noteFontButton
        // 
        this.noteFontButton.Location = new System.Drawing.Point(82, 62);
        this.noteFontButton.Name = "noteFontButton";
        this.noteFontButton.Size = new System.Drawing.Size(52, 20);
        this.noteFontButton.TabIndex = 5;
        this.noteFontButton.Text = "Font...";
        this.noteFontButton.UseVisualStyleBackColor = true;
        this.noteFontButton.Click += new System.EventHandler(this.noteFontButton_Click);
        // 
        // headerFontButton
        // 
        this.headerFontButton.Location = new System.Drawing.Point(82, 39);
        this.headerFontButton.Name = "headerFontButton";
        this.headerFontButton.Size = new System.Drawing.Size(52, 20);
        this.headerFontButton.TabIndex = 2;
        this.headerFontButton.Text = "Font...";
        this.headerFontButton.UseVisualStyleBackColor = true;
        this.headerFontButton.Click += new System.EventHandler(this.headerFontButton_Click);
        // 
        // okButton
        // 
        this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.okButton.Location = new System.Drawing.Point(220, 27);
        this.okButton.Name = "okButton";
        this.okButton.Size = new System.Drawing.Size(71, 28);
        this.okButton.TabIndex = 3;
        this.okButton.Text = "&OK";
        this.okButton.UseVisualStyleBackColor = true;
        // 
        // cancelButton
        // 
        this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.cancelButton.Location = new System.Drawing.Point(220, 61);
        this.cancelButton.Name = "cancelButton";
        this.cancelButton.Size = new System.Drawing.Size(71, 28);
        this.cancelButton.TabIndex = 4;
        this.cancelButton.Text = "&Cancel";
        this.cancelButton.UseVisualStyleBackColor = true;
        // 
        // PageSetupDlg
        // 
        this.AcceptButton = this.okButton;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.AutoSize = true;
        this.CancelButton = this.cancelButton;
        this.ClientSize = new System.Drawing.Size(330, 280);
        this.Controls.Add(this.cancelButton);
        this.Controls.Add(this.okButton);
        this.Controls.Add(this.fontPanel);
        this.Controls.Add(this.orientationPanel);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "PageSetupDlg";
        this.Text = "PageSetupDlg";
        this.orientationPanel.ResumeLayout(false);
        this.orientationPanel.PerformLayout();
        this.fontPanel.ResumeLayout(false);
        this.fontPanel.PerformLayout();
        this.ResumeLayout(false);

    }

    #endregion

    private System.Windows.Forms.Panel orientationPanel;
    private System.Windows.Forms.Panel fontPanel;
    private System.Windows.Forms.RadioButton landscapeRadio;
    private System.Windows.Forms.RadioButton portraitRadio;
    private System.Windows.Forms.Button footerFontButton;
    private System.Windows.Forms.Button noteFontButton;
    private System.Windows.Forms.Button headerFontButton;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.RadioButton footerRadio;
    private System.Windows.Forms.RadioButton noteRadio;
    private System.Windows.Forms.RadioButton headerRadio;
    private System.Windows.Forms.TextBox fontExample;
    private System.Windows.Forms.FontDialog fontDialog;
  }
}
