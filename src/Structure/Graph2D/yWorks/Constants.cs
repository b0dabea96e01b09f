/*
 * Translates shape, arrow and edge-style enums, colors, booleans and font sizes into the tokens
 * and numbers a graph file writer emits. Enum members without a mapping throw
 * NotSupportedException. Tools has no members.
 */
using System;
using System.Drawing;
using Structure.Graph2D.IO;

namespace Structure.Graph2D.yWorks
{
	public class Constants
	{
		public static string Encode(NodeShape shape)
		{
			switch (shape)
			{
				case NodeShape.Rectangle:
					return "rectangle";
				case NodeShape.Rectangle3D:
					return "rectangle3d";
				case NodeShape.RoundRectangle:
					return "roundrectangle";
				default:
					throw new NotSupportedException(shape.ToString());
			}
		}

		private static string X2(int value)
		{
			// Pads single hex digits so each channel takes two characters; for example, 10 gives
			// "A" and then "0A".
			string text = value.ToString("X");
			if (text.Length < 2)
			{
				return "0" + text;
			}
			else
			{
				return text;
			}
		}

		public static string Encode(Color color)
		{
			// Alpha is dropped. For example, R=255, G=0, B=10 encodes as "#FF000A".
			return "#" + X2(color.R) + X2(color.G) + X2(color.B);
		}

		public static string Encode(ArrowStyle style)
		{
			switch (style)
			{
				case ArrowStyle.None:
					return "none";
				case ArrowStyle.Normal:
					return "standard";
				case ArrowStyle.Short:
					return "short";
				default:
					throw new NotSupportedException(style.ToString());
			}
		}

		public static string Encode(EdgeStyle style)
		{
			switch (style)
			{
				case EdgeStyle.Normal:
					return "line";
				case EdgeStyle.Dotted:
					return "dotted";
				case EdgeStyle.Dashed:
					return "dashed";
				default:
					throw new NotSupportedException(style.ToString());
			}
		}

		public static string Encode(bool value)
		{
			if (value)
			{
				return "true";
			}
			else
			{
				return "false";
			}
		}

		public static float EncodeFontSize(Font font)
		{
			// Converts points to pixels at 96 per inch and rounds; for example, 12 pt times 96/72
			// gives 16.
			return (float)Math.Round(font.SizeInPoints * 96 / 72);
		}
	}

	public class Tools
	{
	}
}
