/*
 * Exercises the Quest.Graph2D graph model and its WinForms view through xUnit facts. NewNode
 * builds nodes whose ID is their label. Ring chains such nodes into a cycle and calibrates them
 * against a throwaway Graphics before any test reads sizes or bounds. The facts then cover edge
 * merging and removal, painting, place queries, relaxation, stored relaxer settings, z-order,
 * layout save and load, and mouse and keyboard handling. Results are checked through public
 * properties and bitmap pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quest.Graph2D;
using Quest.Graph2D.Gui;
using Xunit;

public class Graph2DTests
{
	/// <summary>
	/// Node subclass whose ID is its label, so two graphs built by the same helper calls give nodes
	/// with matching IDs.
	/// </summary>
	private class NamedNode : Node
	{
		public override string ID { get { return Label; } }
	}

	private static Node NewNode(Graph graph, string label, int x, int y)
	{
		// Each node gets a fresh default NodeLayout and a fixed position, and is added to the
		// graph before it is returned, so callers hold a node that is already a member.
		var node = new NamedNode { Label = label, Layout = new NodeLayout(), Position = new Point(x, y) };
		graph.Nodes.Add(node);
		return node;
	}

	private static Graph Ring(int count, out Node[] nodes)
	{
		var graph = new Graph();
		// Node i sits at (100 + 10i, 100 + 7·(i mod 3)). For three nodes that gives (100,100),
		// (110,107) and (120,114): a tight cluster that relaxation has room to spread.
		nodes = Enumerable.Range(0, count).Select(i => NewNode(graph, "n" + i, 100 + 10 * i, 100 + 7 * (i % 3))).ToArray();
		// Edge i runs from node i to node (i+1) mod count, so the last node links back to node 0
		// and closes the ring.
		for (int i = 0; i < count; i++)
			graph.New(nodes[i], "next", nodes[(i + 1) % count]);
		// Only a Graphics for measuring is needed here; the tiny bitmap's pixels are never read.
		using (var bitmap = new Bitmap(10, 10))
		using (var canvas = Graphics.FromImage(bitmap))
			graph.Calibrate(canvas);
		return graph;
	}

	[Fact]
	public void GraphHoldsNodesEdgesAndLabels()
	{
		var graph = new Graph();
		// The expected LabelLines show that the label splits on '|' and that the leading space and
		// '+' in front of "Group" are dropped.
		Node a = NewNode(graph, "Title| +Group|plain", 0, 0), b = NewNode(graph, "B", 50, 0);
		Assert.Equal(new[] { "Title", "Group", "plain" }, a.LabelLines);
		// New is expected to return null rather than an edge when either end is null.
		Assert.Null(graph.New(a, "k", null));
		Assert.Null(graph.New(null, "k", b));

		// Inside the update bracket, two a→b edges of different kinds are added. After EndUpdate
		// the first of them is expected to carry both labels sorted and joined by a newline
		// ("x\ny"), the second an empty label, and the b→a edge keeps "z".
		graph.BeginUpdate();
		graph.New(a, "y", b).Label = "y";
		graph.New(a, "x", b).Label = "x";
		Edge back = graph.New(b, "z", a);
		back.Label = "z";
		graph.EndUpdate();
		Assert.Equal(new[] { "x\ny", "", "z" }, graph.Edges.Cast<Edge>().Select(e => e.Label).ToArray());

		// Removing the "y" edge is expected to leave a single a→b edge labelled "x" next to "z".
		graph.Remove(a, "y", b);
		Assert.Equal(new[] { "x", "z" }, graph.Edges.Cast<Edge>().Select(e => e.Label).ToArray());
		// Removing a node is expected to drop every edge touching it as well.
		graph.Remove(a);
		Assert.Equal(new[] { b }, graph.Nodes.Cast<Node>());
		Assert.Empty(graph.Edges);
	}

	[Fact]
	public void GraphPaintsOntoBitmap()
	{
		Node[] nodes;
		Graph graph = Ring(3, out nodes);
		nodes[1].Position = new Point(160, 100);
		nodes[2].Position = new Point(130, 150);
		nodes[2].Layout = new NodeLayout(Color.White, Color.Empty, Color.Black);
		nodes[2].Label = "n2|+group";
		graph.Edges[0].Label = "edge";
		using (var bitmap = new Bitmap(300, 250))
		{
			using (var canvas = Graphics.FromImage(bitmap))
			{
				canvas.Clear(Color.White);
				// Label and layout were just changed, so the graph is calibrated again before
				// painting to pick up the new sizes.
				graph.Calibrate(canvas);
				graph.PaintTo(canvas);
				graph.PaintTo(canvas, new Rectangle(0, 0, 300, 250));
			}
			// The left edge of node 0's bounds, at its centre row, is expected to be painted
			// black. The corner at (5,5) lies outside all nodes and edges and must stay white.
			Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(nodes[0].Bounds.Left, nodes[0].Position.Y).ToArgb());
			Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(5, 5).ToArgb());
			// Nodes 0 and 1 both sit at y = 100, so some pixel between them on that row must be
			// covered by the edge drawn from node 0 to node 1.
			Assert.True(Enumerable.Range(102, 50).Any(x => bitmap.GetPixel(x, 100).ToArgb() != Color.White.ToArgb()));
		}
	}

	[Fact]
	public void GraphFindsNodesByPlace()
	{
		Node[] nodes;
		Graph graph = Ring(3, out nodes);
		nodes[1].Position = new Point(200, 100);
		nodes[2].Position = new Point(100, 200);
		// Positions were set directly, so the graph is invalidated before the place queries that
		// follow.
		graph.Invalidate();
		Assert.Same(nodes[1], graph.HitTest(200, 100));
		// (150,150) lies between the three nodes and is expected to hit none of them.
		Assert.Null(graph.HitTest(150, 150));
		Assert.Equal(nodes, graph.SelectNodes(new Rectangle(0, 0, 300, 300), true).Cast<Node>());
		Assert.Empty(graph.SelectNodes(new Rectangle(1000, 1000, 10, 10), false));
		// Node 0's neighbours are node 1 (x = 200) and node 2 (x = 100). Sorting by X and
		// reversing gives node 1 first.
		Assert.Equal(new[] { nodes[1], nodes[2] }, graph.NeighboursOf(nodes[0]).Cast<Node>().OrderBy(n => n.Position.X).Reverse());
		Rectangle bounds = graph.Bounds;
		Assert.True(bounds.Contains(nodes[0].Bounds) && bounds.Contains(nodes[1].Bounds) && bounds.Contains(nodes[2].Bounds));
		// A ray toward a point straight to the right is expected to leave node 0 on its right
		// edge, at the same y of 100.
		Point hit = nodes[0].BoundaryHit(new Point(300, 100));
		Assert.InRange(hit.X, nodes[0].Bounds.Right - 1, nodes[0].Bounds.Right);
		Assert.Equal(100, hit.Y);
	}

	private static double[] EdgeLengths(Graph graph)
	{
		// Euclidean distance between each edge's end positions, listed in graph.Edges order so two
		// snapshots can be zipped pairwise.
		return graph.Edges.Cast<Edge>().Select(e => Math.Sqrt(Math.Pow(e.From.Position.X - e.To.Position.X, 2) + Math.Pow(e.From.Position.Y - e.To.Position.Y, 2))).ToArray();
	}

	private static void Relax(Graph graph, int steps)
	{
		for (int i = 0; i < steps; i++)
		{
			graph.Relax();
			// Each step moves positions, so the graph is invalidated after every step to keep
			// bounds-based checks current.
			graph.Invalidate();
		}
	}

	[Fact]
	public void RelaxSpreadsSettlesAndKeepsPinnedNodes()
	{
		Node[] nodes;
		Graph graph = Ring(5, out nodes);
		// Five nodes start within a 40 by 14 box; after 300 steps the larger side of the bounds is
		// expected to exceed 100.
		Relax(graph, 300);
		Rectangle spread = graph.Bounds;
		Assert.True(Math.Max(spread.Width, spread.Height) > 100);
		double[] lengths = EdgeLengths(graph);
		Relax(graph, 100);
		// Settling check: a further 100 steps may change no edge length by 35 or more, and the
		// bounds origin may drift less than 200 in total.
		Assert.All(EdgeLengths(graph).Zip(lengths, (now, before) => Math.Abs(now - before)), change => Assert.True(change < 35));
		Assert.True(Math.Abs(graph.Bounds.X - spread.X) + Math.Abs(graph.Bounds.Y - spread.Y) < 200);

		// Node 0 is pinned and then nudged 40 to the right, node 1 is selected, and node 4 is left
		// free. Only the free node is expected to move during the next 20 steps.
		nodes[0].Pin = true;
		nodes[1].Selected = true;
		nodes[0].Position = new Point(nodes[0].Position.X + 40, nodes[0].Position.Y);
		Point pinned = nodes[0].Position, selected = nodes[1].Position, free = nodes[4].Position;
		Relax(graph, 20);
		Assert.Equal(pinned, nodes[0].Position);
		Assert.Equal(selected, nodes[1].Position);
		Assert.NotEqual(free, nodes[4].Position);

		// NormalizePositions is expected to centre the bounds on the origin (within 1) and return
		// the offset it added to every node, as node 0's X shows.
		Point shift = graph.NormalizePositions();
		Rectangle bounds = graph.Bounds;
		Assert.True(Math.Abs(bounds.Left + bounds.Width / 2) <= 1 && Math.Abs(bounds.Top + bounds.Height / 2) <= 1);
		Assert.Equal(pinned.X + shift.X, nodes[0].Position.X);
	}

	[Fact]
	public void RelaxerReadsStoredSettings()
	{
		// The first ChangeExtension strips the config file's last extension and the second adds
		// ".ini". For example, "app.dll.config" becomes "app.dll" and then "app.ini".
		string file = Path.ChangeExtension(Path.ChangeExtension(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, null), ".ini");
		// Only edgeLength and rn are stored; dn is absent, so its default of 20 is expected.
		File.WriteAllText(file, "[Relaxer]\r\nedgeLength=90\r\nrn=0.25\r\n");
		try
		{
			var relaxer = new Relaxer();
			Assert.Equal(90, relaxer.edgeLength);
			Assert.Equal(0.25f, relaxer.rn);
			Assert.Equal(20, relaxer.dn);
		}
		finally
		{
			File.Delete(file);
		}
		// Once the file is deleted, a new Relaxer falls back to an edgeLength of 60.
		Assert.Equal(60, new Relaxer().edgeLength);
	}

	[Fact]
	public void BringToFrontAfterRemoval()
	{
		Node[] nodes;
		Graph graph = Ring(5, out nodes);
		// After removing node 1 the order is 0, 2, 3, 4. Bringing node 2 to the front moves it to
		// the end and returns true; repeating the call returns false because it is already last.
		graph.Remove(nodes[1]);
		Assert.True(graph.Nodes.BringToFront(nodes[2]));
		Assert.Equal(new[] { nodes[0], nodes[3], nodes[4], nodes[2] }, graph.Nodes.Cast<Node>());
		Assert.False(graph.Nodes.BringToFront(nodes[2]));
		// The overload with true is expected to move node 0 last as well and renumber Index to
		// 0..3 in list order.
		Assert.True(graph.Nodes.BringToFront(nodes[0], true));
		Assert.Same(nodes[0], graph.Nodes[3]);
		Assert.Equal(new[] { 0, 1, 2, 3 }, graph.Nodes.Cast<Node>().Select(n => n.Index));
	}

	[Fact]
	public void LayoutIsSavedAndRestored()
	{
		Node[] nodes;
		Graph graph = Ring(3, out nodes);
		nodes[1].Pin = true;
		string file = Path.GetTempFileName();
		graph.SaveLayout(file);
		Node[] other;
		Graph copy = Ring(3, out other);
		// The copy's z-order is changed before loading so the test can check that LoadLayout
		// restores the saved order 0, 1, 2.
		copy.Nodes.BringToFront(other[0]);
		copy.LoadLayout(file);
		File.Delete(file);
		Assert.Equal(nodes.Select(n => n.Position), other.Select(n => n.Position));
		Assert.True(other[1].Pin);
		Assert.False(other[0].Pin);
		Assert.Equal(new[] { other[0], other[1], other[2] }, copy.Nodes.Cast<Node>());
		// Loading again after the file has been deleted must return without throwing, since
		// nothing else is asserted here.
		copy.LoadLayout(file);
	}

	private class HostedView : Quest.Graph2D.Gui.View
	{
		public Point Middle
		{
			// Centre of ViewportBounds in control coordinates, used as the screen point where a
			// focused node appears.
			get { Rectangle r = ViewportBounds; return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2); }
		}
		public void Mouse(string what, MouseButtons button, Point p)
		{
			// Wheel events carry a delta of 120, one notch; all other events carry 0.
			var args = new MouseEventArgs(button, 1, p.X, p.Y, what == "wheel" ? 120 : 0);
			if (what == "down") OnMouseDown(args);
			if (what == "move") OnMouseMove(args);
			if (what == "up") OnMouseUp(args);
			if (what == "wheel") OnMouseWheel(args);
		}
		public void Type(char key) { OnKeyPress(new KeyPressEventArgs(key)); }
		/// <summary>
		/// ProcessDialogKey is exposed so arrow keys can be sent without a focused window.
		/// </summary>
		public bool Key(Keys key) { return ProcessDialogKey(key); }
		public void DoubleClicked() { OnDoubleClick(EventArgs.Empty); }
	}

	[Fact]
	public void ViewSelectsDragsPansAndZooms()
	{
		Node[] nodes;
		Graph graph = Ring(3, out nodes);
		nodes[1].Position = new Point(400, 100);
		nodes[2].Position = new Point(100, 400);
		// The form is shown and its messages pumped so the docked view has a real 400 by 300
		// client area before any coordinate mapping.
		using (var form = new Form { ClientSize = new Size(400, 300) })
		{
			var view = new HostedView { Dock = DockStyle.Fill };
			form.Controls.Add(view);
			form.Show();
			view.Graph = graph;
			Application.DoEvents();

			// FocusNode centres node 0, so the viewport middle maps back to node 0's position.
			view.FocusNode(nodes[0], false);
			Assert.Equal(nodes[0].Position, view.PointToGraph(view.Middle));
			view.Mouse("down", MouseButtons.Left, view.Middle);
			Assert.Same(nodes[0], view.SelectedNode);
			// At zoom 1, dragging by (20,10) moves node 0 from (100,100) to (120,110). Releasing
			// back at the middle is expected to leave that position unchanged.
			view.Mouse("move", MouseButtons.Left, new Point(view.Middle.X + 20, view.Middle.Y + 10));
			view.Mouse("up", MouseButtons.Left, view.Middle);
			Assert.Equal(new Point(120, 110), nodes[0].Position);
			Assert.True(view.Modified);

			Point center = view.Position.GraphCenter;
			// Pressing on empty space at (5,5) clears the selection. Dragging 20 pixels right
			// pans, moving the graph centre 20 to the left.
			view.Mouse("down", MouseButtons.Left, new Point(5, 5));
			Assert.Empty(view.SelectedNodes);
			view.Mouse("move", MouseButtons.Left, new Point(25, 5));
			view.Mouse("up", MouseButtons.Left, new Point(25, 5));
			Assert.Equal(new Point(center.X - 20, center.Y), view.Position.GraphCenter);

			// '+' and the wheel each zoom in to 1.2, and '-' returns to 1.
			view.Type('+');
			Assert.Equal(1.2f, view.Position.Zoom, 3);
			view.Type('-');
			Assert.Equal(1f, view.Position.Zoom, 3);
			view.Mouse("wheel", MouseButtons.None, view.Middle);
			Assert.Equal(1.2f, view.Position.Zoom, 3);
			view.Position = new ViewPosition { Zoom = 2, GraphCenter = new Point(100, 100) };
			Assert.Equal(new Point(100, 100), view.PointToGraph(view.Middle));

			// Arrow keys scroll: Down increases the centre's Y and Left decreases its X; both keys
			// report as handled.
			Assert.True(view.Key(Keys.Down));
			Assert.True(view.Position.GraphCenter.Y > 100);
			Assert.True(view.Key(Keys.Left));
			Assert.True(view.Position.GraphCenter.X < 100);

			Node added = NewNode(graph, "new", 0, 0);
			// GraphChanged is expected to measure the new node, giving it a positive width.
			view.GraphChanged(added);
			Assert.True(added.Size.Width > 0);

			bool ran = false;
			var menu = new ContextMenu();
			var item = new MenuItem("Open", (s, e) => ran = true) { DefaultItem = true };
			menu.MenuItems.Add(item);
			view.ContextMenu = menu;
			// A double-click is expected to run the context menu's default item.
			view.DoubleClicked();
			Assert.True(ran);

			// With all four nodes selected there is no single SelectedNode.
			view.SelectedNodes = graph.Nodes;
			Assert.Null(view.SelectedNode);
			Assert.Equal(4, view.SelectedNodes.Count);
		}
	}
}
