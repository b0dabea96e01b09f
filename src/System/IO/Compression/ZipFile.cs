/*
 * Keeps a zip archive as an editable working folder. Opening extracts every entry into a fresh
 * temporary folder, and callers work with the files there. Disposing rebuilds the archive from
 * that folder unless it is read-only, then deletes the folder. Static Create and Extract methods
 * convert between archives and folders, or caller-supplied IFileFeeder and IFileWriter objects, in
 * one call; both run through InternalCreate and InternalExtract with optional progress reporting.
 * Entry names that differ only in letter case get generated working-folder names in a
 * per-directory table (pNames), and every conversion between archive names and working-folder
 * paths goes through CompressedNameToTemporaryName and TemporaryNameToCompressedName.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression {

    // Zip: File handler
    // Purposes:
    // - Create: create an archive based on the files of a given folder.
    // - Extract: extract an archive to a given folder.
    // - Open: expose an archive content as a folder.
    public class ZipFile : ICompressedFile, IDisposable {
        /// <summary>
        /// Returns true only when the file opens for reading and its first four bytes are the zip
        /// local file header signature. A file shorter than four bytes gets -1 from ReadByte and
        /// fails the test. Any exception from opening or reading is swallowed, so the result is
        /// false.
        /// </summary>
        public static bool IsValid(string fileName) {
            try {
                Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                try {
                    try {
                        int p, k, i, g;
                        p = stream.ReadByte();
                        k = stream.ReadByte();
                        i = stream.ReadByte();
                        g = stream.ReadByte();
                        if (p == 0x50 && k == 0x4B && i == 0x03 && g == 0x04) {
                            // Begins with a local file header
                            return true;
                        }
                    } finally {
                        stream.Close();
                    }
                } catch (Exception ) {
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Prefix of every generated working-folder name: AddDuplicate builds names like "_$1.txt".
        /// CreateFile uses the prefix to tell a name that is already remapped.
        /// </summary>
        private const string TemporaryPrefix = "_$";

        /// <summary>
        /// Registers compressedName as a case-only duplicate in its directory's table, creating the
        /// name table on first use; from then on CompressedNameToTemporaryName returns a generated
        /// name for it. Registering the same name twice adds two entries, and lookups return the
        /// first.
        /// </summary>
        internal void AddDuplicateFile(string compressedName) {
            if (pNames == null) {
                pNames = new Names();
            }
            DirectoryNames d = pNames.GetDirectory(compressedName, true);
            d.AddDuplicate(compressedName);
        }

        /// <summary>
        /// Creates an empty file in the working folder for a new archive entry and returns its full
        /// path. A name not already remapped is first checked against the files in its target
        /// directory. If one of them has the same archive name without extension, ignoring case,
        /// but not exactly the same, the new name is registered as a duplicate. For example, adding
        /// "Docs\Readme.txt" next to an existing "Docs\README.md", as the first duplicate in Docs,
        /// maps it to Docs\_$1.txt so both files survive. Missing directories are created, and an
        /// existing file at the returned path is truncated.
        /// </summary>
        public string CreateFile(string compressedName) {
            string fileName = CompressedNameToTemporaryName(compressedName);
            if (!System.IO.Path.GetFileName(fileName).StartsWith(TemporaryPrefix)) {
                string nameWithoutExtension = Path.GetFileNameWithoutExtension(compressedName);
                string directory = Path.GetDirectoryName(fileName);
                if (Directory.Exists(directory)) {
                    string[] temporaryFiles = Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string temporaryFile in temporaryFiles) {
                        // Each existing file is converted back to its archive name, so earlier
                        // remapped files are compared by their original names and not by their
                        // "_$" names.
                        string s = Path.GetFileNameWithoutExtension(TemporaryNameToCompressedName(temporaryFile));
                        if (string.Compare(nameWithoutExtension, s, true) == 0) {
                            if (nameWithoutExtension != s) {
                                AddDuplicateFile(compressedName);
                                fileName = CompressedNameToTemporaryName(compressedName);
                                break;
                            }
                        }
                    }
                }
            }
            string d = System.IO.Path.GetDirectoryName(fileName);
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.Create(fileName).Dispose();
            return fileName;
        }

        /// <summary>
        /// Progress sink used for extraction during Open and for InternalCreate when the archive is
        /// rebuilt on disposal; null when a constructor without an observer is used.
        /// </summary>
        private System.Threading.IProgress _observer;

        public System.Threading.IProgress Observer {
            get {
                return _observer;
            }
        }

        /// <summary>
        /// OpenOrCreate with read-write access means a missing or unreadable archive gives an empty
        /// working folder instead of an error, and the archive is written on disposal.
        /// </summary>
        public ZipFile(System.Threading.IProgress observer, string ArchiveFile) {
            _observer = observer;
            Open(ArchiveFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public ZipFile(System.Threading.IProgress observer, string ArchiveFile, FileMode mode, FileAccess access) {
            _observer = observer;
            Open(ArchiveFile, mode, access);
        }

        /// <summary>
        /// Used by Attach and the static Extract, which set the fields directly instead of
        /// extracting into a temporary folder.
        /// </summary>
        private ZipFile() {
        }

        /// <summary>
        /// Wraps an existing folder as the working folder of ArchiveFile without extracting
        /// anything. ReadOnly starts false, so disposing the result writes the archive from that
        /// folder and then deletes the folder, unless ReadOnly is set or Detach is called first.
        /// </summary>
        public static ZipFile Attach(System.Threading.IProgress observer, string ArchiveFile, string folder) {
            ZipFile result = new ZipFile();
            result.pFolder = folder;
            result.pArchiveFile = ArchiveFile;
            result._observer = observer;
            return result;
        }

        public ZipFile(string ArchiveFile) {
            Open(ArchiveFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public ZipFile(string ArchiveFile, FileMode mode, FileAccess access) {
            Open(ArchiveFile, mode, access);
        }

        /// <summary>
        /// Archive path that Close rebuilds; set by Open and Attach.
        /// </summary>
        private string pArchiveFile;

        /// <summary>
        /// Working folder holding the extracted entries. It is null after Detach or Close, and
        /// Dispose checks it to decide whether anything is left to write or delete.
        /// </summary>
        private string pFolder;
        public string Folder {
            get {
                return pFolder;
            }
        }

        private bool pReadOnly;
        /// <summary>
        /// When true, Close deletes the working folder without rewriting the archive. Open sets it
        /// from the access mode, and Detach and finalization force it on.
        /// </summary>
        public bool ReadOnly {
            get {
                return pReadOnly;
            }
            set {
                pReadOnly = value;
            }
        }

        /// <summary>
        /// Extracts through a FolderWriter bound to this instance, so case-only duplicate names are
        /// recorded in this instance's name table. Returns false if the archive can't be read or
        /// any entry fails.
        /// </summary>
        private bool Extract(string ArchiveFile, string Folder, System.Threading.IProgress observer) {
            return InternalExtract(ArchiveFile, new FolderWriter(this, Folder), observer);
        }

        /// <summary>
        /// Drops one leading "/" so absolute-looking entry names become relative to the target.
        /// </summary>
        private static string CleanZipName(string name) {
            if (name.StartsWith("/")) {
                return name.Substring(1);
            }
            return name;
        }

        /// <summary>
        /// Reads the archive entry by entry and hands each one to writer. Directory entries only
        /// create folders. File entries create their folder, are streamed through a 4 KB buffer
        /// into the writer's output stream, and then get the entry's timestamp. Progress is the
        /// position in the archive file, measured against its full length. Cancellation by the
        /// observer propagates as OperationCanceledException; every other failure, including a
        /// missing archive, returns false.
        /// </summary>
        private static bool InternalExtract(string ArchiveFile, IFileWriter writer, System.Threading.IProgress observer) {
            try {
                bool hasObserver = observer != null;
                Stream archiveStream = File.OpenRead(ArchiveFile);
                if (hasObserver) {
                    observer.Open(0, (ulong)archiveStream.Length);
                }
                try {
                    using (ZipInputStream s = new ZipInputStream(archiveStream)) {
                        ZipEntry theEntry;
                        while ((theEntry = s.GetNextEntry()) != null) {
                            // Archive names use "/"; converting to "\" lets the Path methods split
                            // them the same way as working-folder paths.
                            string encodedDirectoryName = CleanZipName(theEntry.Name).Replace("/", "\\");
                            string directoryName;
                            string fileName;
                            // A directory entry such as "a\b\" is passed whole to CreateDirectory.
                            // For a file "a\b\c.txt" the directory is "a\b" and the file name
                            // "c.txt".
                            if (theEntry.IsDirectory) {
                                directoryName = encodedDirectoryName;
                                fileName = null;
                            } else {
                                directoryName = Path.GetDirectoryName(encodedDirectoryName);
                                fileName = Path.GetFileName(encodedDirectoryName);
                            }
                            if (!string.IsNullOrEmpty(directoryName)) {
                                writer.CreateDirectory(directoryName);
                            }
                            if (!string.IsNullOrEmpty(fileName)) {
                                // A writer that returns false skips the entry's data. The output
                                // file name comes from the writer's own name mapping and can
                                // differ from the entry name.
                                if (writer.AddFile(encodedDirectoryName)) {
                                    string file = writer.CompressedNameToInternalName(encodedDirectoryName);
                                    // A negative size, the library's value for an unknown size, is
                                    // clamped to 0 before it presets the output length.
                                    using (Stream streamWriter = writer.GetOutputStream(file, Math.Max(theEntry.Size, 0))) {
                                        int bytesRead;
                                        var data = new byte[4096];
                                        while (true) {
                                            bytesRead = s.Read(data, 0, data.Length);
                                            if (bytesRead <= 0) {
                                                break;
                                            }
                                            streamWriter.Write(data, 0, bytesRead);
                                            if (hasObserver) {
                                                // Step receives the position in the compressed
                                                // archive stream, which stays within the length
                                                // given to Open; a false reply stops extraction.
                                                if (!observer.Step((ulong)(archiveStream.Position))) {
                                                    throw new OperationCanceledException();
                                                }
                                            }
                                        }
                                    }
                                    // Applied after the output stream is disposed, so the
                                    // timestamp lands on the finished file.
                                    writer.SetLastWriteTime(file, theEntry.DateTime);
                                }
                            }
                        }
                    }
                } finally {
                    if (hasObserver) {
                        observer.Close();
                    }
                }
                return true;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception) {
                return false;
            }
        }


        /// <summary>
        /// Points the instance at ArchiveFile and prepares an empty working folder: GetTempFileName
        /// creates a uniquely named file, which is deleted and replaced by a directory of the same
        /// name. Open and Append require a successful extraction and throw FileNotFoundException
        /// otherwise. OpenOrCreate ignores a failed extraction. Create, CreateNew and Truncate
        /// start empty, so the archive is replaced on disposal.
        /// </summary>
        public void Open(string ArchiveFile, FileMode mode, FileAccess access) {
            pArchiveFile = ArchiveFile;
            ReadOnly = (access == FileAccess.Read);
            pFolder = Path.GetTempFileName();
            File.Delete(pFolder);
            Directory.CreateDirectory(pFolder);
            switch (mode) {
            case FileMode.Open:
            case FileMode.Append:
                if (!Extract(pArchiveFile, pFolder, _observer)) {
                    throw new FileNotFoundException();
                }
                break;
            case FileMode.OpenOrCreate:
                Extract(pArchiveFile, pFolder, _observer);
                break;
            case FileMode.CreateNew:
            case FileMode.Create:
            case FileMode.Truncate:
                break;
            }
        }

        /// <summary>
        /// Maps an archive entry name to its full path in the working folder. Without a registered
        /// duplicate it is pFolder joined with the name. With one, the generated name is used:
        /// "Docs\Readme.txt" becomes pFolder\Docs\_$1.txt.
        /// </summary>
        public string CompressedNameToTemporaryName(string fileName) {
            if (pNames != null) {
                DirectoryNames dn = pNames.GetDirectory(fileName, false);
                if (dn != null) {
                    string subname = dn.CompressedNameToTemporaryName(fileName);
                    if (!string.IsNullOrEmpty(subname)) {
                        return Path.Combine(pFolder, subname);
                    }
                }
            }
            return Path.Combine(pFolder, fileName);
        }

        /// <summary>
        /// Reverse of CompressedNameToTemporaryName. It takes a full path, makes it relative to
        /// pFolder, and replaces a generated name with the archive name it stands for. With pFolder
        /// C:\w, C:\w\Docs\_$1.txt becomes "Docs\_$1.txt" and maps back to "Docs\Readme.txt". A
        /// path with no mapping is returned as the relative path.
        /// </summary>
        public string TemporaryNameToCompressedName(string fileName) {
            string temporaryName = PathBuilder.GetRelativePath(pFolder, fileName);
            if (pNames != null) {
                DirectoryNames dn = pNames.GetDirectory(temporaryName, false);
                if (dn != null) {
                    string subname = dn.TemporaryNameToCompressedName(temporaryName);
                    if (!string.IsNullOrEmpty(subname)) {
                        return subname;
                    }
                }
            }
            return temporaryName;
        }

        /// <summary>
        /// File name split into name without extension, extension (never null for a non-null name)
        /// and directory, the parts the duplicate tables compare.
        /// </summary>
        private struct NameBuffer {
            public string Name;
            public string Extension;
            public string Directory;

            public NameBuffer(string fileName) {
                Name = Path.GetFileNameWithoutExtension(fileName);
                Extension = Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(Extension)) {
                    Extension = string.Empty;
                }
                Directory = Path.GetDirectoryName(fileName);
            }
        }


        /// <summary>
        /// Pairs the archive name of a duplicate with its generated working-folder name.
        /// </summary>
        private struct DirectoryName {
            public NameBuffer CompressedName;
            public NameBuffer TemporaryName;
        }

        /// <summary>
        /// Duplicate table for one directory. Lookups compare only the name without extension,
        /// case-sensitively, and return the first match. The extension of the result comes from the
        /// name being looked up, not from the stored one. A name with no entry yields null, which
        /// callers treat as unmapped.
        /// </summary>
        private class DirectoryNames : System.Collections.Generic.List<DirectoryName> {
            /// <summary>
            /// Numbers generated names within this directory starting at 1, so each duplicate gets
            /// a distinct name.
            /// </summary>
            private int pUniqueCounter;

            // Adds a duplicate file. The new file will be named automatically and hold a reference to the original name.
            public void AddDuplicate(string compressedName) {
                NameBuffer buffer = new NameBuffer(compressedName);
                DirectoryName dn;
                dn.CompressedName = buffer;
                pUniqueCounter++;
                // For "Docs\Readme.txt" as the third duplicate here, the generated name is
                // "_$3.txt" with no directory part; mapping takes the directory from the archive
                // name.
                dn.TemporaryName = new NameBuffer(string.Format("{0}{1}{2}", TemporaryPrefix, pUniqueCounter, buffer.Extension));
                Add(dn);
            }

            public string CompressedNameToTemporaryName(string fileName) {
                NameBuffer wanted = new NameBuffer(fileName);
                foreach (DirectoryName dn in this) {
                    if (dn.CompressedName.Name == wanted.Name) {
                        // Uses the stored archive name's directory, not the caller's spelling of
                        // it, which may differ in case.
                        string result = Path.Combine(dn.CompressedName.Directory, dn.TemporaryName.Name + wanted.Extension);
                        return result;
                    }
                }
                return null;
            }

            public string TemporaryNameToCompressedName(string fileName) {
                NameBuffer wanted = new NameBuffer(fileName);
                foreach (DirectoryName dn in this) {
                    if (dn.TemporaryName.Name == wanted.Name) {
                        string result = Path.Combine(dn.CompressedName.Directory, dn.CompressedName.Name + wanted.Extension);
                        return result;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Maps a directory to its duplicate table, comparing directories case-insensitively by
        /// uppercasing: "Docs\a.txt" and "DOCS\b.txt" share the table keyed "DOCS".
        /// </summary>
        private class Names : System.Collections.Generic.Dictionary<string, DirectoryNames> {
            public DirectoryNames GetDirectory(string fileName, bool canCreate) {
                string directoryName = Path.GetDirectoryName(fileName).ToUpper();
                DirectoryNames result;
                if (TryGetValue(directoryName, out result)) {
                    return result;
                }
                if (canCreate) {
                    result = new DirectoryNames();
                    Add(directoryName, result);
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Created lazily by AddDuplicateFile. While it is null, both name conversions just join or
        /// relativize paths.
        /// </summary>
        private Names pNames = null;

        /// <summary>
        /// IFileWriter that writes extracted entries under a folder and uses the owning ZipFile's
        /// name table, so case-only duplicates get generated file names. _prefix is the folder with
        /// a trailing backslash. It serves as the containment root and is also cut from full paths
        /// to give folder-relative names.
        /// </summary>
        private class FolderWriter : IFileWriter {
            private string _folder;
            private string _prefix;
            private ZipFile _handle;

            public FolderWriter(ZipFile handle, string folder) {
                _handle = handle;
                _folder = folder;
                _prefix = folder;
                if (!_prefix.EndsWith("\\")) {
                    _prefix += "\\";
                }
            }

            /// <summary>
            /// Returns the full path of name under the folder and throws IOException when the
            /// result lies outside it; the folder itself is allowed. With folder C:\t, "a\b.txt"
            /// gives C:\t\a\b.txt. "..\x.txt" gives C:\x.txt and throws, which InternalExtract
            /// turns into a false result.
            /// </summary>
            private string ResolvePath(string name) {
                string root = Path.GetFullPath(_prefix);
                string path = Path.GetFullPath(Path.Combine(_folder, name));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(path + "\\", root, StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("Entry name resolves outside the target folder.");
                }
                return path;
            }

            public void CreateDirectory(string folder) {
                Directory.CreateDirectory(ResolvePath(folder));
            }

            /// <summary>
            /// Entry names seen so far in this extraction, used by AddFile's duplicate checks.
            /// </summary>
            private System.Collections.Generic.List<string> _compressedNames = new System.Collections.Generic.List<string>();

            /// <summary>
            /// A name not yet seen in this run that differs only in case from an earlier entry is
            /// registered as a duplicate, so it gets a generated name instead of overwriting that
            /// entry's file. A file already in the folder is overwritten. A repeated identical
            /// name is not registered again and writes to the same file. Every entry is accepted.
            /// </summary>
            public bool AddFile(string compressedName) {
                bool duplicate = _compressedNames.Contains(compressedName);
                // The exact-match test comes first so that a repeated identical name is not caught
                // by the case-insensitive search against itself.
                if (!duplicate && _compressedNames.Exists(name => string.Equals(name, compressedName, StringComparison.OrdinalIgnoreCase))) {
                    _handle.AddDuplicateFile(compressedName);
                }
                if (!duplicate) {
                    _compressedNames.Add(compressedName);
                }
                return true;
            }

            /// <summary>
            /// Creates or truncates the target file, presets its length to the expected entry size,
            /// and positions it at the start for writing.
            /// </summary>
            public IO.Stream GetOutputStream(string file, long length) {
                Stream result = File.Create(ResolvePath(file));
                result.SetLength(length);
                result.Position = 0;
                return result;
            }

            /// <summary>
            /// Strips the folder prefix from the mapped full path, which assumes the owning
            /// ZipFile's pFolder is the folder this writer was created for.
            /// </summary>
            public string CompressedNameToInternalName(string compressedName) {
                return _handle.CompressedNameToTemporaryName(compressedName).Substring(_prefix.Length);
            }

            public void SetLastWriteTime(string file, DateTime stamp) {
                File.SetLastWriteTime(ResolvePath(file), stamp);
            }


        }

        #region File feeders

        /// <summary>
        /// IFileFeeder over the files of a folder. Names handed to InternalCreate are relative to
        /// the folder, and each file access rebuilds the full path by prefixing it. Files are never
        /// split into chunks.
        /// </summary>
        private class FolderFeeder : IFileFeeder {
            private string _folder;
            private string _prefix;
            private string[] _files;

            public FolderFeeder(string folder) {
                Initialize(folder, null);
            }

            public FolderFeeder(string folder, string[] files) {
                Initialize(folder, files);
            }

            /// <summary>
            /// Made absolute so that InnerToOuter's stripping lines up with the paths
            /// Directory.GetFiles returns for this folder.
            /// </summary>
            private void Initialize(string folder, string[] files) {
                _folder = Path.GetFullPath(folder);
                _prefix = _folder;
                if (!_prefix.EndsWith("\\")) {
                    _prefix += "\\";
                }
                _files = files;
            }

            /// <summary>
            /// Assumes fileName begins with _prefix: "C:\src\a\b.txt" with prefix "C:\src\" becomes
            /// "a\b.txt".
            /// </summary>
            protected string InnerToOuter(string fileName) {
                return fileName.Substring(_prefix.Length);
            }

            protected string OuterToInner(string fileName) {
                return _prefix + fileName;
            }

            /// <summary>
            /// Without an explicit list, every file under the folder, subfolders included, is
            /// listed once and cached. A supplied list is returned as given and must hold
            /// folder-relative names.
            /// </summary>
            public string[] GetFiles() {
                if (_files == null) {
                    string[] filesNoExtension = Directory.GetFiles(_folder, "*.*", SearchOption.AllDirectories);
                    for (int i = 0; i < filesNoExtension.Length; i++) {
                        filesNoExtension[i] = InnerToOuter(filesNoExtension[i]);
                    }
                    _files = filesNoExtension;
                }
                return _files;
            }

            public DateTime GetLastWriteTime(string file) {
                return System.IO.File.GetLastWriteTime(OuterToInner(file));
            }

            public long GetLength(string file) {
                return new FileInfo(OuterToInner(file)).Length;
            }

            public Stream GetInputStream(string file) {
                return System.IO.File.OpenRead(OuterToInner(file));
            }

            public virtual string InternalNameToCompressedName(string file) {
                return file;
            }

            /// <summary>
            /// Zero keeps every file in a single entry, so GetChunkName is never reached for this
            /// feeder.
            /// </summary>
            public long GetChunkSize(string file) {
                return 0L;
            }

            public string GetChunkName(string file, long offset, long length) {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Feeds a ZipFile's working folder back into InternalCreate, turning generated duplicate
        /// names into their original archive names so the rebuilt archive keeps the names it was
        /// opened with.
        /// </summary>
        private class TemporaryFolderFeeder : FolderFeeder {
            private ZipFile _zip;

            public TemporaryFolderFeeder(ZipFile zip)
                : base(zip.Folder) {
                _zip = zip;
            }

            /// <summary>
            /// The name is made absolute first, because TemporaryNameToCompressedName relativizes a
            /// full path against the working folder.
            /// </summary>
            public override string InternalNameToCompressedName(string file) {
                return _zip.TemporaryNameToCompressedName(OuterToInner(file));
            }

        }
        #endregion

        /// <summary>
        /// Extracts straight into an existing folder. The temporary ZipFile uses targetFolder as
        /// its working folder so the writer's names resolve there. Detach in finally clears the
        /// folder and sets ReadOnly, so Dispose neither writes an archive nor deletes the extracted
        /// files. Any failed extraction surfaces as FileNotFoundException.
        /// </summary>
        public static void Extract(System.Threading.IProgress observer, string archiveFile, string targetFolder) {
            targetFolder = Path.GetFullPath(targetFolder);
            if (!Directory.Exists(targetFolder)) {
                throw new DirectoryNotFoundException();
            }
            ZipFile zipFile = new ZipFile();
            try {
                zipFile.pFolder = targetFolder;
                if (!zipFile.Extract(archiveFile, targetFolder, observer)) {
                    throw new FileNotFoundException();
                }
            } finally {
                zipFile.Detach();
                zipFile.Dispose();
            }
        }

        /// <summary>
        /// Uses a caller-supplied writer and no ZipFile instance, so case-only duplicate names are
        /// left to the writer.
        /// </summary>
        public static void Extract(System.Threading.IProgress observer, string archiveFile, IFileWriter writer) {
            if (!InternalExtract(archiveFile, writer, observer)) {
                throw new FileNotFoundException();
            }
        }

        public static void Extract(string archiveFile, IFileWriter writer) {
            Extract(null, archiveFile, writer);
        }

        public static void Extract(string archiveFile, string targetFolder) {
            Extract(null, archiveFile, targetFolder);
        }

        /// <summary>
        /// Every Create overload builds a fresh archive through InternalCreate. With sourceFiles,
        /// only those folder-relative files are added; without it, the whole folder tree is added.
        /// </summary>
        public static void Create(string archiveFile, string sourceFolder, string[] sourceFiles) {
            ZipFile.InternalCreate(archiveFile, new FolderFeeder(sourceFolder, sourceFiles), null);
        }

        public static void Create(System.Threading.IProgress observer, string archiveFile, string sourceFolder, string[] sourceFiles) {
            ZipFile.InternalCreate(archiveFile, new FolderFeeder(sourceFolder, sourceFiles), observer);
        }

        public static void Create(System.Threading.IProgress observer, string archiveFile, string sourceFolder) {
            ZipFile.InternalCreate(archiveFile, new FolderFeeder(sourceFolder), observer);
        }

        public static void Create(string archiveFile, string sourceFolder) {
            ZipFile.InternalCreate(archiveFile, new FolderFeeder(sourceFolder), null);
        }

        public static void Create(System.Threading.IProgress observer, string archiveFile, IFileFeeder feeder) {
            ZipFile.InternalCreate(archiveFile, feeder, observer);
        }

        public static void Create(string archiveFile, IFileFeeder feeder) {
            ZipFile.InternalCreate(archiveFile, feeder, null);
        }

        /// <summary>
        /// Writes every file the feeder lists into a new archive at archiveFile, replacing any
        /// existing file. Each file becomes one entry named by the feeder with "\" turned into "/".
        /// It becomes several chunk entries when the feeder's chunk size is positive and smaller
        /// than the file. Progress counts uncompressed bytes in whole KB: files of 2048, 1000 and
        /// 500 bytes total 3548, so Open gets 3 and Step rises to 3. The observer is closed even on
        /// failure or cancellation.
        /// </summary>
        private static void InternalCreate(string archiveFile, IFileFeeder feeder, System.Threading.IProgress observer) {
            string targetArchiveFile = Path.GetFullPath(archiveFile);
            string[] files = feeder.GetFiles();
            bool hasObserver = observer != null;
            ulong streamPosition = 0;
            if (hasObserver) {
                ulong totalLength = 0;
                foreach (string file in files) {
                    totalLength += (ulong)feeder.GetLength(file);
                }
                observer.Open(0, totalLength / 1024);
            }
            try {
                using (ZipOutputStream s = new ZipOutputStream(File.Create(targetArchiveFile))) {
                    int byteLength;
                    string compressedName;
                    #region Setup
                    s.SetLevel(9); // 0 - store only to 9 - means best compression
                    s.UseZip64 = UseZip64.Off; // No Zip64 support please.
                    var buffer = new byte[4096];
                    #endregion
                    Stream inputStream;
                    #region Process all files
                    foreach (string internalName in files) {
                        compressedName = feeder.InternalNameToCompressedName(internalName);
                        inputStream = feeder.GetInputStream(internalName);
                        try {
                            long fullLength = inputStream.Length;
                            long chunkSize = feeder.GetChunkSize(internalName);
                            // A chunk size of 0, or one at least as large as the file, keeps the
                            // file in a single entry.
                            bool divided = ((chunkSize > 0) && (chunkSize < fullLength));
                            if (divided) {
                                #region Generate chunks
                                long offset = 0;
                                long remaining = fullLength;
                                long length;
                                ZipEntry entry;
                                // A 10000-byte file with chunk size 4096 yields entries of 4096,
                                // 4096 and 1808 bytes at offsets 0, 4096 and 8192. Each entry's
                                // name comes from GetChunkName with that offset and length.
                                while (remaining > 0) {
                                    length = chunkSize;
                                    if (length > remaining) {
                                        length = remaining;
                                    }
                                    // Regular files
                                    entry = new ZipEntry(feeder.GetChunkName(compressedName, offset, length).Replace(@"\", @"/"));
                                    entry.DateTime = feeder.GetLastWriteTime(internalName);
                                    entry.Size = length;
                                    s.PutNextEntry(entry);
                                    offset += length;
                                    remaining -= length;
                                    try {
                                        // Reads at most the bytes still owed to this chunk, so no
                                        // chunk takes data meant for the next. It stops once
                                        // length reaches 0 or the input runs out.
                                        do {
                                            int targetSize = buffer.Length;
                                            if (targetSize > length) {
                                                targetSize = (int)length;
                                            }
                                            if (targetSize == 0) {
                                                break;
                                            }
                                            byteLength = inputStream.Read(buffer, 0, targetSize);
                                            s.Write(buffer, 0, byteLength);
                                            if (hasObserver) {
                                                streamPosition += (ulong)byteLength;
                                                if (!observer.Step(streamPosition / 1024)) {
                                                    throw new OperationCanceledException();
                                                }
                                            }
                                            length -= byteLength;
                                        } while (byteLength > 0);
                                    } catch (Exception) {
                                        entry.Size = -1; // Means "Invalid"
                                        throw;
                                    }
                                }
                                #endregion
                            } else {
                                ZipEntry zipEntry = new ZipEntry(compressedName.Replace(@"\", @"/"));
                                zipEntry.DateTime = feeder.GetLastWriteTime(internalName);
                                zipEntry.Size = fullLength;
                                s.PutNextEntry(zipEntry);
                                try {
                                    // The loop ends only after a read returns 0, so its last pass
                                    // writes nothing.
                                    do {
                                        byteLength = inputStream.Read(buffer, 0, buffer.Length);
                                        s.Write(buffer, 0, byteLength);
                                        if (hasObserver) {
                                            streamPosition += (ulong)byteLength;
                                            if (!observer.Step(streamPosition / 1024)) {
                                                throw new OperationCanceledException();
                                            }
                                        }
                                    } while (byteLength > 0);
                                } catch (Exception) {
                                    zipEntry.Size = -1; // Means "Invalid"
                                    throw;
                                }
                            }
                        } finally {
                            if (inputStream != null) {
                                inputStream.Dispose();
                            }
                        }
                    }
                    #endregion
                    // Finish writes the archive's central directory, without which the file is not
                    // a complete zip.
                    s.Finish();
                    s.Close();
                }
            } finally {
                if (hasObserver) {
                    observer.Close();
                }
            }
        }

        /// <summary>
        /// Disconnects the instance from its working folder without touching disk; afterwards Close
        /// neither rebuilds the archive nor deletes the folder.
        /// </summary>
        public void Detach() {
            ReadOnly = true;
            pFolder = null;
        }

        /// <summary>
        /// Rebuilds the archive from the working folder unless read-only, then deletes the folder
        /// with all its contents. If rebuilding throws, the folder is kept and pFolder stays set.
        /// </summary>
        private void Close() {
            if (!ReadOnly) {
                InternalCreate(pArchiveFile, new TemporaryFolderFeeder(this), _observer);
            }
            if (pFolder != null) {
                Directory.Delete(pFolder, true);
            }
            pFolder = null;
        }
        #region IDisposable
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer calls this with disposing false, and forcing ReadOnly there means a
        /// collected instance only deletes its folder and never writes the archive. Close runs only
        /// while a folder is attached, so a second Dispose does nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!disposing) {
                ReadOnly = true;
            }
            if (pFolder != null) {
                Close();
            }
        }

        ~ZipFile() {
            Dispose(false);
        }
        #endregion
    }


}
