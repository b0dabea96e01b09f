/*
 * Base for file systems whose folders live in a name tree and whose files live in a leaf map; an
 * outer path such as "M:\a\b" is stored as the inner "/a/b". Open builds both structures once: it
 * creates the folder tree and an empty file map, lets the subclass fill them in BuildIndexes, then
 * prepares the map. The Folders and Files properties call Open first, so any access opens lazily.
 * Subclasses supply files through AddFilesToList, GetFileInfo and the protected OpenFile, while
 * listing, lookup and the public OpenFile stay sealed here.
 */
using System;
using System.IO;

using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// Файловая система, реализованная на дереве имен.
    /// Задача корневых классов - реализовать вход/выход пользователя,
    /// которые находятся в этом файле.
    /// Задача дочерних классов - определить специфику файловой системы, например,
    /// разграничить файлы и папки, обработать имена файлов. В этом файле
    /// обрабатываются только имена папок.
    /// </summary>
    public abstract class TreeMappedFileSystem : FileSystemBase
    {
        #region Constants

        /// <summary>
        /// Every inner path starts with this slash; OuterToInner and InnerToOuter swap it with the
        /// drive prefix.
        /// </summary>
        protected const string _innerRoot = "/";

        #endregion

        #region Constructors

        public TreeMappedFileSystem(char drive)
        {
            // Drive 'm' becomes "M:\", and the Drive property returns its first character.
            _drive = drive.ToString().ToUpper() + @":\";
        }

        #endregion

        #region Fields

        private string _drive;
        private NameTree _folders;
        private NameTreeLeafMap _files;
        /// <summary>
        /// Open sets this before building, so the Folders and Files accesses made during
        /// BuildIndexes and Prepare return at once instead of reentering Open.
        /// </summary>
        private bool _opened;

        #endregion

        #region Properties

        protected char Drive
        {
            get
            {
                return _drive[0];
            }
        }

        protected void InitializeFolders()
        {
            _folders = new NameTreeRoot();
            _folders.PathSeparator = '/';
        }

        /// <summary>
        /// Replaces the file map; Open calls it with capacity 0 and no name provider, and a
        /// subclass can call it again from BuildIndexes.
        /// </summary>
        protected void InitializeFiles(int capacity, NameTreeLeafMap.NameProvider nameProvider)
        {
            _files = new NameTreeLeafMap(capacity);
            _files.GetName = nameProvider;
        }

        #endregion

        #region Methods

        public sealed override void Open()
        {
            if (_opened)
                return;
            _opened = true;

            InitializeFolders();
            InitializeFiles(0, null);
            BuildIndexes();
            // Prepare runs after BuildIndexes, once the subclass has added its files.
            Files.Prepare();
        }

        protected void RegisterFolder(string folder)
        {
            // Takes an outer folder path: "M:\a\b\" becomes "/a/b/", the trailing slash is dropped
            // and "/a/b" is added. The drive root becomes empty and is not added.
            folder = OuterToInner(folder);
            if (folder.EndsWith("/"))
                folder = folder.Substring(0, folder.Length - 1);
            if (!string.IsNullOrEmpty(folder))
                Folders.Add(folder);
        }

        private static string CleanZipName(string name)
        {
            if (name.StartsWith("/"))
                return name.Substring(1);
            return name;
        }

        protected virtual void AddFilesToList(NameTree rootTree, Entries result)
        {
        }

        protected virtual Entry GetFileInfo(string innerName, int fileIndex)
        {
            return null;
        }

        protected virtual void BuildIndexes()
        {
        }

        /// <summary>
        /// Opens the file that a GetInfo entry describes; it is reached through the sealed public
        /// OpenFile.
        /// </summary>
        protected virtual Stream OpenFile(Entry info, FileMode mode, 
            FileAccess access, FileShare share)
        {
            throw new NotImplementedException();
        }

        public long FileCount
        {
            // Reading the count first opens the file system if needed.
            get { return Files.Count; }
        }

        #region Member protection

        protected NameTree Folders
        {
            get
            {
                // Reading this first calls Open, so the tree is built on first use.
                Open();
                return _folders;
            }
        }

        protected NameTreeLeafMap Files
        {
            get
            {
                Open();
                return _files;
            }
        }

        #endregion

        protected override void Close()
        {
            base.Close();
            _folders = null;
            // Both structures are dropped after the base close.
            _files = null;
        }

        #endregion

        #region IFileSystem Members

        /// <summary>
        /// Drive-level listing: a single folder entry named by the drive prefix.
        /// </summary>
        private Entries CreateList()
        {
            Entries result = new Entries();
            Entry drive = new Entry();
            drive.Kind = EntryKind.Folder;
            drive.Name = _drive;
            result.Add(drive);
            return result;
        }

        protected string OuterToInner(string path)
        {
            // Cuts as many characters as the drive prefix has, without checking the letter, and
            // turns backslashes into slashes: "M:\a\b" becomes "/a/b".
            return _innerRoot + path.Substring(_drive.Length).Replace("\\", "/");
        }

        protected string InnerToOuter(string path)
        {
            // The reverse mapping: "/a/b/" becomes "M:\a\b\".
            return _drive + path.Substring(_innerRoot.Length).Replace("/", "\\");
        }

        public sealed override Entries CreateList(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return CreateList();
            
            folder = OuterToInner(folder);
            // The folder gets a trailing slash so the up-folder path and child names can be built
            // by concatenation. The slash is cut again for the tree lookup, so the drive root
            // looks up the empty string.
            if (!folder.EndsWith("/"))
                folder += "/";
            Entries result = new Entries();
            Entry upFolder = new Entry();
            upFolder.Kind = EntryKind.UpFolder;
            // The up-folder entry's path is the listed folder in outer form, ending with a
            // backslash.
            upFolder.Path = InnerToOuter(folder);
            result.Add(upFolder);
            NameTree tree = Folders.Find(folder.Substring(0, folder.Length - 1));
            // A folder missing from the tree still yields a list holding just the up-folder entry.
            if (tree == null)
                return result;
            // Child folder entries are built from the tree's names without a further existence
            // check, and the subclass appends files after them.
            foreach (string name in tree.GetNames())
                result.Add(GetFolderInfo(folder + name, false));
            AddFilesToList(tree, result);
            return result;
        }

        /// <summary>
        /// Returns the parent part with its trailing backslash: "M:\a\b\" and "M:\a\b" both give
        /// "M:\a\". A drive root, an empty name or a name without a backslash gives "".
        /// </summary>
        protected static string GetPath(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return "";
            if (fullName.EndsWith(@":\"))
                return "";
            if (fullName.EndsWith(@"\"))
                fullName = fullName.Substring(0, fullName.Length - 1);
            int delimiterPos = fullName.LastIndexOf(@"\");
            if (delimiterPos < 0)
                return "";
            return fullName.Substring(0, delimiterPos + 1);
        }

        /// <summary>
        /// With checkIfExists false, the entry is made even for a name not in the tree; FullName is
        /// set in outer form.
        /// </summary>
        private Entry GetFolderInfo(string innerFolderName, bool checkIfExists)
        {
            if (checkIfExists && Folders.Find(innerFolderName) == null)
                return null;
            Entry entry = new Entry();
            entry.Kind = EntryKind.Folder;
            entry.FullName = InnerToOuter(innerFolderName);
            return entry;
        }

        /// <summary>
        /// A name that ends with a slash after mapping is looked up only as a folder. Otherwise a
        /// folder is tried first, then the part after the last slash is searched as a file under
        /// the parent folder's tree node. For example, "M:\a\f.txt" searches "f.txt" under "/a",
        /// and the subclass builds the Entry from the found index.
        /// </summary>
        public sealed override Entry GetInfo(string entryName)
        {
            if (string.IsNullOrEmpty(entryName))
                return null; //Каталог "над" корнем
            entryName = OuterToInner(entryName);
            if (entryName.EndsWith("/"))
                return GetFolderInfo(entryName, true);

            Entry entry = GetFolderInfo(entryName, true);
            if (entry == null)
            {
                int slash = entryName.LastIndexOf("/");
                if (slash < 0)
                    return null;
                int fileIndex;
                if (Files.Find(Folders.Find(entryName.Substring(0, slash)), entryName.Substring(slash + 1), out fileIndex))
                    return GetFileInfo(entryName, fileIndex);
                return null;
            }
            return entry;
        }

        public sealed override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            // Only file entries that carry an InternalHandle from the subclass can be opened;
            // folders and unknown names raise FileNotFoundException.
            Entry entry = GetInfo(fileName);
            if (entry == null || entry.InternalHandle == null || entry.Kind != EntryKind.File)
                throw new FileNotFoundException();
            return OpenFile(entry, mode, access, share);
        }
        #endregion
    }
}
