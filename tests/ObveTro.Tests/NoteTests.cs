using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObveTro.Tests
{
	public class NoteTests
	{
		[Fact]
		public void TypedItemsKeepTheirLevelsAfterSaveAndReopen()
		{
			string notes = Ui.NewFolder();
			MainForm form = Ui.Start(notes);
			try
			{
				form.noteView.Outline.Focus();
				Ui.Keys("type", "Groceries");
				Ui.Keys("key", "Return");
				Ui.Keys("type", "Milk");
				Ui.Keys("key", "Return", "Tab");
				Ui.Keys("type", "Skimmed");
				Ui.Keys("key", "Return");
				Ui.Keys("key", "shift+Tab");
				Ui.Keys("type", "Bread");
				Ui.Keys("key", "ctrl+s");
				Assert.True(File.Exists(Path.Combine(notes, "Groceries.cn")));
				Assert.Equal("Groceries", form.noteListView.listView.Items[0].Text);

				form.noteListView.listView.Focus();
				Ui.Keys("key", "Return");
				ItemArray items = form.noteView.Outline.Items;
				Assert.Equal(new[] { "Groceries", "Milk", "Skimmed", "Bread" }, items.Select(i => i.Text));
				Assert.Equal(new[] { 0, 1, 2, 1 }, items.Select(i => i.Level));
			}
			finally
			{
				form.Dispose();
			}
		}
	}
}
