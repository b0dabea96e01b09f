/*
 * Describes one listed item, such as a file, folder or up-folder link, with its size, time and
 * attributes, plus an InternalHandle left by the file system that produced it.
 */
using System;
using System.IO;

namespace Explorer.Model
{
	public class Entry:IDisposable
	{
        public Entry()
        {
            Name = "";
            _path = "";
        }
        public void Dispose()
        {
            InternalHandle = null;
        }

		private string _path;
        public string Path
        {
            get { return _path;}
            // Non-empty paths always end in a backslash: C:\dir becomes C:\dir\, and null becomes
            // empty.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _path = "";
                }
                else
                {
                    if (!value.EndsWith("\\"))
                    {
                        _path = value + "\\";
                    }
                    else
                    {
                        _path = value;
                    }
                }
            }
        }
        public string Name;

        public string FullName
        {
            get
            {
                return Path + Name;
            }
            // Splits with Tools.Split: C:\dir\a.txt gives Path C:\dir\ and Name a.txt, while a
            // drive root C:\ becomes the Name with an empty Path.
            set
            {
                string p, n;
                Tools.Split(value, out p, out n);
                Path = p;
                Name = n;
            }
        }
        public long Size;
        public DateTime LastWriteTime;
        public EntryKind Kind;
        public int Index;
		public FileAttributes Attributes;
        public object InternalHandle;
	}
}
