using System;
using System.Collections.Generic;
using System.Text;

namespace Prolog.Memory
{
	/// <summary>
	/// Database of Prolog clauses
	/// </summary>
	public class Database
	{
		/// <summary>
		/// List of special symbol characters
		/// </summary>
        const string SpecialSymbols="@#$%^&></+*-=\\~`:?;,.";
		/// <summary>
		/// Instance of <see cref="Operators"/> class containing operators
		/// </summary>
		public Operators Operators{
            get {
                return _operators;
            }
        }
		private Operators _operators=new Operators();
		/// <summary>
		/// List of clauses
		/// </summary>
        List<ICell> _items=new List<ICell>();
        /// <summary>
        /// Creates an initialized instanced of <see cref="Database"/> class
        /// </summary>
		public Database()
		{
            // Operators.Add replaces an earlier operator with the same name and the same kind
            // (unary or binary), so a later line here overrides an earlier one.
            Operators.Add(1200, OperatorType.xfx, new string[]
                              {":-", "-->"});
            Operators.Add(1200, OperatorType.fx, new string[]
                              {"?-", ":-"});
            Operators.Add(1150, OperatorType.xfy, new string[]
                              {"->"});
            Operators.Add(1100, OperatorType.fx, new string[]
                              {"dynamic"});
            Operators.Add(1100, OperatorType.xfy, new string[]
                              {";"});
            Operators.Add(1000, OperatorType.xfy, new string[]
                              {","});
            Operators.Add(900, OperatorType.fy, new string[]
                              {@"\+", "not"});
            Operators.Add(700, OperatorType.xfx, new string[]
                              {"=", @"\=", "is", "=..", 
                               "==", @"\==", "=:=", @"=\=", 
                               "<", ">", "=<", ">=", 
                               "@<", "@>", "@=<", "@>="});
            Operators.Add(500, OperatorType.yfx, new string[]
                              {"+", "-", @"/\", @"\/"});
            // The same names stay registered as binary at 500 and unary here, because replacement
            // only happens within the same kind.
            Operators.Add(500, OperatorType.fx, new string[]
                              {"+", "-"});
            Operators.Add(400, OperatorType.yfx, new string[]
                              {"/", "*", ">>", "<<", ":"});
            Operators.Add(300, OperatorType.xfx, new string[]
                              {"mod"});
            Operators.Add(200, OperatorType.xfy, new string[]
                              {"^"});
        }

        /// <summary>
        /// Gets the number of <see cref="ICell"/> items in the database
        /// </summary>
        public int Length
        {
            get
            {
                return _items.Count;
            }
        }

        /// <summary>
        /// Gets the <see cref="ICell"/> item at <paramref name="index"/> position
        /// </summary>
        public ICell this[int index]
        {
            get
            {
                return _items[index];
            }
        }

        /// <summary>
        /// Inserts an <see cref="ICell"/> item at the beginning of the database
        /// </summary>
        /// <param name="item">Item to be inserted</param>
        public void Insert(ICell item)
        {
            _items.Insert(0, item);
        }

        /// <summary>
        /// Appends an <see cref="ICell"/> item at the end of the database
        /// </summary>
        /// <param name="item">Item to be appended</param>
        public void Append(ICell item)
        {
            _items.Add(item);
        }

        [Flags]
        enum NameSymbols
        {
            None = 0,
            Blank = 1 << 0,    /* CharBlank */
            Special = 1 << 1,  /* CharSpecial */
            Underscore = 1 << 2, /* CharUnderscore */
            UpperAlpha = 1 << 3, /* CharUpperAlpha */
            LowerAlpha = 1 << 4, /* CharLowerAlpha */
            Number = 1 << 5, /* CharDigit */
            Other = 1 << 6, /* CharOther */
        }
        
        /// <summary>
        /// Returns true when the character occurs anywhere in the list.
        /// </summary>
        private bool GetSymbols(char c, string list)
        {
            if (list.IndexOf(c) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The result is the union of every character class found, so "ab1" yields LowerAlpha and
        /// Number together.
        /// </summary>
        private NameSymbols GetSymbols(string name)
        {
            NameSymbols result=NameSymbols.None;
            foreach(char c in name)
            {
                switch(c)
                {
                    case ' ':
                        result|=NameSymbols.Blank;
                        break;
                    case '_':
                        result|=NameSymbols.Underscore;
                        break;
                    default:
                        if (GetSymbols(c, SpecialSymbols))
                        {
                            result |= NameSymbols.Special;
                        }
                        else if(GetSymbols(c, "0123456789"))
                        {
                            result|=NameSymbols.Number;
                        }
                        else if(GetSymbols(c, "ABCDEFGHIJKLMNOPQRSTUVWXYZ"))
                        {
                            result|=NameSymbols.UpperAlpha;
                        }
                        else if(GetSymbols(c, "abcdefghijklmnopqrstuvwxyz"))
                        {
                            result|=NameSymbols.LowerAlpha;
                        }
                        else
                        {
                            result|=NameSymbols.Other;
                        }
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Checks if the symbol is a variable name
        /// </summary>
        private bool IsVariableName(string name)
        {
            // Only the first character is checked; an uppercase letter or an underscore marks a
            // variable name. An empty name throws here.
            NameSymbols symbols = GetSymbols(name.Substring(0,1));
            return (symbols&(NameSymbols.UpperAlpha|NameSymbols.Underscore))!=0;
        }

        /// <summary>
        /// Considers if a symbol needs to be qouted or not
        /// </summary>
        private bool NeedsQuoting(string name)
        {
            // The empty atom, atoms holding an apostrophe and atoms that look like variables are
            // quoted so they are read back as atoms.
            if(name.Length==0 || name.IndexOf('\'')>=0 || IsVariableName(name))
            {
                return true;
            }
            NameSymbols symbols = GetSymbols(name);
            // A name made only of special symbols, such as ":-" or "=..", is printed without
            // quotes.
            if (symbols == NameSymbols.Special)
            {
                return false;
            }
            // Blanks, or special symbols mixed with other characters, force quoting; for example
            // "a+b" prints as 'a+b'.
            if ((symbols & NameSymbols.Blank) != 0)
            {
                return true;
            }
            if ((symbols & NameSymbols.Special) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts a symbol to its output form
        /// </summary>
        private string NameToString(string name)
        {
            if(NeedsQuoting(name))
            {
                return "'"+ name.Replace("'", "''") +"'";
            }
            return name;
        }

        public class SpecialPredicates
        {
            public const string Dot=".";
            public const string DotId="./2";
            public const string Clause=":-";
            public const string ClauseId=":-/2";
        }

        /// <summary>
        /// Checks whether <paramref name="head"/> is a list cell or not
        /// </summary>
        private bool IsListCell(ICell head)
        {
            // A null cell stands for the empty list, so it also counts as a list cell.
            if(head==null)
            {
                return true;
            }
            return head.FunctorId==SpecialPredicates.DotId;
        }

        /// <summary>
        /// Converts a list to its output format
        /// </summary>
        private string ListToString(ICell head)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            // Walks the tail links: each cell adds its head, and the loop ends at a null tail or
            // at a tail that is not a list.
            while(true)
            {
                sb.Append(ArgumentToString(head[0], 999, true));
                // This assumes head is a list cell with two arguments; a null head would fail at
                // the indexer above.
                head=head[1];
                if (head==null)
                {
                    break;
                }
                else
                {
                    if (IsListCell(head))
                    {
                        sb.Append(",");
                    }
                    else
                    {
                        // A non-list tail is printed after a bar, so a list with head a and tail X
                        // comes out as [a|X].
                        sb.Append("|");
                        sb.Append(ArgumentToString(head, 999, true));
                        break;
                    }
                }
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Convers an item to its output format
        /// </summary>
        private string CellToString(ICell item)
        {
            if(item==null)
            {
                return "[]";
            }
            // Arity zero is checked first, so an atom named "." with no arguments prints as a name
            // and not as a list.
            if(item.Arity==0)
            {
                return NameToString(item.Name);
            }
            if(IsListCell(item))
            {
                return ListToString(item);
            }
            // Only two-argument terms whose name is a registered binary operator print in infix
            // form; all others print as name(args).
            if(item.Arity==2)
            {
                Operator op;
                if(Operators.IsBinary(item.Name, out op))
                {
                    StringBuilder sbb = new StringBuilder();
                    // A 'y' side of the operator type takes an argument of the same precedence
                    // without parentheses, an 'x' side only a lower one.
                    sbb.Append(ArgumentToString(item[0], op.Precedence, op.Type==OperatorType.yfx || op.Type==OperatorType.yfy));
                    sbb.Append(" ");
                    sbb.Append(NameToString(item.Name));
                    sbb.Append(" ");
                    sbb.Append(ArgumentToString(item[1], op.Precedence, op.Type==OperatorType.xfy || op.Type==OperatorType.yfy));
                    return sbb.ToString();
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(NameToString(item.Name));
            sb.Append("(");
            for (int i=0; i<item.Arity; i++)
            {
                if (i>0)
                {
                    sb.Append(",");
                }
                sb.Append(ArgumentToString(item[i], 999, true));
            }
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Puts an operator term in parentheses when its precedence is above
        /// <paramref name="precedence"/>, or equal to it where <paramref name="equal"/> is false,
        /// so that it reads back as the same term
        /// </summary>
        private string ArgumentToString(ICell item, int precedence, bool equal)
        {
            Operator op;
            if(item!=null && item.Arity==2 && !IsListCell(item) && Operators.IsBinary(item.Name, out op)
                && (op.Precedence>precedence || (op.Precedence==precedence && !equal)))
            {
                return "(" + CellToString(item) + ")";
            }
            return CellToString(item);
        }

		/// <summary>
		/// Converts a <see cref="Database"/> instance to its output string representation
		/// </summary>
		/// <returns>String representation of the database</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for(int i=0; i<Length; i++)
            {
                sb.Append(CellToString(this[i]));
                // Every clause is ended with a period and a line break.
                sb.AppendLine(".");
            }
            return sb.ToString();
        }
    }
}
