/*
 * These tests drive the note list's jobs through a real MainForm: find, categories, filter, sort,
 * templates, text and backup import, and text and HTML export. Each test fills a fresh folder
 * through Note, starts the form on it with Ui.Start, and queues answers with Ui.Answer before the
 * call that opens the dialog. Assertions then check the list, the open outline, the files and the
 * registry. Every test disposes the form in finally. Tests that change the master categories or
 * the filter in the registry also write them back to empty there, so the next test starts clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObveTro.Tests
{
	public class ListJobTests
	{
		/// <summary>
		/// Writes a note: its name, then items whose leading tabs give their levels below it.
		/// </summary>
		static string Note(string dir, string name, CategorySet cats, params string[] lines)
		{
			string path = Ui.Note(dir, name, lines);
			// A null set is written as an empty one, so every note made here carries a category
			// record.
			new FileManager().WriteFileCategories(cats ?? new CategorySet(), path);
			return path;
		}

		/// <summary>
		/// Ticks the named categories in a FilterDialog or CategoriesDialog (and no others).
		/// </summary>
		static void Tick(Form f, params string[] cats)
		{
			// Each item's Checked is set to its membership, so names left out are unticked.
			// Tick(f) with no names clears every tick. Single throws if the dialog holds no
			// ListView or more than one.
			foreach (ListViewItem item in Ui.All(f).OfType<ListView>().Single().Items)
				item.Checked = cats.Contains(item.Text);
		}

		/// <summary>
		/// Answers Mono's Open/Save file dialog: types the path into its file name box and
		/// presses its Open or Save button.
		/// </summary>
		static Action<Form> FileName(string path)
		{
			return f =>
			{
				// The file name box is found as the only ComboBox with DropDown style.
				Ui.All(f).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
				// The button is chosen by the dialog's title: a title starting with "Save" gets
				// Save, any other gets Open.
				Ui.Button(f, f.Text.StartsWith("Save") ? "Save" : "Open");
			};
		}

		[Fact]
		public void FindsANoteByNameThenInsideNotesAndNext()
		{
			string dir = Ui.NewFolder();
			Note(dir, "Garden", null, "Roses", "Milk thistle");
			Note(dir, "Groceries", null, "Bread", "Milk");
			Note(dir, "Work plan", null, "Call Bob");
			MainForm form = Ui.Start(dir);
			try
			{
				NoteListView list = form.noteListView;
				// Find Next stays disabled until a first search succeeds.
				Assert.False(form.menuFileFindNext.Enabled);
				// Typing "PLAN" finds "Work plan", so the name search ignores case.
				Ui.Answer(Ui.Type("PLAN"));
				list.OnFind();
				Assert.Equal("Work plan", list.listView.FocusedItem.Text);
				Assert.True(form.menuFileFindNext.Enabled);

				// Ticking the prompt's only check box searches inside notes. "milk" first matches
				// Garden's item 2, "Milk thistle", because item 0 is the name and item 1 is
				// "Roses".
				Ui.Answer(f => { Ui.All(f).OfType<CheckBox>().Single().Checked = true; Ui.Type("milk")(f); });
				list.OnFind();
				Assert.Equal("Garden", form.noteView.DocumentName);
				Assert.Equal(2, form.noteView.Outline.CurrentItem);

				// The search goes on from Garden to Groceries, where item 2 is "Milk".
				form.menuFileFindNext.PerformClick();
				Assert.Equal("Groceries", form.noteView.DocumentName);
				Assert.Equal(2, form.noteView.Outline.CurrentItem);

				// With no note listed there is nothing to search inside.
				form.noteListView.Filter = new CategorySet { "Family" };
				form.noteListView.RefreshNoteList();
				Ui.Answer(Ui.Ok, Ui.Ok);
				form.menuFileFindNext.PerformClick();
				// Only the last message said is checked.
				Assert.Equal("ObveTro: Not found", Ui.Said[Ui.Said.Count - 1]);
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void CategoriesOfTheOpenNoteAndOfSelectedNotes()
		{
			string dir = Ui.NewFolder();
			string garden = Note(dir, "Garden", null, "Roses");
			string groceries = Note(dir, "Groceries", new CategorySet { "Home" }, "Milk");
			string work = Note(dir, "Work plan", null, "Call Bob");
			// Emptying the master list makes the dialog show the default list asserted below.
			RegistryManager.WriteCategories("Master Categories", new CategorySet());
			MainForm form = Ui.Start(dir);
			try
			{
				// The open note (Garden): the master list starts with the defaults; tick Fun, add
				// " Shop", remove Family, tick Shop: what is ticked at OK is saved.
				string[] ticked = null;
				Ui.Answer(f =>
				{
					ListView cats = Ui.All(f).OfType<ListView>().Single();
					Assert.Equal(new[] { "Family", "Fun", "Home", "Templates", "Work" }, cats.Items.Cast<ListViewItem>().Select(i => i.Text));
					Tick(f, "Fun");
					Ui.Answer(Ui.Type(" Shop"));
					Ui.Button(f, "Add");
					cats.Items.Cast<ListViewItem>().Single(i => i.Text == "Family").Selected = true;
					Ui.Button(f, "Remove");
					cats.Items.Cast<ListViewItem>().Single(i => i.Text == "Shop").Checked = true;
					// The ticks are read before OK, while the dialog still exists.
					ticked = cats.CheckedItems.Cast<ListViewItem>().Select(i => i.Text).ToArray();
					Ui.Ok(f);
				});
				form.noteView.OnCategories();
				// The categories reach the file only on SaveNote, so they are read back after it.
				form.noteView.SaveNote();
				Assert.Equal(new[] { "Fun", "Shop" }, ticked);
				Assert.Equal(new CategorySet { "Fun", "Shop" }, new FileManager().ReadFileCategories(garden));

				// Refresh List keeps the ticks; Cancel leaves the note's categories as they were.
				Ui.Answer(f =>
				{
					Tick(f, "Home");
					Ui.Button(f, "Refresh List");
					ticked = Ui.All(f).OfType<ListView>().Single().CheckedItems.Cast<ListViewItem>().Select(i => i.Text).ToArray();
					Ui.Cancel(f);
				});
				form.noteView.OnCategories();
				form.noteView.SaveNote();
				Assert.Equal(new[] { "Home" }, ticked);
				Assert.Equal(new CategorySet { "Fun", "Shop" }, new FileManager().ReadFileCategories(garden));
				// The Add and Remove from the first dialog stay in the master list despite this
				// Cancel: Family is gone and Shop is in.
				Assert.Equal(new CategorySet { "Fun", "Home", "Shop", "Templates", "Work" }, RegistryManager.ReadCategories("Master Categories", null));

				// Groceries (Home) and Work plan selected in the list: untick Home, tick Work.
				ListView lv = form.noteListView.listView;
				// The list is sorted by name (Garden, Groceries, Work plan), so rows 1 and 2 are
				// the two other notes, and the open note's row is deselected.
				lv.Items[0].Selected = false;
				lv.Items[1].Selected = lv.Items[2].Selected = true;
				Ui.Answer(f =>
				{
					// Home shows ticked because a selected note, Groceries, has it. Tick then
					// leaves only Work, so both notes end with exactly {Work}.
					Assert.True(Ui.All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == "Home").Checked);
					Tick(f, "Work");
					Ui.Ok(f);
				});
				form.noteListView.OnCategories();
				Assert.Equal(new CategorySet { "Work" }, new FileManager().ReadFileCategories(groceries));
				Assert.Equal(new CategorySet { "Work" }, new FileManager().ReadFileCategories(work));

				// Under a filter, a note whose categories leave it leaves the list, and the list
				// still finds the others: Groceries from the list, then the open Work plan.
				form.noteListView.Filter = new CategorySet { "Work" };
				form.noteListView.RefreshNoteList();
				// Tick leaves only Fun, which drops Work from the changed note, so the Work filter
				// no longer lists it.
				Ui.Answer(f => { Tick(f, "Fun"); Ui.Ok(f); });
				form.noteListView.OnCategories();
				Assert.Equal(new[] { "Work plan" }, Ui.Listed(form));
				form.noteListView.SelectEntry(0);
				form.noteListView.OnOpenNote();
				Ui.Answer(f => { Tick(f, "Home"); Ui.Ok(f); });
				form.noteView.OnCategories();
				form.noteView.SaveNote();
				Assert.Empty(Ui.Listed(form));

				// Refresh brings back categories that notes have and the master list lacks.
				RegistryManager.WriteCategories("Master Categories", new CategorySet { "Work" });
				// The master list holds only Work, and the notes hold Garden {Fun, Shop},
				// Groceries {Fun} and Work plan {Home}. The union is Fun, Home, Shop, Work,
				// compared after sorting.
				Assert.Equal(new[] { "Fun", "Home", "Shop", "Work" }, NoteListView.RefreshCategories().OrderBy(c => c));
			}
			finally
			{
				form.Dispose();
				// The master list is emptied so later tests start from the defaults.
				RegistryManager.WriteCategories("Master Categories", new CategorySet());
			}
		}

		[Fact]
		public void FilterShowsMatchingNotesAndIsKeptForTheNextStart()
		{
			string dir = Ui.NewFolder();
			Note(dir, "Garden", new CategorySet { "Home", "Fun" }, "Roses");
			Note(dir, "Groceries", new CategorySet { "Home" }, "Milk");
			Note(dir, "Loose", null, "Anything");
			Note(dir, "Work plan", new CategorySet { "Work" }, "Call Bob");
			RegistryManager.WriteCategories("Master Categories", new CategorySet());
			MainForm form = Ui.Start(dir);
			try
			{
				// Ticking "<unfiled>" next to Home lists the notes with Home (Garden, Groceries)
				// and the note with no category (Loose), but not Work plan.
				Ui.Answer(f => { Tick(f, "Home", "<unfiled>"); Ui.Ok(f); });
				form.filterButton.PerformClick();
				Assert.Equal(new[] { "Garden", "Groceries", "Loose" }, Ui.Listed(form));
				Assert.True(form.filterButton.Checked && form.filterButton.Owner.Visible);

				Ui.Answer(f =>
				{
					Tick(f, "Home", "Fun");
					// Exclusive keeps only notes with every ticked category: Garden has both Home
					// and Fun, while Groceries has only Home.
					Ui.All(f).OfType<RadioButton>().Single(r => r.Text == "Exclusive").Checked = true;
					Ui.Ok(f);
				});
				form.noteListView.OnFilter();
				Assert.Equal(new[] { "Garden" }, Ui.Listed(form));
				form.Dispose();

				// Kept for the next start, shown also with no note to list.
				form = Ui.Start(Ui.NewFolder());
				Assert.True(form.filterButton.Checked);
				form.Dispose();
				form = Ui.Start(dir);
				Assert.Equal(new[] { "Garden" }, Ui.Listed(form));
				Assert.True(form.filterButton.Checked);

				// With no tick the filter is off: all four notes are listed and the button is
				// unchecked.
				Ui.Answer(f => { Tick(f); Ui.Ok(f); });
				form.noteListView.OnFilter();
				Assert.Equal(4, Ui.Listed(form).Length);
				Assert.False(form.filterButton.Checked);
			}
			finally
			{
				form.Dispose();
				// The filter's categories and its Exclusive mode are both reset, or the next start
				// would open filtered.
				RegistryManager.WriteCategories("Filter", new CategorySet());
				RegistryManager.WriteInt("Filter", "Exclusive", 0);
				RegistryManager.WriteCategories("Master Categories", new CategorySet());
			}
		}

		[Fact]
		public void SortsTheListByNameCreationAndLastWrite()
		{
			string dir = Ui.NewFolder();
			// Created b, a, c. Mono reports as creation time the older of the last status change
			// and the last write (a file's birth time cannot be set here), so the last writes lie in
			// the future and are set in the order of creation.
			string[] names = { "b", "a", "c" };
			// Last writes by name: b in 2092, a in 2090, c in 2091. Sorting by last write
			// therefore gives b, c, a.
			int[] years = { 2092, 2090, 2091 };
			string[] paths = names.Select(n => Note(dir, n, null, "x")).ToArray();
			for (int i = 0; i < names.Length; i++)
			{
				// The pause keeps each file's status change, and so its reported creation time,
				// apart, giving creation order b, a, c.
				Thread.Sleep(20);
				File.SetCreationTime(paths[i], DateTime.Now.AddDays(i - 10));
				File.SetLastWriteTime(paths[i], new DateTime(years[i], 1, 1));
			}
			MainForm form = Ui.Start(dir);
			try
			{
				Assert.Equal(new[] { "a", "b", "c" }, Ui.Listed(form));
				// Row 1 is "b". After sorting by Newest it moves to the last row but keeps the
				// focus, so the focus follows the note and not the row.
				form.noteListView.SelectEntry(1);
				form.noteListView.OnSortOrder(SortOption.Newest);
				Assert.Equal(new[] { "c", "a", "b" }, Ui.Listed(form));
				Assert.Equal("b", form.noteListView.listView.FocusedItem.Text);
				form.noteListView.OnSortOrder(SortOption.Recent);
				Assert.Equal(new[] { "b", "c", "a" }, Ui.Listed(form));
				form.noteListView.OnSortOrder(SortOption.AZ);
				Assert.Equal(new[] { "a", "b", "c" }, Ui.Listed(form));
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void TemplateCopyDropsTheTemplatesCategoryAndTakesTheFilters()
		{
			string dir = Ui.NewFolder();
			Note(dir, "Other", null, "x");
			string trip = Note(dir, "Trip", new CategorySet { "Fun" }, "Passport", "\tValid?");
			RegistryManager.WriteCategories("Master Categories", new CategorySet { "Fun", "Templates" });
			MainForm form = Ui.Start(dir);
			try
			{
				// Row 1 is Trip, since "Other" sorts first.
				form.noteListView.ActivateNote(1);
				// One OK is queued for each of the two calls. Calling twice shows that Templates
				// is neither added twice to the note nor to the master list.
				Ui.Answer(Ui.Ok, Ui.Ok);
				form.noteView.OnSaveAsTemplate();
				form.noteView.OnSaveAsTemplate();
				Assert.Equal(new CategorySet { "Fun", "Templates" }, new FileManager().ReadFileCategories(trip));
				Assert.Equal(new CategorySet { "Fun", "Templates" }, RegistryManager.ReadCategories("Master Categories", null));

				form.noteListView.Filter = new CategorySet { "Work", "<unfiled>" };
				// The template chooser has one ListBox, and Trip is its selected entry because
				// Trip is the only template.
				Ui.Answer(f => { Assert.Equal("Trip", Ui.All(f).OfType<ListBox>().Single().Text); Ui.Ok(f); });
				// A note held open by another program cannot be read; the templates are still offered.
				using (new FileStream(Path.Combine(dir, "Other.cn"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					form.noteListView.OnNewFromTemplate();
				// The copy has no path until saved. It is then saved as Trip(1).cn, because
				// Trip.cn exists.
				Assert.Null(form.noteView.CurrentPath);
				Assert.Equal(new[] { "Trip", "Passport", "Valid?" }, form.noteView.Outline.Items.Select(i => i.Text));
				form.noteView.SaveNote();
				Assert.Equal(new CategorySet { "Fun", "Work" }, new FileManager().ReadFileCategories(Path.Combine(dir, "Trip(1).cn")));
				Assert.Equal(new CategorySet { "Fun", "Templates" }, new FileManager().ReadFileCategories(trip));
			}
			finally
			{
				form.Dispose();
				RegistryManager.WriteCategories("Master Categories", new CategorySet());
			}
		}

		/// <summary>
		/// Import: the first line is the name, a line at no tab is at level 1, each tab one level
		/// deeper; "X " and "O " give a checked and an unchecked check box. Export gives it back.
		/// </summary>
		[Fact]
		public void ImportedTextKeepsLevelsAndChecksAndExportsBack()
		{
			string dir = Ui.NewFolder();
			// "\tX Socks" gives Socks at level 2 with a ticked box; "\t\tWool" gives Wool at level
			// 3 with no box.
			string text = "Packing\nClothes\n\tX Socks\n\tO Hat\n\t\tWool\nOld passport\n";
			string txt = Path.Combine(dir, "packing.txt");
			File.WriteAllText(txt, text);
			MainForm form = Ui.Start(dir);
			try
			{
				Ui.Answer(FileName(txt));
				form.noteListView.OnImport();
				ItemArray items = form.noteView.Outline.Items;
				Assert.Equal(new[] { "Packing", "Clothes", "Socks", "Hat", "Wool", "Old passport" }, items.Select(i => i.Text));
				Assert.Equal(new[] { 0, 1, 2, 2, 3, 1 }, items.Select(i => i.Level));
				Assert.Equal(new[] { false, false, true, true, false, false }, items.Select(i => i.ShowCheck));
				Assert.Equal(new[] { false, false, true, false, false, false }, items.Select(i => i.Check));

				string back = Path.Combine(dir, "back.txt");
				// The Save dialog is answered with the path, and one OK follows it.
				Ui.Answer(FileName(back), Ui.Ok);
				form.noteView.ExportFile();
				// Export must give back the same text, trailing newline included.
				Assert.Equal(text, File.ReadAllText(back));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Writes one backup record: a placeholder for the next record's offset, then 1003, the
		/// name, the creation and write times as FILETIME values and the categories. A note file
		/// body follows with version 8, both flags false and the items. Item 0 is the name at level
		/// 0, and every other item is at level 1.
		/// </summary>
		static void BackupNote(BinaryWriter bw, string name, DateTime created, DateTime written, CategorySet cats, params string[] items)
		{
			// The record's start is kept so the placeholder can be filled in once the end is
			// known.
			long start = bw.BaseStream.Position;
			bw.Write(0);	// the offset of the next record, written below
			bw.Write(1003);
			FileManager.WriteString(name, bw);
			bw.Write(created.ToFileTime());
			bw.Write(written.ToFileTime());
			cats.Serialize(bw);
			bw.Write(FileManager.AnsiSignature);
			bw.Write(8);
			bw.Write(false);	// encrypted
			bw.Write(false);	// hide checked
			// The count includes the name item.
			bw.Write(items.Length + 1);
			for (int i = 0; i <= items.Length; i++)
			{
				bw.Write(2);	// item version
				bw.Write(i == 0 ? 0 : 1);
				bw.Write(true);
				bw.Write(false);
				bw.Write(false);
				bw.Write(0);
				bw.Write(0xFFFFFF);
				bw.Write(0xFF00FF);
				FileManager.WriteString(i == 0 ? name : items[i - 1], bw);
			}
			// The end position goes into the placeholder. The writer then returns to the end, so
			// the next record follows this one.
			long end = bw.BaseStream.Position;
			bw.Seek((int)start, SeekOrigin.Begin);
			bw.Write((int)end);
			bw.Seek((int)end, SeekOrigin.Begin);
		}

		[Fact]
		public void BackupFileNotesAreExtractedWithTheirCategoriesAndDates()
		{
			string dir = Ui.NewFolder();
			string cnb = Path.Combine(Ui.NewFolder(), "notes.cnb");
			DateTime written = new DateTime(2021, 3, 4, 5, 6, 7);
			using (BinaryWriter bw = new BinaryWriter(File.Create(cnb)))
			{
				bw.Write(1004);
				bw.Write(0);
				bw.Write(0L);
				// Trip is written one day after it was created, and Shop is written two days
				// before Trip.
				BackupNote(bw, "Trip", written.AddDays(-1), written, new CategorySet { "Fun", "Travel" }, "Passport", "Tickets");
				BackupNote(bw, "Shop", written.AddDays(-3), written.AddDays(-2), new CategorySet { "Home" }, "Milk");
			}
			RegistryManager.WriteCategories("Master Categories", new CategorySet { "Fun", "Home" });
			MainForm form = Ui.Start(dir);
			try
			{
				// The open dialog is answered first, then an OK for the message asserted below.
				Ui.Answer(FileName(cnb), Ui.Ok);
				form.noteListView.OnImport();
				Assert.Contains("extract 2 notes", Ui.Said[Ui.Said.Count - 1]);
				Assert.Equal(new[] { "Shop", "Trip" }, Ui.Listed(form));
				string trip = Path.Combine(dir, "Trip.cn"), shop = Path.Combine(dir, "Shop.cn");
				// Only the note's own record is copied, nothing of the next one.
				Assert.DoesNotContain("S\0h\0o\0p\0", System.Text.Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(trip)));
				Assert.Equal(new[] { "Trip", "Passport", "Tickets" }, new FileManager().LoadFile(trip).Select(i => i.Text));
				Assert.Equal(new[] { "Shop", "Milk" }, new FileManager().LoadFile(shop).Select(i => i.Text));
				Assert.Equal(new CategorySet { "Fun", "Travel" }, new FileManager().ReadFileCategories(trip));
				Assert.Equal(new CategorySet { "Home" }, new FileManager().ReadFileCategories(shop));
				// The extracted file's last write time is taken from the record's written time.
				Assert.Equal(written, File.GetLastWriteTime(trip));
				Assert.Equal(written.AddDays(-2), File.GetLastWriteTime(shop));
				Assert.Equal(new CategorySet { "Fun", "Home", "Travel" }, RegistryManager.ReadCategories("Master Categories", null));
			}
			finally
			{
				form.Dispose();
				RegistryManager.WriteCategories("Master Categories", new CategorySet());
			}
		}

		[Fact]
		public void HtmlExportNestsListsAndWritesAttachmentsBeside()
		{
			string dir = Ui.NewFolder();
			Note(dir, "Trip", null, "Passport", "\tValid?", "Tickets");
			MainForm form = Ui.Start(dir);
			try
			{
				// Item 2 is "Valid?" (Trip, Passport, Valid?, Tickets), so the link must appear in
				// its li.
				form.noteView.Outline.Items[2].Attach = new Attachment { type = AttachmentType.Native, rtfBuffer = System.Text.Encoding.ASCII.GetBytes(@"{\rtf1 renew}") };
				string html = Path.Combine(dir, "trip.html");
				Ui.Answer(FileName(html), Ui.Ok);
				form.noteView.ExportFile();
				// Tags lose their attributes. Each newline and the whitespace before it become
				// "<>", which is then removed, leaving only the tag structure and the text.
				string tags = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(html), @"<(/?\w+)[^>]*>|\s*\n", "<$1>").Replace("<>", "");
				Assert.Contains("<body><p>Trip</p><ul><li><span>Passport</span><ul><li><span>Valid?</span> <a>file1.rtf</a></li></ul></li><li><span>Tickets</span></li></ul></body>", tags);
				// The attachment's bytes are written unchanged into trip_files beside the HTML
				// file.
				Assert.Equal(@"{\rtf1 renew}", File.ReadAllText(Path.Combine(dir, "trip_files", "file1.rtf")));
			}
			finally
			{
				form.Dispose();
			}
		}
	}
}
