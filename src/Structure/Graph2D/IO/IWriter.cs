using System;

namespace Structure.Graph2D.IO
{
#region IWriter interface
	public interface IWriter : IDisposable
	{
		#region Interface

		void Write(Quest.Graph2D.Node item);
		void Write(Quest.Graph2D.Edge item);
		/// <summary>
		/// Close ends output; Dispose comes from IDisposable.
		/// </summary>
		void Close();
		#endregion
	}
#endregion
}
