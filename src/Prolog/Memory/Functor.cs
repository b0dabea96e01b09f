using System;

namespace Prolog.Memory
{
	/// <summary>
	/// Structure functor
	/// </summary>
	public class Functor : ICell, ICloneable
	{
		/// <summary>
		/// Name of the functor
		/// </summary>
		string _name;
		/// <summary>
		/// Functor argurments
		/// </summary>
		ICell[] _arguments;
		/// <summary>
		/// Initializes an instance of <see cref="Functor"/> telling its name
		/// </summary>
		/// <param name="name">Name of the predefined predicate name/number of arguments</param>
		public Functor(string name)
		{
			// The id is parsed as name/arity, so "foo/2" gives a functor named foo with two empty
			// argument slots.
			this.FunctorId = name;
		}
		/// <summary>
		/// Initializes an instance of <see cref="Functor"/> telling its name and arity
		/// </summary>
		/// <param name="name">Name of the predefined predicate name/number of arguments</param>
		/// <param name="arity">Number of arguments</param>
		public Functor(string name, int arity)
		{
			_name=name;
			// A zero or negative arity leaves the argument array null, which Arity then reports as
			// zero.
			if(arity>0)
			{
				Arity=arity;
			}
		}
		/// <summary>
		/// Name of the functor
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name=value;
			}
		}
		/// <summary>
		/// Name/arity of the functor
		/// </summary>
		public string FunctorId
		{
			get
			{
				return string.Format("{0}/{1}", this.Name, this.Arity);
			}
			set
			{
				// The last slash is the separator, so a name that itself holds slashes such as
				// "//2" still splits into "/" and 2.
				int i= value.LastIndexOf('/');
				if(i<0)
				{
					this.Name=value;
					this.Arity=0;
				}
				else
				{
					this.Name=value.Substring(0,i);
					this.Arity=int.Parse(value.Substring(i+1));
				}
			}
		}
		/// <summary>
		/// Get/Sets the number of arguments of the functor
		/// </summary>
		public int Arity
		{
			get
			{
				// Arity is derived from the argument array and never stored on its own; a null
				// array means zero arguments.
				return (_arguments==null?0:_arguments.Length);
			}
			set
			{
				int arity=this.Arity;
				if(value!=arity)
				{
					if(value==0)
					{
						_arguments=null;
					}
					else
					{
						if(_arguments==null)
						{
							_arguments=new ICell[value];
						}
						else
						{
							// Resizing keeps the existing arguments up to the new length and drops
							// those beyond it.
							Array.Resize(ref _arguments, value);
						}
					}
				}
			}
		}
		/// <summary>
		/// Gets/Sets the <see cref="index"/> argument of the functor
		/// </summary>
		public ICell this[int index]
		{
			get
			{
				return _arguments[index];
			}
			set
			{
				_arguments[index]=value;
			}
		}
		/// <summary>
		/// Creates a copy of the current functor
		/// </summary>
		public object Clone()
		{
			// Clone is deep: every non-null argument is cloned in turn, and null slots stay null.
			ICell result=new Functor(Name, Arity);
			for(int i=0; i<Arity; i++)
			{
				ICell var=this[i];
				if(var!=null)
				{
					result[i]=(ICell)var.Clone();
				}
			}
			return result;
		}
	}
}
