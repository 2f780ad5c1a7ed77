using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Connect2.Foundation.Native;

namespace Connect2.Util
{
    public static class BitmapExtension
    {
        /// <summary>
        /// GetHbitmap allocates a GDI handle; WPF copies the pixels from it, and finally always
        /// deletes it. If the conversion throws, the result is null.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            BitmapSource wpfBitmap = null;
            try
            {
                wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch
            {
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
            }
            return wpfBitmap;
        }
    }
}
