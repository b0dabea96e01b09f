/*
 * Reads a text diagram file whose first line must be "EDGE Diagram File" and reports its boxes as
 * nodes and its connector chains as edges through the ReaderBase Add calls. Load runs Parse, which
 * first cleans the lines in place and then walks the braced blocks, filling dictionaries of figure
 * styles, figures, labels, connectors and staples. Figures that have a style and a symbol become
 * nodes. FlowCreator then builds a lookup of connectors and walks from each styled figure back
 * through pass-through figures, and each chain it finds becomes one edge with bends. The parsing
 * helpers share a cursor (_lines, _line, _linePointer, _name) that each block loader moves
 * forward, and Close always runs at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Structure.Graph2D.IO;

namespace Structure.Graph2D.PaceStar
{
	public class Reader : ReaderBase
	{
		#region Support classes

		/// <summary>
		/// Style values that a figure copies when its STYLE key is read. The colors start at the
		/// defaults, so a style without a color key keeps them. FontSize 0 and a null FontName mean
		/// unset.
		/// </summary>
		private class FigureStyle
		{
			public Color FillColor;
			public Color BorderColor;
			public Color TextColor;
			public int FontSize;
			public string FontName;

			public FigureStyle()
			{
				FillColor = DefaultFillColor;
				BorderColor = DefaultBorderColor;
				TextColor = DefaultTextColor;
			}
		}

		private class FigureStyles : Dictionary<string, FigureStyle>
		{
			/// <summary>
			/// Unlike the indexer, returns null for an unknown id instead of throwing. The Get
			/// methods of the other dictionaries below work the same way.
			/// </summary>
			public FigureStyle Get(string id)
			{
				FigureStyle result;
				if (!TryGetValue(id, out result))
					result = null;
				return result;
			}
		}

		/// <summary>
		/// One diagram box, or a label when IsLabel is set. Bounds are in diagram units and are
		/// turned into graph coordinates by DiagramToGraph. Labels is filled by staples of type 2.
		/// </summary>
		private class Figure
		{
			public string ID;
			public string Style;
			public string Text;
			public bool HasSymbol;
			public bool IsLabel;
			public Rectangle Bounds;
			public string Link;
			public Color FillColor;
			public Color BorderColor;
			public Color TextColor;
			public bool Shadow;
			public Labels Labels = new Labels();
			public int FontSize;
			public string FontName;

			public Figure()
			{
				Bounds = Rectangle.Empty;
				FillColor = DefaultFillColor;
				BorderColor = DefaultBorderColor;
				TextColor = DefaultTextColor;
			}
		}

		private class Figures : Dictionary<string, Figure>
		{
			public Figure Get(string id)
			{
				Figure result;
				if (!TryGetValue(id, out result))
					result = null;
				return result;
			}
		}

		private class Label : Figure
		{
			#region Inner types

			public enum LabelPosition
			{
				Unknown,
				StartPoint,
				EndPoint
			}

			#endregion

			public LabelPosition Position;

			public Label() { }

			/// <summary>
			/// Copies the drawing fields and forces IsLabel to true. FontSize, FontName and Labels
			/// are not copied.
			/// </summary>
			public Label(Figure source)
			{
				ID = source.ID;
				Style = source.Style;
				Text = source.Text;
				HasSymbol = source.HasSymbol;
				IsLabel = true;
				Bounds = source.Bounds;
				Link = source.Link;
				FillColor = source.FillColor;
				BorderColor = source.BorderColor;
				TextColor = source.TextColor;
				Shadow = source.Shadow;
			}
		}

		private class Labels : Dictionary<string, Label>
		{
			public Label Get(string id)
			{
				Label result;
				if (!TryGetValue(id, out result))
					result = null;
				return result;
			}

			/// <summary>
			/// Keys the label by its own ID. Dictionary.Add throws ArgumentException for an ID that
			/// is already present, and a null item fails when item.ID is read.
			/// </summary>
			public void Add(Label item)
			{
				Add(item.ID, item);
			}
		}

		/// <summary>
		/// FromFigure and ToFigure hold the IDs given by FIGURE1 and FIGURE2, or "" when the file
		/// gives -1. Direction comes from the arrow ends in LoadConnector.
		/// </summary>
		private class Connector
		{
			#region Inner types

			public enum ConnectorDirection
			{
				None,
				FromTo,
				Both
			};
			#endregion

			public string ID;
			public string Style;
			public string FromFigure;
			public string ToFigure;
			public int PenStyle;
			public ConnectorDirection Direction;
			public Color Color;
			public Labels Labels = new Labels();
		}

		private class Connectors : Dictionary<string, Connector>
		{
			public Connector Get(string id)
			{
				Connector result;
				if (!TryGetValue(id, out result))
					result = null;
				return result;
			}
		}

		private class ConnectorList : List<Connector>
		{ }

		/// <summary>
		/// Links a label to a connector or to a figure. Style holds the STAPLETYPE value, and
		/// LoadStaple acts on it only for the values 1 to 3.
		/// </summary>
		private class Staple
		{
			public string ID;
			public int Style;
			public string FromFigure;
			public string ToFigure;
			public string Connector;
		}

		private class Staples : Dictionary<string, Staple>
		{ }

		/// <summary>
		/// An ordered chain of connectors from one figure to another, passing through jump points.
		/// For each connector a reverse flag records whether the walking order runs against its
		/// stored FIGURE1 to FIGURE2 order. FromFigure and ToFigure are the ends of the whole chain
		/// and are recomputed after every public Add or Insert.
		/// </summary>
		private class Flow
		{
			#region Inner types

			/// <summary>
			/// Stores one '0' or '1' character per connector in a string that is kept parallel to
			/// Connectors. Insert prepends and Add appends, so index i always belongs to
			/// Connectors[i].
			/// </summary>
			private class BitFlags
			{
				public bool this[int index]
				{
					get { return Decode(_codes[index]); }
				}

				public void Add(bool value)
				{
					_codes += Encode(value);
				}

				public void Insert(bool value)
				{
					_codes = Encode(value) + _codes;
				}

				#region Strange codecs

				private static bool Decode(char c)
				{
					return c == '1';
				}

				private static char Encode(bool value)
				{
					return value ? '1' : '0';
				}

				#endregion

				private string _codes = "";
			}

			#endregion

			public string FromFigure;
			public string ToFigure;
			public ConnectorList Connectors = new ConnectorList();
			private BitFlags _reverseConnectors = new BitFlags();

			public Flow()
			{ }

			/// <summary>
			/// Rebuilds the list through the private Add so each flag stays with its connector.
			/// This gives each branch of the search its own list, and the ends are copied directly
			/// because the private Add does not rebind them.
			/// </summary>
			public Flow(Flow source)
			{
				FromFigure = source.FromFigure;
				ToFigure = source.ToFigure;
				for (int i = 0; i < source.Connectors.Count; i++)
					Add(source.Connectors[i], source._reverseConnectors[i]);
			}

			private void Insert(Connector connector, bool reverse)
			{
				_reverseConnectors.Insert(reverse);
				Connectors.Insert(0, connector);
			}

			/// <summary>
			/// fromFigure and toFigure are the connector's ends in walking order.
			/// </summary>
			public void Insert(Connector connector, string fromFigure, string toFigure)
			{
				// Example: a connector stored as A to B and walked from B to A has FromFigure "A"
				// equal to toFigure "A", so reverse is true, and FetchPoints then yields B then A.
				bool reverse = connector.FromFigure == toFigure || connector.ToFigure == fromFigure;
				Insert(connector, reverse);
				// Rebinding after every insert keeps FromFigure at the walking start of the first
				// connector and ToFigure at the walking end of the last one.
				BindEnds();
			}

			private void Add(Connector connector, bool reverse)
			{
				_reverseConnectors.Add(reverse);
				Connectors.Add(connector);
			}

			public void Add(Connector connector, string fromFigure, string toFigure)
			{
				bool reverse = connector.FromFigure == toFigure || connector.ToFigure == fromFigure;
				Add(connector, reverse);
				BindEnds();
			}

			/// <summary>
			/// Returns the connector's ends in walking order, swapping the stored ends when its
			/// reverse flag is set.
			/// </summary>
			public void FetchPoints(int connectorIndex, out string fromFigure, out string toFigure)
			{
				Connector connector = Connectors[connectorIndex];
				if (_reverseConnectors[connectorIndex])
				{
					fromFigure = connector.ToFigure;
					toFigure = connector.FromFigure;
				}
				else
				{
					fromFigure = connector.FromFigure;
					toFigure = connector.ToFigure;
				}
			}

			private void BindEnds()
			{
				string discarded;
				// Needs at least one connector. BindEnds is only called right after one has been
				// added.
				FetchPoints(0, out FromFigure, out discarded);
				FetchPoints(Connectors.Count - 1, out discarded, out ToFigure);
			}

			/// <summary>
			/// Checks both stored ends of every connector, so it tells whether a figure already
			/// appears anywhere in the chain. The search uses it to avoid walking in circles.
			/// </summary>
			public bool Contains(string figureID)
			{
				foreach (Connector c in Connectors)
					if (c.FromFigure == figureID || c.ToFigure == figureID)
						return true;
				return false;
			}

			/// <summary>
			/// The style, pen and color of a flow come from its first connector. An empty flow
			/// gives null, 0 and DefaultLineColor.
			/// </summary>
			private bool GetConnector(out Connector connector)
			{
				if (Connectors.Count == 0)
				{
					connector = null;
					return false;
				}
				connector = Connectors[0];
				return true;
			}

			public string Style
			{
				get
				{
					Connector connector;
					return GetConnector(out connector) ? connector.Style : null;
				}
			}

			public int PenStyle
			{
				get
				{
					Connector connector;
					return GetConnector(out connector) ? connector.PenStyle : 0;
				}
			}

			public Color Color
			{
				get
				{
					Connector connector;
					return GetConnector(out connector) ? connector.Color : DefaultLineColor;
				}
			}
		}

		private class Flows : List<Flow>
		{ }

		private class FlowCreator
		{
			#region Inner types

			/// <summary>
			/// A sparse matrix keyed by "input;output" strings whose values are the connectors. Set
			/// replaces any existing entry for the same pair.
			/// </summary>
			private class DependencyMatrix : Dictionary<string, object>
			{
				private string Key(string input, string output)
				{
					return input + ";" + output;
				}

				public void Set(string input, string output, object value)
				{
					string key = Key(input, output);
					object item;
					if (TryGetValue(key, out item))
						Remove(key);
					Add(key, value);
				}

				public object Get(string input, string output)
				{
					string key = Key(input, output);
					object result;
					if (!TryGetValue(key, out result))
						result = null;
					return result;
				}

				/// <summary>
				/// Returns the first part of every key whose second part is output. Example: keys
				/// "A;B", "C;B" and "B;D" with output "B" give A and C, in the dictionary's
				/// enumeration order.
				/// </summary>
				public StringList SelectInputs(string output)
				{
					StringList result = new StringList();
					foreach (string key in Keys)
						if (key.EndsWith(";" + output))
							result.Add(key.Substring(0, key.Length - (1 + output.Length)));
					return result;
				}
			}

			#endregion

			private string[] _figureStyles;
			private string[] _connectorStyles;
			private Reader _owner;
			private DependencyMatrix _connections;

			public static Flows CreateFlows(Reader owner, string[] figureStyles, string[] connectorStyles)
			{
				FlowCreator worker = new FlowCreator(owner, figureStyles, connectorStyles);
				return worker.Execute();
			}

			public FlowCreator(Reader owner, string[] figureStyles, string[] connectorStyles)
			{
				_owner = owner;
				// A null mask list becomes "*", which matches any non-empty style.
				_figureStyles = (figureStyles == null) ? new string[1] { "*" } : figureStyles;
				_connectorStyles = (connectorStyles == null) ? new string[1] { "*" } : connectorStyles;
			}

			/// <summary>
			/// A mask ending in '*' matches by prefix, and any other mask needs an exact match.
			/// Example: "Proc*" compares the first 4 characters, so it matches "Process" but not
			/// "Pro". A null or empty style never matches.
			/// </summary>
			private bool Match(string style, string styleMask)
			{
				if (string.IsNullOrEmpty(style))
					return false;
				if (!string.IsNullOrEmpty(styleMask) && styleMask.EndsWith("*"))
				{
					int length = styleMask.Length - 1;
					if (style.Length < length)
						return false;
					return style.Substring(0, length) == styleMask.Substring(0, length);
				}
				return style == styleMask;
			}

			private bool Match(string style, string[] styles)
			{
				foreach (string styleMask in styles)
					if (Match(style, styleMask))
						return true;
				return false;
			}

			private bool IsTerminal(Figure figure)
			{
				return Match(figure.Style, _figureStyles);
			}

			private bool IsTerminal(string figureID)
			{
				return IsTerminal(_owner.GetFigure(figureID));
			}

			/// <summary>
			/// A figure with no style or no symbol is treated as a pass-through point. Load makes
			/// no node for it, and chains are extended through it.
			/// </summary>
			public static bool IsJumpPoint(Figure figure)
			{
				return string.IsNullOrEmpty(figure.Style) || !figure.HasSymbol;
			}

			private bool IsJumpPoint(string figureID)
			{
				return IsJumpPoint(_owner.GetFigure(figureID));
			}

			/// <summary>
			/// Extends an existing chain backwards. Each figure with a matrix entry toward the
			/// chain's current start is put in front of the chain. A terminal figure closes the
			/// chain into a new flow, a jump point leads to a recursive step, and any other figure
			/// is dropped. Figures already in the chain are skipped, and unlike the first step,
			/// this step does not check the connector's direction.
			/// </summary>
			private void SearchForOutputs(Flows flows, Figure inputFigure, Flow template)
			{
				foreach (string outputID in _connections.SelectInputs(inputFigure.ID))
				{
					if (template.Contains(outputID))
						continue;
					Connector outputConnector = (Connector)_connections.Get(outputID, inputFigure.ID);
					if (IsTerminal(outputID))
					{
						Flow resultFlow = new Flow(template);
						resultFlow.Insert(outputConnector, outputID, inputFigure.ID);
						flows.Add(resultFlow);
					}
					else if (IsJumpPoint(outputID))
					{
						Flow jumpFlow = new Flow(template);
						jumpFlow.Insert(outputConnector, outputID, inputFigure.ID);
						SearchForOutputs(flows, _owner.GetFigure(outputID), jumpFlow);
					}
				}
			}

			/// <summary>
			/// First step from a terminal figure. Only connectors with an arrow (FromTo or Both)
			/// can start a chain. Connectors with Direction None are skipped here, even though the
			/// matrix lets later steps pass through them in either direction.
			/// </summary>
			private void SearchForOutputs(Flows flows, Figure inputFigure)
			{
				foreach (string outputID in _connections.SelectInputs(inputFigure.ID))
				{
					Connector outputConnector = (Connector)_connections.Get(outputID, inputFigure.ID);
					if (outputConnector.Direction != Connector.ConnectorDirection.FromTo && outputConnector.Direction != Connector.ConnectorDirection.Both)
						continue;
					if (IsTerminal(outputID))
					{
						Flow resultFlow = new Flow();
						resultFlow.Add(outputConnector, outputID, inputFigure.ID);
						flows.Add(resultFlow);
					}
					else if (IsJumpPoint(outputID))
					{
						Flow jumpFlow = new Flow();
						jumpFlow.Add(outputConnector, outputID, inputFigure.ID);
						SearchForOutputs(flows, _owner.GetFigure(outputID), jumpFlow);
					}
				}
			}

			/// <summary>
			/// Fills the matrix first, because the search reads it. Example: connector A to B with
			/// Direction None stores "A;B" and "B;A". With FromTo it stores only "A;B", so the
			/// search from B finds one flow from A to B. A Both connector between two terminal
			/// figures gives one flow each way.
			/// </summary>
			public Flows Execute()
			{
				// Make pseudo-matrix of dependencies
				_connections = new DependencyMatrix();
				Flows result = new Flows();
				foreach (Connector c in _owner._connectors.Values)
				{
					if (!Match(c.Style, _connectorStyles))
						continue;
					if (string.IsNullOrEmpty(c.FromFigure) || string.IsNullOrEmpty(c.ToFigure))
						continue;
					_connections.Set(c.FromFigure, c.ToFigure, c);
					if (c.Direction == Connector.ConnectorDirection.None || c.Direction == Connector.ConnectorDirection.Both)
						_connections.Set(c.ToFigure, c.FromFigure, c);
				}

				// Look for terminal figures ancestors 
				foreach (Figure f in _owner._figures.Values)
				{
					if (!IsTerminal(f))
						continue;
					SearchForOutputs(result, f);
				}
				return result;
			}
		}

		#endregion

		#region Simple property

		/// <summary>
		/// Fallback colors for figures, styles and empty flows.
		/// </summary>
		private static Color DefaultFillColor = Color.White;
		private static Color DefaultBorderColor = Color.Black;
		private static Color DefaultTextColor = Color.Black;
		private static Color DefaultLineColor = Color.Black;

		#endregion

		#region Graph properties

		/// <summary>
		/// All keyed by the IDs read from the file. A duplicate ID makes Dictionary.Add throw while
		/// parsing.
		/// </summary>
		private FigureStyles _figureStyles = new FigureStyles();
		private Figures _figures = new Figures();
		private Labels _labels = new Labels();
		private Connectors _connectors = new Connectors();
		private Staples _staples = new Staples();

		#endregion

		#region Coordinate translations

		/// <summary>
		/// Integer division by 3 that truncates toward zero. Example: 100 becomes 33 and -4 becomes
		/// -1.
		/// </summary>
		private static int DiagramToGraph(int coordinate)
		{
			return coordinate / 3;
		}

		private static Point DiagramToGraph(int x, int y)
		{
			return new Point(DiagramToGraph(x), DiagramToGraph(y));
		}

		/// <summary>
		/// Uses the rectangle's centre. Example: bounds (30, 60, 90, 30) have centre (75, 75),
		/// which becomes (25, 25).
		/// </summary>
		private static Point DiagramToGraph(Rectangle bounds)
		{
			return DiagramToGraph(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
		}

		#endregion

		#region Comvension handler

		/// <summary>
		/// Builds a class name from a style. Example: " process-step 2 " is trimmed to
		/// "process-step 2", then "process step 2", then split into parts that become
		/// "ProcessStep2". Runs of spaces are collapsed one character at a time, and null or empty
		/// input gives "".
		/// </summary>
		private static string NormalizedId(string code)
		{
			if (string.IsNullOrEmpty(code))
				return "";

			StringBuilder sb = new StringBuilder();
			foreach (char c in code.Trim())
				if (char.IsLetterOrDigit(c))
					sb.Append(c);
				else
					sb.Append(' ');
			code = sb.ToString();
			for (; ; )
			{
				int index = code.IndexOf("  ");
				if (index < 0)
					break;
				code = code.Remove(index, 1);
			}

			sb = new StringBuilder();
			foreach (string subpart in code.Split(' '))
				sb.Append(CamelCase(subpart));
			return sb.ToString();
		}

		private static string CamelCase(string item)
		{
			if (string.IsNullOrEmpty(item))
				return "";
			// Upper-cases only the first character and leaves the rest as it is. Example: "fOO"
			// becomes "FOO".
			return item.Substring(0, 1).ToUpper() + item.Substring(1);
		}

		#endregion

		/// <summary>
		/// Parses the whole file first, because flows need every figure and connector before edges
		/// can be built. Nodes are added before edges so that each edge can refer to node IDs. The
		/// finally block calls Close even when parsing or a pen style throws.
		/// </summary>
		public static void Load(string fileName, IReaderCallback visitor)
		{
			Reader reader = new Reader(visitor);
			try
			{
				StringList strings = new StringList();
				strings.LoadFromFile(fileName);
				reader.Parse(strings);

				foreach (Figure fig in reader._figures.Values)
				{
					// Pass-through figures become bends of edges rather than nodes.
					if (FlowCreator.IsJumpPoint(fig))
						continue;

					Node node = new Node();
					node.Anchor = DiagramToGraph(fig.Bounds);
					node.BackgroundColor = fig.FillColor;
					node.BorderColor = fig.BorderColor;
					node.TextColor = fig.TextColor;
					node.Text = fig.Text;
					node.Url = fig.Link;
					if (fig.Shadow)
					{
						node.ShadowColor = Color.FromArgb(153, 153, 153);
						// The average of SHADOWX and SHADOWY, scaled down by 3. Example: 6 and 9
						// give 15 / 2 = 7, and 7 / 3 = 2.
						node.ShadowSize = DiagramToGraph((reader._shadowX + reader._shadowY) / 2);
					}
					node.Class = NormalizedId(fig.Style);
					// A figure without text is drawn as a rounded rectangle.
					if (string.IsNullOrEmpty(fig.Text))
						node.Shape = NodeShape.RoundRectangle;
					// Sizes read as pixels are turned into points at 96 DPI: 16 becomes 12, and 1
					// gives 1 rather than 0. A style without TYPESIZE gives size 0, and the node
					// then takes the default font size, as a missing TYPEFACE takes the default font.
					node.Font = new Font(fig.FontName, fig.FontSize > 0 ? Math.Max(fig.FontSize * 72 / 96, 1) : SystemFonts.DefaultFont.Size);

					// Registers the node under the figure's ID, which is the ID that flows give as
					// their ends.
					reader.Add(node, fig.ID);
				}

				// Null masks let every connector style and every figure with a non-empty style
				// take part.
				foreach (Flow flow in FlowCreator.CreateFlows(reader, null, null))
				{
					Edge edge = new Edge();
					edge.SmoothBends = true;
					edge.TargetArrow = ArrowStyle.Short;
					edge.Class = NormalizedId(flow.Style);
					edge.Color = flow.Color;
					// Any pen style not listed throws NotImplementedException, which leaves Load
					// after Close has run.
					switch (flow.PenStyle)
					{
						case 0:
							edge.Style = EdgeStyle.Normal;
							break;

						case 2:
						case 6:
						case 7:
							edge.Style = EdgeStyle.Dotted;
							break;

						case 1:
						case 12:
							edge.Style = EdgeStyle.Dashed;
							break;

						default:
							throw new NotImplementedException(string.Format("PenStyle {0}", flow.PenStyle));
					}
					// Each bend sits at the centre of the from-figure, in walking order, of every
					// connector after the first, which is a jump point in the chain.
					for (int i = 1; i < flow.Connectors.Count; ++i)
					{
						string jumpPoint, next;
						flow.FetchPoints(i, out jumpPoint, out next);
						edge.AddConnector(DiagramToGraph(reader.GetFigure(jumpPoint).Bounds));
					}
					// The edge runs between the walking ends of the whole chain.
					reader.Add(edge, flow.FromFigure, flow.ToFigure);
				}
			}
			finally
			{
				reader.Close();
			}
		}

		#region Misc loader

		/// <summary>
		/// Private, so instances are only made by Load.
		/// </summary>
		private Reader(IReaderCallback visitor)
			: base(visitor)
		{ }

		private FigureStyle GetFigureStyle(string id)
		{
			return _figureStyles.Get(id);
		}

		/// <summary>
		/// Looks in the figures first and then in the labels, and returns null when neither has the
		/// ID.
		/// </summary>
		private Figure GetFigure(string id)
		{
			Figure figure = _figures.Get(id);
			if (figure == null)
				figure = _labels.Get(id);
			return figure;
		}

		private Connector GetConnector(string id)
		{
			return _connectors.Get(id);
		}

		private Label GetLabel(string id)
		{
			return _labels.Get(id);
		}

		#endregion

		#region Sources reason

		/// <summary>
		/// '=' and ',' count as separators, so "BOUNDS = 1, 2, 3, 4" splits into "BOUNDS", "1",
		/// "2", "3" and "4".
		/// </summary>
		private bool IsSpace(char c)
		{
			switch (c)
			{
				case ' ':
				case '=':
				case ',':
				case '\t':
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Skips leading separators, takes the run of characters up to the next separator, and
		/// removes the line up to the end of that token. Example: "FILLCOLOR = 255,0,0" returns
		/// "FILLCOLOR" and leaves " = 255,0,0". A blank line gives "" and is cleared.
		/// </summary>
		private string CutToken()
		{
			int i = 0;
			int length = _line.Length - 1;
			for (; i <= length; i++)
				if (!IsSpace(_line[i]))
					break;
			if (i > length)
			{
				_line = "";
				return "";
			}
			int j = i + 1;
			for (; j <= length; j++)
				if (IsSpace(_line[j]))
					break;
			string result = _line.Substring(i, j - i);
			_line = _line.Remove(0, j);
			return result;
		}

		private string CutTokenUpperCase()
		{
			return CutToken().ToUpper();
		}

		/// <summary>
		/// Returns everything after the leading separators, with inner spaces kept, and empties
		/// _line. It is used for quoted values.
		/// </summary>
		private string CutTailToken()
		{
			int i = 0;
			for (int length = _line.Length - 1; i <= length; i++)
				if (!IsSpace(_line[i]))
					break;
			string result = _line.Substring(i);
			_line = "";
			return result;
		}

		/// <summary>
		/// Returns false on a blank line, and the block loaders then skip that line.
		/// </summary>
		private bool GetPropName()
		{
			_name = CutTokenUpperCase();
			return !string.IsNullOrEmpty(_name);
		}

		/// <summary>
		/// Drops the first and last characters, so "\"Title\"" gives "Title". A rest of only one
		/// character makes Substring throw ArgumentOutOfRangeException.
		/// </summary>
		private string StringArg()
		{
			string result = CutTailToken();
			if (!string.IsNullOrEmpty(result))
				result = result.Substring(1, result.Length - 2);
			return result;
		}

		/// <summary>
		/// "-1" stands for no figure and is mapped to "".
		/// </summary>
		private string IDArg()
		{
			string result = CutToken();
			return result == "-1" ? "" : result;
		}

		/// <summary>
		/// "0x1F" gives 31, and malformed hex digits make long.Parse throw FormatException. Any
		/// other token that does not parse, including an empty one, gives 0.
		/// </summary>
		private long NumArg()
		{
			string token = CutTokenUpperCase();
			if (token.StartsWith("0X"))
				return long.Parse(token.Substring(2), System.Globalization.NumberStyles.HexNumber);
			long result;
			if (!long.TryParse(token, out result))
				result = 0;
			return result;
		}

		/// <summary>
		/// True for "1" or for anything that starts with T or Y after upper-casing, such as "true"
		/// or "yes". Everything else is false.
		/// </summary>
		private bool BoolArg()
		{
			string token = CutTokenUpperCase();
			return token == "1" || token.StartsWith("T") || token.StartsWith("Y");
		}

		/// <summary>
		/// Reads three numbers, and a missing one reads as 0. The triple 1, 2, 3 gives Color.Empty,
		/// which a later GRAPHIC key replaces with the default fill. Components outside 0 to 255
		/// make Color.FromArgb throw ArgumentException.
		/// </summary>
		private Color ColorArg()
		{
			int r = (int)NumArg();
			int g = (int)NumArg();
			int b = (int)NumArg();
			return (r == 1 && g == 2 && b == 3) ? Color.Empty : Color.FromArgb(r, g, b);
		}

		/// <summary>
		/// The file gives two corners. Example: 10, 20, 40, 60 gives X 10, Y 20, width 30 and
		/// height 40.
		/// </summary>
		private Rectangle RectArg()
		{
			int x1 = (int)NumArg();
			int y1 = (int)NumArg();
			int x2 = (int)NumArg();
			int y2 = (int)NumArg();
			return new Rectangle(x1, y1, x2 - x1, y2 - y1);
		}

		/// <summary>
		/// Skips a whole block. Adding 2 steps past the header and its "{" line, then the loop
		/// counts nested braces until the matching "}" and leaves the pointer on the line after it.
		/// </summary>
		private void LoadAndClear()
		{
			_linePointer += 2;
			int bracers = 1;
			while (bracers != 0)
			{
				string s = _lines[_linePointer];
				if (s == "{")
					bracers++;
				else if (s == "}")
					bracers--;
				_linePointer++;
			}
		}

		private string TrimLeft(string line)
		{
			return line.TrimStart(new char[] { ' ', '\t' });
		}

		private string TrimRight(string line)
		{
			return line.TrimEnd(new char[] { ' ', '\t' });
		}

		#endregion

		#region Issue loaders (Structure loaders)

		/// <summary>
		/// Cursor shared by the tokenizers and the block loaders. Each loader expects _line to hold
		/// the rest of its header line and _linePointer to point at that header.
		/// </summary>
		private StringList _lines;
		private string _line;
		private int _linePointer;
		private string _name;
		/// <summary>
		/// Set by the top-level SHADOWX and SHADOWY keys and read in Load when a figure has a
		/// shadow.
		/// </summary>
		private int _shadowX;
		private int _shadowY;

		/// <summary>
		/// The header rest is the quoted style name. Adding 2 skips the header and "{", and lines
		/// are then read until a bare "}", leaving the pointer after it.
		/// </summary>
		private void LoadFigureStyle()
		{
			FigureStyle style = new FigureStyle();
			_figureStyles.Add(StringArg(), style);
			_linePointer += 2;
			for (; ; )
			{
				_line = _lines[_linePointer];
				_linePointer++;
				if (_line == "}")
					break;
				if (!GetPropName())
					continue;
				switch (_name)
				{
					case "FILLCOLOR":
						style.FillColor = ColorArg();
						break;
					case "BORDERCOLOR":
						style.BorderColor = ColorArg();
						break;
					case "TEXTCOLOR":
						style.TextColor = ColorArg();
						break;
					// Restores the default fill only when the fill was set to Color.Empty.
					case "GRAPHIC":
						if (style.FillColor.IsEmpty)
							style.FillColor = DefaultFillColor;
						break;
					case "TYPESIZE":
						style.FontSize = (int)NumArg();
						break;
					case "TYPEFACE":
						style.FontName = StringArg();
						break;
				}
			}
		}

		private void LoadFigure()
		{
			Figure fig = new Figure();
			fig.ID = IDArg();
			_linePointer += 2;
			for (; ; )
			{
				_line = _lines[_linePointer];
				_linePointer++;
				if (_line == "}")
					break;
				if (!GetPropName())
					continue;
				switch (_name)
				{
					case "STYLE":
						fig.Style = StringArg();
						// Copies the style's values when this key is read, so a color or font key
						// that comes later in the block overrides them. A style must be defined
						// earlier in the file to be found, and an unknown style leaves the current
						// values.
						FigureStyle style = GetFigureStyle(fig.Style);
						if (style == null)
							break;
						fig.FillColor = style.FillColor;
						fig.BorderColor = style.BorderColor;
						fig.TextColor = style.TextColor;
						fig.FontName = style.FontName;
						fig.FontSize = style.FontSize;
						break;
					case "TEXT":
						// "\line " is replaced before "\line" so that the space after the marker
						// is removed with it. Escaped braces become plain braces.
						fig.Text = StringArg().Replace(@"\line ", "\n").Replace(@"\line", "\n").Replace(@"\}", "}").Replace(@"\{", "{");
						break;
					case "LINK":
						fig.Link = StringArg();
						break;
					case "SYMBOL":
						// Any value other than "null" counts as having a symbol.
						if (StringArg() != "null")
							fig.HasSymbol = true;
						break;
					case "LABEL":
						fig.IsLabel = BoolArg();
						break;
					case "FILLCOLOR":
						fig.FillColor = ColorArg();
						break;
					case "BORDERCOLOR":
						fig.BorderColor = ColorArg();
						break;
					case "TEXTCOLOR":
						fig.TextColor = ColorArg();
						break;
					case "GRAPHIC":
						if (fig.FillColor.IsEmpty)
							fig.FillColor = DefaultFillColor;
						break;
					case "TYPESIZE":
						fig.FontSize = (int)NumArg();
						break;
					case "TYPEFACE":
						fig.FontName = StringArg();
						break;
					case "BOUNDS":
						fig.Bounds = RectArg();
						break;
					case "SHADOW":
						fig.Shadow = BoolArg();
						break;
					case "BEHAVIOR":
						long flags = NumArg();
						// When bit 30 is set (for example 0x40000000), the bounds are emptied, so
						// the node is anchored at (0, 0).
						if ((flags & (1 << 30)) != 0)
							fig.Bounds = Rectangle.Empty;
						break;
					default:
						break;
				}
			}
			// Labels are stored apart, so node creation and the flow search skip them, but
			// GetFigure still finds them.
			if (fig.IsLabel)
			{
				Label lab = new Label(fig);
				_labels.Add(lab.ID, lab);
			}
			else
				_figures.Add(fig.ID, fig);
		}

		private enum ArrowState
		{
			Unknown,
			Yes,
			No
		}

		/// <summary>
		/// No cannot be undone, and enabling only raises Unknown to Yes. Example: END1 then
		/// SUPPRESSEND1 1 gives Yes and then No, and the reverse order also ends at No.
		/// </summary>
		private void SetArrow(ref ArrowState arrow, bool enabled)
		{
			if (enabled)
			{
				if (arrow == ArrowState.Unknown)
					arrow = ArrowState.Yes;
			}
			else
				arrow = ArrowState.No;
		}

		private void LoadConnector()
		{
			Connector conn = new Connector();
			conn.ID = IDArg();
			_linePointer += 2;
			ArrowState end1 = ArrowState.Unknown;
			ArrowState end2 = ArrowState.Unknown;
			for (; ; )
			{
				_line = _lines[_linePointer];
				_linePointer++;
				if (_line == "}")
					break;
				if (!GetPropName())
					continue;
				switch (_name)
				{
					case "STYLE":
						conn.Style = StringArg();
						break;
					case "PENSTYLE":
						conn.PenStyle = (int)NumArg();
						break;
					case "FIGURE1":
						conn.FromFigure = IDArg();
						break;
					case "FIGURE2":
						conn.ToFigure = IDArg();
						break;
					case "END1":
						SetArrow(ref end1, StringArg() != "null");
						break;
					case "END2":
						SetArrow(ref end2, StringArg() != "null");
						break;
					case "SUPPRESSEND1":
						if (BoolArg())
							SetArrow(ref end1, false);
						break;
					case "SUPPRESSEND2":
						if (BoolArg())
							SetArrow(ref end2, false);
						break;
					case "COLOR":
						conn.Color = ColorArg();
						break;
					default:
						break;
				}
			}
			// An arrow on either end alone gives FromTo, whichever end it is on. No arrow at all
			// gives None.
			if (end1 == ArrowState.Yes && end2 == ArrowState.Yes)
				conn.Direction = Connector.ConnectorDirection.Both;
			else if (end1 == ArrowState.Yes || end2 == ArrowState.Yes)
				conn.Direction = Connector.ConnectorDirection.FromTo;
			else
				conn.Direction = Connector.ConnectorDirection.None;
			_connectors.Add(conn.ID, conn);
		}

		private void LoadStaple()
		{
			Staple staple = new Staple();
			staple.ID = IDArg();
			_linePointer += 2;
			for (; ; )
			{
				_line = _lines[_linePointer];
				_linePointer++;
				if (_line == "}")
					break;
				if (!GetPropName())
					continue;
				switch (_name)
				{
					case "STAPLETYPE":
						staple.Style = (int)NumArg();
						break;
					case "CONNECTOR":
						staple.Connector = IDArg();
						break;
					case "FIGURE1":
						staple.FromFigure = IDArg();
						break;
					case "FIGURE2":
						staple.ToFigure = IDArg();
						break;
					default:
						break;
				}
			}
			_staples.Add(staple.ID, staple);
			// The staple links are resolved right away, so the connector, figure and labels must
			// be defined earlier in the file. Type 1 adds the FromFigure label to the connector,
			// type 2 adds the ToFigure label to the figure FromFigure, and type 3 adds the
			// ToFigure label to the connector. Other types are only recorded.
			switch (staple.Style)
			{
				case 1:
					// create links c2l
					GetConnector(staple.Connector).Labels.Add(GetLabel(staple.FromFigure));
					break;

				case 2:
					// create links f2c
					GetFigure(staple.FromFigure).Labels.Add(GetLabel(staple.ToFigure));
					break;

				case 3:
					// create links l2c
					Connector connector = GetConnector(staple.Connector);
					Label label = GetLabel(staple.ToFigure);
					// The label's position comes from which stored connector end the staple's
					// FromFigure matches. If neither matches, it stays Unknown.
					if (staple.FromFigure == connector.FromFigure)
						label.Position = Label.LabelPosition.StartPoint;
					else if (staple.FromFigure == connector.ToFigure)
						label.Position = Label.LabelPosition.EndPoint;
					connector.Labels.Add(label);
					break;
			}
		}

		private void Parse(StringList contents)
		{
			_lines = contents;
			if (_lines.Count < 2 || _lines[0] != "EDGE Diagram File")
				return;

			// Make lines clear from comments and trailing spaces
			_linePointer = 2;
			while (_linePointer < _lines.Count)
			{
				string s = TrimRight(_lines[_linePointer]);
				if (string.IsNullOrEmpty(s))
				{
					// Clear empty lines
					_lines[_linePointer] = "";
					_linePointer++;
					continue;
				}
				// Concat str. marked with "-"
				if (s.EndsWith("-"))
				{
					// Joins a line ending in "-" with the trimmed next line. Example: "ab-" and "
					// cd" become "abcd". The pointer does not move, so the joined line is checked
					// again and chains of joins work.
					_lines[_linePointer] = s.Substring(0, s.Length - 1) + _lines[_linePointer + 1].Trim();
					_lines.RemoveAt(_linePointer + 1);
					continue;
				}
				// Left trimming comes after the join check, so a "#" comment is recognised even
				// when it is indented.
				s = TrimLeft(s);
				// Clear comments
				if (s.StartsWith("#"))
				{
					_lines[_linePointer] = "";
					_linePointer++;
					continue;
				}
				_lines[_linePointer] = s;
				_linePointer++;
			}

			// Load
			_shadowX = 0;
			_shadowY = 0;
			_linePointer = 2;
			// Stops one line early because each step looks at the next line. A line is a block
			// header only when the line after it is exactly "{".
			while (_linePointer < _lines.Count - 1)
			{
				// Name is simple scanned with correct line - case match
				_line = _lines[_linePointer];
				if (_lines[_linePointer + 1] == "{")
				{
					// Issue or Structure
					GetPropName();
					switch (_name)
					{
						case "FIGURESTYLE":
							LoadFigureStyle();
							break;
						case "CONNECTORSTYLE":
							LoadAndClear();
							break;
						case "FIGURE":
							LoadFigure();
							break;
						case "CONNECTOR":
							LoadConnector();
							break;
						case "STAPLE":
							LoadStaple();
							break;
						default:
							LoadAndClear();
							break;
					}
				}
				else
				{
					// A top-level single-line key. The pointer moves first, so unknown or blank
					// lines are consumed.
					_linePointer++;
					if (!GetPropName())
						continue;
					switch (_name)
					{
						case "TEMPLATE":
							break;
						case "SHADOWX":
							_shadowX = (int)NumArg();
							break;
						case "SHADOWY":
							_shadowY = (int)NumArg();
							break;
						default:
							break;
					}
				}
			}
		}

		#endregion
	}
}
