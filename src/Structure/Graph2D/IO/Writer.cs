/*
 * Defines the node shapes, arrow styles and edge line styles as three enums, each numbered
 * implicitly from zero.
 */
namespace Structure.Graph2D.IO
{
#region enum NodeShape
	public enum NodeShape
	{
		Rectangle,
		Rectangle3D,
		RoundRectangle
	}
#endregion

#region enum ArrowStyle
	public enum ArrowStyle
	{
		None,
		Normal,
		Short
	}
#endregion

#region enum EdgeStyle
	public enum EdgeStyle
	{
		Normal,
		Dotted,
		Dashed
	}
#endregion
}
