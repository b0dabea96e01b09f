using System;
using System.Collections;
using System.Drawing;

namespace Quest.Graph2D
{
	public class Graph: IGraph
	{
		#region Layout

		public GraphLayout Layout
		{
			get
			{
				GraphLayout rc = new GraphLayout();

				// Save list of nodes with information about their current location.
				// Nodes can have IDs, so we can more reliably track up who are we talking about.
				foreach(Node n in Nodes)
					rc.Add(n);

				return rc;
			}

			set
			{
				Hashtable t = new Hashtable(); // <string node.ID, Node node>
				foreach(Node n in Nodes)
					t[n.ID] = n;

				Node x;
				foreach (GraphLayout.NodeLayout layout in value.Nodes)
				{
					// A saved ID with no matching node is ignored. Nodes that share an ID keep
					// only the last one in the table.
					x = (Node)t[layout.ID];
					if (x != null)
					{
						x.Position = layout.Position;
						x.Pin = (layout.Flags & GraphLayout.NodeLayout.Flag_Pin) != 0;
						// Applying entries in file order restores the saved stacking order.
						Nodes.BringToFront(x);
					}
				}
				Invalidate();
			}
		}

        /// <summary>
        /// Load and apply a layout from the specified file.  If the file is missing or cannot
        /// be loaded, the current layout is kept.
        /// </summary>
        public void LoadLayout(string fileName)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(fileName,
                    System.IO.FileMode.Open);
                try
                {
                    // Any error while opening or reading the file is swallowed, so a bad file
                    // leaves the layout unchanged.
                    System.Runtime.Serialization.Formatters.Binary.
                        BinaryFormatter bf = new
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The binder lets only the layout, ArrayList, Point and object[] types be
                    // read; any other type raises an exception.
                    bf.Binder = new GraphLayoutBinder();
                    this.Layout = (GraphLayout)bf.Deserialize(stream);
                }
                finally
                {
                    stream.Close();
                }
            }
            catch (Exception)
            {
            }
        }

		/// <summary>
		/// Work around .NET problem with deserialization of inner types.
		/// </summary>
		internal class GraphLayoutBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName.EndsWith(".GraphLayout"))
					return typeof(GraphLayout);

				if (typeName.EndsWith(".GraphLayout+NodeLayout"))
					return typeof(GraphLayout.NodeLayout);

				// Only the types a layout consists of may be read.
				if (typeName == typeof(ArrayList).FullName)
					return typeof(ArrayList);

				if (typeName == typeof(Point).FullName)
					return typeof(Point);

				if (typeName == typeof(object[]).FullName)
					return typeof(object[]);

				throw new System.Runtime.Serialization.SerializationException(
					"Unexpected type in layout file: " + typeName);
			}
		}

        /// <summary>
        /// Save the layout to the file, ready to be loaded later.
        /// </summary>
        public void SaveLayout(string fileName)
        {
            System.IO.Stream stream = new System.IO.FileStream(fileName,
                System.IO.FileMode.Create);
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The file is created or overwritten before serializing, so a failure can leave it
                // partly written.
                bf.Serialize(stream,this.Layout);
            }
            finally
            {
                stream.Close();
            }
        }
        #endregion Save-Load layout
			

		public Graph()
		{
			Nodes = new NodeCollection(this);
			Edges = new EdgeCollection(this);
		}

		#region Members
		public NodeCollection Nodes;
		public EdgeCollection Edges;
		protected Space pSpace;

		protected Space space
		{
			get
			{
				if (pSpace == null)
				{
					// The spatial index is rebuilt lazily after Invalidate has discarded it.
					pSpace = new Space(this);
				}

				return pSpace;
			}

			set
			{
				pSpace = value;
			}
		}

		public object HitTest(int anX, int aY)
		{
			return space.HitTest(anX, aY);
		}
		#endregion

		public void Calibrate(Graphics canvas)
		{
			// Edges are calibrated before nodes, then the cached bounds are dropped.
			Edges.Calibrate(canvas);
			Nodes.Calibrate(canvas);
			Invalidate();
		}

		public void PaintTo(Graphics canvas)
		{
			// Edges are painted first so that nodes cover the edge ends.
			Edges.PaintTo(canvas);
			Nodes.PaintTo(canvas);	
		}

		public void PaintTo(Graphics canvas, Rectangle clipRect)
		{
			foreach (Edge e in space.SelectEdges(clipRect, true))
			{
				e.PaintTo(canvas);
			}
			foreach (Node n in SelectNodes(clipRect, true))
			{
				n.PaintTo(canvas);
			}
		}

		#region Selection
		public INodeList SelectNodes(Rectangle clipper, bool orderingMatters)
		{
			return space.SelectNodes(clipper, orderingMatters);
		}

		public INodeList NeighboursOf(Node root)
		{
			return Edges.NeighboursOf(root);
		}
        #endregion

        #region Updating management
        private int updateLevel = 0;
		private bool invalidateUpdateRequest = false;

		/// <summary>
		/// Begin update operations
		/// </summary>
		public void BeginUpdate()
		{
			if (updateLevel == 0)
			{
				invalidateUpdateRequest = false;
				Edges.BeginUpdate();
			}
			updateLevel++;
		}

		/// <summary>
		/// End update operations
		/// </summary>
		public void EndUpdate()
		{
			updateLevel--;
			if (updateLevel == 0)
			{
				// Invalidate runs while the level is already zero, so it takes effect before the
				// edges end their own update.
				if (invalidateUpdateRequest)
					Invalidate();
				Edges.EndUpdate();
			}
		}


		public void Invalidate()
		{
			// During a batch the invalidation is deferred and applied once at the outermost
			// EndUpdate.
			if (updateLevel == 0)
			{
				Nodes.Invalidate();
				Edges.Invalidate();
				space = null;
			}
			else
			{
				invalidateUpdateRequest = true;
			}
		}

		#endregion
		#region CRUD

		EdgeLayout pDefaultEdgeLayout;

		public System.Drawing.Rectangle Bounds
		{
			get
			{
				return Nodes.Bounds;
			}
		}

		public Edge New(Node nodeFrom, string key, Node nodeTo)
		{
			if (nodeFrom == null)
				return null;

			if (nodeTo == null)
				return null;

			Edge edge = new Edge();
			edge.From = nodeFrom;
			edge.To = nodeTo;
			edge.Key = key;

			if (pDefaultEdgeLayout == null)
				pDefaultEdgeLayout = new EdgeLayout() ;

			edge.Layout = pDefaultEdgeLayout;

			Edges.Add(edge);
			Invalidate();
			return edge;
		}

		/// <summary>
		/// Remove edge using its key and node-related attributes.
		/// </summary>
		public void Remove(Node nodeFrom, string key, Node nodeTo)
		{
			Edges.Remove(nodeFrom, key, nodeTo);
			Invalidate();
		}

		public void Remove(Node nodeFrom)
		{
            // Find all neighbours, delete their references to this instance

            foreach (Edge e in Edges.Find(nodeFrom))
			{
				Edges.Remove(e);
				Edges.Invalidate();
			}

			Nodes.Remove(nodeFrom);
			Invalidate();
		}

		#endregion
		#region Relax

		private Relaxer relaxer = null;

		public void Relax()
		{
			if (relaxer == null)
			{
				relaxer = new Relaxer();
				relaxer.Graph = this;
			}
			relaxer.Relax();
		}

		/// <summary>
		/// Shift the collection so that its visual center is at the origin and return
		/// the coordinates shifted.
		/// </summary>
		public System.Drawing.Point NormalizePositions()
		{
			Rectangle bd = this.Bounds;

			// Moves the bounds centre to the origin. For example bounds (10,20,100,50) give a
			// shift of (-60,-45).
			Point shift = new Point(
				- (bd.Left + bd.Width / 2),
				- (bd.Top + bd.Height / 2));
				
			foreach (Node gBase in Nodes)
			{
				gBase.Position.X += shift.X;
				gBase.Position.Y += shift.Y;
			}
			Invalidate();

			return shift;
		}


		#endregion
	}
}
