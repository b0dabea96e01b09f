using System.IO;

namespace Explorer.Model
{
    /// <summary>
    /// Entry-level access to a file system by full path.
    /// </summary>
    public interface IRawFileSystem
    {
        Entries CreateList(string folder);
        Entry GetInfo(string entryName);
        void CreateDirectory(string folderName);
        void DeleteFile(string fileName);
        void DeleteDirectory(string folderName);
        Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share);
        /// <summary>
        /// The name inside the container that really holds the file; a null container means a
        /// native file.
        /// </summary>
        string GetBaseFileName(string fileName, out IRawFileSystem container);
    }
}
