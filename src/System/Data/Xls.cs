/*
 * Saves and loads DataTables through a DbBridge opened on the full path of the given file, so the
 * file's extension picks the backend. Each call opens its own connection and disposes it, even
 * when an exception is thrown.
 */
using System.Data.Common;
using System.IO;

namespace System.Data
{
	public class Xls
	{
		public static void SaveTable(DataTable table, string fileName)
		{
			SaveTable(table, null, fileName, null);
		}

		public static void SaveTable(DataTable table, IDataReader reader, string fileName, Threading.IProgress observer)
		{
			var bridge = new DbBridge(Path.GetFullPath(fileName));
			try
			{
				string tableName = table.TableName;
				if (string.IsNullOrEmpty(tableName))
				{
					// A table without a name is written as "Sheet1".
					tableName = "Sheet1";
				}
				bridge.CreateTable(tableName, table, reader, observer);
			}
			finally
			{
				bridge.Dispose();
			}
		}

		public static DataTable LoadTable(string fileName, string tableName)
		{
			var bridge = new DbBridge(Path.GetFullPath(fileName));
			try
			{
				return bridge.LoadTable(tableName);
			}
			finally
			{
				bridge.Dispose();
			}
		}
	}
}
