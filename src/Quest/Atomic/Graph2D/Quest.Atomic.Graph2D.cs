/*
 * Extends the base graph so each node carries an atom and can be found from that atom. Lookups
 * scan every node and compare by reference. Edge calls that take an atom first resolve its node,
 * and return null or do nothing when no node holds it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quest.Atomic.Graph2D
{
	using Quest.Graph2D;

	public class Node : Quest.Graph2D.Node
	{
		public Atom Data;

		/// <summary>
		/// Gives the type name with the atom's ID in parentheses, such as "Task(5)" for a Task atom
		/// whose ID is 5, and an empty string once Data is cleared.
		/// </summary>
		public override string ID
		{
			get
			{
				if(this.Data == null)
				{
					return "";
				}
				return string.Format("{0}({1})", this.Data.GetType().Name, this.Data.ID);
			}
		}

		public override string ReferenceID()
		{
			return this.ID;
		}

		/// <summary>
		/// After the base check, also matches the filter against every editable field value
		/// converted to text.
		/// </summary>
		public override bool Contains(string filterExpression)
		{
			if(base.Contains(filterExpression))
			{
				return true;
			}
			foreach(FieldInfo field in AtomInfo.GetFields(Data, AtomInfo.FieldFlags.Editable))
			{
				if(Quest.Graph2D.Node.Contains(Convert.ToString(field.GetValue(Data)), filterExpression))
				{
					return true;
				}
			}
			return false;
		}
	}

	public class Graph : Quest.Graph2D.Graph
	{
		public Atom this[Node item]
		{
			get
			{
				return item == null ? null : item.Data;
			}
		}

		/// <summary>
		/// Linear scan, so each lookup costs one pass over all nodes.
		/// </summary>
		public Node this[Atom item]
		{
			get
			{
				if(item == null)
				{
					return null;
				}
				foreach(Node node in this.Nodes)
				{
					if(node.Data == item)
					{
						return node;
					}
				}
				return null;
			}
		}

		public string NodeLabel(Atom item, string name)
		{
			return name;
		}

		public Node New(Atom item, string name)
		{
			Node n = new Node();
			n.Data = item;
			this.Nodes.Add(n);
			n.Label = this.NodeLabel(item, name);
			return n;
		}

		public Node New(Atom item)
		{
			return this.New(item, "");
		}

		/// <summary>
		/// Returns null without creating anything when the target atom has no node.
		/// </summary>
		public Quest.Graph2D.Edge New(Node nodeFrom, string key, Atom to)
		{
			Node nodeTo = this[to];
			if(nodeTo == null)
			{
				return null;
			}
			else
			{
				return this.New(nodeFrom, key, nodeTo);
			}
		}

		public void Remove(Node nodeFrom, string key, Atom to)
		{
			this.Remove(nodeFrom, key, this[to]);
		}
	}
}
