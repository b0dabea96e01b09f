/*
 * Specializes a cloneable IList with a Node-typed indexer and a Select method that takes a string
 * filter expression and returns another node list.
 */
using System;
using System.Collections;

namespace Quest.Graph2D
{
#region INodeList interface
	public interface INodeList : IList, ICloneable
	{
		#region Interface

		new Node this[int index] {get;}
		INodeList Select(string filterExpression);

		#endregion
	}
#endregion
}
