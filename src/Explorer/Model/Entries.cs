/*
 * List of entries whose Add stamps each entry with its position, and whose Dispose disposes every
 * entry and empties the list.
 */
using System;
using System.Collections.Generic;

namespace Explorer.Model
{
	public class Entries:List<Entry>,IDisposable
    {
		public void Add(Entry item)
        {
            item.Index = Count;
            base.Add(item);
        }
		public void Dispose()
		{
			foreach (Entry info in this)
			{
                info.Dispose();
			}
			Clear();
		}
    }
}
