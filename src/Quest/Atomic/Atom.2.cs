/*
 * Resolves integer IDs into Atom references held in a list of AtomCollection entries, each found
 * by its Factory type or its Name. Bind(atom, field, id) looks up the collection whose Factory
 * equals the field's declared type and writes the found Atom into that field by reflection.
 * Between nested BeginUpdate and EndUpdate calls, lookups that find nothing are queued. The
 * outermost EndUpdate retries each queued lookup once, so references to atoms added later in the
 * same update still get set.
 */
using System;
using System.Reflection;
using System.Collections;

namespace Quest.Atomic
{
	[Serializable()]
	public class Binder : ArrayList
	{
		/// <summary>
		/// Nesting depth of BeginUpdate calls; updateRequests exists only while this is above zero.
		/// </summary>
		private int updateLevel = 0;
		private ArrayList updateRequests;

		new public AtomCollection this[int index]
		{
			get
			{
				return (AtomCollection)(base[index]);
			}
		}

		/// <summary>
		/// Begin update operations
		/// </summary>
		public void BeginUpdate()
		{
			if (updateLevel == 0)
			{
				updateRequests = new ArrayList();
			}
			updateLevel++;
		}

		/// <summary>
		/// End update operations
		/// </summary>
		public void EndUpdate()
		{
			updateLevel--;
			if (updateLevel == 0)
			{
				try 
				{
					foreach (UpdateRequest request in updateRequests) 
					{
						// A request that still finds nothing here is dropped without error, and
						// the finally block discards the queue even if SetValue throws.
						Atom value = Bind(request.FieldInfo.FieldType, request.ID);
						if (value != null)
						{
							request.FieldInfo.SetValue(request.Atom, value);
						}
					}
				} 
				finally 
				{
					updateRequests.Clear();
					updateRequests = null;
				}
			}
		}

		internal class UpdateRequest
		{
			public Atom Atom;
			public FieldInfo FieldInfo;
			public int ID;
		}

		private void AddUpdateRequest(Atom atom, FieldInfo field, int anID) 
		{
			UpdateRequest ur = new UpdateRequest();
			ur.Atom = atom;
			ur.FieldInfo = field;
			ur.ID = anID;
			updateRequests.Add(ur);
		}

		/// <summary>
		/// Find an AtomCollection
		/// </summary>
		public AtomCollection Bind(Type aFactory)
		{
			for (int i = 0; i < this.Count; i++)
			{
				AtomCollection current = this[i];
				if (current.Factory == aFactory)
				{
					return current;
				}
			}
			return null;
		}

		public AtomCollection Bind(string name) 
		{
			for (int i = 0; i < this.Count; i++)
			{
				AtomCollection current = this[i];
				if (current.Name == name)
				{
					return current;
				}
			}
			return null;
		}

		public Atom Bind(Type aFactory, int anID) 
		{
			AtomCollection current = Bind(aFactory);
			if (current != null)
			{
				return current[anID];
			}
			return null;
		}

		public Atom Bind(Atom atom, FieldInfo field, int anID)
		{
			Atom current = null;

			// An ID of zero binds nothing: the field is left untouched and null is returned.
			if (anID != 0) 
			{
				if (updateLevel > 0)
				{
					current = Bind(field.FieldType, anID);
					if (current == null)
					{
						AddUpdateRequest(atom, field, anID);
					}
					else
					{
						field.SetValue(atom, current);
					}
				} 
				else
				{
					current = Bind(field.FieldType, anID);
					if (current != null)
					{
						field.SetValue(atom, current);
					}
				}
			}
			return current;
		}
	}
}
