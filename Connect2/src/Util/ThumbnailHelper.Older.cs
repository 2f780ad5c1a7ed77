/*
 * Produces thumbnails of files or folders through the Windows shell. A shell item is created from
 * the path and asked for an image of the requested size as a GDI bitmap handle; that handle is
 * then copied into a System.Drawing Bitmap. Arguments are validated up front and throw, while any
 * failure in the shell calls or the conversion returns null. Images of 32 bits per pixel are
 * re-read pixel by pixel so that partial transparency is carried into a 32bpp ARGB bitmap when
 * present. The native handle is deleted once the managed copy exists.
 */
using Connect2.Foundation.Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using static Connect2.Foundation.Native.NativeMethods;

namespace Connect2.Util
{
    public static class ThumbnailHelper
    {
        public static Bitmap GetThumbnailBitmap(string fullName, int width, int height)
        {
            GetImageOptions options = GetImageOptions.ThumbnailOnly;

            return GetThumbnailBitmap(fullName, width, height, options);
        }

        /// <summary>
        /// Gets the thumbnail bitmap.
        /// </summary>
        /// <param name="fullName">Name of the full.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException"></exception>
        /// <exception cref="System.ArgumentNullException"></exception>
        private static Bitmap GetThumbnailBitmap(string fullName, int width, int height, GetImageOptions options)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                throw new ArgumentNullException("fullName");
            }
            // The path must exist as either a file or a folder.
            if (!File.Exists(fullName) && !Directory.Exists(fullName))
            {
                throw new ArgumentException("The item was not found", "fullName");
            }
            if (width < 1)
            {
                throw new ArgumentException("The width was invalid.");
            }
            if (height < 1)
            {
                throw new ArgumentException("The height was invalid.");
            }
            IntPtr hbitmap;
            try
            {
                // Any shell error, which ThrowIfError turns into an exception, becomes a null
                // result.
                hbitmap = GetHBitmap(fullName, width, height, options);
            }
            catch
            {
                return null;
            }
            // FromHbitmap copies the image, so the handle can be deleted in finally while the
            // Bitmap stays usable.
            Bitmap source = Image.FromHbitmap(hbitmap);
            try
            {
                // Formats below 32 bits per pixel are returned as they are; for example, a 24bpp
                // image is returned unchanged, while a 32bpp image goes through CreateAlphaBitmap.
                return (Image.GetPixelFormatSize(source.PixelFormat) < 32) ? source : CreateAlphaBitmap(source, PixelFormat.Format32bppArgb);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Deletes the GDI handle on both the returning and the null-returning path of this
                // block.
                DeleteObject(hbitmap);
            }
        }

        /// <summary>
        /// Creates the alpha bitmap.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="targetPixelFormat">The target pixel format.</param>
        /// <returns></returns>
        private static Bitmap CreateAlphaBitmap(Bitmap source, PixelFormat targetPixelFormat)
        {
            // Copies every pixel of the source into a new bitmap of the target format. The new
            // bitmap is returned only if some pixel has alpha strictly between 0 and 255;
            // otherwise the source itself is returned.
            Bitmap bitmap = new Bitmap(source.Width, source.Height, targetPixelFormat);
            Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
            BitmapData bitmapdata = source.LockBits(rect, ImageLockMode.ReadOnly, source.PixelFormat);
            bool flag = false;
            try
            {
                for (int i = 0; i < bitmapdata.Height; i++)
                {
                    for (int j = 0; j < bitmapdata.Width; j++)
                    {
                        // Offset = Stride × row + 4 × column; with a stride of 400 bytes, pixel
                        // (j=3, i=2) is read at byte 812. The 4-byte step relies on 32bpp input,
                        // which the caller checks.
                        Color c = Color.FromArgb(Marshal.ReadInt32(bitmapdata.Scan0, (bitmapdata.Stride * i) + (4 * j)));
                        // Fully opaque or fully transparent pixels alone never set the flag.
                        if (c.A > 0 && c.A < 255)
                            flag = true;
                        bitmap.SetPixel(j, i, c);
                    }
                }
            }
            finally
            {
                // Unlocking in finally frees the source even if reading a pixel or SetPixel
                // throws.
                source.UnlockBits(bitmapdata);
            }
            return flag ? bitmap : source;
        }

        /// <summary>
        /// Gets the HBitmap.
        /// </summary>
        /// <param name="fullName">Name of the full.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        private static IntPtr GetHBitmap(string fullName, int width, int height, GetImageOptions options)
        {
            IShellItem nativeShellItem;
            // Turns the path into an IShellItem; a failing HRESULT throws before GetImage is
            // reached.
            ThrowIfError(SHCreateItemFromParsingName(fullName, IntPtr.Zero, typeof(IShellItem).GUID, out nativeShellItem));
            NativeMethods.Size size = new NativeMethods.Size
            {
                cx = width,
                cy = height
            };
            IntPtr bitmap;
            // The cast queries the same COM object for IShellItemImageFactory, which is asked for
            // an image of cx by cy pixels.
            int result = ((IShellItemImageFactory)nativeShellItem).GetImage(size, options, out bitmap);
            // The COM object is released before the result is checked, so it is also released when
            // GetImage fails.
            Marshal.ReleaseComObject(nativeShellItem);
            // On success the returned handle belongs to the caller, which deletes it.
            ThrowIfError(result);

            return bitmap;
        }

        /// <summary>
        /// Throws the exception if error.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <exception cref="Exception"></exception>
        private static void ThrowIfError(int result)
        {
            // GetExceptionForHR returns null for non-failure codes, so only failing HRESULTs
            // throw.
            Exception exceptionForHR = Marshal.GetExceptionForHR(result);
            if (exceptionForHR != null)
            {
                throw exceptionForHR;
            }
        }
    }
}
