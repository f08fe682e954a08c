/*
 * Provides Android implementations of a platform service that the Xamarin.Forms Dependency
 * attribute registers for shared code: a screenshot of the current window saved as PNG, clearing
 * WebView cookies, and two image recolorings. The two image methods follow one path: decode the
 * encoded bytes, take a mutable ARGB copy, rewrite every pixel with alpha forced opaque, and
 * re-encode to PNG bytes. Capture relies on MainActivity.Context having been set to an Activity by
 * MainActivity.OnCreateView.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Java.IO;
using File = System.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(FendaZa.Droid.AndroidPlatformDependentService))]

namespace FendaZa.Droid
{

    public class AndroidPlatformDependentService : IPlatformDependentService
    {
        public void Capture()
        {
            // DateTime.Now.Ticks keeps names apart between captures; should two fall on the same
            // tick, FileMode.Create below overwrites the earlier file.
            string fileName = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath + Java.IO.File.Separator + "inline_balance_" + DateTime.Now.Ticks + ".png";
            // take screenshot
            global::Android.Views.View view = ((global::Android.App.Activity)MainActivity.Context).Window.DecorView.RootView;
            // The bitmap takes the root view's current size, so a view not yet laid out (width or
            // height 0) makes CreateBitmap throw.
            using (var bmp = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888))
            {
                var canvas = new Canvas(bmp);
                // Draw renders the whole view hierarchy through the canvas into bmp.
                view.Draw(canvas);
                //save bitmap
                using (var stream = new FileStream(fileName, FileMode.Create))
                {
                    // PNG is lossless, so Android ignores the quality value of 90.
                    bmp.Compress(Bitmap.CompressFormat.Png, 90, stream);
                    stream.Flush();
                    stream.Close();
                }
            }
        }
        public void ClearCookies()
        {
            // Clears the app-wide cookie store that every WebView in the process shares.
            Android.Webkit.CookieManager.Instance.RemoveAllCookie();
        }
        public byte[] ReadAndDeleteFile( string filename )
        {
            return null;
        }
        /// <summary>
        /// Profile 1 swaps red and green, 2 swaps red and blue, 3 swaps green and blue, and any
        /// other value keeps the colors but still makes each pixel opaque. Example with profile 2:
        /// 0x80112233 gives r=0x11, g=0x22, b=0x33 and becomes 0xFF332211.
        /// </summary>
        public byte[] ImageColorProfiler(byte[] imageData, int profile)
        {

            // Decoded bitmaps may be immutable, so a mutable ARGB_8888 copy is taken before
            // SetPixel is used; the decoded one is released at once.
            Bitmap decoded = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            Bitmap bitmap = decoded.Copy(Bitmap.Config.Argb8888, true);
            decoded.Dispose();

            for (int row = 0; row < bitmap.Height; row++)
            {
                for (int col = 0; col < bitmap.Width; col++)
                {
                    int pixel = bitmap.GetPixel(col, row);
                    // r, g and b are the red, green and blue bytes; alpha is dropped and written
                    // back as 0xff.
                    int r = (pixel >> 16) & 0xff;
                    int g = (pixel >> 8) & 0xff;
                    int b = (pixel >> 0) & 0xff;

                    switch (profile)
                    {
                        case 1:
                            int tmp = r;
                            r = g;
                            g = tmp;
                            break;

                        case 2:
                            tmp = r;
                            r = b;
                            b = tmp;
                            break;
                        case 3:
                            tmp = g;
                            g=b;
                            b = tmp;
                            break;
                        default:
                            break;
                    }
                    // unchecked is needed because 0xff000000 exceeds int.MaxValue; the fields
                    // never overlap, so the additions act as a bitwise OR.
                    pixel = unchecked((int)0xff000000) + ((r & 0xff) << 16) + ((g & 0xff) << 8) + (b & 0xff);
                    bitmap.SetPixel(col, row, new Android.Graphics.Color(pixel));
                }
            }
            var res = new MemoryStream();
            // The output is always PNG, whatever format imageData held.
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, res);
            bitmap.Dispose();
            // ToArray holds just the PNG data written, not the stream's whole buffer.
            return res.ToArray();
            
        }

        /// <summary>
        /// Scales each channel by its factor divided by 256, so even 255 darkens slightly and 0
        /// removes the channel.
        /// </summary>
        public byte[] ImageColorizer(byte[] imageData, byte red, byte green, byte blue )
        {

            Bitmap decoded = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            Bitmap bitmap = decoded.Copy(Bitmap.Config.Argb8888, true);
            decoded.Dispose();

            for (int row = 0; row < bitmap.Height; row++)
            {
                for (int col = 0; col < bitmap.Width; col++)
                {
                    int pixel = bitmap.GetPixel(col, row);
                    int r = (pixel >> 16) & 0xff;
                    int g = (pixel >> 8) & 0xff;
                    int b = (pixel >> 0) & 0xff;
                    // Multiplication binds tighter than the shift, so this is (r * red) >> 8:
                    // r=200, red=128 gives 25600 >> 8 = 100, and r=255, red=255 gives 254.
                    r = r * red >> 8;
                    g = g * green >> 8;
                    b = b * blue >> 8;
                    pixel = unchecked((int)0xff000000) + ((r & 0xff) << 16) + ((g & 0xff) << 8) + (b & 0xff);
                    bitmap.SetPixel(col, row, new Android.Graphics.Color(pixel));
                }

            }
            var res = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, res);
            bitmap.Dispose();
            return res.ToArray();

        }
    }
}
