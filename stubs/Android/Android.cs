// Stand-in for the parts of Mono.Android that the Android head calls: views, bitmaps (PNG decoded and encoded for
// real with BigGustave), resources, storage folders and cookies.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BigGustave;

namespace Android.Util
{
    public interface IAttributeSet { }
}

namespace Android.Widget
{
    class WidgetNamespace { }
}

namespace Android.Support.V4.Content
{
    class SupportNamespace { }
}

namespace Java.Lang
{
    class LangNamespace { }
}

namespace Java.IO
{
    public class File
    {
        public static readonly string Separator = "/";
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public static readonly string DirectoryPictures = "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            // Here the folder sits under the user's Personal folder and is created on the call,
            // while Android returns a path on shared storage that may not exist yet.
            var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), type);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Webkit
{
    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();
        /// <summary>
        /// No cookies are kept in this stub, so this does nothing, while Android's CookieManager
        /// deletes its stored cookies.
        /// </summary>
        public void RemoveAllCookie() { }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>Opens the file under Resources/ whose name the app's Resource class gives this id.</summary>
        public Stream OpenRawResource(int id)
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => SafeTypes(a)).Where(t => t.Name == "Resource" && t.IsClass))
            {
                foreach (var kind in type.GetNestedTypes())
                {
                    var field = kind.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id);
                    if (field == null)
                        continue;
                    var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", kind.Name.ToLowerInvariant());
                    var file = Directory.GetFiles(folder).First(f => System.IO.Path.GetFileNameWithoutExtension(f) == field.Name);
                    return File.OpenRead(file);
                }
            }
            throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        static Type[] SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Views
{
    public enum WindowFeatures { ActionBar = 8 }

    public class View
    {
        public int Width { get; set; } = 1080;
        public int Height { get; set; } = 1920;
        public View RootView { get { return this; } }
        /// <summary>
        /// Nothing is drawn here, so a bitmap drawn from a view keeps whatever pixels it had;
        /// Android renders the view's content into the canvas.
        /// </summary>
        public void Draw(Android.Graphics.Canvas canvas) { }
    }

    public class Window
    {
        public View DecorView { get; } = new View();
        public bool RequestFeature(WindowFeatures feature) { return true; }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public int ToArgb() { return _argb; }
    }

    public class Canvas
    {
        public Canvas(Bitmap bitmap) { }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var png = Png.Open(new MemoryStream(data, offset, length));
            var bitmap = new Bitmap(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    bitmap.SetPixel(x, y, new Color((p.A << 24) | (p.R << 16) | (p.G << 8) | p.B));
                }
            return bitmap;
        }
    }

    public class Bitmap : IDisposable
    {
        public class Config
        {
            public static readonly Config Argb8888 = new Config();
        }

        public class CompressFormat
        {
            public static readonly CompressFormat Png = new CompressFormat();
        }

        readonly int[] _pixels;

        internal Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            _pixels = new int[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(width, height);
        }

        public Bitmap Copy(Config config, bool isMutable)
        {
            var copy = new Bitmap(Width, Height);
            Array.Copy(_pixels, copy._pixels, _pixels.Length);
            return copy;
        }

        public int GetPixel(int x, int y) { return _pixels[y * Width + x]; }

        public void SetPixel(int x, int y, Color color) { _pixels[y * Width + x] = color.ToArgb(); }

        /// <summary>
        /// The format and quality are ignored and PNG is always written, while Android also writes
        /// JPEG and WEBP.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var builder = PngBuilder.Create(Width, Height, true);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int p = GetPixel(x, y);
                    builder.SetPixel(new Pixel((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24), false), x, y);
                }
            builder.Save(stream);
            return true;
        }

        public void Dispose() { }
    }
}
