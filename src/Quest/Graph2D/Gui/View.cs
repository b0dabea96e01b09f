using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace Quest.Graph2D.Gui
{
	/// <summary>
	/// Represents a view of a graph.
 	/// </summary>
	public class View : System.Windows.Forms.UserControl
	{

		/// <summary>
		/// Creates a new view.
		/// </summary>
		public View() : base()
		{
			// A system directory that starts with a drive letter and ":\" is taken to mean
			// Windows, and only then is painting switched to double-buffered user paint, which
			// avoids flicker while panning and dragging.
			if (IsWindowsOS())
				this.SetStyle(
					ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer,
					true);
			// The viewport center depends on the client size, so a resize changes the whole
			// picture and must repaint everything.
			this.ResizeRedraw = true;
			// The selection collection needs the owner so that every selection change repaints
			// this view; it is created before InitializeComponent so that it exists before any
			// scrollbar event can arrive.
			this.pSelectedNodes = new SelectedNodesCollection(this);
			InitializeComponent();
		}

		#region Public interface

		/// <summary>
		/// Gets or sets the position of the current view; both centering and the level of zoom are returned.
		/// </summary>
		/// <value>See description.</value>
		public ViewPosition Position
		{
		    get
            {
                // The result is a new object that holds the zoom and the center by value, so the
                // save point in Modified is not changed by later panning.
                ViewPosition result = new ViewPosition();
                result.Zoom = Zoom;
                result.GraphCenter = GraphCenter;
                return result;
            }
            set
            {
                // The center is set before the zoom. Setting Zoom rebuilds Transform, which
                // refreshes the scrollbars and repaints once a graph is attached.
                GraphCenter = value.GraphCenter;
                Zoom = value.Zoom;
            }
		}

        /// <summary>
        /// Determines whether the operation system is a Windows one.
        /// </summary>
        /// <returns>Returns true if the system is a Windows one and false otherwise.</returns>
		private bool IsWindowsOS()
		{
		    string sysDir = System.Environment.SystemDirectory;
            // Both "C:\Windows\system32" and "C:\" pass this test. A path shorter than 3
            // characters returns false, which keeps Substring(1, 2) in range.
            return sysDir.Length >= 3 && sysDir.Substring(1, 2) == ":\\";
		}

        /// <summary>
        /// Internal <c>Modified</c> flag.
        /// </summary>
        private bool pModified = false;

        /// <summary>
        /// The position of the view in the last save point.
        /// </summary>
        private ViewPosition pOldPosition = null;

		/// <summary>
		/// Called when the graph has been changed. Marks the view as modified.
		/// </summary>
		protected void Changed()
		{
            pModified = true;
		}

		/// <summary>
		/// Gets or sets a boolean value indicating whether the graph has been modified.
		/// </summary>
		/// <value>true if the graph has been modified; false otherwide.</value>
		public bool Modified
		{
			get
			{
                // The view counts as modified when the graph changed, or when the view has been
                // panned or zoomed away from the last save point. Before the first save point
                // (pOldPosition null) only graph changes count.
                return pModified || ((pOldPosition != null) && (!this.Position.Equals(pOldPosition))); 
			}
		    set
		    {
                if (value)
                    pModified = true;
                else
                {
                    // Clearing the flag records the current position as the new save point, so
                    // panning or zooming afterwards makes the view modified again.
                    pOldPosition = this.Position;
                    pModified = false;
                }
		    }
		}

		private System.Drawing.Point pGraphCenter = new System.Drawing.Point(0, 0);

		private Matrix pTransform = new Matrix();
		private Matrix pInvertedTransform = new Matrix();
		private float pZoom = 1.0f;

		private VScrollBar verticalScrollbar;
		private HScrollBar horizontalScrollbar;

		/// <summary>
		/// The amount by which the graph expands (or contracts) when the user hits the '-' or '+' key.
		/// </summary>
		private const float ZoomFactor = 1.2f;

		private Graph pGraph;

		private bool pEnableScroll = true;

        /// <summary>
        /// Associate the current graph with this view and repaint the view. This updates all the
        /// calibrations and relayouts defined in the graph.
        /// </summary>
		public Graph Graph
		{
			get
			{
				return (this.pGraph);
			}
			set
			{
				// The graph is calibrated against a Graphics of this control before it is
				// centered. The graph bounds, and so the center and the scrollbar ranges, may
				// depend on measured text sizes.
				this.pGraph = value;
				if (this.pGraph != null)
				{
					System.Drawing.Graphics gra = this.CreateGraphics();
					try
					{
						pGraph.Calibrate(gra);
					}
					finally
					{
						gra.Dispose();
					}
					// Setting the center also refreshes the scrollbars, so only the null branch
					// has to refresh them explicitly.
					this.GraphCenter = Center(pGraph.Bounds);
				}
				else
					this.UpdateScrollbars();
                // Assigning a graph starts a new save point. It runs after the center is set, so
                // the initial centering does not count as a change.
                this.Modified = false;
				this.Invalidate();
			}
		}
		
		/// <summary>
		/// Gets or sets the collection of nodes that are currently selected in the current view.
		/// </summary>
		/// <exception cref="NullReferenceException">
		/// The value being assigned is a null reference.
		/// </exception>
		public INodeList SelectedNodes
		{
			get
			{
				return (this.pSelectedNodes);
			}
			set
			{
                // The selection is cleared before the source is read, so a null value throws only
                // after the selection is already empty.
                pSelectedNodes.Clear();
                foreach(Node theNode in value)
                    pSelectedNodes.Add(theNode);
			}
		}
		
		/// <summary>
		/// Gets or sets the node that is currently selected in the current view.
		/// </summary>
		public Node SelectedNode
		{
			get
			{
				if (this.pSelectedNodes.Count != 1)
					return (null);
				return (this.pSelectedNodes[0]);
			}
			set
			{
				pSelectedNodes.Clear();
				// Assigning null clears the selection, because the collection's Add ignores null.
				pSelectedNodes.Add(value);
			}
		}

        /// <summary>
        /// Centers the view on the specified node, optionally selecting it.
        /// </summary>
        /// <param name="node">The node on which the view will be focused.</param>
        /// <param name="select">If <c>true</c>, the node will also be selected.</param> 
		public void FocusNode(Node node, bool select)
		{
			// A node's position is taken to be in graph coordinates, the same space as
			// GraphCenter.
			this.GraphCenter = node.Position;
			if (select)
			{
				this.SelectedNode = node;
				// BringToFront returns true only when the drawing order changed, so a repaint is
				// needed only then. The selection change repaints through the collection anyway.
				if (pGraph.Nodes.BringToFront(node, true))
				{
					this.Invalidate();
				}
			}
			else
				this.Invalidate();
		}
		
		/// <summary>
		/// Call this field after the graph has been changed for a cosmetic reason only.
		/// </summary>
		public void GraphChanged()
		{
		    // The graph drops its cached state first, so that the scrollbar update reads fresh
		    // bounds.
		    pGraph.Invalidate();
			this.UpdateScrollbars();
			this.Invalidate();
			// Even a cosmetic change marks the view as modified.
			this.Changed();
		}

		/// <summary>
		/// Call this field after the node has been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newNode">Node just inserted into the graph</param>
		public void GraphChanged(Node newNode)
		{
			Node[] placeholder = new Node[1];
			placeholder[0] = newNode;
		    this.GraphChanged(placeholder);
		}
			
		/// <summary>
		/// Call this field after the edge has been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newEdge">Edge just inserted into the graph</param>
		public void GraphChanged(Edge newEdge)
		{
			Edge[] placeholder = new Edge[1];
			placeholder[0] = newEdge;
            GraphChanged(placeholder);
		}
			
		/// <summary>
		/// Call this field after the edges have been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newEdges">Edges just inserted into the graph</param>
		public void GraphChanged(Edge[] newEdges)
		{
			System.Drawing.Graphics gra = this.CreateGraphics();
			try
			{
				// Null entries are skipped here. The node overloads do not skip them.
				foreach(Edge theEdge in newEdges)
					if (theEdge != null)
						theEdge.Calibrate(gra);
			}
			finally
			{
				gra.Dispose();
			}
			this.GraphChanged();
		}

		/// <summary>
		/// Call this field after the edges have been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newEdges">Edges just inserted into the graph</param>
		public void GraphChanged(IEdgeList newEdges)
		{
			System.Drawing.Graphics gra = this.CreateGraphics();
			try
			{
				foreach(Edge theEdge in newEdges)
					if (theEdge != null)
						theEdge.Calibrate(gra);
			}
			finally
			{
				gra.Dispose();
			}
			this.GraphChanged();
		}

		/// <summary>
		/// Call this field after the nodes have been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newNodes">Nodes just inserted into the graph</param>
		public void GraphChanged(Node[] newNodes)
		{
			System.Drawing.Graphics gra = this.CreateGraphics();
			try
			{
				foreach(Node theNode in newNodes)
					theNode.Calibrate(gra);
			}
			finally
			{
				gra.Dispose();
			}
			this.GraphChanged();
		}
			
		/// <summary>
		/// Call this field after the nodes have been inserted into the graph to perform
		/// cosmetic changes only.
		/// </summary>
		/// <param name="newNodes">Nodes just inserted into the graph</param>
		public void GraphChanged(INodeList newNodes)
		{
			System.Drawing.Graphics gra = this.CreateGraphics();
			try
			{
				foreach(Node theNode in newNodes)
					theNode.Calibrate(gra);
			}
			finally
			{
				gra.Dispose();
			}
			this.GraphChanged();
		}

		#endregion

		#region Protected utility functions

		/// <summary>
		/// Returns the center point of the rectangle.
		/// </summary>
		/// <param name="rect">The rectangle.</param>
		/// <returns>The center point of the rectangle.</returns>
		protected Point Center(Rectangle rect)
		{
			// Integer division rounds toward zero. A rectangle at (0,0) with size 5x3 has its
			// center at (2,1).
			return (new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2));
		}
		
		/// <summary>
		/// Determines if a certain graph coordinate lies within the boundaries of a certain node.
		/// </summary>
		/// <param name="anX">The x-coordinate of the point.</param>
		/// <param name="aY">The y-coordinate of the point.</param>
		/// <returns>The Object if a node or edge is on the point (anX, aY), null otherwise.</returns>
		protected object HitTest(int anX, int aY)
		{
            if (pGraph != null)
                return (pGraph.HitTest(anX, aY));
            else
                return null;
        }

		/// <summary>
		/// Gets the graph coordinate of the center point of the viewport.
		/// </summary>
		protected Point GraphCenter
		{
			get
			{
				return (pGraphCenter);
			}
			set
			{
				this.pGraphCenter = value;
				this.UpdateScrollbars();
			}
		}
		
		/// <summary>
		/// Shifts the positions of all nodes so that the left and top graph extents are zero.
		/// Also adjusts the center point of the viewport so that the image remains in place.
		/// Useful for strictly cosmetic changes of the graph when the image size has been altered.
		/// </summary>
		/// <seealso cref="Graph.NormalizePositions">Graph.NormalizePositions</seealso>
		public void NormalizePositions()
		{
			Point shift = pGraph.NormalizePositions();
			// The center is shifted by the same amount as the nodes, so the image stays where it
			// was on screen.
			this.pGraphCenter.X += shift.X;
			this.pGraphCenter.Y += shift.Y;
			this.UpdateScrollbars();
			this.Invalidate();
		}

		/// <summary>
		/// Gets the point in the 3rd coordinate space that corresponds to the current 
		/// viewport center point in the graph coordinate space.
		/// </summary>
		protected Point PictureCenter
		{
			get
			{
				return (GraphCoordinateToPictureCoordinate(GraphCenter));
			}
		}
		
		/// <summary>
		/// Converts a mouse coordinate in viewport space to its corresponding point in the graph space.
		/// </summary>
		/// <param name="p">The mouse coordinate to be converted.</param>
		/// <returns>The corresponding point in the graph space.</returns>
		/// <seealso cref="ViewportCoordinateToGraphCoordinate">ViewportCoordinateToGraphCoordinate</seealso>
		public Point PointToGraph(Point p)
		{
			return (this.ViewportCoordinateToGraphCoordinate(p));
		}

		/// <summary>
		/// Gets the viewport bounds.
		/// </summary>
		protected Rectangle ViewportBounds
		{
			get
			{
				Rectangle result = this.ClientRectangle;
				// The viewport excludes the docked scrollbars, which are always visible. Its
				// center is therefore left and up of the client center.
				return (new Rectangle(result.Left, result.Top,
				    result.Width - this.verticalScrollbar.Width, result.Height - this.horizontalScrollbar.Height));
			}
		}

		/// <summary>
		/// Gets or sets the center of the viewport boundaries.
		/// </summary>
		protected Point ViewportCenter
		{
			get
			{
				return (Center(ViewportBounds));
			}
			set
			{
				System.Drawing.Point oldCenter = ViewportCenter;
				System.Drawing.Size diff = new Size(value.X - oldCenter.X, value.Y - oldCenter.Y);
				// The viewport shift is converted to graph units before it is added to the center.
				// At zoom 2, a shift of 10 pixels moves the center by 5 graph units.
				diff = this.ViewportDistanceToGraphDistance(diff);
				GraphCenter = new Point(GraphCenter.X + diff.Width, GraphCenter.Y + diff.Height);
				this.UpdateScrollbars();
				Invalidate();
			}
		}

		/// <summary>
		/// Gets or sets the transform matrix used by the current view to transform graph 
        /// coordinates into 3rd coordinate space coordinates.
		/// </summary>
		/// <exception cref="NullReferenceException">
		/// The value being assigned is a null reference.
		/// </exception>
		protected Matrix Transform
		{
			get 
			{
				return this.pTransform;
			}
			set
			{
				// Copies are stored so that the caller can dispose or change its matrix
				// afterwards. The inverse is computed once here and reused for every conversion
				// from screen to graph.
				// The replaced matrices are disposed; the old transform only after the copy, in
				// case it is the value itself.
				Matrix replaced = this.pTransform;
				this.pTransform = value.Clone();
				replaced.Dispose();
				this.pInvertedTransform.Dispose();
				this.pInvertedTransform = value.Clone();
				this.pInvertedTransform.Invert();
				// Before a graph is attached, nothing is refreshed.
				if (this.pGraph != null)
				{
					this.UpdateScrollbars();
					this.Invalidate();
				}
			}
		}

		/// <summary>
		/// Gets or sets the level of zoom for the current view.
		/// </summary>
		/// <value>Zoom level.</value>
		protected float Zoom
		{
			get 
			{
				return (this.pZoom);
			}
			set
			{
				this.pZoom = value;
				Matrix tr = new Matrix();
				// The transform holds only a scale and no translation. Panning is handled entirely
				// by GraphCenter.
				tr.Scale(this.pZoom, this.pZoom);
				this.Transform = tr;
				tr.Dispose();
			}
		}

		/// <summary>
		/// Converts a point from graph coordinate space into 3rd coordinate space.
		/// </summary>
		/// <param name="p">The coordinate to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Point GraphCoordinateToPictureCoordinate(Point p)
		{
			Point[] placeholder = new Point[1];
			placeholder[0] = p;
			Point[] input = placeholder;
			// TransformPoints on integer points rounds the result, so a full round trip from graph
			// to screen and back can move a point by one unit.
			this.pTransform.TransformPoints(input);
			return (input[0]);
		}

		/// <summary>
		/// Converts a distance from graph coordinates into the distance in terms of
		/// 3rd coordinate space coordinates.
		/// </summary>
		/// <param name="d">The distance to be converted.</param>
		/// <returns>The converted distance.</returns>
		protected Size GraphDistanceToPictureDistance(Size d)
		{
			// A size is converted by passing it through the point transform. This is correct only
			// because the transform has no translation; with zoom 1.5 a size of 10x4 becomes 15x6.
			Point output = new Point(d.Width, d.Height);
			output = GraphCoordinateToPictureCoordinate(output);
			return (new Size(output.X, output.Y));
		}

		/// <summary>
		/// Converts a rectangle from the graph coordinate space into 3rd coordinate space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle GraphRectToPictureRect(Rectangle r)
		{
			return (new Rectangle(GraphCoordinateToPictureCoordinate(new Point(r.Left, r.Top)), 
				GraphDistanceToPictureDistance(new Size(r.Width, r.Height))));
		}

		/// <summary>
		/// Converts a rectangle from 3rd coordinate space into graph coordinate space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle PictureRectToGraphRect(Rectangle r)
		{
			return (new Rectangle(PictureCoordinateToGraphCoordinate(new Point(r.Left, r.Top)), 
				PictureDistanceToGraphDistance(new Size(r.Width, r.Height))));
		}
		
		/// <summary>
		/// Converts a rectangle from 3rd coordinate space into viewport coordinate space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle PictureRectToViewportRect(Rectangle r)
		{
			return (new Rectangle(PictureCoordinateToViewportCoordinate(new Point(r.Left, r.Top)), 
				PictureDistanceToViewportDistance(new Size(r.Width, r.Height))));
		}
		
		/// <summary>
		/// Converts a rectangle from viewport coordinate space into 3rd coordinate space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle ViewportRectToPictureRect(Rectangle r)
		{
			return (new Rectangle(ViewportCoordinateToPictureCoordinate(new Point(r.Left, r.Top)), 
				ViewportDistanceToPictureDistance(new Size(r.Width, r.Height))));
		}
		
		/// <summary>
		/// Converts a rectangle from graph coordinate space into viewport space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle GraphRectToViewportRect(Rectangle r)
		{
			return (PictureRectToViewportRect(GraphRectToPictureRect(r)));
		}
		
		/// <summary>
		/// Converts a rectangle from viewport coordinate space into graph coordinate space.
		/// </summary>
		/// <param name="r">The rectangle to be converted.</param>
		/// <returns>The converted value.</returns>
		protected Rectangle ViewportRectToGraphRect(Rectangle r)
		{
			return (PictureRectToGraphRect(ViewportRectToPictureRect(r)));
		}
	
		/// <summary>
		/// Converts a coordinate in 3rd coordinate space to its corresponding point in the graph space.
		/// </summary>
		protected Point PictureCoordinateToGraphCoordinate(Point p)
		{
			Point[] placeholder = new Point[1];
			placeholder[0] = p;
			Point[] input = placeholder;
			this.pInvertedTransform.TransformPoints(input);
			return (input[0]);
		}
		
		/// <summary>
		/// Converts a distance in 3rd coordinate space to its corresponding distance in the graph space.
		/// </summary>
		protected Size PictureDistanceToGraphDistance(Size d)
		{
			Point output = new Point(d.Width, d.Height);
			output = this.PictureCoordinateToGraphCoordinate(output);
			return new Size(output.X, output.Y);
		}

		/// <summary>
		/// Converts a coordinate in viewport space to its corresponding point in the 3rd coordinate space.
		/// </summary>
		protected Point ViewportCoordinateToPictureCoordinate(Point p)
		{
			Point pictureCenter = PictureCenter;
			Point viewportCenter = ViewportCenter;
			// Viewport and picture space differ only by an offset that puts PictureCenter at
			// ViewportCenter, so sizes pass through both ways unchanged.
			return (new Point(p.X - viewportCenter.X + pictureCenter.X, p.Y - viewportCenter.Y + pictureCenter.Y));
		}
		
		/// <summary>
		/// Converts a distance in viewport coordinate space to its corresponding distance in the 3rd coordinate space.
		/// </summary>
		protected Size ViewportDistanceToPictureDistance(Size d)
		{
			return (d);
		}
		
		/// <summary>
		/// Converts a distance in 3rd coordinate space to its corresponding distance in viewport space.
		/// </summary>
		protected Size PictureDistanceToViewportDistance(Size d)
		{
			return (d);
		}
		
		/// <summary>
		/// Converts a coordinate in 3rd coordinate space to its corresponding point in viewport space.
		/// </summary>
		protected Point PictureCoordinateToViewportCoordinate(Point p)
		{
			Point pictureCenter = PictureCenter;
			Point viewportCenter = ViewportCenter;
			return (new Point(p.X - pictureCenter.X + viewportCenter.X, p.Y - pictureCenter.Y + viewportCenter.Y));
		}
	
		/// <summary>
		/// Converts a coordinate in viewport space to its corresponding point in the graph space.
		/// </summary>
		protected Point ViewportCoordinateToGraphCoordinate(Point p)
		{
			return ((this.PictureCoordinateToGraphCoordinate(ViewportCoordinateToPictureCoordinate(p))));
		}
		
		/// <summary>
		/// Converts a distance in viewport space to its corresponding distance in the graph space.
		/// </summary>
		protected Size ViewportDistanceToGraphDistance(Size d)
		{
			return (PictureDistanceToGraphDistance(ViewportDistanceToPictureDistance(d)));
		}
		
		/// <summary>
		/// Converts a mouse coordinate in viewport space to its corresponding point in the graph space.
		/// </summary>
		/// <param name="p">The mouse coordinate to be converted.</param>
		/// <returns>The corresponding point in the graph space.</returns>
		protected Point MouseCoordinateToGraphCoordinate(Point p)
		{
			return ViewportCoordinateToGraphCoordinate(p);
		}
		
		/// <summary>
		/// Converts a mouse distance in viewport space to its corresponding distance in the graph space.
		/// </summary>
		/// <param name="d">The mouse distance to be converted.</param>
		/// <returns>The corresponding distance in the graph space.</returns>
		protected Size MouseDistanceToGraphDistance(Size d)
		{
			return (ViewportDistanceToGraphDistance(d));
		}
		
		#endregion

		/// <summary>
		/// Paints the current viewport of the graph on a surface.
		/// </summary>
		/// <param name="e">A PaintEventArgs that contains the event data.</param>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);
			if (pGraph == null)
				return;
			Matrix tr = new Matrix();
			// The offset is the viewport position of the picture origin. Translating by it and
			// then applying the zoom matrix draws graph coordinates straight onto the control.
			Point offset = PictureCoordinateToViewportCoordinate(new Point(0, 0));
			tr.Translate(offset.X,  offset.Y);
			tr.Multiply(pTransform);
			e.Graphics.Transform = tr;
			tr.Dispose();

            Pen pen = new Pen(Color.Silver);
            e.Graphics.DrawRectangle(pen, pGraph.Bounds);
            pen.Dispose();
            // The visible viewport, converted to graph space, is passed along so that the graph
            // can limit what it draws to the visible part.
            pGraph.PaintTo(e.Graphics, ViewportRectToGraphRect(ViewportBounds));
        }

		#region Event handling

        /// <summary>
        /// Internal field for nature of move.
        /// </summary>
		private enum MouseMoveMode {
			/// <summary>
			/// No moving in progress.
			/// </summary>
			None = 0,
            /// <summary>
            /// Node under cursor is moving.
            /// </summary>
			NodeMoving = 1,
            /// <summary>
            /// View of the graph is being scrolled.
            /// </summary>
			GraphMoving = 2
		};

		/// <summary>
		/// This function will move the node that was picked by the mouse click.
		/// </summary>
		/// <param name="aX">The x-coordinate to move the current node to.</param>
		/// <param name="anY">The y-coordinate to move the current node to.</param>
		private void MovePicker(int aX, int anY)
		{
			// pPickedShift keeps the cursor at the same offset from the node where it was grabbed.
			// The same difference is applied to every selected node, so a group keeps its shape.
			// With the node at (100,50), a grab at (90,45) and the cursor now at (95,45), the
			// nodes move by (+5,0).
			Point diff = new Point(aX + this.pPickedShift.X - this.pPickedNode.Position.X,
				anY + this.pPickedShift.Y - this.pPickedNode.Position.Y);
			// A mouse move that rounds to the same graph point changes nothing and does not mark
			// the view as modified.
			if ((diff.X != 0) || (diff.Y != 0))
			{
				foreach(Node theNode in this.SelectedNodes)
					theNode.Position = new Point(theNode.Position.X + diff.X, theNode.Position.Y + diff.Y);
				this.pGraph.Invalidate();
				this.UpdateScrollbars();
				this.Invalidate();
				this.Changed();
			}
		}
		
		/// <summary>
		/// If the specified mouse coordinate is offscreen (within 5 pixels of the boundary), the viewport
		/// is shifted so that the mouse coordinate is no longer too close to the boundary.
		/// </summary>
		/// <param name="aX">The x-coordinate of the cursor in viewport space.</param>
		/// <param name="anY">The y-coordinate of the cursor in viewport space.</param>
		private void MakeVisible(int aX, int anY)
		{
			Rectangle r = this.ViewportBounds;
			int moveX = 0;
			int moveY = 0;
			// The margin is 5 viewport pixels. With Left at 0 and the cursor at x=2, the viewport
			// moves 3 pixels to the left.
			if (aX - 5 < r.Left)
				moveX = aX - 5 - r.Left;
			else if (aX + 5 > r.Right)
				moveX = aX + 5 - r.Right;
			if (anY - 5 < r.Top)
				moveY = anY - 5 - r.Top;
			else if (anY + 5 > r.Bottom)
				moveY = anY + 5 - r.Bottom;
			if ((moveX != 0) || (moveY != 0))
			{
				Point center = this.ViewportCenter;
				this.ViewportCenter = new Point(center.X + moveX, center.Y + moveY);
			}
		}

		/// <summary>
		/// Utility function that pans the graph according to the mouse movement since panning started.
		/// </summary>
		/// <param name="newMouse">The current mouse coordinate in viewport space.</param>
		private void MoveGraph(Point newMouse)
		{
			Size mouseDiff = MouseDistanceToGraphDistance(new Size(newMouse.X - this.pMouseZero.X, 
				newMouse.Y - this.pMouseZero.Y));
			// The offset is always measured from the center and mouse position recorded when the
			// drag began, so rounding does not add up over many move events. Dragging right moves
			// the center left, so the graph follows the cursor.
			Point newCenter = new Point(pGraphZero.X - mouseDiff.Width, pGraphZero.Y - mouseDiff.Height);
			if (!newCenter.Equals(GraphCenter))
			{
				GraphCenter = newCenter;
				Invalidate();
			}
		}

		/// <summary>
		/// Called when the user double-clicks in the client area. This will execute the
		/// default item of the context menu, if there is one.
		/// </summary>
		/// <param name="e">An EventArgs containing the event data.</param>
		protected override void OnDoubleClick(EventArgs e)
		{
			System.Drawing.Point p 
				= this.PointToClient(System.Windows.Forms.Control.MousePosition);
			if (!PopupContextMenu(p.X, p.Y, true))
				base.OnDoubleClick(e);
		}

        /// <summary>
        /// Determines if the specified key has been pressed.
        /// </summary>
        /// <param name="key">The key to check for state.</param>
        /// <returns>true if the key was pressed, otherwise false.</returns>
		protected static bool KeyPressed(Keys key)
		{
			return ((Control.ModifierKeys & key) == key);
		}

        /// <summary>
        /// Initiates graph panning or node movement when the left mouse button or middle button is pressed
        /// and the context menu when the right mouse button is pressed.
        /// </summary>
        /// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			if (this.pGraph == null)
				return;
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				Point clicked = this.MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
				// An edge under the click counts as empty space, like no hit at all.
				this.pPickedNode = this.HitTest(clicked.X, clicked.Y) as Node;
				if (this.pPickedNode != null)
				{
					// Shift-clicking a node that is already selected only removes it from the
					// selection and starts no drag.
					if (this.SelectedNodes.Contains(this.pPickedNode)
						&& KeyPressed(Keys.Shift))
					{
						this.SelectedNodes.Remove(this.pPickedNode);
						return;
					}
					this.pMoveMode = MouseMoveMode.NodeMoving;
					this.pPickedShift = new Point(this.pPickedNode.Position.X - clicked.X, 
						this.pPickedNode.Position.Y - clicked.Y);
					if (this.pGraph.Nodes.BringToFront(this.pPickedNode, true))
						this.Invalidate();
					// Clicking a node that is already selected keeps the whole selection, so the
					// group can be dragged together.
					if (!this.SelectedNodes.Contains(this.pPickedNode))
					{
						if (KeyPressed(Keys.Shift))
							this.SelectedNodes.Add(this.pPickedNode);
						else
							this.SelectedNode = this.pPickedNode;
					}
				}
				else
				{
					this.SelectedNodes.Clear();
					// Clicking empty space clears the selection and starts a pan. The pan cursor
					// is set only on the first move, so a plain click leaves the cursor unchanged.
					this.pMouseZero = new Point(e.X, e.Y);
					this.pGraphZero = GraphCenter;
					this.pMoveMode = MouseMoveMode.GraphMoving;
					this.pCursorSet = false;
				}
			}
			else
				if (e.Button == System.Windows.Forms.MouseButtons.Middle)
			{
				this.pMouseZero = new Point(e.X, e.Y);
				this.pGraphZero = GraphCenter;
				this.pMoveMode = MouseMoveMode.GraphMoving;
				this.Cursor = Cursors.SizeAll;
				this.pCursorSet = true;
			}
			else
				if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				Point clicked = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
				Node hitt = HitTest(clicked.X, clicked.Y) as Node;
				// Right-clicking outside the current selection replaces the selection with the
				// node that was hit, or clears it when no node was hit.
				if (!this.SelectedNodes.Contains(hitt))
					this.SelectedNode = hitt;
				PopupContextMenu(e.X, e.Y, false);
			}
		}

        /// <summary>
        /// Handles node moving or graph panning.
        /// </summary>
        /// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
			switch(this.pMoveMode)
			{
				case MouseMoveMode.NodeMoving :
					// The viewport is scrolled before and after the node moves. The first call
					// brings the cursor into view, and the second catches the shift caused by
					// moving the node.
					MakeVisible(e.X, e.Y);
					Point mouseAt = MouseCoordinateToGraphCoordinate(new Point(e.X, e.Y));
					this.MovePicker(mouseAt.X, mouseAt.Y);
					this.MakeVisible(e.X, e.Y);
					break;
				case MouseMoveMode.GraphMoving :
					if (!this.pCursorSet)
					{
						this.Cursor= Cursors.SizeAll;
						this.pCursorSet = true;
					}
					MoveGraph(new Point(e.X, e.Y));
					break;
				default :
					break;
			}
		}
		
		/// <summary>
		/// Terminates panning or node movement when any mouse button is released.
		/// </summary>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
			switch(this.pMoveMode)
			{
				case MouseMoveMode.NodeMoving :
					pPickedNode = null;
					break;
				case MouseMoveMode.GraphMoving :
					// Setting the cursor to null restores the control's default cursor.
					this.Cursor = null;
					break;
				default :
					break;
			}
			this.pMoveMode = MouseMoveMode.None;
		}

		/// <summary>
		/// Gets or sets a value indicating the shortcut context menu for the current view.
		/// </summary>
		/// <value>A ContextMenu that represents the context menu for the view.</value>
		/// <seealso cref="ContextMenu">ContextMenu in the .NET Framework SDK documentation.</seealso>
		public override System.Windows.Forms.ContextMenu ContextMenu
		{
			get
			{
				return (this.pContextMenu);
			}
			set
			{
				this.pContextMenu = value;
			}
		}

        /// <summary>
        /// Gets a value indicating the node at which the context menu was invoked;
        /// it will be set to <c>null</c> if there is no node at the position.
        /// </summary>
        public Node SourceNode
        {
            get
            {
                return (this.pSourceNode);
            }
        }

		/// <summary>
		/// Utility function that determines if a context menu should be popped up with
		/// the specified coordinates.
		/// </summary>
		private bool PopupContextMenu(int anX, int aY, bool onlyDefault)
		{
			if (this.pContextMenu == null)
				return (false);
			Point p = new Point(anX, aY);
			if (this.ViewportBounds.Contains(p))
			{
				Point clicked = ViewportCoordinateToGraphCoordinate(p);
				// SourceNode is set before any menu item runs, so item handlers can read the node
				// under the click. Outside the viewport, for example over a scrollbar, it is null.
				this.pSourceNode = HitTest(clicked.X, clicked.Y) as Node;
			}
			else
				this.pSourceNode = null;
			if (onlyDefault)
			{
				// Only top-level items are searched, and the first default item wins. False lets a
				// double-click fall through to the base handler.
				foreach(MenuItem theItem in this.pContextMenu.MenuItems)
					if (theItem.DefaultItem)
					{
						theItem.PerformClick();
						return (true);
					}
				return (false);
			}
			else
			{
				this.pContextMenu.Show(this, p);
				return (true);
			}
		}

		/// <summary>
		/// If the "marginal" parameter is set to <c>true</c>, the zoom level of the current
		/// view is restored to the' normal state of 100%. Otherwise, this function increases the  
		/// zoom level by a predetermined proportion.
		/// </summary>
		/// <param name="marginal">Specified whether to perform marginal or proportionate zoom.</param>
		private void ZoomIn(bool marginal)
		{
			if (marginal)
				this.Zoom = 1.0f;
			else
				this.Zoom *= ZoomFactor;
		}

		/// <summary>
		/// If the "marginal" parameter is set to <c>true</c>, this function will adjust
		/// the zoom level as necessary to fit the specified rectangle in the viewport. Otherwise, 
		/// this function decreases the zoom level by a predetermined proportion.
		/// </summary>
		/// <param name="marginal">Specified whether to perform marginal or proportionate zoom.</param>
		/// <param name="rect">The rectangle that should be displayed in the viewport.</param>
		private void ZoomOut(bool marginal, Rectangle rect)
		{
			if (marginal)
				while (!this.ViewportBounds.Contains(GraphRectToViewportRect(rect)))
					ZoomOut(false);
			else
				this.Zoom *= 1 / ZoomFactor;
		}
				
		/// <summary>
		/// If the "marginal" parameter is set to <c>true</c>, this function will adjust
		/// the zoom level as necessary to fit the entire graph in the viewport.  Otherwise, 
		/// this function decreases the zoom level by a predetermined proportion.
		/// </summary>
		/// <param name="marginal">Specified whether to perform marginal or proportionate zoom.</param>
		private void ZoomOut(bool marginal)
		{
			this.ZoomOut(marginal, pGraph.Bounds);
		}
		
		/// <summary>
		/// Adjusts the zoom level when the '-' or '+' are pressed.  Use '-' to zoom out
		/// and '+' to zoom in.  Holding the Shift key down while pressing '-' or '+' 
		/// will result in an attempt to adjust zoom so that as much of the client area
		/// as possible is used to display the graph.
		/// </summary>
		/// <param name="e">The event data for the keypress event.</param>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress (e);
			switch (e.KeyChar)
			{
				case '+':
					this.ZoomIn(KeyPressed(Keys.Shift));
					break;
				case '-':
					this.ZoomOut(KeyPressed(Keys.Shift));
					break;
				case ',' :
					break;
			}
		}
		
		/// <summary>
		/// Adjusts the zoom level when the middle wheel on the mouse is scrolled. When the middle wheel is scrolled 
		/// away from the user, zoom level is increased so the the graph appears closer to the user.  
		/// When the middle wheel is scrolled towards the user, zoom level is decreased so that the graph
		/// appears to be farther away from the user.  If shift button on the keyboard is held down
		/// while scrolling, zooming in restores the zoom level of 100% and zooming out fits the
		/// selected nodes (or the entire graph if none is selected) in the viewport.
		/// </summary>
		/// <param name="e">The event data for the mouse wheel movement events.</param>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			System.Drawing.Point p = new System.Drawing.Point(e.X, e.Y);
			if ((this.ViewportBounds.Contains(p)) && (pMoveMode == MouseMoveMode.None))
			{
				// The graph point under the cursor is recorded before the zoom and shifted back
				// under the cursor afterwards, so the zoom is anchored at the mouse rather than
				// the center.
				System.Drawing.Point oldCenter = this.ViewportCoordinateToGraphCoordinate(p);
				if (e.Delta > 0)
					ZoomIn(KeyPressed(Keys.Shift));
				else
					if (this.pSelectedNodes.Count > 0)
					ZoomOut(KeyPressed(Keys.Shift), pSelectedNodes.Bounds);
				else
					ZoomOut(KeyPressed(Keys.Shift));
				System.Drawing.Point newCenter = this.ViewportCoordinateToGraphCoordinate(p);
				GraphCenter = new Point(GraphCenter.X - newCenter.X + oldCenter.X,
					GraphCenter.Y - newCenter.Y + oldCenter.Y);
				this.Invalidate();
			}
		}

		/// <summary>
		/// Called when the client area containing the object is resized.
		/// </summary>
		/// <param name="e">
		/// An EventArgs that contains the event data. 
		/// </param>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			this.UpdateScrollbars();
		}
		
		/// <summary>
		/// This steps a scrollbar by a small or large change, clamped to its range. Setting Value
		/// then raises ValueChanged, which pans the view.
		/// </summary>
		private void UpdateScrollbar(ScrollBar bar, int sign, bool largeStep)
		{
			if (!bar.Enabled)
				return;
			int newValue;
			if (largeStep)
				newValue = bar.Value + bar.LargeChange * sign;
			else
				newValue = bar.Value + bar.SmallChange * sign;
			if (newValue < bar.Minimum)
				newValue = bar.Minimum;
			if (newValue > bar.Maximum)
				newValue = bar.Maximum;
			if (newValue != bar.Value)
				bar.Value = newValue;
		}

		/// <summary>
		/// This returns true for every navigation key it owns, on both press and release, so the
		/// keys are consumed even when the bar is disabled. Page Up and Page Down are consumed but
		/// do nothing.
		/// </summary>
		private bool ProcessKey(Keys key, bool down)
		{
			switch (key)
			{
				case Keys.Down :
					if (down)
						this.UpdateScrollbar(this.verticalScrollbar, +1, false);
					return(true);
				case Keys.Up :
					if (down)
						this.UpdateScrollbar(this.verticalScrollbar, -1, false);
					return(true);
				case Keys.Left :
					if (down)
						this.UpdateScrollbar(this.horizontalScrollbar, -1, false);
					return(true);
				case Keys.Right :
					if (down)
						this.UpdateScrollbar(this.horizontalScrollbar, +1, false);
					return(true);
				// Control with an arrow key scrolls by the large step.
				case Keys.Control | Keys.Down :
					if (down)
						this.UpdateScrollbar(this.verticalScrollbar, +1, true);
					return(true);
				case Keys.Control | Keys.Up :
					if (down)
						this.UpdateScrollbar(this.verticalScrollbar, -1, true);
					return(true);
				case Keys.Control | Keys.Left :
					if (down)
						this.UpdateScrollbar(this.horizontalScrollbar, -1, true);
					return(true);
				case Keys.Control | Keys.Right :
					if (down)
						this.UpdateScrollbar(this.horizontalScrollbar, +1, true);
					return(true);
				case Keys.Prior :
				case Keys.Next :
					return(true);
				default :
						return(false);
			}
		}

		/// <summary>
		/// Called when a key is pressed and the key was not consumed by the control. 
		/// This is an appropriate place to process keys that an application wants 
		/// even if the focus is on the form or another control.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (this.ProcessKey(e.KeyCode, true))
				e.Handled = true;
			if (!e.Handled)
				base.OnKeyDown (e);
		}

		/// <summary>
		/// Called when a key is released and the key was not consumed by the control. 
		/// </summary>
		/// <param name="e">The event data.</param>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (this.ProcessKey(e.KeyCode, false))
				e.Handled = true;
			if (!e.Handled)
				base.OnKeyUp (e);
		}
		
		/// <summary>
		/// Processes arrow keys or other special keyboard input.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Arrow keys normally move focus in a dialog before OnKeyDown sees them. Handling them
			// here keeps them for scrolling.
			if (this.ProcessKey(keyData, true))
				return(true);
			return(base.ProcessDialogKey (keyData));
		}

		/// <summary>
		/// Called when the value of a scroll bar changes, either because the user moved its
		/// slider or changed its value property.
		/// </summary>
		/// <param name="sender">The object sending the event data.</param>
		/// <param name="e">The event data.</param>
		private void Scrollbar_ValueChanged(object sender, EventArgs e)
		{
			// Updates to the scrollbars made in code set pEnableScroll to false, so they do not
			// loop back into the center.
			if (!pEnableScroll)
				return;
			// A disabled bar keeps the current coordinate on that axis.
			Point newCenter = new Point(this.horizontalScrollbar.Enabled ? 
				this.horizontalScrollbar.Value : this.GraphCenter.X,
				this.verticalScrollbar.Enabled ? this.verticalScrollbar.Value : this.GraphCenter.Y);
			if (!this.GraphCenter.Equals(newCenter))
			{
				// Setting GraphCenter refreshes the scrollbars again, so the handler is blocked
				// during that refresh to avoid re-entering itself.
				pEnableScroll = false;
				try
				{
					GraphCenter = newCenter;
					this.Invalidate();
				}
				finally
				{
					pEnableScroll = true;
				}
			}
		}
		#endregion

		private void UpdateScrollbar(ScrollBar bar, int minValue, int maxValue, int value)
		{
			// The range is widened to include the center, so a center outside the graph bounds can
			// still be shown by the thumb.
			if (value < minValue)
				minValue = value;
			if (value > maxValue)
				maxValue = value;
			// A graph with no extent on an axis disables that scrollbar.
			if (minValue >= maxValue)
			{
				if (bar.Enabled)
					bar.Enabled = false;
			}
			else
			{
				if ( (minValue != bar.Minimum) || (maxValue != bar.Maximum) || (value != bar.Value) )
				{
					if ( (minValue != bar.Minimum) || (maxValue != bar.Maximum) )
					{
						// The range is first opened to the full int range. Setting Value first
						// makes it valid for any new range, and assigning Minimum or Maximum one
						// at a time can never make them cross the old values and throw.
						bar.Minimum = int.MinValue;
						bar.Maximum = int.MaxValue;
						bar.Value = value;
						bar.Minimum = minValue;
						bar.Maximum = maxValue;
					}
					else
						bar.Value = value;
				}
				if (!bar.Enabled)
					bar.Enabled = true;
			}
		}

		/// <summary>
		/// Updates the scrollbar ranges and thumb positions.
		/// </summary>
		protected void UpdateScrollbars()
		{
			// The scrollbars are changed here, so ValueChanged must not feed their values back
			// into GraphCenter.
			pEnableScroll = false;
			try
			{
				if (pGraph == null)
				{
					this.verticalScrollbar.Enabled = false;
					this.horizontalScrollbar.Enabled = false;
				}
				else
				{
					Rectangle graphBounds = this.pGraph.Bounds;
					UpdateScrollbar(this.horizontalScrollbar, graphBounds.Left, graphBounds.Right, this.GraphCenter.X);
					UpdateScrollbar(this.verticalScrollbar, graphBounds.Top, graphBounds.Bottom, this.GraphCenter.Y);
				}
			}	
			finally
			{
				pEnableScroll = true;
			}
		}

		#region The control

		/// <summary>
		/// Internal class to represent the nodes that are selected.
		/// </summary>
		private class SelectedNodesCollection : NodeCollectionBase
		{
            private View pOwner;
            public SelectedNodesCollection(View anOwner)
                : base()
			{
				this.pOwner = anOwner;
			}
			
			protected override void Changed()
			{
				base.Changed ();
				this.pOwner.Invalidate();
			}

			protected override void Link(Node value, int index)
			{
				base.Link (value, index);
				// The Selected flag on a node is kept equal to membership in this collection,
				// through both Link and Unlink.
				value.Selected = true;
			}
			
			protected override void Unlink(Node value)
			{
				base.Unlink (value);
                value.Selected = false;
			}
			
			public override int Add(object value)
			{
				// Null is ignored and a duplicate returns its existing index, so each node appears
				// at most once.
				if (value == null)
					return (-1);
                int result = IndexOf(value);
                if (result < 0)
                    result = base.Add(value);
 				return (result);
			}
		}

        private void InitializeComponent()
        {
            this.verticalScrollbar = new System.Windows.Forms.VScrollBar();
            this.verticalScrollbar.Dock = System.Windows.Forms.DockStyle.Right;
            this.verticalScrollbar.TabStop = false;
            this.verticalScrollbar.Enabled = false;
            this.verticalScrollbar.Visible = true;
            this.verticalScrollbar.ValueChanged += new System.EventHandler(this.Scrollbar_ValueChanged);
            this.Controls.Add(this.verticalScrollbar);
            this.horizontalScrollbar = new System.Windows.Forms.HScrollBar();
            this.horizontalScrollbar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.horizontalScrollbar.TabStop = false;
            this.horizontalScrollbar.Enabled = false;
            this.horizontalScrollbar.Visible = true;
            this.horizontalScrollbar.ValueChanged += new System.EventHandler(this.Scrollbar_ValueChanged);
            this.Controls.Add(this.horizontalScrollbar);

        }

        #endregion

		private bool pCursorSet;
		private MouseMoveMode pMoveMode = MouseMoveMode.None;
        private Node pPickedNode = null;
        private Point pPickedShift;
		private Point pMouseZero;
        private Point pGraphZero;
        private ContextMenu pContextMenu = null;
        private SelectedNodesCollection pSelectedNodes;
        private Node pSourceNode = null;
    }
}
