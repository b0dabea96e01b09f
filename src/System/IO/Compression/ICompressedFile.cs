/*
 * Declares a disposable archive opened with a file mode and access. It exposes a folder and a
 * read-only flag, maps compressed names to temporary names and back, and creates files.
 */
using System.IO;
using System.IO.Compression;

namespace System.IO.Compression
{
#region ICompressedFile interface
	public interface ICompressedFile : IDisposable
	{
		#region Interface

		string Folder  { get; }
		bool ReadOnly  { get; set; }

		void Open(string ArchiveFile, FileMode mode, FileAccess access);
		string CompressedNameToTemporaryName(string fileName);
		string TemporaryNameToCompressedName(string fileName);
		string CreateFile(string fileName);

		#endregion
	}

#endregion
}
