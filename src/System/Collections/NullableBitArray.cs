/*
 * Stores bool? values two bits apiece by mapping null, true and false to 0, 1 and 2 in a
 * MultiBitArray. A fresh BitArray is all zeros, so every entry reads as null until it is set.
 */
using System;

namespace System.Collections
{
	public class NullableBitArray
	{
		class Value
		{
			public const int NotInitialized = 0;
			public const int True = 1;
			public const int False = 2;

			public const int MinValue = NotInitialized;
			public const int MaxValue = False;
		}

		MultiBitArray _flags;

		public NullableBitArray(int count)
		{
			// MaxValue 2 makes MultiBitArray reserve 2 bits per entry.
			_flags = new MultiBitArray(count, Value.MaxValue);
		}

		public bool? this[int index]
		{
			get
			{
				switch (_flags[index])
				{
					case NullableBitArray.Value.NotInitialized:
						return null;
					case NullableBitArray.Value.True:
						return true;
					case NullableBitArray.Value.False:
						return false;
					default:
						// Two bits can also hold 3, but the setter never stores that value.
						throw new NotImplementedException();
				}
			}
			set
			{
				if (!value.HasValue)
				{
					_flags[index] = NullableBitArray.Value.NotInitialized;
				}
				else
				{
					if (value.Value)
					{
						_flags[index] = NullableBitArray.Value.True;
					}
					else
					{
						_flags[index] = NullableBitArray.Value.False;
					}
				}
			}
		}

		public int Count
		{
			get
			{
				return _flags.Count;
			}
		}
	}
}
