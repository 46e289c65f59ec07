using System;

namespace ObveTro
{
	/// <summary>
	/// Dialog that asks the user for a password.
	/// </summary>
	public class AskPasswordDialog : ObveTro.Dialog
	{
		private System.ComponentModel.IContainer components;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.PasswordChar = '*';
			this.textBox1.TabIndex = 0;
			panel.Controls.Add(this.textBox1);
			// 
			// AskPasswordDialog
			// 
			this.Name = "AskPasswordDialog";
			this.ResumeLayout(false);

		}
		#endregion

		public string Password { get { return textBox1.Text; } }

		System.Windows.Forms.TextBox textBox1;
		public AskPasswordDialog() : base() {
			InitializeComponent();

			Caption = "Type password";
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad (e);

			// resize us to fit
			ClientSize = new System.Drawing.Size(ClientRectangle.Width, 
				cancelButton.Bottom + Dialog.Filler);
		}

		protected override void DoLayout () {
			base.DoLayout ();

			// The box gets a 10% margin on each side and 80% of the width. For example, a
			// 300-pixel panel gives x = 30 and w = 240.
			int x = panel.Width / 10;
			int w = panel.Width * 8 / 10;
			int y = panel.Height / 15;
			int h = 25;

			SuspendLayout();
			// The box sits one row height (25) below a top offset of one fifteenth of the panel
			// height.
			textBox1.Bounds = new System.Drawing.Rectangle (
				x, y + h, w, h);
			ResumeLayout(false);

			// Focus is set after every layout, so typing goes straight into the password box.
			textBox1.Focus();
		}
	}
}
