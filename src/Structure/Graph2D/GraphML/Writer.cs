/*
 * Writes a graph as GraphML with yWorks graphics elements into a stream. The constructor opens the
 * graphml root, declares the six data keys d0 to d5 and leaves a directed graph element open. Each
 * Write call then emits one complete node or edge element inside it. Close ends the graph and root
 * elements and closes the stream, so the document is only well formed after Close. Node element
 * ids are "n" plus the node's Id, and edge endpoints use the same form, so they match.
 */
using System;
using System.Text;
using Structure.Graph2D.IO;
using System.IO;
using System.Xml;
using System.Drawing;
using Structure.Graph2D.yWorks;
using System.Globalization;

namespace Structure.Graph2D.GraphML
{
	public class Writer: WriterBase
	{
		/// <summary>
		/// Padding added on each side of a measured label, so a labelled node's box is the text
		/// size plus 4 in each direction.
		/// </summary>
		private const int HorizontalSpace = 2;
		private const int VerticalSpace = 2;

		private XmlWriter _writer;
		/// <summary>
		/// Counter that names edges e0, e1, … in the order they are written; it is never reset.
		/// </summary>
		private int _edgeId = 0;

		/// <summary>
		/// FileMode.Create truncates an existing file; the stream is closed by Close through
		/// CloseOutput.
		/// </summary>
		public Writer(string fileName)
			: this(new System.IO.FileStream(fileName, FileMode.Create, FileAccess.Write))
		{
		}

		public Writer(Stream stream)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			// With CloseOutput set, closing the XmlWriter also closes the stream passed in, so the
			// writer takes ownership of it.
			settings.CloseOutput = true;
			// Text and names are written without XmlWriter's character-range check.
			settings.CheckCharacters = false;
			settings.Encoding = Encoding.UTF8;
			settings.ConformanceLevel = ConformanceLevel.Document;
			_writer = XmlWriter.Create(stream, settings);

			_writer.WriteStartElement("graphml", "http://graphml.graphdrawing.org/xmlns/graphml");
			// Binds the y prefix at the root so that "y:..." names split in WriteStartElement
			// resolve to the yWorks namespace.
			_writer.WriteAttributeString("xmlns", "y", null, "http://www.yworks.com/xml/graphml");

			//<key for="node" id="d0" yfiles.type="nodegraphics"/>
			WriteElement("key", "for", "node", "id", "d0", "yfiles.type", "nodegraphics");

			//<key for="node" id="d1" attr.name="description" attr.type="string"/>
			WriteElement("key", "for", "node", "id", "d1", "attr.name", "description", "attr.type", "string");

			//<key for="edge" id="d2" yfiles.type="edgegraphics"/>
			WriteElement("key", "for", "edge", "id", "d2", "yfiles.type", "edgegraphics");

			//<key for="edge" id="d3" attr.name="description" attr.type="string"/>
			WriteElement("key", "for", "edge", "id", "d3", "attr.name", "description", "attr.type", "string");

			//<key for="edge" id="d4" attr.name="url" attr.type="string"/>
			WriteElement("key", "for", "edge", "id", "d4", "attr.name", "url", "attr.type", "string");

			//<key for="node" id="d5" attr.name="url" attr.type="string"/>
			WriteElement("key", "for", "node", "id", "d5", "attr.name", "url", "attr.type", "string");

			// Left open on purpose; Close writes its end tag and then the root's.
			WriteStartElement("graph", "edgedefault", "directed");
		}

		private void WriteStartElement(string node)
		{
			// The null binds to the params array itself, so no attributes are written.
			WriteStartElement(node, null);
		}

		/// <summary>
		/// Attributes are alternating name and value strings; an odd count makes attributes[i + 1]
		/// throw IndexOutOfRangeException. A name such as "y:Path" is split into prefix "y" and
		/// local name "Path", and the prefix is looked up among the namespaces already in scope.
		/// </summary>
		private void WriteStartElement(string node, params string[] attributes)
		{
			int index = node.IndexOf(":");

			if (index >= 0)
			{
				_writer.WriteStartElement(node.Substring(0, index), node.Substring(index + 1), null);
			}
			else
			{
				_writer.WriteStartElement(node);
			}

			if (attributes != null)
			{
				for (int i = 0; i < attributes.Length; i += 2)
				{
					_writer.WriteAttributeString(attributes[i], attributes[i + 1]);
				}
			}
		}

