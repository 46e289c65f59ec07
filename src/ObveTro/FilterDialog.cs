/*
 * Lets the user tick categories to filter by, pick inclusive or exclusive matching, and edit the
 * master category list. The master and selected sets come in and go out through properties;
 * setting either one rebuilds or re-ticks the ListView. Ticking an item raises ItemCheck, which
 * keeps selectedCats in step with the ticks, so code that sets item.Checked also updates the set.
 * Buttons and menu items share the same handlers, and DoLayout stacks the buttons and radio
 * buttons under the base dialog's OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
    public class FilterDialog : Dialog
    {
        private System.ComponentModel.IContainer components;

        private MenuItem menuClear;
        private MenuItem menuAdd;
        private MenuItem menuRemove;
        private MenuItem menuRefresh;
        private MenuItem menuItem5;
        private MenuItem menuInclusive;
        private MenuItem menuExclusive;

        protected ListView listCtrl;
        private ColumnHeader columnCats;

        private Button buttonClear;
        private Button buttonAdd;
        private Button buttonRemove;
        private Button buttonRefresh;
        private Button buttonCancel;
        protected RadioButton radioInclusive;
        protected RadioButton radioExclusive;

        // passedIn/out parameters
        protected CategorySet masterCats;
        /// <summary>
        /// Names of the ticked categories, kept in step with the list through listCtrl_ItemCheck.
        /// </summary>
        CategorySet selectedCats;
        bool exclusive;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem("Templates");

            this.menuClear = new System.Windows.Forms.MenuItem();
            this.menuAdd = new System.Windows.Forms.MenuItem();
            this.menuRemove = new System.Windows.Forms.MenuItem();
            this.menuRefresh = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuInclusive = new System.Windows.Forms.MenuItem();
            this.menuExclusive = new System.Windows.Forms.MenuItem();
            this.listCtrl = new System.Windows.Forms.ListView();
            this.buttonClear = new System.Windows.Forms.Button();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.columnCats = new System.Windows.Forms.ColumnHeader();
            this.radioInclusive = new System.Windows.Forms.RadioButton();
            this.radioExclusive = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // listCtrl
            // 
            this.listCtrl.CheckBoxes = true;
            this.listCtrl.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnCats});
            this.listCtrl.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listCtrl.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1});
            this.listCtrl.Name = "listCtrl";
            this.listCtrl.TabIndex = 0;
            this.listCtrl.View = System.Windows.Forms.View.Details;
            // 
            // buttonClear
            // 
            this.buttonClear.Location = new System.Drawing.Point(267, 37);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(82, 34);
            this.buttonClear.TabIndex = 1;
            this.buttonClear.Text = "Clear";
            // 
            // buttonAdd
            // 
            this.buttonAdd.Location = new System.Drawing.Point(268, 77);
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.Size = new System.Drawing.Size(81, 32);
            this.buttonAdd.TabIndex = 2;
            this.buttonAdd.Text = "Add";
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point(267, 115);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(82, 33);
            this.buttonRemove.TabIndex = 3;
            this.buttonRemove.Text = "Remove";
            // 
            // buttonRefresh
            // 
            this.buttonRefresh.Location = new System.Drawing.Point(267, 115);
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.Size = new System.Drawing.Size(82, 33);
            this.buttonRefresh.TabIndex = 4;
            this.buttonRefresh.Text = "Refresh List";
            // 
            // columnCats
            // 
            this.columnCats.Text = "Categories";
            this.columnCats.Width = 241;
            // 
            // radioInclusive
            // 
            this.radioInclusive.Location = new System.Drawing.Point(268, 209);
            this.radioInclusive.Name = "radioInclusive";
            this.radioInclusive.Size = new System.Drawing.Size(100, 20);
            this.radioInclusive.TabIndex = 5;
            this.radioInclusive.Text = "Inclusive";
            // 
            // radioExclusive
            // 
            this.radioExclusive.Location = new System.Drawing.Point(268, 236);
            this.radioExclusive.Name = "radioExclusive";
            this.radioExclusive.Size = new System.Drawing.Size(100, 20);
            this.radioExclusive.TabIndex = 6;
            this.radioExclusive.Text = "Exclusive";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRefresh.UseVisualStyleBackColor = true;
            // 
            // buttonPanel
            // 
            this.buttonPanel.Controls.Add(this.radioExclusive);
            this.buttonPanel.Controls.Add(this.radioInclusive);
            this.buttonPanel.Controls.Add(this.buttonRemove);
            this.buttonPanel.Controls.Add(this.buttonAdd);
            this.buttonPanel.Controls.Add(this.buttonClear);
            this.buttonPanel.Controls.Add(this.buttonRefresh);
            // 
            // panel
            // 
            this.panel.Controls.Add(this.listCtrl);
            this.Name = "FilterDlg";
            this.Text = "ObveTro";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Setting this rebuilds the list and ticks the current selection in it again.
        /// </summary>
        public CategorySet MasterCats
        {
            get
            {
                return masterCats;
            }
            set
            {
                masterCats = value;
                ListMasterCategories();
                SelectCategories();
            }
        }
        public CategorySet SelectedCats
        {
            get
            {
                return selectedCats;
            }
            set
            {
                selectedCats = value;
                SelectCategories();
            }
        }
        /// <summary>
        /// The getter reads the radio button rather than the exclusive field, so a click on either
        /// radio button is reflected even though the field is not updated then.
        /// </summary>
        public bool Exclusive
        {
            get
            {
                return radioExclusive.Checked;
            }
            set
            {
                exclusive = value;
                radioExclusive.Checked = value;
                radioInclusive.Checked = ! value; // should always be opposite
            }
        }

        /// <summary>
        /// InitializeComponent must run before the handlers are attached, because it creates the
        /// controls they attach to. The menu items reuse the button handlers, so a button and its
        /// menu item act the same.
        /// </summary>
        public FilterDialog()
        {
            Caption = "Set Filter";

            InitializeComponent();

            masterCats = new CategorySet();
            selectedCats = new CategorySet();
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // The base dialog's cancel button is held here so that DoLayout can stack it with this
            // dialog's buttons.
            this.buttonCancel = cancelButton;
            listCtrl.ItemCheck += new ItemCheckEventHandler(this.listCtrl_ItemCheck);

            this.menuClear.Click += new System.EventHandler(this.buttonClear_Click);
            this.menuAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            this.menuRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            this.menuInclusive.Click += new System.EventHandler(this.menuInclusive_Click);
            this.menuExclusive.Click += new System.EventHandler(this.menuExclusive_Click);
            this.menuRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
        }

        /// <summary>
        /// Assigning through the MasterCats property rebuilds the list and puts the ticks back, not
        /// just the field.
        /// </summary>
        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            MasterCats = NoteListView.RefreshCategories();
        }

        private void menuRightKey_Popup(object sender, EventArgs e)
        {
            menuInclusive.Checked = ! Exclusive;
            menuExclusive.Checked = Exclusive;
        }

        private void menuExclusive_Click(object sender, System.EventArgs e)
        {
            Exclusive = true;
        }

        private void menuInclusive_Click(object sender, System.EventArgs e)
        {
            Exclusive = false;
        }

        /// <summary>
        /// Trims the form height to just below the Exclusive radio button plus two Filler gaps.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad (e);
            ClientSize = new Size(ClientRectangle.Width,
                radioExclusive.Bottom + (Filler * 2));
        }


        /// <summary>
        /// ItemCheck fires before the check state changes, so e.NewValue is used instead of
        /// item.Checked.
        /// </summary>
        private void listCtrl_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // keep track of selections
            ListViewItem item = listCtrl.Items[e.Index];
            if (item == null) return;
            if (item.Text == null || item.Text == "") return;
            string selectedItem = item.Text.Trim();
            // Removing first and then adding only when the item is checked leaves one copy at
            // most, whether the item was ticked or unticked.
            selectedCats.Remove(selectedItem);
            if (e.NewValue == CheckState.Checked)
                selectedCats.Add(selectedItem);
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// With items selected, all of them are removed. Otherwise only the focused item is
        /// removed.
        /// </summary>
        private void buttonRemove_Click(object sender, System.EventArgs e)
        {
            // Remove multiple items
            ListView.SelectedIndexCollection selectedIndexes = 
                listCtrl.SelectedIndices;
            if (selectedIndexes.Count > 0)
            {
                int index;
                int selectedIndex;
                // Walking backwards means each removal only shifts items at higher positions,
                // which have already been handled, so the earlier indexes stay valid.
                for (index = selectedIndexes.Count - 1; index >= 0; --index) 
                {
                    selectedIndex = selectedIndexes[index];
                    ListViewItem item = listCtrl.Items[selectedIndex];
                    if (item == null) return;
                    if (item.Text == null || item.Text == "") return;
                    string catToRemove = item.Text;
                    // The return leaves the whole handler, so selected items at lower positions
                    // than "<unfiled>" stay in the list.
                    if (catToRemove == "<unfiled>") return; // can't remove this
                    masterCats.Remove(catToRemove);
                    selectedCats.Remove(catToRemove);
                    listCtrl.Items.Remove(item);
                }
            }
            else // Remove lone item
            {
                ListViewItem item = listCtrl.FocusedItem;
                if (item == null) return;
                if (item.Text == null || item.Text == "") return;
                string catToRemove = item.Text;
                if (catToRemove == "<unfiled>") return; // can't remove this
                masterCats.Remove(catToRemove);
                selectedCats.Remove(catToRemove);
                listCtrl.Items.Remove(item);
            }
        }

        /// <summary>
        /// Unticking each item raises ItemCheck, which already removes it from selectedCats. The
        /// Clear call also drops names that have no item in the list.
        /// </summary>
        private void buttonClear_Click(object sender, System.EventArgs e)
        {
            foreach(ListViewItem item in listCtrl.Items)
                item.Checked = false;
            selectedCats.Clear();
        }

        /// <summary>
        /// Leading and trailing spaces are trimmed before the empty check and the duplicate check,
        /// so "  Work " counts as a duplicate of "Work".
        /// </summary>
        private void buttonAdd_Click(object sender, System.EventArgs e)
        {
            using (AddCategoryDialog addDialog = new AddCategoryDialog())
            {
                addDialog.Caption = "Add Category";
                if (DialogResult.OK == addDialog.ShowDialog())
                {
                    if (addDialog.Category == null) return;
                    string newCat = addDialog.Category.Trim();
                    if (newCat == "") return;
                    if (masterCats.Contains(newCat)) return; // don't add dups
                    ListViewItem item = 
                        new ListViewItem(addDialog.Category);
                    listCtrl.Items.Add(item);
                    masterCats.Add(newCat);
                    // Rebuilding the list puts the new category into sorted order; the ticks are
                    // put back.
                    ListMasterCategories();
                    SelectCategories();
                }
            }
        }

        /// <summary>
        /// Buttons sit one above another from just under the OK button, each one height plus Filler
        /// below the last. For example, with the OK button's bottom at 40, Filler at 5 and height
        /// at 30, Clear is at y=45, Add at 80 and Remove at 115.
        /// </summary>
        protected override void DoLayout()
        {
            base.DoLayout();

            // full width of ListView
            listCtrl.Bounds = panel.ClientRectangle;
            // leave space for scrollbar
            int scrollwidth = 
                SystemInformation.VerticalScrollBarWidth;

            int x = ButtonMargin;
            int y = okButton.Bottom + Filler;
            int width = ButtonWidth;
            int height = ButtonHeight;
            // The column is narrowed by the scrollbar width so that it still fits when the
            // vertical scrollbar is shown.
            listCtrl.Columns[0].Width = 
                listCtrl.ClientRectangle.Width - scrollwidth;
            buttonClear.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            buttonAdd.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            buttonRemove.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            buttonRefresh.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            buttonCancel.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            radioInclusive.Bounds = new Rectangle(x, y, width, height);
            y += height + Filler;
            radioExclusive.Bounds = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// The "&lt;unfiled&gt;" item always comes first and is not held in masterCats. An empty
        /// masterCats is replaced by DefaultCategories, which are already in alphabetical order, so
        /// only a non-empty set gets sorted.
        /// </summary>
        public virtual void ListMasterCategories()
        {
            listCtrl.Items.Clear();
            ListViewItem otherItem = new ListViewItem();
            otherItem.Text = "<unfiled>";
            listCtrl.Items.Add(otherItem);

            if (masterCats.Count == 0)
                masterCats = DefaultCategories;
            else
                masterCats.Sort();
            foreach(string catString in masterCats)
            {
                ListViewItem item = new ListViewItem();
                item.Text = catString;
                listCtrl.Items.Add(item);
            }
        }

        /// <summary>
        /// Each read builds a new set, so changing the result does not change later reads.
        /// </summary>
        public CategorySet DefaultCategories
        {
            get 
            {
                CategorySet cats = new CategorySet();
                cats.Add("Family");
                cats.Add("Fun");
                cats.Add("Home");
                cats.Add("Templates");
                cats.Add("Work");
                return cats;
            }
        }

        /// <summary>
        /// Setting Checked raises ItemCheck for each item, so selectedCats is rewritten from the
        /// list's own state as it goes.
        /// </summary>
        private void SelectCategories()
        {
            foreach(ListViewItem item in listCtrl.Items)
                item.Checked = selectedCats.Contains(item.Text);
        }
    }
}
