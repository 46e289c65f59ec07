using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
	/// <summary>
	/// Asks for the file path or web address an item links to. Browse... picks a file.
	/// </summary>
	public class LinkDialog : Dialog
	{
		private Label label;
		private TextBox textBox;
		private Button browseButton;

		public string LinkText
		{
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}

		public LinkDialog()
		{
			label = new Label();
			textBox = new TextBox();
			browseButton = new Button();

			label.Text = "File or web address:";
			panel.Controls.Add(label);
			panel.Controls.Add(textBox);

			browseButton.Text = "Browse...";
			browseButton.UseVisualStyleBackColor = true;
			browseButton.Click += new EventHandler(browseButton_Click);
			buttonPanel.Controls.Add(browseButton);

			Caption = "Link";
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Only as high as the buttons.
			ClientSize = new Size(ClientRectangle.Width, browseButton.Bottom + Filler);
		}

		protected override void DoLayout()
		{
			base.DoLayout();

			int x = panel.Width / 10;
			int width = panel.Width * 8 / 10;

			label.Bounds = new Rectangle(x, Filler, width, LabelHeight);
			textBox.Bounds = new Rectangle(x, label.Bottom + Filler, width, LabelHeight);
			browseButton.Bounds = new Rectangle(ButtonMargin, cancelButton.Bottom + Filler,
				ButtonWidth, ButtonHeight);
		}

		/// <summary>
		/// An empty link is refused: the caller takes the folder of the text.
		/// </summary>
		public override bool ValidateResult()
		{
			if (LinkText.Trim().Length > 0)
				return true;
			MessageBox.Show("Please type a file path or web address, or choose a file with Browse.",
				"ObveTro");
			return false;
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				if (dlg.ShowDialog() == DialogResult.OK)
					LinkText = dlg.FileName;
			}
		}
	}
}
