/*
 * Drives a live MainForm, started by Ui.Start on a fresh notes folder, through its menus and
 * handlers. The tests cover passwords, the attachment editor, links, fonts kept in the registry,
 * drags into and out of the note list, shell drops through FileDropTarget, and shell icons.
 * Dialogs are answered by callbacks queued with Ui.Answer before the command that opens them, and
 * a callback can queue further answers for message boxes that its dialog raises. Ui.Said records
 * every text shown, so LastSaid is the latest message. Private handlers and fields are reached by
 * reflection with the Private flags, and each test disposes the form in a finally block so a
 * failed assertion leaves no window open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ObveTro.Tests
{
	public class MiscTests
	{
		/// <summary>
		/// Flags for private instance members reached by reflection.
		/// </summary>
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// Selects the note in the list and opens it.
		/// </summary>
		static void OpenFromList(MainForm form, string path)
		{
			form.noteListView.SelectEntry(path);
			Ui.Menu(form, "File", "Open Note");
		}

		static string LastSaid
		{
			get { return Ui.Said[Ui.Said.Count - 1]; }
		}

		[Fact]
		public void PasswordEncryptsTheNoteAndIsAskedWhenItOpens()
		{
			string notes = Ui.NewFolder();
			string path = Ui.Note(notes, "Secret", "Pin 4711");
			MainForm form = Ui.Start(notes);
			try
			{
				NoteView view = form.noteView;
				// The inner Ok is queued first because the mismatch message opens while this
				// callback runs. The first pair of entries differs and is refused; the second pair
				// matches and sets the password.
				Ui.Answer(f =>
				{
					Ui.Answer(Ui.Ok);
					Ui.Type("abc", "abd")(f);
					Ui.Type("abc", "abc")(f);
				});
				Ui.Menu(form, "File", "Password...");
				Assert.Contains("doesn't match", LastSaid);
				Assert.Equal("abc", view.Password);
				view.Categories = new CategorySet { "Home" };
				Ui.Menu(form, "File", "Save");
				Assert.DoesNotContain("Pin 4711", Encoding.Unicode.GetString(File.ReadAllBytes(path)));
				// The path-only LoadFile overload gives null for an encrypted note.
				Assert.Null(new FileManager().LoadFile(path));

				// A wrong password is typed and its error is dismissed; the failed open leaves the
				// note view hidden.
				Ui.Answer(Ui.Type("abd"), Ui.Ok);
				OpenFromList(form, path);
				Assert.Contains("not the correct password", LastSaid);
				Assert.False(view.Visible);
				Ui.Answer(Ui.Type("abc"));
				OpenFromList(form, path);
				// The last text shown is the prompt itself, so no error followed the right
				// password.
				Assert.StartsWith("Type password", Ui.Said[Ui.Said.Count - 1]);
				Assert.Equal("Pin 4711", view.Outline.Items[1].Text);
				Assert.Equal("abc", view.Password);
				Assert.Equal(new CategorySet { "Home" }, view.Categories);

				// The Clear button removes the password, and after saving the plain loader reads
				// the note again.
				Ui.Answer(f => { Ui.Button(f, "Clear"); Ui.Ok(f); });
				Ui.Menu(form, "File", "Password...");
				Ui.Menu(form, "File", "Save");
				Assert.Equal("Pin 4711", new FileManager().LoadFile(path)[1].Text);
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Opening an attachment and closing it unchanged must keep the note's unsaved edits.
		/// </summary>
		[Fact]
		public void AttachmentIsEditedKeptInTheNoteAndCleared()
		{
			string notes = Ui.NewFolder();
			string path = Ui.Note(notes, "Shop", "Milk", "Bread");
			string txt = Path.Combine(notes, "recipe.txt"), rtf = Path.Combine(notes, "copy.rtf");
			File.WriteAllText(txt, "from a file");
			MainForm form = Ui.Start(notes);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				// The item is edited to "Milks" before the attachment is opened; the reopened note
				// must still show it.
				outline.CurrentItem = 1;
				outline.Focus();
				Ui.Keys("key", "End");
				Ui.Keys("type", "s");
				Ui.Answer(f =>
				{
					// The attachment dialog holds exactly one RichTextBox.
					RichTextBox rich = Ui.All(f).OfType<RichTextBox>().Single();
					Ui.Keys("type", "Two litres");
					Ui.Menu(f, "Edit", "Select All");
					Ui.Menu(f, "Edit", "Cut");
					Assert.Equal("", rich.Text);
					Ui.Menu(f, "Edit", "Paste");
					Ui.Menu(f, "Edit", "Paste");
					Assert.StartsWith("Two litresTwo litres", rich.Text);
					// Pasted at the end, on the line after the last line break, where Mono's rich paste
					// fails (here on the empty RTF that its Select All and Copy give before an empty
					// line, with a text beside it), the text goes in plain.
					Ui.Menu(f, "Edit", "Select All");
					Ui.Keys("type", "Two litres");
					Ui.Keys("key", "Return");
					Ui.Menu(f, "Edit", "Select All");
					Ui.Menu(f, "Edit", "Copy");
					// The clipboard keeps the RTF from Copy and gains a plain-text form, so the
					// paste has text to fall back on.
					DataObject copied = new DataObject(DataFormats.Rtf, Clipboard.GetData(DataFormats.Rtf));
					copied.SetText("of milk");
					Clipboard.SetDataObject(copied);
					// Puts the caret at the very end, on the line after the line break.
					Ui.Keys("key", "ctrl+End");
					Ui.Menu(f, "Edit", "Paste");
					Assert.Equal("Two litres\nof milk", rich.Text);
					// The file is opened as type 1 (.txt) and saved as type 0 (.rtf).
					Ui.Answer(FileDialog(txt, 1));
					Ui.Menu(f, "File", "Open...");
					Ui.Answer(FileDialog(rtf, 0));
					Ui.Menu(f, "File", "Save...");
					Ui.Answer(g => { Ui.All(g).OfType<RadioButton>().First(r => r.Text.Replace("&", "") == "Landscape").Checked = true; Ui.Ok(g); });
					Ui.Menu(f, "File", "Page Setup...");
					// The landscape choice is read back from the dialog's private PrintDocument.
					Assert.True(((PrintDocument)typeof(AttachDlg).GetField("printDoc", Private).GetValue(f)).DefaultPageSettings.Landscape);
					Ui.Menu(f, "View", "Drawing");
					// Drawing view and zoom 200 are checked on the item after the note is
					// reopened.
					rich.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "Zoom 200").PerformClick();
					Ui.Menu(f, "File", "Close");
				});
				// The keystroke opens the attachment dialog that the queued callback works
				// through.
				Ui.Keys("key", "ctrl+j");
				// The saved file is RTF and holds the text opened from the .txt file.
				Assert.StartsWith(@"{\rtf", File.ReadAllText(rtf));
				Assert.Contains("from a file", File.ReadAllText(rtf));

				string shown = null;
				Ui.Answer(f =>
				{
					shown = Ui.All(f).OfType<RichTextBox>().Single().Text;
					Ui.Menu(f, "File", "Close");
				});
				Ui.Menu(form, "Item", "Attachment...");
				// Reopening shows the opened file's text, not the text typed before it.
				Assert.Equal("from a file", shown.Trim());

				OpenFromList(form, path);
				Assert.Equal("Milks", outline.Items[1].Text);
				Assert.True(outline.Items[1].Attach.drawing && outline.Items[1].Attach.drawZoom == 200);
				outline.CurrentItem = 1;
				Ui.Answer(f =>
				{
					shown = Ui.All(f).OfType<RichTextBox>().Single().Text;
					// Answers the confirmation that Clear raises.
					Ui.Answer(Ui.Ok);
					Ui.Menu(f, "Edit", "Clear");
					Ui.Menu(f, "File", "Close");
				});
				Ui.Menu(form, "Item", "Attachment...");
				Assert.Equal("from a file", shown.Trim());
				Assert.Contains("Clear Attachment?", LastSaid);
				Assert.Null(outline.Items[1].Attach);
				Ui.Menu(form, "File", "Save");
				// The cleared attachment stays gone in the saved file.
				Assert.Null(new FileManager().LoadFile(path)[1].Attach);
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// Answers Mono's open or save dialog: the file name, and the type (0 .rtf, 1 .txt).
		/// </summary>
		static Action<Form> FileDialog(string path, int type)
		{
			return f =>
			{
				// Combo boxes with TabIndex up to 2, in tab order, are the name box and then the
				// type box; the button with TabIndex 4 accepts.
				ComboBox[] boxes = Ui.All(f).OfType<ComboBox>().Where(c => c.TabIndex <= 2).OrderBy(c => c.TabIndex).ToArray();
				boxes[1].SelectedIndex = type;
				boxes[0].Text = path;
				Ui.All(f).OfType<Button>().First(b => b.TabIndex == 4).PerformClick();
			};
		}

		[Fact]
		public void LinkOpensItsFileAndIsRemoved()
		{
			string notes = Ui.NewFolder();
			string path = Ui.Note(notes, "Links", "Run", "Plan");
			string script = Path.Combine(notes, "run.sh"), ran = Path.Combine(notes, "ran");
			// A script that creates a marker file, made executable so it can be started as a
			// program.
			File.WriteAllText(script, "#!/bin/sh\ntouch '" + ran + "'\n");
			Process.Start(new ProcessStartInfo("chmod", "+x " + script) { UseShellExecute = false }).WaitForExit();
			MainForm form = Ui.Start(notes);
			try
			{
				OutlineControl outline = form.noteView.Outline;
				outline.CurrentItem = 1;
				Ui.Answer(f =>
				{
					// A blank path is refused with a message answered by Ok; the script path is
					// then accepted.
					Ui.Answer(Ui.Ok);
					Ui.Type(" ")(f);
					Ui.Type(script)(f);
				});
				Ui.Menu(form, "Item", "Link...");
				Assert.Contains("Please type a file path", LastSaid);
				Ui.Menu(form, "Item", "Open Link");
				// Waits up to 100 × 0.05 s = 5 s for the script to run.
				for (int i = 0; i < 100 && !File.Exists(ran); i++)
					Ui.Keys("sleep", "0.05");
				Assert.True(File.Exists(ran));

				// Mono starts only programs: a document or web address fails here.
				outline.CurrentItem = 2;
				Ui.Answer(Ui.Type("www.example.com/plan"));
				Ui.Menu(form, "Item", "Link...");
				// Dismisses the error that Open Link reports.
				Ui.Answer(Ui.Ok);
				Ui.Menu(form, "Item", "Open Link");
				Assert.Contains("Unable to activate link: www.example.com/plan", LastSaid);
				Ui.Menu(form, "Item", "Remove Link");
				Assert.Null(outline.Items[2].Attach);

				OpenFromList(form, path);
				// After reopening, item 1 still links to the script and the removed link stays
				// absent.
				Assert.Equal(script, outline.Items[1].Attach.path);
				Assert.Equal(AttachmentType.Link, outline.Items[1].Attach.type);
				Assert.Null(outline.Items[2].Attach);
			}
			finally
			{
				form.Dispose();
			}
		}

		static Action<Form> PickFont(params string[] familyStyleSize)
		{
			return f =>
			{
				// The three lists in tab order are family, style and size, and each must contain
				// the exact text given.
				ListBox[] lists = Ui.All(f).OfType<ListBox>().OrderBy(l => l.TabIndex).ToArray();
				for (int i = 0; i < 3; i++)
				{
					lists[i].SelectedIndex = lists[i].FindStringExact(familyStyleSize[i]);
					Assert.NotEqual(-1, lists[i].SelectedIndex);
				}
				Ui.Ok(f);
			};
		}

		[Fact]
		public void FontsAreKeptForTheNextStart()
		{
			string notes = Ui.NewFolder();
			MainForm form = Ui.Start(notes);
			try
			{
				Ui.Answer(PickFont("DejaVu Serif", "Bold", "14"));
				Ui.Menu(form, "View", "Outline Font...");
				Ui.Answer(PickFont("DejaVu Sans Mono", "Italic", "12"));
				Ui.Menu(form, "View", "List Font...");
				// Disposing the form ends this run; the next Start must read the chosen fonts
				// back.
				form.Dispose();

				form = Ui.Start(notes);
				Font outline = form.noteView.Outline.Font, list = form.noteListView.listView.Font;
				Assert.Equal("DejaVu Serif Bold 14", outline.Name + " " + outline.Style + " " + outline.Size);
				Assert.Equal("DejaVu Sans Mono Italic 12", list.Name + " " + list.Style + " " + list.Size);
			}
			finally
			{
				form.Dispose();
				// Deletes the stored fonts so other tests start with the defaults.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\QuaraTra\ObveTro\Fonts", false);
			}
		}

		static DragEventArgs Drag(NoteListView list, string handler, int keyState, IDataObject data)
		{
			// Copy and Move are both allowed, so the handler's choice shows in Effect.
			DragEventArgs e = new DragEventArgs(data, keyState, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
			// Calls the private handler with the list view as sender, as WinForms would.
			typeof(NoteListView).GetMethod(handler, Private).Invoke(list, new object[] { list.listView, e });
			return e;
		}

		static DataObject Files(params string[] paths)
		{
			return new DataObject(DataFormats.FileDrop, paths);
		}

		static string[] Listed(NoteListView list)
		{
			// Sorted by ordinal so the assertions do not depend on the list's own sort.
			return list.listView.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t, StringComparer.Ordinal).ToArray();
		}

		/// <summary>
		/// Bit 8 of the key state is Ctrl: the dropped notes are copied, otherwise moved. Only .cn
		/// files are taken; a name already in the notes folder gets a number.
		/// </summary>
		[Fact]
		public void NotesDroppedOnTheListAreCopiedWithCtrlElseMoved()
		{
			string notes = Ui.NewFolder(), outside = Ui.NewFolder();
			Ui.Note(notes, "Home");
			string copied = Ui.Note(outside, "Copied"), moved = Ui.Note(outside, "Moved"), text = Path.Combine(outside, "Readme.txt");
			File.WriteAllText(text, "");
			MainForm form = Ui.Start(notes);
			try
			{
				NoteListView list = form.noteListView;
				Assert.Equal(DragDropEffects.Copy, Drag(list, "listView_DragEnter", 8, Files(copied)).Effect);
				Assert.Equal(DragDropEffects.Move, Drag(list, "listView_DragEnter", 0, Files(moved)).Effect);
				// Plain text offers no files and is refused.
				Assert.Equal(DragDropEffects.None, Drag(list, "listView_DragEnter", 0, new DataObject(DataFormats.Text, "Milk")).Effect);

				// Readme.txt is skipped, the copied note stays where it was, and the new entry is
				// selected.
				Drag(list, "listView_DragDrop", 8, Files(copied, text));
				Assert.True(File.Exists(copied));
				Assert.False(File.Exists(Path.Combine(notes, "Readme.txt")));
				Assert.Equal(new[] { "Copied", "Home" }, Listed(list));
				Assert.Equal("Copied", list.listView.SelectedItems[0].Text);
				Drag(list, "listView_DragDrop", 0, Files(moved));
				Assert.False(File.Exists(moved));
				Assert.Equal(new[] { "Copied", "Home", "Moved" }, Listed(list));
				Assert.Equal("Moved", list.listView.SelectedItems[0].Text);

				// A second copy of the same name is given "(1)".
				Drag(list, "listView_DragDrop", 8, Files(copied));
				Assert.Equal(new[] { "Copied", "Copied(1)", "Home", "Moved" }, Listed(list));
			}
			finally
			{
				form.Dispose();
			}
		}

		/// <summary>
		/// A real mouse drag of a note onto another window, which moves the file away.
		/// </summary>
		[Fact]
		public void NoteDraggedOutOfTheListIsGone()
		{
			string notes = Ui.NewFolder(), outside = Ui.NewFolder();
			string away = Ui.Note(notes, "Away");
			Ui.Note(notes, "Stay");
			MainForm form = Ui.Start(notes);
			// A target window at a fixed screen spot that accepts only Move and moves the files it
			// receives.
			Form target = new Form { AllowDrop = true, StartPosition = FormStartPosition.Manual, Location = new Point(900, 300), Size = new Size(200, 200) };
			string[] dropped = null;
			// The pointer position is saved so it can be restored when the test ends.
			Point pointer = Cursor.Position;
			target.DragEnter += (s, e) => e.Effect = e.AllowedEffect & DragDropEffects.Move;
			target.DragDrop += (s, e) =>
			{
				dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
				foreach (string file in dropped)
					File.Move(file, Path.Combine(outside, Path.GetFileName(file)));
			};
			try
			{
				target.Show();
				ListView view = form.noteListView.listView;
				Rectangle item = view.Items.Cast<ListViewItem>().First(i => i.Text == "Away").Bounds;
				Point from = view.PointToScreen(new Point(item.X + 40, item.Y + item.Height / 2)), to = target.PointToScreen(new Point(100, 100));
				// A real mouse drag in steps with pauses: press on the item, nudge it, move over
				// the target, nudge again and release.
				Ui.Keys("mousemove", from.X + "", from.Y + "", "mousedown", "1", "sleep", "0.2", "mousemove", from.X + 20 + "", from.Y + 5 + "", "sleep", "0.2",
					"mousemove", to.X + "", to.Y + "", "sleep", "0.2", "mousemove", to.X + 5 + "", to.Y + 5 + "", "sleep", "0.2", "mouseup", "1");
				// Waits up to 5 s for the drop.
				for (int i = 0; i < 100 && dropped == null; i++)
					Ui.Keys("sleep", "0.05");
				Assert.Equal(new[] { away }, dropped);
				Assert.True(File.Exists(Path.Combine(outside, "Away.cn")));
				Assert.Equal(new[] { "Stay" }, Listed(form.noteListView));
			}
			finally
			{
				// Keys go to the window under the pointer: it goes back where it was.
				Ui.Keys("mousemove", pointer.X + "", pointer.Y + "");
				target.Dispose();
				form.Dispose();
			}
		}

		/// <summary>
		/// Stands for a shell data object: each format it offers is an HGLOBAL block.
		/// </summary>
		class OleData : NativeMethods.IOleDataObject
		{
			/// <summary>
			/// Clipboard format id mapped to its global memory block, which the test allocates and
			/// frees.
			/// </summary>
			public Dictionary<int, IntPtr> Blocks = new Dictionary<int, IntPtr>();

			public int OleGetData(NativeMethods.FORMATETC format, NativeMethods.STGMEDIUM medium)
			{
				IntPtr block;
				if (!Blocks.TryGetValue(format.cfFormat, out block))
					return unchecked((int)0x80040064);	// DV_E_FORMATETC
				medium.tymed = NativeMethods.TYMED.TYMED_HGLOBAL;
				// Hands out the block itself; it stays owned by the test, which frees it in
				// finally.
				medium.unionmember = block;
				return 0;
			}

			public int OleGetDataHere(NativeMethods.FORMATETC format, NativeMethods.STGMEDIUM medium)
			{
				return unchecked((int)0x80004001);
			}

			public int OleQueryGetData(NativeMethods.FORMATETC format)
			{
				return Blocks.ContainsKey(format.cfFormat) ? 0 : unchecked((int)0x80040064);
			}
		}

		/// <summary>
		/// A virtual file's contents.
		/// </summary>
		class Contents : NativeMethods.IStream
		{
			byte[] bytes;
			int at;

			public Contents(byte[] bytes)
			{
				this.bytes = bytes;
			}

			public int Read(byte[] pv, int cb, out int pcbRead)
			{
				// Copies at most cb bytes from the current position and gives 0 at the end, which
				// ends the caller's loop: three bytes read in 4096-byte chunks give 3 and then 0.
				pcbRead = Math.Min(cb, bytes.Length - at);
				Array.Copy(bytes, at, pv, 0, pcbRead);
				at += pcbRead;
				return 0;
			}
		}

		static FileDropTarget DropTarget(MainForm form)
		{
			// The form's private drop target, so its interfaces can be called directly.
			return (FileDropTarget)typeof(MainForm).GetField("dropTarget", Private).GetValue(form);
		}

		[Fact]
		public void FileDroppedFromTheShellIsStoredAsANote()
		{
			string notes = Ui.NewFolder();
			string dropped = Ui.Note(Ui.NewFolder(), "Dropped", "Item");
			MainForm form = Ui.Start(notes);
			OleData data = new OleData();
			// Offers only a file name pointing at a note in another folder.
			data.Blocks[NativeMethods.ShellClipboardFormats.CFSTR_FILENAMEW.Id] = Marshal.StringToHGlobalUni(dropped);
			try
			{
				int effect = 0;
				((NativeMethods.IOleDropTarget)DropTarget(form)).OleDrop(data, 0, 0, ref effect);
				// The note is copied byte for byte under its own name.
				Assert.Equal(File.ReadAllBytes(dropped), File.ReadAllBytes(Path.Combine(notes, "Dropped.cn")));
				Assert.Equal(new[] { "Dropped" }, Listed(form.noteListView));
			}
			finally
			{
				form.Dispose();
				// Frees the string block from StringToHGlobalUni.
				Marshal.FreeHGlobal(data.Blocks.Values.Single());
			}
		}

		/// <summary>
		/// The descriptors follow the 4-byte count in the block, whatever the size of a pointer.
		/// </summary>
		[Fact]
		public void VirtualFilesAreReadFromTheirDescriptorsAndStream()
		{
			string notes = Ui.NewFolder();
			Ui.Note(notes, "Home");
			MainForm form = Ui.Start(notes);
			int size = Marshal.SizeOf(typeof(NativeMethods.FILEDESCRIPTORW));
			OleData data = new OleData();
			// Room for a 4-byte count followed by two descriptors.
			IntPtr block = Marshal.AllocHGlobal(4 + 2 * size);
			data.Blocks[NativeMethods.ShellClipboardFormats.CFSTR_FILEDESCRIPTORW.Id] = block;
			try
			{
				// The count is 2, with the descriptors written right after it.
				Marshal.WriteInt32(block, 2);
				string[] names = { "Virtual.cn", "Home.cn" };
				for (int i = 0; i < 2; i++)
					Marshal.StructureToPtr(new NativeMethods.FILEDESCRIPTORW { cFileName = names[i], nFileSizeLow = 3 }, new IntPtr(block.ToInt64() + 4 + i * size), false);
				// Reads the wide descriptors and returns their names and sizes.
				NativeMethods.FILEDESCRIPTOR[] files = FileDropTarget.GetFileDescriptorArray(data);
				Assert.Equal(names, files.Select(f => f.cFileName));
				Assert.Equal(3u, files[1].nFileSizeLow);

				FileDropTarget target = DropTarget(form);
				// Home.cn is already in the folder, so the second stream is stored as Home(1).cn.
				target.SaveStreamToStream(names[0], new Contents(new byte[] { 1, 2, 3 }));
				target.SaveStreamToStream(names[1], new Contents(new byte[] { 4, 5 }));
				((IDropTargetControl)form).DragDrop();
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(notes, "Virtual.cn")));
				Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(notes, "Home(1).cn")));
				Assert.Equal(new[] { "Home", "Home(1)", "Virtual" }, Listed(form.noteListView));

				// Contents given in global memory have no listener to store them: the drop fails.
				data.Blocks[NativeMethods.ShellClipboardFormats.CFSTR_FILECONTENTS.Id] = block;
				// Starts at -1 so the assertion shows that OleDrop set the effect.
				int effect = -1;
				((NativeMethods.IOleDropTarget)target).OleDrop(data, 0, 0, ref effect);
				Assert.Equal((int)DragDropEffects.None, effect);
			}
			finally
			{
				form.Dispose();
				// One block was registered under two formats, so it is freed once.
				Marshal.FreeHGlobal(block);
			}
		}

		[Fact]
		public void ShellGivesSmallAndLargeIcons()
		{
			// Icons for a .cn name at 16×16 and 32×32.
			using (Icon small = Shell32.GetSmallIcon("Note.cn"), large = Shell32.GetLargeIcon("Note.cn"))
			{
				Assert.Equal(new Size(16, 16), small.Size);
				Assert.Equal(new Size(32, 32), large.Size);
			}
		}
	}
}
