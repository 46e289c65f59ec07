/*
 * Shows an attachment's rich text in an editable window and writes the edits back into the
 * Attachment when the window closes. OnLoad turns the attachment's byte buffer into RTF or plain
 * text in the RichTextBoxEx. OnClosing turns the edited text back into bytes, asks the user first
 * when pwiBuffer would be discarded, and sets Dirty so the caller can tell the attachment changed.
 * Menu items and toolbar buttons route to shared private helpers for file, clipboard, print and
 * view actions. Printing runs through one PrintDocument whose BeginPrint, PrintPage and EndPrint
 * handlers share a page counter and the index of the next character to print, and BeginPrint
 * resets both for each job.
 */
using System;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Printing;
namespace ObveTro
{
	/// <summary>
	/// Summary description for AttachDlg.
	/// </summary>
	public class AttachDlg : Form
	{
        /// <summary>
        /// Holds the text being edited; the printing code lays out pages through its FormatRange
        /// and FormatRangeDone calls.
        /// </summary>
        private RichTextBoxEx richText;

        /// <summary>
        /// A single document is shared by the print, page setup and preview dialogs, so margins and
        /// orientation chosen in Page Setup carry over to later jobs.
        /// </summary>
        private System.Drawing.Printing.PrintDocument printDoc;
        private System.Windows.Forms.PrintDialog printDialog;
        private System.Windows.Forms.PageSetupDialog pageSetupDialog;
        private System.Windows.Forms.PrintPreviewDialog printPreviewDialog;
        
        /// <summary>
        /// Read by OnLoad to fill the editor and written by OnClosing; Drawing and Zoom also store
        /// view settings on it.
        /// </summary>
        public Attachment Attachment; // Attachment object passed in

        /// <summary>
        /// True only once OnClosing has copied modified text into Attachment. Answering No to the
        /// save question leaves it false.
        /// </summary>
        public bool Dirty
        {
            get
            {
                return dirty;
            }
        }
        private bool dirty;   // Set to true if user changes contents

        // A flag use to avoid bashing changes in the user cancels
        private bool cancelled;
        private ContextMenu menuZoom;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem menuDone;
        private System.Windows.Forms.MenuItem menuMenu;
        private System.Windows.Forms.MenuItem menuFile;
        private System.Windows.Forms.MenuItem menuOpen;
        private System.Windows.Forms.MenuItem menuSave;
        private System.Windows.Forms.MenuItem menuPrintSep1;
        private System.Windows.Forms.MenuItem menuPrintSep2;
        private System.Windows.Forms.MenuItem menuPageSetup;
        private System.Windows.Forms.MenuItem menuPrintPreview;
        private System.Windows.Forms.MenuItem menuPrint;
        private System.Windows.Forms.MenuItem menuClose;
        private System.Windows.Forms.MenuItem menuEdit;
        private System.Windows.Forms.MenuItem menuCut;
        private System.Windows.Forms.MenuItem menuCopy;
        private System.Windows.Forms.MenuItem menuUndo;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem menuPaste;
        private System.Windows.Forms.MenuItem menuSelectAll;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuClear;
        private System.Windows.Forms.MenuItem menuView;
        private System.Windows.Forms.MenuItem menuDrawing;
        private System.Windows.Forms.MenuItem menuTyping;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem menuZoom75;
        private System.Windows.Forms.MenuItem menuZoom100;
        private System.Windows.Forms.MenuItem menuZoom150;
        private System.Windows.Forms.MenuItem menuZoom200;
        private System.Windows.Forms.MenuItem menuZoom300;
        private System.Windows.Forms.ToolStrip toolBar;
        private System.Windows.Forms.ToolStripButton openButton;
        private System.Windows.Forms.ToolStripButton saveButton;
        private System.Windows.Forms.ToolStripButton cutButton;
        private System.Windows.Forms.ToolStripButton copyButton;
        private System.Windows.Forms.ToolStripButton pasteButton;
        private System.Windows.Forms.ToolStripButton clearButton;
        private System.Windows.Forms.ToolStripButton printButton;
        private System.Windows.Forms.ToolStripButton undoButton;

