/*
 * Converts a GDI+ Bitmap into a WPF BitmapSource through a temporary HBITMAP that is deleted once
 * created, returning null if the conversion throws.
 */
using Connect2.Foundation.Native;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
namespace Connect2.Util
{
	public static class BitmapExtension
	{
		public static BitmapSource ToBitmapSource(this Bitmap bitmap)
		{
			IntPtr hbitmap = bitmap.GetHbitmap();
			BitmapSource result = null;
			try
			{
				result = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			catch
			{
			}
			finally
			{
				NativeMethods.DeleteObject(hbitmap);
			}
			return result;
		}
	}
}
