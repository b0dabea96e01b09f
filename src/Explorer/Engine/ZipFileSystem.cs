/*
 * Presents a zip archive read through SharpZipLib as a TreeMappedFileSystem. BuildIndexes turns
 * entry names into folder nodes in Folders and files filed by entry index in Files. Listings and
 * lookups then map those indexes back to ZipEntry objects. Inner paths are zip names with a
 * leading slash, and an opened entry comes with a callback that reopens it.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Explorer.Model;

namespace Explorer.Engine
{
	public class ZipFileSystem:TreeMappedFileSystem
	{
		private ZipFile _base;
		public ZipFileSystem(char drive, string fileName)
			:base(drive)
		{
			// A null or empty name, or one that names no existing file, gives an empty archive in
			// memory.
			bool baseExists = !string.IsNullOrEmpty(fileName);
			if (baseExists)
			{
				fileName = Path.GetFullPath(fileName);
				baseExists = File.Exists(fileName);
			}
			if (baseExists)
			{
				try
				{
					// A missing or unreadable archive falls back to an empty
					// in-memory one, so the object always has a ZipFile.
					_base = new ZipFile(Path.GetFullPath(fileName));
				}
				catch
				{
					_base = ZipFile.Create(new MemoryStream());
					_base.IsStreamOwner = true;
				}
            }
            else
            {
                _base = ZipFile.Create(new MemoryStream());
                _base.IsStreamOwner = true;
            }
		}

        private static string CleanZipName(string name)
		{
			if (name.StartsWith("/")) return name.Substring(1);
			return name;
		}
		/// <summary>
		/// The first pass registers folders, both entries ending in a slash and the parents of
		/// files, and counts files so that Files can be sized. The second pass files each entry
		/// index under its folder node, which the first pass has created. Example: a/, a/b.txt and
		/// c.txt give fileCount 2, folder a, index 1 under a and index 2 under the root.
		/// </summary>
		protected override void BuildIndexes()
		{
			int entriesCount = Convert.ToInt32(_base.Count);
			int fileCount = entriesCount;
			for (int i = 0; i < entriesCount; i++)
			{
				string name = CleanZipName(_base[i].Name);
				if (string.IsNullOrEmpty(name))
				{
					fileCount--;
				}
				else if (name.EndsWith("/"))
				{
					fileCount--;
					Folders.Add(name.Substring(0, name.Length - 1));
				}
				else
				{
					int folderIndex = name.LastIndexOf("/");
					if (folderIndex >= 0)
					{
						Folders.Add(name.Substring(0, folderIndex));
					}
				}
			}

			InitializeFiles(fileCount, EntryIndexToFileName);

			for (int i = 0; i < entriesCount; i++)
			{
				string name = CleanZipName(_base[i].Name);
				if (string.IsNullOrEmpty(name) || name.EndsWith("/")) continue;
				int folderIndex = name.LastIndexOf("/");
				if (folderIndex >= 0)
				{
					Files.Add(Folders.Find(name.Substring(0, folderIndex)), i);
				}
				else
				{
					Files.Add(Folders, i);
				}
			}
		}
		/// <summary>
		/// Given to InitializeFiles as each index's name, the last segment: b.txt for a/b.txt.
		/// </summary>
		private string EntryIndexToFileName(int index)
		{
			ZipEntry entry = _base[index];
            string name = CleanZipName(entry.Name);
			int pathIndex = name.LastIndexOf("/");
			if (pathIndex >= 0)
			{
				return name.Substring(pathIndex + 1);
			}
			return name;
		}
		protected override void Close()
		{
			base.Close();
			if (_base != null)
			{
				_base.Close();
				_base = null;
			}
		}
        private string ZipToInner(string path)
        {
            return "/" + path;
        }
        private string InnerToZip(string path)
        {
            return path.Substring("/".Length);
        }
        protected override void AddFilesToList(NameTree rootTree, Entries result)
		{
			foreach (int i in Files.GetEnumerator(rootTree))
			{
				ZipEntry entry = _base[i];
                result.Add(GetInfo(entry));
			}
		}
		/// <summary>
		/// Directory entries get no size or time. The name gains a leading slash, is mapped to an
		/// outer path and loses a trailing backslash before it is split; the ZipEntry is kept for
		/// OpenFile.
		/// </summary>
		private Entry GetInfo(ZipEntry entry)
        {
            if (entry == null) return null;
            Entry info = new Entry();
            if (entry.IsDirectory)
            {
                info.Kind = EntryKind.Folder;
            }
            else
            {
                info.Kind = EntryKind.File;
                info.Size = entry.Size;
                info.LastWriteTime = entry.DateTime;
            }
            string path = InnerToOuter(ZipToInner(CleanZipName(entry.Name)));
            if (path.EndsWith("\\")) path = path.Substring(0, path.Length-1);
			info.Name = Path.GetFileName(path);
			info.Path = GetPath(path);
			info.InternalHandle = entry;
			return info;
		}
        protected override Entry GetFileInfo(string innerName, int fileIndex)
        {
            return GetInfo(_base[fileIndex]);
        }
        /// <summary>
        /// Holds the archive weakly so the reopen callback does not keep it alive; once the archive
        /// has been collected, CreateStream throws ObjectDisposedException.
        /// </summary>
        private class Rewinder
		{
			private WeakReference _fileSystem;
			private ZipEntry _entry;
			public Rewinder(ZipFile fileSystem, ZipEntry entry)
			{
				_entry = entry;
				_fileSystem = new WeakReference(fileSystem);
			}
			public Stream CreateStream()
			{
				ZipFile fileSystem = (ZipFile)_fileSystem.Target;
				if (fileSystem == null)
				{
					throw new ObjectDisposedException("ICSharpCode.SharpZipLib.Zip.ZipFile");
				}
				return fileSystem.GetInputStream(_entry);
			}
		}
		/// <summary>
		/// Mode, access and share are not consulted; a non-null input stream is wrapped with the
		/// entry size and a callback that opens the entry again.
		/// </summary>
		protected override Stream OpenFile(Entry info, FileMode mode, FileAccess access, FileShare share)
		{
			ZipEntry entry = (ZipEntry)info.InternalHandle;
            Stream raw = _base.GetInputStream(entry);
            if (raw != null)
            {
                return new SeekableInputStream(raw, new Rewinder(_base, entry).CreateStream, entry.Size);
            }
            return raw;
		}

        /// <summary>
        /// The container is the archive's own name, and the path is the inner path without its
        /// leading slash.
        /// </summary>
        public override void GetContainerInfo(string path, out string container, out string containerPath)
        {
            container = _base.Name;
            containerPath = InnerToZip(OuterToInner(path));
        }
    }
}
