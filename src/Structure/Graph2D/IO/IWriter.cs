/*
 * Declares a disposable sink that writes nodes and edges one at a time and also offers an explicit
 * Close.
 */
using System;

namespace Structure.Graph2D.IO
{
#region IWriter interface
	public interface IWriter : IDisposable
	{
		#region Interface

		void Write(Node item);
		void Write(Edge item);
		void Close();
		#endregion
	}
#endregion
}
