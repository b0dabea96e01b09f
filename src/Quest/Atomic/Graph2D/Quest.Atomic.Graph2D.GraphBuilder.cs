/*
 * Turns atoms into graph nodes and edges, using a template registered for each atom type.
 * Assigning a template through this[Type] stores a clone and calls SetFactory on it, which looks
 * up the name fields and the linkable fields of that type by reflection. Add creates one node per
 * atom and one edge per non-null linkable field. Between BeginUpdate and EndUpdate, edge creation
 * is queued and replayed at the outermost EndUpdate. This matters because Graph.New returns null
 * when the target atom has no node yet. The link methods write a field through reflection and then
 * add or remove the matching edge, so fields and edges stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace Quest.Atomic.Graph2D
{
	using Quest.Graph2D;

	/// <summary>
	/// Per-field override of a node template's edge layout and label, looked up by field name.
	/// </summary>
	public class FieldTemplate : ICloneable
	{
		public EdgeLayout EdgeLayout;
		public string DisplayLabel;

		/// <summary>
		/// Copies the layout with its own Clone so the copy does not share the layout object, while
		/// DisplayLabel is copied as is.
		/// </summary>
		public object Clone()
		{
			FieldTemplate o = new FieldTemplate();
			if(this.EdgeLayout != null)
			{
				o.EdgeLayout = (EdgeLayout)this.EdgeLayout.Clone();
			}
			o.DisplayLabel = this.DisplayLabel;
			return o;
		}
	}

	/// <summary>
	/// Maps field names to their overrides, and its Clone clones every value so a cloned
	/// NodeTemplate gets independent field templates.
	/// </summary>
	class FieldTemplates : Dictionary<string, FieldTemplate>, ICloneable
	{
		public object Clone()
		{
			FieldTemplates c = new FieldTemplates();
			foreach(KeyValuePair<string, FieldTemplate> pair in this)
			{
				c.Add(pair.Key, (FieldTemplate)pair.Value.Clone());
			}
			return c;
		}
	}

	/// <summary>
	/// Says how atoms of one type are named, drawn and linked. Its reflected field arrays stay null
	/// until GraphBuilder calls SetFactory for a concrete type.
	/// </summary>
	public class NodeTemplate : ICloneable
	{
		/// <summary>
		/// NodeName uses this to find the templates of atoms held in name fields, so it must be set
		/// before names are built; AddTemplate and the GraphBuilder indexer set it.
		/// </summary>
		internal GraphBuilder Builder;
		public string NameField;
		/// <summary>
		/// One FieldInfo per entry of NameField, in order, and null when NameField is empty.
		/// </summary>
		private FieldInfo[] pNameFieldInfo;
		/// <summary>
		/// Null rather than empty when the type has no linkable fields; EdgeFields turns that null
		/// into an empty array for callers.
		/// </summary>
		private FieldInfo[] pEdgeFieldInfo;
		private FieldTemplates pFieldTemplates;

		public NodeLayout NodeLayout = new NodeLayout();
		public EdgeLayout EdgeLayout = new EdgeLayout();

		public bool Visible = true;

		internal FieldInfo[] EdgeFields
		{
			get
			{
				return this.pEdgeFieldInfo != null ? this.pEdgeFieldInfo : new FieldInfo[0];
			}
		}

		public NodeTemplate()
		{
		}

		public NodeTemplate(string fieldName)
			: this()
		{
			this.NameField = fieldName;
		}

		internal void SetFactory(Type factory)
		{
			if(!string.IsNullOrEmpty(this.NameField))
			{
				// NameField may list several fields separated by '|', ',' or ';'; a name field
				// that does not exist gives a null entry, which NodeName reads as an empty part.
				string[] split = this.NameField.Split('|', ',', ';');
				this.pNameFieldInfo = new FieldInfo[split.Length];
				for(int i = 0; i < split.Length; i ++)
				{
					this.pNameFieldInfo[i] = factory.GetField(split[i]);
				}
			}
			// An empty result is stored as null so NodeEdges and GetFieldTemplate need only a null
			// test.
			this.pEdgeFieldInfo = AtomInfo.GetFields(factory, AtomInfo.FieldFlags.Linkable);
			if(this.pEdgeFieldInfo.Length == 0)
			{
				this.pEdgeFieldInfo = null;
			}
		}

		/// <summary>
		/// Builds the name by joining the name fields with "|+". The first part is always kept,
		/// while later parts are added only when non-empty. For example, NameField "Title,Owner"
		/// with Title "A" and an Owner atom named "Bob" gives "A|+Bob", and a null Title gives
		/// "|+Bob".
		/// </summary>
		public virtual string NodeName(Atom item)
		{
			if(this.pNameFieldInfo == null)
			{
				return "";
			}
			string name = "";
			for(int i = 0; i < this.pNameFieldInfo.Length; i ++)
			{
				object obj = this.pNameFieldInfo[i] == null ? null : this.pNameFieldInfo[i].GetValue(item);
				string sub;
				if(obj == null)
				{
					sub = "";
				}
				else
				{
					// An atom value is named through its own type's template when one is
					// registered, and otherwise by Convert.ToString.
					if(obj is Atom)
					{
						Atom atom = (Atom)obj;
						NodeTemplate template = this.Builder[atom.GetType()];
						if(template != null)
						{
							sub = template.NodeName(atom);
						}
						else
						{
							sub = Convert.ToString(obj);
						}
					}
					else
					{
						sub = Convert.ToString(obj);
					}
				}
				if(i == 0)
				{
					name = sub;
				}
				else if(sub != "")
				{
					name = string.Concat(name, "|+", sub);
				}
			}
			return name;
		}

		/// <summary>
		/// Returns one NodeEdge per linkable field that currently holds an atom; fields holding
		/// null give no entry.
		/// </summary>
		public System.Collections.IList NodeEdges(Atom item)
		{
			ArrayList list = new ArrayList();
			if(this.pEdgeFieldInfo != null)
			{
				foreach(FieldInfo field in this.pEdgeFieldInfo)
				{
					Atom atom = (Atom)field.GetValue(item);
					if(atom != null)
					{
						NodeEdge edge = new NodeEdge();
						edge.Field = field;
						edge.Value = atom;
						list.Add(edge);
					}
				}
			}
			return list;
		}

		/// <summary>
		/// The reflected field arrays are not copied. When the clone is stored, the GraphBuilder
		/// indexer calls SetFactory on it to rebuild them for the target type.
		/// </summary>
		public object Clone()
		{
			NodeTemplate item = new NodeTemplate();
			item.Builder = this.Builder;
			item.NameField = this.NameField;
			item.Visible = this.Visible;
			if(this.NodeLayout != null)
			{
				item.NodeLayout = (NodeLayout)this.NodeLayout.Clone();
			}
			if(this.EdgeLayout != null)
			{
				item.EdgeLayout = (EdgeLayout)this.EdgeLayout.Clone();
			}
			if(this.pFieldTemplates != null)
			{
				item.pFieldTemplates = (FieldTemplates)this.pFieldTemplates.Clone();
			}
			return item;
		}

		private FieldTemplate GetFieldTemplate(FieldInfo field, bool canCreate)
		{
			return GetFieldTemplate(field.Name, canCreate);
		}

		/// <summary>
		/// With canCreate false this never allocates and returns null when no override exists. With
		/// canCreate true, a missing entry is created and stored. It gets a clone of the node's
		/// default EdgeLayout only if the name matches a linkable field, so for other names
		/// EdgeLayout stays null.
		/// </summary>
		private FieldTemplate GetFieldTemplate(string field, bool canCreate)
		{
			if(this.pFieldTemplates == null)
			{
				if(canCreate)
				{
					this.pFieldTemplates = new FieldTemplates();
				}
				else
				{
					return null;
				}
			}
			FieldTemplate res = null;
			if(!this.pFieldTemplates.TryGetValue(field, out res))
			{
				if(canCreate)
				{
					res = new FieldTemplate();
					if(this.pEdgeFieldInfo != null)
					{
						foreach(FieldInfo tfield in this.pEdgeFieldInfo)
						{
							if(tfield.Name == field)
							{
								res.EdgeLayout = (EdgeLayout)this.EdgeLayout.Clone();
								break;
							}
						}
					}
					this.pFieldTemplates.Add(field, res);
				}
			}
			return res;
		}

		/// <summary>
		/// Reading either indexer creates and registers an override, so it is meant for configuring
		/// a field, not for testing whether one exists.
		/// </summary>
		public FieldTemplate this[FieldInfo field]
		{
			get { return GetFieldTemplate(field, true); }
		}
		
		public FieldTemplate this[string field]
		{
			get { return GetFieldTemplate(field, true); }
		}

		/// <summary>
		/// The node default applies only when no override exists. An override whose EdgeLayout is
		/// null yields null.
		/// </summary>
		public EdgeLayout GetLayout(FieldInfo field)
		{
			FieldTemplate template = this.GetFieldTemplate(field, false);
			return template == null ? this.EdgeLayout : template.EdgeLayout;
		}

		/// <summary>
		/// Only a null DisplayLabel falls back to the field name, so an empty DisplayLabel gives
		/// edges an empty label.
		/// </summary>
		internal string GetLabel(FieldInfo field)
		{
			FieldTemplate template = this.GetFieldTemplate(field, false);
			if(template == null)
			{
				return field.Name;
			}
			else
			{
				return template.DisplayLabel == null ? field.Name : template.DisplayLabel;
			}
		}

		/// <summary>
		/// Unlike GetLabel, this also maps an empty label to the field name, so link descriptions
		/// always carry some text.
		/// </summary>
		public string GetDisplayLabel(FieldInfo field)
		{
			string s = this.GetLabel(field);
			return string.IsNullOrEmpty(s) ? field.Name : s;
		}
	}

	public class GraphBuilder
	{
		/// <summary>
		/// One queued edge, saved while an update is open and created in EndUpdate.
		/// </summary>
		class UpdateRequest
		{
			public Node Node;
			public NodeEdge Link;
			public EdgeLayout Layout;
			public string Label;
		}

		#region Update

		/// <summary>
		/// Nesting depth of BeginUpdate calls. Edges are queued only while it is above zero.
		/// </summary>
		private int updateLevel = 0;
		/// <summary>
		/// Exists only between the outermost BeginUpdate and its EndUpdate.
		/// </summary>
		private ArrayList updateRequests = null;

		#endregion
		
		public Graph Graph;
		private Hashtable NodeTemplates = new Hashtable();

		public void BeginUpdate()
		{
			if(updateLevel == 0)
			{
				this.updateRequests = new ArrayList();
			}
			updateLevel++;
		}

		/// <summary>
		/// At the outermost level, each queued edge is created inside the graph's own update
		/// bracket. The finally block clears the queue even if creation throws, so the next
		/// BeginUpdate starts empty.
		/// </summary>
		public void EndUpdate()
		{
			updateLevel--;
			if(updateLevel == 0)
			{
				Graph.BeginUpdate();
				try
				{
					foreach(UpdateRequest item in this.updateRequests)
					{
						// Null here means the target atom has no node (for example, its type has
						// no visible template), and that edge is dropped.
						Edge edge = this.Graph.New(item.Node, item.Link.Field.Name, item.Link.Value);
						if(edge != null)
						{
							edge.Label = item.Label;
							edge.Layout = item.Layout;
						}
					}
				}
				finally
				{
					this.updateRequests.Clear();
					this.updateRequests = null;
					Graph.EndUpdate();
				}
			}
		}

		private void AddUpdateRequest(Node node, NodeEdge link, EdgeLayout layout, string label)
		{
			UpdateRequest item = new UpdateRequest();
			item.Node = node;
			item.Link = link;
			item.Layout = layout;
			item.Label = label;
			this.updateRequests.Add(item);
		}

		/// <summary>
		/// The indexer stores a clone, so this returns the stored template rather than t. Changes
		/// made to the returned value therefore reach the registered template.
		/// </summary>
		protected NodeTemplate AddTemplate(Type factory, string fieldName, Color backgroundColor)
		{
			NodeTemplate t = new NodeTemplate(fieldName);
			t.Builder = this;
			t.NodeLayout = new NodeLayout(backgroundColor, Color.Black, Color.Black);
			this[factory] = t;
			return this[factory];
		}

		protected NodeTemplate AddTemplate(Type factory, string fieldName)
		{
			return this.AddTemplate(factory, fieldName, Color.White);
		}

		protected NodeTemplate AddTemplate(Type factory, Color backgroundColor)
		{
			return this.AddTemplate(factory, null, backgroundColor);
		}

		protected NodeTemplate AddTemplate(Type factory)
		{
			return this.AddTemplate(factory, null, Color.White);
		}

		public enum ArrowStyle
		{
			None,
			Normal,
		}

		/// <summary>
		/// The pen is cloned before recolouring so the change goes to a new pen, not to the pen
		/// object the layout held before.
		/// </summary>
		protected void ModifyLayout(EdgeLayout layout, Color lineColor)
		{
			layout.LineStyle = (Pen)layout.LineStyle.Clone();
			layout.LineStyle.Color = lineColor;
		}

		/// <summary>
		/// Clones the pen first for the same reason. Normal gives no start cap and an unfilled
		/// arrow cap 7 wide and 10 high at the end.
		/// </summary>
		protected void ModifyLayout(EdgeLayout layout, ArrowStyle arrow)
		{
			layout.LineStyle = (Pen)layout.LineStyle.Clone();
			switch(arrow)
			{
				case ArrowStyle.None:
					layout.LineStyle.StartCap = System.Drawing.Drawing2D.LineCap.NoAnchor;
					layout.LineStyle.EndCap = System.Drawing.Drawing2D.LineCap.NoAnchor;
					break;
				case ArrowStyle.Normal:
					layout.LineStyle.StartCap = System.Drawing.Drawing2D.LineCap.NoAnchor;
					System.Drawing.Drawing2D.AdjustableArrowCap cap = new System.Drawing.Drawing2D.AdjustableArrowCap(7, 10, false);
					layout.LineStyle.CustomEndCap = cap;
					break;
			}
		}

		/// <summary>
		/// Get returns null for an unregistered type. Set with null unregisters the type, and any
		/// other value stores a clone bound to this builder and reflected for the type.
		/// </summary>
		public NodeTemplate this[Type factory]
		{
			get
			{
				return (NodeTemplate)this.NodeTemplates[factory];
			}

			set
			{
				if(value == null)
				{
					this.NodeTemplates.Remove(factory);
				}
				else
				{
					NodeTemplate tmp = (NodeTemplate)value.Clone();
					tmp.Builder = this;
					tmp.SetFactory(factory);
					this.NodeTemplates[factory] = tmp;
				}
			}
		}

		public GraphBuilder()
		{
		}

		/// <summary>
		/// Recomputes the node's label from its atom and returns true only when the text changed.
		/// It expects a template for the atom's exact type.
		/// </summary>
		public bool Update(Node node)
		{
			NodeTemplate template = this[node.Data.GetType()];
			string label = Graph.NodeLabel(node.Data, template.NodeName(node.Data));
			if(node.Label != label)
			{
				node.Label = label;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The update bracket queues every edge until all collections have their nodes. This lets
		/// edges point to atoms in collections added later.
		/// </summary>
		public void Add(Database db)
		{
			this.BeginUpdate();
			try
			{
				foreach(AtomCollection items in db.Collections)
				{
					this.Add(items);
				}
			}
			finally
			{
				this.EndUpdate();
			}
		}

		/// <summary>
		/// Collections with no template or with Visible false get no nodes, so edges pointing at
		/// their atoms are later dropped.
		/// </summary>
		public void Add(AtomCollection items)
		{
			NodeTemplate template = (NodeTemplate)this.NodeTemplates[items.Factory];
			if(template != null && template.Visible)
			{
				// add all nodes
				foreach(Atom item in items)
				{
					this.Add(item, template);
				}
			}
		}

		/// <summary>
		/// Looks up the template by the atom's exact runtime type and returns null when none is
		/// registered.
		/// </summary>
		public Node Add(Atom item)
		{
			NodeTemplate template = (NodeTemplate)this.NodeTemplates[item.GetType()];
			return template != null ? this.Add(item, template) : (Node)null;
		}

		protected Node Add(Atom item, NodeTemplate template)
		{
			Node node = this.Graph.New(item, template.NodeName(item));
			// The node shares the template's layout object instead of getting a copy.
			node.Layout = template.NodeLayout;
			System.Collections.IList edges = template.NodeEdges(item);
			foreach(NodeEdge edge in edges)
			{
				// Inside an update the edge is queued, because its target node may not exist yet.
				// Otherwise it is created now and skipped if the target has no node.
				if(updateLevel > 0)
				{
					this.AddUpdateRequest(node, edge, template.GetLayout(edge.Field), template.GetLabel(edge.Field));
				}
				else
				{
					Edge e = this.Graph.New(node, edge.Field.Name, edge.Value);
					if(e != null)
					{
						e.Label = template.GetLabel(edge.Field);
						e.Layout = template.GetLayout(edge.Field);
					}
				}
			}
			return node;
		}

		private FieldInfo[] EdgeFields(Node node, Type connector)
		{
			return node != null ? EdgeFields(node.Data, connector) : null;
		}

		private FieldInfo[] EdgeFields(Type connector, Node node)
		{
			return node != null ? EdgeFields(connector, node.Data) : null;
		}

		private FieldInfo[] EdgeFields(Atom atom, Type connector)
		{
			return atom != null ? EdgeFields(atom.GetType(), connector) : null;
		}

		private FieldInfo[] EdgeFields(Type connector, Atom atom)
		{
			return atom != null ? EdgeFields(connector, atom.GetType()) : null;
		}

		/// <summary>
		/// Returns the linkable fields of fromAtom's template whose declared type is exactly
		/// toAtom, so fields typed as a base class do not match. It returns null rather than an
		/// empty array when there is no template or no match.
		/// </summary>
		private FieldInfo[] EdgeFields(Type fromAtom, Type toAtom)
		{
			if(fromAtom == null || toAtom == null)
			{
				return null;
			}
			NodeTemplate node_template = this[fromAtom];
			if(node_template == null)
			{
				return null;
			}
			ArrayList r = null;
			foreach(FieldInfo field in node_template.EdgeFields)
			{
				if(field.FieldType == toAtom)
				{
					if(r == null)
					{
						r = new ArrayList(node_template.EdgeFields.Length);
					}
					r.Add(field);
				}
			}
			if(r == null)
			{
				return null;
			}
			else
			{
				FieldInfo[] res = new FieldInfo[r.Count];
				for(int i = 0; i < r.Count; i ++)
				{
					res[i] = (FieldInfo)r[i];
				}
				return res;
			}
		}

		/// <summary>
		/// Provide a detailed information on connection between two nodes.
		/// </summary>
		/// <param name="a">Source node</param>
		/// <param name="b">Targer node</param>
		/// <returns>a connection information</returns>
		public LinkInfo GetLinkInfo(Node a, Node b)
		{
			return this.GetLinkInfo(a, b, false);
		}

		/// <summary>
		/// Provide a detailed information on connection between two nodes.
		/// </summary>
		/// <param name="a">Source node</param>
		/// <param name="b">Targer node</param>
		/// <param name="onlyLinked">If is <code>true</code>, only existent connectione are computed, otherwist all possible connections are computed</param>
		/// <returns>a connection information</returns>
		private LinkInfo GetLinkInfo(Node a, Node b, bool onlyLinked)
		{
			// Collects candidate fields in both directions. For example, if a's type has two
			// fields typed as b's type and b's type has one typed as a's type, there are three
			// entries, each with a display label from its own side. With onlyLinked set, only
			// entries whose field already holds the other atom are kept, and null is returned when
			// none remain.
			if(a == null || b == null || a.Data == null || b.Data == null)
			{
				return null;
			}
			LinkInfo info = new LinkInfo();
			FieldInfo[] fields;
			fields = this.EdgeFields(a, b.Data.GetType());
			if(fields != null)
			{
				foreach(FieldInfo field in fields)
				{
					info.Add(
					         a, b, field, onlyLinked,
					         this[a.Data.GetType()].GetDisplayLabel(field)
					        );
				}
			}
			fields = this.EdgeFields(b, a.Data.GetType());
			if(fields != null)
			{
				foreach(FieldInfo field in fields)
				{
					info.Add(
					         b, a, field, onlyLinked, 
					         this[b.Data.GetType()].GetDisplayLabel(field)
					        );
				}
			}
			return info.Items.Count == 0 ? null : info;
		}

		/// <summary>
		/// Determine possibility to link to nodes
		/// </summary>
		/// <param name="a">One node</param>
		/// <param name="b">Another node</param>
		/// <returns><code>true</code> if nodes can be connected otherwist return <code>false</code></returns>
		public bool Linkable(Node a, Node b)
		{
			return this.GetLinkInfo(a, b, false) != null;
		}

		/// <summary>
		/// Stops at the first node of b that can be linked to a.
		/// </summary>
		public bool Linkable(Node a, INodeList b)
		{
			foreach(Node item in b)
			{
				if(this.Linkable(a, item))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when either type has a linkable field of the other's exact type.
		/// </summary>
		public bool Linkable(Node node, Type connector)
		{
			return this.EdgeFields(node, connector) != null ||
			       this.EdgeFields(connector, node) != null;
		}

		/// <summary>
		/// Returns <code>true</code> if two nodes are linked (connected)
		/// </summary>
		/// <param name="a">node</param>
		/// <param name="b">another node</param>
		/// <returns><code>true</code> if nodes are linked, otherwist returns <code>false></code></returns>
		public bool Linked(Node a, Node b)
		{
			return this.GetLinkInfo(a, b, true) != null;
		}

		/// <summary>
		/// Links or unlinks two nodes and returns the edges that were created
		/// </summary>
		/// <param name="a">node</param>
		/// <param name="b">another node</param>
		/// <param name="link"><code>true</code> to link the nodes, <code>false</code> to unlink them</param>
		public IEdgeList Linked(Node a, Node b, bool link)
		{
			// Applies the change to every candidate field in both directions. Only edges created
			// by linking are collected, so unlinking always returns null, as does a call that
			// changes nothing.
			LinkInfo info = GetLinkInfo(a, b, false);
			if(info == null)
			{
				return null;
			}
			IEdgeList r = new EdgeCollectionLight();
			foreach(LinkInfo.Entry item in info.Items)
			{
				Edge edge = this.Linked(item, link);
				if(edge != null)
				{
					r.Add(edge);
				}
			}
			return r.Count == 0 ? null : r;
		}

		/// <summary>
		/// Returns null when the field is already in the requested state. When linking, the field
		/// is set, the new edge is created, and the edge to the atom previously held is removed.
		/// When unlinking, the field is cleared only if it held NodeTo's atom, and that edge is
		/// removed.
		/// </summary>
		public Edge Linked(LinkInfo.Entry entry, bool link)
		{
			Atom link_value = (Atom)entry.FieldTo.GetValue(entry.NodeFrom.Data);
			if((link_value == entry.NodeTo.Data) == link)
			{
				return null;
			}
			if(link)
			{
				entry.FieldTo.SetValue(entry.NodeFrom.Data, entry.NodeTo.Data);
				NodeTemplate template = this[entry.NodeFrom.Data.GetType()];
				Edge e = this.Graph.New(entry.NodeFrom, entry.FieldTo.Name, entry.NodeTo);
				e.Label = template.GetLabel(entry.FieldTo);
				e.Layout = template.GetLayout(entry.FieldTo);
				if(link_value != null)
				{
					this.Graph.Remove(entry.NodeFrom, entry.FieldTo.Name, link_value);
				}
				return e;
			}
			else
			{
				entry.FieldTo.SetValue(entry.NodeFrom.Data, null);
				Graph.Remove(entry.NodeFrom, entry.FieldTo.Name, entry.NodeTo);
				return null;
			}
		}

		/// <summary>
		/// Compares by reference and, on a change, replaces the edge for this field: it removes the
		/// old one, writes the field, and adds a new one when the new value has a node. It returns
		/// true only when the field changed.
		/// </summary>
		public bool Update(Atom atom, FieldInfo field, Atom newValue)
		{
			Atom orgValue = (Atom)field.GetValue(atom);
			if(orgValue != newValue)
			{
				if(orgValue != null)
				{
					this.Graph.Remove(this.Graph[atom], field.Name, orgValue);
				}
				field.SetValue(atom, newValue);
				if(newValue != null)
				{
					NodeTemplate template = this[atom.GetType()];
					Edge e = Graph.New(Graph[atom], field.Name, newValue);
					if(e != null)
					{
						e.Label = template.GetLabel(field);
						e.Layout = template.GetLayout(field);
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The node leaves the graph before its atom is deleted and detached. After this its ID is
		/// the empty string.
		/// </summary>
		public void Delete(Node a)
		{
			this.Graph.Remove(a);
			a.Data.Delete();
			a.Data = null;
		}

		/// <summary>
		/// The candidate links between two nodes, one entry per field and direction.
		/// </summary>
		public class LinkInfo
		{
			internal void Add(Node aNodeFrom, Node aNodeTo, FieldInfo aFieldTo, bool onlyLinked, string aLabel)
			{
				Entry entry;
				entry.pNodeFrom = aNodeFrom;
				entry.pNodeTo = aNodeTo;
				entry.pFieldTo = aFieldTo;
				entry.pLabel = aLabel;
				if(!onlyLinked || entry.Linked)
				{
					this.Items.Add(entry);
				}
			}

			public List<Entry> Items = new List<Entry>();

			public struct Entry
			{
				internal Node pNodeFrom;
				internal Node pNodeTo;
				internal string pLabel;
				internal FieldInfo pFieldTo;

				public Node NodeFrom { get { return pNodeFrom; } }
				public Node NodeTo { get { return pNodeTo; } }
				public FieldInfo FieldTo { get { return pFieldTo; } }
				public string Label { get { return pLabel; } }

				/// <summary>
				/// True when the source field holds exactly the target node's atom, by reference.
				/// </summary>
				public bool Linked
				{
					get
					{
						return FieldTo.GetValue(NodeFrom.Data) == NodeTo.Data;
					}
				}
			}
		}
	}
}
