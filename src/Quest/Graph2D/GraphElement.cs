using System;
using System.Drawing;

namespace Quest.Graph2D
{
	/// <summary>
	/// Helpers shared by the painted graph elements.
	/// </summary>
	public class GraphElement
	{
		/// <summary>
		/// The size in screen pixels of a length in graph units under the canvas transform,
		/// which holds the view's zoom.
		/// </summary>
		public static float PixelSize(Graphics canvas, int length)
		{
			PointF[] vector = new PointF[] { new PointF(0, length) };
			using (var transform = canvas.Transform)
			{
				transform.TransformVectors(vector);
			}
			return (float)Math.Sqrt(vector[0].X * vector[0].X + vector[0].Y * vector[0].Y);
		}
	}
}
