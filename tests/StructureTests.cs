/*
 * Checks the Structure.Graph2D.IO model. The PaceStar reader loads a sample diagram into a
 * Container, the container's node removal rejoins edges, and the GML, GraphML and Prolog writers
 * output that same data. Load parses the diagram afresh on each call, so a test can change its
 * container freely. Links renders each edge as "source>target" and sorts the result, so
 * comparisons ignore order but keep duplicates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Structure.Graph2D.IO;
using Xunit;

public class StructureTests
{
	/// <summary>
	/// The sample diagram is resolved against the test output directory, under its "data" folder.
	/// </summary>
	private static readonly string Diagram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "flow.edg");

	private static Container Load()
	{
		var container = new Container();
		Structure.Graph2D.PaceStar.Reader.Load(Diagram, container);
		return container;
	}

	private static string[] Links(Container container)
	{
		return container.Edges.Select(e => e.SourceId + ">" + e.TargetId).OrderBy(s => s).ToArray();
	}

	[Fact]
	public void ReaderTurnsFiguresAndChainsIntoNodesAndEdges()
	{
		Container container = Load();
		Node[] nodes = container.Nodes.ToArray();
		// Figures become nodes with ids 1, 2 and 3 in file order, and multi-line figure text joins
		// with "\n".
		Assert.Equal(new[] { 1, 2, 3 }, nodes.Select(n => n.Id));
		Node start = nodes[0];
		Assert.Equal("Start\nhere", start.Text);
		Assert.Equal("ProcessStep", start.Class);
		Assert.Equal(new Point(20, 30), start.Anchor);
		Assert.Equal(Color.FromArgb(255, 255, 204), start.BackgroundColor);
		Assert.Equal(Color.FromArgb(0, 0, 128), start.BorderColor);
		Assert.Equal(Color.FromArgb(128, 0, 0), start.TextColor);
		Assert.Equal(12, start.Font.Size);
		Assert.Equal(3, start.ShadowSize);
		Assert.Equal(Color.FromArgb(153, 153, 153), start.ShadowColor);
		Assert.Equal("http://example.org/start", start.Url);
		Assert.Equal(Color.FromArgb(200, 220, 240), nodes[1].BackgroundColor);
		Assert.Equal(NodeShape.Rectangle, nodes[1].Shape);
		Assert.Equal(NodeShape.RoundRectangle, nodes[2].Shape);

		// Five chains exist, with links in both directions between 1 and 2 and between 2 and 3.
		Assert.Equal(new[] { "1>2", "1>3", "2>1", "2>3", "3>2" }, Links(container));
		Edge[] edges = container.Edges.ToArray();
		Edge first = edges.Single(e => e.SourceId == 1 && e.TargetId == 2);
		Assert.Equal(Color.FromArgb(255, 0, 0), first.Color);
		Assert.Equal(EdgeStyle.Normal, first.Style);
		Assert.Equal(ArrowStyle.Short, first.TargetArrow);
		// A straight edge has null Connectors, not an empty array; bent edges list their bend
		// points.
		Assert.Null(first.Connectors);
		Assert.Equal(EdgeStyle.Dotted, edges.Single(e => e.SourceId == 2 && e.TargetId == 3).Style);
		Assert.Equal(new[] { new Point(15, 105) }, edges.Single(e => e.SourceId == 1 && e.TargetId == 3).Connectors);
		Edge back = edges.Single(e => e.SourceId == 2 && e.TargetId == 1);
		Assert.Equal(EdgeStyle.Dashed, back.Style);
		Assert.Equal(new[] { new Point(205, 25) }, back.Connectors);

		string plain = Path.GetTempFileName();
		// Minimal diagram whose style sets a typeface but no size, so the node font size is
		// expected to fall back to SystemFonts.DefaultFont.
		File.WriteAllText(plain, "EDGE Diagram File\r\nVersion 1\r\nFigureStyle \"Note\"\r\n{\r\n\tTypeFace = \"Arial\"\r\n}\r\nFigure 1\r\n{\r\n\tStyle = \"Note\"\r\n\tText = \"x\"\r\n\tSymbol = \"rect\"\r\n\tBounds = 0, 0, 30, 30\r\n}\r\n");
		var unsized = new Container();
		Structure.Graph2D.PaceStar.Reader.Load(plain, unsized);
		File.Delete(plain);
		Assert.Equal(SystemFonts.DefaultFont.Size, unsized.Nodes.Single().Font.Size);

		var unnamed = new Container();
		// Two nodes without ids are expected to be numbered 1 and 2 by the container, so the edge
		// written with those numbers links them.
		new PlainReader(unnamed).Read(new Node(), new Node());
		Assert.Equal(new[] { "1>2" }, Links(unnamed));
	}

	/// <summary>
	/// A reader whose nodes carry no text ids, so the container numbers them.
	/// </summary>
	private class PlainReader : ReaderBase
	{
		public PlainReader(IReaderCallback visitor) : base(visitor) { }

		public void Read(Node from, Node to)
		{
			// Both nodes are added before the edge that refers to them by number, and Close comes
			// last.
			Add(from);
			Add(to);
			Add(new Edge { SourceId = 1, TargetId = 2 });
			Close();
		}
	}

	[Fact]
	public void ContainerJoinsEdgesThroughRemovedNode()
	{
		Container container = Load();
		Node work = container.Nodes.Single(n => n.Id == 2);
		// Node 2 has inputs from 1 and 3 and outputs to 1 and 3.
		Assert.Equal(new[] { 1, 3 }, container.Edges.InputsOf(work).Select(e => e.SourceId).OrderBy(i => i));
		Assert.Equal(new[] { 1, 3 }, container.Edges.OutputsOf(work).Select(e => e.TargetId).OrderBy(i => i));
		// The first removal succeeds and the second reports false. Each input is joined to each
		// output, giving 1>1, 1>3, 3>1 and 3>3. With the existing 1>3 this leaves 1>3 twice.
		Assert.True(container.Nodes.Remove(work));
		Assert.False(container.Nodes.Remove(work));
		Assert.Equal(new[] { "1>1", "1>3", "1>3", "3>1", "3>3" }, Links(container));
		Edge joined = container.Edges.First(e => e.SourceId == 3 && e.TargetId == 1);
		// The joined 3→1 edge routes through the removed node's anchor, then through the (205,25)
		// bend of the old 2→1 edge.
		Assert.Equal(new[] { work.Anchor, new Point(205, 25) }, joined.Connectors);

		var copy = new Container();
		container.WriteTo(copy);
		Assert.Equal(Links(container), Links(copy));
		Assert.Equal(2, copy.Nodes.Count());
		var added = new Node();
		// Ids 1 and 3 remain after removal, yet the next written node gets 4, so removed ids are
		// not reused.
		container.Write(added);
		Assert.Equal(4, added.Id);
	}

	private static string Write(Func<Stream, IWriter> create)
	{
		// Writes a freshly loaded container through the given writer into memory. The writer is
		// closed before the bytes are read, and the bytes are decoded as UTF-8.
		var stream = new MemoryStream();
		IWriter writer = create(stream);
		Load().WriteTo(writer);
		writer.Close();
		return Encoding.UTF8.GetString(stream.ToArray());
	}

	[Fact]
	public void WritesGml()
	{
		string text = Write(s => new Structure.Graph2D.GML.Writer(s));
		// Line endings are normalised to CRLF first, so the prefix check holds whether the writer
		// emits LF or CRLF.
		Assert.StartsWith("graph\r\n[\r\n", text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
		Assert.Contains("source 2", text);
		Assert.Contains("style \"dotted\"", text);
		// Solid edges are expected to carry no style entry; only non-solid ones such as dotted get
		// one.
		Assert.DoesNotContain("style \"line\"", text);
		Assert.Contains("\"Start", text);

		string file = Path.GetTempFileName();
		using (var writer = new Structure.Graph2D.GML.Writer(file))
			Load().WriteTo(writer);
		// The file-path constructor must produce exactly the same text as the stream constructor.
		Assert.Equal(text, File.ReadAllText(file));
		File.Delete(file);
	}

	[Fact]
	public void WritesGraphML()
	{
		var edge = new Edge { SourceId = 1, TargetId = 2, Text = "label", Font = new Font("Arial", 10) };
		var stream = new MemoryStream();
		var writer = new Structure.Graph2D.GraphML.Writer(stream);
		Load().WriteTo(writer);
		// The extra edge is written twice, so 5 loaded edges plus 2 give 7. Only the second copy
		// has a background colour, and Yellow is expected as "#FFFF00".
		writer.Write(edge);
		edge.BackgroundColor = Color.Yellow;
		writer.Write(edge);
		writer.Close();
		var xml = new System.Xml.XmlDocument();
		// A leading byte-order mark is trimmed so XmlDocument can parse the text.
		xml.LoadXml(Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
		var names = new System.Xml.XmlNamespaceManager(xml.NameTable);
		names.AddNamespace("g", "http://graphml.graphdrawing.org/xmlns/graphml");
		names.AddNamespace("y", "http://www.yworks.com/xml/graphml");
		Assert.Equal(3, xml.SelectNodes("//g:node", names).Count);
		Assert.Equal(7, xml.SelectNodes("//g:edge", names).Count);
		// Node ids appear as "n" plus the number; the bent 1→3 edge must contain a Point element.
		Assert.NotNull(xml.SelectSingleNode("//g:edge[@source='n1' and @target='n3']//y:Point", names));
		var labels = xml.SelectNodes("//y:EdgeLabel", names);
		Assert.Null(labels[0].Attributes["backgroundColor"]);
		Assert.Equal("#FFFF00", labels[1].Attributes["backgroundColor"].Value);
		Assert.Contains("Start", xml.SelectSingleNode("//g:node[@id='n1']", names).InnerText);
	}

	[Fact]
	public void WritesPrologFacts()
	{
		string text = Write(s => new Structure.Graph2D.Prolog.Writer(s));
		string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		// The class fact comes first, with the class name lowercased at its start. Labels are
		// lowercased with the newline escaped, and node 3, whose label the test never sets, gets
		// only a node fact.
		Assert.Equal("class(n1,'processStep').", lines[0]);
		Assert.Contains("edge(n1,n3).", lines);
		Assert.Contains("label(n1,'start\\nhere').", lines);
		Assert.Contains("node(n3).", lines);
		Assert.DoesNotContain("label(n3", text);
	}
}
