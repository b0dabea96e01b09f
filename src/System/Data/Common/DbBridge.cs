/*
 * Opens a database connection chosen by the file extension: .mdb and .udl go over OLE DB, .xls and
 * .dsn over ODBC, and .udl and .dsn files are read as INI files. An Adapter is picked to describe
 * the backend's SQL dialect: field quoting, string length limit, memo support and type names.
 * CreateTable drops any existing table, builds create and prepared insert statements from the
 * DataTable columns, then fills the table from the DataTable's rows or from an IDataReader while
 * reporting progress. LoadTable reads a whole table or returns null on failure. The connection
 * belongs to the bridge and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Data;
using System.Globalization;

namespace System.Data.Common
{
	public class DbBridge : IDisposable
	{
		/// <summary>
		/// Exposes only the adapter's line break. The result is a struct, so callers receive a
		/// copy.
		/// </summary>
		public AdapterSettings Configuration
		{
			get
			{
				AdapterSettings result;
				result.NewLine = adapter.newLine;
				return result;
			}
		}

		protected DbProviderFactory provider;
		protected DbConnection db;
		protected Adapter adapter;

		/// <summary>
		/// The fields are assigned only after Open succeeds. On failure the connection is disposed
		/// and the exception rethrown. The factory is kept because CreateTable creates parameters
		/// with it.
		/// </summary>
		private void TestConnection(DbProviderFactory aFactory, string connectionString)
		{
			var c = aFactory.CreateConnection();
			try
			{
				c.ConnectionString = connectionString;
				c.Open();
			}
			catch
			{
				c.Dispose();
				throw;
			}
			this.provider = aFactory;
			this.db = c;
		}

		public DbBridge(string dataSourceFile)
		{
			// Lowercasing lets ".MDB" and ".mdb" take the same branch.
			string extension = Path.GetExtension(dataSourceFile).ToLower();
			switch (extension)
			{
				case ".mdb":
				{
					var csb = new OleDbConnectionStringBuilder();
					csb.Provider = "Microsoft.Jet.OLEDB.4.0";
					csb.DataSource = dataSourceFile;
					TestConnection(OleDbFactory.Instance, csb.ConnectionString);
					this.adapter = new JetAdapter();
					break;
				}
				case ".xls":
				{
					var csb = new OdbcConnectionStringBuilder();
					csb.Driver = "Microsoft Excel Driver (*.xls)";
					csb.Add("DBQ", dataSourceFile);
					// ReadOnly 0 lets the driver accept the drop, create and insert statements
					// that CreateTable issues.
					csb.Add("ReadOnly", 0);
					TestConnection(OdbcFactory.Instance, csb.ConnectionString);
					this.adapter = new ExcelAdapter();
					break;
				}
				case ".udl":
				{
					var csb = new DbConnectionStringBuilder();
					var ini = new System.Configuration.IniFile(dataSourceFile);
					try
					{
						// The connection string is built from one value read from the file, with
						// "Provider=" in front of it.
						csb.ConnectionString = "Provider=" + ini.ReadString("oledb\\Provider", null);
					}
					finally
					{
						ini.Dispose();
					}
					TestConnection(OleDbFactory.Instance, csb.ConnectionString);
					// The adapter is chosen from the provider the opened connection reports,
					// matched case-insensitively by prefix. Any other provider gets
					// GenericAdapter.
					string provider = ((OleDbConnection)db).Provider;
					if (provider.StartsWith("Microsoft.Jet", true, CultureInfo.InvariantCulture))
					{
						this.adapter = new JetAdapter();
					}
					else if (provider.StartsWith("SQLOLEDB", true, CultureInfo.InvariantCulture))
					{
						this.adapter = new MicrosoftSqlAdapter();
					}
					else
					{
						this.adapter = new GenericAdapter();
					}
					break;
				}
				case ".dsn":
				{
					var csb = new OdbcConnectionStringBuilder();
					var ini = new System.Configuration.IniFile(dataSourceFile);
					try
					{
						// Every key in the ODBC section goes into the connection string. The
						// Driver value then decides between ExcelAdapter and GenericAdapter.
						NameValueCollection section = ini.ReadSection("ODBC");
						foreach (string key in section.AllKeys)
						{
							csb.Add(key, section[key]);
						}
					}
					finally
					{
						ini.Dispose();
					}
					TestConnection(OdbcFactory.Instance, csb.ConnectionString);
					string driver = csb.Driver;
					if (driver.StartsWith("Microsoft Excel Driver", true, CultureInfo.InvariantCulture))
					{
						this.adapter = new ExcelAdapter();
					}
					else
					{
						this.adapter = new GenericAdapter();
					}
					break;
				}
				default:
					throw new DataException("Unsupported data source file");
			}
		}

		#region Dispose
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer path does nothing; only an explicit Dispose releases the connection.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (db != null)
				{
					db.Dispose();
				}
				db = null;
			}
		}

		~DbBridge()
		{
			Dispose(false);
		}
		#endregion

		/// <summary>
		/// Commands starting with "select " (any case) run through ExecuteScalar, and any exception
		/// turns into null. Other commands run through ExecuteNonQuery, and their exceptions
		/// propagate. CreateTable relies on the null to detect a missing table.
		/// </summary>
		protected object Execute(string sqlCommand)
		{
			var command = db.CreateCommand();
			try
			{
				command.CommandText = sqlCommand;
				if (sqlCommand.StartsWith("select ", true, CultureInfo.InvariantCulture))
				{
					try
					{
						return command.ExecuteScalar();
					}
					catch
					{
						return null;
					}
				}
				else
				{
					command.ExecuteNonQuery();
					return null;
				}
			}
			finally
			{
				command.Dispose();
			}
		}

		public DataTable LoadTable(string tableName)
		{
			var command = db.CreateCommand();
			try
			{
				command.CommandText = string.Format("select * from {0}", tableName);
				var reader = command.ExecuteReader();
				try
				{
					var result = new DataTable();
					try
					{
						result.Load(reader);
						return result;
					}
					catch
					{
						result.Dispose();
						throw;
					}
				}
				finally
				{
					reader.Dispose();
				}
			}
			catch
			{
				// Any failure, including a missing table, gives null. The reader and command are
				// still disposed by the finally blocks.
				return null;
			}
			finally
			{
				command.Dispose();
			}
		}

		/// <summary>
		/// Uses the adapter's format string; for example, "[{0}]" turns Name into [Name]. A null
		/// format leaves names bare.
		/// </summary>
		protected string QuotedFieldName(string fieldName)
		{
			if (adapter.quotedFieldName == null)
			{
				return fieldName;
			}
			return string.Format(adapter.quotedFieldName, fieldName);
		}

		protected DbCommand CreateTable(string tableName, DataColumnCollection columns, DataColumn[] primaryKey)
		{
			// The count query returns non-null only when it succeeds, that is, when the table
			// exists, and only then is the table dropped.
			if (Execute(string.Format("select count(*) from {0}", tableName)) != null)
			{
				Execute(string.Format("drop table {0}", tableName));
			}
			string insertFields = "";
			string insertParams = "";
			string createFields = "";
			string createPrimaryKey = "";
			var command = db.CreateCommand();
			try
			{
				foreach (DataColumn column in columns)
				{
					// A separator goes before every column after the first, in all three lists at
					// once.
					if (!string.IsNullOrEmpty(insertFields))
					{
						insertFields += ",";
						insertParams += ",";
						createFields += ",";
					}
					// Key columns are collected in table column order, not in the order of the
					// primaryKey array.
					if (primaryKey != null)
					{
						foreach (var i in primaryKey)
						{
							if (i.ColumnName == column.ColumnName)
							{
								if (!string.IsNullOrEmpty(createPrimaryKey))
								{
									createPrimaryKey += ",";
								}
								createPrimaryKey += QuotedFieldName(column.ColumnName);
								break;
							}
						}
					}
					insertFields += QuotedFieldName(column.ColumnName);
					insertParams += "?";
					// Parameters are named after their columns so the fill loops can look them up
					// by name. The insert uses positional ? markers, so the parameters are added
					// in column order.
					var p = provider.CreateParameter();
					p.ParameterName = column.ColumnName;
					if (column.DataType == typeof(string))
					{
						p.DbType = DbType.String;
						p.Size = column.MaxLength;
						// Example: a column of length 1000 becomes the memo type on an adapter
						// that allows memos (limit 255). On one that does not, the size is clipped
						// to 255 and the column is text(255).
						if (p.Size > adapter.maxStringLength && !adapter.memoFieldSupported)
						{
							// String is too long and can't be saved as memo field
							p.Size = adapter.maxStringLength;
						}
						if (p.Size > adapter.maxStringLength)
						{
							createFields += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Memo));
						}
						else
						{
							createFields += string.Format("{0} {1}({2})", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.String), p.Size);
						}
					}
					else if (column.DataType == typeof(float) || column.DataType == typeof(double))
					{
						p.DbType = DbType.Double;
						createFields += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Float));
					}
					else
					{
						// Every type that is not a string, float or double is created as an
						// integer column with an Int32 parameter.
						p.DbType = DbType.Int32;
						createFields += string.Format("{0} {1}", QuotedFieldName(column.ColumnName), adapter.GetDataType(Adapter.DataType.Integer));
					}
					p.IsNullable = true;
					command.Parameters.Add(p);
				}
				if (string.IsNullOrEmpty(createPrimaryKey))
				{
					Execute(string.Format("create table {0} ({1})", tableName, createFields));
				}
				else
				{
					// The adapter's clause goes inside the parentheses after the fields, such as
					// ",constraint pk_T primary key([A])". Adapters returning "" create no key.
					Execute(string.Format("create table {0} ({1} {2})", tableName, createFields, adapter.GetPrimaryKeyClauseForCreateTable(tableName, createPrimaryKey)));
				}
				command.CommandText = string.Format("insert into {0}({1}) values ({2})", tableName, insertFields, insertParams);
				// The prepared command goes to the caller, who must dispose it. It is disposed
				// here only when building it fails.
				command.Prepare();
			}
			catch
			{
				command.Dispose();
				throw;
			}
			return command;
		}

		/// <summary>
		/// String columns with no MaxLength get the longest value found, at least minLength, so the
		/// created column is sized to the data. Rows that a reader brings are not known ahead, so
		/// there minLength is int.MaxValue and the column is as wide as the backend allows.
		/// </summary>
		private void UpdateTableColumns(DataTable table, int minLength)
		{
			var fixedLengthColumns = new List<DataColumn>();
			var maxLengths = new List<int>();
			foreach (DataColumn column in table.Columns)
			{
				if (column.DataType == typeof(string))
				{
					// Only string columns without a length limit (MaxLength 0 or less) are sized.
					// This changes the caller's DataTable schema.
					if (column.MaxLength <= 0)
					{
						fixedLengthColumns.Add(column);
						maxLengths.Add(minLength);
					}
				}
			}
			if (fixedLengthColumns.Count == 0)
			{
				return;
			}
			foreach (DataRow row in table.Rows)
			{
				for (int i = 0; i < fixedLengthColumns.Count; i++)
				{
					var column = fixedLengthColumns[i];
					if (!row.IsNull(column))
					{
						string value = row[column].ToString();
						int length = value.Length;
						if (length > maxLengths[i])
						{
							maxLengths[i] = length;
						}
					}
				}
			}
			for (int i = 0; i < fixedLengthColumns.Count; i++)
			{
				var column = fixedLengthColumns[i];
				// Example: values "ab" and "abcde" with minLength 1 give MaxLength 5. With
				// int.MaxValue no value can raise it.
				column.MaxLength = maxLengths[i];
			}
		}

		public void CreateTable(string tableName, DataTable sourceTable)
		{
			CreateTable(tableName, sourceTable, null, null);
		}

		/// <summary>
		/// The observer is opened with the row count only when rows come from the table, since a
		/// reader's count is unknown. Step receives the zero-based row index, and Close runs in all
		/// cases.
		/// </summary>
		public void CreateTable(string tableName, DataTable sourceTable, IDataReader rowReader, Threading.IProgress observer)
		{
			bool hasObserver = observer != null;
			bool hasReader = rowReader != null;
			if (hasObserver && !hasReader)
			{
				observer.Open(0, (ulong)sourceTable.Rows.Count);
			}
			try
			{
				// With a reader the string columns get int.MaxValue, so they become memo fields,
				// or the adapter's maximum length where memos are not supported.
				UpdateTableColumns(sourceTable, hasReader ? int.MaxValue : 1);
				var command = CreateTable(tableName, sourceTable.Columns, sourceTable.PrimaryKey);
				try
				{
					ulong rowsLoaded = 0;
					if (hasReader)
					{
						while (rowReader.Read())
						{
							for (int i = 0; i < sourceTable.Columns.Count; i++)
							{
								// Reader fields are matched to table columns by position, so the
								// reader must use the table's column order.
								var p = command.Parameters[sourceTable.Columns[i].ColumnName];
								if (rowReader.IsDBNull(i))
								{
									p.Value = DBNull.Value;
								}
								else
								{
									// Each non-null value is sent as its ToString text, whatever
									// the parameter's DbType.
									string value = rowReader.GetValue(i).ToString();
									if (p.DbType == DbType.String)
									{
										int length = value.Length;
										if (length > p.Size)
										{
											// Overlong text is cut so that it ends in "..." and
											// fits exactly; for example, a 300-character value
											// with Size 255 keeps 252 characters plus "...".
											value = value.Substring(0, p.Size - 3) + "...";
										}
									}
									p.Value = value;
								}
							}
							command.ExecuteNonQuery();
							if (hasObserver)
							{
								observer.Step(rowsLoaded);
								rowsLoaded++;
							}
						}
					}
					else
					{
						foreach (DataRow row in sourceTable.Rows)
						{
							foreach (DataColumn column in sourceTable.Columns)
							{
								var p = command.Parameters[column.ColumnName];
								if (row.IsNull(column))
								{
									p.Value = DBNull.Value;
								}
								else
								{
									string value = row[column].ToString();
									if (p.DbType == DbType.String)
									{
										int length = value.Length;
										if (length > p.Size)
										{
											value = value.Substring(0, p.Size - 3) + "...";
										}
									}
									p.Value = value;
								}
							}
							command.ExecuteNonQuery();
							if (hasObserver)
							{
								observer.Step(rowsLoaded);
								rowsLoaded++;
							}
						}
					}
				}
				finally
				{
					command.Dispose();
				}
			}
			finally
			{
				if (hasObserver)
				{
					observer.Close();
				}
			}
		}

		/// <summary>
		/// Describes one backend: the line break reported by Configuration, the longest plain
		/// string column, whether longer strings can go into a memo column, and the field-quoting
		/// format.
		/// </summary>
		protected abstract class Adapter
		{
			public string newLine;
			public int maxStringLength;
			public bool memoFieldSupported;
			public string quotedFieldName;

			public enum DataType
			{
				Integer,
				Memo,
				String,
				Float
			}

			/// <summary>
			/// Default type names; adapters override only the ones that differ. An unknown type
			/// gives null.
			/// </summary>
			public virtual string GetDataType(DataType type)
			{
				switch (type)
				{
					case DataType.Integer:
						return "integer";
					case DataType.Memo:
						return "text";
					case DataType.String:
						return "text";
					case DataType.Float:
						return "double";
					default:
						return null;
				}
			}

			/// <summary>
			/// The default adds no primary key clause, so the key is not created.
			/// </summary>
			public virtual string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return "";
			}
		}

		private class GenericAdapter : Adapter
		{
			public GenericAdapter()
			{
				newLine = "\r\n";
				maxStringLength = int.MaxValue;
				memoFieldSupported = true;
				quotedFieldName = null;
			}
		}

		private class JetAdapter : Adapter
		{
			public JetAdapter()
			{
				newLine = "\r\n";
				maxStringLength = 255;
				memoFieldSupported = true;
				quotedFieldName = "[{0}]";
			}

			public override string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return string.Format(",constraint pk_{0} primary key({1})", tableName, primaryKeyColumns);
			}
		}

		private class MicrosoftSqlAdapter : Adapter
		{
			public MicrosoftSqlAdapter()
			{
				newLine = "\r\n";
				maxStringLength = int.MaxValue;
				memoFieldSupported = true;
				quotedFieldName = "[{0}]";
			}

			public override string GetDataType(DataType type)
			{
				switch (type)
				{
					case DataType.Memo:
						return "ntext";
					case DataType.String:
						return "nvarchar";
					default:
						return base.GetDataType(type);
				}
			}

			/// <summary>
			/// Defers to the base, so this adapter also creates no primary key.
			/// </summary>
			public override string GetPrimaryKeyClauseForCreateTable(string tableName, string primaryKeyColumns)
			{
				return base.GetPrimaryKeyClauseForCreateTable(tableName, primaryKeyColumns);
			}
		}

		private class ExcelAdapter : Adapter
		{
			public ExcelAdapter()
			{
				// This adapter alone reports "\n" as its line break; the others report "\r\n".
				newLine = "\n";
				maxStringLength = 255;
				memoFieldSupported = false;
				quotedFieldName = "[{0}]";
			}
		}

		public struct AdapterSettings
		{
			public string NewLine;
		}
	}
}
