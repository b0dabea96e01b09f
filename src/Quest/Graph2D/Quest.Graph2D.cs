/*
 * Draws directed, keyed edges between nodes and keeps them in collections that batch redraw work.
 * Each change to an EdgeCollectionBase calls Changed, which invalidates at once or, inside
 * BeginUpdate, once at the outermost EndUpdate. EdgeCollection's invalidation groups edges with
 * the same From and To. One edge shows all their labels, sorted and joined by newlines, and the
 * rest show none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;

namespace Quest.Graph2D
{
	public class Edge : IGraphElement
	{
		public Node From;
		public Node To;
		public string Key;
		public EdgeLayout Layout;
		/// <summary>
		/// Set by Calibrate and used by PaintTo to decide whether labels are legible.
		/// </summary>
		protected int LabelHeight;
		internal bool Mark;
		/// <summary>
		/// The text actually drawn, which grouping may replace.
		/// </summary>
		private string pLabel = "";
		/// <summary>
		/// The edge's own label, kept so grouping can be rebuilt or undone.
		/// </summary>
		private string pPrivateLabel = "";

		public string Label
		{
			get
			{
				return this.pLabel;
			}

			// Null becomes empty. Setting a label also drops any grouped text until the next
			// invalidation.
			set
			{
				this.pLabel = ((value == null) ? "" : value);
				this.pPrivateLabel = this.pLabel;
			}
		}

		/// <summary>
		/// The master's own label is always included and siblings' empty labels are skipped. For
		/// example, "owner" with siblings "parent" and "" gives "owner\nparent". Null siblings
		/// restore the edge's own label.
		/// </summary>
		internal void SetAsGroupMaster(IEdgeList siblings)
		{
			if(siblings != null)
			{
				ArrayList list = new ArrayList();
				list.Add(this.pPrivateLabel);
				foreach(Edge edge in siblings)
				{
					string s = edge.pPrivateLabel;
					if(!string.IsNullOrEmpty(s))
					{
						list.Add(s);
					}
				}
				list.Sort();
				this.pLabel = "";
				foreach(string s in list)
				{
					if(this.pLabel != "")
					{
						this.pLabel += "\n";
					}
					this.pLabel += s;
				}
			}
			else
			{
				this.pLabel = this.pPrivateLabel;
			}
		}

		internal void SetAsGroupSlave()
		{
			this.pLabel = "";
		}

		/// <summary>
		/// Spans the two node positions, not the node bounds.
		/// </summary>
		public Rectangle Bounds
		{
			get
			{
				int x1 = this.From.Position.X;
				int y1 = this.From.Position.Y;
				int x2 = this.To.Position.X;
				int y2 = this.To.Position.Y;
				int left;
				int right;
				int top;
				int bottom;
				if(x1 < x2)
				{
					left = x1;
					right = x2;
				}
				else
				{
					left = x2;
					right = x1;
				}
				if(y1 < y2)
				{
					top = y1;
					bottom = y2;
				}
				else
				{
					top = y2;
					bottom = y1;
				}
				return new Rectangle(left, top, right - left, bottom - top);
			}
		}

		public object HitTest(int aX, int anY)
		{
			return null;
		}

		/// <summary>
		/// The height of "M" in the layout font stands in for the label line height. It is zero
		/// without a font.
		/// </summary>
		public virtual void Calibrate(Graphics canvas)
		{
			if(this.Layout != null && this.Layout.Font != null)
			{
				this.LabelHeight = (int)canvas.MeasureString("M", this.Layout.Font).Height;
			}
			else
			{
				this.LabelHeight = 0;
			}
		}

		public virtual void PaintTo(Graphics canvas)
		{
			if(this.Layout != null && this.From != null && this.To != null && this.Layout.LineStyle != null)
			{
				// Nothing is drawn when the two nodes' bounds overlap.
				if(!this.From.Bounds.IntersectsWith(this.To.Bounds))
				{
					// set edge layout
					Pen pen;
					// An edge touching a selected node is drawn with a blue, 2-wide copy of the
					// pen, so the shared layout pen is left unchanged.
					if(this.From.Selected || this.To.Selected)
					{
						pen = (Pen)this.Layout.LineStyle.Clone();
						pen.Color = Color.Blue;
						pen.Width = 2;
					}
					else
					{
						pen = this.Layout.LineStyle;
					}

					// label preparation
					bool showLabel = this.Layout.Font != null && this.Layout.TextStyle != null && this.pLabel != "";
					// Labels are dropped when GraphElement.PixelSize reports the calibrated label
					// height as under 5.
					bool isFontTooSmall = GraphElement.PixelSize(canvas, this.LabelHeight) < 5;
					if(isFontTooSmall)
					{
						showLabel = false;
					}

					// use arrows
					Point p1;
					Point p2;
					// With arrows or a label, the line ends at the points BoundaryHit gives toward
					// the other node. Otherwise it runs between the two positions.
					if(this.Layout.UseFromArrow || this.Layout.UseToArrow || showLabel)
					{
						p1 = this.From.BoundaryHit(this.To.Position);
						p2 = this.To.BoundaryHit(this.From.Position);
					}
					else
					{
						p1 = this.From.Position;
						p2 = this.To.Position;
					}

					// paint line
					canvas.DrawLine(pen, p1.X, p1.Y, p2.X, p2.Y);

					// label
					if(showLabel)
					{
						SizeF labelSize = canvas.MeasureString(this.pLabel, this.Layout.Font);
						labelSize.Width += 6;
						labelSize.Height += 6;
						PointF labelHitPosition = new PointF(p1.X, p1.Y);
						PointF direction = new PointF(p2.X - p1.X, p2.Y - p1.Y);
						// Moves the label centre along the line from p1 by the smallest factor
						// that puts the padded box's edge at p1. For a 40x20 box and direction
						// (30,40), the factors are 20/30 and 10/40, and 0.25 wins, giving an
						// offset of (7.5,10). A zero-length line leaves the label at p1.
						float factor = float.NaN;
						if(direction.X != 0)
						{
							float f = Math.Abs(labelSize.Width / 2 / direction.X);
							if(float.IsNaN(factor) || factor > f)
							{
								factor = f;
							}
						}
						if(direction.Y != 0)
						{
							float f = Math.Abs(labelSize.Height / 2 / direction.Y);
							if(float.IsNaN(factor) || factor > f)
							{
								factor = f;
							}
						}
						if(!float.IsNaN(factor))
						{
							labelHitPosition.X += factor * direction.X;
							labelHitPosition.Y += factor * direction.Y;
						}
						StringFormat labelFormat = new StringFormat();
						labelFormat.Alignment = StringAlignment.Center;
						labelFormat.LineAlignment = StringAlignment.Center;
						canvas.DrawString(this.pLabel, this.Layout.Font, this.From.Selected || this.To.Selected ? Brushes.Blue : this.Layout.TextStyle, labelHitPosition, labelFormat);
						labelFormat.Dispose();
					}
					// Only the blue copy belongs to this paint.
					if(pen != this.Layout.LineStyle)
					{
						pen.Dispose();
					}
				}
			}
		}
	}

	/// <summary>
	/// A plain edge list with typed indexing. It has none of the change hooks of
	/// EdgeCollectionBase.
	/// </summary>
	public class EdgeCollectionLight : ArrayList, IEdgeList
	{
		public new Edge this[int index]
		{
			get { return (Edge)base[index]; }
		}

		public void Add(IEdgeList list)
		{
			foreach(Edge item in list)
			{
				this.Add(item);
			}
		}
	}

	public class EdgeCollectionBase : EdgeCollectionLight
	{
		#region Update

		/// <summary>
		/// Nesting depth of BeginUpdate. Invalidate only records a request while it is above zero.
		/// </summary>
		private int updateLevel = 0;
		/// <summary>
		/// Set when Invalidate is called during an update, so EndUpdate runs InternalInvalidate
		/// once at most.
		/// </summary>
		private bool invalidateUpdateRequest;

		#endregion

		public void Calibrate(Graphics canvas)
		{
			foreach(Edge edge in this)
			{
				edge.Calibrate(canvas);
			}
		}

		public void PaintTo(Graphics canvas)
		{
			foreach(Edge edge in this)
			{
				edge.PaintTo(canvas);
			}
		}

		public void BeginUpdate()
		{
			if(updateLevel == 0)
			{
				invalidateUpdateRequest = false;
			}
			updateLevel++;
		}

		public void EndUpdate()
		{
			updateLevel--;
			if(updateLevel == 0)
			{
				if(invalidateUpdateRequest)
				{
					Invalidate();
				}
			}
		}

		public void Invalidate()
		{
			if(updateLevel == 0)
			{
				InternalInvalidate();
			}
			else
			{
				invalidateUpdateRequest = true;
			}
		}

		protected virtual void InternalInvalidate()
		{
		}

		public Edge Find(Node nodeFrom, string key, Node nodeTo)
		{
			foreach(Edge edge in this)
			{
				if(edge.From == nodeFrom && edge.Key == key && edge.To == nodeTo)
				{
					return edge;
				}
			}
			return null;
		}

		/// <summary>
		/// Matches direction, so B→A edges are not siblings of A→B. Returns null when no other edge
		/// matches.
		/// </summary>
		protected IEdgeList FindSiblings(Edge template)
		{
			EdgeCollectionLight list = new EdgeCollectionLight();
			foreach(Edge edge in this)
			{
				if((object)edge != (object)template && edge.From == template.From && edge.To == template.To)
				{
					list.Add(edge);
				}
			}
			return list.Count > 0 ? list : null;
		}

		public IEdgeList Find(Node root)
		{
			EdgeCollectionLight list = new EdgeCollectionLight();
			foreach(Edge edge in this)
			{
				if(edge.From == root || edge.To == root)
				{
					list.Add(edge);
				}
			}
			return list;
		}

		/// <summary>
		/// A node linked by several edges appears once per edge.
		/// </summary>
		public INodeList NeighboursOf(Node root)
		{
			NodeCollectionLight list = new NodeCollectionLight();
			foreach(Edge edge in this)
			{
				if(edge.From == root)
				{
					list.Add(edge.To);
				}
				else if(edge.To == root)
				{
					list.Add(edge.From);
				}
			}
			return list;
		}
		
		public void Remove(Node nodeFrom, string key, Node nodeTo)
		{
			Edge edge = Find(nodeFrom, key, nodeTo);
			if(edge != null)
			{
				Remove(edge);
			}
		}

		/// <summary>
		/// The copy holds the same edge objects. Each is added through Add, so the copy's Link and
		/// Changed run.
		/// </summary>
		public override object Clone()
		{
			EdgeCollectionBase list = new EdgeCollectionBase();
			foreach(Edge item in this)
			{
				list.Add(item);
			}
			return list;
		}

		#region ArrayList override

		protected virtual void Changed()
		{
			Invalidate();
		}

		protected virtual void Link(Edge value, int index)
		{
		}

		protected virtual void Unlink(Edge value)
		{
		}

		public override int Add(object value)
		{
			int i = base.Add(value);
			Link((Edge)value, i);
			Changed();
			return i;
		}

		/// <summary>
		/// Removes one item at a time from the end so every removal runs Unlink and Changed.
		/// </summary>
		public override void Clear()
		{
			while(this.Count > 0)
			{
				RemoveAt(this.Count - 1);
			}
		}

		/// <summary>
		/// An object not in the list gives index -1, which RemoveAt ignores.
		/// </summary>
		public override void Remove(object obj)
		{
			RemoveAt(this.IndexOf(obj));
		}

		public override void RemoveAt(int index)
		{
			if(index >= 0 && index < this.Count)
			{
				Unlink(this[index]);
				base.RemoveAt(index);
				Changed();
			}
		}

		#endregion
	}

	/// <summary>
	/// Edge collection whose invalidation regroups parallel edges.
	/// </summary>
	public class EdgeCollection : EdgeCollectionBase
	{
		IGraph pGraph;

		public EdgeCollection(IGraph owner)
		{
			this.pGraph = owner;
		}

		/// <summary>
		/// Works on a copy of the edges. Edges without siblings get their own label back and the
		/// scan moves on. When a master has siblings, its labels are combined and the siblings
		/// blanked. Then the master, every entry before it, and its siblings are removed from the
		/// copy, and the scan restarts at zero. For A→B "x", A→B "y", C→D "z", "x" shows "x\ny",
		/// "y" shows nothing, and "z" keeps "z".
		/// </summary>
		protected override void InternalInvalidate()
		{
			IEdgeList tree = new EdgeCollectionLight();
			tree.Add(this);
			for(int i = 0; i < tree.Count; )
			{
				Edge master = tree[i];
				IEdgeList slaves = FindSiblings(master);
				if(slaves == null)
				{
					master.SetAsGroupMaster(null);
					i ++;
				}
				else
				{
					master.SetAsGroupMaster(slaves);
					foreach(Edge edge in slaves)
					{
						edge.SetAsGroupSlave();
					}
					// Entries before i already had no siblings and have been handled, so they are
					// removed together with the master.
					for(; i >= 0; i --)
					{
						tree.RemoveAt(i);
					}
					foreach(Edge sibling in slaves)
					{
						tree.Remove(sibling);
					}
					i = 0;
				}
			}
		}
	}
}
