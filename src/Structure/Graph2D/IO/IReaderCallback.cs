/*
 * Receives nodes and edges one at a time; the edge Add takes source and target as INode values,
 * the type the node Add returns.
 */
namespace Structure.Graph2D.IO
{
#region IReaderCallback interface
	public interface IReaderCallback
	{
		#region Interface

		INode Add(Node item);
		IEdge Add(Edge item, INode source, INode target);

		#endregion
	}
#endregion
}
