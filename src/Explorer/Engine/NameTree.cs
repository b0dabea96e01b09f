/*
 * Stores a case-insensitive tree of separator-delimited names: children sit in a sorted dictionary
 * keyed by the upper-cased name, while each node keeps the spelling it was first added with. Add
 * splits a path at its last separator and creates any missing folders recursively. Find follows
 * the same split but creates nothing. New nodes take their Id from CreateId, which climbs Parent
 * links to the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Explorer.Engine
{
	public class NameTree
	{
        private class Names : SortedDictionary<string, NameTree>
        {
        }

        /// <summary>
        /// Null until Items or Initialize creates it; while it is null, Find answers null for any
        /// non-empty name.
        /// </summary>
        private Names _items;

        private Names Items
        {
            get
            {
                if (_items == null) _items = new Names();
                return _items;
            }
        }

        private string _name;

        public int Id;

        private NameTree Parent;

        public char PathSeparator = '/';

        public NameTree()
        {
        }

        public string Name
        {
            get
            {
                return _name;
            }
            protected set
            {
                _name = value;
            }
        }

        protected void Initialize()
        {
            if (_items == null) _items = new Names();
        }

        /// <summary>
        /// Splits at the last separator: a/b/c gives folder a/b and entry c, and both c and /c give
        /// an empty folder and entry c.
        /// </summary>
        private void Split(string fullName, out string folderName, out string entryName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                folderName = "";
                entryName = "";
                return;
            }
            int separatorIndex = fullName.LastIndexOf(PathSeparator);
            if (separatorIndex < 0)
            {
                folderName = "";
                entryName = fullName;
                return;
            }
            folderName = fullName.Substring(0, separatorIndex);
            entryName = fullName.Substring(separatorIndex + 1);
        }
        /// <summary>
        /// Foo and FOO share the key FOO, so adding both yields one node named Foo.
        /// </summary>
        private static string Normalized(string name)
        {
            return name.ToUpper();
        }
        protected NameTree SimpleFind(string name)
        {
            if (string.IsNullOrEmpty(name)) return this;
            if (_items == null) return null;

            NameTree result;
            if (_items.TryGetValue(Normalized(name), out result)) return result;
            return null;
        }
        /// <summary>
        /// Resolves the folder part recursively and then the last segment, returning null as soon
        /// as a level is missing; a/b/ ends in an empty segment and so returns node b.
        /// </summary>
        public NameTree Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return this;
            if (_items == null) return null;

            string folderName;
            string entryName;
            Split(name, out folderName, out entryName);

            NameTree folderTree;
            if (string.IsNullOrEmpty(folderName))
            {
                folderTree = this;
            }
            else
            {
                folderTree = Find(folderName);
            }

            if (folderTree == null) return null;
            
            return folderTree.SimpleFind(entryName);
        }

        /// <summary>
        /// Names follow the order of the upper-cased keys but keep their stored spelling; the
        /// result is its own enumerator, so it yields its names once.
        /// </summary>
        public IEnumerable<string> GetNames()
        {
            return new NameEnumerator(Items.GetEnumerator());
        }

        /// <summary>
        /// The root's Name is never set, so child a of the root gets null + '/' + a, which is /a.
        /// </summary>
        public string FullName
        {
            get
            {
                if (Parent == null) return Name;
                return Parent.FullName + PathSeparator + Name;
            }
        }
        /// <summary>
        /// The base form defers to the parent and returns 0 at a parentless node, so distinct ids
        /// come only from an override at the root.
        /// </summary>
        protected virtual int CreateId()
        {
            if (Parent == null) return 0;
            return Parent.CreateId();
        }
        /// <summary>
        /// A name already present in any case returns the existing node, so repeated adds are
        /// harmless; an empty name returns this node.
        /// </summary>
        public NameTree Add(string name)
        {
            string folderName;
            string entryName;
            Split(name, out folderName, out entryName);

            NameTree folderTree;
            if (string.IsNullOrEmpty(folderName))
            {
                folderTree = this;
            }
            else
            {
                folderTree = Add(folderName);
            }

            NameTree entryTree = folderTree.SimpleFind(entryName);
            if (entryTree == null)
            {
                entryTree = new NameTree();
                entryTree.PathSeparator = folderTree.PathSeparator;
                entryTree.Name = entryName;
                entryTree.Parent = folderTree;
                entryTree.Id = folderTree.CreateId();
                folderTree.Items.Add(Normalized(entryName), entryTree);
                return entryTree;
            }

            return entryTree;
        }
        private class NameEnumerator : IEnumerable<string>, IEnumerator<string>
        {
            private IEnumerator<KeyValuePair<string, NameTree>> _enumerator;
            public NameEnumerator(IEnumerator<KeyValuePair<string, NameTree>> enumerator)
            {
                _enumerator = enumerator;
                // Reset places the inner enumerator before the smallest key.
                _enumerator.Reset();
            }

            #region IEnumerable<string> Members

            public IEnumerator<string> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }

            #endregion

            #region IEnumerator<string> Members

            public string Current
            {
                get { return _enumerator.Current.Value.Name; }
            }

            object IEnumerator.Current
            {
                get { return _enumerator.Current.Value.Name; }
            }

            public void Dispose()
            {
                if (_enumerator != null)
                {
                    _enumerator.Dispose();
                    _enumerator = null;
                }
            }

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                _enumerator.Reset();
            }

            #endregion
        }
	}
}
