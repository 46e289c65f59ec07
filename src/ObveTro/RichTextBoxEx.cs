using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ObveTro
{
    /// <summary>
    /// A RichTextBox that can lay its text out on printed pages. The text is printed as plain
    /// text in the control's Font and ForeColor, wrapped at words to the margin width.
    /// </summary>
    public class RichTextBoxEx : RichTextBox
    {
        // Measures and draws the lines of one print job; released by FormatRangeDone.
        private StringFormat printFormat;

        /// <summary>
        /// Lays out the characters from charFrom up to (not including) charTo in e.MarginBounds,
        /// one line below the other while the lines fit in its height, and draws them on
        /// e.Graphics unless measureOnly. Returns the index of the first character that did not
        /// fit, where the next page starts; charTo when everything fitted. A page always takes at
        /// least one line, so every call makes progress.
        /// </summary>
        public int FormatRange(bool measureOnly, PrintPageEventArgs e, int charFrom, int charTo)
        {
            string text = Text;
            int end = Math.Min(charTo, text.Length);
            Graphics g = e.Graphics;
            RectangleF bounds = e.MarginBounds;
            // MarginBounds is in hundredths of an inch; a page laid out in points takes it in points.
            if (g.PageUnit == GraphicsUnit.Point)
                bounds = new RectangleF(bounds.X * 0.72f, bounds.Y * 0.72f, bounds.Width * 0.72f, bounds.Height * 0.72f);
            float lineHeight = Font.GetHeight(g);

            if (printFormat == null)
                printFormat = new StringFormat(StringFormat.GenericTypographic);

            using (Brush brush = new SolidBrush(ForeColor))
            {
                int pos = charFrom;
                float y = bounds.Top;
                while (pos < end)
                {
                    if (pos > charFrom && y + lineHeight > bounds.Bottom)
                        return pos;

                    int next;
                    string line = NextLine(g, text, pos, end, bounds.Width, out next);
                    if (!measureOnly)
                        g.DrawString(line, Font, brush, bounds.Left, y, printFormat);
                    pos = next;
                    y += lineHeight;
                }
            }
            return charTo;
        }

        /// <summary>
        /// Ends a print job.
        /// </summary>
        public void FormatRangeDone()
        {
            if (printFormat != null)
            {
                printFormat.Dispose();
                printFormat = null;
            }
        }

        /// <summary>
        /// Returns the text of the line that starts at pos and sets next to the start of the
        /// following line. A line ends at a line break, or at the last space that lets it fit in
        /// width; a word wider than the whole line is broken where it stops fitting. The spaces
        /// at a wrap, and the line break, belong to no line.
        /// </summary>
        private string NextLine(Graphics g, string text, int pos, int end, float width, out int next)
        {
            int breakAt = text.IndexOf('\n', pos, end - pos);
            int segEnd = breakAt < 0 ? end : breakAt;

            int fit = segEnd - pos;
            if (fit > 0 && TextWidth(g, text, pos, fit) > width)
            {
                // The largest count that fits, at least one character.
                int lo = 1, hi = fit - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (TextWidth(g, text, pos, mid) <= width)
                        lo = mid;
                    else
                        hi = mid - 1;
                }
                fit = lo;
                if (text[pos + fit] != ' ')
                {
                    int space = text.LastIndexOf(' ', pos + fit - 1, fit);
                    if (space > pos)
                        fit = space - pos;
                }
                next = pos + fit;
                while (next < segEnd && text[next] == ' ')
                    next++;
                if (next < segEnd)
                    return text.Substring(pos, fit);
            }

            // The rest of the paragraph fits: the line ends at the line break.
            next = breakAt < 0 ? end : breakAt + 1;
            return text.Substring(pos, fit).TrimEnd('\r');
        }

        private float TextWidth(Graphics g, string text, int start, int length)
        {
            return g.MeasureString(text.Substring(start, length), Font, PointF.Empty, printFormat).Width;
        }
    }
}
