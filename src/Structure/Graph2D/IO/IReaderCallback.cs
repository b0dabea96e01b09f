namespace Structure.Graph2D.IO
{
#region IReaderCallback interface
	public interface IReaderCallback
	{
		#region Interface

		/// <summary>
		/// Reader callback: each node added returns the INode that later edges use as their source
		/// or target.
		/// </summary>
		INode Add(Quest.Graph2D.Node item);
		IEdge Add(Quest.Graph2D.Edge item, INode source, INode target);

		#endregion
	}
#endregion
}
