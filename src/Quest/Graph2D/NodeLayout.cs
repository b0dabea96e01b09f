/*
 * Holds the font, the text and background brushes and the border pen that a Node paints with. The
 * constructors clone the given font and create new brushes and pens from colors. Any color passed
 * as Color.Empty leaves its element null, so Node skips drawing that part. Clone shares the same
 * objects instead, so disposing them in one layout affects its clones.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.Graph2D
{

	public class NodeLayout : ICloneable
	{
		public Font Font;
		public Brush TextStyle, BackgroundStyle;
		public Pen BorderStyle;

		#region ICloneable Members

		public object Clone()
		{
			NodeLayout clone = new NodeLayout();
			clone.Font = this.Font;
			clone.TextStyle = this.TextStyle;
			clone.BackgroundStyle = this.BackgroundStyle;
			clone.BorderStyle = this.BorderStyle;
			return clone;
		}

		#endregion

		private void Setup(
			Color backgroundColor, Color borderColor, 
			Font aFont, Color textColor)
		{

			if (aFont != null)
				Font = (Font)(aFont.Clone());

			if (backgroundColor != Color.Empty)
				BackgroundStyle = new SolidBrush(backgroundColor);

			if (textColor != Color.Empty)
				TextStyle = new SolidBrush(textColor);

			if (borderColor != Color.Empty)
				BorderStyle = new Pen(borderColor);
		}

		public NodeLayout(
			Color backgroundColor, Color borderColor, 
			Font aFont, Color textColor)
		{
			Setup(backgroundColor, borderColor, aFont, textColor);
		}

		public NodeLayout(Color backgroundColor, Color borderColor, 
			Color textColor)
		{
			Setup(backgroundColor, borderColor, 
				Control.DefaultFont, textColor);
		}

		public NodeLayout()
		{
			// The parameterless form gives a white background, black border and text, and the
			// default control font.
			Setup(System.Drawing.Color.White, System.Drawing.Color.Black, 
				Control.DefaultFont, System.Drawing.Color.Black);
		}
	}


}
