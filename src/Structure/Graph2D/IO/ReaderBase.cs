/*
 * Base for readers: maps the file's string ids to integer node numbers and forwards nodes and
 * edges to a callback. An edge whose endpoints are not yet known is queued and retried on Close,
 * so edges may appear before their nodes. A null node from the callback is stored as a
 * placeholder, keeping "known node" apart from "unknown id".
 */
using System;
using System.Collections.Generic;

namespace Structure.Graph2D.IO
{
	public class ReaderBase
	{
		private class IDMap: Dictionary<string, int>
		{
			private int _seed;

			/// <summary>
			/// Case-insensitive through ToUpper: the first new id maps to 1, the next to 2, and "a"
			/// and "A" share a number.
			/// </summary>
			public int Map(string id)
			{
				id = id.ToUpper();
				int result;
				if (!TryGetValue(id, out result))
				{
					_seed++;
					result = _seed;
					Add(id, result);
				}

				return result;
			}
		}

		private class NodeMap: Dictionary<int, INode>
		{
			public bool Map(int id, out INode result)
			{
				if (TryGetValue(id, out result))
				{
					return true;
				}
				else
				{
					result = null;
					return false;
				}
			}
		}

		private IReaderCallback _visitor;

		public ReaderBase(IReaderCallback visitor)
		{
			_visitor = visitor;
		}

		private class DummyNode: INode { }

		private INode _dummyNode = new DummyNode();
		private IDMap _ids = new IDMap();
		private NodeMap _nodes = new NodeMap();
		private List<Edge> _edgeQueue = new List<Edge>();

		protected void Add(Node item)
		{
			Add(item, null);
		}

		protected INode Add(Node item, string id)
		{
			if (!String.IsNullOrEmpty(id))
			{
				item.Id = _ids.Map(id);
			}

			INode result = _visitor.Add(item);
			// The number is read after the callback, which gives a node without one its number.
			int nodeNo = item.Id;

			if (result == null)
			{
				// Dictionary.Add throws ArgumentException if two nodes end up with the same
				// number.
				_nodes.Add(nodeNo, _dummyNode);
			}
			else
			{
				_nodes.Add(nodeNo, result);
			}
			return result;
		}

		protected IEdge Add(Edge item)
		{
			return Add(item, null, null);
		}

		private bool Add(Edge item, out IEdge result)
		{
			INode source;
			INode target;

			// Both endpoints must already have been added; the placeholder is turned back into
			// null before the callback sees it.
			if (_nodes.Map(item.SourceId, out source) && _nodes.Map(item.TargetId, out target))
			{
				if (source == _dummyNode) source = null;
				if (target == _dummyNode) target = null;

				result = _visitor.Add(item, source, target);
				return true;
			}
			else
			{
				result = null;
			}

			return false;
		}

		protected IEdge Add(Edge item, string sourceId, string targetId)
		{
			if (!String.IsNullOrEmpty(sourceId))
			{
				item.SourceId = _ids.Map(sourceId);
			}

			if (!String.IsNullOrEmpty(targetId))
			{
				item.TargetId = _ids.Map(targetId);
			}

			IEdge result;
			if (!Add(item, out result))
			{
				_edgeQueue.Add(item);
			}

			return result;
		}

		/// <summary>
		/// Queued edges are retried once; any whose endpoints are still unknown are dropped when
		/// the queue is cleared.
		/// </summary>
		public virtual void Close()
		{
			IEdge result;
			foreach (Edge item in _edgeQueue)
			{
				Add(item, out result);
			}

			_edgeQueue.Clear();
		}
	}
}
