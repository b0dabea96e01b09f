/*
 * Presents a folder of another file system as a separate drive. A NameMapper swaps the outer drive
 * prefix for the given root on the way in and swaps it back on the way out. The wrapped file
 * system is AddRef'd in the constructor, then released and dropped in Close. Every IFileSystem
 * call except the drive-level listing is forwarded with its path translated, and returned entries
 * are mapped back to outer paths.
 */
using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// Пример файловой системы - зеркало реальной файловой системы.
    /// </summary>
    public class MirrorFileSystem : FileSystemBase
    {
        #region Fields

        private IFileSystem _base;
        private NameMapper _mapper;

        #endregion

        #region Constructors

        public MirrorFileSystem(char drive, IFileSystem fileSystem, string root)
        {
            // The drive letter is upper-cased and given ":\", so outer paths starting "D:\" are
            // rewritten to start with the root in its folder form.
            _mapper = new NameMapper(drive.ToString().ToUpper() + ":\\", root);
            _base = fileSystem;
            _base.AddRef();
        }

        #endregion

        #region Methods

        public override void Open()
        {
            if (_base != null)
                _base.Open();
        }

        protected override void Close()
        {
            base.Close();
            if (_base != null)
            {
                _base.Release();
                _base = null;
            }
        }

        #endregion

        #region IFileSystem Members

        /// <summary>
        /// A null or empty folder means the level above the drive, which lists as one folder entry
        /// named by the outer prefix.
        /// </summary>
        private Entries CreateList()
        {
            Entries result = new Entries();
            Entry drive = new Entry();
            drive.Kind = EntryKind.Folder;
            drive.Name = _mapper.OuterPrefix;
            result.Add(drive);
            return result;
        }

        public override Entries CreateList(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return CreateList();

            folder = _mapper.OuterToInner(folder);
            Entries result = _base.CreateList(folder);
            // Entries from the base carry inner paths; each one is rewritten in place to the outer
            // prefix before the list is returned.
            foreach (Entry item in result)
                _mapper.InnerToOuter(item);
            return result;
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            return _base.OpenFile(_mapper.OuterToInner(fileName), mode, access, share);
        }

        public override Entry GetInfo(string entryName)
        {
            Entry result = _base.GetInfo(_mapper.OuterToInner(entryName));
            if (result != null)
                _mapper.InnerToOuter(result);
            return result;
        }

        public override void CreateDirectory(string folderName)
        {
            _base.CreateDirectory(_mapper.OuterToInner(folderName));
        }

        public override void DeleteDirectory(string folderName)
        {
            _base.DeleteDirectory(_mapper.OuterToInner(folderName));
        }

        public override void DeleteFile(string fileName)
        {
            _base.DeleteFile(_mapper.OuterToInner(fileName));
        }

        #endregion
    }
}
