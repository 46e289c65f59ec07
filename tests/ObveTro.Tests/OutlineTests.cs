/*
 * Drives the note window through its menus, simulated keys and the mouse, then checks the note's
 * items. Open saves an outline built from tab-indented lines into a fresh folder and starts the
 * window on it. Lines reads the outline back in the same form, so each result compares as a string
 * array. Click pumps messages after each command so it finishes before the assertions. Answers to
 * the dialogs a command raises are queued with Ui.Answer before the command, in the order the
 * dialogs appear. Laid tells whether an item is shown, and finally blocks reset static flags,
 * default colours and stored preferences.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObveTro.Tests
{
	/// <summary>
	/// The item commands, check boxes, colours, time stamps and Find of the open note, reached
	/// from the window's Edit and Item menus, its keys and the mouse.
	/// </summary>
	public class OutlineTests
	{
		/// <summary>
		/// Indices are 0 Shopping, 1 Fruit, 2 Apples, 3 Pears, 4 Bread, 5 Cheese; Fruit is the only
		/// item with children, so it is the group the tests cut, drag and close.
		/// </summary>
		static readonly string[] Shopping = { "Shopping", "\tFruit", "\t\tApples", "\t\tPears", "\tBread", "\tCheese" };

		/// <summary>
		/// Saves a note, one tab per level, in a notes folder of its own and opens its window.
		/// </summary>
		static MainForm Open(params string[] lines)
		{
			string notes = Ui.NewFolder();
			ItemArray items = new ItemArray();
			foreach (string line in lines)
				items.Add(new Item { Level = line.Length - line.TrimStart('\t').Length, Text = line.TrimStart('\t') });
			// The file is named after the first line, so each note's title is also its file name
			// in the folder.
			new FileManager().SaveFile(Path.Combine(notes, lines[0] + ".cn"), items, new NoteView(null));
			return Ui.Start(notes);
		}

		static string[] Lines(MainForm form)
		{
			// This is the inverse of Open's parsing, so an unchanged note reads back exactly as
			// the array it was opened with.
			return form.noteView.Outline.Items.Select(i => new string('\t', i.Level) + i.Text).ToArray();
		}

		static void Click(MainForm form, string menu, string item)
		{
			// Ampersands are stripped so access-key markers don't affect matching; First throws
			// when no menu matches, so a renamed command fails the test rather than being skipped.
			MenuItem m = form.Menu.MenuItems.Cast<MenuItem>().First(x => x.Text.Replace("&", "") == menu);
			m.MenuItems.Cast<MenuItem>().First(x => x.Text.Replace("&", "") == item).PerformClick();
			Application.DoEvents();
		}

		static void Select(MainForm form, int index)
		{
			// The text tests show that the second and third arguments give the selection start and
			// length inside the item, and that -1 puts the caret at the end of its text.
			form.noteView.Outline.SetCurrentItem(index, 0, 0, false);
		}

		/// <summary>
		/// Selects Bread and Cheese as Shift+Down from Bread does: the current item is Cheese.
		/// </summary>
		static void SelectDownwards(MainForm form)
		{
			Select(form, 5);
			// Making Cheese current first and then selecting from Bread leaves the current item at
			// the bottom of the selection.
			form.noteView.Outline.MultiSelect(4, 5);
		}

		/// <summary>
		/// Where the item is laid out in the outline, in outline coordinates; empty when hidden.
		/// </summary>
		static RectangleF Laid(OutlineControl outline, int index)
		{
			// The private field is read by reflection. Items that are not laid out, under a closed
			// parent or hidden because checked, have no entry, so the method returns Empty for
			// them.
			FieldInfo field = typeof(OutlineControl).GetField("itemData", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (ItemData d in (IList)field.GetValue(outline))
				if (d.itemIndex == index)
					return d.rect;
			return RectangleF.Empty;
		}

		[Fact]
		public void CutAndPasteOfAGroupKeepsItsChildrenAndUndoRestoresThem()
		{
			MainForm form = Open(Shopping);
			try
			{
				// Cutting Fruit takes Apples and Pears with it.
				Select(form, 1);
				Click(form, "Edit", "Cut");
				Assert.Equal(new[] { "Shopping", "\tBread", "\tCheese" }, Lines(form));
				// Undo asks for confirmation, so an Ok is queued before each Undo.
				Ui.Answer(Ui.Ok);
				Click(form, "Edit", "Undo");
				Assert.Equal(Shopping, Lines(form));

				// Trace: the cut leaves Shopping, Bread, Cheese. Pasting at Cheese (2) puts the
				// group after Cheese. Pasting at Bread (1) puts a second copy after Bread, so
				// paste inserts after the current item and keeps the clipboard.
				Click(form, "Edit", "Cut");
				Select(form, 2);
				Click(form, "Edit", "Paste");
				Select(form, 1);
				Click(form, "Edit", "Paste");
				Assert.Equal(new[] { "Shopping", "\tBread", "\tFruit", "\t\tApples", "\t\tPears", "\tCheese", "\tFruit", "\t\tApples", "\t\tPears" }, Lines(form));
				Assert.Equal("Paste", form.noteView.UndoCommand);
				Ui.Answer(Ui.Ok);
				Click(form, "Edit", "Undo");
				// Undo reverts only the second paste.
				Assert.Equal(new[] { "Shopping", "\tBread", "\tCheese", "\tFruit", "\t\tApples", "\t\tPears" }, Lines(form));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// A text selection cuts and pastes as text, and text of several lines pastes as items,
		/// whether its lines end as on Windows (CR LF) or as under X (LF).
		/// </summary>
		[Fact]
		public void TextCutAndPastesAndLinesPasteAsItems()
		{
			MainForm form = Open(Shopping);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				// Selects the first four characters of Cheese, so the cut takes "Chee" as plain
				// text and leaves "se".
				outline.SetCurrentItem(5, 0, 4, false);
				Click(form, "Edit", "Cut");
				Assert.Equal("Chee", Clipboard.GetText());
				// With the caret at the end of Bread, the cut text joins that item instead of
				// becoming a new item.
				outline.SetCurrentItem(4, -1, 0, false);
				Click(form, "Edit", "Paste");
				Assert.Equal(new[] { "\tBreadChee", "\tse" }, Lines(form).Skip(4));

				// LF and CR LF endings both split lines. The first line joins the current item at
				// the caret, and the others become new items at its level.
				Clipboard.SetText("Milk\nEggs\r\nTea");
				outline.SetCurrentItem(5, -1, 0, false);
				Click(form, "Edit", "Paste");
				Assert.Equal(new[] { "\tBreadChee", "\tseMilk", "\tEggs", "\tTea" }, Lines(form).Skip(4));
				Ui.Answer(Ui.Ok);
				Click(form, "Edit", "Undo");
				Assert.Equal(new[] { "\tBreadChee", "\tse" }, Lines(form).Skip(4));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Shift+Down leaves the current item at the bottom of the selection; undo still puts the
		/// deleted or cut items back where they were.
		/// </summary>
		[Fact]
		public void UndoPutsItemsSelectedDownwardsBack()
		{
			MainForm form = Open(Shopping);
			try
			{
				// Both commands run on the same window, one after the other. Only Delete asks for
				// confirmation, so its answer is queued only for Delete.
				foreach (string command in new[] { "Delete", "Cut" })
				{
					SelectDownwards(form);
					if (command == "Delete")
						Ui.Answer(Ui.Ok);
					Click(form, "Edit", command);
					// Take(4) is Shopping without Bread and Cheese.
					Assert.Equal(Shopping.Take(4), Lines(form));
					Ui.Answer(Ui.Ok);
					Click(form, "Edit", "Undo");
					Assert.Equal(Shopping, Lines(form));
				}
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void ItemCommandsAndTheirUndo()
		{
			MainForm form = Open(Shopping);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				// After each command, undo must bring back the whole note, not just the changed
				// item.
				Action undo = () => { Ui.Answer(Ui.Ok); Click(form, "Edit", "Undo"); Assert.Equal(Shopping, Lines(form)); };
				Select(form, 4);
				// The new item is empty and goes after Bread at Bread's level.
				Click(form, "Item", "New Item");
				Assert.Equal(new[] { "\tBread", "\t", "\tCheese" }, Lines(form).Skip(4));
				undo();
				Select(form, 5);
				Click(form, "Item", "Move Right");
				Assert.Equal("\t\tCheese", Lines(form)[5]);
				undo();
				Select(form, 2);
				// Apples moves up to level 1, and Pears stays at level 2, so it now sits under
				// Apples.
				Click(form, "Item", "Move Left");
				Assert.Equal(new[] { "\tApples", "\t\tPears" }, Lines(form).Skip(2).Take(2));
				undo();

				Select(form, 1);
				// Closing Fruit hides Apples, and opening it again shows Apples.
				Click(form, "Item", "Open/Close");
				Assert.Equal(RectangleF.Empty, Laid(outline, 2));
				Click(form, "Item", "Open/Close");
				Assert.NotEqual(RectangleF.Empty, Laid(outline, 2));
				Select(form, 3);
				// Close All is run with Pears current. Pears is hidden, but whatever item is
				// current afterwards must still be laid out.
				Click(form, "Item", "Close All");
				Assert.Equal(RectangleF.Empty, Laid(outline, 3));
				Assert.NotEqual(RectangleF.Empty, Laid(outline, outline.CurrentItem));
				Click(form, "Item", "Open All");
				Assert.NotEqual(RectangleF.Empty, Laid(outline, 3));
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void DraggingABulletMovesTheItemWithItsChildren()
		{
			MainForm form = Open(Shopping);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				RectangleF fruit = Laid(outline, 1), cheese = Laid(outline, 5);
				// The press lands 8 pixels right of the item's left edge, half way down its row.
				Point from = outline.PointToScreen(new Point((int)fruit.Left + 8, (int)(fruit.Top + fruit.Height / 2)));
				Point to = outline.PointToScreen(new Point((int)cheese.Left + 40, (int)(cheese.Top + cheese.Height / 2)));
				// The first move of dy pixels comes before the move to the target. A 12-pixel move
				// starts a drag, and the 2-pixel move below counts as a click.
				Action<int> drag = dy =>
				{
					Ui.Keys("mousemove", from.X.ToString(), from.Y.ToString());
					Ui.Keys("mousedown", "1");
					Ui.Keys("mousemove", from.X.ToString(), (from.Y + dy).ToString());
					Ui.Keys("mousemove", to.X.ToString(), to.Y.ToString());
					Ui.Keys("mouseup", "1");
				};
				drag(12);
				string[] moved = { "Shopping", "\tBread", "\tCheese", "\tFruit", "\t\tApples", "\t\tPears" };
				// Fruit moves with its children to after Cheese, the item it was dropped on.
				Assert.Equal(moved, Lines(form));
				Assert.Equal("Move", form.noteView.UndoCommand);

				// Dropped below the last item, Cheese stays where it is.
				RectangleF pears = Laid(outline, 5);
				// After the move Cheese is at index 2, so that row's top is used, with the old
				// left edge and height.
				from = outline.PointToScreen(new Point((int)cheese.Left + 8, (int)(Laid(outline, 2).Top + cheese.Height / 2)));
				to = outline.PointToScreen(new Point((int)pears.Left + 40, (int)pears.Bottom + 40));
				drag(12);
				Assert.Equal(moved, Lines(form));
				form.Dispose();

				// Scrolled down, a bullet pressed with a slight move of the pointer is clicked: Fruit
				// closes.
				form = Open(new[] { "Long" }.Concat(Enumerable.Range(1, 60).Select(i => "\tLine " + i)).Concat(Shopping.Skip(1)).ToArray());
				outline = form.noteView.Outline;
				outline.ScrollToEnd();
				Application.DoEvents();
				fruit = Laid(outline, 61);
				// Laid is in outline coordinates. AutoScrollPosition.Y is negative when scrolled,
				// so adding it gives the client point of the bullet on screen.
				from = to = outline.PointToScreen(new Point((int)fruit.Left + 8, (int)(fruit.Top + fruit.Height / 2) + outline.AutoScrollPosition.Y));
				Assert.True(outline.AutoScrollPosition.Y < 0);
				drag(2);
				Assert.False(outline.Items[61].Open);
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void DeleteAllCheckedRemovesCheckedGroupsAndUndoBringsThemBack()
		{
			MainForm form = Open(Shopping);
			try
			{
				// Check boxes must be shown before Check can mark Fruit and Cheese.
				Click(form, "Item", "Checkbox for All");
				Select(form, 1);
				Click(form, "Item", "Check");
				Select(form, 5);
				Click(form, "Item", "Check");
				// Delete All Checked raises two dialogs, and each gets an Ok.
				Ui.Answer(Ui.Ok, Ui.Ok);
				Click(form, "Item", "Delete All Checked");
				// Checking Fruit removes Apples and Pears along with it.
				Assert.Equal(new[] { "Shopping", "\tBread" }, Lines(form));
				Click(form, "Edit", "Undo");
				Assert.Equal(Shopping, Lines(form));
				Assert.True(form.noteView.Outline.Items[1].Check && form.noteView.Outline.Items[5].Check);

				Click(form, "Item", "Uncheck All");
				Assert.DoesNotContain(form.noteView.Outline.Items, i => i.Check);
				Click(form, "Item", "No Checkboxes");
				SelectDownwards(form);
				Click(form, "Item", "Show Checkbox");
				// Show Checkbox applies to both selected items, Bread and Cheese.
				Assert.Equal(new[] { false, false, false, false, true, true }, form.noteView.Outline.Items.Select(i => i.ShowCheck));
				Ui.Answer(Ui.Ok);
				Click(form, "Edit", "Undo");
				Assert.DoesNotContain(form.noteView.Outline.Items, i => i.ShowCheck);
			}
			finally
			{
				form.Dispose();
			}
		}

		[Fact]
		public void HideCheckedSurvivesASaveAndReopen()
		{
			MainForm form = Open(Shopping);
			try
			{
				Select(form, 1);
				Click(form, "Item", "Show Checkbox");
				Click(form, "Item", "Check");
				Click(form, "Item", "Hide All Checked");
				Assert.Equal(RectangleF.Empty, Laid(form.noteView.Outline, 1));
				Click(form, "File", "Save");
				form.Dispose();

				// The flag is cleared before the restart, so the assertion proves that it is
				// restored on reopening.
				OutlineControl.HideChecked = false;
				form = Ui.Start(NoteListView.CurrentDirectory);
				Assert.True(OutlineControl.HideChecked && form.menuHideAllChecked.Checked);
				Assert.Equal(RectangleF.Empty, Laid(form.noteView.Outline, 1));
				// Pears stays hidden because its parent Fruit is hidden, while Bread, unchecked,
				// is shown.
				Assert.Equal(RectangleF.Empty, Laid(form.noteView.Outline, 3));
				Assert.NotEqual(RectangleF.Empty, Laid(form.noteView.Outline, 4));
			}
			finally
			{
				form.Dispose();
				// The flag is static, so it is cleared here to keep it from leaking into other
				// tests.
				OutlineControl.HideChecked = false;
			}
		}

		static int RedPixels(OutlineControl outline, int index)
		{
			RectangleF row = Laid(outline, index);
			using (Bitmap bitmap = new Bitmap(outline.Width, outline.Height))
			{
				// The row rectangle is used directly as bitmap coordinates, which holds because
				// this outline is not scrolled.
				outline.DrawToBitmap(bitmap, new Rectangle(Point.Empty, outline.Size));
				int count = 0;
				for (int y = (int)row.Top; y < (int)row.Bottom; y++)
					for (int x = (int)row.Left; x < (int)row.Right; x++)
					{
						Color c = bitmap.GetPixel(x, y);
						// Only strongly red pixels count: pure red (255, 0, 0) counts, while black
						// text and a white background never do.
						if (c.R > 150 && c.G < 100 && c.B < 100)
							count++;
					}
				return count;
			}
		}

		/// <summary>
		/// The colours apply to all the selected items, show in each, undo together, and with Set
		/// Default colour the first line of new notes, also after a restart.
		/// </summary>
		[Fact]
		public void ColoursOfTheSelectedItemsAndTheirDefaults()
		{
			MainForm form = Open(Shopping);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				SelectDownwards(form);
				// The answer is queued before the dialog opens. Choose ticks the dialog's only
				// check box, which here makes the colour the default for new notes.
				Ui.Answer(Choose(Color.Red));
				Click(form, "Item", "Text Color...");
				Assert.True(RedPixels(outline, 4) > 0 && RedPixels(outline, 5) > 0);
				Ui.Answer(Ui.Ok);
				Click(form, "Edit", "Undo");
				Assert.Equal(0, RedPixels(outline, 4) + RedPixels(outline, 5));

				Select(form, 4);
				Ui.Answer(Choose(Color.Red), Choose(Color.Yellow), Choose(Color.Blue));
				Click(form, "Item", "Text Color...");
				Click(form, "Item", "Background Color...");
				Click(form, "Item", "Bullet Color...");
				Item bread = outline.Items[4];
				Assert.Equal(new[] { Color.Red.ToArgb(), Color.Yellow.ToArgb(), Color.Blue.ToArgb() }, new[] { bread.TextColor.ToArgb(), bread.BackColor.ToArgb(), bread.BulletColor.ToArgb() });
				form.Dispose();

				// The in-memory defaults are reset before a new window starts on an empty folder.
				// The new note's title still gets red, yellow and blue, so the defaults are read
				// back from stored preferences.
				NoteView.DefaultTextColor = Color.Black;
				NoteView.DefaultBackgroundColor = Color.White;
				NoteView.DefaultBulletColor = Color.Pink;
				form = Ui.Start(Ui.NewFolder());
				Item title = form.noteView.Outline.Items[0];
				Assert.Equal(new[] { Color.Red.ToArgb(), Color.Yellow.ToArgb(), Color.Blue.ToArgb() }, new[] { title.TextColor.ToArgb(), title.BackColor.ToArgb(), title.BulletColor.ToArgb() });
			}
			finally
			{
				form.Dispose();
				// DeleteValue with false does not throw when a value is missing.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\QuaraTra\ObveTro\Preferences", true))
					foreach (string name in new[] { "DefaultTextColor", "DefaultBackColor", "DefaultBulletColor" })
						key.DeleteValue(name, false);
				NoteView.DefaultTextColor = Color.Black;
				NoteView.DefaultBackgroundColor = Color.White;
				NoteView.DefaultBulletColor = Color.Pink;
			}
		}

		static Action<Form> Choose(Color color)
		{
			return f =>
			{
				// Single throws unless the dialog has exactly one check box.
				Ui.All(f).OfType<CheckBox>().Single().Checked = true;
				((MyColorDialog)f).SelectedColor = color;
				Ui.Ok(f);
			};
		}

		[Fact]
		public void TimeStampsInsertTheTimeTodayAndAPickedDate()
		{
			MainForm form = Open(Shopping);
			try
			{
				Rectangle calendar = Rectangle.Empty, panel = Rectangle.Empty;
				form.noteView.Outline.SetCurrentItem(4, -1, 0, false);
				// The time is taken before and after the command, so the test passes even if the
				// minute changes in between.
				string before = Clock.Now.ToShortTimeString();
				Click(form, "Edit", "Time Now");
				string after = Clock.Now.ToShortTimeString();
				Click(form, "Edit", "Today's Date");
				Ui.Answer(f =>
				{
					MonthCalendar picker = Ui.All(f).OfType<MonthCalendar>().Single();
					calendar = picker.Bounds;
					panel = picker.Parent.ClientRectangle;
					picker.SetDate(new DateTime(2024, 2, 29));
					Ui.Ok(f);
				});
				Click(form, "Edit", "Date...");
				string today = DateTime.Now.ToShortDateString(), picked = new DateTime(2024, 2, 29).ToShortDateString();
				// Time, today's date and the picked date are appended after Bread, each preceded
				// by a space.
				Assert.Contains(form.noteView.Outline.Items[4].Text, new[] { "Bread " + before + " " + today + " " + picked, "Bread " + after + " " + today + " " + picked });
				// The calendar must fit inside its parent's client area, not be clipped.
				Assert.True(panel.Contains(calendar), calendar + " in " + panel);
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Find searches after the current item, offers to search again from the top, opens a
		/// closed parent to show what it found; F3 finds the next or says "Not found"; an empty
		/// find text does nothing.
		/// </summary>
		[Fact]
		public void FindWrapsToTheTop()
		{
			MainForm form = Open(Shopping);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				Select(form, 1);
				// Closing Fruit hides Pears, so the find must open Fruit to show Pears.
				Click(form, "Item", "Open/Close");
				Select(form, 4);
				// The search starts at Bread and finds nothing below it. The Ok accepts searching
				// again from the top, where "pear" matches the first four characters of Pears.
				Ui.Answer(Ui.Type("pear"), Ui.Ok);
				Click(form, "Edit", "Find...");
				Assert.Contains("search again from the start", Ui.Said.Last());
				Assert.Equal(new[] { 3, 0, 4 }, new[] { outline.CurrentItem, outline.SelectionStart, outline.SelectionLength });
				Assert.NotEqual(RectangleF.Empty, Laid(outline, 3));

				// The key goes to the window under the pointer (Xvfb has no window manager).
				Point middle = outline.PointToScreen(new Point(outline.Width / 2, outline.Height / 2));
				Ui.Keys("mousemove", middle.X.ToString(), middle.Y.ToString());
				outline.Focus();
				// F3 from Pears again finds nothing below it; the Cancel declines starting over,
				// and the Ok dismisses the message that follows.
				Ui.Answer(Ui.Cancel, Ui.Ok);
				Ui.Keys("key", "F3");
				Assert.Equal("ObveTro: Not found", Ui.Said.Last());

				// An empty find text keeps the previous text and leaves the current item where it
				// was.
				Ui.Answer(Ui.Type(""));
				Click(form, "Edit", "Find...");
				Assert.Equal("pear", NoteView.FindText);
				Assert.Equal(3, outline.CurrentItem);
			}
			finally
			{
				form.Dispose();
			}
		}
	}
}
