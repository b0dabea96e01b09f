/*
 * Lists eight operator types numbered 0 to 7, grouped by where the f sits: infix, then prefix,
 * then postfix.
 */
using System;
namespace Prolog.Memory
{
#region OperatorType
	public enum OperatorType
	{
		xfx = 0,
		xfy = 1,
		yfx = 2,
		yfy = 3,
		fx = 4,
		fy = 5,
		xf = 6,
		yf = 7
	}
#endregion
}
