using System;
using System.Drawing;



namespace Quest.Graph2D.Gui
{
	/// <summary>
	/// Describe the graph and panel position in order to display graph properly.
	/// It won't be sufficient to transform clicks etc, but this is exactly what
	/// is required.
	/// </summary>
	public class ViewPosition: ICloneable
	{
		/// <summary>
		/// Plain scale and centre values; Equals and GetHashCode compare by value.
		/// </summary>
		public float Zoom = 1;
		public Point GraphCenter = new Point(0, 0);

		#region ICloneable Members

		public object Clone()
		{
			ViewPosition rc = new ViewPosition();
			rc.Zoom = Zoom;
			rc.GraphCenter = GraphCenter;
			return rc;
		}

		#endregion
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;

			ViewPosition vpos = (ViewPosition)obj;
			return Zoom.Equals(vpos.Zoom) && GraphCenter.Equals(vpos.GraphCenter);
		}

		public override int GetHashCode()
		{
			// Built from the same two fields that Equals compares, so equal instances hash alike.
			return Zoom.GetHashCode() ^ GraphCenter.GetHashCode();
		}
	}
}
