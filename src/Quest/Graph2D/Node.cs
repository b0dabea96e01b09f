/*
 * Represents a graph node drawn as a rectangle centered on Position. Setting Label splits it on
 * '|' into lines and flags the lines that began with '+'. Calibrate then measures those lines with
 * the Layout font to set Size, LabelHeight and the per-line widths that PaintTo reads, so it has
 * to run after the label or layout changes and before painting. Bounds, HitTest and BoundaryHit
 * all derive from Position and Size.
 */
using System;
using System.Drawing;

namespace Quest.Graph2D
{
	public class Node: IGraphElement
	{
		public string Label
		{
			get
			{
				return pLabel;
			}

			set
			{
				// Example: "Name| +Sub " becomes the lines "Name" and "Sub" with group flags false
				// and true, because each piece is trimmed before the '+' test; null is stored as
				// empty.
				pLabel = (value == null) ? "" : value;

				if (pLabel == "") {
					pLabelLines = new string[0];
					pLabelGroups = new bool[0];
				} else {
					string[] temp = pLabel.Split('|');
					pLabelGroups = new bool[temp.Length];
					for (int i = 0; i < temp.Length; i++)
					{
						string work = temp[i].Trim();
						if (work.Length > 0 && work[0] == '+')
						{
							temp[i] = work.Remove(0, 1);
							pLabelGroups[i] = true;
						}
						else
						{
							temp[i] = work;
							pLabelGroups[i] = false;
						}
					}
					pLabelLines = temp;
				}
			}
		}


		public string[] LabelLines
		{
			get
			{
				return pLabelLines;
			}
		}

		private string pLabel = "";
		protected string[] pLabelLines = new string[0];
		protected bool[] pLabelGroups = new bool[0];	

		private const int HorizontalBorder = 2;
		private const int VerticalBorder = 1;
		public Point Position = new Point(0,0);
		public Size Size = new Size(0,0);
		public PointF Momentum = new PointF(0,0);
		public bool Selected;
		public bool Pin;
		internal bool Mark;
		/// <summary>
		/// Per-line pixel widths filled by Calibrate; null until Calibrate has run with a non-empty
		/// label.
		/// </summary>
		protected int[] LabelWidth;
		protected int LabelHeight;
		public NodeLayout Layout;
		public int Index;


		public Node()
		{
		}

		public virtual void Calibrate(Graphics canvas)
		{
			if (Layout == null)
				return;

			// The height of "M" is used as the height of every label line, and its width is the
			// minimum label width.
			SizeF SizeF = canvas.MeasureString("M", Layout.Font);
			LabelHeight = (int)SizeF.Height;


			if (Label != "")
			{
				LabelWidth = new int [pLabelLines.Length];
				float maxWidth = SizeF.Width;
				float totalHeight = 0;
				for (int i = 0; i < pLabelLines.Length; i++)
				{
					SizeF = canvas.MeasureString(pLabelLines[i], Layout.Font);
					LabelWidth[i] = (int)SizeF.Width;
					totalHeight += LabelHeight;

					if (maxWidth < SizeF.Width)
						maxWidth = SizeF.Width;
				}

				Size = new Size (
					(int)(maxWidth + HorizontalBorder * 2),
					(int)(totalHeight + VerticalBorder * 2));
			}
			else
			{
				// With no label the node is a square of 0.75 times the smaller bordered side of
				// "M". Example: "M" measuring 10 by 14 gives min(14, 16) * 0.75 = 10.5, so the
				// node is 10 by 10.
				float k = 0.75f;
				float d = Math.Min(
					(SizeF.Width + HorizontalBorder * 2) * k,
					(SizeF.Height + VerticalBorder * 2) * k);

				Size = new Size((int)d, (int)d);
			}
		}

		public virtual string ReferenceID()
		{
			return "";
		}

		public virtual string ID
		{
			get
			{
				return "";
			}
		}
		
		#region IGraphElement Members

		public Rectangle Bounds
		{
			get
			{
				return new Rectangle(
					Position.X - Size.Width / 2,
					Position.Y - Size.Height / 2,
					Size.Width,
					Size.Height
					);
			}
		}

		public object HitTest(int aX, int anY)
		{
			return Bounds.Contains(aX, anY) ? (object)this : null;
		}

		/// <summary>
		/// Steps outward from the center by the direction vector until a point falls outside
		/// bounds, then intersects the segment from the center to that point with the rectangle
		/// edges.
		/// </summary>
		public static Point BoundaryHit(Rectangle bounds, int directionX, int directionY)
		{
			Point center = 
				new Point(
					bounds.Left + bounds.Width / 2,
					bounds.Top + bounds.Height / 2);

			// if the following condition is not satisfied, we have
			// a problem with exiting loop below.
			if (directionX == 0 && directionY == 0)
				throw new ArgumentOutOfRangeException();

			Point pt = new Point(center.X + directionX, center.Y + directionY);

			while (bounds.Contains(pt))
			{
				pt.X += directionX;
				pt.Y += directionY;
			}

			return BoundaryHit(bounds, pt);
		}

		public Point BoundaryHit(int directionX, int directionY)
		{
			return BoundaryHit(Bounds, directionX, directionY);
		}

