using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
	/// <summary>
	/// Asks for the name of a new category.
	/// </summary>
	public class AddCategoryDialog : Dialog
	{
		private Label label;
		private TextBox textBox;

		/// <summary>
		/// The text as typed, not trimmed.
		/// </summary>
		public string Category
		{
			get { return textBox.Text; }
		}

		public AddCategoryDialog()
		{
			label = new Label();
			textBox = new TextBox();

			label.Text = "Category name:";
			panel.Controls.Add(label);
			panel.Controls.Add(textBox);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Only as high as the buttons.
			ClientSize = new Size(ClientRectangle.Width, cancelButton.Bottom + Filler);
		}

		protected override void DoLayout()
		{
			base.DoLayout();

			int x = panel.Width / 10;
			int width = panel.Width * 8 / 10;

			label.Bounds = new Rectangle(x, Filler, width, LabelHeight);
			textBox.Bounds = new Rectangle(x, label.Bottom + Filler, width, LabelHeight);
		}
	}
}
