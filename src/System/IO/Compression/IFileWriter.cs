/*
 * Declares a destination that creates folders and takes files by compressed name, with AddFile
 * returning a boolean. It opens output streams with a given length, maps compressed names to
 * internal ones and sets last write times.
 */
using System;
using System.IO.Compression;
using System.IO;

namespace System.IO.Compression
{
#region IFileWriter
	public interface IFileWriter
	{
		#region Member functions
		void CreateDirectory(string folder);
		bool AddFile(string compressedName);
		Stream GetOutputStream(string file, long length);
		string CompressedNameToInternalName(string compressedName);
		void SetLastWriteTime(string file, DateTime stamp);
		#endregion
	}
#endregion
}