		private void WriteEndElement()
		{
			_writer.WriteEndElement();
		}

		/// <summary>
		/// Writes an empty element carrying only the given attributes.
		/// </summary>
		private void WriteElement(string node, params string[] attributes)
		{
			WriteStartElement(node, attributes);
			WriteEndElement();
		}

		private string EdgeId(int no)
		{
			return "e" + no.ToString();
		}

		private string NodeId(int no)
		{
			return "n" + no.ToString();
		}

		private static string Encode(string plainText)
		{
			return plainText;

		}

		/// <summary>
		/// Emits edge &gt; data d2 &gt; y:PolyLineEdge holding the path, label, line style, arrows
		/// and bend style, then optional description (d3) and url (d4) data.
		/// </summary>
		public override void Write(Edge edge)
		{
			WriteStartElement("edge", "id", EdgeId(_edgeId++), "source", NodeId(edge.SourceId), "target", NodeId(edge.TargetId));
			WriteStartElement("data", "key", "d2");
			WriteStartElement("y:PolyLineEdge");

			if ((edge.Connectors != null) && (edge.Connectors.Length > 0))
			{
				// Port offsets are zero; each connector becomes one y:Point bend, in array order.
				WriteStartElement("y:Path", "sx", "0.0", "sy", "0.0", "tx", "0.0", "ty", "0.0");

				for (int i = 0; i < edge.Connectors.Length; i++)
				{
					WriteElement("y:Point", "x", edge.Connectors[i].X.ToString(), "y", edge.Connectors[i].Y.ToString());
				}

				WriteEndElement();
			}

			if (!String.IsNullOrEmpty(edge.Text))
			{
				// When the background is empty the attribute pair becomes
				// hasBackgroundColor="false"; otherwise backgroundColor carries the encoded
				// colour. Font is read here, so an edge with text needs a Font.
				WriteStartElement("y:EdgeLabel",
					"alignment", "center",
					edge.BackgroundColor.IsEmpty ? "hasBackgroundColor" : "backgroundColor",
					edge.BackgroundColor.IsEmpty ? "false" : Constants.Encode(edge.BackgroundColor),
					"fontFamily", edge.Font.Name,
					"fontSize", Constants.EncodeFontSize(edge.Font).ToString(NumberFormatInfo.InvariantInfo),
					"fontStyle", "plain",
					"hasLineColor", "false",
					"modelName", "three_center",
					"modelPosition", "tcentr",
					"textColor", Constants.Encode(edge.TextColor),
					"visible", Constants.Encode(edge.TextVisible)
					);
				_writer.WriteString(Encode(edge.Text));
				WriteEndElement();
			}

			// A width of 0 or less writes no y:LineStyle; widths above 5, e.g. 6, throw
			// ArgumentOutOfRangeException.
			if (edge.Width > 0)
			{
				if (edge.Width > 5) throw new ArgumentOutOfRangeException();
				WriteElement("y:LineStyle", "color", Constants.Encode(edge.Color), "type", Constants.Encode(edge.Style), "width", edge.Width.ToString());
			}

			WriteElement("y:Arrows", "source", "none", "target", Constants.Encode(edge.TargetArrow));

			if (edge.SmoothBends)
			{
				WriteElement("y:BendStyle", "smoothed", "true");
			}

			// Closes y:PolyLineEdge, then the d2 data element.
			WriteEndElement();
			WriteEndElement();

			if (!String.IsNullOrEmpty(edge.Description))
			{
				WriteStartElement("data", "key", "d3");
				_writer.WriteString(Encode(edge.Description));
				WriteEndElement();
			}

			if (!String.IsNullOrEmpty(edge.Url))
			{
				WriteStartElement("data", "key", "d4");
				_writer.WriteString(Encode(edge.Url));
				WriteEndElement();
			}

			WriteEndElement();
		}

