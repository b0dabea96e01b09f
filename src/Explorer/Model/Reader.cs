/*
 * Fronts one IFileSystem with per-thread caching and a lock. Each thread keeps a Context in a data
 * slot holding the last entry it looked up and the last folder it listed, and every cached lookup
 * runs under lock(this). Setting FileSystem drops the calling thread's cache, releases the old
 * file system, then adds a reference to the new one and opens it. Info, listing and open calls all
 * go to the current file system, and CopyFile streams one of its files to a native path with
 * optional progress.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Explorer.Engine;
using Explorer.Model;

namespace Explorer.Model
{
	public class Reader
	{
		private IFileSystem _fileSystem;
		/// <summary>
		/// Allocated per Reader, so each Reader has its own context on every thread.
		/// </summary>
		private LocalDataStoreSlot _contextSlot = Thread.AllocateDataSlot();

		private class Context
		{
            internal string _getListPath;
            internal Entries _getListResults;

            internal string _getInfoPath = null;
            internal Entry _getInfoResult = null;
			public void Close()
			{
				if (_getListResults != null)
				{
					_getListResults.Dispose();
					_getListResults = null;
				}
				_getListPath = null;

                if (_getInfoResult != null)
                {
                    _getInfoResult.Dispose();
                    _getInfoResult = null;
                }
                _getInfoPath = null;

			}
		}

		public Reader()
		{
		}
		public IFileSystem FileSystem
		{
			get
			{
				return _fileSystem;
			}
			set
			{
				// Only the calling thread's context is dropped; other threads keep theirs until
				// they call DisconnectThread.
				DisconnectThread();
				if (_fileSystem != value)
				{
					if (_fileSystem != null) _fileSystem.Release();
					_fileSystem = value;
					if (_fileSystem != null)
					{
						_fileSystem.AddRef();
						_fileSystem.Open();
					}
				}
			}
		}
		private Context GetThreadContext()
		{
			Context result = (Context)Thread.GetData(_contextSlot);
			if (result == null)
			{
				result = new Context();
				Thread.SetData(_contextSlot, result);
			}
			return result;
		}


		public void DisconnectThread()
		{
			lock (this)
			{
				Context result = (Context)Thread.GetData(_contextSlot);
				if (result != null)
				{
					result.Close();
					result = null;
					Thread.SetData(_contextSlot, null);
				}
			}
		}
		/// <summary>
		/// The cache is keyed by the exact path string and also keeps a null answer, so asking for
		/// the same path again does not reach the file system. The kind check comes after caching,
		/// so for a folder GetFileInfo returns null and a following GetDirectoryInfo reuses the
		/// stored entry.
		/// </summary>
		private Entry InternalGetInfo(Context ctx, string path, EntryKind kind)
		{
			if (_fileSystem == null) return null;

			Entry result = null;
			if (ctx._getInfoPath == path)
			{
				result = ctx._getInfoResult;
			}
			else
			{
				if (ctx._getInfoResult != null)
				{
					ctx._getInfoResult.Dispose();
					ctx._getInfoResult = null;
				}
				// The path is kept only once the lookup has returned, so a lookup that throws
				// leaves nothing cached and throws again when asked again.
				ctx._getInfoPath = null;
                ctx._getInfoResult = _fileSystem.GetInfo(path);
				ctx._getInfoPath = path;
				result = ctx._getInfoResult;
			}
            if (result == null) return null;
			if (result.Kind != kind) return null;
			return result;
		}
        public Entry GetFileInfo(string path)
		{
			lock (this)
			{
				return InternalGetInfo(GetThreadContext(), path, EntryKind.File);
			}

		}
		public Entry GetDirectoryInfo(string path)
		{
			lock (this)
			{
				return InternalGetInfo(GetThreadContext(), path, EntryKind.Folder);
			}
		}
		public bool FileExists(string path)
		{
			Entry info = GetFileInfo(path);
			if (info == null) return false;
			return true;
		}
		public bool DirectoryExists(string path)
		{
			Entry info = GetDirectoryInfo(path);
			if (info == null) return false;
			return true;
		}
		public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
		{
			if (_fileSystem == null) throw new FileNotFoundException();
			lock (this)
			{
				return _fileSystem.OpenFile(path, mode, access, share);
			}
		}
		/// <summary>
		/// If a failure follows the opening, the stream is closed before the exception goes on,
		/// since no reader owns it then.
		/// </summary>
		public TextReader CreateTextReader(string path)
		{
			if (_fileSystem == null) throw new FileNotFoundException();
			lock (this)
			{
				Stream raw = OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				try
				{
					Encoding encoding = System.Text.FileStream.GetEncoding(raw);
					return new StreamReader(raw, encoding);
				}
				catch(Exception)
				{
					raw.Close();
					throw;
				}
			}
		}
		/// <summary>
		/// A listing is reused only for the same path and a non-null result. Each entry's FullName
		/// is copied into a new list, keeping only the requested kind, so up-folder entries never
		/// appear.
		/// </summary>
		private ICollection<string> InternalGetEntries(Context ctx, string path, EntryKind kind)
		{
			if (_fileSystem == null) return new List<string>();

			Entries entries = null;
			if (ctx._getListPath == path && ctx._getListResults != null)
			{
				entries = ctx._getListResults;
			}
			else
			{
				if (ctx._getListResults != null)
				{
					ctx._getListResults.Dispose();
					ctx._getListResults = null;
				}
				ctx._getListPath = path;
				ctx._getListResults = _fileSystem.CreateList(path);
				entries = ctx._getListResults;
			}
			List<string> result = new List<string>(entries.Count);
            foreach(Entry e in entries)
            {
                if (e.Kind == kind) result.Add(e.FullName);
            }
			return result;
		}
		public ICollection<string> GetFiles(string path)
		{
			lock (this)
			{
				return InternalGetEntries(GetThreadContext(), path, EntryKind.File);
			}
		}
		public ICollection<string> GetDirectories(string path)
		{
			lock (this)
			{
				return InternalGetEntries(GetThreadContext(), path, EntryKind.Folder);
			}
		}
		/// <summary>
		/// True only when the file system resolves the path to a non-empty name with no container,
		/// as NativeFileSystem does for every non-empty name.
		/// </summary>
		public bool IsFileNative(string path)
		{
			if (_fileSystem == null) return false;
			IRawFileSystem container;
			string baseFileName = _fileSystem.GetBaseFileName(path, out container);
			if (string.IsNullOrEmpty(baseFileName)) return false;
			return (container == null);
		}
		/// <summary>
		/// With no container, the resolved name is the native path. A container that is itself an
		/// IFileSystem answers recursively, as a zip archive gives its own name and inner path. Any
		/// other container throws NotSupportedException.
		/// </summary>
		public void GetContainerInfo(string path, out string container, out string containerPath)
		{
			if (_fileSystem == null)
			{
				container = null;
				containerPath = null;
				return;
			}
			IRawFileSystem rawContainer;
			string baseFileName = _fileSystem.GetBaseFileName(path, out rawContainer);
			if (rawContainer == null)
			{
				container = null;
				containerPath = baseFileName;
				return;
			}
			IFileSystem anyContainer = rawContainer as IFileSystem;
			if (anyContainer != null)
			{
				anyContainer.GetContainerInfo(baseFileName, out container, out containerPath);
				return;
			}
			throw new NotSupportedException();
		}

        public void CopyFile(string path, string targetNativePath)
        {
			CopyFile(path, targetNativePath, null);
        }
		/// <summary>
		/// Copies in 4096-byte blocks into a newly created target file, creating its directory
		/// first. The observer gets Open with the source length, Step with the running byte total,
		/// and Close even on failure.
		/// </summary>
		public void CopyFile(string path, string targetNativePath, IProgress observer)
		{
			bool showProgress = (observer != null);
			byte[] buffer = new byte[4096];
            Stream source = OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(targetNativePath));
                Stream result = new System.IO.FileStream(targetNativePath, FileMode.Create, FileAccess.Write);
				try
				{
					if (showProgress) observer.Open(0, (ulong)source.Length);
					ulong position = 0;
					try
					{
						for (; ; )
						{
							int size = source.Read(buffer, 0, buffer.Length);
							if (size <= 0) break;
							result.Write(buffer, 0, size);
							if (showProgress)
							{
								position += (ulong)size;
								observer.Step(position);
							}
						}
						// Closed before the time is set, so no later flush overwrites the copied
						// last-write time.
						result.Close();
						File.SetLastWriteTime(targetNativePath, GetFileInfo(path).LastWriteTime);
					}
					finally
					{
						if (showProgress) observer.Close();
					}
				}
				finally
				{
					result.Dispose();
				}
			}
			finally
			{
				source.Dispose();
			}
		}
    }
}
