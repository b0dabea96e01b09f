using System;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quest.Graph2D
{
    /// <summary>
    /// Represents the representation of an edge in a graph when displayed in a view.
    /// </summary>
    public class EdgeLayout : ICloneable
    {
        /// <summary>
        /// Creates a copy of the edge layout.
        /// </summary>
        /// <returns>A copy of the edge layout.</returns>
        public object Clone()
        {
            EdgeLayout result = new EdgeLayout();
            result.LineStyle = this.LineStyle;
            // The font, pen and brush are shared by reference between the copy and the original
            // rather than duplicated.
            result.Font = this.Font;
            result.TextStyle = this.TextStyle;
            return (result);
        }

        /// <summary>
        /// The line style for the edge itself and its arrows (if any).
        /// </summary>
        public Pen LineStyle;

        /// <summary>
        /// The font used to display label text.
        /// </summary>
        public Font Font;

        /// <summary>
        /// The brush used to draw the edge label text.
        /// </summary>
        public Brush TextStyle;

        /// <summary>
        /// Determines whether the specified arrowhead option is enabled, i.e. neither Flat nor NoAnchor.
        /// </summary>
        /// <param name="arrow">One of the LineCap values describing the anchor.</param>
        /// <returns>True is the anchor is enabled.</returns>
        private static bool UseArrow(System.Drawing.Drawing2D.LineCap arrow)
        {
            if (arrow == System.Drawing.Drawing2D.LineCap.Flat ||
                arrow == System.Drawing.Drawing2D.LineCap.NoAnchor)
                return false;
            return true;
        }

        /// <summary>
        /// Returns a boolean value depending on whether the from arrow should appear or not.
        /// </summary>
        public bool UseFromArrow
        {
            get
            {
                // This needs LineStyle to be set. Setup leaves it null when the line color is
                // Color.Empty.
                return UseArrow(this.LineStyle.StartCap);
            }
        }

        /// <summary>
        /// Returns a boolean value depending on whether the to arrow should appear or not.
        /// </summary>
        public bool UseToArrow
        {
            get
            {
                return UseArrow(this.LineStyle.EndCap);
            }
        }

        /// <summary>
        ///  Initializes the line style, font and text style of the edge layout.
        /// </summary>
        /// <param name="aFont">Font to use as the basis for drawing label text.</param>
        /// <param name="fontSizeShift">Amount by which size of Font argument is increased or decreased.</param>
        /// <param name="lineColor">Line color to use for both the arrow and the edge.</param>
        /// <param name="textColor">Color of label description text.</param>
        private void Setup(Color lineColor, Font aFont, float fontSizeShift, Color textColor)
        {
            // With no size shift the font is cloned, otherwise a new font is built from the name,
            // size, style and unit. A shift of -1 on a 9-point font gives 8 points.
            if (aFont != null)
                if (fontSizeShift == 0)
                    Font = (Font)aFont.Clone();
                else
                    Font = new Font(aFont.Name, aFont.Size + fontSizeShift, aFont.Style, aFont.Unit);
            // Color.Empty leaves the field as it was, which is null in a new instance.
            if (lineColor != Color.Empty)
                LineStyle = new Pen(lineColor);
            if (textColor != Color.Empty)
                TextStyle = new SolidBrush(textColor);
        }

        /// <summary>
        ///  Creates a default instance of EdgeLayout class.
        /// </summary>
        /// <param name="lineColor">Line color to use for both the arrow and the edge.</param>
        public EdgeLayout(Color lineColor)
        {
            // The label text is drawn in mid gray, in a font one point smaller than the default
            // control font.
            Setup(lineColor, Control.DefaultFont, -1, Color.FromArgb(128, 128, 128));
        }

        /// <summary>
        ///  Creates a default instance of EdgeLayout class.
        /// </summary>
        public EdgeLayout()
        {
            Setup(Color.Black, Control.DefaultFont, -1, Color.FromArgb(128, 128, 128));
        }
    }
}
