/*
 * Produces a thumbnail Bitmap for a file or folder through the Windows shell image factory.
 * Arguments are checked first, and a shell failure yields null. The returned HBITMAP is wrapped
 * with Image.FromHbitmap. A 32-bit result is rebuilt as ARGB only when it has partly transparent
 * pixels. The native HBITMAP is freed in a finally block once the managed copy exists.
 */
using Connect2.Foundation.Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using static Connect2.Foundation.Native.NativeMethods;

namespace Connect2.Util {
    public static class ThumbnailHelper {
        /// <summary>
        /// Public entry that always asks the shell to scale the image up to the requested size.
        /// </summary>
        public static Bitmap GetThumbnailBitmap(string fullName, int width, int height) {
            GetImageOptions options = GetImageOptions.ScaleUp;
            return GetThumbnailBitmap(fullName, width, height, options);
        }

        /// <summary>
        /// Throws for an empty path, a path that is neither a file nor a directory, or a size below
        /// 1. Shell errors or conversion errors return null instead.
        /// </summary>
        private static Bitmap GetThumbnailBitmap(string fullName, int width, int height, GetImageOptions options) {
            if (string.IsNullOrEmpty(fullName)) {
                throw new ArgumentNullException(nameof(fullName));
            }
            if (!System.IO.File.Exists(fullName) && !System.IO.Directory.Exists(fullName)) {
                throw new ArgumentException("The item was not found", nameof(fullName));
            }

            if (width < 1) {
                throw new ArgumentException("The width was invalid.");
            }

            if (height < 1) {
                throw new ArgumentException("The height was invalid.");
            }

            IntPtr ptrHbitmap;
            try {
                ptrHbitmap = GetHBitmap(fullName, width, height, options);
            }
            catch {
                return null;
            }
            Bitmap originalBitmap = Image.FromHbitmap(ptrHbitmap);

            try {
                // Formats under 32 bits per pixel cannot carry alpha, so the original is returned
                // unchanged.
                return Image.GetPixelFormatSize(originalBitmap.PixelFormat) < 32 ? originalBitmap : CreateAlphaBitmap(originalBitmap, PixelFormat.Format32bppArgb);
            }
            catch {
                return null;
            }
            finally {
                DeleteObject(ptrHbitmap);
            }
        }

        /// <summary>
        /// Copies each raw 32-bit pixel word into a new ARGB bitmap so the alpha byte is carried
        /// over. If no pixel has alpha strictly between 0 and 255, the copy is dropped and the
        /// source is returned.
        /// </summary>
        private static Bitmap CreateAlphaBitmap(Bitmap source, PixelFormat targetPixelFormat) {
            var result = new Bitmap(source.Width, source.Height, targetPixelFormat);

            Rectangle bmpBounds = new Rectangle(0, 0, source.Width, source.Height);

            var sourceData = source.LockBits(bmpBounds, ImageLockMode.ReadOnly, source.PixelFormat);

            bool hasAlpha = false;
            try {
                for (int i = 0; i < sourceData.Height; ++i) {
                    for (int j = 0; j < sourceData.Width; ++j) {
                        // The byte offset is Stride * row + 4 * column. With stride 400, row 2 and
                        // column 3 give 800 + 12 = 812.
                        Color pixel = Color.FromArgb(Marshal.ReadInt32(sourceData.Scan0, (sourceData.Stride * i) + (4 * j)));
                        if (pixel.A > 0 && pixel.A < 255) {
                            hasAlpha = true;
                        }

                        result.SetPixel(j, i, pixel);
                    }
                }
            }
            finally {
                source.UnlockBits(sourceData);
            }

            return hasAlpha ? result : source;
        }

        /// <summary>
        /// Builds a shell item from the path, then asks its image factory for an HBITMAP of the
        /// given size. The caller owns the handle and must free it with DeleteObject.
        /// </summary>
        private static IntPtr GetHBitmap(string fullName, int width, int height, GetImageOptions options) {
            ThrowIfError(SHCreateItemFromParsingName(fullName, IntPtr.Zero, typeof(IShellItem).GUID, out IShellItem factory));
            NativeMethods.Size size = new NativeMethods.Size {
                cx = width,
                cy = height
            };
            int hr = ((IShellItemImageFactory)factory).GetImage(size, options, out IntPtr ptrHbitmap);
            // Released before the HRESULT is checked, so the COM object is freed on failure as
            // well.
            Marshal.ReleaseComObject(factory);
            ThrowIfError(hr);
            return ptrHbitmap;
        }

        /// <summary>
        /// GetExceptionForHR returns null for success codes, so only failing HRESULTs throw.
        /// </summary>
        private static void ThrowIfError(int result) {
            var ex = Marshal.GetExceptionForHR(result);
            if (ex != null)
                throw ex;
        }
    }
}
