using System.Collections.Generic;

namespace Prolog.Memory
{
	/// <summary>
    /// Class providing support for collections of <see cref="Operator"/>
    /// objects
	/// </summary>
	public class Operators
	{
        private class PrecedenceComparer : Comparer<Operator>
        {
            public override int Compare(Operator x, Operator y)
            {
                // Subtraction is used as the comparison; with the values used here (0 to 1200) it
                // cannot overflow.
                return x.Precedence - y.Precedence;
            }
        }

        /// <summary>
        /// Gets the number of operators in the collection
        /// </summary>
        public int Count{
            get {
                return _items.Count;
            }
        }

        /// <summary>
        /// Gets the <see cref="Operator"/> instance at the position <paramref name="index"/>
        /// </summary>
        public Operator this[int index]
        {
            get
            {
                return _items[index];
            }
        }

        /// <summary>
        /// Adds <see cref="Operator"/> instance <paramref name="item"/> to the collection
        /// </summary>
        /// <param name="item">Operator to be added</param>
        public void Add(Operator item)
        {
            // At most one binary operator is kept per name; a new binary entry replaces the old
            // one, whatever its precedence.
            if(item.IsBinary)
            {
                for(int i=0; i<Count; i++)
                {
                    Operator found=(Operator)this[i];
                    if(found.Name==item.Name)
                    {
                        if(found.IsBinary)
                        {
                            _items.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            else if(item.IsUnary)
            {
                // The same replacement rule applies separately to unary operators, so a unary and
                // a binary entry with one name can exist together.
                for(int i=0; i<Count; i++)
                {
                    Operator found=(Operator)this[i];
                    if(found.Name==item.Name)
                    {
                        if(found.IsUnary)
                        {
                            _items.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            // The list is sorted again after every insert, so lookups below always see the entries
            // ordered by rising precedence.
            _items.Add(item);
            // List.Sort is not stable, so entries with equal precedence may change their relative
            // order on each insert.
            _items.Sort(new PrecedenceComparer());
        }

        /// <summary>
        /// Adds operator located at <paramref name="precedence"/> and <paramref name="type"/>
        /// with <paramref name="name"/>
        /// </summary>
        /// <param name="precedence">precedence of the operator</param>
        /// <param name="type">type of the operator</param>
        /// <param name="name">name of the operator</param>
        public void Add(int precedence, OperatorType type, string name)
        {
            Add(new Operator(precedence, type, name));
        }

        /// <summary>
        /// Adds several operators located at <paramref name="precedence"/> and <paramref name="type"/>
        /// </summary>
        /// <param name="precedence">precedence of the operator</param>
        /// <param name="type">type of the operator</param>
        /// <param name="names">list of operators</param>
        public void Add(int precedence, OperatorType type, string[]names)
        {
            foreach(string name in names)
            {
                Add(new Operator(precedence, type, name));
            }
        }

        /// <summary>
        /// Checks if a name is a binary operator and provides the
        /// <see cref="Operator"/> instance in <paramref name="result"/>
        /// </summary>
        /// <param name="name">name of the operator being checked</param>
        /// <param name="result">result of the operator name</param>
        /// <returns>returns true if successful or false otherwise</returns>
        public bool IsBinary(string name, out Operator result)
        {
            // A linear scan that returns the first match in precedence order; there is at most one
            // binary entry per name.
            for(int i=0; i<Count; i++)
            {
                Operator found=(Operator)this[i];
                if(found.Name==name)
                {
                    if(found.IsBinary)
                    {
                        result=found;
                        return true;
                    }
                }
            }
            result=null;
            return false;
        }

        /// <summary>
        /// Checks if a name is a binary operator
        /// </summary>
        /// <param name="name">name of the operator being checked</param>
        /// <returns>returns true if successful or false otherwise</returns>
        public bool IsBinary(string name)
        {
            Operator binary;
            return IsBinary(name, out binary);
        }

        /// <summary>
        /// Checks if a name is a unary operator and provides the
        /// <see cref="Operator"/> instance in <paramref name="result"/>
        /// </summary>
        /// <param name="name">name of the operator being checked</param>
        /// <param name="result">result of the operator name</param>
        /// <returns>returns true if successful or false otherwise</returns>
        public bool IsUnary(string name, out Operator result)
        {
            // Same scan for the unary entry of the name; it returns false with a null result when
            // none exists.
            for(int i=0; i<Count; i++)
            {
                Operator found=(Operator)this[i];
                if(found.Name==name)
                {
                    if(found.IsUnary)
                    {
                        result=found;
                        return true;
                    }
                }
            }
            result=null;
            return false;
        }

        List<Operator> _items=new List<Operator>();
    }
}
