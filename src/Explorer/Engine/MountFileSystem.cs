/*
 * Builds one virtual drive out of several file systems mounted at folders. OuterToInner routes
 * each path to the first mount whose root prefixes it; MountPoints keeps deeper roots first, and
 * any unmatched path goes to the root mount, which forwards it unchanged to the base file system.
 * Results are then mapped back to outer paths. A mount holds an ordered list of layers, each
 * wrapping a file system and a root inside it. Reads merge or choose among the layers, while
 * writes go to the layer that holds the target or its parent. A backbone tree file system records
 * each mount root as a folder, and every file system is held through AddRef and Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    public class MountFileSystem : FileSystemBase
    {
        #region Constants

        /// <summary>
        /// The inner drive prefix inside a mount: a path under a mount is rewritten to start with
        /// this, and each layer's mapper swaps it for that layer's root.
        /// </summary>
        private const string DummyDrive = @"A:\";
        /// <summary>
        /// Null marker that MountPoint.OuterToInner returns for a path outside its root.
        /// </summary>
        private const string InvalidPath = null;

        #endregion
    
        #region Fields

        /// <summary>
        /// Catches every path that matches no mount and forwards it unchanged to the base file
        /// system.
        /// </summary>
        private RootMountPoint _baseMount;
        /// <summary>
        /// Folder-name tree in which every new mount root from Add is registered under the
        /// backbone's drive letter.
        /// </summary>
        private BackboneFileSystem _backbone;
        /// <summary>
        /// Kept sorted deepest root first, so the first match in OuterToInner is the most specific
        /// mount.
        /// </summary>
        private MountPoints _mounts = new MountPoints();

        #endregion

        #region Constructors

        /// <summary>
        /// The RootMountPoint setter takes the reference on the given file system, and the backbone
        /// is AddRef'd once for this owner, which Close gives back.
        /// </summary>
        public MountFileSystem(IFileSystem fileSystem)
        {
            _baseMount = new RootMountPoint();
            _backbone = new BackboneFileSystem('A');
            _backbone.AddRef();
            // Here the backbone is not the base, so the roots it records do not feed the root
            // listings, which come from the given file system.
            _baseMount.FileSystem = fileSystem;
        }

        public MountFileSystem(char drive)
        {
            _baseMount = new RootMountPoint();
            _backbone = new BackboneFileSystem(drive);
            _backbone.AddRef();
            // The setter AddRefs the backbone a second time. Close gives that reference back
            // through the setter and the constructor's own reference through Release.
            _baseMount.FileSystem = _backbone;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Looks a mount up by root, case-insensitively after a trailing backslash is added; a
        /// null, empty or unknown name gives null.
        /// </summary>
        public IMountPoint this[string mountPoint]
        {
            get { return _mounts.Find(mountPoint); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The backbone's Open runs only once, and RegisterFolder already triggers it lazily, so
        /// calling it here does not wipe roots added by earlier Add calls.
        /// </summary>
        public override void Open()
        {
            _backbone.Open();
            _baseMount.Open();
            _mounts.Open();
        }

        protected override void Close()
        {
            base.Close();
            _mounts.Clear(); //Освобождает все смонтированные файловые системы
            _baseMount.FileSystem = null; //Освобождает файловую систему корневого каталога
            // In both constructors this is the last reference this class holds on the backbone,
            // after the mounts' layers and the root setter have released theirs.
            _backbone.Release();
        }

        /// <summary>
        /// Selects which MountItem subclass MountPoint.Add creates; any value other than these two
        /// makes Add throw NotImplementedException.
        /// </summary>
        public enum FileSystemMode
        {
            Merge, CheckPoint
        }

        /// <summary>
        /// Read marks a layer ReadOnly, which makes its writes throw NotSupportedException.
        /// </summary>
        public enum FileSystemAccess
        {
            Read, ReadWrite
        }

        /// <summary>
        /// Public handle on a mount: Add stacks another file system as a layer, together with the
        /// root inside that file system that the mount maps to.
        /// </summary>
        public interface IMountPoint
        {
            void Open();
            void Add(IFileSystem fileSystem, string root, FileSystemMode mode, FileSystemAccess access);
            void Clear();
        }

        /// <summary>
        /// Creates at most one mount per root; a repeat call returns the existing mount and ignores
        /// defaultAccessMode. A new mount's root goes into the backbone. Its first layer is the
        /// base file system viewed at the same root, so the mount starts out showing what the base
        /// already has there. If the base is null, no layer is added.
        /// </summary>
        public IMountPoint Add(string mountPoint, FileSystemAccess defaultAccessMode)
        {
            MountPoint result = _mounts.Find(mountPoint);
            if (result == null)
            {
                result = _mounts.Add(mountPoint);
                _backbone.AddFolder(result.Root);
                result.Add(_baseMount.FileSystem, result.Root,
                    FileSystemMode.Merge, defaultAccessMode);
            }
            return result;
        }

        /// <summary>
        /// Null or empty paths and paths under no mount go to the base mount unchanged. Otherwise
        /// the first mount in sorted order that claims the path wins. For root "C:\a\", the path
        /// "C:\a\b.txt" becomes "A:\b.txt" and mount is set to that mount.
        /// </summary>
        private string OuterToInner(string path, out MountPoint mount)
        {
            mount = _baseMount;
            if (string.IsNullOrEmpty(path))
                return path;
            foreach (MountPoint item in _mounts)
            {
                string innerPath = item.OuterToInner(path);
                if (innerPath != InvalidPath)
                {
                    mount = item;
                    return innerPath;
                }
            }
            return path;
        }

        private string InnerToOuter(string path, MountPoint mount)
        {
            return mount.InnerToOuter(path);
        }

        /// <summary>
        /// Only the entry's Path is rewritten; for a mount, the DummyDrive prefix is replaced by
        /// its root, while the root mount leaves it as is.
        /// </summary>
        private void InnerToOuter(Entry entry, MountPoint mount)
        {
            entry.Path = mount.InnerToOuter(entry.Path);
        }

        #endregion

        #region IFileSystem Members

        /// <summary>
        /// The chosen mount returns entries with inner paths, and each is mapped back before
        /// returning.
        /// </summary>
        public override Entries CreateList(string folder)
        {
            MountPoint mount;
            folder = OuterToInner(folder, out mount);
            Entries result = mount.CreateList(folder);
            foreach (Entry item in result)
                InnerToOuter(item, mount);
            return result;
        }

        public override void CreateDirectory(string folderName)
        {
            MountPoint mount;
            folderName = OuterToInner(folderName, out mount);
            mount.CreateDirectory(folderName);
        }

        public override void DeleteDirectory(string folderName)
        {
            MountPoint mount;
            folderName = OuterToInner(folderName, out mount);
            mount.DeleteDirectory(folderName);
        }

        public override void DeleteFile(string fileName)
        {
            MountPoint mount;
            fileName = OuterToInner(fileName, out mount);
            mount.DeleteFile(fileName);
        }

        public override Entry GetInfo(string entryName)
        {
            MountPoint mount;
            entryName = OuterToInner(entryName, out mount);
            Entry result = mount.GetInfo(entryName);
            if (result != null)
                InnerToOuter(result, mount);
            return result;
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            MountPoint mount;
            fileName = OuterToInner(fileName, out mount);
            return mount.OpenFile(fileName, mode, access, share);
        }

        /// <summary>
        /// Inside a mount, an unknown name yields null with a null container; the root mount defers
        /// to the base file system.
        /// </summary>
        public override string GetBaseFileName(string fileName, out IRawFileSystem container)
        {
            MountPoint mount;
            fileName = OuterToInner(fileName, out mount);
            return mount.GetBaseFileName(fileName, out container);
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Tree-backed file system that holds folder names only, since it adds no files of its own;
        /// it carries the mount roots as folders.
        /// </summary>
        private class BackboneFileSystem : TreeMappedFileSystem
        {
            public BackboneFileSystem(char drive) : base(drive) { }

            public string AddFolder(string folder)
            {
                // The mount root's drive letter is replaced by the backbone's own letter, keeping
                // the rest, so "C:\a\" becomes "M:\a\" on drive M.
                string path = Drive + folder.Substring(1);
                // RegisterFolder goes through the lazily opening Folders property, so this works
                // even before Open.
                RegisterFolder(path);
                return path;
            }
        }

        /// <summary>
        /// One layer of a mount: a file system plus the root inside it that the mount's DummyDrive
        /// paths map to. It owns one counted reference on that file system and refuses writes when
        /// ReadOnly.
        /// </summary>
        private abstract class MountItem : IRawFileSystem
        {
            #region Fields

            /// <summary>
            /// The outer side is fixed to DummyDrive; setting Path changes the inner side to the
            /// layer's root.
            /// </summary>
            private NameMapper _mapper = new NameMapper(DummyDrive, "");
            private IFileSystem _fileSystem;

            #endregion

            public bool ReadOnly;

            #region Properties

            /// <summary>
            /// Counted swap: it releases the old file system and takes a reference on the new one.
            /// Assigning the same instance again does nothing, so counts stay balanced.
            /// </summary>
            public IFileSystem FileSystem
            {
                get { return _fileSystem; }
                set
                {
                    if (value != _fileSystem)
                    {
                        if (_fileSystem != null)
                            _fileSystem.Release();
                        _fileSystem = value;
                        if (_fileSystem != null)
                            _fileSystem.AddRef();
                    }
                }
            }

            public string Path
            {
                get { return _mapper.InnerPrefix; }
                set
                {
                    _mapper.InnerPrefix = value;
                }
            }

            #endregion

            #region Methods

            public void Open()
            {
                if (_fileSystem != null)
                    _fileSystem.Open();
            }

            /// <summary>
            /// Closing gives back the layer's reference through the setter.
            /// </summary>
            public void Close()
            {
                FileSystem = null;
            }

            private string OuterToInner(string path)
            {
                return _mapper.OuterToInner(path);
            }

            private string InnerToOuter(string path)
            {
                return _mapper.InnerToOuter(path);
            }

            /// <summary>
            /// Entries whose path is shorter than the root collapse to the DummyDrive prefix with
            /// an empty name, as in NameMapper.
            /// </summary>
            private void InnerToOuter(Entry entry)
            {
                _mapper.InnerToOuter(entry);
            }

            /// <summary>
            /// Always throws, so the statements after its calls are not reached.
            /// </summary>
            private void AccessDenied()
            {
                throw new NotSupportedException();
            }

            #endregion

            #region IFileSystem Members

            public Entries CreateList(string folder)
            {
                Entries result = FileSystem.CreateList(OuterToInner(folder));
                foreach (Entry item in result)
                    InnerToOuter(item);
                return result;
            }

            public Entry GetInfo(string entryName)
            {
                Entry result = FileSystem.GetInfo(OuterToInner(entryName));
                if (result != null)
                    InnerToOuter(result);
                return result;
            }

            public void CreateDirectory(string folderName)
            {
                // A read-only layer refuses every structural change.
                if (ReadOnly)
                    AccessDenied();
                else
                    FileSystem.CreateDirectory(OuterToInner(folderName));
            }

            public void DeleteFile(string fileName)
            {
                if (ReadOnly)
                    AccessDenied();
                else
                    FileSystem.DeleteFile(OuterToInner(fileName));
            }

            public void DeleteDirectory(string folderName)
            {
                if (ReadOnly)
                    AccessDenied();
                else
                    FileSystem.DeleteDirectory(OuterToInner(folderName));
            }

            public Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
            {
                if (ReadOnly)
                {
                    // Any write access, or a mode that creates or truncates, is refused because it
                    // could overwrite the file.
                    if (access != FileAccess.Read || mode == FileMode.Create || 
                        mode == FileMode.CreateNew || mode == FileMode.Truncate)
                    {
                        AccessDenied(); //Могут привести к перезаписи файла
                        return null;
                    }
                    else
                    {
                        // GetInfo receives the DummyDrive name, since it maps the name itself.
                        // OpenOrCreate is refused only when the file is missing, because then it
                        // would create one.
                        if (GetInfo(fileName) == null)
                        {
                            if (mode == FileMode.OpenOrCreate)
                            {
                                AccessDenied(); //Файл уже должен существовать
                                return null;
                            }
                        }
                    }
                    return FileSystem.OpenFile(OuterToInner(fileName), mode, access, share);
                }
                else
                    return FileSystem.OpenFile(OuterToInner(fileName), mode, access, share);
            }
            #endregion

            #region Члены IRawFileSystem

            public string GetBaseFileName(string fileName, out IRawFileSystem container)
            {
                return FileSystem.GetBaseFileName(OuterToInner(fileName), out container);
            }

            #endregion
        }

        private class MergeMountItem : MountItem
        {
            public MergeMountItem() //Дополняет внешнюю файловую систему недостающими файлами
            {
            }
        }

        private class CheckPointMountItem : MountItem //Поддерживает контрольные точки
        {
        }

        /// <summary>
        /// Clear hides List.Clear so each layer releases its file system first; this only applies
        /// when called through a MountItems reference.
        /// </summary>
        private class MountItems : List<MountItem>
        {
            public new void Clear()
            {
                foreach (MountItem item in this)
                    item.Close();
                base.Clear();
            }
        }

        /// <summary>
        /// A mount rooted at Root that holds an ordered list of layers, each taking DummyDrive
        /// paths. Lookups and listings consult every layer, while creates, deletes and opens are
        /// sent to one chosen layer.
        /// </summary>
        private class MountPoint : IRawFileSystem, MountFileSystem.IMountPoint
        {
            #region Fields

            /// <summary>
            /// Set by MountPoints.Add in normalized form ending with a backslash; comparisons
            /// against it ignore case.
            /// </summary>
            public string Root;

            /// <summary>
            /// Created on the first Add and set back to null by Close, so an emptied mount answers
            /// as having no layers.
            /// </summary>
            private MountItems _items;

            #endregion

            #region Methods

            /// <summary>
            /// A null file system is ignored. Layers are appended, so on ties in GetInfo and
            /// CreateList the earlier layer's entry stays.
            /// </summary>
            public void Add(IFileSystem fileSystem, string root, FileSystemMode mode, FileSystemAccess access)
            {
                if (fileSystem == null)
                    return;

                if (_items == null)
                    _items = new MountItems();
                MountItem item = null;
                switch (mode)
                {
                    case FileSystemMode.Merge:
                        item = new MergeMountItem();
                        break;
                    case FileSystemMode.CheckPoint:
                        item = new CheckPointMountItem();
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // The setter takes the layer's reference; only Read makes the layer read-only.
                item.FileSystem = fileSystem;
                item.ReadOnly = (access == FileSystemAccess.Read);
                item.Path = root;
                _items.Add(item);
            }

            /// <summary>
            /// Same as Close: the layers release their file systems and the list is dropped, and a
            /// later Add starts a new list.
            /// </summary>
            public void Clear()
            {
                Close();
            }

            #endregion

            #region IMountPoint Members

            public virtual void Open()
            {
                if (_items != null)
                    foreach (MountItem item in _items)
                        item.Open();
            }

            public void Close()
            {
                if (_items != null)
                {
                    _items.Clear();
                    _items = null;
                }
            }

            public virtual string OuterToInner(string path)
            {
                //Возвращает внутренний путь к файлу, если он входит в эту точку монтирования; иначе InvalidPath
                bool retVal = false;
                string s = null;
                if (string.Compare(path + "\\", Root, true) == 0) //path  - каталог, расположенный выше точки монтирования
                {
                    // The mount folder named without its trailing backslash, such as "C:\a" for
                    // root "C:\a\", maps to the bare "A:\".
                    retVal = true;
                    s = "";
                }
                else
                    if (path.Length >= Root.Length && string.Compare(path.Substring(0, Root.Length), Root, true) == 0)
                    {
                        retVal = true;
                        s = path.Remove(0, Root.Length);
                    }
                if (retVal)
                    return DummyDrive + s;
                return InvalidPath;
            }

            /// <summary>
            /// Expects a DummyDrive path: "A:\x" with Root "C:\a\" gives "C:\a\x", and a path
            /// shorter than three characters makes Substring throw.
            /// </summary>
            public virtual string InnerToOuter(string path)
            {
                return Root + path.Substring(DummyDrive.Length);
            }

            #region Функции-обертки для внутренних файловых систем

            public virtual Entries CreateList(string folder)
            {
                //Выполняет слияние списков файлов, полученных из каждой внутренней файловой системы, если
                //включен режим слияния для каждой из них

                NameComparer comparer = new NameComparer();

                //Создание каталога выше точки монтирования
                Entries result = new Entries();
                // The up-folder entry keeps the inner folder path it was given, and
                // MountFileSystem maps it back to the outer form afterwards.
                Entry dirAbove = new Entry();
                dirAbove.Kind = EntryKind.UpFolder;
                dirAbove.Path = folder;
                result.Add(dirAbove);

                if (_items != null)
                    foreach (MountItem item in _items)
                    {
                        Entries info = item.CreateList(folder);
                        foreach (Entry entry in info)
                        {
                            if (entry.Kind == EntryKind.UpFolder)
                                continue; //Этот каталог будет только в корне
                            // The owning layer is stored in the entry so that later calls on it
                            // can be sent back to that layer.
                            entry.InternalHandle = item;
                            // Each insertion at the complement of BinarySearch's result keeps
                            // entries in NameComparer order, so a same-named entry from a later
                            // layer is found.
                            int oldEntryIndex = result.BinarySearch(entry, comparer);
                            if (oldEntryIndex < 0)
                                result.Insert(~oldEntryIndex, entry);
                            else
                            {
                                //Сравнить даты
                                int cmp = Tools.DateCompare(result[oldEntryIndex], entry);
                                // A later layer's entry replaces an earlier one only when
                                // Tools.DateCompare of old against new is positive, and the
                                // replaced entry is disposed.
                                if (cmp>0)
                                {
                                    Entry deletedEntry = result[oldEntryIndex];

                                    result[oldEntryIndex] = entry;
                                    deletedEntry.Dispose();
                                    deletedEntry = null;
                                }
                            }
                        }
                    }

                return result;
            }

            public virtual Entry GetInfo(string entryName)
            {
                //Обрабатывает запрос к каждой внутренней файловой системе и возвращает файл с максимальной датой модификации
                //(что равносильно поиску только в одном слое)
                if (_items == null)
                    return null;
                Entry result = null;
                foreach (MountItem item in _items)
                {
                    Entry info = item.GetInfo(entryName);
                    if (info != null)
                        {
                            // Tagging the entry with its layer lets DeleteFile, DeleteDirectory,
                            // OpenFile and GetBaseFileName send the call to that layer.
                            info.InternalHandle = item;
                            if (result == null)
                                result = info;
                            else
                                if (Tools.DateCompare(info, result) < 0)
                                    result = info;
                        }
                }
                return result;
            }

            private Entry GetWritableParentInfo(string entryName)
            {
                //Возвращает каталог по имени дочернего для него файла или папки
                string path, name;
                // Tools.Split separates the parent path from the last name, and the parent goes
                // through Tools.FolderNameToFileName before the lookup.
                Tools.Split(entryName, out path, out name);
                return GetWritableInfo(Tools.FolderNameToFileName(path));
            }

            /// <summary>
            /// Returns, tagged with its layer, the entry from the first writable layer in list
            /// order that knows the name; it returns null when no writable layer knows it or the
            /// mount has no layers.
            /// </summary>
            public virtual Entry GetWritableInfo(string entryName)
            {
                if (_items == null)
                    return null;
                Entry result = null;
                Entry info;
                foreach (MountItem item in _items)
                    if (!item.ReadOnly)
                    {
                        info = item.GetInfo(entryName);
                        if (info != null)
                        {
                            info.InternalHandle = item;
                            if (result == null)
                            {
                                result = info;
                                break;
                            }
                            else
                                if (Tools.DateCompare(info, result) < 0)
                                    result = info;
                        }
                    }
                return result;
            }

            /// <summary>
            /// The new folder is made in the first writable layer that has its parent as a folder;
            /// if no such layer exists, DirectoryNotFoundException is thrown.
            /// </summary>
            public virtual void CreateDirectory(string folderName)
            {
                Entry dir = GetWritableParentInfo(folderName);
                if (dir == null || dir.Kind != EntryKind.Folder)
                    throw new DirectoryNotFoundException();
                ((MountItem)dir.InternalHandle).CreateDirectory(folderName);
            }

            /// <summary>
            /// The layer comes from GetInfo, which also considers read-only layers; such a layer
            /// then throws NotSupportedException.
            /// </summary>
            public virtual void DeleteFile(string fileName)
            {
                Entry file = GetInfo(fileName);
                if (file == null || file.Kind != EntryKind.File)
                    throw new FileNotFoundException();
                ((MountItem)file.InternalHandle).DeleteFile(fileName);
            }

            public virtual void DeleteDirectory(string folderName)
            {
                Entry folder = GetInfo(folderName);
                if (folder == null || folder.Kind != EntryKind.Folder)
                    throw new DirectoryNotFoundException();
                ((MountItem)folder.InternalHandle).DeleteDirectory(folderName);
            }

            /// <summary>
            /// An existing file opens in the layer GetInfo picks, which applies its read-only rules
            /// if it has them. Otherwise the call goes to the first writable layer holding the
            /// parent folder, so new files are created there. With no such parent,
            /// NotImplementedException is thrown.
            /// </summary>
            public virtual Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
            {
                Entry entry;
                //Файл или каталог должен существовать
                entry = GetInfo(fileName);
                if (entry == null || entry.Kind != EntryKind.File) //Если открываем каталог
                {
                    Entry parenfFolder = GetWritableParentInfo(fileName);
                    if (parenfFolder == null || parenfFolder.Kind != EntryKind.Folder)
                        throw new NotImplementedException();
                    return ((MountItem)parenfFolder.InternalHandle).OpenFile(fileName, mode, access, share);
                }
                return ((MountItem)entry.InternalHandle).OpenFile(fileName, mode, access, share);
            }

            #endregion

            #endregion

            #region IRawFileSystem Members

            /// <summary>
            /// Resolves through the layer GetInfo selects, passing the DummyDrive name on to it.
            /// </summary>
            public virtual string GetBaseFileName(string fileName, out IRawFileSystem container)
            {
                Entry entry = GetInfo(fileName);
                if (entry == null)
                {
                    container = null;
                    return null;
                }
                return ((MountItem)entry.InternalHandle).GetBaseFileName(fileName, out container);
            }

            #endregion
            /// <summary>
            /// Orders entries by Tools.NameCompare for the BinarySearch in CreateList.
            /// </summary>
            private class NameComparer : System.Collections.Generic.Comparer<Entry>
            {
                public override int Compare(Entry x, Entry y)
                {
                    return Tools.NameCompare(x, y);
                }
            }
        }

        /// <summary>
        /// The fallback mount for paths outside every mount: paths pass through untouched, and each
        /// call goes to one counted file system instead of a list of layers.
        /// </summary>
        private class RootMountPoint : MountPoint
        {
            #region Fields

            private IFileSystem _fileSystem;

            #endregion

            #region Methods

            public override string OuterToInner(string path)
            {
                return path;
            }

            public override string InnerToOuter(string path)
            {
                return path;
            }

            /// <summary>
            /// The same counted swap as MountItem.FileSystem; assigning null releases the base file
            /// system.
            /// </summary>
            public IFileSystem FileSystem
            {
                get { return _fileSystem; }
                set
                {
                    if (value != _fileSystem)
                    {
                        if (_fileSystem != null)
                            _fileSystem.Release();
                        _fileSystem = value;
                        if (_fileSystem != null)
                            _fileSystem.AddRef();
                    }
                }
            }


            public override void Open()
            {
                if (_fileSystem != null)
                    _fileSystem.Open();
            }

            #region Обертки

            public override Entries CreateList(string folder)
            {
                return FileSystem.CreateList(folder);
            }

            public override Entry GetInfo(string entryName)
            {
                return FileSystem.GetInfo(entryName);
            }

            public override void CreateDirectory(string folderName)
            {
                FileSystem.CreateDirectory(folderName);
            }

            public override void DeleteFile(string fileName)
            {
                FileSystem.DeleteFile(fileName);
            }

            public override void DeleteDirectory(string folderName)
            {
                FileSystem.DeleteDirectory(folderName);
            }

            public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
            {
                return FileSystem.OpenFile(fileName, mode, access, share);
            }

            public override string GetBaseFileName(string fileName, out IRawFileSystem container)
            {
                return FileSystem.GetBaseFileName(fileName, out container);
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// The list of mounts, re-sorted by nesting depth after every Add.
        /// </summary>
        private class MountPoints : List<MountPoint>
        {
            #region Methods

            private class Comparer : Comparer<MountPoint>
            {
                private static int CountOfPathComponents(string path)
                {
                    int result = 0;
                    foreach (char ch in path)
                        if (ch == '\\')
                            result++;
                    return result;
                }

                /// <summary>
                /// Deeper roots sort first: "C:\a\b\" has three backslashes and comes before
                /// "C:\a\" with two.
                /// </summary>
                public override int Compare(MountPoint x, MountPoint y)
                {
                    return -(CountOfPathComponents(x.Root) - CountOfPathComponents(y.Root));
                }
            }

            /// <summary>
            /// Null or empty becomes "", and anything else gains a trailing backslash if it lacks
            /// one, so "C:\a" and "C:\a\" name the same mount.
            /// </summary>
            private static string Normalized(string mountPoint)
            {
                if (string.IsNullOrEmpty(mountPoint))
                    return "";
                if (!mountPoint.EndsWith("\\"))
                    mountPoint += "\\";
                return mountPoint;
            }

            public MountPoint Find(string mountPoint)
            {
                //Возвращает точку монтирования по пути
                if (string.IsNullOrEmpty(mountPoint))
                    return null;
                mountPoint = Normalized(mountPoint);
                foreach (MountPoint item in this)
                    if (string.Compare(item.Root, mountPoint, true) == 0)
                        return item;
                return null;
            }

            /// <summary>
            /// Adds without checking for an existing root; MountFileSystem.Add calls Find first.
            /// </summary>
            public MountPoint Add(string mountPoint)
            {
                MountPoint mp = new MountPoint();
                mp.Root = Normalized(mountPoint);
                base.Add(mp);

                //Отсортировать точки монтирования так, чтобы более глубоко вложенные были в начале
                Sort(new Comparer());
                return mp;
            }

            /// <summary>
            /// Hides List.Clear so each mount releases its layers before the list is emptied.
            /// </summary>
            public new void Clear()
            {
                foreach (MountPoint item in this)
                    item.Close();
                base.Clear();
            }

            public void Open()
            {
                foreach (MountPoint item in this)
                    item.Open();
            }

            #endregion
        }

        #endregion
    }
}
