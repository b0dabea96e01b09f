/*
 * Provides the defaults that concrete file systems override. Listing returns an empty list,
 * lookups return null, and every write or OpenFile throws NotImplementedException. Lifetime is
 * reference counted: AddRef and Release forward to a private Counter. The Release that brings the
 * count to zero or below calls Dispose, which runs the virtual Close hook at most once.
 */
using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    public abstract class FileSystemBase : IFileSystem, IRawFileSystem
    {
        private Counter releaseCounter = new Counter();
        private bool _disposed = false;

        #region IFileSystem Members

        public virtual Entries CreateList(string folder)
        {
            return new Entries();
        }

        public virtual Entry GetInfo(string entryName)
        {
            return null;
        }

        public virtual void CreateDirectory(string folderName)
        {
            throw new NotImplementedException();
        }

        public virtual void DeleteFile(string fileName)
        {
            throw new NotImplementedException();
        }

        public virtual void DeleteDirectory(string folderName)
        {
            throw new NotImplementedException();
        }

        public virtual Stream OpenFile(string fileName,FileMode mode, FileAccess access, FileShare share)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// By default a name is its own base name and this instance is its own raw container.
        /// </summary>
        public virtual string GetBaseFileName(string fileName, out IRawFileSystem container)
        {
            container = this;
            return fileName;
        }

        public virtual void GetContainerInfo(string path, out string container, out string containerPath)
        {
            container = null; containerPath = null;
        }

        #endregion

        public abstract void Open();

        protected virtual void Close()
        {
        }

        #region ICountedPointer Members

        public void AddRef()
        {
            releaseCounter.AddRef();
        }

        public bool Release()
        {
            if (releaseCounter.Release())
            {
                Dispose();
                return true;
            }
            return false;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The flag means Close runs once, even if Dispose is called again or Release reaches
            // zero after an explicit Dispose.
            if (!_disposed)
            {
                _disposed = true;
                Close();
            }
        }

        #endregion
    }
}
