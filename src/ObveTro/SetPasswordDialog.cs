/*
 * Asks for a new password twice in masked boxes and returns the first entry through Password.
 * ValidateResult compares the two boxes and shows a message when they differ. The Clear button
 * empties both boxes, and two empty entries match, so they pass validation. DoLayout places the
 * labels and boxes in a centred column, and Load trims the form height to fit them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
	public class SetPasswordDialog : Dialog
	{
		private System.ComponentModel.IContainer components;

		private Label label1;
		private TextBox textBox1;
		private Label label2;
		private TextBox textBox2;
		private Button noPassword;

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
			label1 = new Label();
			textBox1 = new TextBox();
			label2 = new Label();
			textBox2 = new TextBox();
			noPassword = new Button();

			this.SuspendLayout();
			//
			// label1
			//
			label1.Text = "Type new password:";

			textBox1.PasswordChar = '*';
			textBox1.TabIndex = 1;
			//
			// label2
			//
			label2.Text = "Type again to confirm:";

			textBox2.PasswordChar = '*';
			textBox2.TabIndex = 3;
			//
			// noPassword
			//
			noPassword.TabIndex = 4;
			noPassword.Text = "Clear";
			//
			// panel
			//
			panel.Controls.Add(label1);
			panel.Controls.Add(textBox1);
			panel.Controls.Add(label2);
			panel.Controls.Add(textBox2);
			//
			// buttonPanel
			//
			buttonPanel.Controls.Add(noPassword);

			this.ResumeLayout(false);

		}

		public string Password
		{
			// This returns the text of the first box only. Whether it matches the second box is
			// checked in ValidateResult.
			get {return textBox1.Text;}
		}

		public SetPasswordDialog()
		{
			InitializeComponent();
			Caption = "Set Password";
			noPassword.UseVisualStyleBackColor = true;
			this.Load += new System.EventHandler(this.SetPasswordDialog_Load);
			noPassword.Click += new EventHandler(noPassword_Click);
		}

		/// <summary>
		/// Trims the form height to three Filler gaps below the confirmation box.
		/// </summary>
		private void SetPasswordDialog_Load(object sender, System.EventArgs e)
		{
			ClientSize = new Size(ClientRectangle.Width,
				textBox2.Bottom + (Filler * 3));
		}

		private void noPassword_Click(object sender, EventArgs e)
		{
			textBox1.Text = "";
			textBox2.Text = "";
		}

		/// <summary>
		/// The controls take the middle 80% of the panel width. For example, a 300-pixel panel
		/// gives a left edge of 30 and a width of 240. Each control sits one Filler below the one
		/// above it.
		/// </summary>
		protected override void DoLayout()
		{
			base.DoLayout();

			int labelLeft = panel.Width / 10;
			int labelWidth = (panel.Width * 8) / 10;
			int labelTop = Filler;
			int labelHeight = LabelHeight;

			SuspendLayout();
			label1.Bounds = new Rectangle(labelLeft, labelTop, labelWidth, 
				labelHeight);
			textBox1.Bounds = new Rectangle(labelLeft, label1.Bottom + (labelTop), 
				labelWidth, labelHeight);
			label2.Bounds = new Rectangle(labelLeft, textBox1.Bottom + (labelTop), 
				labelWidth, labelHeight);
			textBox2.Bounds = new Rectangle(labelLeft, label2.Bottom + (labelTop), 
				labelWidth, labelHeight);
			//
			// noPassword
			//
			noPassword.Bounds = new Rectangle(ButtonMargin, cancelButton.Bottom + (Filler), ButtonWidth, ButtonHeight);

			ResumeLayout(false);
			// Focus goes to the first password box after every layout pass.
			textBox1.Focus();
		}

		/// <summary>
		/// Returns false and shows a message when the two entries differ, and true when they are
		/// equal.
		/// </summary>
		public override bool ValidateResult()
		{
			bool retval = textBox1.Text == textBox2.Text;
			if (!retval)
				MessageBox.Show("Password doesn't match confirmation: please try again");
			return retval;
		}
	}
}
