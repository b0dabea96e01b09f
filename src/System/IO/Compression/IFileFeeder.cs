/*
 * Supplies a set of files with their last write times, lengths, input streams and compressed
 * names. It also gives each file's chunk size and a chunk name for each offset and length.
 */
using System;
using System.IO;

namespace System.IO.Compression
{
#region IFileFeeder
	public interface IFileFeeder
	{
		string[] GetFiles();
		DateTime GetLastWriteTime(string file);
		long GetLength(string file);
		Stream GetInputStream(string file);
		string InternalNameToCompressedName(string file);

		long GetChunkSize(string file);
		string GetChunkName(string file, long offset, long length);
	}

#endregion
}
