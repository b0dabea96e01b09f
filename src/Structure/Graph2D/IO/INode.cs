namespace Structure.Graph2D.IO
{
	/// <summary>
	/// Handle that a reader callback gives back for a node it took.
	/// </summary>
	public interface INode
	{
	}
}
