using System.IO;
using System.Text;

namespace System.Data
{
	/// <summary>
	/// Comma-separated text files with the column names in the first row. Values holding a comma,
	/// a quote or a line break are quoted, and an empty cell reads back as DBNull.
	/// </summary>
	public class Csv
	{
		public static readonly int DefaultCodePage = Encoding.Default.CodePage;

		private const char Separator = ',';

		/// <summary>
		/// Written as UTF-8 with a byte-order mark, which LoadTable detects whatever code page it
		/// is given.
		/// </summary>
		public static void SaveTable(DataTable table, string fileName)
		{
			using (var writer = new StreamWriter(fileName, false, new UTF8Encoding(true)))
			{
				var line = new StringBuilder();
				foreach (DataColumn column in table.Columns)
					AppendCell(line, column.Ordinal, column.ColumnName);
				writer.Write(line.Append("\r\n"));
				foreach (DataRow row in table.Rows)
				{
					line.Length = 0;
					foreach (DataColumn column in table.Columns)
						AppendCell(line, column.Ordinal, row.IsNull(column) ? "" : Convert.ToString(row[column]));
					writer.Write(line.Append("\r\n"));
				}
			}
		}

		private static void AppendCell(StringBuilder line, int index, string value)
		{
			if (index > 0)
				line.Append(Separator);
			if (value.IndexOfAny(new char[] { Separator, '"', '\r', '\n' }) >= 0)
				line.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
			else
				line.Append(value);
		}

		/// <summary>
		/// Every column is text. A file without a byte-order mark is read in the code page given;
		/// a missing file gives null.
		/// </summary>
		public static DataTable LoadTable(string fileName, int codePage)
		{
			if (!File.Exists(fileName))
				return null;
			string text;
			using (TextReader reader = System.Text.FileStream.CreateReader(fileName, codePage))
				text = reader.ReadToEnd();
			var table = new DataTable(Path.GetFileNameWithoutExtension(fileName));
			int position = 0;
			string[] names = ReadRow(text, ref position);
			if (names == null)
				return table;
			foreach (string name in names)
				table.Columns.Add(name, typeof(string));
			string[] cells;
			while ((cells = ReadRow(text, ref position)) != null)
			{
				DataRow row = table.NewRow();
				for (int i = 0; i < cells.Length && i < names.Length; i++)
					if (cells[i].Length > 0)
						row[i] = cells[i];
				table.Rows.Add(row);
			}
			table.AcceptChanges();
			return table;
		}

		private static string[] ReadRow(string text, ref int position)
		{
			if (position >= text.Length)
				return null;
			var cells = new Collections.Generic.List<string>();
			var cell = new StringBuilder();
			bool quoted = false;
			while (position < text.Length)
			{
				char c = text[position++];
				if (quoted)
				{
					if (c != '"')
						cell.Append(c);
					else if (position < text.Length && text[position] == '"')
						cell.Append(text[position++]);
					else
						quoted = false;
				}
				else if (c == '"')
					quoted = true;
				else if (c == Separator)
				{
					cells.Add(cell.ToString());
					cell.Length = 0;
				}
				else if (c == '\n')
					break;
				else if (c != '\r')
					cell.Append(c);
			}
			cells.Add(cell.ToString());
			return cells.ToArray();
		}
	}
}
