using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObveTro.Tests
{
	/// <summary>
	/// Starting, and creating, typing, saving, opening, renaming and deleting notes; the notes
	/// folder; windows that show only a note.
	/// </summary>
	public class NoteTests
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		static string[] Texts(ItemArray items)
		{
			return items.Select(i => i.Text).ToArray();
		}

		static string[] Files(string folder)
		{
			return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
		}

		/// <summary>
		/// Clicks the mouse (twice for a double-click) at a point of the control, then puts the
		/// pointer back: with no window manager the keys can follow the pointer.
		/// </summary>
		static void Click(Control control, Point at, int times)
		{
			Point p = control.PointToScreen(at);
			Ui.Keys("mousemove", p.X.ToString(), p.Y.ToString(), "click", "--repeat", times.ToString(), "1", "mousemove", "restore");
		}

		/// <summary>
		/// Presses the key in the list on its row. The list is focused each time: under Mono a
		/// message box closing leaves the focus on the NoteListView around it.
		/// </summary>
		static void ListKey(MainForm form, int row, string key)
		{
			form.noteListView.SelectEntry(row);
			form.noteListView.listView.Focus();
			Ui.Keys("key", key);
		}

		[Fact]
		public void TypedItemsKeepTheirLevelsAfterSaveAndReopen()
		{
			string notes = Ui.NewFolder();
			MainForm form = Ui.Start(notes);
			try
			{
				form.noteView.Outline.Focus();
				Ui.Keys("type", "Groceries");
				Ui.Keys("key", "Escape", "Return");
				Ui.Keys("type", "Milk");
				Ui.Keys("key", "Return", "Tab");
				Ui.Keys("type", "Skimmed");
				Ui.Keys("key", "Return");
				Ui.Keys("key", "shift+Tab");
				Ui.Keys("type", "Bread");
				Ui.Keys("key", "ctrl+s");
				Assert.True(File.Exists(Path.Combine(notes, "Groceries.cn")));
				Assert.Equal("Groceries", form.noteListView.listView.Items[0].Text);

				ListKey(form, 0, "Right");
				ItemArray items = form.noteView.Outline.Items;
				Assert.Equal(new[] { "Groceries", "Milk", "Skimmed", "Bread" }, items.Select(i => i.Text));
				Assert.Equal(new[] { 0, 1, 2, 1 }, items.Select(i => i.Level));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// The first run records the trial start; once it is over 30 days old, notes neither open
		/// nor get created, at start or later, and nothing is left to type into.
		/// </summary>
		[Fact]
		public void StartListsTheNotesOpensTheFirstAndTheTrialGuardsThem()
		{
			string notes = Ui.NewFolder();
			Ui.Note(notes, "Alpha", "one");
			Ui.Note(notes, "Beta");
			RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\QuaraTra\ObveTro\Registration");
			object trial = key.GetValue("TrialStart");
			key.DeleteValue("TrialStart", false);
			MainForm form = null, expired = null;
			try
			{
				form = Ui.Start(notes);
				Assert.Equal(new[] { "Alpha", "Beta" }, Ui.Listed(form));
				Assert.Equal(new[] { "Alpha", "one" }, Texts(form.noteView.Outline.Items));
				Assert.True(form.noteView.Visible);
				Assert.InRange(RegistryManager.ReadTime("Registration", "TrialStart", DateTime.MinValue), DateTime.Now.AddMinutes(-1), DateTime.Now);

				RegistryManager.WriteTime("Registration", "TrialStart", DateTime.Now.AddDays(-31));
				int said = Ui.Said.Count;
				Ui.Answer(Ui.Ok, Ui.Ok);
				Ui.Menu(form, "File", "New Note");
				ListKey(form, 1, "Right");
				Assert.Equal(Path.Combine(notes, "Alpha.cn"), form.noteView.CurrentPath);
				Assert.Equal(new[] { "Alpha", "one" }, Texts(form.noteView.Outline.Items));

				Ui.Answer(Ui.Ok);
				expired = Ui.Start(notes);
				Assert.False(expired.noteView.Visible);
				Assert.Null(expired.noteView.CurrentPath);
				Ui.Menu(expired, "Edit", "Today's Date");
				Ui.Menu(expired, "File", "Save");
				Assert.Equal(new[] { "Alpha.cn", "Beta.cn" }, Files(notes));
				Assert.Equal(3, Ui.Said.Skip(said).Count(s => s.Contains("more than 30 days")));
			}
			finally
			{
				if (trial != null)
					key.SetValue("TrialStart", trial);
				else
					key.DeleteValue("TrialStart", false);
				form?.Dispose();
				expired?.Dispose();
			}
		}

		/// <summary>
		/// Ctrl+N in the list starts a note; it is saved 30 s after the last change (the timer's
		/// tick), on switching to another note and on closing the window.
		/// </summary>
		[Fact]
		public void NewNoteIsSavedAfterAPauseOnSwitchingAndOnClosing()
		{
			string notes = Ui.NewFolder();
			string alpha = Ui.Note(notes, "Alpha", "one");
			string beta = Path.Combine(notes, "Beta.cn");
			MainForm form = Ui.Start(notes);
			try
			{
				form.noteListView.listView.Focus();
				Ui.Keys("key", "ctrl+n");
				Ui.Keys("type", "Beta");
				Ui.Keys("key", "Return");
				Ui.Keys("type", "two");
				Timer timer = (Timer)typeof(NoteView).GetField("dirtyTimer", Private).GetValue(form.noteView);
				Assert.True(timer.Enabled);
				Assert.Equal(30000, timer.Interval);
				typeof(Timer).GetMethod("OnTick", Private).Invoke(timer, new object[] { EventArgs.Empty });
				Assert.Equal(new[] { "Beta", "two" }, Texts(new FileManager().LoadFile(beta)));
				Assert.Equal(new[] { "Alpha", "Beta" }, Ui.Listed(form));

				Ui.Keys("type", "!");
				ListKey(form, 0, "Right");
				Assert.Equal(new[] { "Beta", "two!" }, Texts(new FileManager().LoadFile(beta)));

				Ui.Keys("key", "Down", "End");
				Ui.Keys("type", "!");
				// A save that fails keeps the note open when the user cancels the close.
				File.Delete(alpha);
				Directory.CreateDirectory(alpha);
				Ui.Said.Clear();
				Ui.Answer(Ui.Ok, Ui.Cancel);
				ListKey(form, 1, "Right");
				Assert.Contains("close the note anyway", Ui.Said.Last());
				Assert.Equal("one!", form.noteView.Outline.Items[1].Text);
				Directory.Delete(alpha);
				form.Close();
				Assert.Equal(new[] { "Alpha", "one!" }, Texts(new FileManager().LoadFile(alpha)));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Enter leaves the caret where it split the item, Backspace there joins it back; Home,
		/// End and the arrows move the caret, PageUp/PageDown scroll, a double-click selects a word.
		/// </summary>
		[Fact]
		public void EnterSplitsAtTheCaretBackspaceJoinsAndKeysMoveIt()
		{
			string notes = Ui.NewFolder();
			Ui.Note(notes, "Plan", new[] { "Buy milk today" }.Concat(Enumerable.Range(1, 60).Select(i => "Line " + i)).ToArray());
			MainForm form = Ui.Start(notes);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				outline.Focus();
				Ui.Keys("key", "Down", "End", "Home", "Right", "Right", "Right", "Right", "Return");
				Ui.Keys("type", "fresh ");
				Assert.Equal(new[] { "Buy ", "fresh milk today" }, Texts(outline.Items).Skip(1).Take(2));
				Ui.Keys("key", "Home", "BackSpace", "End");
				Ui.Keys("type", "!");
				Ui.Keys("key", "Down", "Home");
				Ui.Keys("type", "#");
				Ui.Keys("key", "Up", "End", "Left");
				Ui.Keys("type", "?");
				Assert.Equal(new[] { "Buy fresh milk today?!", "#Line 1" }, Texts(outline.Items).Skip(1).Take(2));

				Ui.Keys("key", "Next");
				Assert.True(outline.AutoScrollPosition.Y < 0);
				Ui.Keys("key", "Prior");
				Assert.Equal(0, outline.AutoScrollPosition.Y);

				Ui.Keys("key", "Home");
				Caret caret = (Caret)typeof(OutlineControl).GetField("caret", Private).GetValue(outline);
				Click(outline, new Point(caret.Position.X + 4, caret.Position.Y + 4), 2);
				Ui.Keys("type", "Get");
				Assert.Equal("Get fresh milk today?!", outline.Items[1].Text);
				// Shift+Right at the end of the text goes on to the next item, as Right does.
				Ui.Keys("key", "End", "Left", "shift+Right", "shift+Right");
				Ui.Keys("type", ".");
				Assert.Equal(new[] { "Get fresh milk today?!", ".#Line 1" }, Texts(outline.Items).Skip(1).Take(2));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Enter in the list opens the note too, but Mono's ListView handles it only in
		/// Application.Run's loop, not in DoEvents: it was tried in the running program.
		/// </summary>
		[Fact]
		public void NotesOpenFromTheListByDoubleClickAndRightArrow()
		{
			string notes = Ui.NewFolder();
			Ui.Note(notes, "Alpha", "one");
			Ui.Note(notes, "Beta", "two");
			MainForm form = Ui.Start(notes);
			try
			{
				ListView list = form.noteListView.listView;
				Rectangle label = list.Items[1].GetBounds(ItemBoundsPortion.Label);
				Click(list, new Point(label.X + 5, label.Y + label.Height / 2), 2);
				Assert.Equal(new[] { "Beta", "two" }, Texts(form.noteView.Outline.Items));
				Assert.Equal(Path.Combine(notes, "Beta.cn"), form.noteView.CurrentPath);
				ListKey(form, 0, "Right");
				Assert.Equal(new[] { "Alpha", "one" }, Texts(form.noteView.Outline.Items));

				// With no note listed there is nothing to open.
				form.noteListView.Filter = new CategorySet { "Work" };
				form.noteListView.RefreshNoteList();
				Exception thrown = null;
				System.Threading.ThreadExceptionEventHandler failed = (s, e) => thrown = e.Exception;
				Application.ThreadException += failed;
				ListKey(form, 0, "Right");
				Application.ThreadException -= failed;
				Assert.Null(thrown);
				Assert.Equal(new[] { "Alpha", "one" }, Texts(form.noteView.Outline.Items));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// What differs before version 8: no hide-checked flag before 2, no encrypted flag before
		/// 3, ANSI strings before 4, version 7's extra flag, items of version 1 without a bullet
		/// colour, and the ATT0 attachment.
		/// </summary>
		[Fact]
		public void OlderFileVersionsLoadWithTheirOwnLayouts()
		{
			string folder = Ui.NewFolder();
			byte[] body = Encoding.ASCII.GetBytes(@"{\rtf1 old}");
			foreach (int version in new[] { 1, 3, 7 })
			{
				string path = Path.Combine(folder, "V" + version + ".cn");
				int itemVersion = version < 7 ? 1 : 2;
				using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
				{
					bw.Write(FileManager.AnsiSignature);
					bw.Write(version);
					if (version == 7)
						bw.Write(false);
					if (version >= 3)
						bw.Write(false);	// encrypted
					if (version >= 2)
						bw.Write(true);	// hide checked
					bw.Write(2);
					foreach (string text in new[] { "Title", "Child" })
					{
						bw.Write(itemVersion);
						bw.Write(text == "Title" ? 0 : 1);
						bw.Write(true);	// open
						bw.Write(true);	// check box shown
						bw.Write(text == "Child");	// checked
						bw.Write(0x0000FF);	// text colour, 0x00BBGGRR
						bw.Write(0xFFFFFF);
						if (itemVersion >= 2)
							bw.Write(0x00FF00);
						if (version < 4)
						{
							bw.Write((byte)text.Length);
							bw.Write(Encoding.ASCII.GetBytes(text));
						}
						else
							FileManager.WriteString(text, bw);
					}
					bw.Write(1001);	// ATT0
					bw.Write(1);
					bw.Write(60 + body.Length);
					for (int i = 0; i < 15; i++)
						bw.Write(i == 4 ? 3 : 0);
					bw.Write(body);
				}

				bool hide;
				CategorySet cats;
				string password;
				ItemArray loaded = new FileManager().LoadFile(path, out hide, true, out cats, true, out password);
				Assert.Equal(new[] { "V" + version, "Child" }, Texts(loaded));
				Assert.Equal(version >= 2, hide);
				Assert.Equal(1, loaded[1].Level);
				Assert.True(loaded[1].ShowCheck && loaded[1].Check);
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), loaded[1].TextColor.ToArgb());
				Assert.Equal((itemVersion >= 2 ? Color.FromArgb(0, 255, 0) : NoteView.DefaultBulletColor).ToArgb(), loaded[1].BulletColor.ToArgb());
				Assert.Equal(@"{\rtf1 old}", FileManager.AsciiToString(loaded[1].Attach.rtfBuffer));
				Assert.Equal(3, loaded[1].Attach.typeZoom);
			}
		}

		/// <summary>
		/// The note is saved under its first line, also when Enter or Backspace changes that
		/// line; a first line edited back to the note's name keeps the file.
		/// </summary>
		[Fact]
		public void EditingTheFirstLineRenamesTheNote()
		{
			string notes = Ui.NewFolder();
			Ui.Note(notes, "Alpha", "one");
			Ui.Note(notes, "Beta");
			MainForm form = Ui.Start(notes);
			try
			{
				form.noteView.Outline.Focus();
				Ui.Keys("type", " list");
				Ui.Keys("key", "ctrl+s");
				Assert.Equal(new[] { "Alpha list.cn", "Beta.cn" }, Files(notes));
				Assert.Equal(new[] { "Alpha list", "Beta" }, Ui.Listed(form));

				Ui.Keys("type", "x");
				Ui.Keys("key", "BackSpace", "ctrl+s");
				Assert.Equal(new[] { "Alpha list.cn", "Beta.cn" }, Files(notes));

				Ui.Keys("key", "Left", "Left", "Left", "Left", "Left", "Return", "ctrl+s");
				Assert.Equal(new[] { "Alpha.cn", "Beta.cn" }, Files(notes));
				Assert.Equal(new[] { "Alpha", " list", "one" }, Texts(new FileManager().LoadFile(Path.Combine(notes, "Alpha.cn"))));
				Ui.Keys("key", "BackSpace", "ctrl+s");
				Assert.Equal(new[] { "Alpha list.cn", "Beta.cn" }, Files(notes));
				Assert.Equal(new[] { "Alpha list", "Beta" }, Ui.Listed(form));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// The context menu, Delete and Backspace delete after confirmation; the list stays in
		/// step with its files, so a later rename replaces the right entry.
		/// </summary>
		[Fact]
		public void NotesAreDeletedFromTheListAfterConfirmation()
		{
			string notes = Ui.NewFolder();
			foreach (string name in new[] { "Ant", "Bee", "Cat", "Dog", "Eel" })
				Ui.Note(notes, name);
			MainForm form = Ui.Start(notes);
			try
			{
				NoteListView list = form.noteListView;
				list.SelectEntry(0);
				Ui.Answer(Ui.Ok);
				list.listView.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == "Delete").PerformClick();
				Assert.False(form.noteView.Visible);
				Ui.Menu(form, "File", "Save");
				Ui.Answer(Ui.Cancel);
				ListKey(form, 3, "Delete");
				Assert.Equal(new[] { "Bee", "Cat", "Dog", "Eel" }, Ui.Listed(form));
				Ui.Answer(Ui.Ok);
				ListKey(form, 3, "Delete");
				Ui.Answer(Ui.Ok);
				ListKey(form, 2, "BackSpace");
				Assert.Equal(new[] { "Bee.cn", "Cat.cn" }, Files(notes));
				Assert.Equal(new[] { "Bee", "Cat" }, Ui.Listed(form));
				Assert.Contains("Really delete selected notes?", Ui.Said.Last());

				ListKey(form, 0, "Right");
				Ui.Keys("type", "s");
				Ui.Keys("key", "ctrl+s");
				Assert.Equal(new[] { "Bees.cn", "Cat.cn" }, Files(notes));
				Assert.Equal(new[] { "Bees", "Cat" }, Ui.Listed(form));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// File > Notes Folder copies the notes into the chosen folder on Yes; notes left in the
		/// old AppData folder move into the notes folder at start.
		/// </summary>
		[Fact]
		public void NotesFolderCopiesTheNotesThereAndAppDataNotesMoveIn()
		{
			string old = Ui.NewFolder(), chosen = Ui.NewFolder();
			Ui.Note(old, "Alpha");
			string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaraTra", "ObveTro");
			Directory.CreateDirectory(appData);
			Ui.Note(appData, "Legacy");
			MainForm form = null;
			try
			{
				form = Ui.Start(old);
				Assert.Equal(new[] { "Alpha.cn", "Legacy.cn" }, Files(old));
				Assert.Empty(Files(appData));

				Ui.Answer(f =>
				{
					// Mono's FolderBrowserDialog shows a form that keeps its dialog in "owner".
					FolderBrowserDialog dialog = (FolderBrowserDialog)f.GetType().GetField("owner", Private).GetValue(f);
					dialog.SelectedPath = chosen;
					Ui.Ok(f);
				}, f => Ui.Button(f, "Yes"));
				Ui.Menu(form, "File", "Notes Folder...");
				Assert.Equal(new[] { "Alpha.cn", "Legacy.cn" }, Files(chosen));
				Assert.Equal(chosen, RegistryManager.ReadString("Preferences", "Directory", null));
				Assert.Equal(Path.Combine(chosen, "Alpha.cn"), form.noteListView.listView.Items[0].Tag);
			}
			finally
			{
				form?.Dispose();
				Directory.Delete(appData, true);
			}
		}

		/// <summary>
		/// The arguments a second window gets (NoteView.ActivateNewWindow) open a window of only
		/// the note, which stays in that window although Multiple Windows is on.
		/// </summary>
		[Fact]
		public void ArgumentsOpenANoteOnlyWindowForNewTemplateImportOrPath()
		{
			string notes = Ui.NewFolder();
			string alpha = Ui.Note(notes, "Alpha", "one");
			string template = Ui.Note(notes, "Weekly", "Monday");
			new FileManager().WriteFileCategories(new CategorySet { "Templates" }, template);
			string import = Path.Combine(notes, "import.txt");
			File.WriteAllText(import, "Trip\n\tTickets\n");
			RegistryManager.WriteBool(RegistryManager.Prefs, "MultipleWindows", true);
			try
			{
				foreach (string arg in new[] { "[New]", "[NewFromTemplate]" + template, "[NewFromImport]" + import, alpha })
				{
					MainForm form = Ui.Start(notes, arg);
					try
					{
						Assert.True(form.IsNoteOnlyView);
						Assert.False(form.noteListView.Visible);
						Assert.True(form.noteView.Visible);
						if (arg == "[New]")
						{
							form.noteView.Outline.Focus();
							Ui.Keys("type", "Fresh");
						}
						form.Close();
					}
					finally
					{
						form.Dispose();
					}
				}
				Assert.Equal(new[] { "Alpha.cn", "Fresh.cn", "Trip.cn", "Weekly(1).cn", "Weekly.cn", "import.txt" }, Files(notes));
				Assert.Equal(new[] { "Weekly(1)", "Monday" }, Texts(new FileManager().LoadFile(Path.Combine(notes, "Weekly(1).cn"))));
				Assert.Empty(new FileManager().ReadFileCategories(Path.Combine(notes, "Weekly(1).cn")));
				Assert.Equal(new[] { 0, 1 }, new FileManager().LoadFile(Path.Combine(notes, "Trip.cn")).Select(i => i.Level));

				// The program as a user starts it: a note whose name has a space, opened from the
				// list with a double-click, starts a second window with its whole path.
				string other = Ui.NewFolder();
				Ui.Note(other, "Alpha");
				string old = Ui.Note(other, "Old v7");
				RegistryManager.WriteString(RegistryManager.Prefs, "Directory", other);
				Registry.CurrentUser.OpenSubKey(@"Software\QuaraTra\ObveTro\Preferences").Flush();
				using (Process first = Process.Start(new ProcessStartInfo("mono", "ObveTro.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
				{
					string[] second = null;
					int pid = 0;
					try
					{
						Ui.Keys("search", "--sync", "--name", "Alpha$", "sleep", "1", "mousemove", "0", "0", "mousemove", "--window", "%1", "60", "69", "click", "--repeat", "2", "1", "mousemove", "restore");
						for (int i = 0; i < 100 && pid == 0; i++)
						{
							System.Threading.Thread.Sleep(100);
							foreach (string proc in Directory.GetDirectories("/proc").Where(d => d != "/proc/" + first.Id))
							{
								try
								{
									string[] args = File.ReadAllText(proc + "/cmdline").Split('\0');
									if (args.Any(a => a.StartsWith(other)))
									{
										second = args;
										pid = int.Parse(Path.GetFileName(proc));
									}
								}
								catch (IOException) { }
							}
						}
					}
					finally
					{
						first.Kill();
						if (pid != 0)
							Process.GetProcessById(pid).Kill();
					}
					Assert.Equal(old, second[second.Length - 2]);
				}
			}
			finally
			{
				RegistryManager.WriteBool(RegistryManager.Prefs, "MultipleWindows", false);
			}
		}
	}
}
