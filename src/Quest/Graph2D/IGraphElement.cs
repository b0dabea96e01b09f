/*
 * Declares a graph element that exposes a bounding rectangle and a hit test at a point, which
 * returns an object.
 */
using System.Drawing;

namespace Quest.Graph2D
{
#region IGraphElement interface
	public interface IGraphElement
	{
		#region Interface

		Rectangle Bounds { get; }
		object HitTest(int aX, int anY);

		#endregion
	}
#endregion
}
