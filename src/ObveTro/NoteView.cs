/*
 * Hosts one outline editor and manages the note shown in it: opening, creating, saving, renaming,
 * closing, importing and exporting files. Keyboard shortcuts, the context menu and the main form's
 * commands all end in the On... methods, which mostly check the current item and then call the
 * outline. Every content change updates the caption and restarts a 30-second timer whose tick
 * saves the note, and CloseNote saves a changed note before another file is loaded into the same
 * outline. The path last saved to, together with a rename flag set when the first line changes,
 * decides where SaveNote writes and whether the old file is deleted. Text and HTML export write
 * the items with their levels, checkboxes, colours and attachments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;

namespace ObveTro
{
    /// <summary>
    /// Contains a OutlineControl and deals with file handling
    /// </summary>
    public class NoteView : System.Windows.Forms.Control
    {

        private System.ComponentModel.IContainer components;

        //Public
        public CategorySet Categories;
        /// <summary>
        /// FileManager.LoadFile fills this as an out value when a note opens. It is null for new
        /// notes. OnSetPassword replaces it and marks the note dirty so the new value is saved.
        /// </summary>
        public string Password;
        /// <summary>
        /// Created in the constructor and added as the only child control. It owns the items, the
        /// current item and the Dirty flag that this class reads and sets.
        /// </summary>
        public OutlineControl Outline;
        public MainForm MainForm;

        /// <summary>
        /// Loads and saves the note file and writes its categories; SaveNote and OpenNote are its
        /// only users here.
        /// </summary>
        private FileManager fm;

        //Context Menu
        private System.Windows.Forms.ContextMenu contextMenu;
        private System.Windows.Forms.MenuItem contextEdit;
        private System.Windows.Forms.MenuItem contextFindMenu;
        private System.Windows.Forms.MenuItem contextTimestamp;
        private System.Windows.Forms.MenuItem contextColor;
        private System.Windows.Forms.MenuItem contextCut;
        private System.Windows.Forms.MenuItem contextCopy;
        private System.Windows.Forms.MenuItem contextPaste;
        private System.Windows.Forms.MenuItem contextDelete;
        private System.Windows.Forms.MenuItem contextFind;
        private System.Windows.Forms.MenuItem contextFindNext;

        private System.Windows.Forms.MenuItem contextNow;
        private System.Windows.Forms.MenuItem contextToday;
        private System.Windows.Forms.MenuItem contextDate;

        private System.Windows.Forms.MenuItem contextBullet;
        private System.Windows.Forms.MenuItem contextText;
        private System.Windows.Forms.MenuItem contextBackground;
        /// <summary>
        /// Autosave timer. It stays disabled until the first content change, restarts on each
        /// change and is stopped by its own tick, so it fires once, 30 seconds after the last edit.
        /// </summary>
        private System.Windows.Forms.Timer dirtyTimer;

        //Private
        private string currentPath;

        //Public
        public string CurrentLinkDirectory;
        /// <summary>
        /// Static, so it is shared by every NoteView in the process. It holds the last non-empty
        /// text entered in OnFind and decides whether Find Next is enabled in the context menu.
        /// </summary>
        public static string FindText;

        //Static
        public static Color DefaultTextColor = Color.Black;
        /// <summary>
        /// These defaults are overwritten by the colour dialogs when their SetDefault option is
        /// checked, and each is then also written to the registry preferences.
        /// </summary>
        public static Color DefaultBackgroundColor = Color.White;
        public static Color DefaultBulletColor = Color.Pink;

        //Private
        /// <summary>
        /// true if the path has been renamed, so whole document needs saving
        /// to a different place
        /// </summary>
        private bool fileRenamed;

        //Public
        public bool AllowResize;

        /// <summary>
        /// The timer is created in the constructor and never added to components, so it has to be
        /// disposed separately.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                dirtyTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            this.BackColor = Color.White;
            this.Name = "NoteView";

            ResumeLayout(false);
        }

        /// <summary>
        /// This property and the ones below pass the outline's current item to the outline's own
        /// checks, so menus can enable commands for whatever item is selected.
        /// </summary>
        public string UndoCommand
        {
            get { return Outline.UndoCommand; }
        }

        public bool CanPromote
        {
            get { return Outline.CanPromote(Outline.CurrentItem); }
        }

        public bool CanDemote
        {
            get { return Outline.CanDemote(Outline.CurrentItem); }
        }

        public bool CanCheck
        {
            get { return Outline.CanCheck(Outline.CurrentItem); }
        }

        public bool CanOpen
        {
            get { return Outline.CanOpen(Outline.CurrentItem); }
        }

        public bool CanShowCheck
        {
            get { return Outline.CanShowCheck(Outline.CurrentItem); }
        }

        public bool CanAttach
        {
            get { return Outline.CanAttach(Outline.CurrentItem); }
        }

        public bool IsItemSelected
        {
            get { return Outline.ValidIndex(Outline.CurrentItem); }
        }

        /// <summary>
        /// The name of the document, which is the first line text
        /// </summary>
        public string DocumentName
        {
            // Assumes the outline has at least one item. Index 0 is the title line, which is also
            // what a new or renamed note's file name is built from.
            get { return Outline.Items[0].Text; }
        }

        /// <summary>
        /// If the note has been saved, returns the path it was saved to
        /// </summary>
        public string CurrentPath
        {
            // Null for a new, imported or template-based note until its first successful save.
            get { return currentPath; }
        }


        public NoteView(MainForm parent)
        {
            MainForm.TimeTrace("Start NoteView Constructor");

            this.MainForm = parent;
            // The outline gets this view as its owner; DoLayout then adds it as the view's child.
            Outline = new OutlineControl(this);
            fm = new FileManager();

            // A fresh view starts with no categories, no password and no pending rename.
            this.Categories = new CategorySet();
            this.Password = null;
            this.AllowResize = true;
            this.fileRenamed = false;
            // FindText is static, so resetting it here also clears a search term set in any other
            // view of the process.
            NoteView.FindText = string.Empty;
            // The timer stays off until the outline reports its first content change.
            dirtyTimer = new Timer();
            dirtyTimer.Enabled = false;

            // UI Init

            MainForm.TimeTrace("Start NoteView InitializeComponent");
            InitializeComponent();
            MainForm.TimeTrace("Start NoteView DoLayout");
            DoLayout();
            InitialiseContextMenu();
            dirtyTimer.Tick += new EventHandler(this.dirtyTimer_Tick);
            // Focus given to this control is passed on to the outline, which is where typing
            // happens.
            this.GotFocus += new System.EventHandler(this.FocusOutline);

            Outline.KeyPress +=new KeyPressEventHandler(Outline_KeyPress);
            Outline.ContentChanged += new System.EventHandler(this.Outline_ContentChanged);
            // A text change on item 0 flags the note so that the next save stores it under the new
            // title.
            Outline.ItemTextChanged += new EventHandler<OutlineEventArgs>(Outline_ItemTextChanged);
            Outline.KeyDown += new KeyEventHandler(Outline_KeyDown);

            MainForm.TimeTrace("End NoteView Constructor");
        }


        //Handles all key input
        void Outline_KeyDown(object sender, KeyEventArgs e)
        {
            // Only F3 is handled here; it repeats the last search. Ctrl shortcuts are handled in
            // Outline_KeyPress.
            switch (e.KeyCode)
            {
                case Keys.F3:
                    OnFindNext();
                    break;

                default:
                    break;
            }
        }

        //Make sure we rename the file if needed
        void Outline_ItemTextChanged(object sender, OutlineEventArgs e)
        {
            // Item 0 is the title the file name is built from, so editing it sets fileRenamed for
            // SaveNote.
            if (e.ItemIndex == 0)
            {
                this.OnRename();
            }
        }

        void Outline_ContentChanged(object sender, System.EventArgs e)
        {
            // While unsaved changes exist, the caption shows an asterisk after the title.
            this.SetWindowCaption(true);

            
            // Disabling and re-enabling restarts the countdown, so a burst of edits causes one
            // save, 30000 ms after the last edit rather than after the first.
            dirtyTimer.Enabled = false;             
            dirtyTimer.Interval = 30000;             
            dirtyTimer.Enabled = true;             
        }


        void Outline_KeyPress(object sender, KeyPressEventArgs e)
        {

            // This is an exact comparison: Ctrl held together with Shift or Alt gives a different
            // ModifierKeys value, and no shortcut runs.
            bool isCtrl = (ModifierKeys == Keys.Control);
            if (isCtrl)
            { 
                // With Ctrl held, a letter key arrives as a control character numbered by its
                // place in the alphabet, from 1 for A to 26 for Z. Adding 64 turns it into the
                // upper-case letter; for example, Ctrl+S gives 19 + 64 = 83, which is 'S'.
                switch (e.KeyChar + 64)
                {

                    case 'R':
                        break;
                    case 'Q':
                        // Ctrl+Q closes the note in place. A changed note is saved first, and the
                        // user is asked whether to discard it if saving fails.
                        CloseNote(); 
                        break;
                    case 'F':
                        OnFind(); 
                        break;
                    case 'T':
                        OnColorBullet(); 
                        break;
                    case 'B':
                        OnColorBackground(); 
                        break;
                    case 'A':
                        OnColorText(); 
                        break;
                    case 'S':
                        SaveNote();
                        break;
                    case 'P':
                        PrintNote(); 
                        break;
                }
            }
           
            // Raises this view's own KeyPress event as well, so handlers attached to the view also
            // see keys typed in the outline.
            base.OnKeyPress(e);

        }

      /// <summary>
      /// Builds the right-click menu for the outline. Cut, Copy, Paste and Delete sit at the top
      /// level, followed by Find, Time Stamp and Color submenus. Each leaf item calls the same
      /// On... method that the keyboard shortcuts and the main menu use.
      /// </summary>
      void InitialiseContextMenu()
        {
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.contextEdit = new System.Windows.Forms.MenuItem();
            this.contextFindMenu = new System.Windows.Forms.MenuItem();
            this.contextTimestamp = new System.Windows.Forms.MenuItem();
            this.contextColor = new System.Windows.Forms.MenuItem();
            this.contextCut = new System.Windows.Forms.MenuItem();
            this.contextCopy = new System.Windows.Forms.MenuItem();
            this.contextPaste = new System.Windows.Forms.MenuItem();
            this.contextDelete = new System.Windows.Forms.MenuItem();
            this.contextFind = new System.Windows.Forms.MenuItem();
            this.contextFindNext = new System.Windows.Forms.MenuItem();
            this.contextNow = new System.Windows.Forms.MenuItem();
            this.contextToday = new System.Windows.Forms.MenuItem();
            this.contextDate = new System.Windows.Forms.MenuItem();
            this.contextBullet = new System.Windows.Forms.MenuItem();
            this.contextText = new System.Windows.Forms.MenuItem();
            this.contextBackground = new System.Windows.Forms.MenuItem();

            // contextMenu
            this.contextEdit.Text = "Edit";
            this.contextFindMenu.Text = "Find";
            this.contextTimestamp.Text = "Time Stamp";
            this.contextColor.Text = "Color";

            // contextMenu
            this.contextCut.Text = "Cut";
            this.contextCopy.Text = "Copy";
            this.contextPaste.Text = "Paste";
            this.contextDelete.Text = "Delete";
            this.contextFind.Text = "Find";
            this.contextFindNext.Text = "Find Next";
            this.contextNow.Text = "Time Now";
            this.contextToday.Text = "Today's Date";
            this.contextDate.Text = "Date...";
            this.contextBullet.Text = "Bullet...";
            this.contextText.Text = "Text...";
            this.contextBackground.Text = "Background...";

            this.contextMenu.MenuItems.Add(this.contextCut);
            this.contextMenu.MenuItems.Add(this.contextCopy);
            this.contextMenu.MenuItems.Add(this.contextPaste);
            this.contextMenu.MenuItems.Add(this.contextDelete);

            this.contextFindMenu.MenuItems.Add(this.contextFind);
            this.contextFindMenu.MenuItems.Add(this.contextFindNext);

            this.contextTimestamp.MenuItems.Add(this.contextToday);
            this.contextTimestamp.MenuItems.Add(this.contextDate);
            this.contextTimestamp.MenuItems.Add(this.contextNow);

            this.contextColor.MenuItems.Add(this.contextBullet);
            this.contextColor.MenuItems.Add(this.contextText);
            this.contextColor.MenuItems.Add(this.contextBackground);

            this.contextMenu.MenuItems.Add(this.contextFindMenu);
            this.contextMenu.MenuItems.Add(this.contextTimestamp);
            this.contextMenu.MenuItems.Add(this.contextColor);

            // The menu is attached to the outline, which covers the whole view once OnResize sets
            // its bounds, so it is the outline that receives right-clicks.
            this.Outline.ContextMenu = this.contextMenu;


            this.contextCut.Click += new System.EventHandler(this.contextCut_Click);
            this.contextCopy.Click += new System.EventHandler(this.contextCopy_Click);
            this.contextPaste.Click += new System.EventHandler(this.contextPaste_Click);
            this.contextDelete.Click += new System.EventHandler(this.contextDelete_Click);
            this.contextFind.Click += new System.EventHandler(this.contextFind_Click);
            this.contextFindNext.Click += new System.EventHandler(this.contextFindNext_Click);
            this.contextDate.Click += new System.EventHandler(this.contextDate_Click);
            this.contextToday.Click += new System.EventHandler(this.contextToday_Click);
            this.contextNow.Click += new System.EventHandler(this.contextNow_Click);
            this.contextBullet.Click += new System.EventHandler(this.contextBullet_Click);
            this.contextText.Click += new System.EventHandler(this.contextText_Click);
            this.contextBackground.Click += new System.EventHandler(this.contextBackground_Click);

            // Popup runs just before the menu appears, so enabled states reflect the moment of the
            // click.
            this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);

        }

        /// <summary>
        /// Handles user clicking the right button of the mouse when clicked in the list
        /// view. Shows the note context menu
        /// </summary>
        private void contextMenu_Popup(object sender, System.EventArgs e)
        {
            // Find Next needs an earlier search term, and Paste and Cut follow the outline's
            // clipboard and selection state. Copy and Delete are not switched here, so they keep
            // their default enabled state.
            this.contextFindNext.Enabled = (NoteView.FindText != null && NoteView.FindText.Length > 0);
            this.contextPaste.Enabled = this.Outline.CanPaste;
            this.contextCut.Enabled = this.Outline.CanCut;

        }

        /// <summary>
        /// Each click handler only forwards to the matching On... method, so menu clicks and
        /// keyboard shortcuts share one code path.
        /// </summary>
        void contextText_Click(object sender, EventArgs e)
        {
            OnColorText();
        }

        void contextBackground_Click(object sender, EventArgs e)
        {
            OnColorBackground();
        }

        void contextBullet_Click(object sender, EventArgs e)
        {
            OnColorBullet();
        }




        void contextNow_Click(object sender, EventArgs e)
        {
            OnTimeNow();
        }

        void contextToday_Click(object sender, EventArgs e)
        {
            OnToday();
        }

        void contextDate_Click(object sender, EventArgs e)
        {
            OnDate();
        }

        void contextFindNext_Click(object sender, EventArgs e)
        {
            OnFindNext();
        }

        void contextFind_Click(object sender, EventArgs e)
        {
            OnFind();
        }

        void contextCut_Click(object sender, EventArgs e)
        {
            OnCut();
        }

        void contextCopy_Click(object sender, EventArgs e)
        {
            OnCopy();
        }

        void contextPaste_Click(object sender, EventArgs e)
        {
            OnPaste();
        }
        void contextDelete_Click(object sender, EventArgs e)
        {
            OnDelete();
        }



        void dirtyTimer_Tick(object sender, EventArgs e)
        {
            // stop timer
            dirtyTimer.Enabled = false;
            // Any exception from the save is swallowed so that a background autosave cannot end
            // the program. SaveNote already reports its own failures with a message box.
            try
            {

                // save dirty stuff
                if (Outline.Dirty == true)
                {
                    // SaveNote writes to currentPath, or, for a note never saved, to a path built
                    // from its title.
                    SaveNote();
                }


            }
            catch { }


        }


        private void DoLayout()
        {
            // The outline is this view's only child; OnResize sizes it to fill the view.
            Controls.Add(Outline);
        }

        public void ActivateNewWindow(String path)
        {
            // Starts another copy of this program, quoting the argument so that a path with spaces
            // arrives as one argument. The New... callers pass marker text such as [New] here,
            // sometimes followed by a path, instead of a plain path.
            System.Diagnostics.Process.Start(System.Windows.Forms.Application.ExecutablePath, "\"" + path + "\"");
        }

        /// <summary>
        /// Loads a file into this view. It opens the file in a new process instead when multiple
        /// windows are enabled, the note list is visible, this view already shows a note and the
        /// file is not the one open here. Returns false when the trial check fails or the user
        /// keeps the current note open; a file that fails to load still returns true, with
        /// currentPath left null and the view hidden.
        /// </summary>
        public bool ActivateFile(string path, int itemIndex)
        {
            if (!CheckRegistered()) return false;

            // Visible means a note is open here, because CloseNote hides the view.
            if (MainForm.MultipleWindows && MainForm.noteListView.Visible == true
                && this.Visible &&
                path != currentPath)
            {
                ActivateNewWindow(path);
                return true;
            }

            // The current note is saved and closed before the new file is loaded into the same
            // outline. If the user keeps a note that could not be saved, nothing else opens.
            if (!CloseNote())
                return false;

            if (OpenNote(path))
                currentPath = path;
            else
                currentPath = null;

            // The form caption gets the file name here. Once the content changes, SetWindowCaption
            // replaces it with the first-line title.
            if (!string.IsNullOrEmpty(currentPath)) {
                string name = Path.GetFileNameWithoutExtension(currentPath);
                this.MainForm.Text = "ObveTro Desktop - " + name;
            }

            // itemIndex 0 means the first line, which is already selected by OpenNote, so only
            // later items need scrolling into view.
            if (itemIndex > 0)
                Outline.ShowItem(itemIndex, 0, -1);

            return true;
        }

        /// <summary>
        /// Replaces the current note with an empty one. Under the same multiple-window conditions
        /// as ActivateFile, without the path comparison, the empty note opens in a new process
        /// instead.
        /// </summary>
        public void ActivateNew()
        {
            if (!CheckRegistered())
                return;

            if (MainForm.MultipleWindows && MainForm.noteListView.Visible == true && this.Visible )
            {
                ActivateNewWindow("[New]");
                return;
            }

            if (!CloseNote())
                return;

            NewNote();

            // With no path, the first save builds the file name from the title.
            currentPath = null;
            MainForm.Text = "ObveTro Desktop";

            this.Show();
            this.Focus();
        }

        /// <summary>
        /// Loads a template file as the content of a new, unsaved note, or hands the template path
        /// to a new process under the usual multiple-window conditions.
        /// </summary>
        public void ActivateNewFromTemplate(string path)
        {
            if (!CheckRegistered())
                return;

            if (MainForm.MultipleWindows && MainForm.noteListView.Visible == true && this.Visible )
            {
                ActivateNewWindow("[NewFromTemplate]" + path);
                return;
            }

            // CloseNote is skipped only when the template is the note already open here; OpenNote
            // then reloads it from disk.
            if (path != currentPath && !CloseNote()) {
                return;
            }

            if (!OpenNote(path)) {
                return;
            }

            this.MainForm.Text = "ObveTro Desktop";

            this.Show();
            this.Focus();
            // The path is cleared after loading, so the next save creates a new file named from
            // the title instead of writing over the template. SetDirty makes sure that save
            // happens.
            currentPath = null;
            SetDirty(true);


            // The copy loses the Templates category and takes on the note list's current filter
            // categories, except <unfiled>.
            Categories.Remove("Templates");
            Categories.Merge(MainForm.noteListView.Filter.Excluding("<unfiled>"));
        }

        /// <summary>
        /// Blocks opening or creating a note once RegistryManager reports the trial as expired; the
        /// user is told with a message box.
        /// </summary>
        private bool CheckRegistered()
        {
            if (RegistryManager.IsExpired())
            {
                MessageBox.Show("You have been using this trial version of ObveTro for more "
                + "than 30 days. To continue using it, please purchase it. You can do this at www.trial-shop.example.",
                    "ObveTro");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates an empty note and fills it from a tab-indented text file. The result has no path
        /// and is dirty, so autosave or closing writes it to a path built from its first line.
        /// </summary>
        public void ActivateNewFromImport(string path)
        {
            if (!CheckRegistered()) return;

            if (MainForm.MultipleWindows && MainForm.noteListView.Visible == true && this.Visible)
            {
                ActivateNewWindow("[NewFromImport]" + path);
                return;
            }

            if (!CloseNote())
                return;

            NewNote();

            currentPath = null;
            // ImportFile clears whatever items NewNote left before reading the file.
            ImportFile(path);

            currentPath = null;
            Categories = MainForm.noteListView.Filter.Excluding("<unfiled>");
            SetDirty(true);
        }


        //
        // Internals
        //

        private bool OpenNote(String filename)
        {
            // Dirty and rename state are reset before anything is loaded, so they are clear
            // whether or not the load succeeds.
            Outline.Dirty = false;
            fileRenamed = false;

            try
            {
                Password = null;
                // LoadFile returns the note's static HideChecked setting, its categories and its
                // password through out parameters. A null or empty item list counts as a failure
                // and shows no message.
                ItemArray items = fm.LoadFile(filename , out OutlineControl.HideChecked , true, out Categories,true, out Password);
                if (items == null)
                    return false;

                if (items.Count < 1)
                    return false;

                Outline.Items = items;
                // The main menu's check mark follows the hide-checked value just loaded.
                MainForm.menuHideAllChecked.Checked = OutlineControl.HideChecked;
                // The title line becomes the current item, and the whole outline is redrawn from
                // the top.
                Outline.SetCurrentItem(0, -1, 0, false);
                Outline.Redraw(0);


                Show();
                Focus();
                return true;
            }
            catch (System.IO.FileNotFoundException)
            {
                MessageBox.Show("Unable to find file", "ObveTro");
                return false;
            }
            catch (System.OutOfMemoryException)
            {
                MessageBox.Show("Not enough memory to load file", "ObveTro");
                return false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                MessageBox.Show("Unable to find folder", "ObveTro");
                return false;
            }
            catch (System.IO.EndOfStreamException)
            {
                MessageBox.Show("End of file reached prematurely", "ObveTro");
                return false;
            }
            catch (System.IO.PathTooLongException)
            {
                MessageBox.Show("Unable to load file as the file name is too long", "ObveTro");
                return false;
            }
            catch (System.ObjectDisposedException)
            {
                MessageBox.Show("File has been closed prematurely", "ObveTro");
                return false;
            }
            catch (System.IO.IOException)
            {
                // Catches the IOException types not handled above. FileNotFound,
                // DirectoryNotFound, EndOfStream and PathTooLong all derive from IOException, so
                // their clauses must stay before this one to keep their own messages.
                MessageBox.Show("Unable to load file due to an input error", "ObveTro");
                return false;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Exception types not listed in these clauses are not caught here and reach the
                // caller.
                MessageBox.Show("Unable to load file due to a cryptography error", "ObveTro");
                return false;
            }
            
        }


        /// <summary>
        /// Clears the outline into a blank note with the note list's filter categories. The caller
        /// is expected to reset currentPath.
        /// </summary>
        private void NewNote()
        {
            Outline.Dirty = false;
            // A new note counts as renamed; the flag is cleared once a save succeeds.
            fileRenamed = true;
            Password = null;

            Outline.Clear();
            // New notes start with the categories of the note list's current filter, without
            // <unfiled>.
            Categories = MainForm.noteListView.Filter.Excluding("<unfiled>");
            Outline.SetCurrentItem(0, -1, 0, false);
            Outline.Redraw(0);


            Show();
            Focus();
        }


        /// <summary>
        /// Saves the note if it has changed and closes it; asks the user whether to
        /// close anyway if saving fails
        /// </summary>
        public bool CloseNote()
        {
            // An unchanged note is only hidden. A changed one is saved first, and if that fails
            // the user chooses between discarding the changes and staying.
            if (Outline.Dirty == true)
            {
                try
                {
                    SaveNote();
                    // SaveNote shows its own error and leaves the note dirty when it failed.
                    if (Outline.Dirty && Visible)
                        throw new IOException("The note was not saved.");
                    // After a successful save the items are cleared, leaving the view empty until
                    // the next open.
                    Outline.Items.Clear();
                }
                catch (Exception)
                {
                    // If SaveFile threw, SaveNote left its wait cursor in place, so the cursor is
                    // restored before asking.
                    Cursor.Current = Cursors.Default;
                    // OK discards the changes and closes. Cancel keeps the note open and dirty and
                    // returns false, which stops ActivateFile and the other callers from loading
                    // anything else.
                    if (DialogResult.OK != MessageBox.Show(
                        "Unable to save changes due to an error. "
                        + "Do you want to close the note anyway and lose your changes?",
                        "ObveTro",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1) )
                    {
                        Outline.Dirty = true;
                        return false;
                    }
                    Outline.Items.Clear();
                }
            }
            // Hiding the view marks it as having no open note. SaveNote and the multiple-window
            // checks read that state from Visible.
            SetWindowCaption(false);
            Hide();
            return true;
        }

        /// <summary>
        /// Saves the note if the note has changed since last save
        /// </summary>
        public void SaveIfDirty()
        {
            if (Outline.Dirty)
                SaveNote();
        }

        /// <summary>
        /// Save the note the user wants to, and if the file has been renamed, it saves
        /// it to the new place
        /// </summary>
        public void SaveNote()
        {
            // Saves to the path last saved to or, for a note never saved, to a path derived from
            // its title.
            SaveNote(currentPath);
        }
        public void SaveNote(String pathIn)
        {
            // The view is hidden while no note is open: there is no note to save.
            if (!Visible)
                return;

            // Without items there is no title to build a file name from, so nothing is written.
            if (Outline.Items == null)
                return;

            if (Outline.Items.Count == 0)
                return;

            try
            {
                string path = pathIn;

                // A never-saved note gets a file named from its first line, in the note list's
                // current directory.
                if (path == null)
                {
                    string title = Outline.Items[0].Text;
                    path = FileManager.PathFromName(title, NoteListView.CurrentDirectory);
                }
                else
                {
                    // A renamed note is saved under its new title, in the same folder as before.
                    // If that folder is missing, it falls back to the current list directory.
                    // A first line edited back to the note's name keeps the note where it is.
                    fileRenamed = fileRenamed && FileManager.MakeValidFilename(Outline.Items[0].Text) != FileManager.NameFromPath(pathIn);
                    if (fileRenamed)
                    {
                        string title = Outline.Items[0].Text;
                        string folder = Path.GetDirectoryName(pathIn);
                        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) folder = NoteListView.CurrentDirectory;
                        path = FileManager.PathFromName(title, folder);
                    }
                }

                Cursor.Current = Cursors.WaitCursor;
                // SaveFile receives this view as well as the items. A false result leaves Dirty
                // set, which CloseNote reads as a failed save.
                bool result = fm.SaveFile(path, Outline.Items, this);
                Cursor.Current = Cursors.Default;
                if (result)
                {
                    // Categories are written only after the content has been saved to the same
                    // path.
                    fm.WriteFileCategories(Categories, path);
                    Outline.Dirty = false;
                    // The note list gets both the old and the new path so it can update its entry;
                    // the old path is null on a first save.
                    MainForm.noteListView.OnWriteNote(currentPath, path);

                    // The old file is deleted only after the new one has been written, so a failed
                    // save keeps the previous copy. When the title did not change, the flag is
                    // false and nothing is deleted.
                    if (fileRenamed && (currentPath != null) && File.Exists(currentPath))
                    {
                        File.Delete(currentPath);
                    }
                    currentPath = path;

                    // With the flag cleared, only a further edit of the first line can move the
                    // file again.
                    fileRenamed = false;
                    SetWindowCaption(false);
                }
            }
            catch
            {
                // Any exception while building the path or writing ends here with a message. Dirty
                // stays set, and CloseNote reads that as a failed save.
                MessageBox.Show("Save failed due to an error", "ObveTro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }

        }


 

        public void PrintNote()
        {
// Printing is handled by the main form's print command, called with this view as the sender.
MainForm.menuPrint_Click(this , null); 
        }



        /// <summary>
        /// When the window is resized, we need to resize the Outline control.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            // The size is traced even when resizing is switched off.
            MainForm.Tracer.WriteLine("NoteView Resize: width " + this.Size.Width.ToString() + " Height = " + this.Size.Height.ToString());

            if (AllowResize == false) {
                return;
            }


            // The outline fills the whole view; while AllowResize is false it keeps its previous
            // bounds.
            Outline.Bounds = new Rectangle(0, 0, this.Width, this.Height);

        }

        /// <summary>
        /// None when no valid item is selected or the selected item has no attachment; otherwise
        /// the attachment's own type.
        /// </summary>
        public AttachmentType CurrentAttachmentType
        {
            get
            {
                AttachmentType attachmentType = AttachmentType.None;

                // Check item.
                int itemIndex = Outline.CurrentItem;
                if (!ValidIndex(itemIndex))
                    return attachmentType;

                // Check attachment
                Attachment attachment = Outline.Items[itemIndex].Attach;
                if (attachment == null)
                    return attachmentType;

                return attachment.type;
            }
        }

        /// <summary>
        /// Lets the user set or edit a link on the selected item. The title line cannot take one.
        /// </summary>
        public void OnLinkFile()
        {
            int index = this.Outline.CurrentItem;
            if (!ValidIndex(index))
                return;
            if (index < 1)  // Not for first line.
                return;

            using (LinkDialog dlg = new LinkDialog())
            {
                Item item = this.Outline.Items[index];

                // Initialize content for dialog.
                if (item.Attach != null && item.Attach.type == AttachmentType.Link)
                {
                    // An existing link is shown for editing; with any other attachment type the
                    // dialog starts empty.
                    dlg.LinkText = item.Attach.path;
                }

                // Show dialog.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    CurrentLinkDirectory = Path.GetDirectoryName(dlg.LinkText);
                    // A file or native attachment on the item is replaced by the new link, while
                    // an existing link object is updated in place.
                    if (item.Attach == null || item.Attach.type != AttachmentType.Link)
                    {
                        item.Attach = new Attachment(AttachmentType.Link, dlg.LinkText);
                    }
                    else
                    {
                        item.Attach.path = dlg.LinkText;
                    }
                    SetDirty(true);
                    this.Outline.Redraw();
                }
            }
        }

        /// <summary>
        /// Removes only link attachments. File and native attachments stay on the item, and in that
        /// case nothing is marked dirty or redrawn.
        /// </summary>
        public void OnRemoveLink()
        {
            int index = this.Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Item item = this.Outline.Items[index];
            if (item.Attach != null && item.Attach.type == AttachmentType.Link)
            {
                item.Attach = null;
                SetDirty(true);
                this.Outline.Redraw();
            }
        }

        public void OnDirty(bool value)
        {
        }

        /// <summary>
        /// Builds the main form caption from the first line. For example, a first line of Trip with
        /// dirty true gives ObveTro Desktop Edition - Trip*. An empty first line gives only the
        /// product name, with no asterisk even when dirty.
        /// </summary>
        private void SetWindowCaption(bool dirty)
        {
            StringBuilder firstLine;
            if (Outline.Items.Count == 0)
                firstLine = new StringBuilder();
            else
                firstLine = new StringBuilder(Outline.Items[0].Text);

            StringBuilder caption = new StringBuilder("ObveTro Desktop Edition");
            if (firstLine.Length > 0)
            {
                caption.Append(" - ");
                caption.Append(firstLine);	//	Document name
                if (dirty)
                    caption.Append("*");
            }
            MainForm.Text = caption.ToString();
        }

        //
        // Public.
        //

        public void SetDirty(bool value)
        {
            // The outline's Dirty flag is the one record of unsaved changes that SaveIfDirty,
            // CloseNote and the autosave tick read.
            Outline.Dirty = value;
        }

        /// <summary>
        /// Toggles the static hide-checked setting and marks the note dirty. OpenNote reads this
        /// setting back from each note file through LoadFile.
        /// </summary>
        public void OnHideChecked()
        {
            Outline.SetHideChecked(!OutlineControl.HideChecked);
            SetDirty(true);
        }
        /// <summary>
        /// Sets the flag that SaveNote reads to decide whether to save under the title as a new
        /// name and delete the old file.
        /// </summary>
        public void OnRename()
        {
            fileRenamed = true;
        }

        /// <summary>
        /// Edits the master category list and this note's own categories in one dialog.
        /// </summary>
        public void OnCategories()
        {

            CategorySet original = Categories;

            using (CategoriesDialog dlg = new CategoriesDialog())
            {

                dlg.MasterCats = RegistryManager.ReadCategories("Master Categories", new CategorySet());
                // The dialog works on a clone, so Cancel leaves the note's categories untouched.
                dlg.SelectedCats = (CategorySet)original.Clone();

                DialogResult result = dlg.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // On OK both lists are stored: the master list in the registry, and the
                    // selected set on the note, which is then saved with it.
                    RegistryManager.WriteCategories("Master Categories", dlg.MasterCats);
                    Categories = dlg.SelectedCats;
                    SetDirty(true);
                }
            }
        }

        public void OnNewItem()
        {
            Outline.NewItem(Outline.CurrentItem);
        }

        public void OnDelete()
        {
            Outline.Delete();

        }

        public void OnShowCheckbox()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Outline.ShowCheckbox(index);
        }

        /// <summary>
        /// Asks for a text colour for the current item, starting from its present colour, and
        /// applies it through the outline. Cancel changes nothing.
        /// </summary>
        public void OnColorText()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Color selectedColor;
            using (MyColorDialog dlg = new MyColorDialog())
            {
                dlg.SelectedColor = Outline.Items[index].TextColor;
                dlg.Caption = "Select text color";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    selectedColor = dlg.SelectedColor;
                    // With SetDefault checked, the colour also becomes the default and is stored
                    // in the registry as its 32-bit ARGB value.
                    if (dlg.SetDefault)
                    {
                        DefaultTextColor = dlg.SelectedColor;
                        RegistryManager.WriteInt(RegistryManager.Prefs, "DefaultTextColor", dlg.SelectedColor.ToArgb());
                    }
                }
                else return;
            }
            Outline.SetTextColor(selectedColor);
        }

        /// <summary>
        /// Works like OnColorText for the background colour. The registry value is named
        /// DefaultBackColor.
        /// </summary>
        public void OnColorBackground()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Color selectedColor;
            using (MyColorDialog dlg = new MyColorDialog())
            {
                dlg.SelectedColor = Outline.Items[index].BackColor;
                dlg.Caption = "Select background color";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    selectedColor = dlg.SelectedColor;
                    if (dlg.SetDefault)
                    {
                        DefaultBackgroundColor = dlg.SelectedColor;
                        RegistryManager.WriteInt(RegistryManager.Prefs, "DefaultBackColor", dlg.SelectedColor.ToArgb());
                    }
                }
                else return;
            }
            Outline.SetBackgroundColor(selectedColor);
        }

        /// <summary>
        /// Works like OnColorText for the bullet colour; the default is stored only when SetDefault
        /// is checked.
        /// </summary>
        public void OnColorBullet()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Color selectedColor;
            using (MyColorDialog dlg = new MyColorDialog())
            {
                dlg.SelectedColor = Outline.Items[index].BulletColor;
                dlg.Caption = "Select bullet color";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    if (dlg.SetDefault)
                    {
                        DefaultBulletColor = dlg.SelectedColor;
                        RegistryManager.WriteInt(RegistryManager.Prefs, "DefaultBulletColor", dlg.SelectedColor.ToArgb());
                    }
                    selectedColor = dlg.SelectedColor;
                }
                else return;
            }
            Outline.SetBulletColor(selectedColor);
        }


        /// <summary>
        /// Wraps the outline's check that an index refers to an existing item; most On... commands
        /// use it to do nothing when no item is selected.
        /// </summary>
        private bool ValidIndex(int index)
        {
            return Outline.ValidIndex(index);
        }

        /// <summary>
        /// Copy requires a selected item, while OnCut and OnPaste leave any checks to the outline.
        /// </summary>
        public void OnCopy()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;
            Outline.Copy();
        }

        public void OnCut()
        {
            Outline.Cut();
        }

        public void OnPaste()
        {
            Outline.Paste();
        }

        /// <summary>
        /// A new password replaces the old one only on OK, and the note is marked dirty so it gets
        /// saved.
        /// </summary>
        public void OnSetPassword()
        {
            using (SetPasswordDialog dlg = new SetPasswordDialog { })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Password = dlg.Password;
                    SetDirty(true);
                }
            }
        }

        /// <summary>
        /// Inserts the current time into the selected item, in the current culture's short time
        /// format.
        /// </summary>
        public void OnTimeNow()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            DateTime dateTime = Clock.Now;
            String timeText = dateTime.ToShortTimeString();
            Outline.InsertText(index, timeText, true);
        }

        /// <summary>
        /// Inserts a date picked in a dialog, in the short date format; Cancel inserts nothing.
        /// </summary>
        public void OnDate()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            using (DateDialog dlg = new DateDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    DateTime dateTime = dlg.SelectedDate;
                    String dateText = dateTime.ToShortDateString();
                    Outline.InsertText(index, dateText, true);
                }
            }
        }

        /// <summary>
        /// Inserts today's date in the short date format, with no dialog.
        /// </summary>
        public void OnToday()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            DateTime dateTime = DateTime.Now;
            String dateText = dateTime.ToShortDateString();

            Outline.InsertText(index, dateText, true);
        }

        /// <summary>
        /// This command and the bulk commands below act on the whole outline and need no selected
        /// item.
        /// </summary>
        public void OnCheckboxForAll()
        {
            Outline.CheckboxForAll(true);
        }

        public void OnNoCheckboxes()
        {
            Outline.CheckboxForAll(false);
        }

        public void OnOpenAll()
        {
            Outline.OpenAll(true);
        }

        public void OnCloseAll()
        {
            Outline.OpenAll(false);
        }

        public void OnDeleteAllChecked()
        {
            Outline.DeleteAllChecked();
        }

        public void OnUncheckAll()
        {
            Outline.UncheckAll();
        }

        /// <summary>
        /// Index 0 is the title line, which cannot be moved left or right or checked. OnMoveRight
        /// and OnCheck use the same guard.
        /// </summary>
        public void OnMoveLeft()
        {
            int index = Outline.CurrentItem;
            if (index < 1)
                return;
            if (!ValidIndex(index))
                return;

            Outline.PromoteItem(index);
        }

        public void OnMoveRight()
        {
            int index = Outline.CurrentItem;
            if (index < 1)
                return;
            if (!ValidIndex(index))
                return;

            Outline.DemoteItem(index);
        }

        public void OnCheck()
        {
            int index = Outline.CurrentItem;
            if (index < 1)
                return;
            if (!ValidIndex(index))
                return;

            Outline.SetCheck(index);
        }

        public void OnOpen()
        {
            int index = Outline.CurrentItem;
            if (!ValidIndex(index))
                return;

            Outline.OpenItem(index);
        }

        #region Find
        /// <summary>
        /// Asks for search text, prefilled with the last one, then searches from the item after the
        /// current one.
        /// </summary>
        public void OnFind()
        {
            string newFindText = string.Empty;

            using (FindDialog findDlg = new FindDialog(false))
            {
                findDlg.FindText = FindText;
                if (findDlg.ShowDialog() != DialogResult.OK)
                    return;
                newFindText = findDlg.FindText;
            }
            // Cancel or an empty entry keeps the previous FindText and does not search.
            if (string.IsNullOrEmpty(newFindText)) {
                return;
            }

            FindText = newFindText;
            // When the current item is the last one, the next index is invalid, so the search
            // starts at 0. It already covers the whole outline from the top, and no wrap question
            // follows.
            int startIndex = Outline.CurrentItem + 1;
            if (!ValidIndex(startIndex))
                startIndex = 0;

            int foundIndex = Outline.Find(newFindText, startIndex);

            // The question appears only when a search that began after item 0 failed; OK repeats
            // it from the top.
            if (foundIndex < 0 && startIndex > 0 && DialogResult.OK == MessageBox.Show(
                "Not found - search again from the start?", "ObveTro",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
            {
                foundIndex = Outline.Find(newFindText, 0);
            }
            if (foundIndex < 0)
            {
                MessageBox.Show("Not found", "ObveTro");
                return;
            }

            // The undo history is cleared before the view moves to the match.
            Outline.ClearUndo();
            Outline.MakeVisible(foundIndex);

            string text = Outline.Items[foundIndex].Text;
            if (!string.IsNullOrEmpty(text))
            {
                // Find reports only the item, so the match is found again in its text, ignoring
                // case, and selected. For the text Apple pie and the search pie, i is 6 and three
                // characters are selected.
                int i = text.IndexOf(FindText, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    Outline.Select(foundIndex, i, FindText.Length);
            }
        }

        /// <summary>
        /// Repeats the last search from the item after the current one, with the same wrap question
        /// and selection as OnFind.
        /// </summary>
        public void OnFindNext()
        {
            // The constructor sets FindText to an empty string, so nothing happens before a first
            // Find.
            if (FindText.Length == 0)
                return;

            int startIndex = Outline.CurrentItem + 1;
            if (!ValidIndex(startIndex))
                startIndex = 0;

            Outline.ClearUndo();
            int foundIndex = Outline.Find(FindText, startIndex);
            if (foundIndex < 0 && startIndex > 0 && DialogResult.OK == MessageBox.Show(
                "Not found - search again from the start?", "ObveTro",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
                )
            {
                foundIndex = Outline.Find(FindText, 0);
            }
            if (foundIndex < 0)
            {
                MessageBox.Show("Not found", "ObveTro");
                return;
            }

            Outline.MakeVisible(foundIndex);

            string text = Outline.Items[foundIndex].Text;
            if (!string.IsNullOrEmpty(text))
            {
                int i = text.IndexOf(FindText, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    Outline.Select(foundIndex, i, FindText.Length);
            }
        }
        #endregion

        #region Templates

        /// <summary>
        /// Tags the note with Templates, adds that category to the master list, then saves.
        /// ActivateNewFromTemplate later removes the category from notes created from the template.
        /// </summary>
        public void OnSaveAsTemplate()
        {
            if (!this.Categories.Contains("Templates")) this.Categories.Add("Templates");
            CategorySet master = RegistryManager.ReadCategories("Master Categories", new CategorySet());
            if (!master.Contains("Templates")) master.Add("Templates");
            RegistryManager.WriteCategories("Master Categories", master);

            SaveNote();
            System.Windows.Forms.MessageBox.Show("This note is now a template", "ObveTro", MessageBoxButtons.OK,
                                                  MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        #endregion

        /// <summary>
        /// Exports the outline to HTML or to indented plain text, chosen by the extension of the
        /// path the user picks.
        /// </summary>
        public void ExportFile()
        {
            if (Outline.Items.Count == 0)
                return;

            string path;
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "HTML Files (*.html) | *.html|Text Files (*.txt)|*.txt|All files (*.*)|*.*";
                // The suggested file name is the title plus .html, passed through
                // MakeValidFilename.
                saveFileDialog.FileName = FileManager.MakeValidFilename(Outline.Items[0].Text + ".html");
                saveFileDialog.FilterIndex = 1;
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    path = saveFileDialog.FileName;
                }
                else return;
            }

            //	Perform export based on specified extension
            try
            {
                string extension = Path.GetExtension(path);
                // Only the extensions .html and .htm, written in lower case, pick HTML. Any other
                // extension, including .txt, gets the plain-text format.
                if (extension == ".html" || extension == ".htm")
                {
                    ExportHTML(path);
                }
                else
                {
                    // FileMode.Create overwrites an existing file.
                    using (FileStream stream = new FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1024))
                    {
                        if (stream != null)
                        {
                            // ImportFile also reads with Encoding.Default, so on the same machine
                            // an export reads back with the same encoding.
                            using (StreamWriter writer = new StreamWriter(stream, Encoding.Default))
                            {
                                //	Write contents
                                foreach (Item item in Outline.Items)
                                {
                                    // One tab per level below level 1, the same convention
                                    // ImportFile uses to rebuild the levels.
                                    for (int level = 1; level < item.Level; level++)
                                    {
                                        writer.Write('\t');
                                    }

                                    if (item.ShowCheck)
                                    {
                                        // A checked box is written as X and an unchecked one as O,
                                        // each followed by a space; items without a checkbox get
                                        // no prefix. For example, a checked item Milk at level 3
                                        // becomes two tabs followed by X Milk.
                                        writer.Write(item.Check ? "X " : "O ");
                                    }

                                    writer.WriteLine(item.Text);
                                }
                                writer.Close();
                            }
                            MessageBox.Show("Exported", "ObveTro",
                                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any error while creating or writing the file shows this message.
                MessageBox.Show("Unable to export file.", "ObveTro");
            }
        }

        /// <summary>
        /// Removes HTML-unsafe characters from the text
        /// </summary>
        protected string CleanText(string str)
        {
            // Removes every <, > and double quote, one at a time, searching again from the start
            // after each removal. For example, a<b>"c" becomes abc. Other characters are kept.
            string result = str;
            char [] cleanChars = "<>\"".ToCharArray();
            int index = result.IndexOfAny(cleanChars);
            while(index != -1) {
                result = result.Remove(index , 1);
                index = result.IndexOfAny(cleanChars);
            }
            return result;
        }

        /// <summary>
        /// Formats the colour as #RRGGBB, with two upper-case hex digits per channel; alpha is
        /// dropped. Color.Pink, for example, gives #FFC0CB.
        /// </summary>
        private string HTMLColor(Color color)
        {
            StringBuilder builder = new StringBuilder("#");
            builder.Append(color.R.ToString("X2"));
            builder.Append(color.G.ToString("X2"));
            builder.Append(color.B.ToString("X2"));
            return builder.ToString();
        }

        /// <summary>
        /// Writes the outline as an XHTML page. The first item becomes the page title and a leading
        /// paragraph, and the rest become nested ul/li lists that follow item levels, with colours
        /// as inline styles and attachments as links.
        /// </summary>
        public void ExportHTML(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1024))
                {
                    if (stream != null)
                    {
                        using (StreamWriter writer = new StreamWriter(stream, Encoding.Default))
                        {
                            writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">");
                            writer.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
                            writer.WriteLine("<head>");
                            writer.Write("<title>");
                            writer.Write(CleanText(Outline.Items[0].Text));
                            writer.WriteLine("</title>");
                            writer.WriteLine("</head>");
                            writer.WriteLine("<body>");

                            writer.WriteLine("<p>" + CleanText(Outline.Items[0].Text) + "</p>");

                            // lastLevel counts the lists currently open, and fileNumber numbers
                            // the files written for native attachments.
                            int lastLevel = 0;
                            int fileNumber = 0;

                            // Starts at 1 because item 0 was already written as the title
                            // paragraph.
                            for (int i = 1; i < Outline.Items.Count; i++)
                            {
                                Item item = Outline.Items[i];
                                int level = item.Level;

                                // Going deeper opens one ul. Staying at the same level or stepping
                                // back first closes the previous li.
                                if (level > lastLevel)
                                {
                                    writer.WriteLine("<ul>");
                                }
                                else
                                {
                                    if (level < lastLevel)
                                    {
                                        // This pops one list per level stepped back. With
                                        // lastLevel 3 and level 1, it writes two closings (3→2,
                                        // 2→1); the test 1 < 1 then fails. The post-decrement
                                        // leaves lastLevel one lower, but lastLevel = level; below
                                        // overwrites it anyway.
                                        while (level < lastLevel--)
                                            writer.WriteLine("</li></ul>");
                                    }

                                    writer.WriteLine("</li>");
                                }

                                lastLevel = level;

                                // A level-0 item after the title is written as a paragraph instead
                                // of a list item and is closed with </p> further down.
                                if (level > 0)
                                    writer.Write("<li");
                                else
                                    writer.Write("<p");

                                string textColor = HTMLColor(item.TextColor);
                                string backColor = HTMLColor(item.BackColor);
                                string bulletColor = HTMLColor(item.BulletColor);

                                // On list items the li colour styles the bullet, and the span
                                // inside carries the text colour. The background colour goes on
                                // the li or p itself.
                                if (level > 0)
                                {
                                    writer.Write(" style=\"color: ");
                                    writer.Write(bulletColor);
                                    writer.Write("; ");
                                }
                                else
                                    writer.Write(" style=\"");

                                writer.Write("background-color: ");
                                writer.Write(backColor);
                                writer.Write(";\"");

                                writer.Write(">");
                                writer.Write("<span style=\"color: ");
                                writer.Write(textColor);
                                writer.Write("\">");

                                if (item.ShowCheck)
                                {
                                    writer.Write(item.Check ? "[x] " : "[ ] ");
                                }

                                writer.Write(CleanText(item.Text));
                                writer.Write("</span>");

                                if (item.Attach != null)
                                {
                                    switch (item.Attach.type)
                                    {
                                        case AttachmentType.File:
                                            string file = item.Attach.path;
                                            // File and link paths are written into href as they
                                            // are stored.
                                            writer.Write(" <a href=\"" + file + "\">file...</a>");
                                            break;
                                        case AttachmentType.Link:
                                            string link = item.Attach.path;
                                            writer.Write(" <a href=\"" + link + "\">link...</a>");
                                            break;
                                        case AttachmentType.Native:
                                            // Native attachments are written out next to the HTML
                                            // file. Exporting to notes.html creates a notes_files
                                            // folder holding file1, file2 and so on, one number
                                            // per native attachment, each saved as .rtf and/or
                                            // .pwi depending on which buffers are present.
                                            string filesFolderName = Path.GetFileNameWithoutExtension(path) + "_files";
                                            string linkFolder = Path.GetDirectoryName(path) + "\\" + filesFolderName;
                                            if (!Directory.Exists(linkFolder))
                                                Directory.CreateDirectory(linkFolder);
                                            string linkFile = "file" + (++fileNumber).ToString();
                                            string fullPath = linkFolder + "\\" + linkFile;
                                            // relPath is relative to the HTML file, so the page
                                            // and its _files folder can be moved together.
                                            string relPath = filesFolderName + "\\" + linkFile;

                                            if (item.Attach.rtfBuffer != null)
                                            {
                                                using (FileStream fs = new FileStream(fullPath + ".rtf", FileMode.Create, FileAccess.Write, System.IO.FileShare.None, 1024))
                                                {
                                                    if (fs != null)
                                                    {
                                                        using (BinaryWriter bw = new BinaryWriter(fs))
                                                        {
                                                            if (bw != null)
                                                            {
                                                                bw.Write(item.Attach.rtfBuffer);
                                                                bw.Flush();
                                                                bw.Close();
                                                                writer.Write(" <a href=\"" + relPath + ".rtf\">" + linkFile + ".rtf</a>");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // A native attachment with both buffers gets two links
                                            // that share one number.
                                            if (item.Attach.pwiBuffer != null)
                                            {
                                                using (FileStream fs = new FileStream(fullPath + ".pwi", FileMode.Create, FileAccess.Write, System.IO.FileShare.None, 1024))
                                                {
                                                    if (fs != null)
                                                    {
                                                        using (BinaryWriter bw = new BinaryWriter(fs))
                                                        {
                                                            if (bw != null)
                                                            {
                                                                bw.Write(item.Attach.pwiBuffer);
                                                                bw.Flush();
                                                                bw.Close();
                                                                writer.Write(" <a href=\"" + relPath + ".pwi\">" + linkFile + ".pwi</a>");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                }
                                if (level == 0)
                                    writer.WriteLine("</p>");
                            }

                            // Closes every list still open; when the last item is at level 2, two
                            // closing pairs are written.
                            while (lastLevel-- > 0)
                            {
                                writer.WriteLine("</li></ul>");
                            }

                            writer.WriteLine("</body>");
                            writer.WriteLine("</html>");

                            writer.Close();
                        }
                        MessageBox.Show("Exported to HTML file", "ObveTro",
                            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Unable to export to HTML file");
            }
        }
        /// <summary>
        /// Rebuilds the outline from a text file, one item per line. The first line becomes the
        /// level-0 title. A line indented more than the one before goes one level below the
        /// previous item. The same indent keeps the previous item's level, except that right after
        /// the title it is level 1. A smaller indent gives the tab count plus one. For example, the
        /// lines title, a, tab b, two tabs c, d give levels 0, 1, 2, 3, 1.
        /// </summary>
        public void ImportFile(string path)
        {
            Cursor.Current = Cursors.WaitCursor;
            // The items are cleared before the file is opened, so a file that cannot be opened
            // leaves an empty outline.
            Outline.Items.Clear();
            try
            {
                using (FileStream stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.Default))
                        {
                            int previousLevel = 0;
                            int currentLevel = -1;
                            // Peek returns -1 at the end of the stream, which ends the loop.
                            while (reader.Peek() >= 0)
                            {
                                Item item = new Item();
                                string line = reader.ReadLine();
                                int level = 0;
                                while (line.StartsWith("\t"))
                                {
                                    level++;
                                    line = line.Substring(1);
                                }
                                // A leading "X " or "O " marks a checked or unchecked checkbox,
                                // which mirrors the "X " and "O " prefixes of the text export.
                                // Trim then removes the following space.
                                if (line.StartsWith("X "))
                                {
                                    item.ShowCheck = true;
                                    item.Check = true;
                                    line = line.Substring(1);
                                }
                                else if (line.StartsWith("O "))
                                {
                                    item.ShowCheck = true;
                                    item.Check = false;
                                    line = line.Substring(1);
                                }
                                else
                                {
                                    item.ShowCheck = false;
                                    item.Check = false;
                                }
                                // Trim also removes trailing whitespace and any spaces left after
                                // the tabs.
                                item.Text = line.Trim();

                                if (currentLevel < 0)
                                    item.Level = 0;
                                else if (level > previousLevel)
                                    item.Level = currentLevel + 1;
                                else if (level == previousLevel)
                                    item.Level = (currentLevel != 0) ? currentLevel : 1;
                                else
                                    item.Level = level + 1;

                                currentLevel = item.Level;
                                previousLevel = level;
                                // Every imported item starts expanded.
                                item.Open = true;
                                Outline.Items.Add(item);
                            }
                            reader.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Items read before the error stay in the outline, and the redraw below still
                // runs.
                MessageBox.Show("Unable to import file.", "ObveTro");
            }
            Outline.Redraw(0);
            Cursor.Current = Cursors.Default;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// The chosen font is applied to the outline and stored in the registry under Fonts. It is
        /// not treated as a note change, so nothing is marked dirty.
        /// </summary>
        public void OnFont()
        {
            FontDialog dialog = new FontDialog();
            dialog.Font = Outline.Font;
            if (dialog.ShowDialog() == DialogResult.OK) {
                Outline.Font = dialog.Font;
                RegistryManager.WriteFont("Fonts", "OutlineFont", dialog.Font);
            }
            dialog.Dispose();
        }

        private void FocusOutline(object sender, EventArgs e)
        {
            // Forwards focus given to this view, so typing goes straight to the outline.
            Outline.Focus();
        }
    }
}
