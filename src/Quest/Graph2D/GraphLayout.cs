using System;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;

namespace Quest.Graph2D
{
	[Serializable]
	public class GraphLayout
	{
		/// <summary>
		/// Collections of nodes and edges.
		/// Nodes should be ordered to represent
		/// last visible node as first in the list.
		/// </summary>
		public ArrayList Nodes = new ArrayList();

		#region NodeLayout class
		[Serializable]
		internal struct NodeLayout: ISerializable
		{
			public const int Flag_Pin = 0x0001;

			public NodeLayout(SerializationInfo info, StreamingContext context)
			{
				ID = "";
				this.Position = new Point(0, 0);
				this.Flags = 0;

				foreach (SerializationEntry entry in info)
				{
					switch (entry.Name)
					{
						case SID_ID:
							ID = (string)entry.Value;
							break;
						case SID_Position:
							Position = ((Point)entry.Value);
							break;
						case SID_Flags:
							Flags = ((int)entry.Value);
							break;
					}
				}
			}

			private const string SID_ID = "ID";
			private const string SID_Position = "Position";
			private const string SID_Flags = "Flags";

			public string ID;
			public Point Position;
			public int Flags;

			#region ISerializable Members

			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue(SID_ID, this.ID);
				info.AddValue(SID_Position, this.Position);
				if (Flags != 0)
				{
					info.AddValue(SID_Flags, this.Flags);
				}
			}

			#endregion
		}
		#endregion


		/// <summary>
		/// Add node to the layout. Wrap NodeLayout functionality, because user
		/// must not to know how to convert Node instance to NodeLayout instance. 
		/// </summary>
		public void Add(Node node)
		{
			NodeLayout x = new NodeLayout();
			x.Position = node.Position;
			x.ID = node.ID;

			if (node.Pin)
				x.Flags |= NodeLayout.Flag_Pin;

			Nodes.Add(x);
		}
	}
}
