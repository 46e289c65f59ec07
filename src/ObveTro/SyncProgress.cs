/*
 * Runs a SyncManager script as a progress dialog, performing one action per step and showing a
 * description of the action about to run. Normal completion calls StopSync, and an abort or a user
 * cancel calls AbortSync.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ObveTro
{
	class SyncProgress : ProgressDialog
	{
		private SyncManager syncManager;
		private List<SyncManager.ScriptAction> script;
		
		public SyncProgress(SyncManager parent, List<SyncManager.ScriptAction> scriptIn)
		{
			Caption = "Synchronizing notes on PC and Device";
			syncManager = parent;
			script = scriptIn;
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Start();
		}
		public override int OnStart()
		{
			// Labels the first action before any step runs, so the script needs at least one entry
			// here.
			SetProgressText(0);
			return script.Count;
		}
	
		public override int OnStep(int next)
		{
			if (!syncManager.DoAction(next))
				return -1;
			next++;
			// After the last action there is no next entry to describe, so the label is left
			// unchanged.
			if (next < script.Count)
				SetProgressText(next);
			return next;
		}
		public override void OnFinished()
		{
			syncManager.StopSync(true);
		}
		public override void OnAborted()
		{
			syncManager.AbortSync(true);
		}
		protected override void OnCancel()
		{
			syncManager.AbortSync(false);
			base.OnCancel();
		}
		private void SetProgressText(int index)
		{
			switch(script[index].command)
			{
				case SyncManager.ScriptCommand.CopyFromDevice:
					ProgressText = "Copying " + script[index].name + " from device"; break;
				case SyncManager.ScriptCommand.CopyToDevice:
					ProgressText = "Copying " + script[index].name + " to device"; break;
				case SyncManager.ScriptCommand.DeleteLocal:
					ProgressText = "Deleting " + script[index].name + " from PC"; break;
				case SyncManager.ScriptCommand.DeleteOnDevice:
					ProgressText = "Deleting " + script[index].name + " from device"; break;
			}
		}
	}

}
