/*
 * Shows the .cn note files of one note folder as a list and keeps that list in step with the
 * folder, the active category filter and edits made in the note editor. fileList holds one
 * FileInfo per list row in the same order, so every insert, removal and lookup must touch both at
 * the same index. RefreshNoteList rebuilds everything from disk, and Sort turns fileList into
 * rows. OnWriteNote patches single rows after a save or rename instead of rescanning. The static
 * note folder is settled once in the constructor and is read by every method that touches disk.
 */
namespace ObveTro
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.IO.Compression;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	public class NoteListView : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Owns components added by InitializeComponent and by AddComponent; Dispose releases them
		/// with the control.
		/// </summary>
		private System.ComponentModel.IContainer components;
		public System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader columnHeader1;

		/// <summary>
		/// Static, so every instance and the static RefreshCategories share one note folder; it is
		/// set in the constructor and replaced by OnStorage.
		/// </summary>
		private static string currentDirectory;
		private MainForm mainForm;
		/// <summary>
		/// An empty set means no filtering: RefreshNoteList and IsFiltered both treat Count == 0 as
		/// "show every note".
		/// </summary>
		public CategorySet Filter;
		/// <summary>
		/// When true a note must carry every filter category; when false IsFiltered leaves the
		/// decision to CategorySet.Match.
		/// </summary>
		private bool exclusive;
		/// <summary>
		/// Kept index-aligned with listView.Items: Sort rebuilds rows from it, and RemoveEntry,
		/// AddEntry and FindEntry use one index for both.
		/// </summary>
		private FileList fileList;
		/// <summary>
		/// Notes carrying the "Templates" category; its contents count only while templatesCached
		/// is true.
		/// </summary>
		private FileList templates;
		/// <summary>
		/// Cleared by RefreshNoteList and set by OnNewFromTemplate; while true, OnWriteNote keeps
		/// templates current after each save.
		/// </summary>
		private bool templatesCached;
		/// <summary>
		/// Last search text, reused by OnFindNext and F3 and shown again in the next find dialog.
		/// </summary>
		public string FindText;
		/// <summary>
		/// When true, OnFindNext searches note contents through FindInFilesDlg instead of matching
		/// list row text.
		/// </summary>
		private bool findInFiles;
		private System.Windows.Forms.ImageList imageList;
		public bool CanSync;
		/// <summary>
		/// Null whenever CanSync is false, so only OnSync, which checks CanSync first, may use it.
		/// </summary>
		private SyncManager syncManager;

		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuContextCategories;
		private System.Windows.Forms.MenuItem menuContextDelete;

		private System.Windows.Forms.PictureBox filterFlag;

		/// <summary>
		/// Updated on every KeyDown and read by OnKeyPress, which runs after KeyDown for the same
		/// keystroke.
		/// </summary>
		private bool ctrl;
		private bool shift;

		/// <summary>
		/// Used only by CheckCanSync to test whether a DLL can be loaded.
		/// </summary>
		[DllImport("KERNEL32.DLL", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern IntPtr LoadLibrary(String lpFileName);

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem("The first note on the list");
			this.listView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.columnHeader1});
			this.listView.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listView.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
																					 listViewItem1});
			this.listView.Location = new System.Drawing.Point(4, 0);
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(346, 455);
			this.listView.SmallImageList = this.imageList;
			this.listView.TabIndex = 0;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.AllowDrop = true;
			this.listView.ItemActivate += new System.EventHandler(this.listView_ItemActivate);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Notes";
			this.columnHeader1.Width = 236;
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// NoteListView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(192)), ((System.Byte)(255)));
			this.Controls.Add(this.listView);
			this.Name = "NoteListView";
			this.Resize += new System.EventHandler(this.NoteListView_Resize);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Forwards to fileList; setting it does not re-sort, while OnSortOrder sets it and then
		/// calls Sort.
		/// </summary>
		public SortOption SortBy
		{
			get { return fileList.SortBy; }
			set { fileList.SortBy = value; }
		}

		public static string CurrentDirectory
		{
			get
			{
				return currentDirectory;
			}
		}

		/// <summary>
		/// Lets other code hand a component to this control's container so it is disposed with the
		/// control.
		/// </summary>
		public void AddComponent(IComponent comp)
		{
			this.components.Add(comp);
		}


		/// <summary>
		/// Order matters here. ReadPrefs replaces the empty Filter set assigned just above. The
		/// filter flag and context menu exist before InitializeComponent, but listView does not
		/// exist until InitializeComponent runs, so font, menu and key wiring must come after it.
		/// </summary>
		public NoteListView(MainForm parent)
			: base()
		{
			MainForm.TimeTrace("Start NoteListView constructor");

			mainForm = parent;
			Filter = new CategorySet();
			fileList = new FileList();
			templates = new FileList();
			templatesCached = false;
			this.ReadPrefs();

			// add a filter flag control
			this.filterFlag = new PictureBox();
			filterFlag.Image = Properties.Resources.filter24;
			filterFlag.BackColor = Color.White;
			this.Controls.Add(filterFlag);
			filterFlag.BringToFront();
			filterFlag.Show();

			// add a context menu
			this.contextMenu = new ContextMenu();
			this.menuContextCategories = new MenuItem();
			this.menuContextDelete = new MenuItem();
			this.menuContextCategories.Text = "Categories...";
			this.menuContextDelete.Text = "Delete";
			this.contextMenu.MenuItems.Add(this.menuContextCategories);
			this.contextMenu.MenuItems.Add(this.menuContextDelete);

			this.InitializeComponent();
			// A font saved by OnFont wins; when none is stored, 10 point Arial replaces the
			// designer font.
			Font f = RegistryManager.ReadFont("Fonts", "ListFont", null);
			if(f == null) {
				this.listView.Font = new Font("Arial", 10, FontStyle.Regular);
			}
			else {
				this.listView.Font = f;
			}
			this.listView.ContextMenu = this.contextMenu;
			this.EnableMultiSelect();
			this.menuContextCategories.Click += new System.EventHandler((a,b)=>OnCategories());
			this.menuContextDelete.Click += new System.EventHandler((a,b)=>OnFileDelete());
			this.filterFlag.Click += new System.EventHandler((a,b)=>OnFilter());

			this.listView.KeyDown += new KeyEventHandler(OnKeyDown);
			this.listView.KeyPress += new KeyPressEventHandler(OnKeyPress);
			this.listView.DragDrop += new DragEventHandler(listView_DragDrop);
			this.listView.DragEnter += new DragEventHandler(listView_DragEnter);
			this.listView.ItemDrag += new ItemDragEventHandler(listView_ItemDrag);

			// When the sync library cannot be loaded, no SyncManager is created and OnSync only
			// shows a message.
			this.CanSync = CheckCanSync();
			if(this.CanSync) {
				this.syncManager = new SyncManager(this);
				syncManager.OnEndSync += new SyncManager.EndSync(syncManager_OnEndSync);
			}
			else {
				this.syncManager = null;
			}

			// calculate note directory
			try {
				// Defaults to Personal\ObveTro and writes back whatever is chosen. If
				// anything throws, the process current directory is used and stored instead.
				currentDirectory = RegistryManager.ReadString("Preferences", "Directory", null);
				// With no stored folder, Personal\ObveTro is created when missing and becomes the
				// note folder.
				if(currentDirectory == null) {
					currentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					currentDirectory = Path.Combine(currentDirectory, "ObveTro");
					if(!Directory.Exists(currentDirectory)) {
						Directory.CreateDirectory(currentDirectory);
					}
				}

				// The process working directory also moves to the note folder, and the choice is
				// written back so later runs find it.
				Environment.CurrentDirectory = currentDirectory;
				RegistryManager.WriteString("Preferences", "Directory", currentDirectory);
			}
			catch {
				// Any failure above falls back to the process working directory, which is stored
				// as the note folder.
				currentDirectory = Environment.CurrentDirectory;
				RegistryManager.WriteString("Preferences", "Directory", currentDirectory);
			}

			// see if there are any .cn files in AppData directory
			// if so then move them to currentDirectory
			string appDataPath = FileManager.AppDataPath;
			// Notes found in the AppData path are moved into the note folder once per start; an
			// empty or null path skips the step.
			if(!string.IsNullOrEmpty(appDataPath)) {
				try {
					// Notes in AppData are moved into the note folder. A name clash throws, and that
					// note stays where it is while the others move.
					FileInfo[] files = FileManager.GetFiles(appDataPath, "*.cn");
					if((files != null) && (files.Length > 0)) {
						foreach(FileInfo file in files) {
							// Built by plain concatenation with a backslash, so a target that
							// already exists makes File.Move throw and that note is left in place.
							string path = currentDirectory + @"\" + file.Name;
							try {
								File.Move(file.FullName, path);
							}
							catch {}
						}
					}
				}
				catch {}
			}

			// layout form elements
			DoLayout();

			MainForm.TimeTrace("End NoteListView constructor");
		}



		/// <summary>
		/// A positive DeviceCount sends an end marker to the device, and a positive PCCount reloads
		/// the list because notes on this PC may have changed.
		/// </summary>
		private void syncManager_OnEndSync(object sender, SyncEventArgs e)
		{
			if(e.DeviceCount > 0) {
				syncManager.SendMessageToDevice("[EndSync]");
			}
			if(e.PCCount > 0) {
				RefreshNoteList();
			}
		}

		/// <summary>
		/// Drags the selected notes out as a file drop. DoDragDrop blocks until the drop ends, and
		/// a move can remove files, so the list is rebuilt afterwards. The former top and focused
		/// indices are saved first so the view returns to about the same place.
		/// </summary>
		private void listView_ItemDrag(object sender, ItemDragEventArgs e)
		{
			int topIndex = (listView.TopItem == null) ? -1 : listView.TopItem.Index;
			ListViewItem focusedItem = listView.FocusedItem;

			int focusedIndex = (focusedItem == null) ? -1 : focusedItem.Index;

			string[] selectedFiles = this.SelectedFiles();

			if(selectedFiles == null) return;

			// Copy and Move are both offered; the drop target decides which one happens.
			this.DoDragDrop(new DataObject(DataFormats.FileDrop, selectedFiles), 
				DragDropEffects.Copy | DragDropEffects.Move );

			this.RefreshNoteList();

			// Reset the TopItem...
			if(topIndex > listView.Items.Count - 1) topIndex = listView.Items.Count - 1;
			// topIndex was clamped to the new last row just above. Example: topIndex 10 with 8
			// rows left becomes 7; with an empty list it becomes -1 and nothing is set.
			if (topIndex >= 0) listView.TopItem = listView.Items[topIndex];

			// Reset the Focussed Item...
			if(focusedIndex == -1) focusedIndex = topIndex;
			else if(focusedIndex > listView.Items.Count - 1) focusedIndex = listView.Items.Count - 1;
			// With no focused row before the drag, the clamped top row is selected instead.
			if (focusedIndex >= 0) this.SelectEntry(focusedIndex);
		}

		/// <summary>
		/// Bit 8 of KeyState is the CTRL key, so CTRL forces a copy when copying is allowed.
		/// Otherwise a move is preferred over a copy, and data without file names is refused.
		/// </summary>
		private void listView_DragEnter(object sender, DragEventArgs e)
		{
			if(e.Data.GetDataPresent(DataFormats.FileDrop, true) == true) {
				// Checks that the source allows Copy before honouring CTRL; without that check the
				// effect could name an operation the source refuses.
				if(((e.KeyState & 8) == 8) && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy) {
					// CTRL+drag; user wants to copy...
					e.Effect = DragDropEffects.Copy;
				}
				else if((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move) {
					// The drag source moved the data...
					e.Effect = DragDropEffects.Move;
				}
				else if((e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy) {
					// By default, the file is copied...
					e.Effect = DragDropEffects.Copy;
				}
				else {
					// When all else fails the drop is considered invalid...
					e.Effect = DragDropEffects.None;
				}
			}
			else {
				// Data could not be bound to a filename
				e.Effect = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Copies or moves dropped .cn files into the note folder. Files already in that folder,
		/// other extensions and missing files are skipped. After any success the list is rebuilt
		/// and the first dropped note is selected.
		/// </summary>
		private void listView_DragDrop(object sender, DragEventArgs e)
		{
			int topIndex = (listView.TopItem == null) ? -1 : listView.TopItem.Index;

			// A file is being dragged and dropped on the listView...
			bool isCopy = ((e.KeyState & 8) == 8);
			// Set only when at least one file was copied or moved, so a drop of only skipped files
			// leaves the list untouched.
			bool success = false;
			string firstFile = null;
			try {
				if(e.Data.GetDataPresent(DataFormats.FileDrop) == true) {
					string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);

					// Check each element as a filename...
					for(int i = 0; i < droppedFiles.Length; i++) {
						string f = droppedFiles[i];

						// Make sure that the file is not in the current directory
						string dir = FileManager.DirFromPath(f);
						// A plain string comparison of folder paths; a file already in the note
						// folder would otherwise be copied or moved onto itself.
						if(dir != NoteListView.CurrentDirectory) {
							if( System.IO.Path.GetExtension(f) == ".cn" && File.Exists(f) ) {
								// Remove leading path information and add it to selection...
								string noteName = FileManager.NameFromPath(f);
								string targetPath = FileManager.PathFromName(noteName, NoteListView.CurrentDirectory);
								// Only the first dropped entry can become firstFile; when that
								// entry is skipped, no row is selected after the refresh.
								if(i == 0) firstFile = targetPath;
								if(isCopy) {
									// The user wants to copy the file...
									FileInfo info = new FileInfo(f);
									// CopyTo is called without overwrite, so a note of the same
									// name in the folder throws. Control then goes to the catch,
									// which skips the refresh for files already handled.
									info.CopyTo(targetPath);
								}
								else {
									// The user wants to move the file...
									File.Move(f, targetPath);
								}
								success = true;
							}
						}
					}
				}
				// The top row is restored with the same clamp to the last row as in
				// listView_ItemDrag.
				if(success == true) {
					// Update the view...
					RefreshNoteList();
					// Reset the TopItem...
					if(topIndex > listView.Items.Count - 1) topIndex = listView.Items.Count - 1;
					if (topIndex >= 0) listView.TopItem = listView.Items[topIndex];
					if(!string.IsNullOrEmpty(firstFile)) {
						// look for and select the first added file...
						for(int i = 0; i < listView.Items.Count; i++) {
							if(listView.Items[i] == null) continue;
							// Stops at the row whose index equals FindEntry's result for
							// firstFile, so the copied or moved note ends up selected.
							if(i != FindEntry(firstFile)) continue;
							this.SelectEntry(i);
							break;
						}
					}
				}
			}
			catch(Exception ex) {
				// Any exception, including a clash with an existing name, stops the loop and is
				// shown as a copy error even when the drop was a move.
				MessageBox.Show("Unable to complete copy due to error: " + ex.Message, "ObveTro");
			}
		}

		private void EnableMultiSelect()
		{
		}


		/// <summary>
		/// Runs after InitializeComponent, which creates imageList. The icon added here is image 0,
		/// the one every row gets through ImageIndex = 0 in Sort and AddEntry.
		/// </summary>
		private void DoLayout()
		{
			//load the required icons from resources
			this.imageList.Images.Add(Properties.Resources.cnlogo16_16);
			listView.Bounds = this.ClientRectangle;
			listView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			int buttonSize = 24;
			// The flag sits two button widths from the right edge, 2 px down, and is anchored
			// right. Example: a client width of 350 puts it at x = 302.
			filterFlag.Bounds = new Rectangle(this.ClientRectangle.Width - 2 * buttonSize, 2, buttonSize, buttonSize );
			filterFlag.Anchor = AnchorStyles.Top | AnchorStyles.Right;

		}

		/// <summary>
		/// Lets the user pick a new note folder and optionally copy the notes into it. The choice
		/// is stored as soon as the folder dialog returns OK, so a later Cancel keeps the new
		/// folder but skips both copying and reloading.
		/// </summary>
		public void OnStorage(bool firstTime)
		{
			// The old folder is captured first because currentDirectory is replaced before the
			// notes are copied out of it.
			string original = NoteListView.CurrentDirectory;

			// folder browser form
			using(FolderBrowserDialog dlg = new FolderBrowserDialog()) {
				dlg.Description = "Select the directory that you want to use to store your notes";
				dlg.RootFolder = Environment.SpecialFolder.Personal;

				dlg.SelectedPath = currentDirectory;
				if(dlg.ShowDialog() != DialogResult.OK) return;
				currentDirectory = dlg.SelectedPath;
				RegistryManager.WriteString("Preferences", "Directory", currentDirectory);
			}

			// On the first run the question is skipped and the notes are always copied.
			DialogResult res = (firstTime) ? DialogResult.Yes :
				MessageBox.Show("Do you want to copy your notes to the new location?",
				"ObveTro", MessageBoxButtons.YesNoCancel, 
				MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

			if (res == DialogResult.Cancel) return;

			FileInfo[] files;
			if(res == DialogResult.Yes) {
				try {
					Cursor.Current = Cursors.WaitCursor;
					// Overwrite is true, so notes of the same name in the new folder are replaced;
					// the list is reloaded even when copying fails.
					files = FileManager.GetFiles(original, "*.cn");
					foreach(FileInfo f in files)
						f.CopyTo(currentDirectory + @"\" + f.Name, true);
					Cursor.Current = Cursors.Default;
				}
				catch(Exception e) {
					Cursor.Current = Cursors.Default;
					MessageBox.Show("Unable to copy notes.", "ObveTro");
				}
			}
			this.RefreshNoteList();
		}

		/// <summary>
		/// Rebuilds fileList and the rows from the note folder and applies the category filter.
		/// Returns at once in note-only view, and afterwards focuses the first row.
		/// </summary>
		public void RefreshNoteList()
		{
			if(this.mainForm.IsNoteOnlyView) return;

			MainForm.TimeTrace("Start RefreshNoteList");

			// The template cache is cleared with the list, so the next OnNewFromTemplate rescans
			// the folder.
			this.listView.Items.Clear();
			fileList.Clear();
			templates.Clear();
			templatesCached = false;

			FileManager archive = new FileManager();

			Cursor.Current = Cursors.WaitCursor;

			FileInfo[] files;

			// The flag icon and the main form's filter button both show whether a filter is
			// active.
			bool isFiltered = Filter.Count > 0;
			this.filterFlag.Visible = isFiltered;
			this.mainForm.filterButton.CheckState = isFiltered ? CheckState.Checked : CheckState.Unchecked;

			MainForm.TimeTrace("Start getting files");
			// get the set of files in the note directory
			try {
				files = FileManager.GetFiles(currentDirectory, "*.cn");
				// An empty folder returns here with the list already cleared, skipping Sort and
				// the focus change.
				if((files == null) || files.Length == 0) {
					Cursor.Current = Cursors.Default;
					return;
				}
			}
			catch(Exception e) {
				Cursor.Current = Cursors.Default;
				MessageBox.Show("Can't access directory " + currentDirectory + ".", "ObveTro");
				return;
			}

			fileList.Capacity = files.Length;

			CategorySet fileCats;

			MainForm.TimeTrace("Start compiling file list");
			// With no filter, every note is added without reading its categories, avoiding a read
			// of each file.
			if(!isFiltered) {
				fileList.AddRange(files);
			}
			else {
				foreach(FileInfo f in files) {
					try {
						// A note whose categories cannot be read is left out of a filtered list
						// and only traced.
						fileCats = archive.ReadFileCategories(f.FullName);
						if(IsFiltered(fileCats, Filter))
							fileList.Add(f);
					}
					catch(Exception e) {
						MainForm.TimeTrace("Failed to read file categories");
					}
				}
			}

			MainForm.TimeTrace("Start Sort");
			// Sort orders fileList and creates the rows in that order; SelectEntry(0) does nothing
			// when no note passed the filter.
			this.Sort();
			MainForm.TimeTrace("End Sort");

			Cursor.Current = Cursors.Default;

			this.SelectEntry(0);
			this.listView.Focus();
			MainForm.TimeTrace("End RefreshNoteList");
		}

		/// <summary>
		/// Rebuilds the master category list from disk, then opens the filter dialog so it shows
		/// the result.
		/// </summary>
		public void OnRefreshCategories()
		{
			NoteListView.RefreshCategories();
			this.OnFilter();
		}

		/// <summary>
		/// Adds every category found in the folder's notes to the stored master set and returns it.
		/// Categories are only added, never removed, and notes that cannot be read are skipped.
		/// </summary>
		public static CategorySet RefreshCategories()
		{
			FileManager archive = new FileManager();
			CategorySet cats;

			Cursor.Current = Cursors.WaitCursor;
			CategorySet masterCats = RegistryManager.ReadCategories("Master Categories", new CategorySet());
			FileInfo[] files = FileManager.GetFiles(currentDirectory, "*.cn");
			foreach(FileInfo f in files) {
				try {
					cats = archive.ReadFileCategories(f.FullName);
					if(cats.Count > 0)
						masterCats.Merge(cats);
				}
				catch {
				}
			}

			// The merged set is written back so the filter and categories dialogs see the new
			// entries.
			RegistryManager.WriteCategories("Master Categories", masterCats);

			Cursor.Current = Cursors.Default;
			return masterCats;
		}

		/// <summary>
		/// The font chosen here is stored under the same key the constructor reads at start.
		/// </summary>
		public void OnFont()
		{
			FontDialog dlg = new FontDialog();
			dlg.Font = this.listView.Font;
			if(dlg.ShowDialog() == DialogResult.OK) {
				this.listView.Font = dlg.Font;
				RegistryManager.WriteFont("Fonts", "ListFont", dlg.Font);
			}
		}

		/// <summary>
		/// Orders fileList by SortBy and rebuilds every row from it, which restores the alignment
		/// between rows and fileList entries. BeginUpdate and EndUpdate keep the control from
		/// redrawing for each added row.
		/// </summary>
		public void Sort()
		{
			fileList.Sort();
			listView.BeginUpdate();
			this.listView.Items.Clear();

			MainForm.TimeTrace("Resetting contents of listView");
			ListViewItem item;

			// Each row shows the file name without extension and keeps the full path in Tag, which
			// every other method reads back.
			foreach(FileInfo f in fileList) {
				item = new ListViewItem(Path.GetFileNameWithoutExtension(f.FullName));
				item.ImageIndex = 0;
				item.Tag = f.FullName;
				this.listView.Items.Add(item);
			}
			listView.EndUpdate();
		}


		/// <summary>
		/// Returns true when a note with fileCats passes the filter, despite the name.
		/// </summary>
		private bool IsFiltered(CategorySet fileCats, CategorySet filterCats)
		{
			// No filter or an empty filter lets every note through.
			if((filterCats == null) || (filterCats.Count == 0)){
				return true;
			}
			// A note without categories passes only when the filter contains the "<unfiled>"
			// entry.
			if((fileCats == null) || (fileCats.Count == 0)) {
			    return filterCats.Contains("<unfiled>");
			}
			// Exclusive example: filter {Work, Home} and note {Work} fail, because Home is
			// missing.
			if(exclusive) {
				// every selected filter category must be included in the notes categories
				return fileCats.ContainsAll(filterCats);
			}
			// In non-exclusive mode the decision is left to CategorySet.Match.
			return filterCats.Match(fileCats);
		}

		/// <summary>
		/// Also called from OnKeyDown with null arguments; it reads only the focused row.
		/// </summary>
		private void listView_ItemActivate(object sender, EventArgs e)
		{
			ListViewItem item = this.listView.FocusedItem;
			if(item == null) return;
			string path = (string) item.Tag;

			this.mainForm.noteView.ActivateFile(path, 0);
		}

		public void OnOpenNote()
		{
			ListViewItem item = this.listView.FocusedItem;
			if(item == null) return;
			string path = (string) item.Tag;

			this.mainForm.noteView.ActivateFile(path, 0);
		}

		/// <summary>
		/// Opens the note in row index. An index past the end throws from the Items indexer, is
		/// caught, and returns false.
		/// </summary>
		public bool ActivateNote(int index)
		{
			if(this.listView.Items.Count == 0) return false;

			try {
				ListViewItem item = this.listView.Items[index];

				string path = (string) item.Tag;

				this.mainForm.noteView.ActivateFile(path, 0);
				return true;
			}
			catch {}

			return false;
		}

		public void OnNewNote()
		{
			mainForm.noteView.ActivateNew();
		}

		/// <summary>
		/// Skipped while hidden; otherwise the single column is narrowed by the scrollbar width so
		/// it fits beside a vertical scrollbar.
		/// </summary>
		private void NoteListView_Resize(object sender, EventArgs e)
		{
			if(!this.Visible) return;
			int vsWidth = SystemInformation.VerticalScrollBarWidth;
			this.listView.Columns[0].Width = this.listView.ClientRectangle.Width - vsWidth; // make the column the width of the listView
		}

		/// <summary>
		/// Edits the filter in a dialog. The filter, the exclusive flag and the master list change
		/// only on OK, and are then stored and used to reload the list.
		/// </summary>
		public void OnFilter()
		{
			using(FilterDialog dlg = new FilterDialog()) {
				dlg.MasterCats = RegistryManager.ReadCategories("Master Categories", new CategorySet());
				// The dialog gets a clone, so edits made before a Cancel never reach Filter.
				dlg.SelectedCats = (CategorySet) this.Filter.Clone();
				dlg.Exclusive = this.exclusive;
				if(DialogResult.OK == dlg.ShowDialog()) {
					RegistryManager.WriteCategories("Master Categories", dlg.MasterCats);
					this.Filter = dlg.SelectedCats;
					RegistryManager.WriteCategories("Filter", this.Filter);
					this.exclusive = dlg.Exclusive;
					// The flag is stored as 1 or 0; ReadPrefs treats any nonzero value as true.
					RegistryManager.WriteInt("Filter", "Exclusive", (this.exclusive) ? 1 : 0);
					this.RefreshNoteList();
				}
			}
		}

		/// <summary>
		/// Edits categories for the selected rows, or for the focused row when none is selected.
		/// The dialog starts from the union of their categories. On OK the same chosen set is
		/// written to every one of the notes, replacing what each had.
		/// </summary>
		public void OnCategories()
		{
			ListViewItem[] items;

			ListView.SelectedIndexCollection selected = this.listView.SelectedIndices;
			// Rows are copied out of SelectedIndices first because RemoveEntry below changes that
			// live collection.
			if(selected.Count > 0) {
				items = new ListViewItem[selected.Count];
				int i = 0;
				foreach(int index in selected) {
					items[i++] = this.listView.Items[index];
				}
			}
			else {
				// With neither a selection nor a focused row there is nothing to edit, so the
				// dialog never opens.
				if(this.listView.FocusedItem == null)
					return;
				items = new ListViewItem[1];
				items[0] = this.listView.FocusedItem;
			}

			FileManager archive = new FileManager();
			CategorySet cats = new CategorySet();

			string path;
			CategorySet fileCats;
			// A note whose categories cannot be read adds nothing to the starting set.
			foreach(ListViewItem item in items){
				path = (string) item.Tag;
				try {
				   fileCats = archive.ReadFileCategories(path);
				   if(fileCats != null)
					   cats.Merge(fileCats);
				}
				catch {}
			}

			CategoriesDialog dlg = new CategoriesDialog();

			CategorySet masterCats;
			DialogResult result;
			try {
				masterCats = RegistryManager.ReadCategories("Master Categories", new CategorySet());
				// The notes' own categories join the master list so the dialog can show them as
				// checked even if the master list lacked them.
				masterCats.Merge(cats);

				dlg.MasterCats = masterCats;

				dlg.SelectedCats = cats;
				result = dlg.ShowDialog();

				if(result == DialogResult.OK) {
					RegistryManager.WriteCategories("Master Categories", dlg.MasterCats);
					cats = dlg.SelectedCats;

					// A failed write stops the loop; notes written before it keep the new set, and
					// no rows are removed.
					try {
						foreach(ListViewItem item in items) {
							path = (string) item.Tag;
							archive.WriteFileCategories(cats, path);
						}
					}
					catch(Exception e) {
						MessageBox.Show("Unable to save categories.", "ObveTro");
						return;
					}
					// categories may have changed out of current filter
					if(!IsFiltered(cats, Filter)) {
						// Because every note got the same set, one IsFiltered check decides for
						// all, and they leave the list together.
						listView.BeginUpdate();
							foreach(ListViewItem item in items)
							  this.RemoveEntry((string) item.Tag);
						listView.EndUpdate();
					}
				}
			}
			finally {
				if(dlg != null) dlg.Dispose();
			}
		}

		/// <summary>
		/// Returns the paths of the selected rows, or of the focused row alone, or null when there
		/// is neither.
		/// </summary>
		public string[] SelectedFiles()
		{
			ListView.SelectedIndexCollection selected = this.listView.SelectedIndices;
			if(selected.Count > 0) {

				string[] selectedFiles = new string[selected.Count];
				int i = 0;
				foreach(int index in selected) {
					selectedFiles[i++] = (string) listView.Items[index].Tag;
				}
				return selectedFiles;
			}

			ListViewItem item = this.listView.FocusedItem;
			if(item != null) {
				string[] selectedFiles = new string[1];

				selectedFiles[0] = (string) item.Tag;

				return selectedFiles;
			}

			return null;
		}

		/// <summary>
		/// Deletes the selected notes after one confirmation, or the focused note after a named
		/// confirmation. A delete that fails shows a message and leaves that row in the list.
		/// </summary>
		public void OnFileDelete()
		{
			int indexOfFirst = 0;
			// if we have several selected, ask if really delete them
			ListView.SelectedIndexCollection selected = this.listView.SelectedIndices;
			if(selected.Count > 0) {
				if( DialogResult.OK != MessageBox.Show("Really delete selected notes?", "ObveTro",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
					return;

				// collect the selected into array of selected items
				ListViewItem[] selectedItems = new ListViewItem[selected.Count];
				int i = 0;
				// The first selected index is remembered; after removal the next surviving note
				// moves up into that position and is selected. When it is past the end,
				// SelectEntry does nothing.
				indexOfFirst = selected[0];
				// Rows are copied out first because RemoveEntry shrinks the live SelectedIndices
				// collection while the loop runs.
				foreach(int index in selected) {
					selectedItems[i++] = this.listView.Items[index];
				}

				string path;
				// if open display is one of the notes delete close it
				foreach(ListViewItem item in selectedItems) {
					path = (string) item.Tag;
					try {
						// A note open in the editor is closed before its file is deleted.
						if(this.mainForm.noteView.CurrentPath == path) {
							this.mainForm.noteView.CloseNote();
						}
						File.Delete(path);
						// Removed from fileList too, which must stay index-aligned with the list.
						this.RemoveEntry(path);
					}
					catch(Exception e) {
						MessageBox.Show("Unable to delete file " + path + ".", "ObveTro");
					}
				}

				// Each failure was reported on its own; the remaining notes were still deleted.
				this.SelectEntry(indexOfFirst);
				return;
			}

			// Without a selection only the focused row is deleted.
			ListViewItem current = this.listView.FocusedItem;
			if(current == null) return;
			indexOfFirst = current.Index;

			string pathName = (string) current.Tag;
			if(DialogResult.OK != MessageBox.Show("Delete " + current.Text + "?", "ObveTro",
				MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
				return;
			try {
				File.Delete(pathName);
				this.RemoveEntry(pathName);
				this.SelectEntry(indexOfFirst);
			}
			catch(Exception e) {
				MessageBox.Show("Unable to delete file " + pathName + ".", "ObveTro");
			}
		}

		/// <summary>
		/// One index from fileList removes both the row and the fileList entry; a path not in the
		/// list is ignored.
		/// </summary>
		public void RemoveEntry(string path)
		{
			int index = this.FindEntry(path);
			if(index >= 0) {
				this.listView.Items.RemoveAt(index);
				fileList.RemoveAt(index);
			}
		}

		/// <summary>
		/// Inserts a note at its sorted place in fileList and the rows, and returns the index used.
		/// </summary>
		public int AddEntry(string path)
		{
			FileInfo file = new FileInfo(path);
			string name = file.Name;
			// Drops the three characters of ".cn", so "Shopping.cn" is shown as "Shopping".
			string text = name.Substring(0, name.Length - 3);
			int index = -1;
			// For A to Z order, the note goes before the first name that sorts after it. Example:
			// with a.cn and c.cn listed, b.cn gets index 1.
			if(fileList.SortBy == SortOption.AZ) {
				for(int i = 0; i < fileList.Count; i++) {
					// Uses string.CompareTo, a culture-aware comparison; a name no existing entry
					// sorts after leaves index at -1.
					if(name.CompareTo(fileList[i].Name) < 0) {
						index = i;
						break;
					}
				}
			}
			else {
				// Any other sort order puts the note at the top, which for recent order makes it
				// the newest.
				index = 0;
			}
			// -1 means append at the end, and the row count before the add becomes the returned
			// index.
			if(index < 0) {
				index = listView.Items.Count;
				fileList.Add(file);
				ListViewItem lvi = listView.Items.Add(new ListViewItem(text));
				lvi.ImageIndex = 0;
				lvi.Tag = path;
			}
			else {
				fileList.Insert(index, file);
				ListViewItem lvi = listView.Items.Insert(index, new ListViewItem(text));
				lvi.ImageIndex = 0;
				lvi.Tag = path;
			}
			return index;
		}

		/// <summary>
		/// Returns the index in fileList; callers treat a negative value as "not listed" and use it
		/// as a row index.
		/// </summary>
		public int FindEntry(string path)
		{
			return fileList.Find(path);
		}

		/// <summary>
		/// Re-sorts and keeps the same note focused, matched by path because its index changes.
		/// With no focused row, the first row is selected.
		/// </summary>
		public void OnSortOrder(SortOption opt)
		{
			ListViewItem item = this.listView.FocusedItem;
			string path;
			if(item != null)
				path = (string) item.Tag;
			else
				path = null;
			Cursor.Current = Cursors.WaitCursor;
			fileList.SortBy = opt;
			this.Sort();
			Cursor.Current = Cursors.Default;
			if(string.IsNullOrEmpty(path)) {
				this.SelectEntry(0);
			}
			else {
				this.SelectEntry(path);
			}
			this.listView.Focus();
		}

		/// <summary>
		/// Old and new path are the same, so OnWriteNote treats this as an edit of an existing
		/// note.
		/// </summary>
		public void UpdateFileList(string path)
		{
			this.OnWriteNote(path, path);
		}

		/// <summary>
		/// Updates the list after the editor saves a note, without rescanning the folder. oldPath
		/// is null for a new note and differs from path after a rename. Each branch adjusts index,
		/// the row to select at the end.
		/// </summary>
		public void OnWriteNote(string oldPath, string path)
		{
			// bail if not visible; may never have initialized
			if(!this.Visible) return;

			// bail if listview not created
			if(listView == null) return;

			// refresh if nothing selected
			if(listView.FocusedItem == null) {
				// Without a focused row there is no position to keep, so a full reload is simpler.
				this.RefreshNoteList();
				return;
			}

			// save this to re-establish selection
			int index = listView.FocusedItem.Index;

			// we're going to change things, so make sure nothing gets selected
			this.SelectNone();

			// make sure directory is still the same
			if(Path.GetDirectoryName(path) != NoteListView.CurrentDirectory) {
				// maybe file was moved out of this directory?
				if(Path.GetDirectoryName(oldPath) == NoteListView.CurrentDirectory) {
					// The note was moved out of the note folder, so its row goes and the row above
					// it is selected; index 0 stays 0.
					this.RemoveEntry(oldPath);
					// Steps back one row because the removed note sat at or above the remembered
					// focus.
					index = index - 1;
					if(index < 0) index = 0;
					this.SelectEntry(index);
				}
				return;
			}

			// directory is fine
			bool nameChanged = false;
			FileManager archive = new FileManager();

			// was name changed?
			if(path != oldPath) {
				// A rename counts as a new note below: its categories are read again and it is
				// inserted at its sorted place.
				nameChanged = true;
				// A null oldPath is skipped, since a new note has no old row to remove.
				if(oldPath != null && Path.GetDirectoryName(oldPath) == NoteListView.CurrentDirectory) {
					this.RemoveEntry(oldPath);
					index = index - 1;
					if(index < 0) index = 0;
					if(templatesCached) this.RemoveTemplate(oldPath);
				}
			}
			
			// rename or add it to list
			try {
				// Exceptions in this block, such as an unreadable note, are swallowed and the
				// remembered index is still selected.
				if((oldPath == null) || nameChanged) {
					// add it to list
					CategorySet newCats = archive.ReadFileCategories(path);
					// A new or renamed note whose categories fail the filter is not added, but its
					// usage is still recorded.
					if(this.IsFiltered(newCats, Filter)) {
						index = this.AddEntry(path);
						if(templatesCached) this.UpdateTemplates(newCats, path);
					}
					// Flags passed for a new or renamed note; the edit branch passes false as the
					// first flag.
					FileManager.UpdateUsage(path, true, true, true);
				}
				else {
					// An edited note is re-read because its categories may have changed during the
					// edit.
					CategorySet newCats = archive.ReadFileCategories(path);
					// A note edited out of the filter loses its row, and the row above it is
					// selected.
					if(!this.IsFiltered(newCats, Filter)) {
						this.RemoveEntry(path);
					    index = index - 1;
					    if(index < 0) index = 0;
					}
					else {
						// item modified...see if it should be moved
						if(fileList.SortBy == SortOption.Recent) { 
							// it was a recent sort remove it and add it back
							this.RemoveEntry(path);
						    // In recent order an edited note moves to the top, because AddEntry
						    // inserts at 0 for any order but A to Z.
						    index = this.AddEntry(path);
						}
						else {
							// In other orders the row stays where it is, so its current index is
							// looked up again.
							index = this.FindEntry(path);
						}
					}
					// Only applied while the cache is valid; otherwise the next scan in
					// OnNewFromTemplate finds the change.
					if(templatesCached) this.UpdateTemplates(newCats, path);
					FileManager.UpdateUsage(path, false, true, true);
				}
			}
			catch {
			}

			// An index past the end or negative is ignored by SelectEntry, leaving nothing
			// selected after SelectNone.
			this.SelectEntry(index);
		}

		/// <summary>
		/// Adds the note to the template cache when it carries "Templates" and is not there yet;
		/// otherwise removes it.
		/// </summary>
		private void UpdateTemplates(CategorySet cats, string path)
		{
			if(cats.Contains("Templates")) {
				int i = templates.Find(path);
				if(i < 0) {
					FileInfo file = new FileInfo(path);
					templates.Add(file);
				}
			}
			else {
				this.RemoveTemplate(path);
			}
		}

		private void RemoveTemplate(string path)
		{
			int i = templates.Find(path);
			if(i >= 0) templates.RemoveAt(i);
		}

		/// <summary>
		/// Runs before InitializeComponent and replaces the Filter set the constructor created.
		/// </summary>
		private void ReadPrefs()
		{
			this.exclusive = (0 != RegistryManager.ReadInt("Filter", "Exclusive", 0));
			this.Filter = RegistryManager.ReadCategories("Filter", null);
		}

		/// <summary>
		/// Walks the selected indices from last to first because clearing Selected removes the
		/// entry from the live collection; walking forward would skip rows.
		/// </summary>
		public void SelectNone()
		{
			listView.BeginUpdate();
			ListView.SelectedIndexCollection selected = this.listView.SelectedIndices;
			for(int  i = selected.Count - 1; i >= 0; i --)
			this.listView.Items[selected[i]].Selected = false;
			listView.EndUpdate();
		}

		/// <summary>
		/// Indices outside the rows are ignored. Otherwise the row becomes the only selection,
		/// takes the focus and is scrolled into view.
		/// </summary>
		public void SelectEntry(int index)
		{
			if(index >= this.listView.Items.Count) return;
			if(index < 0) return;

			this.SelectNone();
			this.listView.Items[index].Selected = true;
			this.listView.Items[index].Focused = true;
			this.listView.EnsureVisible(index);
		}

		/// <summary>
		/// A path not in the list falls back to the first row.
		/// </summary>
		public void SelectEntry(string path)
		{
			int index = this.FindEntry(path);
			if(index >= 0) {
				this.SelectEntry(index);
			}
			else {
				this.SelectEntry(0);
			}
		}

		public void SelectAll()
		{
			foreach(ListViewItem item in this.listView.Items)
				item.Selected = true;
		}

		/// <summary>
		/// Offers the notes carrying "Templates" and starts a new note from the chosen one. The
		/// folder is scanned only when the cache is not valid; RefreshNoteList clears it, and
		/// OnWriteNote keeps it current in between.
		/// </summary>
		public void OnNewFromTemplate()
		{
			if(!templatesCached) {
				templates.Clear();
				DirectoryInfo parent = new DirectoryInfo(currentDirectory);
				Cursor.Current = Cursors.WaitCursor;
				FileManager archive = new FileManager();
				CategorySet cats;
				foreach(FileInfo f in parent.GetFiles("*.cn")) {
					// A note that cannot be read is no template; the others are still offered.
					try {
						cats = archive.ReadFileCategories(f.FullName);
						if(cats.Contains("Templates")) {
							templates.Add(f);
						}
					}
					catch {
					}
				}
				templatesCached = true;
				Cursor.Current = Cursors.Default;
			}

			// Sorted on every call, because entries added by UpdateTemplates are appended at the
			// end.
			templates.Sort();


			using(SelectTemplateDialog dlg = new SelectTemplateDialog(templates)) {
				if(DialogResult.OK == dlg.ShowDialog()) {
					if(dlg.SelectedTemplate == null) return;
					string templateName = dlg.SelectedTemplate.FullName;
					mainForm.noteView.ActivateNewFromTemplate(templateName);
				}
			}
		}

		public void OnImport()
		{
			using(OpenFileDialog dlg = new OpenFileDialog()) {
				dlg.Filter = "Text Files (*.txt)|*.txt|CN Backups (*.cnb)|*.cnb";
				dlg.FilterIndex = 1;
				dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				if(dlg.ShowDialog() != DialogResult.OK) return;

				if(string.IsNullOrEmpty(dlg.FileName)) return;

				// The extension is matched without regard to case; text files become new notes,
				// and backups open the extractor dialog.
				if(dlg.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) {
					this.ImportTextFile(dlg.FileName);
				}
				else if(dlg.FileName.EndsWith(".cnb", StringComparison.OrdinalIgnoreCase)) {
					this.ExtractFromBackup(dlg.FileName);
				}
			}
		}

		private void ExtractFromBackup(string path)
		{
			using(BackupExtractor dlg = new BackupExtractor(path, this)) {
				dlg.ShowDialog();
			}
		}

		private void ImportTextFile(string path)
		{
			this.mainForm.noteView.ActivateNewFromImport(path);
		}

		/// <summary>
		/// Asks for search text and mode, keeps them only on OK with non-empty text, then runs the
		/// first search at once.
		/// </summary>
		public void OnFind()
		{
			using(FindDialog dlg = new FindDialog(true)) {
				if(!string.IsNullOrEmpty(FindText)) {
					dlg.FindText = FindText;
				}
				dlg.FindInFiles = findInFiles;
				if(DialogResult.OK != dlg.ShowDialog())
					return;
				if(string.IsNullOrEmpty(dlg.FindText))
					return;
				FindText = dlg.FindText;
				findInFiles = dlg.FindInFiles;
			}

			// in case I cancelled file find
			this.mainForm.menuFileFindNext.Enabled = true;
			// Shares the text with the note editor through its static field, so both search for
			// the same text.
			NoteView.FindText = FindText;
			this.OnFindNext();
		}

		/// <summary>
		/// Searches from the row after the focused one. Name search wraps to the top after a
		/// prompt; content search is handed to FindInFilesDlg.
		/// </summary>
		public void OnFindNext()
		{
			if(string.IsNullOrEmpty(FindText)) return;

			int start;
			int index;

			ListViewItem current = this.listView.FocusedItem;
			if(current == null) {
				start = 0;
			}
			else {
				// Wraps to the top after the last row. Example: with 5 rows and row 4 focused, the
				// search starts at 0.
				start = current.Index + 1;
				if(start >= this.listView.Items.Count) {
					start = 0;
				}
			}

			// An empty list has no note to search inside: the search by name says "Not found".
			if(findInFiles && this.listView.Items.Count > 0) {
				FindInFiles(start);
				return;
			}
			
			// -1 means search to the end; a miss asks whether to search rows 0 up to start.
			index = Find(start, -1);
			if(index < 0) {
				if(DialogResult.OK !=
					MessageBox.Show("Not found: search again from top?",
					"ObveTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)) {
					return;
				}
				// Example: start 3 checks rows 0 to 2. When start is 0 this range is empty, so the
				// answer is always "Not found".
				index = Find(0, start);
				if(index < 0) {
					MessageBox.Show("Not found", "ObveTro");
					return;
				}
			}

			this.SelectEntry(index);
			this.Focus();
		}

		/// <summary>
		/// Returns the first row in [start, end) whose text contains FindText, ignoring case, or
		/// -1.
		/// </summary>
		private int Find(int start, int end)
		{
			if(end < 0) end = this.listView.Items.Count;

			Cursor.Current = Cursors.WaitCursor;

			for(int i = start; i < end; i++) {
				if(this.listView.Items[i].Text.IndexOf(FindText, StringComparison.OrdinalIgnoreCase) >= 0) {
					Cursor.Current = Cursors.Default;
					return i;
				}
			}
			Cursor.Current = Cursors.Default;
			return -1;
		}

		/// <summary>
		/// The dialog searches list rows from start. When it finds a match, the note in the focused
		/// row is opened at the position the dialog reports as FoundItem.
		/// </summary>
		private void FindInFiles(int start)
		{
			using(FindInFilesDlg dlg = new FindInFilesDlg()) {
				dlg.StartIndex = start;
				dlg.ListView = this.listView;
				dlg.FindText = FindText;
				dlg.ShowDialog();
				if(dlg.Found) {
					ListViewItem current = this.listView.FocusedItem;
					string path = (string) current.Tag;
					this.mainForm.noteView.ActivateFile(path, dlg.FoundItem);
				}
			}
		}

		/// <summary>
		/// With CTRL held, a letter arrives as a control character; adding 64 maps it back to the
		/// letter, for example CTRL+U gives 21 and 21 + 64 = 85, 'U'. Backspace without CTRL
		/// deletes notes like the Delete key.
		/// </summary>
		private void OnKeyPress(object sender, KeyPressEventArgs e)
		{
			char c = e.KeyChar;
			bool handled = false;
			if(ctrl) {
				int cnum = c;
				cnum += 64;
				switch(cnum) {
					case 'U':
						ScrollUp();
						handled = true;
						break;
					case 'D':
						ScrollDown();
						handled = true;
						break;
					case 'N':
						OnNewNote();
						handled = true;
						break;
					case 'A':
						SelectAll();
						handled = true;
						break;
					case 'F':
						OnFind();
						handled = true;
						break;
					default:
						break;
				}
			}
			else {
				switch (c) {
					case (char) Keys.Back:
						OnFileDelete();
						handled = true;
						break;
					default :
					    break;
				}
			}
			if(handled) {
				e.Handled = true;
			}
		}

		/// <summary>
		/// Records the modifier state for OnKeyPress. KeyData includes modifiers, so Shift+Delete
		/// or Ctrl+Right match no case here.
		/// </summary>
		private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			shift = e.Shift;
			ctrl = e.Control;
			bool handled = false;
			switch (e.KeyData) {
				case Keys.Right:
					this.listView_ItemActivate(this, null);
					handled = true;
					break;
				case Keys.Delete:
					this.OnFileDelete();
					handled = true;
					break;
				case Keys.F3:
					this.OnFindNext();
					handled = true;
					break;
				default :
				    break;
			}
			if(handled) {
				e.Handled = true;
			}
		}


		public void ScrollUp()
		{
		}

		public void ScrollDown()
		{
		}


		/// <summary>
		/// Saves the open note before syncing, so the sync sees its latest contents; the wait
		/// cursor is left as it is here.
		/// </summary>
		public void OnSync()
		{
			if(!this.CanSync) {
				MessageBox.Show("Please install ActiveSync or Windows Mobile Device Center, so that you can synchronise with your Windows Mobile device",
					"ObveTro");
				return;
			}

			mainForm.noteView.SaveIfDirty();

			Cursor.Current = Cursors.WaitCursor;
			syncManager.Sync(false);
		}

		/// <summary>
		/// A nonzero handle from LoadLibrary means the sync library is present.
		/// </summary>
		public static bool CheckCanSync()
		{
			// to find out, see if rapi.dll loads
			return ( (IntPtr.Zero != NoteListView.LoadLibrary("rapi.dll")));
		}
	}
}
