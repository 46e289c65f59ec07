/*
 * Runs a long job in timed steps inside a dialog, showing a label and a progress bar, with a Pause
 * button in place of the hidden OK button. Start asks the subclass's OnStart for the step count
 * and starts a 100 ms timer. Each tick calls OnStep with the last returned step and moves the bar.
 * A negative result, or one equal to the maximum, ends the run through OnAborted or OnFinished,
 * then Stop, which calls OnStop and closes the dialog with OK.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ObveTro
{
	public class ProgressDialog : Dialog
	{
		Label label;
		ProgressBar bar;
		Timer timer;
		Button pauseButton;

		// If "Paused" shows the "Resume" button instead of "Pause"
		bool  paused;

		public string ProgressText
		{
			get { return label.Text; }
			set { label.Text = value; }
		}

		public int Maximum
		{
			get { return bar.Maximum; }
			set { bar.Maximum = value; }
		}

		bool disposed;
		
		public void Dispose()
		{
			// The flag keeps the timer from being disposed twice; base Dispose still runs on every
			// call.
			if (!disposed)
				timer.Dispose();
			disposed = true;
			base.Dispose();
		}

		public ProgressDialog()
		{
			label = new Label();
			bar = new ProgressBar();
			timer = new Timer();
			timer.Enabled = false;
			paused = false;

			panel.Controls.Add(label);
			panel.Controls.Add(bar);

			pauseButton = new Button();
			pauseButton.Text = "Pause";
			pauseButton.Bounds = okButton.Bounds;
			pauseButton.UseVisualStyleBackColor = true;
			okButton.Hide();
			buttonPanel.Controls.Add(pauseButton);
			pauseButton.Click += new EventHandler(OnPause);

			timer.Interval = 100;
			timer.Tick += new EventHandler(timer_Tick);
		}

		void Cancel()
		{
		}

		protected override void OnCancel()
		{
			// Stops the timer first so no further step runs after cancelling.
			timer.Enabled = false;
			base.OnCancel();
		}

		void menuCancel_Click(object sender, EventArgs e)
		{
			Cancel();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			ClientSize = new Size(ClientRectangle.Width, cancelButton.Bottom + Filler);
		}

		void OnPause(object sender, EventArgs e)
		{
			if (paused)
			{
				paused = false;
				timer.Enabled = true;
				pauseButton.Text = "Pause";
			}
			else
			{
				timer.Enabled = false;
				paused = true;
				pauseButton.Text = "Resume";
			}
		}

		void timer_Tick(object sender, EventArgs e)
		{
			// The timer stays off while OnStep runs and comes back on only after a successful
			// step, so steps never overlap and a pause between ticks takes effect.
			timer.Enabled = false;
			if (paused)
				return;

			int next = OnStep(nextStep);

			// With a maximum of 3 and steps returning 1, 2, 3, the bar shows 1 then 2, and the
			// third return ends the run with OnFinished.
			if (next < 0 || next == bar.Maximum)
			{
				if (next == bar.Maximum)
					OnFinished();
				else
					OnAborted();
				Stop();
				return;
			}
			bar.Value = next;
			nextStep = next;
			timer.Enabled = true;
		}

		protected override void DoLayout()
		{
			base.DoLayout();
			label.Bounds = new Rectangle(Filler, Filler, panel.Width - 2 * Filler, LabelHeight); 
			bar.Bounds = new Rectangle(Filler, 2* Filler + LabelHeight, panel.Width - 2 * Filler, LabelHeight);
			pauseButton.Bounds = okButton.Bounds;
		}

		// Returns false if can't start or we found nothing to do, true if we start the dialog
		int nextStep;
		public bool Start()
		{
			bar.Minimum = 0;
			nextStep = 0;
			int max = OnStart();
			// A count of zero or less leaves the timer off, so no step runs.
			if (max <= 0)
				return false;
			bar.Maximum = max;
			timer.Interval = 100;
			timer.Enabled = true;
			return true;
		}

		public void Stop()
		{
			OnStop();
			DialogResult = DialogResult.OK;
		}

		public virtual int OnStart()
		{
			return 0;
		}

		public virtual void OnStop()
		{
		}

		public virtual void OnFinished()
		{
		}

		public virtual void OnAborted()
		{
		}

		public virtual int OnStep(int next)
		{
			return -1;
		}
	}
}
