namespace Structure.Graph2D.IO
{
	/// <summary>
	/// Handle that a reader callback gives back for an edge it took.
	/// </summary>
	public interface IEdge
	{
	}
}
