/*
 * Declares a progress reporter that is opened over a ulong range, written messages and stepped
 * with values. It can be aborted and is then closed.
 */
using System;

namespace System.Threading
{
#region IProgress interface
	public interface IProgress
	{
		#region Interface

		void Open(ulong min, ulong max);
		void Write(string message);

		bool Step(ulong value);
		void Abort();
		bool Aborted {get;}

		void Close();

		#endregion
	}
#endregion
}
