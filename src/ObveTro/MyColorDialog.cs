/*
 * Shows a fixed 48-color palette as a grid of 8 columns by 6 rows of framed squares, and lets the
 * user pick a color by clicking or by moving with the arrow keys and pressing Return. Painting
 * works out the square size and grid origin, and mouse hit-testing reuses them, so a click before
 * the first paint is ignored. The key handler turns row and column into the chosen color, and
 * painting turns the chosen color back into row and column. The chosen color is held in a static
 * field shared by all instances and is reset in each constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ObveTro
{
    public class MyColorDialog : Dialog
    {
        /// <summary>
        /// Eight columns by six rows; a cell's table index is column * 6 + row.
        /// </summary>
        private const int numColors = 8 * 6;

        /// <summary>
        /// Stored column by column: each source line of six entries is one on-screen column, drawn
        /// top to bottom. For example, column 1, row 3 is index 9, which is (255, 0, 0).
        /// </summary>
        private static readonly Color[] colorTable = new Color[numColors] {
            Color.FromArgb(0, 0, 0), Color.FromArgb(51, 51, 51), Color.FromArgb(102, 102, 102), Color.FromArgb(153, 153, 153), Color.FromArgb(204, 204, 204), Color.FromArgb(255, 255, 255),
            Color.FromArgb(51, 0, 0), Color.FromArgb(102, 0, 0), Color.FromArgb(153, 0, 0), Color.FromArgb(255, 0, 0), Color.FromArgb(255, 153, 153), Color.FromArgb(255, 204, 204),
            Color.FromArgb(102, 0, 102), Color.FromArgb(153, 0, 153), Color.FromArgb(204, 0, 204), Color.FromArgb(255, 0, 255), Color.FromArgb(255, 153, 255), Color.FromArgb(255, 204, 255),
            Color.FromArgb(0, 0, 102), Color.FromArgb(0, 0, 153), Color.FromArgb(0, 0, 204), Color.FromArgb(51, 51, 255), Color.FromArgb(153, 153, 255), Color.FromArgb(204, 204, 255),
            Color.FromArgb(0, 51, 51), Color.FromArgb(0, 102, 102), Color.FromArgb(0, 153, 153), Color.FromArgb(0, 204, 153), Color.FromArgb(153, 204, 204), Color.FromArgb(204, 255, 255),
            Color.FromArgb(0, 51, 0), Color.FromArgb(0, 102, 0), Color.FromArgb(0, 153, 0), Color.FromArgb(0, 204, 0), Color.FromArgb(153, 255, 153), Color.FromArgb(204, 255, 204),
            Color.FromArgb(102, 102, 0), Color.FromArgb(153, 153, 0), Color.FromArgb(204, 204, 51), Color.FromArgb(255, 255, 0), Color.FromArgb(255, 255, 153), Color.FromArgb(255, 255, 204),
            Color.FromArgb(102, 51, 0), Color.FromArgb(153, 51, 0), Color.FromArgb(255, 102, 0), Color.FromArgb(255, 153, 0), Color.FromArgb(255, 153, 102), Color.FromArgb(255, 204, 153),
        };

        /// <summary>
        /// Grey outline for unselected squares; red outline for the selected one.
        /// </summary>
        private readonly Color frameColor = Color.FromArgb(128, 128, 128);
        private readonly Color selectColor = Color.FromArgb(255, 0, 0);

        private const float frameWidth = 2.0F;
        private const float selectWidth = 2.0F;
        /// <summary>
        /// Taken off each square's side together with the frame width, which leaves visible spacing
        /// between neighbouring squares.
        /// </summary>
        private const int frameGap = 4;

        private IContainer components;

        /// <summary>
        /// Static, so every instance reads and writes the same value; the constructor overwrites it
        /// with the first palette entry.
        /// </summary>
        private static Color selectedColor;

        /// <summary>
        /// Keyboard cursor; panel_Paint rewrites it from the square whose color matches
        /// selectedColor.
        /// </summary>
        private int selectedColumn;
        private int selectedRow;

        /// <summary>
        /// Written by panel_Paint and read by panel_MouseDown; square stays 0 until the first
        /// paint.
        /// </summary>
        private int xStart;
        private int yStart;
        private int square;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        }

        #region Accessors

        public Color SelectedColor {
            get {
                return selectedColor;
            }
            set {
                selectedColor = value;
            }
        }

        public bool SetDefault {
            get {
                return checkSetDefault.Checked;
            }
        }

        #endregion

        #region Fields

        private CheckBox checkSetDefault;

        #endregion

        public MyColorDialog()
        {
            selectedRow = 0;
            selectedColumn = 0;

            selectedColor = colorTable[0];

            xStart = 0;
            yStart = 0;

            panel.Paint += panel_Paint;
            panel.MouseDown += panel_MouseDown;

            KeyDown += MyColorDialog_KeyDown;
            Resize += MyColorDialog_Resize;

            checkSetDefault = new CheckBox();
            buttonPanel.Controls.Add(checkSetDefault);
            checkSetDefault.Text = "Set Default";

            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Rectangle workingArea = Screen.GetWorkingArea(this);
            // Places the dialog a third of the way across and a quarter of the way down the
            // working area, at a third of its width and a quarter of its height. A 1920×1040 area
            // at the origin gives (640, 260, 640, 260).
            Bounds = new Rectangle(workingArea.X + workingArea.Width / 3, workingArea.Y + workingArea.Height / 4, workingArea.Width / 3, workingArea.Height / 4);
        }

        protected override void DoLayout()
        {
            base.DoLayout();

            int x = ButtonMargin;
            // Puts the checkbox one filler gap below the cancel button, two buttons wide.
            int y = cancelButton.Bottom + Filler;
            int width = ButtonWidth * 2;
            int height = ButtonHeight;

            checkSetDefault.Bounds = new Rectangle(x, y, width, height);
        }

        private void MyColorDialog_Resize(object sender, EventArgs e)
        {
            // Repainting recomputes square and the grid origin for the new size.
            panel.Invalidate();
        }

        private void MyColorDialog_KeyDown(object sender, KeyEventArgs e)
        {
            bool control = e.Control;

            // KeyData includes modifiers, so Shift+Up matches no case. Arrow moves wrap around, so
            // Left from column 0 goes to column 7.
            switch (e.KeyData) {
                case Keys.Up:
                    selectedRow--;
                    if (selectedRow < 0) {
                        selectedRow = 5;
                    }
                    break;
                case Keys.Down:
                    selectedRow++;
                    if (selectedRow > 5) {
                        selectedRow = 0;
                    }
                    break;
                case Keys.Left:
                    selectedColumn--;
                    if (selectedColumn < 0) {
                        selectedColumn = 7;
                    }
                    break;
                case Keys.Right:
                    selectedColumn++;
                    if (selectedColumn > 7) {
                        selectedColumn = 0;
                    }
                    break;
                case Keys.Control | Keys.Q:
                    if (control) {
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }
                    break;
                case Keys.Return:
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
            }

            // This runs after every key, even an unhandled one or Return, so selectedColor always
            // matches the cursor. For example, column 2, row 4 is index 16, which is (255, 153,
            // 255).
            int index = selectedColumn * 6 + selectedRow;
            selectedColor = colorTable[index];

            panel.Invalidate();
        }

        private void panel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.X < xStart) {
                return;
            }
            if (e.Y < yStart) {
                return;
            }
            // Guards the divisions below before any paint has set square.
            if (square == 0) {
                return;
            }

            int x = e.X - xStart;
            int y = e.Y - yStart;

            // Integer division maps a pixel to a cell, with the gap counted as part of the cell.
            // With square 40, x = 95 gives column 2.
            int column = x / square;
            int row = y / square;

            if (column >= 8 || row >= 6) {
                return;
            }

            int index = column * 6 + row;
            selectedColor = colorTable[index];
            panel.Invalidate();

            // A click inside the grid selects the color and closes the dialog at once.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void panel_Paint(object sender, PaintEventArgs e)
        {
            int m = 0;

            using (Pen framePen = new Pen(frameColor, frameWidth)) {
                using (Pen selectPen = new Pen(selectColor, selectWidth)) {
                    // The square side is the smaller of width / 10 and height / 8. Spare width is
                    // split evenly on both sides; spare height is divided by 3, so the grid sits
                    // above center. For a 400×240 panel, square is 30, xStart is 80 and yStart is
                    // 20.
                    int squareX = panel.Width / 10;
                    int squareY = panel.Height / 8;

                    if (squareX < squareY) {
                        square = squareX;

                        yStart = (panel.Height - square * 6) / 3;
                        xStart = (panel.Width - square * 8) / 2;
                    }
                    else {
                        square = squareY;

                        xStart = (panel.Width - square * 8) / 2;
                        yStart = (panel.Height - square * 6) / 3;
                    }

                    int offsetX = xStart;
                    int offsetY = yStart;

                    // With square 30 this gives 30 - 4 - 2 = 24 pixels.
                    int size = square - frameGap - (int)frameWidth;
                    bool selected = false;

                    // The outer loop steps through columns and the inner loop through rows, so m
                    // walks the table in the same column-major order as column * 6 + row.
                    for (int x = 0; x < 8; x++) {
                        for (int y = 0; y < 6; y++) {
                            Color color = colorTable[m++];

                            Rectangle r = new Rectangle(offsetX, offsetY, size, size);

                            using (SolidBrush brush = new SolidBrush(color)) {
                                Pen pen;

                                // Only RGB is compared, so a color set through SelectedColor with
                                // a different alpha still matches its palette entry.
                                if ((color.ToArgb() & 0x00FFFFFF) == (selectedColor.ToArgb() & 0x00FFFFFF)) {
                                    pen = selectPen;
                                    selectedColumn = x;
                                    selectedRow = y;

                                    selected = true;
                                }
                                else {
                                    pen = framePen;
                                }

                                e.Graphics.FillRectangle(brush, r);
                                e.Graphics.DrawRectangle(pen, r);
                            }

                            offsetY += square;
                        }
                        offsetX += square;
                        offsetY = yStart;
                    }

                    // When no entry matches, the cursor moves to the top-left and that square is
                    // outlined, but selectedColor keeps its unmatched value until a key or click
                    // changes it.
                    if (!selected) {
                        selectedColumn = 0;
                        selectedRow = 0;

                        Rectangle r = new Rectangle(xStart, yStart, size, size);
                        e.Graphics.DrawRectangle(selectPen, r);
                    }
                }
            }
        }
    }
}
