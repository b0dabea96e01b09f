using System;

using System.Drawing;
using System.Collections;
using System.Windows.Forms;


namespace Quest.Graph2D
{
	internal class NodeCollectionLight: ArrayList, INodeList, IComparer
	{
		new public Node this[int index]
		{
			get
			{
				return (Node)base[index];
			}
		}
		// ###########################
		// INodeList members
		// ###########################
		#region INodeList members
		public INodeList Select(string filterExpression)
		{
			return null;
		}
		#endregion
		// ###########################

		#region IComparer Members
		public int Compare(object x, object y)
		{
			Node thisOne = (Node)x;
			Node thatOne = (Node)y;
			// Orders nodes by their Index in ascending order.
			return thisOne.Index - thatOne.Index;
		}
		#endregion
		public new void Sort()
		{
			Sort(0, Count, this);
		}
	}

	public class NodeCollectionBase : ArrayList, INodeList, ICloneable
	{
		/// <summary>
		/// Shallow copy: the new list holds the same Node objects.
		/// </summary>
		public override object Clone()
		{
			NodeCollectionBase collection = new NodeCollectionBase();
			foreach (Node node in this)
			{
				collection.Add(node);
			}
			return collection;
		}


		// ###########################
		// Protected functions
		// ###########################
		protected virtual void Changed()
		{
			Invalidate();
		}

        protected virtual void Link(Node value, int index)
		{
		}

        protected virtual void Unlink(Node value)
		{
		}
		// ###########################
		

		// ###########################
		// ArrayList members
		// ###########################
		private bool valid = false;
        private Rectangle pBounds;

		public override int Add(object value)
		{
			int i = base.Add(value);
			// Link runs after the base add, so the index it gets is the node's real position.
			Link((Node)value, i);
			Changed();
			return i;
		}


		public override void Clear()
		{
			while (Count > 0)
				RemoveAt(Count - 1);
		}

		public override void Remove(Object obj)
		{
			// An item that is not found gives index -1, which RemoveAt ignores.
			RemoveAt(IndexOf(obj));
		}


		public override void RemoveAt(int index)
		{
			if (index >= 0 && index < Count)
			{
				Unlink(this[index]);
				base.RemoveAt(index);
				// The nodes after the removed one move down a slot and are linked again there.
				for (int i = index; i < Count; i++)
					Link(this[i], i);
				Changed();
			}
		}

		// If we return GraphElement type, then we need additional casting for result.
		new public virtual Node this[int index]
		{
			get
			{
				return (Node)base[index];
			}
			set
			{
				if (value != null)
					Link(value, index);

				base[index] = value;
				Changed();
			}
		}
		#region INodeList members

		public INodeList Select(string filterExpression)
		{
			NodeCollectionBase rc = new NodeCollectionBase();
			foreach (Node x in this)
			{
				if (x.Contains(filterExpression))
					rc.Add(x);
			}
			return rc;
		}

		#endregion
		// ###########################


		// ###########################
		// Public functions
		// ###########################

		public void Invalidate()
		{
			valid = false;
		}

		#region IGraphElement Members

		protected void Validate()
		{
			if (!valid)
			{
				// With no nodes the bounds stay Rectangle.Empty.
				valid = true;
				bool initialized = false;
                pBounds = Rectangle.Empty;
				foreach (Node n in this)
				{
					if (initialized)
                        pBounds = Rectangle.Union(pBounds, n.Bounds);
					else
					{
						pBounds = n.Bounds;
						initialized = true;
					}
				}
			}
		}

        public Rectangle Bounds
		{
			get
			{
				Validate();
				return pBounds;
			}
		}

		#endregion
		// ###########################

	}

	public class NodeCollection: NodeCollectionBase
	{
		private IGraph pGraph;
		#region Link And Unlink
		public NodeCollection(IGraph owner)
		{
			pGraph = owner;
		}


		protected override void Link(Node value, int index)
		{
			// Keeps each node's Index equal to its slot, which BringToFront relies on.
			value.Index = index;
		}
		#endregion
		/// <summary>
		/// Opposite to Z-Ordered (ZOrder of element is sorting priority),
		/// put the element to the back (basically, move the element to the
		/// end of the list, because list is sorted first item more priority).
		/// </summary>
		public bool BringToFront(Node item)
		{
			int topIndex = Count - 1;

			if (item != null && item.Index != topIndex)
			{
				for (int i = item.Index + 1; i <= topIndex; i++)
					this[i - 1] = this[i];

				this[topIndex] = item;
				return true;
			}
			return false;
		}

		public bool BringToFront(Node item, bool includeNeighbours)
		{
			if (!includeNeighbours)
				return BringToFront(item);

			bool rc = false;
			// Neighbours go first so that the item itself ends up on top.
			foreach (Node n in pGraph.NeighboursOf(item))
				if (BringToFront(n))
					rc = true;

			if (BringToFront(item))
				rc = true;

			return rc;
		}

		public Node HitTest(int aX, int anY)
		{
			// Searches from the end so the topmost drawn node wins.
			for (int i = Count - 1; i >= 0; i--)
			{
				Node n = this[i];
				if (n.HitTest(aX, anY) != null)
					return n;
			}
			return null;
		}

		/// <summary>
		/// Compute size of the node's boundary. Must be called to enable drawing process
		/// after the node has been placed and spacing and contents specified.
		/// </summary>
		public void Calibrate(Graphics canvas)
		{
	
			foreach (Node node in this)
				node.Calibrate(canvas);

			Invalidate();
		}

		public void PaintTo(Graphics canvas)
		{
			foreach (Node node in this)
				node.PaintTo(canvas);
		}
	}
}