		/// <summary>
		/// Tests the left and right edges, then the top and bottom edges, using k and n as
		/// fractions along the center-to-lookAt segment. Example: for bounds (0,0,10,10) and lookAt
		/// (15,5), the right edge gives k = 0.5 and the result is (10,5). A lookAt inside the
		/// bounds crosses no edge, so the center is returned.
		/// </summary>
		public static Point BoundaryHit(Rectangle bounds, Point lookAt)
		{
			Point center = 
				new Point(
				bounds.Left + bounds.Width / 2,
				bounds.Top + bounds.Height / 2);
			Point a = center;
			Point b = lookAt;

			double n;
			int z;

			// Check vertical lines
			double h = (b.X - a.X);
			if (h != 0)
			{
				double k;
				k = ((double)(bounds.Left - a.X)) / h;
				if (k >= 0 && k <= 1)
				{
					z = (int)(a.Y + k * (b.Y - a.Y));
					if (z >= bounds.Top && z <= bounds.Bottom)
						return new Point(bounds.Left, z);
				}


				k = ((double)(bounds.Right - a.X)) / h;
				if (k >= 0 && k <= 1)
				{
					int z2 = (int)(a.Y + k * (b.Y - a.Y));
					if (z2 >= bounds.Top && z2 <= bounds.Bottom)
						return new Point(bounds.Right, z2);
				}
			}

			// Check horizontal lines
			double d = (b.Y - a.Y);
			if (d != 0)
			{
				n = ((double)(bounds.Top - a.Y)) / d;
				if (n >= 0 && n <= 1)
				{
					z = (int)(a.X + n * (b.X - a.X));
					if (z >= bounds.Left && z <= bounds.Right)
						return new Point(z, bounds.Top);
				}

				n = ((double)(bounds.Bottom - a.Y)) / d;
				if (n >= 0 && n <= 1)
				{
					int z2 = (int)(a.X + n * (b.X - a.X));
					if (z2 >= bounds.Left && z2 <= bounds.Right)
						return new Point(z2, bounds.Bottom);
				}
			}

			return a;
		}

		public Point BoundaryHit(Point lookAt)
		{
			return BoundaryHit(Bounds, lookAt);
		}

		public virtual void PaintTo(Graphics canvas)
		{
			if (Layout != null)
			{
				Rectangle r = Bounds;
				NodeLayout style;
				// A selected node paints with a fresh blue, black and white style instead of
				// Layout, and that style's objects are disposed at the end of this call.
				if (Selected)
					style = new NodeLayout(System.Drawing.Color.Blue, System.Drawing.Color.Black, System.Drawing.Color.White);
				else
					style = Layout;

				// Fill background
				if (style.BackgroundStyle != null)
					canvas.FillRectangle(style.BackgroundStyle, r);
				

				// Draw Text
				if (
					Label != "" && 
					style.Font != null && 
					style.TextStyle != null && 
					GraphElement.PixelSize(canvas, LabelHeight) >= 5
					)
				{
					// Lines start one border below the top and step down by LabelHeight, and each
					// is centered using its width from Calibrate.
					int textY = r.Top + VerticalBorder;
					for (int i = 0; i < pLabelLines.Length; i++)
					{
						canvas.DrawString(
							pLabelLines[i], 
							style.Font, 
							style.TextStyle, 
							r.Left + (r.Width - LabelWidth[i]) / 2,
							textY);

						// A layout without a border draws no group line either.
						if (pLabelGroups[i] && Layout.BorderStyle != null)
						{
							// The group line is drawn in gray across the top of its text line,
							// using a clone of the layout's border pen so that the pen's own color
							// is left as it was.
							System.Drawing.Pen aPen = 
								(System.Drawing.Pen)Layout.BorderStyle.Clone();

							aPen.Color = System.Drawing.Color.Gray;

							canvas.DrawLine(aPen, r.Left, textY, r.Right, textY);
							aPen.Dispose();
						}
						textY += LabelHeight;
					}
				}

				
				// Draw a frame around
				if (style.BorderStyle != null)
					canvas.DrawRectangle(style.BorderStyle, r.Left, r.Top, r.Width, r.Height);


                if (this.Pin)
                {
                    int dotRadius = 2;
                    Pen aPen = new Pen(Selected ? Color.White : Color.Black);
                    // Example: with radius 2, Right 50 and Top 20, the pin dot's 4-by-4 box starts
                    // at (44, 22), just inside the top-right corner.
                    canvas.DrawEllipse(aPen, r.Right - 1 - 2 * dotRadius - 1, r.Top + 1 + 1, 
                        2 * dotRadius, 2 * dotRadius);
                    aPen.Dispose();
                }

				// The selection style is made for this paint alone.
				if (Selected)
				{
					style.Font.Dispose();
					style.TextStyle.Dispose();
					style.BackgroundStyle.Dispose();
					style.BorderStyle.Dispose();
				}
			}
		}

		public static bool Contains(string text, string filterExpression)
		{
			// Case-insensitive substring test through ToUpper; a null text gives false.
			return text != null 
				&& text.ToUpper().IndexOf(filterExpression.ToUpper()) >= 0;
		}

		public virtual bool Contains(string filterExpression)
		{
			return Contains(Label, filterExpression);
		}

		#endregion
	}
}
