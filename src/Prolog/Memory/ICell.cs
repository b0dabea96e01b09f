/*
 * Declares a cloneable cell with a name, a functor identifier, an arity and child cells addressed
 * by index.
 */
using System;
namespace Prolog.Memory
{
#region ICell interface
	public interface ICell : ICloneable
	{
		#region Properties

		string Name { get; set;}
		string FunctorId { get; set;}
		int Arity { get; set;}
		ICell this [int index] { get; set; }

		#endregion
	}
#endregion
}
