/*
 * Presents a plain directory through ICompressedFile: "compressed" names map to paths under the
 * folder by combining them, and back by taking the relative path. The parameterless constructor
 * creates a new temporary folder and owns it, deleting it recursively on disposal. A given folder
 * is only resolved to a full path and is never deleted. Open ignores mode and access, and ReadOnly
 * is stored but not checked here.
 */
using System;
using System.IO;

namespace System.IO.Compression
{
    public class NullFile : ICompressedFile, IDisposable
    {
        bool pFolderOwned;

        string pFolder;

        bool pReadOnly;


        public string Folder { get { return pFolder; } }

        public bool ReadOnly
        {
            get { return pReadOnly; }
            set { pReadOnly = value; }
        }

        public NullFile()
        {
            this.Open(null, FileMode.Create, FileAccess.ReadWrite);
        }
        public NullFile(string folderName)
        {
            this.Open(folderName, FileMode.Open, FileAccess.Read);
        }

        public void Open(string ArchiveFile, FileMode mode, FileAccess access)
        {
            if (string.IsNullOrEmpty(ArchiveFile))
            {
                pFolderOwned = true;
                // The temp file reserves a unique name, which is then deleted and recreated as a
                // directory.
                pFolder = Path.GetTempFileName();
                File.Delete(pFolder);
                Directory.CreateDirectory(pFolder);
            }
            else
            {
                pFolderOwned = false;
                pFolder = Path.GetFullPath(ArchiveFile);
            }
        }

        public string CompressedNameToTemporaryName(string fileName)
        {
            return Path.Combine(pFolder, fileName);
        }

        public string TemporaryNameToCompressedName(string fileName)
        {
            // The reverse of CompressedNameToTemporaryName, giving the path relative to the
            // folder.
            return PathBuilder.GetRelativePath(pFolder, fileName);
        }

        public string CreateFile(string fileName)
        {
            string temp = CompressedNameToTemporaryName(fileName);
            // Creates any missing parent directories, then an empty file, and returns its full
            // path. File.Create truncates a file that already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            File.Create(temp).Dispose();
            return temp;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            // The finalizer path deletes an owned folder as well.
            if (pFolder != null)
            {
                if (pFolderOwned)
                {
                    Directory.Delete(pFolder, true);
                }
                // Clearing the folder makes a repeated Dispose do nothing.
                pFolder = null;
            }
        }
        ~NullFile()
        {
            Dispose(false);
        }
        #endregion
    }
}
