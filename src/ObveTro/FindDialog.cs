/*
 * Builds a find dialog with a prompt, a text box and, if the constructor is given true, a check
 * box for searching inside notes. DoLayout places the controls by fractions of the panel size and
 * focuses the text box. OnLoad sets the client height to the lowest control's bottom plus two
 * Filler gaps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro {
	class FindDialog : Dialog {
		private Label label;
		private TextBox textBox;
		/// <summary>
		/// Created only when the constructor receives true.
		/// </summary>
		private CheckBox fifCheck;
		private bool showFIF;

		public string FindText {
			get {
				return textBox.Text;
			}
			set {
				textBox.Text = value;
				// Selecting the preset text lets the first keystroke replace it.
				textBox.SelectAll();
			}
		}
		
		public bool FindInFiles {
			get {
				return fifCheck.Checked;
			}
			set {
				fifCheck.Checked = value;
			}
		}
		
		public FindDialog(bool fif) {
			label = new Label();
			textBox = new TextBox();
			showFIF = fif;
			
			label.Text = "Search for text:";
			panel.Controls.Add(label);
			panel.Controls.Add(textBox);

			if(fif) {
				fifCheck = new CheckBox();
				fifCheck.Text = "Search inside notes";
				panel.Controls.Add(fifCheck);
			}

			Caption = "Find";
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad (e);

			ClientSize = new Size(ClientRectangle.Width,
					(showFIF ? fifCheck.Bottom : cancelButton.Bottom) + Filler * 2);
		}
		
		protected override void DoLayout() {
			base.DoLayout ();
			
			// A 300-pixel-wide panel gives x = 30 and width = 240, leaving equal 30-pixel margins.
			int x = panel.Width / 10;
			int width = panel.Width * 8 / 10;
			int y = panel.Height  / 15;
			int height = LabelHeight;
			SuspendLayout();
			
			label.Bounds = new Rectangle(x, y, width, height);
			textBox.Bounds = new Rectangle(x, label.Bottom + y, width, height);
			if(showFIF) {
				fifCheck.Bounds = new Rectangle(x, textBox.Bottom + height, width, height);
			}
			
			ResumeLayout(false);
			
			textBox.Focus();
		}
	}
}
