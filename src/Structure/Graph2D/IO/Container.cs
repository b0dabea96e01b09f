/*
 * Holds a graph in memory, filled through Write or through the reader callback Add methods, and
 * replays it to any IWriter. Nodes and Edges are views over two private lists; their enumerators
 * walk a copy, so the graph can be changed inside a loop over them. Removing a node bridges its
 * neighbours: every non-loop incoming edge is joined to every non-loop outgoing edge through the
 * node's anchor, then the node's edges are dropped. Close empties both lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace Structure.Graph2D.IO
{
	public class Container: WriterBase, IReaderCallback
	{
		public class NodeList: IEnumerable<Node>
		{
			private Container _owner;

			internal NodeList(Container owner)
			{
				_owner = owner;
			}

			/// <summary>
			/// A snapshot, so Remove or Add during a foreach does not invalidate the enumerator.
			/// </summary>
			private List<Node> ListCopy()
			{
				List<Node> result = new List<Node>();

				result.AddRange(_owner._nodes);

				return result;
			}

			public IEnumerator<Node> GetEnumerator()
			{
				return ListCopy().GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ListCopy().GetEnumerator();
			}

			private bool InternalRemove(Node item)
			{
				return _owner._nodes.Remove(item);
			}

			private static bool IsLooping(Edge item)
			{
				return item.SourceId == item.TargetId;
			}

			/// <summary>
			/// Returns false and leaves edges alone when the node is not held. With A→X and X→B, a
			/// new edge A→B is made from A→X's style and bends, X's anchor, then X→B's bends; two
			/// inputs and three outputs give six new edges. Loops on X are removed with no
			/// replacement.
			/// </summary>
			public bool Remove(Node item)
			{
				if (InternalRemove(item))
				{
					// Both lists are built now, before bridged edges are added, so the Remove
					// calls below take out only the original edges; bridged edges never touch the
					// removed node since loops are skipped.
					IEnumerable<Edge> inputs = _owner.Edges.InputsOf(item);
					IEnumerable<Edge> outputs = _owner.Edges.OutputsOf(item);

					foreach (Edge input in inputs)
					{
						if (!IsLooping(input))
						{
							foreach (Edge output in outputs)
							{
								if (!IsLooping(output))
								{
									Edge materialized = input.Clone();
									materialized.AddConnector(item.Anchor);
									materialized.AddConnectors(output.Connectors);
									materialized.SourceId = input.SourceId;
									materialized.TargetId = output.TargetId;

									_owner.Edges.Add(materialized);
								}
							}
						}
					}

					_owner.Edges.Remove(inputs);
					// A loop edge is in both lists; its second removal finds nothing and returns
					// false.
					_owner.Edges.Remove(outputs);

					return true;
				}

				return false;
			}
		}

		public class EdgeList: IEnumerable<Edge>
		{
			/// <summary>
			/// Wildcard for Links: -1 in either position matches any id.
			/// </summary>
			private const int AnyId = -1;
			private Container _owner;

			internal EdgeList(Container owner)
			{
				_owner = owner;
			}

			private List<Edge> ListCopy()
			{
				List<Edge> result = new List<Edge>();

				result.AddRange(_owner._edges);

				return result;
			}

			public IEnumerator<Edge> GetEnumerator()
			{
				return ListCopy().GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return ListCopy().GetEnumerator();
			}

			private IEnumerable<Edge> Links(int sourceId, int targetId)
			{
				List<Edge> result = new List<Edge>();

				foreach (Edge link in _owner._edges)
				{
					if (sourceId == Container.EdgeList.AnyId|| sourceId == link.SourceId)
					{
						if (targetId == Container.EdgeList.AnyId || targetId == link.TargetId)
						{
							result.Add(link);
						}
					}
				}
				return result;
			}

			public IEnumerable<Edge> InputsOf(Node item)
			{
				return Links(Container.EdgeList.AnyId, item.Id);
			}

			public IEnumerable<Edge> OutputsOf(Node item)
			{
				return Links(item.Id, Container.EdgeList.AnyId);
			}

			/// <summary>
			/// Removes the first occurrence by reference, since Edge defines no equality of its
			/// own.
			/// </summary>
			public bool Remove(Edge item)
			{
				return _owner._edges.Remove(item);
			}

			public void Remove(IEnumerable<Edge> items)
			{
				foreach (Edge link in items)
				{
					Remove(link);
				}
			}

			public void Add(Edge item)
			{
				_owner._edges.Add(item);
			}
		}

		private NodeList _nodeList;
		private EdgeList _edgeList;

		public NodeList Nodes
		{
			get { return _nodeList; }
		}

		public EdgeList Edges
		{
			get { return _edgeList; }
		}

		private List<Node> _nodes = new List<Node>();
		private List<Edge> _edges = new List<Edge>();

		public Container()
		{
			_nodeList = new NodeList(this);
			_edgeList = new EdgeList(this);
		}

		public void Clear()
		{
			_nodes.Clear();
			_edges.Clear();
		}

		public override void Close()
		{
			base.Close();
			Clear();
		}

		public override void Write(Edge item)
		{
			_edges.Add(item);
		}

		public override void Write(Node item)
		{
			// Id 0 means unassigned. The new node gets one more than the highest id held, so
			// with nodes 1 and 3 held it gets 4.
			if (item.Id == 0)
				item.Id = _nodes.Count == 0 ? 1 : _nodes.Max(node => node.Id) + 1;

			_nodes.Add(item);
		}

		/// <summary>
		/// Returns null, so ReaderBase records these nodes under its placeholder and passes null
		/// endpoints for their edges.
		/// </summary>
		public INode Add(Node item)
		{
			Write(item);
			return null;
		}

		public IEdge Add(Edge item, INode source, INode target)
		{
			Write(item);
			return null;
		}

		/// <summary>
		/// All nodes go out before any edge, each in insertion order.
		/// </summary>
		public void WriteTo(IWriter writer)
		{
			foreach (Node node in _nodes)
			{
				writer.Write(node);
			}

			foreach (Edge link in _edges)
			{
				writer.Write(link);
			}
		}
	}
}
