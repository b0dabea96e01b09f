/*
 * Exercises a utility library. The facts cover ini reading, a record file with reusable ids, mask
 * filters, relative paths, encoding detection, scaled and sliced progress, packed bit arrays, ODBC
 * table save and load, stderr capture, icon bitmaps, a test bench with a SOAP comparer, and Prolog
 * term printing. Each instance creates its own temporary folder in the constructor and deletes it
 * recursively in Dispose. The File helper maps names into that folder; because it shadows
 * System.IO.File, calls to the real class are written in full.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NUnit;
using Prolog.Memory;
using Xunit;

public class SystemTests : IDisposable
{
	/// <summary>
	/// A "N"-formatted Guid gives each instance a folder name of 32 hex digits that no other
	/// instance shares.
	/// </summary>
	private readonly string _folder = Path.Combine(Path.GetTempPath(), "system-" + Guid.NewGuid().ToString("N"));

	public SystemTests()
	{
		Directory.CreateDirectory(_folder);
	}

	public void Dispose()
	{
		Directory.Delete(_folder, true);
	}

	private string File(string name)
	{
		return Path.Combine(_folder, name);
	}

	[Fact]
	public void IniFileReadsSectionsKeysAndUtf16()
	{
		string file = File("settings.udl");
		// The file is written as UTF-16, so the reader must detect the encoding. The Provider
		// value contains '=', and only the first '=' separates key from value.
		System.IO.File.WriteAllText(file, "; comment\r\n[oledb]\r\nProvider=SQLOLEDB;Data Source=x=y\r\n[ODBC]\r\nDRIVER=SQLite3\r\nCount=12\r\nOn=1\r\nScale=0.5\r\nList=a,b\r\n", Encoding.Unicode);
		using (var ini = new IniFile(file))
		{
			Assert.Equal("SQLOLEDB;Data Source=x=y", ini.ReadString("oledb\\Provider", null));
			Assert.Equal("SQLite3", ini.ReadSection("ODBC")["DRIVER"]);
			Assert.Equal("none", ini.ReadString("oledb\\Missing", "none"));
			Assert.Equal(12, ini.ReadInt32("ODBC\\Count", 0));
			// Section and key lookups are expected to ignore case: "odbc\on" finds On=1.
			Assert.True(ini.ReadBoolean("odbc\\on", false));
			Assert.Equal(0.5f, ini.ReadSingle("ODBC\\Scale", 0));
			Assert.Equal(new[] { "a", "b" }, ini.ReadStrings("ODBC\\List"));
			int kept = 7;
			// For an absent key, Read leaves the ref value as it was and returns it.
			Assert.Equal(7, ini.Read("ODBC\\Nothing", ref kept));
		}
	}

	[Fact]
	public void PersistentListKeepsRecords()
	{
		string file = File("records.dat");
		// A 65-byte record is later rejected with this 64 argument, and reopening with 32 throws
		// NotSupportedException.
		var list = new PersistentList(file, 64);
		uint first = list.Add(new byte[] { 1, 2, 3 });
		uint second = list.Add("two");
		uint third = list.Add("three");
		// Record ids start at 1 and increase by one per Add.
		Assert.Equal(new uint[] { 1, 2, 3 }, new[] { first, second, third });
		Assert.Equal(new byte[] { 1, 2, 3 }, list.GetData(first));
		// A record stored as bytes reads back as null when asked for as a string.
		Assert.Null(list.GetDataAsString(first));
		Assert.Equal("two", list.GetDataAsString(second));
		Assert.Throws<ArgumentOutOfRangeException>(() => list.Add(new byte[65]));

		var seen = new List<uint>();
		// Removing a record during enumeration is allowed, and the removed record is not yielded
		// afterwards.
		foreach (uint record in list)
		{
			seen.Add(record);
			if (record == first)
				Assert.True(list.Remove(second));
		}
		Assert.Equal(new[] { first, third }, seen);
		Assert.False(list.Remove(second));
		Assert.Null(list.GetData(second));
		// The freed id is handed out again by the next Add.
		Assert.Equal(second, list.Add("reused"));

		var reopened = new PersistentList(file, 64);
		Assert.Equal(new[] { first, third, second }, reopened.ToArray());
		Assert.Equal("reused", reopened.GetDataAsString(second));
		Assert.Throws<NotSupportedException>(() => new PersistentList(file, 32).ToArray());
	}

	[Fact]
	public void FiltersMatchMasks()
	{
		// Masks are separated by commas or semicolons; '-' excludes, '+' includes and '?' matches
		// one character. With true, "Ax" fails "a*", while the false instance below accepts "abc"
		// for "A*", so the flag controls case sensitivity.
		var text = new StringFilter("a*, -ab*; +?z", true);
		Assert.True(text.Accepts("ax"));
		Assert.False(text.Accepts("abx"));
		Assert.True(text.Accepts("xz"));
		Assert.False(text.Accepts("Ax"));
		Assert.False(text.AcceptsAll());
		// An empty filter accepts everything.
		Assert.True(new StringFilter(false).AcceptsAll());
		Assert.True(new StringFilter("A*", false).Accepts("abc"));

		var files = new PlainFileFilter("*.txt;-temp*");
		Assert.True(files.Accepts("C:\\Dir\\Notes.TXT"));
		Assert.False(files.Accepts("C:\\Dir\\temp.txt"));
		// "*." matches a name that has no extension.
		Assert.True(new PlainFileFilter("*.").Accepts("C:\\Dir\\README"));
		Assert.True(new PlainFileFilter("*.*").AcceptsAll());
		// Any exclusion mask means the filter no longer accepts all.
		Assert.False(new PlainFileFilter("*.*;-x").AcceptsAll());
		Assert.True(new PlainFolderFilter("C:\\Dir\\*").Accepts("c:\\dir\\a.txt"));

		// Combining a folder mask and a file mask requires both to match.
		var both = new FileFilter("C:\\Dir\\*, *.txt");
		Assert.True(both.Accepts("C:\\Dir\\a.txt"));
		Assert.False(both.Accepts("C:\\Other\\a.txt"));
		Assert.False(both.Accepts("C:\\Dir\\a.doc"));
		Assert.True(new FileFilter("*").AcceptsAll());
	}

	[Fact]
	public void PathBuilderSplitsAndRelates()
	{
		string root = Path.GetFullPath(_folder);
		// From root\a\b, the file root\a\c\d.txt is one level up and then down: "..\c\d.txt".
		Assert.Equal("..\\c\\d.txt", PathBuilder.GetRelativePath(Path.Combine(root, "a", "b"), Path.Combine(root, "a", "c", "d.txt")));
		// Identical paths give null rather than an empty string.
		Assert.Null(PathBuilder.GetRelativePath(root, root));
		var path = new PathBuilder(Path.Combine(root, "x"));
		Assert.Equal("x", path.Items.Last());
		Assert.Equal(root.Replace('/', '\\') + "\\x", path.FullPath);
		// Matching is case-insensitive: "X" matches the "x" item.
		Assert.Equal("y", path.GetRelativePath(Path.Combine(root, "X", "y")));
	}

	[Fact]
	public void FileStreamDetectsEncoding()
	{
		string utf16 = File("utf16.txt"), plain = File("plain.txt");
		System.IO.File.WriteAllText(utf16, "Жук", Encoding.Unicode);
		// Code page 1251 bytes with no byte-order mark, so only the fallback can identify them.
		System.IO.File.WriteAllBytes(plain, Encoding.GetEncoding(1251).GetBytes("Жук"));
		Assert.Equal(Encoding.Unicode, System.Text.FileStream.GetEncoding(utf16));
		// A missing file returns the supplied default encoding.
		Assert.Equal(Encoding.UTF8, System.Text.FileStream.GetEncoding(File("missing.txt"), Encoding.UTF8));
		Assert.Equal(1251, System.Text.FileStream.GetEncoding(plain, 1251).CodePage);
		using (TextReader reader = System.Text.FileStream.CreateReader(utf16, 1251))
			Assert.Equal("Жук", reader.ReadToEnd());
		using (TextReader reader = System.Text.FileStream.CreateReader(plain, 1251))
			Assert.Equal("Жук", reader.ReadToEnd());
		// The UTF-8 mark sits at offsets 0 to 2 and the stream starts at position 2. Detection
		// still reads from the start, and the position is expected to be restored afterwards.
		var stream = new MemoryStream(new byte[] { 0xef, 0xbb, 0xbf, 0x41 });
		stream.Position = 2;
		Assert.Equal(Encoding.UTF8, System.Text.FileStream.GetEncoding(stream));
		Assert.Equal(2, stream.Position);
	}

	private class Recorder : SingleProgress
	{
		/// <summary>
		/// Records the values passed to the parent so tests can check how child ranges are mapped.
		/// </summary>
		public List<ulong> Steps = new List<ulong>();
		public ulong Min, Max;
		public int Closed;
		protected override void DoOpen(ulong min, ulong max) { Min = min; Max = max; }
		protected override bool DoStep(ulong value) { Steps.Add(value); return true; }
		protected override void DoClose() { Closed++; }
	}

	[Fact]
	public void ProgressScalesAndSlices()
	{
		var nothing = new NullProgress();
		nothing.Open(0, 10);
		Assert.True(nothing.Step(5));
		nothing.Abort();
		Assert.True(nothing.Aborted);

		var parent = new Recorder();
		// The child range 0..200 maps onto 0..50 of the parent, so step 100 becomes 25.
		var single = new SingleProgress(parent, 0, 50);
		single.Open(0, 200);
		single.Step(100);
		Assert.Equal(25UL, parent.Steps.Last());
		single.Close();
		Assert.Equal(1, parent.Closed);

		parent = new Recorder();
		// The parent range is 100..200, and two slices of 50 cover 100..150 and 150..200.
		var sliced = new SlicedProgress(parent, 100, 200);
		SingleProgress a = sliced.Add(50), b = sliced.Add(50);
		sliced.Open(0, 0);
		Assert.Equal(100UL, parent.Min);
		Assert.Equal(200UL, parent.Max);
		// Slice a runs 0..10, so step 10 reaches its end at 150. Closing it does not close the
		// parent.
		a.Open(0, 10);
		a.Step(10);
		Assert.Equal(150UL, parent.Steps.Last());
		a.Close();
		Assert.Equal(0, parent.Closed);
		// Slice b runs 0..4, so step 2 lands halfway, at 175. Skipping it jumps to 200 and closes
		// the parent once, because it is the last slice.
		b.Open(0, 4);
		b.Step(2);
		Assert.Equal(175UL, parent.Steps.Last());
		sliced.Skip(b);
		Assert.Equal(200UL, parent.Steps.Last());
		Assert.Equal(1, parent.Closed);

		parent = new Recorder();
		sliced = new SlicedProgress(parent, 0, 10);
		sliced.Add(3);
		sliced.Add(7);
		sliced.Open(0, 0);
		// SkipAll advances to the end of 0..10 and closes the parent exactly once.
		sliced.SkipAll();
		Assert.Equal(10UL, parent.Steps.Last());
		Assert.Equal(1, parent.Closed);
	}

	[Fact]
	public void BitArraysKeepValuesApart()
	{
		// Values 1..5 are stored and read back separately, and overwriting index 2 with 0 leaves
		// its neighbours unchanged.
		var values = new MultiBitArray(5, 5);
		for (int i = 0; i < values.Count; i++)
			values[i] = i + 1;
		values[2] = 0;
		Assert.Equal(new[] { 1, 2, 0, 4, 5 }, Enumerable.Range(0, values.Count).Select(i => values[i]));
		// A second argument of zero is rejected.
		Assert.Throws<ArgumentOutOfRangeException>(() => new MultiBitArray(1, 0));

		// Entries start as null; true, false and null can each be stored and read back.
		var flags = new NullableBitArray(4);
		flags[1] = true;
		flags[2] = false;
		Assert.Equal(new bool?[] { null, true, false, null }, Enumerable.Range(0, flags.Count).Select(i => flags[i]));
		flags[1] = null;
		Assert.Null(flags[1]);
		Assert.False(flags[2]);
	}

	[Fact]
	public void XlsSavesAndLoadsThroughOdbc()
	{
		string dsn = File("store.dsn");
		// The DSN file uses ini form to name the SQLite3 driver and a database file in the
		// temporary folder.
		System.IO.File.WriteAllText(dsn, "[ODBC]\r\nDRIVER=SQLite3\r\nDATABASE=" + File("store.db") + "\r\n");
		var table = new DataTable("People");
		table.Columns.Add("Name", typeof(string));
		table.Columns.Add("Age", typeof(int));
		table.Columns.Add("Score", typeof(double));
		table.Rows.Add("Ann", 30, 1.5);
		table.Rows.Add(null, 40, 2.25);
		Xls.SaveTable(table, dsn);
		// The table is saved twice, yet two rows load back, so a repeat save replaces the table
		// rather than appending to it.
		Xls.SaveTable(table, dsn);

		DataTable loaded = Xls.LoadTable(dsn, "People");
		Assert.Equal(2, loaded.Rows.Count);
		Assert.Equal("Ann", loaded.Rows[0]["Name"]);
		Assert.Equal(DBNull.Value, loaded.Rows[1]["Name"]);
		Assert.Equal(40, Convert.ToInt32(loaded.Rows[1]["Age"]));
		Assert.Equal(2.25, Convert.ToDouble(loaded.Rows[1]["Score"]));
		// An unknown table name loads as null rather than throwing.
		Assert.Null(Xls.LoadTable(dsn, "Missing"));

		var progress = new RecordingProgress();
		table.TableName = "Copy";
		using (IDataReader reader = table.CreateDataReader())
			Xls.SaveTable(table, reader, dsn, progress);
		Assert.Equal(2, Xls.LoadTable(dsn, "Copy").Rows.Count);
		Assert.Equal(1, progress.Closed);
		Assert.Equal(2, progress.Steps);
		var schema = new DataTable("Wide");
		schema.Columns.Add("Name", typeof(string));
		schema.Columns.Add("Age", typeof(int));
		schema.Columns.Add("Score", typeof(double));
		using (IDataReader reader = table.CreateDataReader())
			Xls.SaveTable(schema, reader, dsn, null);
		Assert.Equal("Ann", Xls.LoadTable(dsn, "Wide").Rows[0]["Name"]);
		// The path of a file that was never created is expected to raise DataException.
		Assert.Throws<DataException>(() => Xls.LoadTable(File("store.txt"), "People"));
	}

	[Fact]
	public void ProcessHelperReturnsErrorOutput()
	{
		var process = new Process();
		process.StartInfo.FileName = "sh";
		process.StartInfo.Arguments = "-c \"echo failed >&2\"";
		// The child shell writes "failed" to stderr, and the helper returns that output including
		// its trailing newline.
		Assert.Equal("failed\n", ProcessHelper.RunWithErrorOutput(process));
	}

	[Fact]
	public void IconHelperDrawsIcons()
	{
		Icon icon = SystemIcons.Application;
		using (Bitmap bitmap = IconHelper.GetBitmap(icon))
			Assert.Equal(icon.Size, bitmap.Size);
		using (Bitmap small = IconHelper.GetSmallBitmap(icon))
		{
			Assert.Equal(new Size(16, 16), small.Size);
			// The small bitmap is 16 by 16, and at least one pixel on row 8 must be
			// non-transparent, showing the icon was drawn.
			Assert.Contains(Enumerable.Range(0, 16), x => small.GetPixel(x, 8).A != 0);
		}
		Assert.Null(IconHelper.GetBitmap(null));
	}

	/// <summary>
	/// Not marked Serializable, so two empty instances are still expected to compare unequal.
	/// </summary>
	private class Plain
	{
	}

	[Serializable]
	public class Sample
	{
		public string Name;
		public int[] Values;
	}

	[Fact]
	public void TestBenchRunsTestsAndComparerComparesSoap()
	{
		string log = File("bench.log");
		// Debug.Listeners is copied here and restored in the finally block, so listeners added
		// during the bench runs do not carry over to later tests.
		TraceListener[] saved = Debug.Listeners.Cast<TraceListener>().ToArray();
		try
		{
			var bench = new TestBench(log);
			Assert.True(bench.Run("passes", () => true));
			Assert.False(bench.Failed);
			// A Debug.Fail inside a test and an exception thrown from a test each make Run return
			// false and leave Failed set, even after later passes.
			Assert.False(bench.Run("asserts", () => { Debug.Fail("broken rule"); return true; }));
			Assert.False(bench.Run("throws", args => { throw new InvalidOperationException(args[0]); }, new[] { "bad argument" }));
			Assert.True(bench.Run("arguments", args => args.Length == 2, new[] { "a", "b" }));
			Assert.True(bench.Failed);
			Debug.Listeners.Clear();
		}
		finally
		{
			Debug.Listeners.Clear();
			Debug.Listeners.AddRange(saved);
		}
		string text;
		// The log is opened with ReadWrite sharing so it can be read even if another handle still
		// holds it open.
		using (var reader = new StreamReader(new System.IO.FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			text = reader.ReadToEnd();
		Assert.Contains("broken rule", text);
		Assert.Contains("bad argument", text);

		var one = new Sample { Name = "a", Values = new[] { 1, 2 } };
		// Serializable samples compare equal by field values, including element-by-element array
		// contents; a null second argument compares unequal.
		Assert.True(NUnit.Comparer.Equals(one, new Sample { Name = "a", Values = new[] { 1, 2 } }));
		Assert.False(NUnit.Comparer.Equals(one, new Sample { Name = "a", Values = new[] { 1, 3 } }));
		Assert.False(NUnit.Comparer.Equals(one, null));
		Assert.False(NUnit.Comparer.Equals(new Plain(), new Plain()));
		NUnit.Comparer.Dump(one, File("dump.xml"));
		Assert.Contains("<Name", System.IO.File.ReadAllText(File("dump.xml")));
	}

	private static Functor Term(string name, params ICell[] arguments)
	{
		// Builds a functor whose arity is the argument count and fills the slots in order.
		var result = new Functor(name, arguments.Length);
		for (int i = 0; i < arguments.Length; i++)
			result[i] = arguments[i];
		return result;
	}

	private static ICell List(ICell tail, params ICell[] items)
	{
		// Builds the list from right to left with "." cells. For example, List(T, a, b) gives .(a,
		// .(b, T)), printed as [a,b|'T']; a null tail ends a proper list.
		ICell result = tail;
		foreach (ICell item in items.Reverse())
			result = Term(".", item, result);
		return result;
	}

	[Fact]
	public void PrologTermsPrintAsClauses()
	{
		// "foo/2" is split into name "foo" and arity 2, while "//2" keeps "//2" as its FunctorId.
		var id = new Functor("foo/2");
		Assert.Equal("foo", id.Name);
		Assert.Equal(2, id.Arity);
		Assert.Equal("//2", new Functor("//2").FunctorId);

		Functor deep = Term("f", Term("g", Term("x")));
		// Clone is expected to copy deeply, so replacing a nested argument in the copy leaves the
		// original's "x" in place.
		var copy = (Functor)deep.Clone();
		((Functor)copy[0])[0] = Term("y");
		Assert.Equal("x", deep[0][0].Name);

		var db = new Database();
		Assert.True(db.Operators.IsBinary(","));
		Assert.True(db.Operators.IsBinary(":-"));
		Operator unary;
		// ":-" is both a binary and a prefix operator, the prefix one with precedence 1200; "*"
		// has no prefix form.
		Assert.True(db.Operators.IsUnary(":-", out unary));
		Assert.Equal(1200, unary.Precedence);
		Assert.False(db.Operators.IsUnary("*", out unary));
		db.Append(Term(":-", Term("foo", Term("X")), Term(",", Term("bar", Term("X")), Term("=..", Term("X"), List(Term("T"), Term("a"), Term("b"))))));
		db.Append(Term("likes", Term("Mary"), Term("wine and cheese"), List(null, Term("+", Term("a"), Term("b")), Term("c"))));
		// Insert puts "dynamic" before the two appended clauses, as the printed order shows.
		db.Insert(Term("dynamic"));
		Assert.Equal(3, db.Length);
		// Names starting uppercase or containing spaces are quoted, operators print infix, and a
		// list with a non-null tail prints with '|'.
		Assert.Equal(
			"dynamic." + Environment.NewLine +
			"foo('X') :- bar('X') , 'X' =.. [a,b|'T']." + Environment.NewLine +
			"likes('Mary','wine and cheese',[a + b,c])." + Environment.NewLine, db.ToString());

		var nested = new Database();
		nested.Append(Term("=", Term("*", Term("+", Term("a"), Term("b")), Term("c")), Term("-", Term("-", Term("a"), Term("b")), Term("-", Term("c"), Term("d")))));
		nested.Append(Term("findall", Term("x"), Term(",", Term("p"), Term("q")), List(null, Term(",", Term("a"), Term("b")))));
		// Parentheses appear only where precedence or associativity needs them. Left-associative
		// "-" keeps a - b bare but brackets (c - d). Comma terms used as arguments or list items
		// are bracketed.
		Assert.Equal(
			"(a + b) * c = a - b - (c - d)." + Environment.NewLine +
			"findall(x,(p , q),[(a , b)])." + Environment.NewLine, nested.ToString());
	}
}
