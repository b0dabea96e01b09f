/*
 * Keeps typed records in memory as numbered atoms with links between them, and moves them to and
 * from CSV tables. An AtomCollection holds atoms of one type at positions matching their 1-based
 * IDs and builds them through the type's parameterless constructor. On deletion it keeps IDs
 * contiguous and clears references held by collections sharing its binder. Database groups
 * collections through a binder and ties them to a storage folder: choosing a data file loads every
 * collection, and Save or Dispose writes them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Formatters.Soap;

namespace Quest.Atomic
{
    [Serializable]
    public class Atom
    {
        /// <summary>
        /// Kept out of serialization so an atom does not carry its collection along. It is null
        /// until a collection sets it, and Delete and the Select helpers need it set.
        /// </summary>
        [NonSerialized]
        public AtomCollection Owner;
        /// <summary>
        /// 1-based and equal to the atom's position in its owner plus one. NullID (0) marks an atom
        /// that is not, or is no longer, in a collection.
        /// </summary>
        public int ID;

        public Atom()
        {
        }

        public override string ToString()
        {
            return ID.ToString();
        }

        public void Delete()
        {
            Owner.Delete(this);
        }

        /// <summary>
        /// Finds atoms in the binder's collection for aFactory that refer to this atom in any
        /// linkable field.
        /// </summary>
        protected IList Select(Type aFactory)
        {
            return Select(aFactory, this);
        }

        /// <summary>
        /// Same search, limited to one field of aFactory's type.
        /// </summary>
        protected IList Select(Type aFactory, FieldInfo field)
        {
            return Owner.InternalSelect(aFactory, this, field);
        }
        
        protected IList Select(Type aFactory, Atom filter)
        {
            return Owner.InternalSelect(aFactory, filter);
        }

        /// <summary>
        /// Lists every atom of the field's type except this one, as possible values for that field.
        /// </summary>
        public IList SelectCandidates(FieldInfo field)
        {
            return Owner.InternalSelectCandidates(this, field);
        }

        public static bool IsNull(string value)
        {
            return String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Null, or any value whose string form is empty, counts as null; 0 does not.
        /// </summary>
        public static bool IsNull(object value)
        {
            if(value==null)
            {
                return true;
            }
            return IsNull(Convert.ToString(value));
        }
    }

    [Serializable]
    public class AtomCollection : ArrayList
    {
        public const int NullID = 0;
        const string defaultNewLineSeparator = "\n";
        Type pFactory;
        Binder pBinder;
        /// <summary>
        /// Passed to Csv.LoadTable when reading this collection's file.
        /// </summary>
        int pCodePage = Csv.DefaultCodePage;

        public AtomCollection(Type aFactory)
        {
            pFactory = aFactory;
        }

        public AtomCollection(Type aFactory, Binder aBinder)
        {
            pFactory = aFactory;
            pBinder = aBinder;
            // Registering with the binder makes this collection take part in Database loading,
            // saving, code page changes and cross-collection deletion.
            if (pBinder != null)
            {
                pBinder.Add(this);
            }
        }

        public int CodePage
        {
            get
            {
                return pCodePage;
            }
            set
            {
                pCodePage = value;
            }
        }

        public Type Factory
		{
			get
			{
				return pFactory;
			}
		}

        public Atom New(int ID)
        {
            // An existing atom with this ID is returned as is, so loading a row whose ID is
            // already present reuses that atom.
            Atom result=this[ID];
            if(result!=null)
            {
                return result;
            }
            // The factory type needs a public parameterless constructor.
            ConstructorInfo aConstructor=pFactory.GetConstructor(new Type[]{});
            result=(Atom)(aConstructor.Invoke(new Object[]{}));
            result.Owner=this;
            // Gaps are filled with placeholder atoms so each position keeps ID = position + 1.
            // With Count 2, New(5) appends placeholders with IDs 3, 4 and 5, then slot 4 is
            // replaced by the result with ID 5. New() with Count 2 gives ID 3.
            int id=(ID==NullID?Count+1:ID);
            while(id>Count)
            {
                Atom n=(Atom)(aConstructor.Invoke(new Object[]{}));
                n.ID=Count+1;
                n.Owner=this;
                Add(n);
            }
            result.ID=id;
            base[id-1]=result;
            return result;
        }

        /// <summary>
        /// Hides the ArrayList indexer with an ID lookup: 0 and IDs past the end give null; any
        /// other ID reads slot ID-1.
        /// </summary>
        public new Atom this[int ID]
        {
            get
            {
                if(ID==NullID)
                {
                    return null;
                }
                return (ID<=Count?(Atom)base[ID-1]:null);
            }
        }

        public Atom New()
        {
            return New(NullID);
        }

        internal void Delete(Atom item)
        {
            // An atom already holding NullID is ignored, so deleting it a second time does
            // nothing.
            if(item.ID==NullID)
            {
                return;
            }
            if(item.Owner==this)
            {
                // Before removal, each other bound collection clears its links to this atom; the
                // owner's own records clear theirs once it no longer owns the atom, below.
                if(pBinder!=null)
                {
                    foreach(AtomCollection other in pBinder)
                    {
                        if(other!=this)
						{
							other.Delete(item);
						}
                    }
                }
                // Later atoms shift down one slot and their IDs drop by one. With IDs 1 to 4,
                // deleting 2 moves atoms 3 and 4 into slots 1 and 2 as IDs 2 and 3, then the last
                // slot is removed.
                for(int i=item.ID-1+1; i<Count; i++)
                {
                    Atom x=(Atom)base[i];
                    if(x.ID!=NullID)
                    {
                        x.ID=x.ID-1;
                    }
                    base[i-1]=x;
                }
                RemoveAt(Count-1);
                // Owner is cleared first so the recursive call takes the link-clearing branch. The
                // ID is reset only after that call, because a NullID would make it return at once.
                item.Owner=null;
                Delete(item);
                item.ID=NullID;
            }
            else
            {
                // Not the owner: each atom here whose linkable field holds this exact reference
                // gets that field set to null.
                IList selected=Select(item);
                if(selected.Count>0)
                {
					FieldInfo[] fields=AtomInfo.GetFields(pFactory, AtomInfo.FieldFlags.Linkable);
                    foreach(Atom obj in selected)
                    {
						foreach(FieldInfo field in fields)
						{
							if((Atom)field.GetValue(obj)==item)
							{
                                field.SetValue(obj, null);
							}
						}
                    }
                }
            }
        }

        public string Name
        {
            get
            {
                return pFactory.Name;
            }
        }

        /// <summary>
        /// "Category" gives "Categories", "Item" gives "Items" and "Class" gives "Classes".
        /// </summary>
        public static string CollectionName(string elementName)
        {
            string result=elementName;
            if(!result.EndsWith("s"))
            {
                if(result.EndsWith("y"))
                {
                    result=result.Substring(0, result.Length-1)+"ies";
                }
                else
                {
                    result+="s";
                }
            }
            else
            {
                result+="es";
            }
            return result;
        }

        public string DisplayName
        {
            get
            {
                return CollectionName(Name);
            }
        }

        /// <summary>
        /// Passes the table's column names to AtomInfo when columns are given, and null otherwise.
        /// </summary>
        FieldInfo[] GetFields(DataColumnCollection columns)
        {
            string []columnNames=null;
            if(columns!=null)
            {
                columnNames=new string[columns.Count];
                for(int i=0; i<columns.Count; i++)
                {
                    columnNames[i]=columns[i].ColumnName;
                }
            }
            return AtomInfo.GetFields(pFactory, AtomInfo.FieldFlags.All, columnNames);
        }

        FieldInfo[] GetFields()
        {
            return GetFields((DataColumnCollection)null);
        }

        internal IList InternalSelect(Type aFactory, Atom filter)
        {
            // These helpers need a binder. The search runs on the collection the binder returns
            // for the type.
            AtomCollection collection=pBinder.Bind(aFactory);
            return collection.Select(filter);
        }

        internal IList InternalSelect(Type aFactory, Atom filter, FieldInfo field)
        {
            AtomCollection collection=pBinder.Bind(aFactory);
            return collection.Select(filter, field);
        }

        internal IList InternalSelectCandidates(Atom filter, FieldInfo field)
        {
            AtomCollection collection=pBinder.Bind(field.FieldType);
            return collection.SelectCandidates(filter);
        }

        /// <summary>
        /// References are compared. An atom is listed once even when several linkable fields match,
        /// because of the break. A type without linkable fields yields an empty list.
        /// </summary>
        public IList Select(Atom filter)
        {
            ArrayList result=new ArrayList();
            FieldInfo[] fields=AtomInfo.GetFields(pFactory, AtomInfo.FieldFlags.Linkable);
            if(fields.Length>0)
            {
                foreach(Atom obj in this)
                {
                    foreach(FieldInfo candidate in fields)
                    {
                        if((Atom)candidate.GetValue(obj)==filter)
                        {
                            result.Add(obj);
                            break;
                        }
                    }
                }
            }
            return result;
        }

        public IList SelectCandidates(Atom filter)
        {
            ArrayList result=new ArrayList();
            foreach(Atom obj in this)
            {
                if(obj!=filter)
                {
                    result.Add(obj);
                }
            }
            return result;
        }

        public IList Select(Atom filter, FieldInfo field)
        {
			ArrayList result=new ArrayList();
			foreach(Atom obj in this)
			{
                // A null filter lists the atoms whose field is unset.
                if((Atom)field.GetValue(obj)==filter)
				{
					result.Add(obj);
				}
			}
			return result;
		 }

		public IList Select(Atom filter, string fieldName)
		{
			return Select(filter, Factory.GetField(fieldName));
		}

		/// <summary>
		/// Stored strings keep "|" in place of line breaks; this restores them, so "a|b" becomes
		/// "a\nb" with the default separator.
		/// </summary>
		private static object DecodedValue(object value, string newLineSeparator)
		{
			if(value.GetType()==typeof(string))
			{
				return ((string)value).Replace("|", newLineSeparator);
			}
            return value;
		}

		private static object EncodedValue(object value, string newLineSeparator)
		{
			if(value.GetType()==typeof(string))
			{
				// "a\r\nb" becomes "a\r|b" and then "a|b" once carriage returns are dropped.
				return ((string)value).Replace(newLineSeparator, "|").Replace("\r", "");
			}
			return value;
		}

		public void Save()
		{
			Save("");
		}

		public DataTable GetDataTable()
		{
			return GetDataTable(false, defaultNewLineSeparator);
		}

		public DataTable GetDataTable(bool dbExact, string newLineSeparator)
		{
			FieldInfo[] fields=GetFields();
			DataTable table=new DataTable();
			for(int i=0; i<fields.Length; i++)
			{
				FieldInfo field=fields[i];
				DataColumn column=new DataColumn();
				column.ColumnName=field.Name;
                column.DataType = field.FieldType;
                // With dbExact, each string column's MaxLength starts at 1 and grows to its
                // longest decoded value. Values "ab" and "abcd" leave it at 4.
                if (dbExact && column.DataType == typeof(string))
                {
                    column.MaxLength = 1;
                }
				table.Columns.Add(column);
			}
			foreach(Atom obj in this)
			{
				DataRow row=table.NewRow();
				for(int i=0; i<fields.Length; i++)
				{
					FieldInfo field=fields[i];
                    object value=field.GetValue(obj);
                    // Null fields leave the cell as DBNull.
                    if (value!=null)
                    {
                        if (dbExact)
                        {
                            DataColumn column = table.Columns[i];
                            if (column.DataType == typeof(string))
                            {
                                string s = (string)DecodedValue(value, newLineSeparator);
                                int l = s.Length;
                                if (l > column.MaxLength)
                                {
                                    column.MaxLength = l;
                                }
                                row[field.Name] = s;
                            }
                            else
                            {
                                row[field.Name] = DecodedValue(value, newLineSeparator);
                            }
                        }
                        else
                        {
                            row[field.Name]=DecodedValue(value, newLineSeparator);
                        }
                    }
				}
				table.Rows.Add(row);
			}
			// Marks every row Unchanged, so the table reports no pending edits.
			table.AcceptChanges();
			return table;
		}

		public void Save(string prefix)
		{
			DataTable table=GetDataTable();
			try
			{
                // The table is disposed even when writing fails.
                Csv.SaveTable(table, FileName(prefix));
			}
			finally
			{
				table.Dispose();
			}
		}

		string FileName(string prefix)
		{
			string result=prefix;
			// For a type named Person, "" gives "Person.csv", "data" gives "data.Person.csv", and
			// "dir\\" gives "dir\\Person.csv".
			if(result!="" && !result.EndsWith(".") && !result.EndsWith("\\"))
			{
				result+=".";
			}
			return result+Name+".csv";
		}
		
		public void Load()
		{
			Load("");
		}

		/// <summary>
		/// Hook for derived collections. LoadDataTable calls it after every load, even one that
		/// throws.
		/// </summary>
		public virtual void Loaded()
		{
		}

		public void LoadDataTable(DataTable table, string newLineSeparator)
        {
            // The collection is emptied first, so a null table leaves it empty and still calls
            // Loaded.
            Clear();
            try
            {
                if (table != null)
                {
                    FieldInfo[] fields = GetFields(table.Columns);
                    DataColumn idColumn = null;
                    int columnIndex = table.Columns.IndexOf("ID");
                    if (columnIndex >= 0)
                    {
                        idColumn = table.Columns[columnIndex];
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        // A row without an ID value uses 0, so New appends it after the existing
                        // atoms.
                        int ID = 0;
                        if (idColumn != null)
                        {
                            if (!row.IsNull(idColumn))
                            {
                                object id = row[idColumn];
                                ID = Convert.ToInt32(id.ToString());
                            }
                        }
                        Atom o = New(ID);
                        for (int i = 0; i < fields.Length; i++)
                        {
                            FieldInfo field = fields[i];
                            int columnPosition = table.Columns.IndexOf(field.Name);
                            if (!row.IsNull(columnPosition))
                            {
                                object value = row[columnPosition];
                                // Atom-typed columns hold the linked atom's ID, which the binder
                                // resolves. Without a binder, such links are skipped.
                                if (field.FieldType.IsSubclassOf(typeof(Atom)))
                                {
                                    if (pBinder != null)
                                    {
                                        pBinder.Bind(o, field, Convert.ToInt32(value.ToString()));
                                    }
                                }
                                else
                                {
                                    // The cell is converted to the field's type and its line
                                    // breaks are stored as "|".
                                    field.SetValue(o, EncodedValue(
                                       Convert.ChangeType(value, field.FieldType), newLineSeparator));
                                }
                            }
                        }
                    }
                }
            }
            finally
			{
				Loaded();
			}
		}

		public void Load(string prefix)
		{
			Clear();
            DataTable table = Csv.LoadTable(FileName(prefix), CodePage);
			try
			{
                LoadDataTable(table, defaultNewLineSeparator);
            }
			finally
			{
				if(table!=null)
				{
					table.Dispose();
				}
			}
		}
    }

    public class Database : IDisposable
    {
        public Binder Collections
        {
            get
            {
                return Binder;
            }
        }

        /// <summary>
        /// Returns null when the binder yields no collection for the type.
        /// </summary>
        public Atom New(Type aFactory)
        {
            AtomCollection collection = Binder.Bind(aFactory);
            if (collection != null)
            {
                return collection.New();
            }
            return null;
        }

        protected Binder Binder = new Binder();
        protected string pHome;
        private int pCodePage = Csv.DefaultCodePage;
        private string pDataFileName;
        private System.IO.Compression.ICompressedFile pStorage;
        public bool ReadOnly = false;

        public Database()
        {
        }

        public int CodePage
        {
            get
            {
                return pCodePage;
            }
            // Applied to the collections registered at this moment; collections added later keep
            // their own code page.
            set
            {
                pCodePage = value;
                foreach (AtomCollection collection in Binder)
                {
                    collection.CodePage = pCodePage;
                }
            }
        }

        public string DataFileName
        {
            get
            {
                return pDataFileName;
            }
            set
            {
                // The old storage is made read-only if Database.ReadOnly is set, and is then
                // disposed before the new one opens.
                if (pStorage != null)
                {
                    if (!pStorage.ReadOnly)
                    {
                        pStorage.ReadOnly = ReadOnly;
                    }
                    pStorage.Dispose();
                    pStorage = null;
                }
                // An empty name becomes null, which OpenStorage turns into a NullFile.
                pDataFileName = String.IsNullOrEmpty(value) ? null : value;
                pStorage = OpenStorage(pDataFileName, FileMode.OpenOrCreate);
                // Setting Home reloads every collection from the new storage folder.
                Home = pStorage.Folder + "\\";
            }
        }

        private ICompressedFile OpenStorage(string fileName, FileMode mode)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return new NullFile();
            }
            else
            {
                return new ZipFile(fileName, mode, FileAccess.ReadWrite);
            }
        }

        public void SetOutputDataFileName(string newDataFileName)
        {
            // FileMode.Create starts a fresh storage. Every file in the current home folder is
            // then copied into it before the old storage is closed as read-only.
            ICompressedFile storage = OpenStorage(newDataFileName, FileMode.Create);
            string[] files = Directory.GetFiles(Home);
            foreach (string fileName in files)
            {
                File.Copy(fileName, Path.Combine(storage.Folder, Path.GetFileName(fileName)));
            }
            if (pStorage != null)
            {
                pStorage.ReadOnly = true;
                pStorage.Dispose();
                pStorage = null;
            }
            pStorage = storage;
            // Sets pHome directly, bypassing the Home setter, so the in-memory collections are
            // kept rather than reloaded.
            pHome = pStorage.Folder + "\\";
        }

        protected string Home
        {
            get
            {
                return pHome;
            }
            set
            {
                pHome = value;
                if (pHome != null)
                {
                    Load();
                }
            }
        }

        public string GetFileName(string fileName)
        {
            return pHome + fileName;
        }

        protected virtual void Load()
        {
            if (pHome != null)
            {
                // BeginUpdate and EndUpdate bracket the loads, and EndUpdate runs even if one
                // collection fails to load.
                Binder.BeginUpdate();
                try
                {
                    foreach (AtomCollection collection in Binder)
                    {
                        collection.Load(pHome);
                    }
                }
                finally
                {
                    Binder.EndUpdate();
                }
            }
        }

        public virtual void Save()
        {
            // Without a home folder nothing is written.
            if (pHome != null)
            {
                foreach (AtomCollection collection in Binder)
                {
                    collection.Save(pHome);
                }
            }
        }

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the first explicit Dispose saves; a finalizer run never saves.
            if (disposing && !disposed)
            {
                Save();
            }
            // Only an explicit Dispose closes the storage, which through the DataFileName setter
            // then opens a NullFile; from the finalizer the storage ends by its own finalizer.
            if (disposing)
            {
                DataFileName = null;
            }
            disposed = true;
        }

        ~Database()
        {
            Dispose(false);
        }
    }
}