		/// <summary>
		/// Emits node &gt; data d0 &gt; y:ShapeNode with geometry, optional label, shape, fill,
		/// border and shadow, then optional description (d1) and url (d5) data.
		/// </summary>
		public override void Write(Node node)
		{
			WriteStartElement("node", "id", NodeId(node.Id));
			WriteStartElement("data", "key", "d0");
			WriteStartElement("y:ShapeNode");

			if (!String.IsNullOrEmpty(node.Text))
			{
				// The box is the measured text, truncated to whole pixels by ToSize, plus padding,
				// centred on Anchor with integer division: text 40x12 gives 44x16, and anchor
				// (100,50) gives x 78, y 42.
				SizeF size = Canvas.MeasureString(node.Text, node.Font);
				Size textSize = size.ToSize();
				textSize.Width += HorizontalSpace * 2;
				textSize.Height += VerticalSpace * 2;

				WriteElement("y:Geometry",
					"x", (node.Anchor.X - textSize.Width / 2).ToString(),
					"y", (node.Anchor.Y - textSize.Height / 2).ToString(),
					"width", textSize.Width.ToString(),
					"height", textSize.Height.ToString()
					);

				WriteStartElement("y:NodeLabel",
					"alignment", "center",
					"autoSizePolicy", "content",
					"fontFamily", node.Font.Name,
					"fontSize", Constants.EncodeFontSize(node.Font).ToString(NumberFormatInfo.InvariantInfo),
					"fontStyle", "plain",
					"hasBackgroundColor", "false",
					"hasLineColor", "false",
					"modelName", "internal",
					"modelPosition", "c",
					"textColor", Constants.Encode(node.TextColor)
					);
				_writer.WriteString(Encode(node.Text));
				WriteEndElement();
			}
			else
			{
				// An unlabelled node gets a fixed 10x10 box; anchor (100,50) gives x 95, y 45.
				Size textSize = new Size(10, 10);

				WriteElement("y:Geometry",
					"x", (node.Anchor.X - textSize.Width / 2).ToString(),
					"y", (node.Anchor.Y - textSize.Height / 2).ToString(),
					"width", textSize.Width.ToString(),
					"height", textSize.Height.ToString()
					);
			}

			WriteElement("y:Shape", "type", Constants.Encode(node.Shape));

			if (node.BackgroundColor.IsEmpty)
			{
				WriteElement("y:Fill", "hasColor", "false");
			}
			else
			{
				WriteElement("y:Fill", "color", Constants.Encode(node.BackgroundColor));
			}

			if (node.BorderColor.IsEmpty)
			{
				WriteElement("y:BorderStyle", "hasColor", "false");
			}
			else
			{
				WriteElement("y:BorderStyle", "color", Constants.Encode(node.BorderColor), "type", Constants.Encode(node.BorderStyle));
			}

			// Needs both a positive size and a colour; Node's default ShadowColor is empty, so by
			// default no shadow is written.
			if (node.ShadowSize > 0 && !node.ShadowColor.IsEmpty)
			{
				WriteElement("y:DropShadow", "color", Constants.Encode(node.ShadowColor), "offsetX", node.ShadowSize.ToString(), "offsetY", node.ShadowSize.ToString());
			}

			// Closes y:ShapeNode, then the d0 data element.
			WriteEndElement();
			WriteEndElement();

			if (!String.IsNullOrEmpty(node.Description))
			{
				WriteStartElement("data", "key", "d1");
				_writer.WriteString(Encode(node.Description));
				WriteEndElement();
			}

			if (!String.IsNullOrEmpty(node.Url))
			{
				WriteStartElement("data", "key", "d5");
				_writer.WriteString(Encode(node.Url));
				WriteEndElement();
			}

			WriteEndElement();
		}

		public override void Close()
		{
			// Setting _writer to null makes a second Close skip straight to base.Close.
			if (_writer != null)
			{
				// Ends the graph element, then the graphml root.
				WriteEndElement();
				WriteEndElement();

				_writer.Close();
				_writer = null;
			}
			base.Close();
		}
	}
}
