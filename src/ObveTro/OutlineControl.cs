/*
 * Shows and edits an outline of text items in a scrollable control, drawing bullets, checkboxes,
 * attachment icons and word-wrapped text with GDI calls. Items holds every item in document order
 * with its level. Redraw lays out only the visible ones into itemData, a list of item indices and
 * world rectangles that hit testing, caret placement, navigation and painting all read, so the
 * layout must be redone after the outline changes and before those are used. Text is wrapped by
 * GetTextRects from per-character extents in the control's GDI font, and that same wrap drives
 * measuring, hit testing and painting. Each editing command records one level of undo in
 * UndoCommand and the undo fields, marks the content dirty and raises events, and Undo dispatches
 * on the command string. Positions are kept in world coordinates and converted to and from the
 * scrolled page through AutoScrollPosition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using ObveTro.Properties;

namespace ObveTro
{
    /// <summary>
    /// The control owns the item list, its layout cache, the selection state, a caret while
    /// focused, a child bullet used for dragging and a single-step undo record. Its public methods
    /// act on the current item or on the multi-selection, and they are called both from the key and
    /// mouse handlers below and from outside.
    /// </summary>
    public class OutlineControl : ScrollableControl
    {
        /// <summary>
        /// Fills alpDx with the cumulative pixel extent of each prefix of the string, in the font
        /// selected into hdc; GetTextRects turns neighbouring entries into per-character widths.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool GetTextExtentExPoint(IntPtr hdc, string lpszStr, int cchString, int nMaxExtent, out int lpnFit, int[] alpDx, out SIZE lpSize);
        /// <summary>
        /// Draws each wrapped line of text in OnPaint at the line's left-top corner; the text and
        /// background colours are whatever SetTextColor and SetBkColor last set on the DC.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool ExtTextOut(IntPtr hDC, int X, int Y, uint options, ref RECT dimensions, string text, uint count, int[] lpDx);
        [DllImport("user32")]
        public static extern int GetCaretPos(ref System.Drawing.Point lpPoint);
        /// <summary>
        /// Returns the object previously selected, which GetTextRects and OnPaint select back
        /// before releasing the DC.
        /// </summary>
        [DllImport("gdi32")]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObj);
        [DllImport("gdi32")]
        public static extern int DeleteObject(IntPtr hObj);
        /// <summary>
        /// SetTextColor and SetBkColor take COLORREF values built by MakeCOLORREF; OnPaint calls
        /// them only when the wanted colour differs from the last one it set.
        /// </summary>
        [DllImport("gdi32")]
        public static extern int SetTextColor(IntPtr hdc, int crColor);
        [DllImport("gdi32")]
        public static extern int SetBkColor(IntPtr hdc, int crColor);
        [DllImport("user32.dll")]
        public static extern int DrawText(IntPtr hDC, string lpString, int nCount, ref RECT lpRect, UInt32 uFormat);

        /// <summary>
        /// hFont is an unmanaged GDI handle created by the Font setter, so it is deleted whenever
        /// the control is disposed, not only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            if (hFont != IntPtr.Zero)
                DeleteObject(hFont);
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "OutlineControl";
            Size = new Size(148, 148);
            ResumeLayout(false);
        }

#pragma warning disable IDE1006 // Naming Styles
        private System.ComponentModel.IContainer
#pragma warning restore IDE1006 // Naming Styles
            components;
        /// <summary>
        /// Static, so the setting is shared by every OutlineControl. While it is true, Redraw
        /// leaves out each checked item together with all the deeper items that follow it.
        /// </summary>
        public static bool
            HideChecked;
        /// <summary>
        /// Name of the one operation Undo can reverse, or null when there is none. The string must
        /// match a case in Undo, and OnUndo shows it in its prompt.
        /// </summary>
        public string
            UndoCommand;
        private const int
            textStyle =
            0x0000 |    // DT_LEFT             0x00000000
            0x0000 |    // DT_TOP              0x00000000
            0x0010 |    // DT_WORDBREAK        0x00000010
            0x0100 |    // DT_NOCLIP           0x00000100
            0x0800;     // DT_NOPREFIX         0x00000800

        /// <summary>
        /// Backing field for the Font override; hFont holds the GDI copy that is actually used to
        /// measure and draw.
        /// </summary>
        private Font
            font;
        const int
            DT_LEFT = 0x00000000,
            DT_CENTER = 0x00000001,
            DT_TOP = 0x00000000,
            DT_RIGHT = 0x00000002,
            DT_WORDBREAK = 0x00000010,
            DT_NOCLIP = 0x00000100,
            DT_EXTERNALLEADING = 0x00000200,
            DT_CALCRECT = 0x00000400,
            DT_EDITCONTROL = 0x00002000,
            DT_MODIFYSTRING = 0x00010000,
            DT_NOPREFIX = 0x00000800,
            DT_END_ELLIPSIS = 0x00008000,
            DT_PATH_ELLIPSIS = 0x00004000,
            DT_WORD_ELLIPSIS = 0x00040000,
            VK_LEFT = 0x25,
            VK_UP = 0x26,
            VK_RIGHT = 0x27,
            VK_DOWN = 0x28,
            VK_CONTROL = 0x11,
            VK_SHIFT = 0x10;

        /// <summary>
        /// Static, so all instances share them. ChooseBullets swaps in the set whose size matches
        /// bulletWidth, and OnPaint draws the checkbox and attachment icons from these.
        /// </summary>
        public static Bitmap
            CheckedBitmap,
            UncheckedBitmap,
            AttachBitmap,
            LinkBitmap;

        /// <summary>
        /// Item 0 acts as the note's heading. It has no bullet while its level is 0, the delete,
        /// cut-item and attachment commands refuse it, and items inserted after it go to level 1.
        /// </summary>
        public ItemArray Items;
        /// <summary>
        /// Raised from SetDirty whenever the content is marked dirty.
        /// </summary>
        public event EventHandler ContentChanged;
        /// <summary>
        /// Raised with the index of an item whose text was typed into, split, joined, cut, pasted,
        /// inserted into or capitalized.
        /// </summary>
        public event EventHandler<OutlineEventArgs> ItemTextChanged;

        /// <summary>
        /// currentItem and the selection fields describe a character range inside one item, and
        /// caretCharIndex is where OnPaint puts the caret. multiSelectStart is -1 when no items are
        /// multi-selected, and multiSelectRange is the signed distance from it to the other end, so
        /// start 5 with range -2 selects items 3 to 5. A range of 0 means no multi-selection.
        /// </summary>
        private int
            currentItem,
            selectionStart,
            selectionLength,
            caretCharIndex,
            multiSelectRange,
            multiSelectStart = -1;
        /// <summary>
        /// One entry per visible item, added by Redraw in increasing item-index order. FindItemData
        /// binary-searches it, so it must stay sorted that way, and an item missing from it counts
        /// as hidden.
        /// </summary>
        private List<ItemData>
            itemData;
        /// <summary>
        /// virtualHeight is the laid-out height of all visible items and feeds AutoScrollMinSize;
        /// scrollBarWidth is the room reserved on the right when text is wrapped.
        /// </summary>
        private int
            virtualHeight,
            scrollBarWidth;
        /// <summary>
        /// Size of the control at the last relayout from OnResize, so a resize event with an
        /// unchanged size skips the relayout.
        /// </summary>
        private Size
            currentSize;
        /// <summary>
        /// bulletWidth is the side of the square cell used for the bullet, the checkbox and the
        /// attachment icon, and bulletMargin pixels follow each cell. lineHeight is at least
        /// bulletWidth so that icons fit, and leftMargin is the x of every item's rectangle.
        /// </summary>
        private int // Measurements in pixels
            bulletWidth = 16,
            bulletDiameter = 14,
            bulletMargin = 2,
            bulletLineThickness = 1,
            lineSpacing = 2,
            lineHeight,
            textHeight,
            fontHeight,
            leftMargin = 5;
        /// <summary>
        /// Taken from the last key event, so Up, Down, GoRight and GoLeft see the Shift state of
        /// the most recent key, even when other code calls them.
        /// </summary>
        private bool
            ctrlDown,
            shiftDown;
        /// <summary>
        /// Exists only while the control has focus. OnLostFocus disposes it and sets it to null,
        /// and the code that moves the caret skips that step while it is null.
        /// </summary>
        private Caret
            caret;
        /// <summary>
        /// Press point of the left button in world coordinates; OnBulletMoving measures the drag
        /// distance from it.
        /// </summary>
        private Point
            mouseDownPoint;
        /// <summary>
        /// mouseDownItemIndex is -1 when the press hit no item, mouseDownCharPos is -1 unless the
        /// press landed in text, and mouseDownWhereHit keeps the HitTest zone code of the press.
        /// </summary>
        private int
            mouseDownCharPos,
            mouseDownItemIndex,
            mouseDownWhereHit;
        /// <summary>
        /// What these undo fields hold depends on UndoCommand: item indices, saved text, a saved
        /// check value, a level, an item count, removed items or per-item saved values. Each
        /// command that sets UndoCommand fills the fields its undo method reads.
        /// </summary>
        private int
            undoIndex1,
            undoIndex2;
        private string
            undoText1;
        private int
            undoValue,
            undoLevel,
            undoCount;
        private ItemArray
            undoItems;
        private int[]
            undoValues;
        private Rectangle
            currentRect;
        /// <summary>
        /// True once the content has changed; it is changed through SetDirty, so ContentChanged
        /// fires when it becomes true.
        /// </summary>
        private bool
            dirty;
        /// <summary>
        /// GDI font handle owned by this control. It is replaced in the Font setter, deleted in
        /// Dispose, and selected into a DC around each measurement and each paint.
        /// </summary>
        private IntPtr
            hFont = IntPtr.Zero;
        /// <summary>
        /// Child control that follows the pointer while a bullet is dragged. It captures the mouse,
        /// so the rest of the drag arrives through its own MouseMove and MouseUp handlers.
        /// </summary>
        private Bullet
            movingBullet;
        /// <summary>
        /// Index of the item being dragged, or -1 when no drag is in progress.
        /// </summary>
        private int
            movingItemIndex;
        /// <summary>
        /// Becomes true when a bullet drag passes the damper distance in OnBulletMoving, and false
        /// when the bullet is dropped.
        /// </summary>
        private bool
            mouseMoving;

        /// <summary>
        /// Same layout as the Win32 SIZE structure; it receives the extent of the whole string from
        /// GetTextExtentExPoint.
        /// </summary>
        public struct SIZE
        {
            public int cx;
            public int cy;
            public SIZE(int cx, int cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }
        /// <summary>
        /// Same layout as the Win32 RECT, with edges rather than width and height; ExtTextOut takes
        /// it by reference.
        /// </summary>
        [Serializable()]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(int left_, int top_, int right_, int bottom_)
            {
                Left = left_;
                Top = top_;
                Right = right_;
                Bottom = bottom_;
            }

            public RECT(Rectangle rec)
            {
                Left = rec.Left;
                Top = rec.Top;
                Right = rec.Right;
                Bottom = rec.Bottom;
            }

            /// <summary>
            /// Casting truncates toward zero, so fractional layout rectangles lose their fraction:
            /// a Right of 12.9 becomes 12.
            /// </summary>
            public RECT(RectangleF rec)
            {
                Left = (int)rec.Left;
                Top = (int)rec.Top;
                Right = (int)rec.Right;
                Bottom = (int)rec.Bottom;
            }

            /// <summary>
            /// Converts the edges back to a Rectangle, so its width is Right minus Left.
            /// </summary>
            public Rectangle ToRectangle()
            {
                return new Rectangle(Left, Top, Right - Left, Bottom - Top);
            }

            public int Width => Right - Left;

            public int Height => Bottom - Top;
        }

        /// <summary>
        /// The setter deletes any previous GDI handle, makes a new one from the font and then calls
        /// OnFontChanged directly, which remeasures lines, picks bullet sizes and lays everything
        /// out again. The value must not be null, since ToHfont is called on it.
        /// </summary>
        public override Font Font
        {
            get { return font; }
            set
            {
                font = value;
                if (hFont != IntPtr.Zero)
                {
                    DeleteObject(hFont);
                    hFont = IntPtr.Zero;
                }
                hFont = font.ToHfont();
                OnFontChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Setting it goes through SetCurrentItem, which ignores an invalid index; otherwise it
        /// puts the caret at the start of the item and clears any multi-selection.
        /// </summary>
        public int CurrentItem
        {
            get { return currentItem; }
            set { SetCurrentItem(value, 0, 0, false); }
        }

        /// <summary>
        /// Without a multi-selection this is just the current item. Otherwise it is every index
        /// between the two ends in ascending order: start 4 with range -2 gives 2, 3 and 4.
        /// Descendants beyond the range are not added.
        /// </summary>
        public int[] SelectedIndices
        {
            get
            {
                if (multiSelectRange == 0)
                    return new int[] { currentItem };
                var list = new List<int>();
                if (multiSelectRange < 0)
                {
                    for (int i = multiSelectStart + multiSelectRange; i <= multiSelectStart; i++)
                        list.Add(i);
                }
                else
                {
                    for (int i = multiSelectStart; i <= multiSelectStart + multiSelectRange; i++)
                        list.Add(i);
                }
                return list.ToArray();
            }
        }

        public int SelectionStart
        {
            get { return selectionStart; }
        }

        public int SelectionLength
        {
            get { return selectionLength; }
        }

        /// <summary>
        /// The length is cut back to what remains of the text, so in "hello" a selection at 3 of
        /// length 5 yields "lo". selectionStart itself must not pass the end of the text.
        /// </summary>
        public string SelectedText
        {
            get
            {
                string s = Items[currentItem].Text;
                int len = selectionStart + selectionLength < s.Length ? selectionLength : s.Length - selectionStart;
                return s.Substring(selectionStart, len);
            }
        }

        protected void OnContentChanged()
        {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnItemTextChanged(int itemIndex)
        {
            ItemTextChanged?.Invoke(this, new OutlineEventArgs(itemIndex));
        }

        /// <summary>
        /// Items is filled before Font is set so that the layout done by the Font setter has the
        /// first item to measure. The bullet width chosen there is in place before the moving
        /// bullet is built from it.
        /// </summary>
        public OutlineControl(NoteView parent)
        {
            MainForm.TimeTrace("Start OutlineControl Constructor");
            itemData = new List<ItemData>();
            MainForm.TimeTrace("OutlineControl created ItemControls");

            MainForm.TimeTrace("OutlineControl created measurementControl");
            BackColor = Color.White;
            AutoScroll = true;
            scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
            MainForm.TimeTrace("End OutlineControl InitializeComponent");
            InitializeComponent();
            UncheckedBitmap = Resources.uncheckedDT;
            CheckedBitmap = Resources.checkedDT;
            AttachBitmap = Resources.attachDT;
            LinkBitmap = Resources.link16;

            // Starting scroll size; the first Redraw replaces it with the laid-out size.
            AutoScrollMinSize = parent.Size;
            DoubleBuffered = true;
            // A note starts with one empty item at index 0. Many methods index Items[currentItem]
            // directly, so they expect the list not to be empty.
            Items = new ItemArray();
            Item item = new Item
            {
                Text = ""
            };
            Items.Add(item);
            currentItem = 0;
            selectionStart = 0;
            selectionLength = 0;
            dirty = false;
            UndoCommand = null;
            undoItems = new ItemArray();
            undoItems.Clear();
            MainForm.TimeTrace("Start OutlineControl DoLayout");
            // Read default font from registry
            Font savedFont = RegistryManager.ReadFont("Fonts", "OutlineFont", null);

            // Without a font saved in the registry, 10-point Arial is used.
            if (savedFont == null)
                Font = new Font("Arial", 10, FontStyle.Regular);
            else Font = savedFont;

            DoLayout();
            MainForm.TimeTrace("End OutlineControl DoLayout");

            // Built after the font is set, so it uses the bullet sizes ChooseBullets picked for
            // that font; it stays hidden until a drag starts.
            movingBullet = new Bullet(bulletWidth, bulletDiameter, bulletLineThickness, true)
            {
                Bounds = new Rectangle(0, 0, bulletWidth, bulletWidth)
            };
            movingBullet.Hide();
            movingItemIndex = -1;
            Controls.Add(movingBullet);
            movingBullet.MouseMove += new MouseEventHandler(this.movingBullet_MouseMove);
            movingBullet.MouseUp += new MouseEventHandler(this.movingBullet_MouseUp);
            mouseMoving = false;

            // Measure height of one line
            using (Graphics g = CreateGraphics())
            {
                SizeF size = MeasureString(g, "X", 1000);
                textHeight = (int)size.Height;
                fontHeight = textHeight;
                lineHeight = textHeight + lineSpacing;
                if (lineHeight < bulletWidth)
                    lineHeight = bulletWidth;
            }

            // Puts the selection at the start of item 0. No caret exists yet, so this only sets
            // state and invalidates.
            Select(0, 0, 0);
            MainForm.TimeTrace("End OutlineControl Constructor");
        }
        /// <summary>
        /// The bullet captures the mouse during a drag, so the release arrives here in the bullet's
        /// own coordinates. Adding its Left and Top gives the point in this control's page
        /// coordinates.
        /// </summary>
        private void movingBullet_MouseUp(object sender, MouseEventArgs e)
        {
            var p = new Point(e.X, e.Y);
            p.Offset(movingBullet.Left, movingBullet.Top);
            OnMovingBulletMoved(p);
        }

        /// <summary>
        /// Same conversion for pointer movement while dragging, handed to OnMovingBulletMoving.
        /// </summary>
        private void movingBullet_MouseMove(object sender, MouseEventArgs e)
        {
            var p = new Point(e.X, e.Y);
            p.Offset(movingBullet.Left, movingBullet.Top);
            OnMovingBulletMoving(p);
        }

        /// <summary>
        /// Picks the icon bitmaps and bulletWidth from the font height: 48 above 52 pixels, 32
        /// above 36, 24 above 28 and otherwise 16. The circle is two pixels narrower than its cell,
        /// so a font height of 40 gives 32-pixel icons and a 30-pixel circle.
        /// </summary>
        private void ChooseBullets(int fontHeight)
        {
            if (fontHeight > 52)
            {
                bulletWidth = 48;
                UncheckedBitmap = Resources.Unchecked48;
                CheckedBitmap = Resources.Checked48;
                AttachBitmap = Resources.Attach48;
                LinkBitmap = Resources.link48;
            }
            else if (fontHeight > 36)
            {
                UncheckedBitmap = Resources.Unchecked32;
                CheckedBitmap = Resources.Checked32;
                LinkBitmap = Resources.link32;
                AttachBitmap = Resources.Attach32;
                bulletWidth = 32;
            }
            else if (fontHeight > 28)
            {
                UncheckedBitmap = Resources.Unchecked24;
                CheckedBitmap = Resources.Checked24;
                LinkBitmap = Resources.link24;
                AttachBitmap = Resources.Attach24;
                bulletWidth = 24;
            }
            else
            {
                UncheckedBitmap = Resources.Unchecked16;
                CheckedBitmap = Resources.Checked16;
                LinkBitmap = Resources.link16;
                AttachBitmap = Resources.Attach161;
                bulletWidth = 16;
            }
            bulletDiameter = bulletWidth - 2;
        }
        /// <summary>
        /// The line height is computed before ChooseBullets runs, so its floor of bulletWidth uses
        /// the width from before this font change. The full Redraw is needed because every item's
        /// wrap and height depend on the font and the bullet size.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            // Measure height of one line
            using (Graphics g = CreateGraphics())
            {
                SizeF size = MeasureString(g, "X", 1000);
                textHeight = (int)size.Height;
                lineHeight = textHeight + lineSpacing;
                if (lineHeight < bulletWidth)
                    lineHeight = bulletWidth;
            }

            fontHeight = Font.Height;
            ChooseBullets(fontHeight);

            Redraw();

            // The caret is resized to the new font height and moved to the selection start.
            if (caret != null)
            {
                caret.Height = fontHeight;
                caret.Position = CharToPoint(currentItem, selectionStart);
                caret.Show();
            }
            base.OnFontChanged(e);
        }
        /// <summary>
        /// The caret is disposed on every focus loss, so here it is either rebuilt or, if it still
        /// exists, shown again.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            MainForm.Tracer.WriteLine("Got Focus");
            if (caret == null)
                ShowCaret();
            else
                caret.Show();
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Does nothing for an empty outline. The caret is one pixel wide and fontHeight tall, and
        /// it is placed at the selection start after the world point is converted to the scrolled
        /// page.
        /// </summary>
        private void ShowCaret()
        {
            if (Items.Count == 0)
                return;
            if (caret == null)
                caret = new Caret(this, 1, fontHeight);
            if (caret != null)
            {
                Point p = CharToPoint(currentItem, selectionStart);
                caret.Position = WorldToPage(p);
                caret.Show();
            }
        }
        /// <summary>
        /// Setting the caret to null tells Up, Down and the caret-moving code that there is nothing
        /// to move until focus returns.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            MainForm.Tracer.WriteLine("Lost Focus");
            if (caret != null)
                caret.Dispose();
            caret = null;
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Paste accepts either the private "ObveTro" item format or plain or Unicode text, so any
        /// of those three formats makes this true.
        /// </summary>
        public bool CanPaste
        {
            get
            {
                IDataObject dataObj = Clipboard.GetDataObject();

                if (dataObj == null)
                    return false;
                if (dataObj.GetDataPresent("ObveTro")
                    || dataObj.GetDataPresent(DataFormats.Text)
                    || dataObj.GetDataPresent(DataFormats.UnicodeText)
                    )
                    return true;
                return false;
            }
        }
        /// <summary>
        /// AutoScrollPosition reads back as negative offsets but is set with positive ones, hence
        /// the negation. Scrolled 100 pixels down, this asks for 100 minus lineHeight.
        /// </summary>
        private void ScrollLineUp()
        {
            Point p = AutoScrollPosition;
            int y = -p.Y;
            y -= lineHeight;
            AutoScrollPosition = new Point(0, y);
        }
        /// <summary>
        /// If the new top would leave less than a screen minus one line of content below it, the
        /// view jumps to ScrollToEnd instead. With content 1000 high, a 400-pixel client and
        /// 20-pixel lines, a top of 610 is kept, but 630 (370 below, less than 380) becomes the end
        /// position 620.
        /// </summary>
        private void ScrollLineDown()
        {
            Point p = AutoScrollPosition;
            int y = -p.Y;
            Size s = AutoScrollMinSize;
            y += lineHeight;
            if (s.Height - y < ClientSize.Height - lineHeight)
                ScrollToEnd();
            else
                AutoScrollPosition = new Point(0, y);
        }
        /// <summary>
        /// A page is the client height less one line, so one line of the previous view stays
        /// visible.
        /// </summary>
        public void ScrollPageUp()
        {
            Point p = AutoScrollPosition;
            int y = -p.Y;
            y -= ClientSize.Height - lineHeight;
            AutoScrollPosition = new Point(0, y);
        }
        /// <summary>
        /// Same end-of-content rule as ScrollLineDown, applied to a whole page step.
        /// </summary>
        public void ScrollPageDown()
        {
            Point p = AutoScrollPosition;
            int y = -p.Y;
            Size s = AutoScrollMinSize;
            y += ClientSize.Height - lineHeight;
            if (s.Height - y < ClientSize.Height - lineHeight)
                ScrollToEnd();
            else
                AutoScrollPosition = new Point(0, y);
        }
        public void GoToStartOfItem(int itemIndex)
        {
            Select(itemIndex, 0, 0);
        }
        /// <summary>
        /// A null or empty text puts the caret at 0, otherwise after the last character.
        /// </summary>
        public void GoToEndOfItem(int itemIndex)
        {
            string s = Items[itemIndex].Text;
            int pos = string.IsNullOrEmpty(s) ? 0 : s.Length;
            Select(itemIndex, pos, 0);
        }
        public void GoToStartOfNote()
        {
            GoToStartOfItem(0);
        }
        /// <summary>
        /// Uses the last laid-out item rather than the last one in Items, since hidden items cannot
        /// hold the caret; itemData must not be empty.
        /// </summary>
        public void GoToEndOfNote()
        {
            int itemIndex = itemData[itemData.Count - 1].itemIndex;
            GoToEndOfItem(itemIndex);
        }
        /// <summary>
        /// The top is set so that one line of blank space shows below the content: content 1000
        /// high in a 400-pixel client with 20-pixel lines gives a top of 620.
        /// </summary>
        public void ScrollToEnd()
        {
            AutoScrollPosition = new Point(0, AutoScrollMinSize.Height - (ClientSize.Height - lineHeight));
        }
        /// <summary>
        /// Works in world coordinates and only vertically. A point above the view becomes the top
        /// line, and a point lower than the client height less a line is brought up to sit one line
        /// above the bottom edge.
        /// </summary>
        public void ScrollIntoView(Point pt)
        {
            int top = -AutoScrollPosition.Y;
            if (pt.Y < top)
                AutoScrollPosition = new Point(0, pt.Y);
            else
           if (pt.Y - top > ClientRectangle.Height - lineHeight)
                AutoScrollPosition = new Point(0, pt.Y - ClientRectangle.Height + lineHeight);
        }
        /// <summary>
        /// Scrolling changes AutoScrollPosition, so the world point is turned into page coordinates
        /// only after the scroll; the caret is hidden while it moves.
        /// </summary>
        private void MoveCaretToChar(int itemIndex, int charIndex, bool scrollIntoView)
        {
            Point p = CharToPoint(itemIndex, charIndex);
            if (scrollIntoView)
                ScrollIntoView(p);
            p.X += AutoScrollPosition.X;
            p.Y += AutoScrollPosition.Y;
            if (caret != null)
            {
                caret.Hide();
                caret.Position = p;
                caret.Show();
            }
        }

        /// <summary>
        /// Clears any multi-selection and puts the caret at the selection start.
        /// </summary>
        public void Select(int itemIndex, int selectionStart, int selectionLength)
        {
            Select(itemIndex, selectionStart, selectionLength, -1, false);
        }
        /// <summary>
        /// A selectionStart of -1 means the end of the text and a selectionLength of -1 means the
        /// rest of it, so Select(i, 2, -1) on "abcdef" selects "cdef". A caretPosition of -1 puts
        /// the caret at the selection start. The item index is not checked here, and the whole
        /// control is invalidated so the old highlight is erased.
        /// </summary>
        public void Select(int itemIndex, int selectionStart, int selectionLength, int caretPosition, bool allowMultiSelect)
        {
            currentItem = itemIndex;
            string s = Items[itemIndex].Text;
            this.selectionStart = selectionStart == -1 ? s.Length : selectionStart;
            this.selectionLength = selectionLength == -1 ? s.Length - this.selectionStart : selectionLength;
            caretCharIndex = caretPosition == -1 ? this.selectionStart : caretPosition;
            if (!allowMultiSelect)
                ClearMultiSelect(false);
            Invalidate();
            MoveCaretToChar(itemIndex, caretPosition == -1 ? this.selectionStart : caretPosition, true);
        }
        /// <summary>
        /// Start -1 with range 0 is the no-multi-selection state that the other methods test for.
        /// </summary>
        public void ClearMultiSelect(bool redraw)
        {
            multiSelectStart = -1;
            multiSelectRange = 0;
            if (redraw)
                Invalidate();
        }

        /// <summary>
        /// Selects the run around pos of one class: punctuation, spaces, or word characters. A run
        /// that reaches the end keeps the default end of the last character.
        /// </summary>
        public void SelectWord(int itemIndex, int pos)
        {
            string s = Items[itemIndex].Text;
            if (string.IsNullOrEmpty(s))
                return;
            int start = 0;
            int end = s.Length - 1;
            // A position at or past the end is moved onto the last character, so double-clicking
            // after the text selects its final run.
            if (pos >= s.Length)
                pos = s.Length - 1;
            char ch = s[pos];
            // Punctuation run: the scan goes left and right while the characters stay punctuation,
            // so in "a,,b" position 1 selects ",,".
            if (char.IsPunctuation(ch))
            {
                if (pos == 0)
                    start = 0;
                else
                {
                    for (int i = pos - 1; i >= 0; i--)
                    {
                        ch = s[i];
                        if (!char.IsPunctuation(ch))
                        {
                            start = i + 1;
                            break;
                        }
                    }
                }

                for (int i = pos + 1; i < s.Length; i++)
                {
                    ch = s[i];
                    if (!char.IsPunctuation(ch))
                    {
                        end = i - 1;
                        break;
                    }
                }
            }
            else if (ch == ' ')
            {
                if (pos == 0)
                    start = 0;
                else
                {
                    for (int i = pos - 1; i >= 0; i--)
                    {
                        ch = s[i];
                        if (ch != ' ')
                        {
                            start = i + 1;
                            break;
                        }
                    }
                }

                for (int i = pos + 1; i < s.Length; i++)
                {
                    ch = s[i];
                    if (ch != ' ')
                    {
                        end = i - 1;
                        break;
                    }
                }
                // A lone space between words is not selected on its own; the word before it is
                // chosen instead. In "ab cd", position 2 gives start and end 2, so the call
                // repeats at 1 and selects "ab".
                if (start > 0 && start == end)
                {
                    SelectWord(itemIndex, pos - 1);
                    return;
                }
            }
            else
            {
                // Word run, bounded by punctuation or separators, which include the space: in
                // "foo, bar" position 1 selects "foo".
                if (pos == 0)
                    start = 0;
                else
                {
                    for (int i = pos - 1; i >= 0; i--)
                    {
                        ch = s[i];
                        if (char.IsPunctuation(ch) || char.IsSeparator(ch))
                        {
                            start = i + 1;
                            break;
                        }
                    }
                }

                for (int i = pos + 1; i < s.Length; i++)
                {
                    ch = s[i];
                    if (char.IsPunctuation(ch) || char.IsSeparator(ch))
                    {
                        end = i - 1;
                        break;
                    }
                }
            }

            // end is inclusive, hence the plus one.
            Select(itemIndex, start, end - start + 1);
        }

        /// <summary>
        /// Clears the multi-selection and keeps the caret where the selection started.
        /// </summary>
        public void SelectNone()
        {
            ClearMultiSelect(false);
            Select(currentItem, selectionStart, 0);
        }

        /// <summary>
        /// The two ends may come in either order. currentItem is not changed here, so callers that
        /// move the active end set it themselves.
        /// </summary>
        public void MultiSelect(int start, int end)
        {
            multiSelectStart = start;
            multiSelectRange = end - start;
            Invalidate();
        }

        /// <summary>
        /// Starts from the caret's page position, moves up by one text height and converts to world
        /// coordinates; HitTest then returns the item whose bottom is at or below that y. With
        /// Shift the multi-selection grows from its existing anchor, or from the current item when
        /// there is none. Select is called with multi-selection allowed so that the range survives,
        /// and the caret lands on the hit character or at the start of the item.
        /// </summary>
        public void Up()
        {
            if (caret != null)
            {
                Point p = caret.Position;
                p.Y -= textHeight;
                p.X -= AutoScrollPosition.X;
                p.Y -= AutoScrollPosition.Y;
                if (HitTest(p, out int itemIndex, out int whereHit, out int charIndex))
                {
                    if (shiftDown)
                    {
                        MultiSelect(multiSelectStart == -1 ? currentItem : multiSelectStart, itemIndex);
                        currentItem = itemIndex;
                    }
                    else
                        ClearMultiSelect(false);
                    if (whereHit == 4)
                        Select(itemIndex, charIndex, 0, charIndex, true);
                    else
                        Select(itemIndex, 0, 0, 0, true);
                }
            }
        }
        /// <summary>
        /// Mirrors Up, stepping down by lineHeight. Below the last item HitTest finds nothing, and
        /// the caret stays where it is.
        /// </summary>
        public void Down()
        {
            if (caret != null)
            {
                Point p = caret.Position;
                p.Y += lineHeight;
                p.X -= AutoScrollPosition.X;
                p.Y -= AutoScrollPosition.Y;
                if (HitTest(p, out int itemIndex, out int whereHit, out int charIndex))
                {
                    if (shiftDown)
                    {
                        MultiSelect(multiSelectStart == -1 ? currentItem : multiSelectStart, itemIndex);
                        currentItem = itemIndex;
                    }
                    else
                        ClearMultiSelect(false);
                    if (whereHit == 4)
                        Select(itemIndex, charIndex, 0, charIndex, true);
                    else
                        Select(itemIndex, 0, 0, 0, true);
                }
            }
        }

        /// <summary>
        /// With Shift the selection's end moves one to the right: in "abc" a selection at 1 of
        /// length 1 grows to length 2, and one more step (1 + 2 + 1 &gt; 3) moves the caret to the
        /// start of the next visible item and drops the selection. At the last visible item nothing
        /// happens.
        /// </summary>
        public void GoRight()
        {
            Item item = Items[currentItem];
            string s = item.Text;
            // At the end of the text (with Shift, the end of the selection) the caret moves to
            // the start of the next visible item.
            if (selectionStart + (shiftDown ? selectionLength : 0) + 1 > s.Length)
            {
                int next = GetNextVisible(currentItem);
                if (next >= 0)
                    Select(next, 0, 0);
                return;
            }
            if (shiftDown)
                Select(currentItem, selectionStart, selectionLength + 1);
            else
                Select(currentItem, selectionStart + 1, 0);
        }
        /// <summary>
        /// At the start of the item the caret goes to the end of the prior visible item. With Shift
        /// the start moves left and the length grows by one, so the right end stays put.
        /// </summary>
        public void GoLeft()
        {
            Item item = Items[currentItem];
            _ = item.Text;
            if (selectionStart == 0)
            {
                int next = GetPriorVisible(currentItem);
                if (next >= 0)
                    Select(next, -1, 0);
                return;
            }
            if (shiftDown)
                Select(currentItem, selectionStart - 1, selectionLength + 1);
            else
                Select(currentItem, selectionStart - 1, 0);
        }

        /// <summary>
        /// Lays everything out again for the current client size.
        /// </summary>
        private void DoLayout()
        {
            currentRect = ClientRectangle;
            Redraw();
        }
        /// <summary>
        /// Each field is truncated, so fractional positions and sizes round down.
        /// </summary>
        public static Rectangle ConvertRectangleF(RectangleF rectf)
        {
            return new Rectangle((int)rectf.Left, (int)rectf.Top, (int)rectf.Width, (int)rectf.Height);
        }
        /// <summary>
        /// When the new measured height equals the stored one, the item still wraps to the same
        /// height. Then only its stored width changes, and only the wider of its new and stored
        /// rectangles, moved to page coordinates, is repainted. Otherwise, or for an item that is
        /// not laid out, a full relayout runs, because the items below it move.
        /// </summary>
        public void RedrawItem(int itemIndex)
        {
            int index = FindItemData(itemIndex);
            if (index >= 0)
            {
                ItemData id = itemData[index];
                SizeF size = MeasureItem(itemIndex);
                if (size.Height == id.rect.Height)
                {
                    id.rect = new RectangleF(id.rect.X, id.rect.Y, size.Width, size.Height);
                    var rec = size.Width > itemData[index].rect.Width ? id.rect : itemData[index].rect;
                    itemData[index] = id;
                    var r = ConvertRectangleF(rec);
                    r = WorldToPage(r);
                    Invalidate(r);
                    return;
                }
            }
            Redraw(itemIndex);
        }

        public void Redraw()
        {
            Redraw(0);
        }
        /// <summary>
        /// Lays out all items from index 0; fromItem does not limit the work. Hiding works as a
        /// running flag: after a closed item, or a checked one while HideChecked is set, every
        /// following item deeper than it is skipped until one at its level or above appears. With
        /// levels 1 (closed), 2, 3, 1, only the first and last items are laid out. A checked item
        /// is hidden itself, not only its children.
        /// </summary>
        public void Redraw(int fromItem)
        {
            if (Items == null)
                return;
            if (Items.Count < 1)
                return;

            itemData.Clear();
            float y = 0;
            bool hiding = false;
            int hidingLevel = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                Item item = Items[i];
                if (hiding && item.Level > hidingLevel)
                    continue;
                if (HideChecked && item.Check)
                {
                    hidingLevel = item.Level;
                    hiding = true;
                    continue;
                }
                var id = new ItemData
                {
                    itemIndex = i
                };
                SizeF size = MeasureItem(i);
                id.rect = new RectangleF(leftMargin, y, size.Width, size.Height);
                // Items are stacked top to bottom with lineSpacing pixels between them, and the
                // spacing after the last one is taken off below.
                y = id.rect.Bottom;
                y += lineSpacing;
                itemData.Add(id);
                if (item.Open)
                    hiding = false;
                else
                {
                    hiding = true;
                    hidingLevel = item.Level;
                }
            }
            y -= lineSpacing;
            virtualHeight = (int)y;
            // The scroll size follows the layout so that the scroll bar matches the visible items.
            AutoScrollMinSize = new Size(ClientSize.Width, virtualHeight);
            Invalidate();
            MainForm.TimeTrace("OutlineControl end OnRedraw");
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Both modifiers are latched before dispatching, since GoRight, GoLeft, Up and Down
            // read shiftDown.
            shiftDown = e.Shift;
            ctrlDown = e.Control;
            switch (e.KeyCode)
            {
                case Keys.Up:
                    Up();
                    break;
                case Keys.Down:
                    Down();
                    break;
                case Keys.Right:
                    GoRight();
                    break;
                case Keys.Left:
                    GoLeft();
                    break;
                // Shift+Delete cuts and Ctrl+Delete removes the selected items; plain Delete sends
                // character 127 to DoTyping, which deletes the character after the caret.
                case Keys.Delete:
                    if (e.Shift)
                        Cut();
                    else if (e.Control)
                        Delete();
                    else
                        DoTyping((char)127);
                    break;
                // Shift+Insert pastes and Ctrl+Insert copies.
                case Keys.Insert:
                    if (e.Shift)
                        Paste();
                    else if (e.Control)
                        Copy();
                    break;
                // Under X, Shift+Tab types no character for OnKeyPress, and Tab's character is
                // lost when the keys come faster than they are handled, so both act here and
                // their key press is suppressed.
                case Keys.Tab:
                    // Shift+Tab moves the item left and Tab moves it right; Ctrl+Tab does neither,
                    // but its key press is still suppressed.
                    if (e.Shift)
                        PromoteItem(currentItem);
                    else if (!e.Control)
                        DemoteItem(currentItem);
                    e.SuppressKeyPress = true;
                    break;
                default:
                    break;
            }
            // Raises KeyDown, which NoteView handles for F3.
            base.OnKeyDown(e);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            shiftDown = e.Shift;
            ctrlDown = e.Control;
            // Paging and Home/End act on key release, so holding the key down gives one action
            // rather than one per auto-repeat.
            switch (e.KeyCode)
            {
                case Keys.PageUp:
                    ScrollPageUp();
                    break;
                case Keys.PageDown:
                    ScrollPageDown();
                    break;
                case Keys.Home:
                    // Ctrl+Home and Ctrl+End go to the start of the first item or to the end of
                    // the last visible one; without Ctrl they stay within the current item.
                    if (ctrlDown)
                        GoToStartOfNote();
                    else
                        GoToStartOfItem(currentItem);
                    break;
                case Keys.End:
                    if (ctrlDown)
                        GoToEndOfNote();
                    else
                        GoToEndOfItem(currentItem);
                    break;
            }
            base.OnKeyUp(e);
        }
        /// <summary>
        /// Marking these keys as input keys makes WinForms deliver them to OnKeyDown instead of
        /// using them to move focus between controls.
        /// </summary>
        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Tab:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                    e.IsInputKey = true;
                    break;
                default:
                    base.OnPreviewKeyDown(e);
                    break;
            }
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // With exactly Control held, KeyChar is a control code from 1 to 26, and adding 64
            // gives the letter's character code, which equals its Keys value: Ctrl+C arrives as 3,
            // and 3 + 64 = 67 = Keys.C. Other modifier combinations go to the other branch.
            bool ctrlOnly = ModifierKeys == Keys.Control;
            if (ctrlOnly)
            {
                int intKey = e.KeyChar + 64;
                switch (intKey)
                {
                    case (int)Keys.U: // CTRL-U
                        ScrollPageUp();
                        break;
                    case (int)Keys.D: // CTRL-D
                        ScrollPageDown();
                        break;
                    case (int)Keys.N: // CTRL-N
                        NewItem(CurrentItem);
                        break;
                    case (int)Keys.C: // CTRL-C
                        Copy();
                        break;
                    case (int)Keys.V: // CTRL-V
                        Paste();
                        break;
                    case (int)Keys.X: // CTRL-X
                        Cut();
                        break;
                    case (int)Keys.O: // CTRL-O
                        OpenItem(CurrentItem);
                        break;
                    case (int)Keys.Y: // CTRL-Y
                        SetCheck(CurrentItem);
                        break;
                    case (int)Keys.K: // CTRL-K
                        ShowCheckbox(CurrentItem);
                        break;
                    case (int)Keys.Z: // CTRL-Z
                        OnUndo();
                        break;
                    case (int)Keys.J: // CTRL-J
                        OnAttachment();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (e.KeyChar)
                {
                    // Backspace at the very start of an item, with nothing selected, joins the
                    // item to the prior visible one; otherwise it edits the text.
                    case (char)Keys.Back:
                        if (selectionStart == 0 && selectionLength == 0)
                        {
                            JoinItem(currentItem);
                            return;
                        }
                        else
                            DoTyping(e.KeyChar);
                        break;
                    // Enter splits the item at selectionStart. This case and the join return
                    // without calling base.OnKeyPress.
                    case (char)Keys.Enter:
                        SplitItem(currentItem, selectionStart);
                        return;
                    // Control characters such as Escape are not text.
                    default:
                        if (!char.IsControl(e.KeyChar))
                            DoTyping(e.KeyChar);
                        break;
                }
            }

            base.OnKeyPress(e);
        }

        /// <summary>
        /// Inserts an empty item after index, where GetInsertionIndex and GetInsertionLevel place
        /// it: as the first child of an open parent, after the whole subtree of a closed one, or
        /// otherwise as the next sibling. Colours and other properties come from the item at index,
        /// while the text, attachment and check are cleared. Returns the new index, or -1 for an
        /// invalid index.
        /// </summary>
        public int NewItem(int index)
        {
            if (!ValidIndex(index))
                return -1;
            UndoCommand = "New";
            int ins = GetInsertionIndex(index);
            int level = GetInsertionLevel(index);
            var newItem = new Item();
            newItem.CopyProperties(Items[index]);
            newItem.Text = "";
            newItem.Attach = null;
            newItem.Level = level;
            newItem.Check = false;
            Items.Insert(ins, newItem);
            SetDirty(true);
            SetCurrentItem(ins, -1, 0, false);
            Redraw();
            // The undo record is written after the insert: undoIndex1 is where the caret returns
            // to, and undoIndex2 is the item to remove.
            undoIndex1 = index;
            undoIndex2 = ins;
            return ins;
        }
        /// <summary>
        /// Removing the inserted item restores all later indices; the caret then returns to the end
        /// of the item the new one was created from.
        /// </summary>
        private bool UndoNewItem()
        {
            Items.RemoveAt(undoIndex2);
            SetDirty(true);
            SetCurrentItem(undoIndex1, -1, 0, false);
            return true;
        }
        /// <summary>
        /// Asks for confirmation first. The command name is copied because Undo clears UndoCommand
        /// before returning.
        /// </summary>
        public void OnUndo()
        {
            if (UndoCommand == null)
            {
                MessageBox.Show("Nothing to undo", "ObveTro");
                return;
            }
            DialogResult result = MessageBox.Show("Really undo " + UndoCommand + "?", "ObveTro",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            if (result != DialogResult.OK)
                return;
            string command = UndoCommand;
            if (!Undo())
                MessageBox.Show("Can't undo " + command, "ObveTro");
        }

        /// <summary>
        /// Text from position onward moves into a new item inserted after this one. A level-0
        /// heading gets a level-1 item, an open parent gets a first child one level deeper, a
        /// closed parent gets an item after its whole subtree, and any other item gets one right
        /// after it at the level CopyProperties gives it. Splitting "Hello world" at 5 leaves
        /// "Hello" and puts " world" in the new item; a position at or past the end makes the new
        /// item empty.
        /// </summary>
        public int SplitItem(int index, int position)
        {
            if (!ValidIndex(index))
                return -1;
            ClearUndo();
            UndoCommand = "Split";
            undoIndex1 = index;
            undoText1 = Items[index].Text;
            Item thisItem = Items[index];
            int ins = index + 1;
            var newItem = new Item();
            newItem.CopyProperties(Items[index]);
            newItem.Check = false;
            if (position < thisItem.Text.Length)
            {
                newItem.Text = Items[index].Text.Substring(position);
                thisItem.Text = thisItem.Text.Substring(0, position);
            }
            else
                newItem.Text = "";
            if (thisItem.Level == 0)
            {
                newItem.Level = 1;
            }
            else if (Items.IsParent(index))
            {
                if (thisItem.Open)
                    newItem.Level = thisItem.Level + 1;
                else
                {
                    int last = Items.LastChild(index);
                    ins = last + 1;
                }
            }
            Items.Insert(ins, newItem);
            SetDirty(true);
            // The text of the split item changed; for the first line that renames the note.
            OnItemTextChanged(index);
            Redraw();
            // The caret stays where the split was: at the start of the new item.
            SetCurrentItem(ins, 0, 0, true);
            undoIndex2 = ins;
            return ins;
        }
        /// <summary>
        /// Restores the original text and removes the inserted item; Undo's relayout follows.
        /// </summary>
        private bool UndoSplit()
        {
            Items[undoIndex1].Text = undoText1;
            Items.RemoveAt(undoIndex2);
            return true;
        }
        /// <summary>
        /// Appends this item's text to the prior visible item and removes this one, leaving the
        /// caret at the join point: "ab" and "cd" become "abcd" with the caret at 2. The heading,
        /// items with children and items with no visible item above are left alone. The prior
        /// visible item may be more than one index back when hidden items lie between, and those
        /// stay in place.
        /// </summary>
        public void JoinItem(int index)
        {
            if (!ValidIndex(index))
                return;
            if (index == 0)
                return;
            if (Items.IsParent(index))
                return;
            int prior = GetPriorVisible(index);
            if (prior < 0)
                return;
            ClearUndo();
            UndoCommand = "Join";
            undoIndex1 = index;
            undoIndex2 = prior;
            undoText1 = Items[prior].Text;
            int pos = Items[prior].Text.Length;
            Items[prior].Text += Items[index].Text;
            undoItems = MoveItemsToList(index, 1);
            SetDirty(true);
            OnItemTextChanged(prior);
            Redraw(prior);
            SetCurrentItem(prior, pos, 0, false);
            ScrollIntoView(prior, -1, -1);
        }
        /// <summary>
        /// Puts back the earlier text of the item that was joined into and reinserts the removed
        /// item at its old index.
        /// </summary>
        public bool UndoJoin()
        {
            Items[undoIndex2].Text = undoText1;
            Items.Insert(undoIndex1, undoItems[0]);
            SetCurrentItem(undoIndex1, 0, 0, false);
            return true;
        }
        /// <summary>
        /// An invalid index changes nothing and returns false; with redraw set, the outline is laid
        /// out again after selecting.
        /// </summary>
        public bool SetCurrentItem(int item, int start, int length, bool redraw)
        {
            if (!ValidIndex(item))
                return false;
            Select(item, start, length);
            if (redraw)
                Redraw();
            return true;
        }
        /// <summary>
        /// Used for both typing and text insertion: the saved text is what the item held before the
        /// first keystroke of the run or before the insertion.
        /// </summary>
        private bool UndoTyping()
        {
            Items[undoIndex1].Text = undoText1;
            return true;
        }
        /// <summary>
        /// A click on a bullet toggles the item open or closed.
        /// </summary>
        public void OnButtonClick(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return;
            OpenItem(itemIndex);
        }

        /// <summary>
        /// The heading and items without children cannot be opened or closed.
        /// </summary>
        public bool CanOpen(int itemIndex)
        {
            if (itemIndex == 0)
                return false;
            if (!ValidIndex(itemIndex))
                return false;
            return Items.IsParent(itemIndex);
        }
        public bool CanShowCheck(int itemIndex)
        {
            if (itemIndex == 0)
                return false;
            if (!ValidIndex(itemIndex))
                return false;
            return true;
        }
        public bool CanAttach(int itemIndex)
        {
            if (itemIndex == 0)
                return false;
            if (!ValidIndex(itemIndex))
                return false;
            return true;
        }
        /// <summary>
        /// Only parents toggle, and a relayout follows because their children appear or disappear.
        /// </summary>
        public void OpenItem(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return;
            if (Items.IsParent(itemIndex))
            {
                Item item = Items[itemIndex];
                item.Open = !item.Open;
                SetDirty(true);
                Redraw(itemIndex);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            MainForm.Tracer.WriteLine("Outline Resize: width " + Size.Width + " Height = " + Size.Height);
            // The scroll width leaves room for the vertical scroll bar. Relayout runs only when
            // the size really changed, since wrapping depends on the width.
            AutoScrollMinSize = new Size(Width - scrollBarWidth, virtualHeight);
            if (currentSize == this.Size)
                return;
            Redraw();
            currentSize = this.Size;
        }
        /// <summary>
        /// An item can move right only when the item just above it is at its level or deeper, so
        /// that it can become that item's child or sibling. Levels 1, 1 let the second item go to
        /// 2, but levels 1, 2 do not let the second go to 3.
        /// </summary>
        public bool CanDemote(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return false;
            if (itemIndex < 1)
                return false;
            int prior = Items[itemIndex - 1].Level;
            if (prior < Items[itemIndex].Level)
                return false;
            return true;
        }
        /// <summary>
        /// Moves the item and its whole subtree one level right. When the item above was a sibling
        /// it becomes the parent, and it is opened so that the moved item stays in view.
        /// </summary>
        public void DemoteItem(int itemIndex)
        {
            if (!CanDemote(itemIndex))
                return;
            try
            {
                int prior = Items[itemIndex - 1].Level;
                if (prior == Items[itemIndex].Level)
                    Items[itemIndex - 1].Open = true;
                // The end of the subtree is found before the level changes, because LastChild
                // depends on levels.
                int last = Items.LastChild(itemIndex);
                Items[itemIndex].Level += 1;
                // If the new parent is checked while checked items are hidden, the user is asked
                // first. Cancelling reverts the single level change made so far, before the
                // subtree has been touched.
                if (HideChecked)
                {
                    int p = Items.GetParent(itemIndex);
                    if (p > 0 && Items[p].Check
                        && DialogResult.OK != MessageBox.Show("This item will be hidden by a checked item", "ObveTro",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
                    {
                        Items[itemIndex].Level -= 1;
                        return;
                    }
                }
                if (last > itemIndex)
                {
                    for (int i = itemIndex + 1; i <= last; i++)
                        Items[i].Level += 1;
                }
                ClearUndo();
                UndoCommand = "Move Right";
                undoIndex1 = itemIndex;
                undoIndex2 = last;
                Redraw();
                // When the item has ended up hidden, the caret moves to the nearest visible item
                // above it.
                if (!IsVisible(itemIndex))
                {
                    int v = GetPriorVisible(itemIndex);
                    SetCurrentItem(v, -1, 0, false);
                }
                else
                    Select(itemIndex, -1, 0);
                SetDirty(true);
            }
            catch (Exception)
            { MessageBox.Show("Unable to move right.", "ObveTro"); }
        }
        /// <summary>
        /// Steps the recorded range back one level; this relies on no items having been inserted or
        /// removed since.
        /// </summary>
        public bool UndoDemote()
        {
            for (int i = undoIndex1; i <= undoIndex2; i++)
                Items[i].Level -= 1;
            return true;
        }
        /// <summary>
        /// Items below index 2 and items at level 1 cannot move left, so promotion never takes an
        /// item to level 0.
        /// </summary>
        public bool CanPromote(int itemIndex)
        {
            if (itemIndex < 2)
                return false;
            if (!ValidIndex(itemIndex))
                return false;
            int level = Items[itemIndex].Level;
            if (level < 2)
                return false;
            return true;
        }
        /// <summary>
        /// Moves the item and its subtree one level left, and an item without children is marked
        /// open. Failures show a message and are rethrown.
        /// </summary>
        public void PromoteItem(int itemIndex)
        {
            if (!CanPromote(itemIndex))
                return;
            try
            {
                int priorLevel = Items[itemIndex - 1].Level;
                int level = Items[itemIndex].Level;
                int last = Items.LastChild(itemIndex);
                if (last == itemIndex)
                    Items[itemIndex].Open = true;
                ClearUndo();
                UndoCommand = "Move Left";
                undoIndex1 = itemIndex;
                undoIndex2 = last;
                for (int i = itemIndex; i <= last; i++)
                    Items[i].Level -= 1;
                Redraw();
                Select(itemIndex, -1, 0);
                SetDirty(true);
            }
            catch (Exception ex)
            { MessageBox.Show("Unable to move left.", "ObveTro"); throw ex; }
        }
        /// <summary>
        /// Moves the recorded range back one level deeper.
        /// </summary>
        public bool UndoPromote()
        {
            for (int i = undoIndex1; i <= undoIndex2; i++)
                Items[i].Level += 1;
            return true;
        }
        /// <summary>
        /// True only for items in the last layout, so it answers for the state at the last Redraw.
        /// </summary>
        public bool IsVisible(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return false;
            return -1 < FindItemData(itemIndex);
        }
        /// <summary>
        /// Returns the next laid-out item after this one, or -1 at the end or when this item is not
        /// laid out; GetPriorVisible mirrors it.
        /// </summary>
        public int GetNextVisible(int itemIndex)
        {
            int dataIndex = FindItemData(itemIndex);

            if (dataIndex < 0)
                return -1;
            if (dataIndex >= itemData.Count - 1)
                return -1;
            return itemData[dataIndex + 1].itemIndex;
        }
        public int GetPriorVisible(int itemIndex)
        {
            int dataIndex = FindItemData(itemIndex);

            if (dataIndex < 0)
                return -1;
            if (dataIndex == 0)
                return -1;
            return itemData[dataIndex - 1].itemIndex;
        }
        /// <summary>
        /// The heading has no attachment. An existing link is opened instead of showing the dialog.
        /// Otherwise the dialog edits the existing attachment or a new one, and a result with
        /// neither buffer removes the attachment. Undo is cleared because this change is not
        /// undoable.
        /// </summary>
        public void OnAttachment()
        {
            int selectedIndex = currentItem;
            if (!ValidIndex(selectedIndex))
                return;
            if (selectedIndex < 1)
                return;
            ClearUndo();
            Item item = Items[selectedIndex];
            Attachment at;
            if (item.Attach != null)
            {
                if (item.Attach.type == AttachmentType.Link)
                {
                    ActivateLink();
                    return;
                }
                else
                    at = item.Attach;
            }
            else
                at = new Attachment();

            using (var dlg = new AttachDlg(at))
            {
                dlg.ShowDialog();
                at = dlg.Attachment;
                if (at == null)
                    item.Attach = null;
                else if (at.pwiBuffer == null && at.rtfBuffer == null)
                    item.Attach = null;
                else
                    item.Attach = at;
                // The control stays dirty if it already was, and it becomes dirty when the dialog
                // reports a change.
                Dirty = Dirty || dlg.Dirty;
            }
            Redraw();
        }
        /// <summary>
        /// Opens the link of the current item. If starting the path fails, it tries again with an
        /// http scheme in front, so a bare host name still opens.
        /// </summary>
        public void ActivateLink()
        {
            int selectedIndex = currentItem;
            if (!ValidIndex(selectedIndex))
                return;
            if (selectedIndex < 1)
                return;
            Item item = Items[selectedIndex];
            if (item.Attach != null && item.Attach.type == AttachmentType.Link)
            {
                if (string.IsNullOrEmpty(item.Attach.path))
                {
                    MessageBox.Show("Please create a valid link");
                    return;
                }
                try
                {
                    Process.Start(item.Attach.path);
                }
                catch
                {
                    try
                    {
                        var psi = new ProcessStartInfo("http://" + item.Attach.path);
                        Process.Start(psi);
                    }
                    catch
                    {
                        MessageBox.Show("Unable to activate link: " + item.Attach.path);
                    }
                }
            }
        }

        public bool CanCheck(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return false;
            return Items[itemIndex].ShowCheck;
        }
        public void OnCheckbox(int itemIndex)
        {
            SetCheck(itemIndex);
        }
        public void OnAttachment(int itemIndex, int controlIndex)
        {
            if (!ValidIndex(itemIndex))
                return;
            SetCurrentItem(itemIndex, 0, 0, false);
            OnAttachment();
        }
        /// <summary>
        /// Toggles the check mark and saves the old value as 1 or 0. With checked items hidden the
        /// item can disappear, so the whole outline is laid out again; otherwise repainting the
        /// item is enough.
        /// </summary>
        public void SetCheck(int itemIndex)
        {
            if (!ValidIndex(itemIndex))
                return;
            ClearUndo();
            UndoCommand = "Check";
            undoIndex1 = itemIndex;
            undoValue = Items[itemIndex].Check ? 1 : 0;
            Items[itemIndex].Check = !Items[itemIndex].Check;
            SetDirty(true);
            if (HideChecked)
                Redraw(itemIndex);
            else
                RedrawItem(itemIndex);
        }
        private bool UndoCheckbox()
        {
            Items[undoIndex1].Check = undoValue == 0 ? false : true;
            return true;
        }
        /// <summary>
        /// toX and toY are the pointer's page coordinates. The drag starts only once the pointer
        /// has moved at least half a bullet diameter from the press on either axis: with a 14-pixel
        /// circle a move of 6 right and 6 down is ignored, but 7 in either direction starts it. The
        /// bullet is drawn in the item's colour, centred on the pointer, and captures the mouse.
        /// </summary>
        public void OnBulletMoving(int toX, int toY)
        {
            MainForm.Tracer.WriteLine("OutlineControl.OnBulletMoving");
            // Don't allow bullets to move if there is no selection
            if (mouseDownItemIndex < 0)
                return;
            if (!mouseMoving)
            {
                // prevent drag from starting unless we move some distance in some direction
                int damper = bulletDiameter / 2;
                // The pointer is in page coordinates, where it was pressed in world coordinates.
                Point to = PageToWorld(toX, toY);
                int deltaX = mouseDownPoint.X - to.X;
                if (deltaX < 0)
                    deltaX = -deltaX;
                int deltaY = mouseDownPoint.Y - to.Y;
                if (deltaY < 0)
                    deltaY = -deltaY;
                if (deltaX < damper && deltaY < damper)
                {
                    MainForm.Tracer.WriteLine("OutlineControl.OnBulletMoving - removed by damper");
                    return;
                }
                movingBullet.Draw(Items[mouseDownItemIndex].BulletColor, BulletType.Simple);
                movingBullet.Invalidate();
            }
            toX -= bulletWidth / 2;
            toY -= bulletWidth / 2;
            movingBullet.Location = new Point(toX, toY);
            movingBullet.Show();
            movingBullet.BringToFront();
            movingBullet.Capture = true;
            mouseMoving = true;
            movingItemIndex = mouseDownItemIndex;
            MainForm.Tracer.WriteLine("OutlineControl.OnBulletMoving - moving bullet shown");
        }
        /// <summary>
        /// p is in page coordinates. A drop on another item moves the dragged item there; an
        /// invalid index on either side cancels the drag.
        /// </summary>
        public void OnMovingBulletMoved(Point p)
        {
            MainForm.Tracer.WriteLine("OutlineControl.OnMovingBulletMoved");
            mouseMoving = false;
            movingBullet.Hide();
            Point p1 = PageToWorld(p);
            if (HitTest(p1, out int itemIndex, out _, out _))
            {
                if (!ValidIndex(itemIndex) || !ValidIndex(movingItemIndex))
                {
                    movingItemIndex = -1;
                    return;
                }
            }
            // A drop on no item (below the last one) moves nothing.
            else
                itemIndex = movingItemIndex;
            mouseMoving = false;
            if (movingItemIndex != itemIndex)
                MoveItem(movingItemIndex, itemIndex);
            movingItemIndex = -1;
        }
        /// <summary>
        /// Keeps the bullet centred under the pointer while the drag is active.
        /// </summary>
        public void OnMovingBulletMoving(Point pt)
        {
            MainForm.Tracer.WriteLine("OutlineControl.OnMovingBulletMoving");
            if (!mouseMoving)
                return;
            pt.X -= bulletWidth / 2;
            pt.Y -= bulletWidth / 2;
            movingBullet.Location = pt;
            movingBullet.Show();
            movingBullet.BringToFront();
            movingBullet.Invalidate();
        }

        /// <summary>
        /// Moves an item with its subtree to the place GetInsertionIndex gives after toIndex,
        /// shifting all their levels by the same amount so that the top lands on GetInsertionLevel.
        /// A target inside the moved group is refused. The insertion index is computed before the
        /// group is removed, so when the group came from above it drops by the group's size: moving
        /// a two-item group from index 2 after a leaf at 6 computes 7 and inserts at 5.
        /// </summary>
        public void MoveItem(int fromIndex, int toIndex)
        {
            if (!ValidIndex(fromIndex))
                return;
            if (!ValidIndex(toIndex))
                return;
            if (Items.IsChildOf(toIndex, fromIndex))
            {
                MessageBox.Show("Can't move an item to a child of itself");
                return;
            }
            var fromItem = Items[fromIndex];
            var toItem = Items[toIndex];
            int fromLevel = fromItem.Level;
            ClearUndo();
            UndoCommand = "Move";
            undoLevel = fromLevel;
            undoIndex1 = fromIndex;
            int insIndex = GetInsertionIndex(toIndex);
            int insLevel = GetInsertionLevel(toIndex);
            int adjust = insLevel - fromLevel;
            var list = MoveGroupToList(fromIndex);
            undoCount = list.Count;
            if (adjust != 0)
            {
                foreach (Item item in list)
                    item.Level += adjust;
            }
            if (fromIndex < insIndex)
                insIndex -= list.Count;
            undoIndex2 = insIndex;
            Items.InsertRange(insIndex, list);
            SetDirty(true);
            SetCurrentItem(insIndex, -1, 0, true);
        }
        /// <summary>
        /// Takes the group out of its new place, restores its original level and reinserts it at
        /// the old index. This works in both directions because removing the group puts every other
        /// item back at its old position.
        /// </summary>
        private bool UndoMove()
        {
            int i = undoIndex1;
            int j = undoIndex2;
            int adjust = undoLevel - Items[j].Level;
            ItemArray list = MoveItemsToList(j, undoCount);
            if (adjust != 0)
            {
                foreach (Item item in list)
                    item.Level += adjust;
            }
            Items.InsertRange(i, list);
            CurrentItem = i;
            return true;
        }

        /// <summary>
        /// Leaves a single empty heading in the default colours, with the caret at its start.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            var newItem = new Item
            {
                Text = "",
                BulletColor = NoteView.DefaultBulletColor,
                TextColor = NoteView.DefaultTextColor,
                BackColor = NoteView.DefaultBackgroundColor
            };
            Items.Add(newItem);
            SetCurrentItem(0, -1, 0, false);
            Redraw();
            ShowCaret();
        }

        /// <summary>
        /// The null check is needed because UndoDeleteAllChecked sets undoItems to null.
        /// </summary>
        public void ClearUndo()
        {
            UndoCommand = null;
            if (undoItems != null)
                undoItems.Clear();
        }

        /// <summary>
        /// Only one level is kept. After any undo UndoCommand is null, the content counts as
        /// changed and everything is laid out again. An unknown command returns false but still
        /// clears the record.
        /// </summary>
        public bool Undo()
        {
            if (UndoCommand == null)
                return false;
            bool success = false;
            switch (UndoCommand)
            {
                case "Move":
                    success = UndoMove();
                    break;
                case "Move Right":
                    success = UndoDemote();
                    break;
                case "Move Left":
                    success = UndoPromote();
                    break;
                case "Split":
                    success = UndoSplit();
                    break;
                case "Join":
                    success = UndoJoin();
                    break;
                case "typing":
                case "text insertion":
                    success = UndoTyping();
                    break;
                case "New":
                    success = UndoNewItem();
                    break;
                case "Delete":
                    success = UndoDelete();
                    break;
                case "Show Checkbox":
                    success = UndoShowCheck();
                    break;
                case "Check":
                    success = UndoCheckbox();
                    break;
                case "text color":
                    success = UndoSetTextColor();
                    break;
                case "bullet color":
                    success = UndoSetBulletColor();
                    break;
                case "background color":
                    success = UndoSetBackgroundColor();
                    break;
                case "Paste":
                    success = UndoPaste();
                    break;
                case "Cut":
                    success = UndoCut();
                    break;
                case "Checkboxes":
                    success = UndoCheckboxForAll();
                    break;
                case "Open / Close All":
                    success = UndoOpenAll();
                    break;
                case "Uncheck All":
                    success = UndoUncheckAll();
                    break;
                case "Delete All Checked":
                    success = UndoDeleteAllChecked();
                    break;
                case "Capitalize":
                    success = UndoCapitalize();
                    break;
                default: break;
            }
            UndoCommand = null;
            SetDirty(true);
            Redraw();
            return success;
        }
        /// <summary>
        /// Where a new or moved item goes after afterIndex: index 1 after the heading, directly
        /// after an open parent so that it becomes its first child, after the last descendant of a
        /// closed parent, or otherwise right after the item. An invalid index gives -1.
        /// </summary>
        private int GetInsertionIndex(int afterIndex)
        {
            if (!ValidIndex(afterIndex))
                return -1;
            if (afterIndex == 0)
                return 1;
            var item = Items[afterIndex];
            int retVal = -1;
            if (Items.IsParent(afterIndex))
            {
                if (item.Open)
                    retVal = afterIndex + 1;
                else
                    retVal = Items.LastChild(afterIndex) + 1;
            }
            else
            {
                retVal = afterIndex + 1;
            }

            if (retVal < 0)
                retVal = Items.Count;
            return retVal;
        }
        /// <summary>
        /// Level that matches GetInsertionIndex: 1 after the heading, one deeper after an open
        /// parent, and otherwise the same level.
        /// </summary>
        private int GetInsertionLevel(int afterIndex)
        {
            if (!ValidIndex(afterIndex))
                return -1;
            if (afterIndex == 0)
                return 1;
            var item = Items[afterIndex];
            int level = item.Level;
            if (Items.IsParent(afterIndex) && item.Open)
                level++;
            return level;
        }
        /// <summary>
        /// Removes the item and all its descendants and returns them in order. The end is found
        /// before anything is removed, and each pass takes Items[index] because each removal shifts
        /// the next item into that slot.
        /// </summary>
        private ItemArray MoveGroupToList(int index)
        {
            if (!ValidIndex(index))
                return null;

            var list = new ItemArray();
            int last = Items.LastChild(index);
            list.Capacity = last - index + 1;
            for (int i = index; i <= last; i++)
            {
                list.Add(Items[index]);
                Items.RemoveAt(index);
            }
            return list;
        }
        /// <summary>
        /// Removes count items starting at index; a count of 0 returns an empty list, and an
        /// invalid index returns null.
        /// </summary>
        private ItemArray MoveItemsToList(int index, int count)
        {
            if (!ValidIndex(index))
                return null;

            var list = new ItemArray();
            if (count == 0)
                return list;
            list.Capacity = count;
            while (count-- > 0)
            {
                list.Add(Items[index]);
                Items.RemoveAt(index);
            }
            return list;
        }
        /// <summary>
        /// Removes the listed items by reference, last first.
        /// </summary>
        private ItemArray MoveSelectedItemsToList()
        {
            var list = ListSelected(true);

            for (int i = list.Count - 1; i >= 0; i--)
                Items.Remove(list[i]);

            return list;
        }

        /// <summary>
        /// Like MoveGroupToList, but leaves Items unchanged.
        /// </summary>
        private ItemArray ListGroup(int index)
        {
            if (!ValidIndex(index))
                return null;

            var list = new ItemArray();
            int last = Items.LastChild(index);
            list.Capacity = last - index + 1;
            for (int i = index; i <= last; i++)
                list.Add(Items[i]);
            return list;
        }
        /// <summary>
        /// Without a multi-selection, the current item comes with its descendants. For a range,
        /// includeChildren adds each item's subtree and jumps past it so that nothing is listed
        /// twice: with items 2 to 4, where 3 is the only child of 2, the groups of 2 and then 4 are
        /// taken, and a group may run past the end of the range. Without includeChildren only the
        /// items in the range are listed.
        /// </summary>
        private ItemArray ListSelected(bool includeChildren)
        {
            ItemArray list;

            if (multiSelectRange == 0)
                list = ListGroup(currentItem);
            else
            {
                int from, to;
                if (multiSelectRange < 0)
                {
                    from = multiSelectStart + multiSelectRange;
                    to = multiSelectStart;
                }
                else
                {
                    from = multiSelectStart;
                    to = multiSelectStart + multiSelectRange;
                }

                list = new ItemArray();
                if (includeChildren)
                {
                    for (int i = from; i <= to;)
                    {
                        var group = ListGroup(i);
                        list.AddRange(group);
                        i += group.Count;
                    }
                }
                else
                    for (int i = from; i <= to; i++)
                        list.Add(Items[i]);
            }

            return list;
        }
        /// <summary>
        /// Deletes the selected items with all their descendants after confirmation. A selection
        /// that starts at the heading deletes nothing.
        /// </summary>
        public void Delete()
        {
            int[] selectedIndices = SelectedIndices;

            if (selectedIndices[0] == 0)
                return;
            DialogResult result = MessageBox.Show("Really delete?", "ObveTro",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            if (result != DialogResult.OK)
                return;

            GetPriorVisible(selectedIndices[0]);
            ClearUndo();
            UndoCommand = "Delete";
            // The selected groups form one contiguous block, so undo can reinsert the removed
            // items in one step at the first selected index.
            undoIndex1 = selectedIndices[0];
            undoItems = MoveSelectedItemsToList();
            SetDirty(true);
            CurrentItem = FindNewCurrentItem(currentItem, true);
            Redraw();
        }
        private bool UndoDelete()
        {
            Items.InsertRange(undoIndex1, undoItems);
            CurrentItem = undoIndex1;
            return true;
        }

        /// <summary>
        /// Clamps the index to the last item and keeps it if it is laid out. Otherwise it takes the
        /// next visible item when prior is false, else the prior visible one, and item 0 when
        /// neither exists.
        /// </summary>
        private int FindNewCurrentItem(int index, bool prior)
        {
            if (index >= Items.Count)
                index = Items.Count - 1;
            if (!IsVisible(index))
            {
                if (!prior)
                {
                    int v = GetNextVisible(index);
                    if (v >= 0)
                        return v;
                }
                int v2 = GetPriorVisible(index);
                if (v2 >= 0)
                    return v2;
                else
                    return 0;
            }
            return index;
        }

        /// <summary>
        /// Every selected item gets the opposite of the first one's checkbox visibility, so a mixed
        /// selection ends up uniform. The old values are saved in order from the first selected
        /// index; index is only checked for validity.
        /// </summary>
        public void ShowCheckbox(int index)
        {
            if (!ValidIndex(index))
                return;
            ClearUndo();
            UndoCommand = "Show Checkbox";
            undoIndex1 = SelectedIndices[0];
            var list = ListSelected(false);
            undoValues = new int[list.Count];
            undoCount = list.Count;
            SetDirty(true);
            bool newShowCheck = !list[0].ShowCheck;
            for (int i = 0; i < list.Count; i++)
            {
                undoValues[i] = list[i].ShowCheck ? 1 : 0;
                list[i].ShowCheck = newShowCheck;
            }
            ClearMultiSelect(false);
            Redraw();
        }
        /// <summary>
        /// Restores the saved values over the same contiguous range.
        /// </summary>
        private bool UndoShowCheck()
        {
            var list = Items.GetRange(undoIndex1, undoCount);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].ShowCheck = undoValues[i] == 0 ? false : true;
            }
            return true;
        }

        /// <summary>
        /// Colours are saved as ARGB ints for undo, and only a repaint follows, since colour does
        /// not change layout. The bullet and background colours below work the same way.
        /// </summary>
        public void SetTextColor(Color color)
        {
            if (!ValidIndex(currentItem))
                return;
            ClearUndo();
            UndoCommand = "text color";
            undoIndex1 = SelectedIndices[0];
            var list = ListSelected(false);
            undoValues = new int[list.Count];
            undoCount = list.Count;
            SetDirty(true);
            for (int i = 0; i < list.Count; i++)
            {
                undoValues[i] = list[i].TextColor.ToArgb();
                list[i].TextColor = color;
            }
            ClearMultiSelect(false);
            Invalidate();
        }
        private bool UndoSetTextColor()
        {
            var list = Items.GetRange(undoIndex1, undoCount);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].TextColor = Color.FromArgb(undoValues[i]);
            }
            Invalidate();
            return true;
        }
        public void SetBulletColor(Color color)
        {
            if (!ValidIndex(currentItem))
                return;
            ClearUndo();
            UndoCommand = "bullet color";
            undoIndex1 = SelectedIndices[0];
            var list = ListSelected(false);
            undoValues = new int[list.Count];
            undoCount = list.Count;
            SetDirty(true);
            for (int i = 0; i < list.Count; i++)
            {
                undoValues[i] = list[i].BulletColor.ToArgb();
                list[i].BulletColor = color;
            }
            ClearMultiSelect(false);
            Invalidate();
        }
        private bool UndoSetBulletColor()
        {
            var list = Items.GetRange(undoIndex1, undoCount);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].BulletColor = Color.FromArgb(undoValues[i]);
            }
            Invalidate();
            return true;
        }
        public void SetBackgroundColor(Color color)
        {
            if (!ValidIndex(currentItem))
                return;
            ClearUndo();
            UndoCommand = "background color";
            undoIndex1 = SelectedIndices[0];
            var list = ListSelected(false);
            undoValues = new int[list.Count];
            undoCount = list.Count;
            SetDirty(true);
            for (int i = 0; i < list.Count; i++)
            {
                undoValues[i] = list[i].BackColor.ToArgb();
                list[i].BackColor = color;
            }
            ClearMultiSelect(false);
            Invalidate();
        }
        private bool UndoSetBackgroundColor()
        {
            var list = Items.GetRange(undoIndex1, undoCount);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].BackColor = Color.FromArgb(undoValues[i]);
            }
            Invalidate();
            return true;
        }
        /// <summary>
        /// A text selection is copied as plain and Unicode text. Otherwise the selected items are
        /// serialized under the private "ObveTro" format, which Paste reads back.
        /// </summary>
        public void Copy()
        {
            if (!ValidIndex(currentItem))
                return;
            if (multiSelectRange == 0 && selectionLength > 0)
            {
                var dataObj = new DataObject();
                dataObj.SetData(DataFormats.UnicodeText, true, SelectedText);
                dataObj.SetData(DataFormats.Text, true, SelectedText);
                Clipboard.SetDataObject(dataObj);
                return;
            }
            // Without a multi-selection this is the current item with its descendants; with one,
            // only the items in the range.
            var list = ListSelected(false);
            using (var memoryStream = new System.IO.MemoryStream())
            {
                var writer = new System.IO.BinaryWriter(memoryStream);
                list.Serialize(writer);
                writer.Flush();
                var data = new DataObject("ObveTro", memoryStream);
                // Passing true keeps the items on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
            }
        }
        /// <summary>
        /// With a character selection the text can be cut, even from the heading; otherwise the
        /// heading item cannot be cut.
        /// </summary>
        public bool CanCut
        {
            get
            {
                if (multiSelectRange != 0 && multiSelectRange + currentItem == 0)
                    return false;
                int selectedIndex = currentItem;
                if (!ValidIndex(selectedIndex))
                    return false;
                if (selectionLength > 0)
                    return true;
                if (selectedIndex == 0)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// A character selection is cut as text, and the item's old text is kept for undo.
        /// Otherwise the selected groups are removed and put on the clipboard in the private
        /// format, with undoText1 set to null to mark that case for UndoCut.
        /// </summary>
        public void Cut()
        {
            if (!CanCut)
                return;
            int selectedIndex = currentItem;
            ClearUndo();
            UndoCommand = "Cut";
            undoIndex1 = SelectedIndices[0];
            if (multiSelectRange == 0 && selectionLength > 0)
            {
                var dataObj = new DataObject();
                dataObj.SetData(DataFormats.UnicodeText, true, SelectedText);
                dataObj.SetData(DataFormats.Text, true, SelectedText);
                Clipboard.SetDataObject(dataObj, true);
                undoText1 = Items[selectedIndex].Text;
                string s = Items[selectedIndex].Text;
                // The length is trimmed to the end of the text: in "hello" a selection at 3 of
                // length 5 removes 2 characters.
                int len = selectionStart + selectionLength > s.Length ? s.Length - selectionStart : selectionLength;
                Items[selectedIndex].Text = s.Remove(selectionStart, len);
                selectionLength = 0;
                RedrawItem(selectedIndex);
                SetDirty(true);
                OnItemTextChanged(selectedIndex);
                return;
            }
            if (selectedIndex == 0)
                return;
            if (SelectedIndices[0] == 0)
                return;
            var list = MoveSelectedItemsToList();
            undoCount = list.Count;
            undoItems = list;
            undoText1 = null;
            using (var memoryStream = new System.IO.MemoryStream())
            {
                var writer = new System.IO.BinaryWriter(memoryStream);
                list.Serialize(writer);
                writer.Flush();
                var data = new DataObject("ObveTro", memoryStream);
                Clipboard.SetDataObject(data, true);
            }
            // The caret moves to the nearest item that is still visible, preferring the one above.
            CurrentItem = FindNewCurrentItem(selectedIndex, true);
            ClearMultiSelect(false);
            Redraw();
        }
        /// <summary>
        /// Saved text means a text cut; otherwise the removed items go back as one block at the
        /// first selected index.
        /// </summary>
        private bool UndoCut()
        {
            if (undoText1 != null)
                Items[undoIndex1].Text = undoText1;
            else
            {
                Items.InsertRange(undoIndex1, undoItems);
                CurrentItem = undoIndex1;
            }
            return true;
        }

        /// <summary>
        /// Items in the private format are inserted after the current item, like a new item.
        /// Otherwise clipboard text replaces the selection and is split into lines: the first stays
        /// in the current item, and each of the others becomes a new item after it.
        /// </summary>
        public void Paste()
        {
            int selectedIndex = currentItem;
            if (!ValidIndex(selectedIndex))
                return;
            IDataObject data = Clipboard.GetDataObject();
            if (data == null)
                return;
            ClearUndo();
            UndoCommand = "Paste";
            undoIndex1 = selectedIndex;
            if (data.GetDataPresent("ObveTro"))
            {
                var list = new ItemArray();
                // A copy: under Mono the clipboard hands back the stream Copy/Cut wrote and closed.
                using (var memoryStream = new System.IO.MemoryStream(((System.IO.MemoryStream)data.GetData("ObveTro")).ToArray()))
                {
                    var reader = new System.IO.BinaryReader(memoryStream);
                    list.Deserialize(reader);
                }
                int ins = GetInsertionIndex(selectedIndex);
                int insLevel = GetInsertionLevel(selectedIndex);
                // All pasted levels shift by one amount so that the first item lands on the
                // insertion level, but the shift is raised whenever an item would reach level 0
                // and stays raised for the rest. Pasting levels 3, 4, 2 at level 1 starts with -2,
                // giving 1 and 2; the third would reach 0, so the shift becomes -1 and it lands on
                // 1.
                int adjust = insLevel - list[0].Level;
                undoCount = list.Count;
                undoText1 = null;
                if (adjust != 0)
                {
                    foreach (Item item in list)
                    {
                        if (item.Level + adjust <= 0)
                            adjust = 1 - item.Level;
                        item.Level += adjust;
                    }
                }
                undoIndex2 = ins;
                Items.InsertRange(ins, list);
                CurrentItem = ins;
                SetDirty(true);
                ClearMultiSelect(false);
                Redraw();
            }
            else
            {
                string t;
                // Unicode text is preferred over plain text; with neither there is nothing to
                // paste or undo.
                if (data.GetDataPresent(DataFormats.UnicodeText))
                    t = (string)data.GetData(DataFormats.UnicodeText);
                else if (data.GetDataPresent(DataFormats.Text))
                    t = (string)data.GetData(DataFormats.Text);
                else
                {
                    ClearUndo();
                    return;
                }
                undoCount = 0;
                string s = Items[selectedIndex].Text;
                undoText1 = s;
                if (selectionLength > 0)
                {
                    s = s.Remove(selectionStart, selectionLength);
                }
                s = s.Insert(selectionStart, t);
                int pos = selectionStart + t.Length;
                string[] lines = ParseText(s);

                Items[selectedIndex].Text = lines[0];
                SetDirty(true);
                int index = selectedIndex;
                if (lines.Length > 1)
                {
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var newItem = new Item();
                        // Each new line copies the current item's properties, and a level of 0
                        // becomes 1, so lines pasted into the heading become top-level items.
                        newItem.CopyProperties(Items[selectedIndex]);
                        newItem.Text = lines[i];
                        if (newItem.Level == 0)
                            newItem.Level = 1;
                        Items.Insert(selectedIndex + i, newItem);
                        index = selectedIndex + i;
                        // The caret ends after the last pasted line, before the text that
                        // followed the selection.
                        pos = Math.Max(0, lines[i].Length - s.Substring(selectionStart + t.Length).TrimEnd().Length);
                        undoCount++;
                    }
                    // Undo removes undoCount items starting right after the current item.
                    undoIndex2 = selectedIndex + 1;
                }
                OnItemTextChanged(selectedIndex);
                SetCurrentItem(index, pos, 0, false);
                ScrollIntoView(index, -1, -1);
                ClearMultiSelect(false);
                Redraw();
            }
        }
        /// <summary>
        /// The undo index stays fixed because each removal shifts the next pasted item into the
        /// same slot.
        /// </summary>
        private bool UndoPaste()
        {
            if (undoText1 != null)
                Items[undoIndex1].Text = undoText1;
            while (undoCount-- > 0)
                Items.RemoveAt(undoIndex2);
            SetCurrentItem(undoIndex1, -1, 0, true);
            return true;
        }

        /// <summary>
        /// With no selection, the letter at the caret has its case swapped, but nothing changes
        /// when the caret is on or after the last character. With a selection, any lowercase letter
        /// makes all letters uppercase; otherwise all become lowercase, so "abC" becomes "ABC" and
        /// then "abc". The caret then moves past the changed character or the selection, which must
        /// lie within the text.
        /// </summary>
        private void Capitalize()
        {
            var sb = new StringBuilder(Items[currentItem].Text);
            if (selectionStart < sb.Length)
            {
                if (selectionLength == 0)
                {
                    if (selectionStart < sb.Length - 1)
                    {
                        char ch = sb[selectionStart];
                        if (char.IsLetter(ch))
                        {
                            if (char.IsLower(ch))
                                ch = char.ToUpper(ch);
                            else
                                ch = char.ToLower(ch);
                        }
                        sb[selectionStart] = ch;
                    }
                    else
                        return;
                }
                else
                {
                    bool upper = false;
                    for (int i = selectionStart; i < selectionStart + selectionLength; i++)
                    {
                        if (char.IsLower(sb[i]))
                        {
                            upper = true;
                            break;
                        }
                    }
                    if (upper)
                    {
                        for (int i = selectionStart; i < selectionStart + selectionLength; i++)
                        {
                            if (char.IsLower(sb[i]))
                                sb[i] = char.ToUpper(sb[i]);
                        }
                    }
                    else
                    {
                        for (int i = selectionStart; i < selectionStart + selectionLength; i++)
                        {
                            if (char.IsUpper(sb[i]))
                                sb[i] = char.ToLower(sb[i]);
                        }
                    }
                }
                ClearUndo();
                UndoCommand = "Capitalize";
                undoIndex1 = currentItem;
                undoText1 = Items[currentItem].Text;
                Items[currentItem].Text = sb.ToString();
                SetDirty(true);
                OnItemTextChanged(currentItem);
                RedrawItem(currentItem);
                Select(currentItem, selectionStart + (selectionLength == 0 ? 1 : selectionLength), 0);
            }
        }
        private bool UndoCapitalize()
        {
            if (undoText1 == null)
                return false;
            Items[undoIndex1].Text = undoText1;
            return true;
        }

        /// <summary>
        /// CR LF pairs and lone LFs both become CR, then the text is split at each CR and every
        /// line is trimmed. "a\r\n b \r\n" gives "a" and "b": the empty piece after a final break
        /// is dropped, while empty lines in the middle are kept.
        /// </summary>
        private string[] ParseText(string textIn)
        {
            var lines = new List<string>();
            // Text from X clients ends its lines with a lone LF, which separates lines too.
            string rest = textIn.Replace("\r\n", "\r").Replace('\n', '\r');

            var pos = rest.IndexOf('\n');
            while (pos >= 0)
            {
                rest = rest.Remove(pos, 1);
                pos = rest.IndexOf('\n');
            }

            pos = rest.IndexOf('\r');
            while (pos >= 0)
            {
                lines.Add(rest.Substring(0, pos).Trim());
                rest = rest.Remove(0, pos + 1);
                pos = rest.IndexOf('\r');
            }
            if (rest.Length > 0)
                lines.Add(rest.Trim());

            return lines.ToArray();
        }
        /// <summary>
        /// Successive keystrokes in the same item share one typing undo record, so a single undo
        /// restores the text from before the run; moving to another item or running any other
        /// command starts a new record. Any selection is removed first. Backspace, character 127 or
        /// a printable character then updates the text, and pos becomes the caret's new index:
        /// typing x in "ab" at 1 gives "axb" with the caret at 2.
        /// </summary>
        private void DoTyping(char ch)
        {
            string s = Items[currentItem].Text;
            int pos = 0;
            if (string.IsNullOrEmpty(UndoCommand) || UndoCommand != "typing" || undoIndex1 != currentItem)
            {
                ClearUndo();
                UndoCommand = "typing";
                undoIndex1 = currentItem;
                undoText1 = s;
            }
            if (selectionLength > 0)
            {
                s = s.Remove(selectionStart, selectionLength);
                selectionLength = 0;
            }
            if (ch == (char)Keys.Back)
            {
                if (selectionStart > 0)
                {
                    s = s.Remove(selectionStart - 1, 1);
                    pos = selectionStart - 1;
                }
            }
            else if (ch == 0x7F)
            {
                // delete
                if (selectionStart < 0)
                    return;
                if (selectionLength == 0 && selectionStart < s.Length)
                    s = s.Remove(selectionStart, 1);
                pos = selectionStart;
            }
            else
            {
                if (selectionStart >= s.Length)
                    s += ch.ToString();
                else
                    s = s.Insert(selectionStart, ch.ToString());
                pos = selectionStart + 1;
            }
            Items[currentItem].Text = s;
            RedrawItem(currentItem);
            Select(currentItem, pos, 0);
            SetDirty(true);
            OnItemTextChanged(currentItem);
        }
        /// <summary>
        /// Replaces the selection with str at the current selection's position, so index is
        /// expected to be the current item. With pad, spaces are added wherever the neighbouring
        /// characters are not spaces: inserting "X" at 2 in "abcd" gives "ab X cd" with the caret
        /// at 5, before "c".
        /// </summary>
        public void InsertText(int index, string str, bool pad)
        {
            if (!ValidIndex(index))
                return;
            ClearUndo();
            UndoCommand = "text insertion";
            undoIndex1 = index;
            string s = Items[index].Text;
            undoText1 = s;
            int pos = selectionStart;
            if (selectionLength > 0)
                s = s.Remove(pos, selectionLength);
            if (pad)
            {
                if (pos > 0 && s.Substring(pos - 1, 1) != " ")
                    str = " " + str;
                if (pos < s.Length && s.Substring(pos, 1) != " ")
                    str += " ";
            }
            s = s.Insert(selectionStart, str);
            pos += str.Length;
            Items[index].Text = s;
            SetDirty(true);
            OnItemTextChanged(index);
            SetCurrentItem(index, pos, 0, false);
            RedrawItem(index);
        }
        /// <summary>
        /// Saves every item's old value; undo relies on the item count being unchanged.
        /// </summary>
        public void CheckboxForAll(bool value)
        {
            ClearUndo();
            UndoCommand = "Checkboxes";
            undoValues = new int[Items.Count];
            undoCount = Items.Count;
            SetDirty(true);
            for (int i = 0; i < Items.Count; i++)
            {
                undoValues[i] = Items[i].ShowCheck ? 1 : 0;
                Items[i].ShowCheck = value;
            }
            Redraw();
        }
        private bool UndoCheckboxForAll()
        {
            for (int i = 0; i < Items.Count; i++)
                Items[i].ShowCheck = undoValues[i] != 0;
            return true;
        }
        /// <summary>
        /// The heading stays open whatever value says. After closing everything, the caret moves
        /// off any item that has become hidden.
        /// </summary>
        public void OpenAll(bool value)
        {
            ClearUndo();
            UndoCommand = "Open / Close All";
            undoValues = new int[Items.Count];
            undoCount = Items.Count;
            SetDirty(true);
            for (int i = 0; i < Items.Count; i++)
            {
                undoValues[i] = Items[i].Open ? 1 : 0;
                Items[i].Open = value;
            }
            Items[0].Open = true;
            Redraw(0);
            if (!value)
                CurrentItem = FindNewCurrentItem(CurrentItem, true);
        }
        private bool UndoOpenAll()
        {
            for (int i = 0; i < Items.Count; i++)
                Items[i].Open = undoValues[i] != 0;
            return true;
        }
        /// <summary>
        /// Clears every check mark and saves the old values for undo.
        /// </summary>
        public void UncheckAll()
        {
            ClearUndo();
            UndoCommand = "Uncheck All";
            undoValues = new int[Items.Count];
            undoCount = Items.Count;
            SetDirty(true);
            for (int i = 0; i < Items.Count; i++)
            {
                undoValues[i] = Items[i].Check ? 1 : 0;
                Items[i].Check = false;
            }
            Redraw(0);
        }
        public bool UndoUncheckAll()
        {
            for (int i = 0; i < Items.Count; i++)
                Items[i].Check = undoValues[i] != 0;
            return true;
        }
        /// <summary>
        /// A copy of the whole list is kept for undo before anything is removed. The loop starts at
        /// 1 so that the heading survives. Each checked item goes with its descendants, and i steps
        /// back so that the item moved into that slot is tested next.
        /// </summary>
        public void DeleteAllChecked()
        {
            if (Items.Count == 0)
                return;
            DialogResult result = MessageBox.Show("Really delete all checked?", "ObveTro",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (result != DialogResult.OK)
                return;
            ClearUndo();
            UndoCommand = "Delete All Checked";
            undoItems = (ItemArray)Items.Clone();
            undoIndex1 = CurrentItem;
            SetDirty(true);
            for (int i = 1; i < Items.Count; i++)
            {
                if (Items[i].Check)
                {
                    var group = ListGroup(i);
                    Items.RemoveRange(i, group.Count);
                    i--;
                }
            }
            CurrentItem = FindNewCurrentItem(CurrentItem, true);
            Redraw();
        }
        /// <summary>
        /// Replaces the list with the saved copy. The list object that was in Items is emptied
        /// first, so anything still holding it sees an empty list.
        /// </summary>
        private bool UndoDeleteAllChecked()
        {
            Items.Clear();
            Items = undoItems;
            undoItems = null;
            CurrentItem = undoIndex1;
            return true;
        }
        public int Find(string str, int startIndex)
        {
            return Items.Find(str, startIndex);
        }
        /// <summary>
        /// Opens the item's ancestors, selects its start, lays the outline out and scrolls lines
        /// fromLine to toLine of the item into view.
        /// </summary>
        public void ShowItem(int index, int fromLine, int toLine)
        {
            if (!ValidIndex(index))
                return;
            MakeVisible(index);
            SetCurrentItem(index, 0, 0, false);
            Redraw();
            ScrollIntoView(index, fromLine, toLine);
        }
        /// <summary>
        /// Turns off hiding of checked items when the item or any of its ancestors is checked, and
        /// opens every ancestor above the heading.
        /// </summary>
        public void MakeVisible(int index)
        {
            if (!ValidIndex(index))
                return;
            if (HideChecked && Items[index].Check)
                HideChecked = false;
            int parent = Items.GetParent(index);
            while (parent > 0)
            {
                Items[parent].Open = true;
                if (HideChecked && Items[parent].Check)
                    HideChecked = false;
                parent = Items.GetParent(parent);
            }
            // Lays the item out, so Find can select it and put the caret on it.
            Redraw();
        }
        public void ScrollIntoView(int index, int fromLine, int toLine)
        {
            if (!ValidIndex(index))
                return;
            int dataIndex = FindItemData(index);
            if (dataIndex < 0)
                return;
            RectangleF rect = itemData[dataIndex].rect;
            int lines = (int)rect.Height / textHeight;
            if (fromLine == -1)
                fromLine = lines - 1;
            if (toLine == -1)
                toLine = lines - 1;
            int top = (int)rect.Top + fromLine * textHeight;
            int bottom = (int)rect.Top + (toLine + 1) * textHeight;
            int scrollTop = -AutoScrollPosition.Y;
            if (top < scrollTop)
                AutoScrollPosition = new Point(0, top);
            else
            if (bottom - scrollTop > ClientRectangle.Height - lineHeight)
                AutoScrollPosition = new Point(0, bottom - ClientRectangle.Height + lineHeight);
        }
        /// <summary>
        /// Paints a white square of bitmapWidth, then the filled circle with a black outline,
        /// centred vertically in the square and starting at its left edge. Parents get a bar in a
        /// contrasting colour, plus a vertical bar when closed. The contrast colour is black when R
        /// + G + B exceeds 400, so (255, 200, 0), at 455, gets black marks.
        /// </summary>
        public void DrawBullet(Graphics g, int x, int y, Color drawColor, BulletType type, int bitmapWidth, int circleWidth, int lineThickness)
        {
            using (new Bitmap(bitmapWidth, bitmapWidth))
            {
                int d = circleWidth;
                g.SmoothingMode = SmoothingMode.HighQuality;
                using (var white = new SolidBrush(Color.White))
                    g.FillRectangle(white, x, y, bitmapWidth, bitmapWidth);
                y += (bitmapWidth - circleWidth) / 2;
                using (var brush = new SolidBrush(drawColor))
                    g.FillEllipse(brush, x, y, d, d);
                using (var pen = new Pen(Color.Black))
                    g.DrawEllipse(pen, x, y, d, d);
                Color contrastColor;
                if (drawColor.R + drawColor.G + drawColor.B > 400)
                    contrastColor = Color.Black;
                else
                    contrastColor = Color.White;
                if (type != BulletType.Simple)
                {
                    // The bars stop about a third of the way in from each side: a 14-pixel circle
                    // gives an offset of 4 and a bar from x + 4 to x + 10.
                    int off = (d - 2) / 3;
                    int left = x + off;
                    int right = x + d - off;
                    int mid = y + d / 2;
                    using (var pen = new Pen(contrastColor, lineThickness))
                    {
                        g.DrawLine(pen, left, mid, right, mid);

                        if (type == BulletType.ClosedParent)
                        {
                            int top = y + off;
                            int bot = y + d - off;
                            int center = x + (d / 2);
                            g.DrawLine(pen, center, top, center, bot);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// AutoScrollPosition is negative when scrolled, so subtracting it adds the scroll offset:
        /// scrolled 100 pixels down, page y 10 is world y 110. WorldToPage does the reverse.
        /// </summary>
        private Point PageToWorld(int x, int y)
        {
            return new Point(x - AutoScrollPosition.X, y - AutoScrollPosition.Y);
        }
        private Point PageToWorld(Point pt)
        {
            return new Point(pt.X - AutoScrollPosition.X, pt.Y - AutoScrollPosition.Y);
        }
        private Rectangle PageToWorld(Rectangle r)
        {
            return new Rectangle(r.X - AutoScrollPosition.X, r.Y - AutoScrollPosition.Y, r.Width, r.Height);
        }

        private Point WorldToPage(Point pt)
        {
            return new Point(pt.X + AutoScrollPosition.X, pt.Y + AutoScrollPosition.Y);
        }
        private Rectangle WorldToPage(Rectangle r)
        {
            return new Rectangle(r.X + AutoScrollPosition.X, r.Y + AutoScrollPosition.Y, r.Width, r.Height);
        }

        /// <summary>
        /// A double-click in text selects a word, a double-click on the attachment icon opens the
        /// attachment, and a double-click elsewhere on an item only makes it current without moving
        /// the selection.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            Focus();
            Point p = PageToWorld(e.X, e.Y);
            if (HitTest(p, out int itemIndex, out int whereHit, out int textPosition))
            {
                switch (whereHit)
                {
                    case 4:
                        SelectWord(itemIndex, textPosition);
                        break;
                    case 3:
                        OnAttachment();
                        break;
                    default:
                        currentItem = itemIndex;
                        break;
                }
            }
            base.OnMouseDoubleClick(e);
        }
        /// <summary>
        /// Records the press for dragging and selecting. In text, Ctrl selects a word; Shift
        /// extends the character selection from selectionStart in the same item and otherwise grows
        /// the multi-selection; a plain click places the caret. A press on a bullet, checkbox or
        /// icon puts the caret at the end of the item.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            MainForm.Tracer.WriteLine("OnMouseDown");
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                ShowCaret();
                Point pt1 = PageToWorld(e.X, e.Y);
                mouseDownPoint = pt1;
                mouseDownItemIndex = -1;
                if (HitTest(pt1, out int itemIndex, out int whereHit, out int textPosition))
                {
                    mouseDownItemIndex = itemIndex;
                    mouseDownCharPos = -1;
                    mouseDownWhereHit = whereHit;
                    switch (whereHit)
                    {
                        case 4:
                            mouseDownCharPos = textPosition;
                            if (ModifierKeys == Keys.Control)
                                SelectWord(itemIndex, textPosition);
                            else if (ModifierKeys == Keys.Shift)
                            {
                                if (currentItem == itemIndex && multiSelectRange == 0)
                                {
                                    int r;
                                    // A forward extension includes the clicked character unless it
                                    // is at the end of the text: with selectionStart 2 in
                                    // "abcdefg", a Shift-click at 5 selects "cdef".
                                    if (textPosition > selectionStart)
                                    {
                                        r = textPosition - selectionStart;
                                        if (selectionStart + r < Items[itemIndex].Text.Length)
                                            r++;
                                        Select(itemIndex, selectionStart, r);
                                    }
                                    else
                                    {
                                        Select(itemIndex, textPosition, selectionStart - textPosition);
                                    }
                                }
                                else
                                    MultiSelect(multiSelectStart == -1 ? currentItem : multiSelectStart, itemIndex);
                            }
                            else
                                Select(itemIndex, textPosition, 0);
                            break;
                        default:
                            Select(itemIndex, -1, 0);
                            break;
                    }
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// With the left button held, a drag that began in text selects characters within the
        /// pressed item, including the one under the pointer, and a drag from a bullet starts or
        /// continues moving it. Pressing at 2 in "abcdef" and moving to 4 selects "cde" with the
        /// caret at 5.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            MainForm.Tracer.WriteLine("OnMouseMove");
            if (e.Button == MouseButtons.Left)
            {
                if (mouseMoving)
                    OnBulletMoving(e.X, e.Y);
                else
                {
                    var pt1 = PageToWorld(e.X, e.Y);
                    if (mouseDownCharPos != -1)
                    {
                        if (HitTest(pt1, out int itemIndex, out int whereHit, out int textPosition))
                        {
                            if (whereHit == 4)
                            {
                                if (itemIndex == mouseDownItemIndex)
                                {
                                    if (textPosition >= mouseDownCharPos)
                                    {
                                        int len = textPosition + 1;
                                        if (len > Items[itemIndex].Text.Length)
                                            len = Items[itemIndex].Text.Length;
                                        Select(itemIndex, mouseDownCharPos, len - mouseDownCharPos, len, false);
                                    }
                                    else
                                        Select(itemIndex, textPosition, mouseDownCharPos - textPosition, textPosition, false);
                                }
                                // Across items this marks the range from the pressed item. Within
                                // one item the range is 0, which means no multi-selection.
                                MultiSelect(mouseDownItemIndex, itemIndex);
                            }
                        }
                    }
                    else if (mouseDownWhereHit == 1)
                        OnBulletMoving(e.X, e.Y);
                }
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// A release on a bullet toggles opening and a release on a checkbox toggles the check,
        /// unless a bullet drag is in progress.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            MainForm.Tracer.WriteLine("OnMouseUp");
            Point pt1 = PageToWorld(e.X, e.Y);
            if (HitTest(pt1, out int itemIndex, out int whereHit, out int textPosition))
            {
                if (mouseMoving)
                    return;
                switch (whereHit)
                {
                    case 1: OnButtonClick(itemIndex); break;
                    case 2: SetCheck(itemIndex); break;
                    default: break;
                }
            }
            base.OnMouseUp(e);
        }
        /// <summary>
        /// Finds the laid-out item at a world point and the part of it that was hit: 1 for the
        /// bullet, 2 for the checkbox, 3 for the attachment icon, 4 for text with textPosition set,
        /// and 0 for a gap. Items are scanned top down and the first whose bottom is at or below
        /// the point wins, so a point in the spacing gap counts for the item below. Below the last
        /// item the method returns false.
        /// </summary>
        private bool HitTest(Point pt, out int itemIndex, out int whereHit, out int textPosition)
        {
            bool hit = false;
            itemIndex = 0;
            whereHit = 0;
            textPosition = -1;
            for (int i = 0; i < itemData.Count; i++)
            {
                ItemData id = itemData[i];
                if (id.rect.Bottom >= pt.Y)
                {
                    hit = true;
                    itemIndex = id.itemIndex;
                    if (itemIndex >= Items.Count)
                        return false;
                    Item item = Items[itemIndex];
                    if (item == null)
                        return false;
                    if (pt.Y < 0)
                        pt.Y = 0;
                    RectangleF rect = new RectangleF();
                    int offset = GetTextOffset(item);
                    if (item.Level == 0)
                    {
                        if (pt.X >= id.rect.Left)
                        {
                            rect = id.rect;
                            whereHit = 4;
                        }
                    }
                    else
                    {
                        // The cells run left to right from the item's left edge: the bullet after
                        // level minus 1 indents, then the checkbox if shown, then the attachment
                        // icon if any, then the text.
                        int left = (int)id.rect.Left + (item.Level - 1) * (bulletWidth + bulletMargin);
                        int right = left + bulletWidth;

                        if (pt.X >= left && pt.X <= right)
                            whereHit = 1;
                        else
                        {
                            left = left + bulletWidth + bulletMargin;
                            right = right + bulletWidth + bulletMargin;
                            if (item.ShowCheck)
                            {
                                if (pt.X >= left && pt.X <= right)
                                    whereHit = 2;
                                else
                                {
                                    left = left + bulletWidth + bulletMargin;
                                    right = right + bulletWidth + bulletMargin;
                                }
                            }
                            if (whereHit == 0 && item.Attach != null)
                            {
                                if (pt.X >= left && pt.X <= right)
                                    whereHit = 3;
                                else
                                {
                                    left = left + bulletWidth + bulletMargin;
                                    right = right + bulletWidth + bulletMargin;
                                }
                            }
                            if (whereHit == 0 && pt.X >= left)
                            {
                                rect = id.rect;
                                rect.X = left;
                                whereHit = 4;
                            }
                        }
                    }

                    if (whereHit == 4)
                    {
                        int width = (int)id.rect.Width - offset;

                        Rectangle[] lineRects = GetTextRects(item.Text, width, out int[] lineIndices, out Rectangle envelope);
                        if (lineRects == null)
                        {
                            textPosition = 0;
                            return true;
                        }
                        // The point is made relative to the text. Its line is its y divided by
                        // fontHeight, clamped to the last line.
                        int xNorm = pt.X - (int)id.rect.X - offset;
                        int yNorm = pt.Y - (int)id.rect.Y;
                        int line = yNorm / fontHeight;
                        if (line > lineIndices.Length - 1)
                            line = lineIndices.Length - 1;
                        int firstChar = lineIndices[line];
                        int lastChar = line < lineIndices.Length - 1 ? lineIndices[line + 1] : item.Text.Length;
                        for (int j = firstChar; j < lastChar; j++)
                        {
                            if (lineRects[j].Right > xNorm)
                            {
                                // Past the middle of a character the position falls after it: for
                                // a character spanning 10 to 20, x 16 gives the next index and x
                                // 14 gives this one.
                                if (j < lastChar && xNorm > (lineRects[j].Right + lineRects[j].Left) / 2)
                                    textPosition = j + 1;
                                else
                                    textPosition = j;
                                return true;
                            }
                        }
                        // To the right of a wrapped line, the position is that line's last
                        // character; to the right of the final line, it is the end of the text.
                        if (line < lineIndices.Length - 1)
                            textPosition = lastChar - 1;
                        else
                            textPosition = lastChar;
                        return true;
                    }
                    break;
                }
            }
            if (!hit)
                return false;
            return true;
        }
        /// <summary>
        /// Width of the icon cells before the text, matching the layout in MeasureItem and OnPaint:
        /// level 2 with a checkbox, 16-pixel cells and 2-pixel margins gives 2 × 18 + 18 = 54.
        /// </summary>
        private int GetTextOffset(Item item)
        {
            if (item.Level == 0)
                return 0;
            int offset = item.Level * (bulletWidth + bulletMargin);
            if (item.ShowCheck)
                offset += bulletWidth + bulletMargin;
            if (item.Attach != null)
                offset += bulletWidth + bulletMargin;
            return offset;
        }

        /// <summary>
        /// A negative result means the item is not in the current layout.
        /// </summary>
        private int FindItemData(int itemIndex)
        {
            return itemData.BinarySearch(new ItemData(itemIndex));
        }
        /// <summary>
        /// World position of a character's top-left corner, with the text wrapped to the item's
        /// stored text width. A position at or past the end gives the right edge of the last
        /// character, so the caret can sit after it. Empty text gives the origin of the text area,
        /// and a hidden item or a negative position gives (-1, -1).
        /// </summary>
        private Point CharToPoint(int itemIndex, int pos)
        {
            int dataIndex = FindItemData(itemIndex);
            if (dataIndex < 0 || pos < 0)
                return new Point(-1, -1);

            var id = itemData[dataIndex];
            Item item = Items[itemIndex];
            int offset = GetTextOffset(item);
            string s = item.Text;
            int width = (int)id.rect.Width - offset;
            Rectangle[] charRects = GetTextRects(s, width, out int[] charIndices, out Rectangle envelope);
            Point result;
            if (charRects == null)
                result = new Point(0, 0);
            else if (pos >= s.Length)
            {
                Rectangle r = charRects[s.Length - 1];
                result = new Point(r.Right, r.Top);
            }
            else
            {
                Rectangle r = charRects[pos];
                result = r.Location;
            }
            result.Y += (int)id.rect.Top;
            result.X += (int)id.rect.Left + offset;
            return result;

        }

        /// <summary>
        /// Selects the control's GDI font so that measurements match what OnPaint draws, then
        /// restores the DC's previous font before releasing it.
        /// </summary>
        private Rectangle[] GetTextRects(string text, int width, out int[] lineIndices, out Rectangle envelope)
        {
            using (Graphics g = CreateGraphics())
            {
                IntPtr hDC = g.GetHdc();
                IntPtr hOld = SelectObject(hDC, hFont);
                var rects = GetTextRects(hDC, text, width, out lineIndices, out envelope);
                SelectObject(hDC, hOld);
                g.ReleaseHdc(hDC);
                return rects;
            }
        }
        /// <summary>
        /// Lays the text out in lines no wider than width and returns one rectangle per character,
        /// relative to the text's origin, plus the index of each line's first character and the box
        /// enclosing them all. Empty text or a failed extent call gives null.
        /// </summary>
        private Rectangle[] GetTextRects(IntPtr hDC, string text, int width, out int[] lineIndices, out Rectangle envelope)
        {
            if (string.IsNullOrEmpty(text))
            {
                lineIndices = null;
                envelope = default;
                return null;
            }
            List<int> thisLineIndices = new List<int>
            {
               0
            };
            int nChars = text.Length;
            var rects = new Rectangle[nChars];
            int[] dx = new int[nChars + 1];

            int maxExtent = 10000;
            int nFit = 0;

            if (GetTextExtentExPoint(hDC, text, nChars, maxExtent, out nFit, dx, out SIZE textExtent))
            {
                int charHeight = textExtent.cy;
                int lastSpace = 0;
                int lastCut = 0;
                int xCoord = 0;
                int yCoord = 0;
                int charWidth = 0;
                int consecutiveSpaces = 0;
                for (int i = 0; i < nChars; i++)
                {
                    char ch = text[i];
                    // dx holds cumulative extents, so a character's width is its difference from
                    // the entry before it.
                    if (i == 0)
                        charWidth = dx[0];
                    else
                        charWidth = dx[i] - dx[i - 1];
                    if (xCoord + charWidth <= width)
                    {
                        rects[i] = new Rectangle(xCoord, yCoord, charWidth, charHeight);
                        xCoord += charWidth;
                    }
                    else
                    {
                        // The first space that overflows hangs at the end of the line instead of
                        // starting the next one.
                        if (ch == ' ')
                            consecutiveSpaces++;
                        else
                            consecutiveSpaces = 0;
                        if (consecutiveSpaces == 1)
                        {
                            rects[i] = new Rectangle(xCoord, yCoord, charWidth, charHeight);
                            xCoord += charWidth;
                        }
                        else
                        {
                            // Otherwise the line breaks after the last space, if that space lies
                            // past the previous break and is not the final character, or else at
                            // this character. i is reset so the loop lays out everything after the
                            // break again. With 10-pixel characters and width 50, "abc defgh"
                            // overflows at "e", breaks after the space at 3, and starts the second
                            // line with "d" at index 4.
                            if (lastCut < lastSpace + 1 && lastSpace < nChars - 1)
                                lastCut = lastSpace + 1;
                            else
                                lastCut = i;
                            yCoord += charHeight;
                            i = lastCut;
                            thisLineIndices.Add(i);
                            xCoord = 0;
                            if (i > 0)
                            {
                                charWidth = dx[i] - dx[i - 1];
                            }
                            else
                                charWidth = dx[0];
                            rects[i] = new Rectangle(xCoord, yCoord, charWidth, charHeight);
                            xCoord += charWidth;
                        }
                    }
                    if (ch == ' ')
                        lastSpace = i;
                }

                lineIndices = thisLineIndices.ToArray();
                // Characters start at the origin, so the box's width and height are the largest
                // right and bottom edges: three 16-pixel lines give a height of 48.
                envelope = rects[0];
                for (int i = 1; i < nChars; i++)
                {
                    if (rects[i].Right > envelope.Width)
                        envelope.Width = rects[i].Right;
                    if (rects[i].Bottom > envelope.Height)
                        envelope.Height = rects[i].Bottom;
                }
            }
            else
            {
                lineIndices = null;
                envelope = default;
                return null;
            }

            return rects;
        }

        /// <summary>
        /// Size of the wrapped text; empty text measures as zero.
        /// </summary>
        private SizeF MeasureString(Graphics g, string text, int width)
        {
            GetTextRects(text, width, out _, out Rectangle rc);
            return new SizeF(rc.Width, rc.Height);
        }
        /// <summary>
        /// Empty text is measured as one space so that an empty item still takes up a line. The
        /// wrap width is the client width less leftMargin, the scroll bar and the icon cells, and
        /// the returned width adds the cells back. A 400-pixel client with margin 5 and a 17-pixel
        /// scroll bar leaves 378, and a level-1 item with a checkbox and 16-pixel cells wraps at
        /// 342.
        /// </summary>
        public SizeF MeasureItem(int index)
        {
            if (!ValidIndex(index))
                return new SizeF(0, 0);
            var item = Items[index];
            string text = item.Text;
            if (string.IsNullOrEmpty(text))
                text = " ";
            int width = ClientRectangle.Width - leftMargin - scrollBarWidth;
            int offset;
            if (item.Level == 0)
                offset = 0;
            else
            {
                offset = item.Level * (bulletWidth + bulletMargin);
                if (item.ShowCheck)
                    offset += bulletWidth + bulletMargin;
                if (item.Attach != null)
                    offset += bulletWidth + bulletMargin;
                width -= offset;
            }
            using (Graphics g = CreateGraphics())
            {
                SizeF size = MeasureString(g, text, width);
                size.Width += offset;
                return size;
            }
        }

        /// <summary>
        /// Paints the laid-out items that meet the clip area widened by 10 pixels, shifting each
        /// world rectangle to the page by the scroll offset. Icons are drawn first, then each
        /// wrapped line with ExtTextOut, then any selected part of that line again in white on
        /// blue. The caret is moved last, without scrolling.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (itemData.Count <= 0)
            {
                return;
            }
            MainForm.TimeTrace("OnPaint", true);
            var offset = new Size(AutoScrollPosition.X, AutoScrollPosition.Y);
            int minY = e.ClipRectangle.Top - offset.Height;
            int maxY = e.ClipRectangle.Bottom - offset.Height;
            Color currentTextColor = Color.Black;
            Color currentBackColor = Color.White;
            int margin = 10;
            if (minY > margin)
                minY -= margin;
            maxY += margin;
            Graphics g = e.Graphics;
            // Centres the icons on the first text line: a 20-pixel font with 16-pixel cells moves
            // them down by 2.
            int adjust = (fontHeight - bulletWidth) / 2;
            for (int i = 0; i < itemData.Count; i++)
            {
                ItemData thisId = itemData[i];
                RectangleF rc = thisId.rect;
                if (rc.Top > maxY)
                {
                    break;
                }
                if ((int)rc.Bottom > minY)
                {
                    Item thisItem = Items[thisId.itemIndex];
                    rc.Y += offset.Height;
                    int x = (int)rc.Left;
                    int y = (int)rc.Top;
                    if (thisItem.Level > 0)
                    {
                        BulletType type;
                        // An item is drawn as a parent when the next item in the list is deeper,
                        // whether or not that item is laid out.
                        if (thisId.itemIndex < Items.Count - 1 && thisItem.Level < Items[thisId.itemIndex + 1].Level)
                            type = thisItem.Open ? BulletType.OpenParent : BulletType.ClosedParent;
                        else
                            type = BulletType.Simple;

                        x += (thisItem.Level - 1) * (bulletWidth + bulletMargin);
                        DrawBullet(g, x, y + adjust, thisItem.BulletColor, type, bulletWidth, bulletDiameter, bulletLineThickness);
                        x += bulletWidth + bulletMargin;
                        if (thisItem.ShowCheck)
                        {
                            g.DrawImage(thisItem.Check ? CheckedBitmap : UncheckedBitmap, x, y + adjust);
                            x += bulletWidth + bulletMargin;
                        }
                        if (thisItem.Attach != null)
                        {
                            if (thisItem.Attach.type == AttachmentType.Link)
                                g.DrawImage(LinkBitmap, x, y + adjust);
                            else
                                g.DrawImage(AttachBitmap, x, y + adjust);
                            x += bulletWidth + bulletMargin;
                        }
                    }

                    rc.X = x;
                    // The text area runs from after the icons to the right edge of the item's
                    // stored rectangle.
                    rc.Width = thisId.rect.Width + thisId.rect.X - x;
                    var textRect = new RECT(rc);
                    IntPtr hDC = g.GetHdc();
                    IntPtr hOld = SelectObject(hDC, hFont);
                    // Each GetHdc may start with the DC's own colours, so the first line sets them.
                    currentTextColor = currentBackColor = Color.Empty;
                    Rectangle[] itemRects = GetTextRects(hDC, thisItem.Text, textRect.Width, out int[] lineIndices, out Rectangle envelope);
                    int xOffset = textRect.Left;
                    int yOffset = textRect.Top;
                    bool highlight = false;
                    // Items in the multi-selection are drawn entirely in white on blue.
                    if (multiSelectRange != 0)
                    {
                        if (multiSelectRange < 0)
                        {
                            if (thisId.itemIndex <= multiSelectStart && thisId.itemIndex >= multiSelectStart + multiSelectRange)
                                highlight = true;
                        }
                        else
                        {
                            if (thisId.itemIndex >= multiSelectStart && thisId.itemIndex <= multiSelectStart + multiSelectRange)
                                highlight = true;
                        }
                    }

                    RECT lineRect;
                    string s = thisItem.Text;
                    int slen = s.Length;
                    if (slen > 0)
                        for (int j = 0, jMax = lineIndices.Length; j < jMax; j++)
                        {
                            int from = lineIndices[j];
                            int to = (j < jMax - 1 ? lineIndices[j + 1] : slen) - 1;
                            string t = s.Substring(from, to - from + 1);
                            lineRect = new RECT(
                                    xOffset + itemRects[from].X,
                                    yOffset + itemRects[from].Y,
                                    xOffset + itemRects[to].X + itemRects[to].Width,
                                    textRect.Top + itemRects[to].Bottom
                                    );
                            if (highlight)
                            {
                                SetTextColor(hDC, 0xffffff);
                                SetBkColor(hDC, MakeCOLORREF(Color.Blue));
                                currentTextColor = Color.White;
                                currentBackColor = Color.Blue;
                            }
                            else
                            {
                                // The DC colours are changed only when the wanted colour differs
                                // from the last one set.
                                if (thisItem.TextColor != currentTextColor)
                                {
                                    SetTextColor(hDC, MakeCOLORREF(thisItem.TextColor));
                                    currentTextColor = thisItem.TextColor;
                                }
                                if (thisItem.BackColor != currentBackColor)
                                {
                                    SetBkColor(hDC, MakeCOLORREF(thisItem.BackColor));
                                    currentBackColor = thisItem.BackColor;
                                }
                            }
                            ExtTextOut(hDC, lineRect.Left, lineRect.Top, 0, ref lineRect, t, (uint)(to - from + 1), null);
                            // The part of the character selection on this line is drawn again over
                            // it: for a line holding characters 10 to 19, a selection of 10 from
                            // 15 draws 15 to 19 here and 20 to 24 on the next line.
                            if (!highlight && thisId.itemIndex == currentItem && selectionLength > 0 && selectionStart <= to && selectionStart + selectionLength > from)
                            {
                                int start = selectionStart <= from ? from : selectionStart;
                                int end = selectionStart + selectionLength - 1 > to ? to : selectionStart + selectionLength - 1;
                                string u = s.Substring(start, end - start + 1);
                                var r = new RECT(
                                    xOffset + itemRects[start].X,
                                    yOffset + itemRects[start].Y,
                                    xOffset + itemRects[end].X + itemRects[end].Width,
                                    textRect.Top + itemRects[end].Bottom
                                    );
                                SetTextColor(hDC, 0xffffff);
                                SetBkColor(hDC, MakeCOLORREF(Color.Blue));
                                currentTextColor = Color.White;
                                currentBackColor = Color.Blue;
                                ExtTextOut(hDC, r.Left, r.Top, 0, ref r, u, (uint)(end - start + 1), null);
                            }
                        }
                    SelectObject(hDC, hOld);
                    g.ReleaseHdc(hDC);
                }
            }
            // Uses caretCharIndex, so after a drag the caret stays at the end the pointer moved
            // to.
            MoveCaretToChar(currentItem, caretCharIndex, false);
            MainForm.TimeTrace("OnPaint", false);
        }
        /// <summary>
        /// Packs a colour as a Win32 COLORREF, with red in the low byte and blue in the third,
        /// dropping alpha: blue (0, 0, 255) becomes 0xFF0000.
        /// </summary>
        private int MakeCOLORREF(Color color)
        {
            return color.R + (color.G << 8) + (color.B << 16);
        }
        /// <summary>
        /// Takes the new bounds and scrolls the caret's item back into view while the control is
        /// focused.
        /// </summary>
        public void OnSIPChange(Rectangle rect)
        {
            Bounds = rect;
            if (Items.Count > 0 && caret != null)
                MoveCaretToChar(currentItem, selectionStart, true);
        }
        public bool ValidIndex(int index)
        {
            if (index < 0)
                return false;
            if (index >= Items.Count)
                return false;
            return true;
        }
        /// <summary>
        /// The flag is shared by every instance, so changing it here affects all of them. After
        /// hiding, the caret leaves any item that has disappeared.
        /// </summary>
        public void SetHideChecked(bool value)
        {
            if (HideChecked == value)
                return;
            HideChecked = value;
            Redraw();
            if (value)
                CurrentItem = FindNewCurrentItem(CurrentItem, true);
        }
        /// <summary>
        /// Setting it to false clears the flag without raising ContentChanged.
        /// </summary>
        public bool Dirty
        {
            get { return dirty; }
            set { SetDirty(value); }
        }
        private void SetDirty(bool value)
        {
            dirty = value;
            if (dirty)
                OnContentChanged();
        }
    }
}
