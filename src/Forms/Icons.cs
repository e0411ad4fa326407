/*
 * Turns a file's shell thumbnail or associated icon into Base64 PNG text, keeping the alpha
 * channel where the source has one. Both public string methods go through a bitmap stage and then
 * PngFromBitmap. An empty string comes back when no bitmap was obtained. GetThumbnail can also be
 * used on its own and returns null on any failure.
 */
namespace GARDELIX.Forms
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using GARDELIX;

    class Icons
    {
        public static string GetPNGThumbnailForFile(string strFileName)
        {
            Bitmap bmp = GetThumbnail(strFileName);

            // A file with no thumbnail yields an empty string instead of an exception.
            return bmp != null ? PngFromBitmap(BitmapToAlphaBitmap(bmp)) : "";
        }

        public static string GetPNGDataForFile(string strFileName)
        {
            using (Icon icon = Icon.ExtractAssociatedIcon(strFileName))
            using (Bitmap bitmap = IconToAlphaBitmap(icon))
                return PngFromBitmap(bitmap);
        }

        static string PngFromBitmap(Bitmap bitmap)
        {
            string result = "";

            if (bitmap != null)
            {
                using (MemoryStream readData = new MemoryStream())
                {
                    bitmap.Save(readData, ImageFormat.Png);
                    // Base64FormattingOptions.None keeps the whole output on one line.
                    result = Convert.ToBase64String(readData.ToArray(), Base64FormattingOptions.None);
                }
            }

            return result;
        }

        static Bitmap IconToAlphaBitmap(Icon ico)
        {
            WindowsAPI.ICONINFO iconInfo;
            iconInfo = new WindowsAPI.ICONINFO();
            // GetIconInfo hands back its own color and mask bitmaps, which are deleted below once
            // FromHbitmap has copied the color one.
            WindowsAPI.GetIconInfo(ico.Handle, out iconInfo);
            using (Bitmap bmp = Image.FromHbitmap(iconInfo.hbmColor))
            {
                WindowsAPI.DeleteObject(iconInfo.hbmColor);
                WindowsAPI.DeleteObject(iconInfo.hbmMask);
                // Below 32 bits per pixel there is no alpha byte, so the icon's own conversion is
                // used instead.
                if (Image.GetPixelFormatSize(bmp.PixelFormat) < 32)
                    return ico.ToBitmap();
                // The bitmap from FromHbitmap does not treat its fourth byte as alpha, so the
                // pixels are reread as ARGB.
                return BitmapToAlphaBitmap(bmp);
            }
        }

        static Bitmap BitmapToAlphaBitmap(Bitmap bmp)
        {
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Locked in the bitmap's own format so the raw bytes, including the fourth byte of
            // each pixel, are exposed unchanged.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, bmp.PixelFormat);
            // The pixels of bmp, read as ARGB, are copied while locked, so the result owns its memory.
            Bitmap dstBitmap;
            using (Bitmap view = new Bitmap(bmpData.Width, bmpData.Height, bmpData.Stride, PixelFormat.Format32bppArgb, bmpData.Scan0))
                dstBitmap = view.Clone(rect, PixelFormat.Format32bppArgb);
            bmp.UnlockBits(bmpData);
            return dstBitmap;
        }

        public static Bitmap GetThumbnail(string strFileName)
        {
            try
            {
                WindowsAPI.IShellItemImageFactory fact;
                int hr = WindowsAPI.SHCreateItemFromParsingName(strFileName, IntPtr.Zero, typeof(WindowsAPI.IShellItemImageFactory).GUID, out fact);

                if (hr == 0)
                {
                    IntPtr hbmp;
                    // SIIGBF_THUMBNAILONLY asks for a real thumbnail with no icon fallback, so
                    // files without one fail here and end with null.
                    hr = fact.GetImage(new Size(256, 256), WindowsAPI.SIIGBF.SIIGBF_THUMBNAILONLY, out hbmp);

                    if (hr == 0)
                    {
                        // FromHbitmap copies the pixels, so the shell's bitmap handle is deleted
                        Bitmap thumbnail = Image.FromHbitmap(hbmp);
                        WindowsAPI.DeleteObject(hbmp);
                        return thumbnail;
                    }
                }
            }
            catch { }

            return null;
        }
    }
}
