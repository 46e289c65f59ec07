using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObveTro
{
    /// <summary>
    /// The bullet that follows the pointer while an item is dragged in the OutlineControl. It is
    /// painted as OutlineControl.DrawBullet paints an item's bullet: a circle of the item's colour
    /// with a black outline, centred vertically in a square of the bullet's width, with a minus
    /// sign for an open parent and a plus sign for a closed one.
    /// </summary>
    public class Bullet : Control
    {
        private int width;
        private int diameter;
        private int lineThickness;
        private Color color = Color.Black;
        private BulletType type = BulletType.Simple;

        /// <summary>
        /// When transparent is true, only the circle is painted and the outline shows through
        /// around it; otherwise the square is white, as DrawBullet paints it.
        /// </summary>
        public Bullet(int width, int diameter, int lineThickness, bool transparent)
        {
            this.width = width;
            this.diameter = diameter;
            this.lineThickness = lineThickness;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (transparent)
            {
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
            }
            else
                BackColor = Color.White;
        }

        public void Draw(Color color, BulletType type)
        {
            this.color = color;
            this.type = type;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int d = diameter;
            int x = 0;
            int y = (width - diameter) / 2;
            g.SmoothingMode = SmoothingMode.HighQuality;
            using (var brush = new SolidBrush(color))
                g.FillEllipse(brush, x, y, d, d);
            using (var pen = new Pen(Color.Black))
                g.DrawEllipse(pen, x, y, d, d);
            if (type != BulletType.Simple)
            {
                // The same signs, inset and contrast colour as DrawBullet.
                Color contrastColor = color.R + color.G + color.B > 400 ? Color.Black : Color.White;
                int off = (d - 2) / 3;
                int mid = y + d / 2;
                using (var pen = new Pen(contrastColor, lineThickness))
                {
                    g.DrawLine(pen, x + off, mid, x + d - off, mid);
                    if (type == BulletType.ClosedParent)
                        g.DrawLine(pen, x + d / 2, y + off, x + d / 2, y + d - off);
                }
            }
        }
    }
}
