using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
	/// <summary>
	/// Base of the program's dialogs. Subclasses put their controls in panel, on the left, and
	/// may add buttons to buttonPanel, the column on the right that holds OK on top and Cancel
	/// below it. Enter is OK and Escape is Cancel.
	/// </summary>
	public class Dialog : Form
	{
		/// <summary>
		/// Gap between controls, and the margin above the first button.
		/// </summary>
		protected const int Filler = 5;
		protected const int LabelHeight = 20;
		/// <summary>
		/// Left and right margin of the buttons in buttonPanel.
		/// </summary>
		protected const int ButtonMargin = 10;
		protected const int ButtonWidth = 80;
		protected const int ButtonHeight = 25;

		protected Panel panel;
		protected Panel buttonPanel;
		protected Button okButton;
		protected Button cancelButton;

		// DoLayout is virtual and the subclasses' versions use controls their constructors
		// create, so it runs only from OnLoad on, never during construction.
		bool loaded;

		public string Caption
		{
			get { return Text; }
			set { Text = value; }
		}

		public Dialog()
		{
			panel = new Panel();
			buttonPanel = new Panel();
			okButton = new Button();
			cancelButton = new Button();

			okButton.Text = "OK";
			okButton.UseVisualStyleBackColor = true;
			okButton.Click += new EventHandler(okButton_Click);
			cancelButton.Text = "Cancel";
			cancelButton.UseVisualStyleBackColor = true;
			cancelButton.Click += new EventHandler(cancelButton_Click);
			buttonPanel.Controls.Add(okButton);
			buttonPanel.Controls.Add(cancelButton);

			// The panel comes first in the tab order, so its first field gets the focus.
			Controls.Add(panel);
			Controls.Add(buttonPanel);

			AcceptButton = okButton;
			CancelButton = cancelButton;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			// Subclasses keep this width and set their own height in OnLoad.
			ClientSize = new Size(400, 220);
		}

		/// <summary>
		/// Lays out the controls before the Load event, so that its handlers and the subclasses'
		/// OnLoad, after base.OnLoad, can size the dialog from them (cancelButton.Bottom, ...).
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			loaded = true;
			DoLayout();
			base.OnLoad(e);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (loaded)
				DoLayout();
		}

		/// <summary>
		/// Places panel and buttonPanel, both from the top to the bottom of the dialog, and OK
		/// and Cancel at the top of buttonPanel. Subclasses call this first, then place their
		/// own controls.
		/// </summary>
		protected virtual void DoLayout()
		{
			int columnWidth = ButtonWidth + 2 * ButtonMargin;
			int height = ClientSize.Height;

			panel.Bounds = new Rectangle(0, 0, Math.Max(0, ClientSize.Width - columnWidth), height);
			buttonPanel.Bounds = new Rectangle(panel.Right, 0, columnWidth, height);
			okButton.Bounds = new Rectangle(ButtonMargin, Filler, ButtonWidth, ButtonHeight);
			cancelButton.Bounds = new Rectangle(ButtonMargin, okButton.Bottom + Filler,
				ButtonWidth, ButtonHeight);
		}

		/// <summary>
		/// Closes the dialog with DialogResult.Cancel.
		/// </summary>
		protected virtual void OnCancel()
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// OK closes the dialog only when this returns true.
		/// </summary>
		public virtual bool ValidateResult()
		{
			return true;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			if (ValidateResult())
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			OnCancel();
		}
	}
}
