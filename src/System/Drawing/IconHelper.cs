/*
 * Draws an Icon onto a new Bitmap, either at the icon's own size or scaled into 16 by 16. A null
 * icon gives null, and the caller must dispose the bitmap.
 */
using System.Drawing;

namespace System.Drawing
{
	public class IconHelper
	{
		public static Bitmap GetBitmap(Icon icon)
		{
			if (icon == null)
			{
				return null;
			}
			var bitmap = new Bitmap(icon.Width, icon.Height);
			var graphics = Graphics.FromImage(bitmap);
			try
			{
				graphics.DrawIcon(icon, 0, 0);
			}
			finally
			{
				graphics.Dispose();
			}
			return bitmap;
		}

		public static Bitmap GetSmallBitmap(Icon icon)
		{
			if (icon == null)
			{
				return null;
			}
			var bitmap = new Bitmap(16, 16);
			var graphics = Graphics.FromImage(bitmap);
			try
			{
				// Drawing into the rectangle scales the icon to fit the 16 by 16 bitmap.
				graphics.DrawIcon(icon, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
			}
			finally
			{
				graphics.Dispose();
			}
			return bitmap;
		}
	}
}
