/*
 * Packs count integers, each between 0 and maxValue, into one BitArray using the fewest bits per
 * item. Each item is stored most significant bit first.
 */
using System;

namespace System.Collections
{
	public class MultiBitArray
	{
		int _count;
		BitArray _bits;
		int _bitsPerItem;

		public MultiBitArray(int count, int maxValue)
		{
			if (maxValue <= 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			int nextPower = 2;
			_bitsPerItem = 1;
			// Finds the bit width: maxValue 1 needs 1 bit, 2 or 3 need 2 bits, and 4 needs 3 bits.
			while (maxValue >= nextPower)
			{
				nextPower *= 2;
				_bitsPerItem += 1;
			}
			_count = count;
			_bits = new BitArray(_count * _bitsPerItem);
		}

		public int this[int index]
		{
			get
			{
				index *= _bitsPerItem;
				int result = 0;
				for (int i = _bitsPerItem; i > 0; i--)
				{
					result = result * 2 + (_bits[index] ? 1 : 0);
					index += 1;
				}
				return result;
			}
			set
			{
				// Starts at the item's last bit and writes the lowest bit first, so only the low
				// _bitsPerItem bits of the value are kept.
				index = (index + 1) * _bitsPerItem - 1;
				for (int i = _bitsPerItem; i > 0; i--)
				{
					_bits[index] = (value % 2 != 0);
					value = value >> 1;
					index--;
				}
			}
		}

		public int Count
		{
			get
			{
				return _count;
			}
		}
	}
}