        /// <summary>
        /// A null attachment is replaced by an empty one, so every later member can dereference
        /// Attachment without checking.
        /// </summary>
        public AttachDlg(Attachment attach)
		{
            StartPosition = FormStartPosition.CenterParent;

            // Create the rich text control.
            this.richText = new RichTextBoxEx();

            // Actually initialize them...
            this.printDoc = new System.Drawing.Printing.PrintDocument();
            this.printDialog = new System.Windows.Forms.PrintDialog();
            this.pageSetupDialog = new System.Windows.Forms.PageSetupDialog();
            this.printPreviewDialog = new System.Windows.Forms.PrintPreviewDialog();

            // Assign event handlers.
            this.printDoc.BeginPrint += 
                new System.Drawing.Printing.PrintEventHandler(
                this.printDoc_BeginPrint);
            this.printDoc.PrintPage += 
                new System.Drawing.Printing.PrintPageEventHandler(
                this.printDoc_PrintPage);
            this.printDoc.EndPrint += 
                new System.Drawing.Printing.PrintEventHandler(
                this.printDoc_EndPrint);
        
			// The print objects and their handlers are set up before this call, and the menu items
			// are created inside it. The zoom items must therefore be moved and the print menu
			// items wired after it.
			InitializeComponent();
            this.Controls.Add(richText);

            menuZoom = new ContextMenu();
            menuZoom.MenuItems.Add(menuZoom75);
            menuZoom.MenuItems.Add(menuZoom100);
            menuZoom.MenuItems.Add(menuZoom150);
            menuZoom.MenuItems.Add(menuZoom200);
            menuZoom.MenuItems.Add(menuZoom300);
            // The zoom items leave the View menu for the text's own context menu.
            richText.ContextMenu = menuZoom;

            this.menuPageSetup.Click += new System.EventHandler(this.menuPageSetup_Click);
            this.menuPrintPreview.Click += new System.EventHandler(this.menuPrintPreview_Click);
            this.menuPrint.Click += new System.EventHandler(this.menuPrint_Click);
            this.Resize += new EventHandler(AttachDlg_Resize);

            // Load the document
            Attachment = attach;
            // Both flags start false; OnLoad resets cancelled again each time the form loads.
            dirty = false;
            cancelled = false;
            if (Attachment == null)
                 Attachment = new Attachment();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The print objects are disposed here only when components is null, since the first
			// branch handles the non-null case.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			else if ( disposing )
            {
                this.printDoc.Dispose();
                this.printDialog.Dispose();
                this.pageSetupDialog.Dispose();
                this.printPreviewDialog.Dispose();
            }
			base.Dispose( disposing );
		}

