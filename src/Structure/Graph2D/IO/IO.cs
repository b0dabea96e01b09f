/*
 * Plain data records for graph nodes and edges shared by readers, the in-memory container and
 * writers; all fields are public and set directly. An Edge names its endpoints by node id and
 * carries bend points plus line and label styling; a Node carries its id, anchor point and box
 * styling.
 */
using System;
using System.Drawing;

namespace Structure.Graph2D.IO
{
	public class Edge
	{
		public int SourceId;
		public int TargetId;
		public bool SmoothBends;
		public EdgeStyle Style;

		/// <summary>
		/// Copies every field; bends go into a new array through AddConnectors, so adding bends to
		/// the clone leaves the original unchanged, while Font and strings are shared references.
		/// </summary>
		public Edge Clone()
		{
			Edge result = new Edge();
			result.SourceId = SourceId;
			result.TargetId = TargetId;
			result.SmoothBends = SmoothBends;
			result.Style = Style;

			result.Width = Width;
			result.Color = Color;
			result.TargetArrow = TargetArrow;
			result.Text = Text;
			result.BackgroundColor = BackgroundColor;
			result.TextColor = TextColor;
			result.Font = Font;
			result.TextVisible = TextVisible;
			result.Class = Class;
			result.Description = Description;
			result.Url = Url;
			result.AddConnectors(Connectors);

			return result;
		}

		public Edge()
		{
			Color = Color.Black;
			TargetArrow = ArrowStyle.Normal;
			BackgroundColor = Color.Empty;
			TextColor = Color.Black;
		}

		public Color Color;
		public ArrowStyle TargetArrow;
		public string Text;
		public Color BackgroundColor;
		public Color TextColor;
		public Font Font;

		/// <summary>
		/// The GraphML writer accepts at most 5 and writes no line style for 0 or less.
		/// </summary>
		public int Width = 1;
		public bool TextVisible = true;
		public string Class;
		/// <summary>
		/// Null until the first AddConnector call; holds bend points in path order.
		/// </summary>
		public Point[] Connectors;

		public void AddConnectors(Point[] connectors)
		{
			if (connectors != null)
			{
				foreach (Point connector in connectors)
				{
					AddConnector(connector);
				}
			}
		}

		/// <summary>
		/// Grows the array by one per call: three calls on a null array give lengths 1, 2, 3.
		/// </summary>
		public void AddConnector(Point connector)
		{
			if (Connectors == null)
			{
				Connectors = new Point[1];
			}
			else
			{
				Array.Resize<Point>(ref Connectors, Connectors.Length+1);
			}
			Connectors[Connectors.Length - 1] = connector;
		}

		public string Description;
		public string Url;
	}

	public class Node
	{
		public Node()
		{
			Anchor = new Point(0, 0);
			ShadowColor = Color.Empty;
			BorderColor = Color.Black;
			BackgroundColor = Color.White;
			TextColor = Color.Black;
			BorderStyle = EdgeStyle.Normal;
		}

		/// <summary>
		/// Container treats 0 as unassigned and gives the node a number when it is written.
		/// </summary>
		public int Id;
		public string Text;
		public Font Font;
		public NodeShape Shape;
		public int ShadowSize = 1;
		public Color ShadowColor;
		public Color BorderColor;
		public Color BackgroundColor;
		public Color TextColor;
		public EdgeStyle BorderStyle;
		public string Class;
		public Point Anchor;
		public string Description;
		public string Url;
	}
}
