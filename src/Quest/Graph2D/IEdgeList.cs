/*
 * Specializes IList with an Edge-typed read-only indexer and an Add overload that takes a whole
 * edge list.
 */
using System.Collections;

namespace Quest.Graph2D
{
#region IEdgeList interface
	public interface IEdgeList : IList
	{
		#region Interface

		new Edge this[int index] {get;}
		void Add(IEdgeList list);

		#endregion
	}
#endregion
}