        /// <summary>
        /// Builds the menu tree and the toolbar. Most toolbar buttons call the same helpers as the
        /// matching menu items through lambdas, and the print button reuses menuPrint_Click.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttachDlg));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuDone = new System.Windows.Forms.MenuItem();
            this.menuMenu = new System.Windows.Forms.MenuItem();
            this.menuFile = new System.Windows.Forms.MenuItem();
            this.menuOpen = new System.Windows.Forms.MenuItem();
            this.menuSave = new System.Windows.Forms.MenuItem();
            this.menuPrintSep1 = new System.Windows.Forms.MenuItem();
            this.menuPageSetup = new System.Windows.Forms.MenuItem();
            this.menuPrintPreview = new System.Windows.Forms.MenuItem();
            this.menuPrint = new System.Windows.Forms.MenuItem();
            this.menuPrintSep2 = new System.Windows.Forms.MenuItem();
            this.menuClose = new System.Windows.Forms.MenuItem();
            this.menuEdit = new System.Windows.Forms.MenuItem();
            this.menuCut = new System.Windows.Forms.MenuItem();
            this.menuCopy = new System.Windows.Forms.MenuItem();
            this.menuPaste = new System.Windows.Forms.MenuItem();
            this.menuClear = new System.Windows.Forms.MenuItem();
            this.menuView = new System.Windows.Forms.MenuItem();
            this.menuUndo = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuSelectAll = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuDrawing = new System.Windows.Forms.MenuItem();
            this.menuTyping = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuZoom75 = new System.Windows.Forms.MenuItem();
            this.menuZoom100 = new System.Windows.Forms.MenuItem();
            this.menuZoom150 = new System.Windows.Forms.MenuItem();
            this.menuZoom200 = new System.Windows.Forms.MenuItem();
            this.menuZoom300 = new System.Windows.Forms.MenuItem();
            this.toolBar = new System.Windows.Forms.ToolStrip();
            this.openButton = new System.Windows.Forms.ToolStripButton();
            this.saveButton = new System.Windows.Forms.ToolStripButton();
            this.cutButton = new System.Windows.Forms.ToolStripButton();
            this.copyButton = new System.Windows.Forms.ToolStripButton();
            this.pasteButton = new System.Windows.Forms.ToolStripButton();
            this.clearButton = new System.Windows.Forms.ToolStripButton();
            this.printButton = new System.Windows.Forms.ToolStripButton();
            this.undoButton = new System.Windows.Forms.ToolStripButton();
            this.SuspendLayout();
            // 
            // toolBar
            // 
            this.toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolBar.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.openButton,
                this.saveButton,
                this.printButton,
                this.cutButton,
                this.copyButton,
                this.pasteButton,
                this.clearButton,
                this.undoButton});
            this.toolBar.Location = new System.Drawing.Point(0, 24);
            this.toolBar.Name = "toolbar";
            this.toolBar.Size = new System.Drawing.Size(316, 31);
            this.toolBar.TabIndex = 3;
            this.toolBar.Text = "toolbar";
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuFile);
            this.mainMenu.MenuItems.Add(this.menuEdit);
            this.mainMenu.MenuItems.Add(this.menuView);
            // 
            // menuFile
            // 
            this.menuFile.MenuItems.Add(this.menuOpen);
            this.menuFile.MenuItems.Add(this.menuSave);
            this.menuFile.MenuItems.Add(this.menuPrintSep1);
            this.menuFile.MenuItems.Add(this.menuPageSetup);
            this.menuFile.MenuItems.Add(this.menuPrintPreview);
            this.menuFile.MenuItems.Add(this.menuPrint);
            this.menuFile.MenuItems.Add(this.menuPrintSep2);
            this.menuFile.MenuItems.Add(this.menuClose);
            this.menuFile.Text = "File";
            this.menuOpen.Text = "Open...";
            this.menuOpen.Click += new System.EventHandler(this.menuOpen_Click);
            this.menuSave.Text = "Save...";
            this.menuSave.Click += new System.EventHandler(this.menuSave_Click);
            this.menuPrintSep1.Text = "-";
            this.menuPrintSep2.Text = "-";
            this.menuPageSetup.Text = "Page Setup...";
            this.menuPrintPreview.Text = "Print Preview...";
            this.menuPrint.Text = "Print...";
            this.menuClose.Text = "Close";
            this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
            // 
            // menuEdit
            // 
            this.menuEdit.MenuItems.Add(this.menuUndo);
            this.menuEdit.MenuItems.Add(this.menuItem2);
            this.menuEdit.MenuItems.Add(this.menuCut);
            this.menuEdit.MenuItems.Add(this.menuCopy);
            this.menuEdit.MenuItems.Add(this.menuPaste);
            this.menuEdit.MenuItems.Add(this.menuSelectAll);
            this.menuEdit.MenuItems.Add(this.menuItem3);
            this.menuEdit.MenuItems.Add(this.menuClear);
            this.menuEdit.Text = "Edit";
            this.menuCut.Text = "Cut";
            this.menuCut.Click += new System.EventHandler(this.menuCut_Click);
            this.menuCopy.Text = "Copy";
            this.menuCopy.Click += new System.EventHandler(this.menuCopy_Click);
            this.menuPaste.Text = "Paste";
            this.menuPaste.Click += new System.EventHandler(this.menuPaste_Click);
            this.menuClear.Text = "Clear";
            this.menuClear.Click += new System.EventHandler(this.menuClear_Click);
            // 
            // menuView
            // 
            this.menuView.MenuItems.Add(this.menuDrawing);
            this.menuView.MenuItems.Add(this.menuTyping);
            this.menuView.MenuItems.Add(this.menuItem4);
            this.menuView.MenuItems.Add(this.menuZoom75);
            this.menuView.MenuItems.Add(this.menuZoom100);
            this.menuView.MenuItems.Add(this.menuZoom150);
            this.menuView.MenuItems.Add(this.menuZoom200);
            this.menuView.MenuItems.Add(this.menuZoom300);
            this.menuView.Text = "View";
            this.menuUndo.Text = "Undo";
            this.menuUndo.Click += new System.EventHandler(this.menuUndo_Click);
            this.menuItem2.Text = "-";
            this.menuSelectAll.Text = "Select All";
            this.menuSelectAll.Click += new System.EventHandler(this.menuSelectAll_Click);
            this.menuItem3.Text = "-";
            this.menuDrawing.Text = "Drawing";
            this.menuDrawing.Click += new System.EventHandler(this.menuDrawing_Click);
            this.menuTyping.Text = "Typing";
            this.menuTyping.Click += new System.EventHandler(this.menuTyping_Click);
            this.menuItem4.Text = "-";
            this.menuZoom75.Text = "Zoom 75";
            this.menuZoom75.Click += new System.EventHandler(this.menuZoom75_Click);
            this.menuZoom100.Text = "Zoom 100";
            this.menuZoom100.Click += new System.EventHandler(this.menuZoom100_Click);
            this.menuZoom150.Text = "Zoom 150";
            this.menuZoom150.Click += new System.EventHandler(this.menuZoom150_Click);
            this.menuZoom200.Text = "Zoom 200";
            this.menuZoom200.Click += new System.EventHandler(this.menuZoom200_Click);
            this.menuZoom300.Text = "Zoom 300";
            this.menuZoom300.Click += new System.EventHandler(this.menuZoom300_Click);
            // 
            // openButton
            // 
            this.openButton.ToolTipText = "Open";
            this.openButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.openButton.Image = Properties.Resources.open24;
            this.openButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.openButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(28, 28);
            this.openButton.Click += new System.EventHandler((sender, e) => OpenFile());
            // 
            // saveButton
            // 
            this.saveButton.ToolTipText = "Save";
            this.saveButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.saveButton.Image = Properties.Resources.save24;
            this.saveButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.saveButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.saveButton.Name = "SaveButton";
            this.saveButton.Size = new System.Drawing.Size(28, 28);
            this.saveButton.Click += new System.EventHandler((sender, e) => SaveFile());
            // 
            // cutButton
            // 
            this.cutButton.ToolTipText = "Cut";
            this.cutButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cutButton.Image = Properties.Resources.cut24;
            this.cutButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cutButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cutButton.Name = "CutButton";
            this.cutButton.Size = new System.Drawing.Size(28, 28);
            this.cutButton.Click += new System.EventHandler((sender, e) => Cut());
            // 
            // copyButton
            // 
            this.copyButton.ToolTipText = "Copy";
            this.copyButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.copyButton.Image = Properties.Resources.copy24;
            this.copyButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.copyButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.copyButton.Name = "CopyButton";
            this.copyButton.Size = new System.Drawing.Size(28, 28);
            this.copyButton.Click += new System.EventHandler((sender, e) => Copy());
            // 
            // pasteButton
            // 
            this.pasteButton.ToolTipText = "Paste";
            this.pasteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.pasteButton.Image = Properties.Resources.paste24;
            this.pasteButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.pasteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.pasteButton.Name = "PasteButton";
            this.pasteButton.Size = new System.Drawing.Size(28, 28);
            this.pasteButton.Click += new System.EventHandler((sender, e) => Paste());
            // 
            // clearButton
            // 
            this.clearButton.ToolTipText = "Clear";
            this.clearButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.clearButton.Image = Properties.Resources.delete24;
            this.clearButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.clearButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.clearButton.Name = "ClearButton";
            this.clearButton.Size = new System.Drawing.Size(28, 28);
            this.clearButton.Click += new System.EventHandler((sender, e) => Clear());
            // 
            // printButton
            // 
            this.printButton.ToolTipText = "Print";
            this.printButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.printButton.Image = Properties.Resources.print24;
            this.printButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.printButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.printButton.Name = "PrintButton";
            this.printButton.Size = new System.Drawing.Size(28, 28);
            this.printButton.Click += new System.EventHandler(this.menuPrint_Click);
            // 
            // undoButton
            // 
            this.undoButton.ImageIndex = 7;
            this.undoButton.ToolTipText = "Undo";
            this.undoButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.undoButton.Image = Properties.Resources.undo24;
            this.undoButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.undoButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.undoButton.Name = "UndoButton";
            this.undoButton.Size = new System.Drawing.Size(28, 28);
            this.undoButton.Click += new System.EventHandler((sender, e) => Undo());
            // 
            // AttachDlg
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(363, 330);
            this.Controls.Add(this.toolBar);
            this.Menu = this.mainMenu;
            this.Name = "AttachDlg";
            this.Text = "ObveTro";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Sets up the print dialog so the user can choose all pages, a From/To range or the
        /// current selection. It then prints through printDoc, whose handlers read that choice back
        /// from PrinterSettings.PrintRange.
        /// </summary>
        public void PrintRichTextContents() 
        {
            // The page count is measured before the dialog opens, so the From/To limits match the
            // current text. Printing starts only on OK. The count takes the whole text, whatever
            // range the last job printed.
            printDoc.PrinterSettings.PrintRange = PrintRange.AllPages;
            int pageCount = PageCountPrintController.GetPageCount(printDoc);
            printDoc.PrinterSettings.FromPage = 1;
            printDoc.PrinterSettings.ToPage = pageCount;
            printDoc.PrinterSettings.MinimumPage = 1;
            printDoc.PrinterSettings.MaximumPage = pageCount;

            printDialog.AllowSomePages = true;
            printDialog.AllowSelection = true;
            printDialog.Document = printDoc;
            if (DialogResult.OK == printDialog.ShowDialog()) 
            {
                // The job name is set only when the user confirms; cancelling the dialog prints
                // nothing.
                printDoc.DocumentName = "ObveTro Attachment";
                printDoc.Print();
            }
        }

        /// <summary>
        /// Character index where the next page starts. BeginPrint sets it, and each PrintPage call
        /// replaces it with the index FormatRange returns.
        /// </summary>
        int m_nFirstCharOnPage = 0;
        /// <summary>
        /// One-based number of the next page, counted only when a From/To range is printed.
        /// </summary>
        int page = 1;
        int printSelStart = 0;
        /// <summary>
        /// Character index where printing stops: the end of the selection, or TextLength for the
        /// whole text.
        /// </summary>
        int printSelEnd = 0;
        /// <summary>
        /// Runs once per job, before any page, so a second print or preview starts again from page
        /// 1 at the right character.
        /// </summary>
        private void printDoc_BeginPrint(
            object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            page = 1;
            // For a 10-character selection starting at index 5, pages cover characters 5 through
            // 15; otherwise they cover 0 through TextLength.
            if (printDoc.PrinterSettings.PrintRange == PrintRange.Selection)
            {
                 m_nFirstCharOnPage = richText.SelectionStart;
                 printSelStart = richText.SelectionStart;
                 printSelEnd = printSelStart + richText.SelectionLength;
            }
            else
            {
                 m_nFirstCharOnPage = 0;
                 printSelStart = 0;
                 printSelEnd = richText.TextLength;
            }
        }


        /// <summary>
        /// Lays out one page starting at m_nFirstCharOnPage and advances the index. FormatRange
        /// gets !print as its first argument, so a call with print false moves past a page that is
        /// not meant to be output.
        /// </summary>
        private void PrintPage(PrintPageEventArgs e, bool print)
        {
            m_nFirstCharOnPage = richText.FormatRange(!print, e, 
                m_nFirstCharOnPage, printSelEnd);
            // More pages follow only while the returned index is still short of printSelEnd; once
            // the whole range fits, the job ends.
            if (m_nFirstCharOnPage < printSelEnd)
                 e.HasMorePages = true;
            else
                 e.HasMorePages = false;
        }

        private void printDoc_PrintPage(
            object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            // Mono places and measures text on a printer's page in points whatever the PageUnit;
            // laid out in points the page is the same on Windows. A preview keeps the page's unit.
            if (!printDoc.PrintController.IsPreview)
                e.Graphics.PageUnit = GraphicsUnit.Point;
            // The framework raises PrintPage once per page it outputs. Pages before FromPage are
            // therefore consumed inside the first event, not output.
            if (printDoc.PrinterSettings.PrintRange == PrintRange.SomePages)
            {
                // With FromPage 3 and ToPage 4, the first event skips pages 1 and 2, draws page 3
                // and sets HasMorePages to true because 3 < 4. The second event draws page 4 and
                // ends the job because 4 < 4 is false.
                while (page < printDoc.PrinterSettings.FromPage)
                {
                    PrintPage(e, false);
                    page++;
                }
                PrintPage(e, true);
                // This replaces the HasMorePages value PrintPage set, so the job stops at ToPage
                // rather than at the end of the text.
                e.HasMorePages = page < printDoc.PrinterSettings.ToPage;
                page++;
            }
            else
            {
                PrintPage(e, true);
            }
        }

        /// <summary>
        /// Runs after the last page of every job, whether printed or previewed, so FormatRange's
        /// layout state is finished before the next job.
        /// </summary>
        private void printDoc_EndPrint(
            object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            richText.FormatRangeDone();
            // Mono then hands the job to CUPS with the landscape flag of the settings it started
            // with, and CUPS would turn the pages after the first once more: that flag is cleared,
            // and the chosen settings go on in a copy.
            PageSettings chosen = (PageSettings)printDoc.DefaultPageSettings.Clone();
            printDoc.DefaultPageSettings.Landscape = false;
            printDoc.DefaultPageSettings = chosen;
        }

        private void menuPrint_Click(object sender, System.EventArgs e)
        {
            PrintRichTextContents();
        }

        /// <summary>
        /// The preview dialog raises the same BeginPrint, PrintPage and EndPrint sequence on
        /// printDoc, so its pages follow the same range rules as a printout.
        /// </summary>
        private void menuPrintPreview_Click(object sender, System.EventArgs e)
        {
            // Set the document to be previewed.
            printPreviewDialog.Document = printDoc;

            // Set some additional properties on the control.
             printPreviewDialog.PrintPreviewControl.StartPage = 0;

        // Open the print preview dialog.
            // Mono's preview leaves its own controller on the document, and Print would then only
            // preview again: the document's controller is put back. Mono's preview also prints
            // through a controller that a Print left there: it is given a plain one.
            PrintController controller = printDoc.PrintController;
            printDoc.PrintController = new StandardPrintController();
            printPreviewDialog.ShowDialog();        
            // Restoring the saved controller after ShowDialog returns keeps a later Print call
            // working as it did before the preview.
            printDoc.PrintController = controller;
        }

        /// <summary>
        /// Changes made here go into printDoc's settings and are used by the next preview or print.
        /// </summary>
        private void menuPageSetup_Click(object sender, System.EventArgs e)
        {
            pageSetupDialog.Document = printDoc;
            pageSetupDialog.ShowDialog();
        }

        /// <summary>
        /// Fills the editor from Attachment each time the form is shown and clears the cancelled
        /// flag left by any earlier showing.
        /// </summary>
        protected override void OnLoad(EventArgs ev)
        {
            base.OnLoad(ev);
            cancelled = false;
            try
            {
                // A null or empty buffer leaves an empty editor; OnClosing stores an emptied
                // editor as null, so the two sides round-trip.
                if (Attachment.rtfBuffer == null || (Attachment.rtfBuffer.Length == 0))
                {
                    richText.Clear();
                }
                else
                {
                    String rtf = FileManager.AsciiToString(Attachment.rtfBuffer);
                    // Buffers that begin with the RTF header are loaded as RTF; anything else is
                    // shown as plain text. The ordinal comparison matches the header byte for
                    // byte, independent of culture.
                    if (!rtf.StartsWith("{\\rtf", StringComparison.Ordinal))
                        richText.Text = FileManager.AsciiToString(Attachment.rtfBuffer);
                    else
                        richText.Rtf = FileManager.AsciiToString(Attachment.rtfBuffer);
                }
                // Clearing Modified after filling the box makes the load itself not count as an
                // edit, so OnClosing writes nothing back unless the user changes something.
                richText.Modified = false;
                dirty = false;
                this.DoLayout();
            }
            catch (Exception)
            {
                // When loading fails, Modified and dirty are not reset and the layout is skipped;
                // the form stays open with whatever the editor already holds.
                MessageBox.Show("Unable to display attachment.",
                                "ObveTro");
            }
        }

        private void AttachDlg_Resize(object sender, EventArgs e)
        {
            this.DoLayout();
        }

        /// <summary>
        /// Stretches the toolbar across the client width and fills the area below it with the text
        /// box. In a 363 by 330 client area with a 31-high toolbar at the top, the text box gets
        /// (0, 31, 363, 299). The null check skips the text box if it does not exist yet.
        /// </summary>
        void DoLayout()
        {
            toolBar.Width = this.ClientRectangle.Width;
            if (richText != null)
            {
                Rectangle rect = new Rectangle(
                    0,
                    toolBar.Bottom, 
                    this.ClientRectangle.Width,
                    this.ClientRectangle.Height - toolBar.Height);
                richText.Bounds = rect;
            }
        }
        /// <summary>
        /// Copies edited text back into Attachment when the form closes. Cancelling the close is
        /// possible only through the save question.
        /// </summary>
        protected override void OnClosing(CancelEventArgs evt)
		{
            // With cancelled set, the attachment keeps its original buffers and Dirty stays false.
            if (cancelled)
                return;

            try
            {
                if (richText.Modified)
                {
                    // A non-null pwiBuffer means saving would discard it, so the user must confirm
                    // before anything is overwritten.
                    if (Attachment.pwiBuffer != null) 
                    {
                        DialogResult result = MessageBox.Show(
                            "Saving this Attachment will delete any drawings or " +
                            "sound added on your Pocket PC. Do you want to save it?",
                            "ObveTro",
                            MessageBoxButtons.YesNoCancel);
                        switch (result) 
                        {
                            // No closes the form without saving; Attachment and dirty are left as
                            // they were.
                            case DialogResult.No: 
                                break;
                            // Yes drops pwiBuffer and stores the text as RTF bytes.
                            case DialogResult.Yes: 
                                Attachment.pwiBuffer = null;
                                Attachment.rtfBuffer = 
                                    FileManager.StringToAscii(richText.Rtf);
                                dirty = true;
                                break;
                            // Cancel keeps the form open with the edits still in place.
                            case DialogResult.Cancel: 
                                evt.Cancel = true; 
                                break;
                        }
                    }
                    else 
                    {
                        // Storing an empty editor as null makes the next OnLoad clear the box
                        // instead of parsing empty RTF.
                        if (richText.TextLength == 0) 
                        {
                            Attachment.rtfBuffer = null;
                        }
                        else 
                        {
                            Attachment.rtfBuffer = FileManager.StringToAscii(richText.Rtf);
                        }
                        dirty = true;
                    }
                }
            }
            catch (Exception)
            {
                // A failure here does not cancel the close, so the form shuts and the edit is not
                // stored.
                MessageBox.Show("Unable to save attachment.",
                                "ObveTro");
            }
        }

        /// <summary>
        /// Sets the flag OnClosing checks, so the next close discards the edits.
        /// </summary>
        private void Cancel_Click(object sender, EventArgs e)
        {
            cancelled = true;
        }

        /// <summary>
        /// Setting DialogResult on a modal form closes it, which runs OnClosing and saves any
        /// edits.
        /// </summary>
        private void menuDone_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void menuSave_Click(object sender, EventArgs e)
        {
            SaveFile();
        }

        private void menuOpen_Click(object sender, EventArgs e)
        {
            OpenFile();
        }

        private void menuUndo_Click(object sender, EventArgs e)
        {
            Undo();
        }

        private void menuCut_Click(object sender, EventArgs e)
        {
            Cut();
        }

        private void menuCopy_Click(object sender, EventArgs e)
        {
            Copy();
        }

        private void menuPaste_Click(object sender, EventArgs e)
        {
            Paste();
        }

        private void menuSelectAll_Click(object sender, EventArgs e)
        {
            SelectAll();
        }

        private void menuClear_Click(object sender, EventArgs e)
        {
            Clear();
        }

        private void menuDrawing_Click(object sender, EventArgs e)
        {
            Drawing(true);
        }

        private void menuTyping_Click(object sender, EventArgs e)
        {
            Drawing(false);
        }

        private void menuZoom75_Click(object sender, EventArgs e)
        {
            Zoom(75);
        }

        private void menuZoom100_Click(object sender, EventArgs e)
        {
            Zoom(100);
        }

        private void menuZoom150_Click(object sender, EventArgs e)
        {
            Zoom(150);
        }

        private void menuZoom200_Click(object sender, EventArgs e)
        {
            Zoom(200);
        }

        private void menuZoom300_Click(object sender, EventArgs e)
        {
            Zoom(300);
        }

        /// <summary>
        /// Maps a button's ImageIndex to the same helpers the menus use: 0 Open, 1 Save, 2 Cut, 3
        /// Copy, 4 Paste, 5 Clear, 6 Print, 7 Undo. Other indexes do nothing.
        /// </summary>
        private void toolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            switch (e.Button.ImageIndex)
            {
                              case 0: OpenFile(); break;
                  case 1: SaveFile(); break;
                  case 2: Cut(); break;
                  case 3: Copy(); break;
                  case 4: Paste(); break;
                  case 5: Clear(); break;
                  case 6: menuPrint_Click(this, null); break;
                  case 7: Undo(); break;
                        }
        }

        /// <summary>
        /// Replaces the editor's content with a file chosen by the user. The editor's Modified flag
        /// decides whether OnClosing stores the result.
        /// </summary>
        private void OpenFile()
        {
            using (OpenFileDialog openFileDlg = new OpenFileDialog())
            {
                openFileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                openFileDlg.Filter = "Rich Text Files (*.rtf)|*.rtf|Plain text files (*.txt)|*.txt";
                openFileDlg.FilterIndex = 1;
                if (openFileDlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // FilterIndex is one-based and reflects the filter selected when the
                        // dialog closed: 1 loads RTF, 2 loads plain text.
                        switch(openFileDlg.FilterIndex)
                        {
                            case 1:
                                richText.LoadFile(openFileDlg.FileName, RichTextBoxStreamType.RichText);
                                break;
                            case 2:
                                // If the plain-text load throws, the file is read again as Unicode
                                // plain text. A second failure reaches the outer handler and its
                                // message.
                                try
                                {
                                    richText.LoadFile(openFileDlg.FileName, RichTextBoxStreamType.PlainText);
                                }
                                catch
                                {
                                    richText.LoadFile(openFileDlg.FileName, RichTextBoxStreamType.UnicodePlainText);
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Unable to load attachment.",
                                        "ObveTro");
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for an empty editor, so no empty file is ever written.
        /// </summary>
        private void SaveFile()
        {
            if (richText.TextLength <= 0)
                return;

            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            saveFileDlg.Filter = "Rich Text files (*.rtf)|*.rtf|Plain Text files (*.txt)|*.txt";
            saveFileDlg.FilterIndex = 1;
            if(saveFileDlg.ShowDialog() == DialogResult.OK)
            {   
                try
                {
                    switch(saveFileDlg.FilterIndex)
                    {
                        case 1:
                            richText.SaveFile(saveFileDlg.FileName, RichTextBoxStreamType.RichText);
                            break;
                        case 2:
                            // Saving as plain text writes only the characters, so any formatting
                            // is left out of that file.
                            richText.SaveFile(saveFileDlg.FileName, RichTextBoxStreamType.PlainText);
                            break;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("Unable to save attachment",
                                    "ObveTro");
                }
            }
        }

        private void Cut()
        {
            richText.Cut();
        }

        private void Copy()
        {
            richText.Copy();
        }

        private void Paste()
        {
            // Mono's RichTextBox can fail on a rich paste (at the end of the text), leaving its
            // selection out of place: the selection is put back and the text pasted plain.
            int start = richText.SelectionStart;
            int length = richText.SelectionLength;
            try
            {
                richText.Paste();
            }
            catch (NullReferenceException)
            {
                // The selection saved before the paste is restored first, so the clipboard's plain
                // text replaces the same range the rich paste targeted. Only a
                // NullReferenceException is handled here; any other failure propagates.
                richText.Select(start, length);
                richText.SelectedText = Clipboard.GetText();
            }
        }

        /// <summary>
        /// Empties the editor only after the user confirms with OK.
        /// </summary>
        private void Clear()
        {
            DialogResult result = MessageBox.Show("Clear Attachment?", "ObveTro",
                                                   MessageBoxButtons.OKCancel,
                                                   MessageBoxIcon.Warning,
                                                   MessageBoxDefaultButton.Button1);
            if (result == DialogResult.OK)
            {
                richText.Clear();
                // Marking the box modified makes OnClosing store the now-empty text as a null
                // buffer.
                richText.Modified = true;
            }
        }

        private void SelectAll()
        {
            richText.SelectAll();
        }

        /// <summary>
        /// Stores the drawing or typing mode on Attachment and refreshes the zoom check marks.
        /// </summary>
        private void Drawing(bool value)
        {
            Attachment.drawing = value;
            UpdateMenus();
        }

        /// <summary>
        /// Stores the zoom percentage on Attachment; UpdateMenus then shows which zoom item is
        /// active.
        /// </summary>
        private void Zoom(int value)
        {
            Attachment.drawZoom = value;
            UpdateMenus();
        }

        private void Undo()
        {
            richText.Undo();
        }

        /// <summary>
        /// Checks the zoom item whose value equals drawZoom. A value other than 75, 100, 150, 200
        /// or 300 leaves every zoom item unchecked.
        /// </summary>
        private void UpdateMenus()
        {
            menuZoom75.Checked = (Attachment.drawZoom == 75);
            menuZoom100.Checked = (Attachment.drawZoom == 100);
            menuZoom150.Checked = (Attachment.drawZoom == 150);
            menuZoom200.Checked = (Attachment.drawZoom == 200);
            menuZoom300.Checked = (Attachment.drawZoom == 300);
        }

        /// <summary>
        /// Closes the form the same way as menuDone_Click, so OnClosing still writes back any
        /// edits.
        /// </summary>
        private void menuClose_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
