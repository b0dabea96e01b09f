/*
 * xUnit tests for the Explorer file systems and archive tools. A Reader is given a native, zip,
 * mirror or mount file system and browsed by drive paths. ZipFile archives are created, edited
 * through a temporary folder and extracted, and Tools sorts entries and splits paths. Each test
 * instance builds a fresh tree with a.txt at the root and sub/b.txt, deleted in Dispose, and
 * MakeZip packs it into a zip beside the tree. Assigning null to Reader.FileSystem is how the
 * tests release a file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Explorer.Engine;
using Explorer.Model;
using Xunit;
using ZipFile = System.IO.Compression.ZipFile;

/// <summary>
/// A progress observer that records its calls and answers false to Step once cancelAfter steps
/// have passed.
/// </summary>
public class RecordingProgress : IProgress
{
	/// <summary>
	/// The fields record Open's range, the last Step value and the call counts, for the tests to
	/// assert on.
	/// </summary>
	public ulong Min, Max, Last;
	public int Steps, Opened, Closed;
	public int CancelAfter = int.MaxValue;
	public void Open(ulong min, ulong max) { Min = min; Max = max; Opened++; }
	public void Write(string message) { }
	/// <summary>
	/// With CancelAfter 1 the first Step returns false, which the zip operations turn into
	/// OperationCanceledException. The default of int.MaxValue never cancels.
	/// </summary>
	public bool Step(ulong value) { Last = value; return ++Steps < CancelAfter; }
	public void Abort() { }
	public bool Aborted { get { return false; } }
	public void Close() { Closed++; }
}

public class ExplorerTests : IDisposable
{
	protected readonly string Root;

	public ExplorerTests()
	{
		Root = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(Root, "sub"));
		// a.txt is UTF-16 with a byte-order mark and b.txt is UTF-8 without one, so
		// CreateTextReader must detect the encoding. "beta" makes b.txt exactly four bytes.
		File.WriteAllText(Path.Combine(Root, "a.txt"), "alpha", new System.Text.UnicodeEncoding(false, true));
		File.WriteAllText(Path.Combine(Root, "sub", "b.txt"), "beta");
		// The copy test expects this write time to carry over to the copied file.
		File.SetLastWriteTime(Path.Combine(Root, "a.txt"), new DateTime(2020, 5, 6, 7, 8, 10));
	}

	public void Dispose()
	{
		Directory.Delete(Root, true);
	}

	protected string Native(string name)
	{
		return Path.Combine(Root, name);
	}

	/// <summary>
	/// The name as the native file system lists it: entries keep backslash paths.
	/// </summary>
	private string Listed(string name)
	{
		// On platforms whose separator is not a backslash, this converts the expected name to the
		// listing's form.
		return Native(name).Replace(Path.DirectorySeparatorChar, '\\');
	}

	protected string MakeZip()
	{
		// The zip sits beside the tree, not inside it, so packing Root does not take in the
		// archive itself; each caller deletes it.
		string zip = Path.Combine(Root, "..", Path.GetFileName(Root) + ".zip");
		ZipFile.Create(zip, Root);
		return Path.GetFullPath(zip);
	}

	private class CountingFileSystem : NativeFileSystem
	{
		/// <summary>
		/// Counts Close calls, so the test can show that releasing the file system closes it
		/// exactly once.
		/// </summary>
		public int Closed;
		protected override void Close() { Closed++; }
	}

	[Fact]
	public void ReaderBrowsesLocalFolder()
	{
		var fileSystem = new CountingFileSystem();
		var reader = new Reader();
		reader.FileSystem = fileSystem;

		// Listings hold full paths, with files and folders listed separately.
		Assert.Equal(new[] { Listed("a.txt") }, reader.GetFiles(Root).ToArray());
		Assert.Equal(new[] { Listed("sub") }, reader.GetDirectories(Root).ToArray());
		Entry info = reader.GetFileInfo(Native("a.txt"));
		Assert.Equal("a.txt", info.Name);
		Assert.Equal(EntryKind.File, info.Kind);
		// Info of the wrong kind, or of a missing entry, is null rather than an exception.
		Assert.Null(reader.GetFileInfo(Native("sub")));
		Assert.Null(reader.GetDirectoryInfo(Native("a.txt")));
		Assert.Null(reader.GetFileInfo(Native("missing")));
		Assert.True(reader.DirectoryExists(Native("sub")));
		Assert.False(reader.FileExists(Native("missing")));
		Assert.True(reader.IsFileNative(Native("a.txt")));
		using (TextReader text = reader.CreateTextReader(Native("a.txt")))
			Assert.Equal("alpha", text.ReadToEnd());
		using (Stream stream = reader.OpenFile(Native("sub\\b.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
			Assert.Equal(4, stream.Length);

		// The copy's folder does not exist yet. The test expects CopyFile to create it and keep
		// the source's write time.
		string copy = Native("copy\\a.txt");
		reader.CopyFile(Native("a.txt"), copy);
		Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 10), File.GetLastWriteTime(copy));

		reader.FileSystem = null;
		Assert.Equal(1, fileSystem.Closed);
	}

	[Fact]
	public void ZipArchiveIsBrowsedAsDrive()
	{
		string zip = MakeZip();
		try
		{
			var reader = new Reader();
			// The drive letter is given in lower case but paths are listed under "Z:\".
			reader.FileSystem = new ZipFileSystem('z', zip);
			Assert.Equal(new[] { "Z:\\a.txt" }, reader.GetFiles("Z:\\").ToArray());
			Assert.Equal(new[] { "Z:\\sub" }, reader.GetDirectories("Z:\\").ToArray());
			Assert.Equal(new[] { "Z:\\sub\\b.txt" }, reader.GetFiles("Z:\\sub").ToArray());
			// A drive without its root backslash is out of range for listing and for info.
			Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetFiles("Z:"));
			Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetFiles("Z:"));
			Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetFileInfo("Z:"));
			Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetFileInfo("Z:"));
			Assert.Equal(4, reader.GetFileInfo("Z:\\sub\\b.txt").Size);
			Assert.True(reader.DirectoryExists("Z:\\sub"));
			Assert.False(reader.IsFileNative("Z:\\a.txt"));
			using (var text = new StreamReader(reader.OpenFile("Z:\\sub\\b.txt", FileMode.Open, FileAccess.Read, FileShare.Read)))
				Assert.Equal("beta", text.ReadToEnd());
			string container, containerPath;
			// For a file inside the archive, the container is the zip's full path and the inner
			// path uses forward slashes.
			reader.GetContainerInfo("Z:\\sub\\b.txt", out container, out containerPath);
			Assert.Equal(zip, container);
			Assert.Equal("sub/b.txt", containerPath);
			Assert.Null(reader.FileSystem.GetInfo(""));
			// Seeking to 15 is inside the 20 given as length but past the 10 bytes the inner
			// stream holds, and throws ArgumentException.
			using (var cut = new SeekableInputStream(new MemoryStream(new byte[10]), null, 20))
				Assert.Throws<ArgumentException>(() => cut.Seek(15, SeekOrigin.Begin));
			// A trailing backslash still finds the folder entry.
			Assert.Equal(EntryKind.Folder, reader.FileSystem.GetInfo("Z:\\sub\\").Kind);
			reader.FileSystem = null;
		}
		finally
		{
			File.Delete(zip);
		}
	}

	[Fact]
	public void MirrorShowsFolderUnderItsDrive()
	{
		var reader = new Reader();
		// The mirror shows Root as drive M through a native file system, and writes reach Root.
		reader.FileSystem = new MirrorFileSystem('m', new NativeFileSystem(), Root);
		Assert.Equal(new[] { "M:\\a.txt" }, reader.GetFiles("M:\\").ToArray());
		Assert.Equal(new[] { "M:\\sub\\b.txt" }, reader.GetFiles("M:\\sub").ToArray());
		Assert.True(reader.FileExists("M:\\sub\\b.txt"));
		reader.FileSystem.CreateDirectory("M:\\new");
		Assert.True(Directory.Exists(Native("new")));
	}

	[Fact]
	public void MountMergesLayersAndGuardsReadOnlyOnes()
	{
		string zip = MakeZip();
		string upper = Native("upper");
		Directory.CreateDirectory(upper);
		File.WriteAllText(Path.Combine(upper, "a.txt"), "newer");
		File.WriteAllText(Path.Combine(upper, "c.txt"), "gamma");
		try
		{
			var mount = new MountFileSystem('M');
			// The mount point M:\m is read-only. The zip is a read-only merge layer, and the upper
			// native folder, added last, is a read-write checkpoint layer.
			MountFileSystem.IMountPoint point = mount.Add("M:\\m", MountFileSystem.FileSystemAccess.Read);
			point.Add(new MirrorFileSystem('z', new ZipFileSystem('z', zip), "Z:\\"), "Z:\\", MountFileSystem.FileSystemMode.Merge, MountFileSystem.FileSystemAccess.Read);
			point.Add(new NativeFileSystem(), upper, MountFileSystem.FileSystemMode.CheckPoint, MountFileSystem.FileSystemAccess.ReadWrite);
			var reader = new Reader();
			reader.FileSystem = mount;

			Assert.Equal(new[] { "M:\\m" }, reader.GetDirectories("M:\\").ToArray());
			// Listing merges the layers. a.txt appears once, c.txt comes only from upper, and sub
			// comes from the zip.
			Assert.Equal(new[] { "M:\\m\\a.txt", "M:\\m\\c.txt" }, reader.GetFiles("M:\\m").OrderBy(s => s).ToArray());
			Assert.Equal(new[] { "M:\\m\\sub" }, reader.GetDirectories("M:\\m").ToArray());
			// a.txt is read from the upper layer's copy.
			using (var text = new StreamReader(reader.OpenFile("M:\\m\\a.txt", FileMode.Open, FileAccess.Read, FileShare.Read)))
				Assert.Equal("newer", text.ReadToEnd());
			// b.txt lives only in the zip layer, so it is not native; c.txt is a native file in
			// upper.
			Assert.False(reader.IsFileNative("M:\\m\\sub\\b.txt"));
			Assert.True(reader.IsFileNative("M:\\m\\c.txt"));

			// New folders, new files and deletes go to the read-write layer. Deleting or writing a
			// file held only by the read-only layer throws NotSupportedException.
			mount.CreateDirectory("M:\\m\\made");
			Assert.True(Directory.Exists(Path.Combine(upper, "made")));
			using (var writer = new StreamWriter(mount.OpenFile("M:\\m\\d.txt", FileMode.Create, FileAccess.Write, FileShare.None)))
				writer.Write("delta");
			Assert.Equal("delta", File.ReadAllText(Path.Combine(upper, "d.txt")));
			mount.DeleteFile("M:\\m\\c.txt");
			Assert.False(File.Exists(Path.Combine(upper, "c.txt")));
			Assert.Throws<NotSupportedException>(() => mount.DeleteFile("M:\\m\\sub\\b.txt"));
			Assert.Throws<NotSupportedException>(() => mount.OpenFile("M:\\m\\sub\\b.txt", FileMode.Open, FileAccess.Write, FileShare.None));
			reader.FileSystem = null;
		}
		finally
		{
			File.Delete(zip);
		}
	}

	[Fact]
	public void MountRootLayerAnswersContainerQuestions()
	{
		string zip = MakeZip();
		try
		{
			var reader = new Reader();
			var mount = new MountFileSystem(new ZipFileSystem('z', zip));
			// Paths outside the mount point Z:\sub\inner are answered by the root zip, including
			// container questions.
			mount.Add("Z:\\sub\\inner", MountFileSystem.FileSystemAccess.Read);
			reader.FileSystem = mount;
			Assert.False(reader.IsFileNative("Z:\\a.txt"));
			string container, containerPath;
			reader.GetContainerInfo("Z:\\a.txt", out container, out containerPath);
			Assert.Equal(zip, container);
			Assert.Equal("a.txt", containerPath);

			var native = new Reader();
			native.FileSystem = new MountFileSystem(new NativeFileSystem());
			// Over a native root, native paths stay native.
			Assert.True(native.IsFileNative(Native("a.txt")));
			reader.FileSystem = null;
		}
		finally
		{
			File.Delete(zip);
		}
	}

	[Fact]
	public void ArchiveIsEditedAsFolder()
	{
		string zip = MakeZip();
		try
		{
			// Opened read-write, the archive is unpacked into Folder, and files created there are
			// in the zip when it is reopened after disposal.
			using (var archive = new ZipFile(zip, FileMode.Open, FileAccess.ReadWrite))
			{
				Assert.Equal("beta", File.ReadAllText(Path.Combine(archive.Folder, "sub", "b.txt")));
				File.WriteAllText(archive.CreateFile("sub\\Note.txt"), "one");
				// Names differing only in case get distinct temporary files, and a temporary name
				// maps back to its exact compressed name.
				string twin = archive.CreateFile("sub\\NOTE.txt");
				Assert.NotEqual(archive.CompressedNameToTemporaryName("sub\\Note.txt"), twin);
				Assert.Equal(Path.Combine("sub", "NOTE.txt"), archive.TemporaryNameToCompressedName(twin));
				File.WriteAllText(twin, "two");
			}
			string target = Native("out");
			Directory.CreateDirectory(target);
			ZipFile.Extract(zip, target);
			Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
			// Extracting again overwrites the stale file and adds no new files.
			File.WriteAllText(Path.Combine(target, "sub", "b.txt"), "stale");
			int extracted = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length;
			ZipFile.Extract(zip, target);
			Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
			Assert.Equal(extracted, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
			using (var archive = new ZipFile(zip, FileMode.Open, FileAccess.Read))
			{
				string note = archive.CompressedNameToTemporaryName("sub\\Note.txt");
				string twin = archive.CompressedNameToTemporaryName("sub\\NOTE.txt");
				Assert.Equal("one", File.ReadAllText(note));
				Assert.Equal("two", File.ReadAllText(twin));
				// Changes made in the folder of a read-only archive are not saved, as the next
				// open shows.
				File.WriteAllText(note, "changed");
			}
			string kept;
			using (var archive = new ZipFile(zip, FileMode.Open, FileAccess.Read))
			{
				Assert.Equal("one", File.ReadAllText(archive.CompressedNameToTemporaryName("sub\\Note.txt")));
				kept = archive.Folder;
				// Detach leaves the temporary folder in place on disposal, so the test deletes it
				// itself.
				archive.Detach();
			}
			Assert.True(Directory.Exists(kept));
			Directory.Delete(kept, true);

			string folder;
			// NullFile has a temporary folder but no archive. Its compressed name is the relative
			// path, and disposing removes the folder.
			using (var plain = new NullFile())
			{
				folder = plain.Folder;
				string file = plain.CreateFile("x\\y.txt");
				Assert.Equal("x\\y.txt", plain.TemporaryNameToCompressedName(file));
			}
			Assert.False(Directory.Exists(folder));
		}
		finally
		{
			File.Delete(zip);
		}
	}

	/// <summary>
	/// Serves in-memory files cut into 4096-byte chunks, each named by its offset, under an "in\"
	/// prefix.
	/// </summary>
	private class ChunkFeeder : IFileFeeder
	{
		public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		public string[] GetFiles() { return Files.Keys.ToArray(); }
		public DateTime GetLastWriteTime(string file) { return new DateTime(2021, 1, 2, 3, 4, 6); }
		public long GetLength(string file) { return Files[file].Length; }
		public Stream GetInputStream(string file) { return new MemoryStream(Files[file]); }
		public string InternalNameToCompressedName(string file) { return "in\\" + file; }
		public long GetChunkSize(string file) { return 4096; }
		public string GetChunkName(string file, long offset, long length) { return file + "." + offset; }
	}

	/// <summary>
	/// Keeps extracted files in memory under their compressed names, records folders and accepts
	/// every file.
	/// </summary>
	private class MemoryWriter : IFileWriter
	{
		public Dictionary<string, MemoryStream> Files = new Dictionary<string, MemoryStream>();
		public List<string> Folders = new List<string>();
		public void CreateDirectory(string folder) { Folders.Add(folder); }
		public bool AddFile(string compressedName) { return true; }
		public Stream GetOutputStream(string file, long length) { return Files[file] = new MemoryStream(); }
		public string CompressedNameToInternalName(string compressedName) { return compressedName; }
		public void SetLastWriteTime(string file, DateTime stamp) { }
	}

	[Fact]
	public void PackAndUnpackWithProgress()
	{
		var feeder = new ChunkFeeder();
		// Byte values 1, 2 and 3 fill successive 4096-byte blocks of 10000 bytes. The chunks are
		// 4096, 4096 and 10000 - 8192 = 1808 bytes long, each starting with a distinct value.
		feeder.Files["big.bin"] = Enumerable.Range(0, 10000).Select(i => (byte)(i / 4096 + 1)).ToArray();
		string zip = Native("chunks.zip");
		var progress = new RecordingProgress();
		ZipFile.Create(progress, zip, feeder);
		Assert.True(ZipFile.IsValid(zip));
		Assert.False(ZipFile.IsValid(Native("a.txt")));
		// Create opens progress with the range checked here and closes it exactly once.
		Assert.Equal(9UL, progress.Max);
		Assert.Equal(1, progress.Closed);

		var writer = new MemoryWriter();
		ZipFile.Extract(new RecordingProgress(), zip, writer);
		Assert.Equal(new[] { "in\\big.bin.0", "in\\big.bin.4096", "in\\big.bin.8192" }, writer.Files.Keys.OrderBy(s => s).ToArray());
		Assert.Equal(1808, writer.Files["in\\big.bin.8192"].ToArray().Length);
		Assert.Equal(new byte[] { 1, 2, 3 }, writer.Files.Values.Select(s => s.ToArray()[0]).OrderBy(b => b).ToArray());

		string listed = Native("listed.zip");
		// With a name list, only the listed files are packed.
		ZipFile.Create(listed, Root, new[] { "sub\\b.txt" });
		var names = new MemoryWriter();
		ZipFile.Extract(listed, names);
		Assert.Equal(new[] { "sub\\b.txt" }, names.Files.Keys.ToArray());

		var cancel = new RecordingProgress { CancelAfter = 1 };
		// Cancelling from Step throws OperationCanceledException and still closes progress.
		Assert.Throws<OperationCanceledException>(() => ZipFile.Create(cancel, Native("cancelled.zip"), feeder));
		Assert.Equal(1, cancel.Closed);
		Assert.Throws<OperationCanceledException>(() => ZipFile.Extract(new RecordingProgress { CancelAfter = 1 }, zip, new MemoryWriter()));
		// A missing zip throws FileNotFoundException.
		Assert.Throws<FileNotFoundException>(() => ZipFile.Extract(Native("none.zip"), new MemoryWriter()));
	}

	[Fact]
	public void ToolsOrderAndSplitPaths()
	{
		var up = new Entry { Kind = EntryKind.UpFolder, Name = "z" };
		var folder = new Entry { Kind = EntryKind.Folder, Name = "B" };
		var file = new Entry { Kind = EntryKind.File, Name = "a" };
		var old = new Entry { Kind = EntryKind.File, Name = "c", LastWriteTime = new DateTime(2000, 1, 1) };
		var fresh = new Entry { Kind = EntryKind.File, Name = "d", LastWriteTime = new DateTime(2010, 1, 1) };
		var list = new List<Entry> { fresh, file, folder, old, up };
		// Both comparers put the up-folder first, then folders, then files, following EntryKind
		// order; DateCompare reorders only the files, putting d before c.
		list.Sort(Tools.NameCompare);
		Assert.Equal(new[] { "z", "B", "a", "c", "d" }, list.Select(e => e.Name).ToArray());
		list.Sort(Tools.DateCompare);
		Assert.Equal(new[] { "z", "B", "a", "d", "c" }, list.Select(e => e.Name).ToArray());

		string path, name;
		// The path keeps its trailing backslash. A root gives an empty path, with the whole root
		// as the name.
		Tools.Split("C:\\a\\b.txt", out path, out name);
		Assert.Equal(new[] { "C:\\a\\", "b.txt" }, new[] { path, name });
		Tools.Split("C:\\", out path, out name);
		Assert.Equal(new[] { "", "C:\\" }, new[] { path, name });
		// A trailing backslash is stripped except from a drive root, where stripping would leave a
		// relative "C:".
		Assert.Equal("C:\\", Tools.FolderNameToFileName("C:\\"));
		Assert.Equal("C:\\a", Tools.FolderNameToFileName("C:\\a\\"));
		Assert.Equal("C:\\a\\", Tools.FileNameToFolderName("C:\\a"));
		// A leading backslash counts as absolute; a plain relative path does not.
		Assert.True(Tools.IsAbsolutePath("\\x"));
		Assert.False(Tools.IsAbsolutePath("x\\y"));
	}
}
