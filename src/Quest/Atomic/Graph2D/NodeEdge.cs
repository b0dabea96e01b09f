/*
 * Pairs a reflected field descriptor with an Atom value in one mutable struct.
 */
using System.Reflection;

namespace Quest.Atomic.Graph2D
{
#region NodeEdge
	public struct NodeEdge
	{
		#region Globals

		public FieldInfo Field;
		public Atom Value;

		#endregion
	}
#endregion
}
