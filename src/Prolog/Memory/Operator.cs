namespace Prolog.Memory
{
	/// <summary>
	/// Class providing operator member
	/// </summary>
	public class Operator
	{
        /// <summary>
        /// Operator precedence
        /// </summary>
		int _precedence;
        /// <summary>
        /// Operator type
        /// </summary>
        OperatorType _type;
        /// <summary>
        /// Operator name
        /// </summary>
        string _name;
        /// <summary>
        /// Gets the precedence of the operator, where 1200
        /// is the highest priority and 0 the lowest one.
        /// </summary>
        public int Precedence{
            // Higher values bind more loosely; the Operators list is kept sorted by this value
            // from low to high.
            get {
                return _precedence;
            }
        }

        /// <summary>
        /// Gets the type of the operator as being an instance of <see cref="OperatorType"/>
        /// </summary>
        public OperatorType Type{
            get {
                return _type;
            }
        }

        /// <summary>
        /// Gets the name of the operator
        /// </summary>
        public string Name{
            get {
                return _name;
            }
        }
        
        /// <summary>
        /// Creates an initialized instance of the <see cref="Operator"/> providing
        /// <param name="precedence"/>, <param name="type"/> and <param name="name"/>
        /// as construction parameters
        /// </summary>
		public Operator(int precedence, OperatorType type, string name)
		{
            _precedence=precedence;
            _type=type;
            _name=name;
		}

        /// <summary>
        /// Checks if the operator is defined as unary
        /// </summary>
        public bool IsUnary{
            get {
                // Types with a single x or y next to f take one argument.
                switch(_type)
                {
                    case OperatorType.fx:
                    case OperatorType.fy:
                    case OperatorType.xf:
                    case OperatorType.yf:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if the operator is defined as binary
        /// </summary>
        public bool IsBinary{
            get {
                // Types with an operand on both sides of f take two arguments; one name can be
                // registered both as unary and as binary.
                switch(_type)
                {
                    case OperatorType.xfx:
                    case OperatorType.xfy:
                    case OperatorType.yfx:
                    case OperatorType.yfy:
                        return true;
                }
                return false;
            }
        }
	}
}
