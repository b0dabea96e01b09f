/*
 * Maps name-tree node ids to the leaf ids filed under them, as (tree, leaf) pairs in one list. The
 * list is sorted lazily by tree id and then by leaf name, with names from the GetName callback,
 * which must be set before any search or Prepare. Find binary-searches one tree for a name, and
 * GetEnumerator starts at a tree's first pair and walks on while the tree id matches. Any Add
 * marks the list unsorted, so the next search sorts it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Explorer.Engine
{
	public class NameTreeLeafMap
	{
        protected struct LeafEntry
        {
            public int Tree;
            public int Leaf;
        }
        public delegate string NameProvider(int id);

        private class Comparer : System.Collections.Generic.Comparer<LeafEntry>
        {
            private NameTreeLeafMap _parent;
            private string _nullName;
            public Comparer(NameTreeLeafMap parent, string nullName)
            {
                _parent = parent;
                _nullName = nullName;
            }
            public Comparer(NameTreeLeafMap parent)
            {
                _parent = parent;
            }
            
            /// <summary>
            /// Stored leaf ids are shifted up by one, so inner 0 occurs only in the search key and
            /// stands for the name being sought.
            /// </summary>
            private string GetName(int id)
            {
                if (id == 0) return _nullName;
                return _parent.GetName(InnerToOuter(id));
            }

            public override int Compare(LeafEntry x, LeafEntry y)
            {
                // Tree id decides first, then a culture-sensitive, case-sensitive comparison of
                // leaf names.
                int treeDiff = x.Tree - y.Tree;
                if (treeDiff == 0)
                {
                    return string.Compare(GetName(x.Leaf), GetName(y.Leaf));
                }
                return treeDiff;
            }
        }

		private List<LeafEntry> _map;
		private bool _sorted = false;

		private static int OuterToInner(int id)
		{
			return id + 1;
		}
		private static int InnerToOuter(int id)
		{
			return id - 1;
		}

        /// <summary>
        /// The comparer is built per call because it carries the sought name. Example: tree 1 holds
        /// b and d, and tree 2 holds a; seeking d in tree 1 returns 1, and seeking c returns ~1.
        /// </summary>
        private int BinarySearch(int treeId, string leafName)
        {
            Comparer comparer = new Comparer(this, leafName);
            if (!_sorted)
            {
                _sorted = true;
                _map.Sort(comparer);
            }

            LeafEntry search;
            search.Tree = treeId;
            search.Leaf = 0;
            int index = _map.BinarySearch(search, comparer);
            return index;
        }
        /// <summary>
        /// An empty name sorts before any non-empty leaf name in the same tree, so a miss
        /// complements to the tree's first pair.
        /// </summary>
        private int BinarySearch(int treeId)
        {
            return BinarySearch(treeId, string.Empty);
        }
        /// <summary>
        /// No stored pair has leaf 0, so the comparer's unset search name is never read while
        /// sorting.
        /// </summary>
        public void Prepare()
        {
            if (!_sorted)
            {
                _sorted = true;
                _map.Sort(new Comparer(this));
            }
        }

        public NameTreeLeafMap(int capacity)
		{
			_map = new List<LeafEntry>(capacity);
		}
        public NameProvider GetName;
		public int Count
		{
			get {return _map.Count;}
		}

        private void Add(int treeId, int leafId)
		{
			LeafEntry entry;
			entry.Tree = treeId;
			entry.Leaf = OuterToInner(leafId);
			_map.Add(entry);
			_sorted = false;
		}
		
        public IEnumerable<int> GetEnumerator(NameTree tree)
        {
            return GetEnumerator(tree.Id);
        }
		public void Add(NameTree tree, int leafId)
		{
			Add(tree.Id, leafId);
		}

		/// <summary>
		/// A null tree or an absent name gives false and leafId 0.
		/// </summary>
		public bool Find(NameTree tree, string leafName, out int leafId)
		{
			if (tree == null)
			{
				leafId = 0;
				return false;
			}
			int index = BinarySearch(tree.Id, leafName);
			if (index < 0)
			{
				leafId = 0;
				return false;
			}
			leafId = InnerToOuter(_map[index].Leaf);
			return true;
		}

        private IEnumerable<int> GetEnumerator(int treeId)
		{
			return new LeafEnumerator(this, treeId);
		}

        private class LeafEnumerator : IEnumerable<int>, IEnumerator<int>
		{
			private NameTreeLeafMap _parent;
            private int _firstIndex;
            private int _index;
            private bool _initialized;

            private int _treeId;

            public LeafEnumerator(NameTreeLeafMap parent, int treeId)
			{
                _parent = parent;
                _treeId = treeId;
				int index = _parent.BinarySearch(_treeId);
				// The complement of a miss is the insertion point: this tree's first pair, or the
				// next tree's first pair when this one has none, in which case MoveNext fails at
				// once.
				if (index < 0) index = ~index;
                _firstIndex = index;
                Reset();
			}

            #region IEnumerable<int> Members

            public IEnumerator<int> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
            #endregion

            #region IEnumerator<int> Members

            public int Current
            {
                get { return InnerToOuter(_parent._map[_index].Leaf); }
            }

            object IEnumerator.Current
            {
                get { return InnerToOuter(_parent._map[_index].Leaf); }
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// The first call starts at the tree's first index and later calls step by one,
            /// stopping at the list end or at another tree's pair.
            /// </summary>
            public bool MoveNext()
            {
                if (!_initialized)
                {
                    _initialized = true;
                    _index = _firstIndex;
                }
                else _index++;

                if (_index < _parent._map.Count && _parent._map[_index].Tree == _treeId) return true;

                return false;
            }
            
            public void Reset()
            {
                _initialized = false;
            }

            #endregion
		}
		
	}
}
