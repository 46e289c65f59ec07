/*
 * Searches the note files listed in a ListView for text, one file per progress step, starting at
 * StartIndex and offering to wrap to the top once the end is reached. A hit selects and scrolls to
 * that file and records it in Found, FoundFile and FoundItem. OnStep returns -1 whenever the
 * search stops.
 */
using System;
using System.Windows.Forms;

namespace ObveTro
{
	public class FindInFilesDlg : ProgressDialog
	{
		public ListView ListView;
		public string FindText;
		public int StartIndex;
		public bool Found;
		public int FoundFile;
		public int FoundItem;
		private bool secondPass;
		private int count;
		private int startIndex;
		private bool ignoreErrors;

		public FindInFilesDlg()
		{
			Caption = "Finding text inside notes";
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			startIndex = StartIndex;
			// Starting at 0 already covers every file, so no wrap-around prompt is offered.
			secondPass = startIndex == 0;
			ignoreErrors = false;
			Found = false;
			Start();
		}
		public override int OnStart()
		{
			ProgressText = ListView.Items[startIndex].Text;
			count = ListView.Items.Count - startIndex;
			return count;
		}
		public override void OnStop()
		{
		}
		public override int OnStep(int next)
		{
			int fileIdx = next + startIndex;
			string fileName = (string)ListView.Items[fileIdx].Tag;
			try
			{
				FileManager file = new FileManager();
				ItemArray items = file.LoadFile(fileName);
				if (items != null)
				{
					int pos = items.Find(FindText, 0);
					items.Clear();
					if (pos >= 0)
					{
						ListView.SelectedIndexCollection selections = ListView.SelectedIndices;
						foreach (int index in selections)
							ListView.Items[index].Selected = false;

						ListView.Items[fileIdx].Selected = true;
						ListView.Items[fileIdx].Focused = true;
						ListView.EnsureVisible(fileIdx);
						Found = true;
						FoundFile = fileIdx;
						FoundItem = pos;
						return -1;
					}
				}
			}
			catch (Exception)
			{
				// The first unreadable file asks the user; OK sets ignoreErrors so later failures
				// are skipped without asking.
				if (!ignoreErrors)
				{
					if (DialogResult.OK == MessageBox.Show("File " + fileName + " could not be searched. Do you want to continue, ignoring further errors?", "ObveTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
						ignoreErrors = true; //and keep going
					else
						return -1;
				}
			}
			next++;
			if (next >= count)
			{
				if (secondPass)
				{
					MessageBox.Show("Not found", "ObveTro");
					return -1;
				}
				else
				{
					if (DialogResult.OK == MessageBox.Show("Not found: search again from top?", "ObveTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
					{
						// The second pass covers the files skipped at first. With 10 files and
						// StartIndex 4, files 4–9 are searched first, then count becomes 4 and
						// files 0–3 are searched.
						secondPass = true;
						count = startIndex;
						startIndex = 0;
						Maximum = count;
						ProgressText = ListView.Items[0].Text;
						return 0;
					}
					else
						return -1;
				}
			}
			ProgressText = ListView.Items[next + startIndex].Text;
			return next;
		}
	}
}
