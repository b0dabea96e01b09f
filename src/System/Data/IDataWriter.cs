/*
 * Declares a disposable sink that accepts one DataRow per Write call.
 */
using System;
using System.Data;

namespace System.Data
{
#region IDataWriter
	public interface IDataWriter : IDisposable
	{
		#region Member functions

		void Write(DataRow row);

		#endregion
	}
#endregion
}
