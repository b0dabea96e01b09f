/*
 * Declares a graph that returns the neighbours of a given node as a node list.
 */
namespace Quest.Graph2D
{
#region IGraph interface
	public interface IGraph
	{
		#region Interface

		INodeList NeighboursOf(Node root);

		#endregion
	}
#endregion
}
