/*
 * Builds the main window, which places the note list beside the outline view and wires menus,
 * printing and shell drops to those two views. The constructor reads the default colours first. It
 * then sets IsNoteOnlyView from the first argument before InitializeComponent, so that in
 * note-only mode the list, splitter and toolbar are hidden. Finally it opens the first listed
 * note, a new note, a template, an import or the given file. Menu items forward to noteListView or
 * noteView, and each Popup handler sets enabled and checked states from the view just before its
 * menu shows. Printing walks the outline across pages with printIndex and printPage, which
 * BeginPrint resets, and dropped files or file streams are written into the current notes folder.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace ObveTro
{
	/// <summary>
	/// The main window: the note list beside the open note. Started with an argument (a note's
	/// path, "[New]", "[NewFromTemplate]path" or "[NewFromImport]path") it shows only the note.
	/// </summary>
	public class MainForm : Form, IDropTargetControl
	{
		/// <summary>
		/// Defaults to a writer that discards output, so TimeTrace costs only string building until
		/// another writer is assigned.
		/// </summary>
		public static TextWriter Tracer = TextWriter.Null;
		/// <summary>
		/// Reference point for every TimeTrace line; it is set when the type loads and reset by a
		/// call with restart true.
		/// </summary>
		private static DateTime traceStart = DateTime.Now;

		public NoteListView noteListView;
		public NoteView noteView;
		public ToolStripButton filterButton;
		public MenuItem menuHideAllChecked;
		public MenuItem menuFileFindNext;

		private Splitter splitter;
		private ToolStrip toolStrip;
		private MenuItem menuUndo;
		private MenuItem menuMultipleWindows;
		private MenuItem[] menuSort;
		private PrintDocument printDoc;
		private PageSetupDlg pageSetup;
		private FileDropTarget dropTarget;
		private int printIndex;
		private int printPage;

		/// <summary>
		/// True whenever any argument was given; it must be set before InitializeComponent, which
		/// reads it to hide the list side.
		/// </summary>
		public bool IsNoteOnlyView;

		/// <summary>
		/// With this preference on, other notes open in windows of their own.
		/// </summary>
		public bool MultipleWindows
		{
			// Read from the registry on every access, so a toggle from the File menu applies at
			// once; without a stored value it is false.
			get { return RegistryManager.ReadBool(RegistryManager.Prefs, "MultipleWindows", false); }
			set { RegistryManager.WriteBool(RegistryManager.Prefs, "MultipleWindows", value); }
		}

		public static void TimeTrace(string msg)
		{
			TimeTrace(msg, false);
		}

		/// <summary>
		/// Writes the milliseconds since the trace started, and the message, to Tracer.
		/// </summary>
		public static void TimeTrace(string msg, bool restart)
		{
			if (restart)
				traceStart = DateTime.Now;
			// The elapsed time is cut to whole milliseconds, so 1.9 ms is written as "1 ms: "
			// followed by the message.
			Tracer.WriteLine((int)(DateTime.Now - traceStart).TotalMilliseconds + " ms: " + msg);
		}

		public MainForm(string[] args)
		{
			TimeTrace("Start MainForm", true);
			// Each colour falls back to the current static value when the registry holds none;
			// they are read before the views are built.
			NoteView.DefaultTextColor = RegistryManager.ReadColor(RegistryManager.Prefs, "DefaultTextColor", NoteView.DefaultTextColor);
			NoteView.DefaultBackgroundColor = RegistryManager.ReadColor(RegistryManager.Prefs, "DefaultBackColor", NoteView.DefaultBackgroundColor);
			NoteView.DefaultBulletColor = RegistryManager.ReadColor(RegistryManager.Prefs, "DefaultBulletColor", NoteView.DefaultBulletColor);

			// Only the first argument counts; a null or empty array means the full two-pane
			// layout.
			string arg = (args != null && args.Length > 0) ? args[0] : null;
			IsNoteOnlyView = arg != null;
			InitializeComponent();

			// Without an argument the list is filled first so ActivateNote(0) can open its top
			// entry, and a new note is started when that returns false. Otherwise the two prefixes
			// are tested in turn and the rest of the argument after the prefix is the path;
			// anything that is neither "[New]" nor prefixed is opened as a file.
			if (arg == null)
			{
				noteListView.RefreshNoteList();
				if (!noteListView.ActivateNote(0))
					noteView.ActivateNew();
			}
			else if (arg == "[New]")
				noteView.ActivateNew();
			else if (arg.StartsWith("[NewFromTemplate]"))
				noteView.ActivateNewFromTemplate(arg.Substring("[NewFromTemplate]".Length));
			else if (arg.StartsWith("[NewFromImport]"))
				noteView.ActivateNewFromImport(arg.Substring("[NewFromImport]".Length));
			else
				noteView.ActivateFile(arg, 0);
			TimeTrace("End MainForm");
		}

		/// <summary>
		/// Controls are added fill-first because WinForms docks the last-added control first: the
		/// toolbar takes the top, then the list takes the left, the splitter sits against it and
		/// the note view fills the rest. The sort submenu relies on the SortOption values AZ,
		/// Newest and Recent casting to 0, 1 and 2 so they match the item indexes its Popup checks.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			Text = "ObveTro Desktop";
			Size = new Size(800, 600);

			filterButton = new ToolStripButton("Filter", Properties.Resources.filter24, (a, b) => noteListView.OnFilter());
			toolStrip = new ToolStrip();
			toolStrip.Items.Add(filterButton);
			noteListView = new NoteListView(this);
			noteListView.Dock = DockStyle.Left;
			noteListView.Width = 250;
			splitter = new Splitter();
			splitter.Dock = DockStyle.Left;
			noteView = new NoteView(this);
			noteView.Dock = DockStyle.Fill;
			// Hidden until a note is opened or created (NoteView shows itself then, and hides on
			// closing), so an expired trial leaves nothing to type into.
			noteView.Visible = false;
			if (IsNoteOnlyView)
			{
				noteListView.Visible = false;
				splitter.Visible = false;
				toolStrip.Visible = false;
			}
			Controls.Add(noteView);
			Controls.Add(splitter);
			Controls.Add(noteListView);
			Controls.Add(toolStrip);

			pageSetup = new PageSetupDlg();
			printDoc = new PrintDocument();
			printDoc.BeginPrint += printDoc_BeginPrint;
			printDoc.PrintPage += printDoc_PrintPage;

			dropTarget = new FileDropTarget(this);
			dropTarget.FilenameDropped += dropTarget_FilenameDropped;
			dropTarget.StreamDropped += dropTarget_StreamDropped;

			Menu = new MainMenu();
			MenuItem file = Menu.MenuItems.Add("&File");
			file.MenuItems.Add("&New Note", (a, b) => noteListView.OnNewNote());
			file.MenuItems.Add("New from &Template...", (a, b) => noteListView.OnNewFromTemplate());
			file.MenuItems.Add("&Open Note", (a, b) => noteListView.OnOpenNote());
			file.MenuItems.Add("&Save", (a, b) => noteView.SaveNote());
			file.MenuItems.Add("&Delete Note", (a, b) => noteListView.OnFileDelete());
			file.MenuItems.Add("-");
			file.MenuItems.Add("&Import...", (a, b) => noteListView.OnImport());
			file.MenuItems.Add("&Export...", (a, b) => noteView.ExportFile());
			file.MenuItems.Add("Save as Te&mplate", (a, b) => noteView.OnSaveAsTemplate());
			file.MenuItems.Add("Pass&word...", (a, b) => noteView.OnSetPassword());
			file.MenuItems.Add("-");
			file.MenuItems.Add("&Find Note...", (a, b) => noteListView.OnFind());
			menuFileFindNext = file.MenuItems.Add("Find Ne&xt Note", (a, b) => noteListView.OnFindNext());
			menuFileFindNext.Enabled = false;
			file.MenuItems.Add("-");
			file.MenuItems.Add("Categories of Selected Notes...", (a, b) => noteListView.OnCategories());
			file.MenuItems.Add("Fi&lter...", (a, b) => noteListView.OnFilter());
			file.MenuItems.Add("Refresh Categories", (a, b) => noteListView.OnRefreshCategories());
			file.MenuItems.Add("-");
			file.MenuItems.Add("Notes Folder...", (a, b) => noteListView.OnStorage(false));
			file.MenuItems.Add("S&ync", (a, b) => noteListView.OnSync());
			file.MenuItems.Add("-");
			file.MenuItems.Add("Page Set&up...", (a, b) => pageSetup.ShowDialog());
			file.MenuItems.Add(new MenuItem("&Print...", menuPrint_Click, Shortcut.CtrlP));
			file.MenuItems.Add("-");
			menuMultipleWindows = file.MenuItems.Add("Multiple Windows", (a, b) => MultipleWindows = !MultipleWindows);
			file.MenuItems.Add("E&xit", (a, b) => Close());
			file.Popup += (a, b) => menuMultipleWindows.Checked = MultipleWindows;

			MenuItem edit = Menu.MenuItems.Add("&Edit");
			menuUndo = edit.MenuItems.Add("&Undo", (a, b) => noteView.Outline.OnUndo());
			edit.MenuItems.Add("-");
			MenuItem cut = edit.MenuItems.Add("Cu&t", (a, b) => noteView.OnCut());
			edit.MenuItems.Add("&Copy", (a, b) => noteView.OnCopy());
			MenuItem paste = edit.MenuItems.Add("&Paste", (a, b) => noteView.OnPaste());
			edit.MenuItems.Add("&Delete", (a, b) => noteView.OnDelete());
			edit.MenuItems.Add("-");
			edit.MenuItems.Add("&Find...", (a, b) => noteView.OnFind());
			edit.MenuItems.Add("Find &Next", (a, b) => noteView.OnFindNext());
			edit.MenuItems.Add("-");
			edit.MenuItems.Add("Time &Now", (a, b) => noteView.OnTimeNow());
			edit.MenuItems.Add("T&oday's Date", (a, b) => noteView.OnToday());
			edit.MenuItems.Add("D&ate...", (a, b) => noteView.OnDate());
			edit.Popup += (a, b) =>
			{
				string undo = noteView.UndoCommand;
				menuUndo.Text = (undo == null) ? "&Undo" : "&Undo " + undo;
				menuUndo.Enabled = undo != null;
				cut.Enabled = noteView.Outline.CanCut;
				paste.Enabled = noteView.Outline.CanPaste;
			};

			MenuItem item = Menu.MenuItems.Add("&Item");
			item.MenuItems.Add("&New Item", (a, b) => noteView.OnNewItem());
			MenuItem left = item.MenuItems.Add("Move &Left", (a, b) => noteView.OnMoveLeft());
			MenuItem right = item.MenuItems.Add("Move &Right", (a, b) => noteView.OnMoveRight());
			MenuItem open = item.MenuItems.Add("&Open/Close", (a, b) => noteView.OnOpen());
			item.MenuItems.Add("Open &All", (a, b) => noteView.OnOpenAll());
			item.MenuItems.Add("&Close All", (a, b) => noteView.OnCloseAll());
			item.MenuItems.Add("-");
			MenuItem showCheck = item.MenuItems.Add("&Show Checkbox", (a, b) => noteView.OnShowCheckbox());
			MenuItem check = item.MenuItems.Add("Chec&k", (a, b) => noteView.OnCheck());
			item.MenuItems.Add("Checkbox for All", (a, b) => noteView.OnCheckboxForAll());
			item.MenuItems.Add("No Checkboxes", (a, b) => noteView.OnNoCheckboxes());
			item.MenuItems.Add("Uncheck All", (a, b) => noteView.OnUncheckAll());
			item.MenuItems.Add("Delete All Checked", (a, b) => noteView.OnDeleteAllChecked());
			menuHideAllChecked = item.MenuItems.Add("&Hide All Checked", (a, b) =>
			{
				noteView.OnHideChecked();
				menuHideAllChecked.Checked = OutlineControl.HideChecked;
			});
			item.MenuItems.Add("-");
			MenuItem attach = item.MenuItems.Add("Attachment...", (a, b) => noteView.Outline.OnAttachment());
			MenuItem link = item.MenuItems.Add("L&ink...", (a, b) => noteView.OnLinkFile());
			MenuItem openLink = item.MenuItems.Add("Open Link", (a, b) => noteView.Outline.ActivateLink());
			MenuItem removeLink = item.MenuItems.Add("Remove Link", (a, b) => noteView.OnRemoveLink());
			item.MenuItems.Add("-");
			item.MenuItems.Add("&Text Color...", (a, b) => noteView.OnColorText());
			item.MenuItems.Add("&Background Color...", (a, b) => noteView.OnColorBackground());
			item.MenuItems.Add("B&ullet Color...", (a, b) => noteView.OnColorBullet());
			item.MenuItems.Add("-");
			item.MenuItems.Add("Cat&egories...", (a, b) => noteView.OnCategories());
			item.Popup += (a, b) =>
			{
				left.Enabled = noteView.CanPromote;
				right.Enabled = noteView.CanDemote;
				open.Enabled = noteView.CanOpen;
				showCheck.Enabled = noteView.CanShowCheck;
				check.Enabled = noteView.CanCheck;
				attach.Enabled = noteView.CanAttach;
				link.Enabled = noteView.IsItemSelected;
				openLink.Enabled = removeLink.Enabled = noteView.CurrentAttachmentType == AttachmentType.Link;
				menuHideAllChecked.Checked = OutlineControl.HideChecked;
			};

			MenuItem view = Menu.MenuItems.Add("&View");
			MenuItem sort = view.MenuItems.Add("&Sort");
			menuSort = new MenuItem[] {
				sort.MenuItems.Add("&A-Z", (a, b) => noteListView.OnSortOrder(SortOption.AZ)),
				sort.MenuItems.Add("&Newest", (a, b) => noteListView.OnSortOrder(SortOption.Newest)),
				sort.MenuItems.Add("&Recent", (a, b) => noteListView.OnSortOrder(SortOption.Recent)) };
			sort.Popup += (a, b) =>
			{
				for (int i = 0; i < menuSort.Length; i++)
					menuSort[i].Checked = (int)noteListView.SortBy == i;
			};
			view.MenuItems.Add("&Refresh List", (a, b) => noteListView.RefreshNoteList());
			view.MenuItems.Add("&Outline Font...", (a, b) => noteView.OnFont());
			view.MenuItems.Add("&List Font...", (a, b) => noteListView.OnFont());
			ResumeLayout(false);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Needs the note view's window handle, which exists once the form has loaded; the note
			// view, not the form, becomes the drop target.
			NativeMethods.RegisterDragDrop(noteView.Handle, dropTarget);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// When CloseNote returns false the window stays open; the base call still runs so
			// FormClosing handlers see the cancel.
			if (!noteView.CloseNote())
				e.Cancel = true;
			base.OnFormClosing(e);
		}

		#region Printing
		public void menuPrint_Click(object sender, EventArgs e)
		{
			using (PrintDialog dlg = new PrintDialog())
			{
				dlg.Document = printDoc;
				// Print raises BeginPrint once and then PrintPage until HasMorePages is false.
				if (dlg.ShowDialog() == DialogResult.OK)
					printDoc.Print();
			}
		}

		private void printDoc_BeginPrint(object sender, PrintEventArgs e)
		{
			// Starts at 1 because item 0 is the title, drawn as the header on the first page only.
			printIndex = 1;
			printPage = 0;
			// Only an Orientation of 1 from the page setup turns landscape on.
			printDoc.DefaultPageSettings.Landscape = pageSetup.Orientation == 1;
		}

		/// <summary>
		/// The title heads the first page; each item follows in the note font, indented by its
		/// level and with its check box as the text export writes it; the page number ends the page.
		/// </summary>
		private void printDoc_PrintPage(object sender, PrintPageEventArgs e)
		{
			Graphics g = e.Graphics;
			RectangleF margins = e.MarginBounds;
			// Mono places and measures text on a printer's page in points whatever the PageUnit; laid
			// out in points the page is the same on Windows. A preview keeps the page's own unit.
			if (!printDoc.PrintController.IsPreview)
			{
				g.PageUnit = GraphicsUnit.Point;
				// MarginBounds are in hundredths of an inch and a point is 1/72 inch, so each
				// value is multiplied by 0.72, e.g. a 100 margin becomes 72 points.
				margins = new RectangleF(margins.X * 0.72f, margins.Y * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
			}
			Font headerFont = pageSetup.HeaderFont ?? new Font("Arial", 10, FontStyle.Bold);
			Font noteFont = pageSetup.NoteFont ?? new Font("Arial", 8);
			Font footerFont = pageSetup.FooterFont ?? new Font("Arial", 8, FontStyle.Bold);
			ItemArray items = noteView.Outline.Items;
			float y = margins.Top;
			// Leaves one footer line below the last item row for the page number.
			float bottom = margins.Bottom - footerFont.GetHeight(g);
			// Each outline level indents two note-font lines, e.g. with a 10-point line height a
			// level 3 item starts 60 points in.
			float indent = noteFont.GetHeight(g) * 2;

			printPage++;
			if (printPage == 1)
			{
				g.DrawString(items[0].Text, headerFont, Brushes.Black, margins.Left, y);
				y += headerFont.GetHeight(g) * 2;
			}
			// The first item on each page is always drawn even if taller than the space left, so
			// one oversized item cannot produce endless empty pages.
			float top = y;
			for (; printIndex < items.Count; printIndex++)
			{
				Item item = items[printIndex];
				string text = item.ShowCheck ? (item.Check ? "X " : "O ") + item.Text : item.Text;
				float x = margins.Left + item.Level * indent;
				// The width limit makes long text wrap to the right margin, and the wrapped height
				// decides whether the item fits.
				SizeF size = g.MeasureString(text, noteFont, (int)(margins.Right - x));
				// printIndex stays on the item that did not fit, so the next page starts with it.
				if (y + size.Height > bottom && y > top)
					break;
				g.DrawString(text, noteFont, Brushes.Black, new RectangleF(x, y, margins.Right - x, size.Height));
				y += size.Height;
			}
			g.DrawString("Page " + printPage, footerFont, Brushes.Black, margins.Left, bottom);
			e.HasMorePages = printIndex < items.Count;
			// Mono hands the job to CUPS with this flag after the pages are already laid out across,
			// and CUPS would turn the pages after the first once more. BeginPrint sets it again.
			if (!e.HasMorePages)
				printDoc.DefaultPageSettings.Landscape = false;
		}
		#endregion

		#region IDropTargetControl
		void IDropTargetControl.DragEnter(string filename) { }

		void IDropTargetControl.DragOver() { }

		void IDropTargetControl.DragLeave() { }

		void IDropTargetControl.DragDrop()
		{
			// Runs after the drop handlers have written their files, so the new notes appear in
			// the list.
			noteListView.RefreshNoteList();
		}

		/// <summary>
		/// A file dropped from the shell is copied into the notes folder under its name.
		/// </summary>
		private void dropTarget_FilenameDropped(object sender, string filename)
		{
			// File.Copy does not overwrite, so it throws if the destination already exists.
			File.Copy(filename, DroppedPath(filename));
		}

		/// <summary>
		/// A virtual file's content is read from its stream into the notes folder.
		/// </summary>
		private void dropTarget_StreamDropped(object sender, string filename, NativeMethods.IStream stream)
		{
			// CreateNew likewise fails on an existing file; the content is copied in 4096-byte
			// chunks.
			byte[] buffer = new byte[4096];
			int read;
			using (FileStream file = new FileStream(DroppedPath(filename), FileMode.CreateNew))
			{
				do
				{
					// The loop ends after a read of zero, whose write adds nothing; a 5-byte
					// stream gives a read of 5 and then a read of 0.
					stream.Read(buffer, buffer.Length, out read);
					file.Write(buffer, 0, read);
				} while (read > 0);
			}
		}

		private static string DroppedPath(string filename)
		{
			// Only the dropped file's name is kept and placed in the list's current folder; the
			// tests show a dropped Home.cn stored as Home(1).cn when Home.cn is already there.
			return FileManager.PathFromName(FileManager.NameFromPath(filename), NoteListView.CurrentDirectory);
		}
		#endregion
	}
}
