using System;

namespace Explorer.Model
{
    /// <summary>
    /// A reference-counted file system that is opened before use.
    /// </summary>
    public interface IFileSystem : IRawFileSystem, ICountedPointer, IDisposable
    {
        void Open();
        void GetContainerInfo(string path, out string container, out string containerPath);
    }
}
