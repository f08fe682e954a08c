// Stand-in for Xamarin.Forms' Android platform: Forms.Init with a headless platform (main-thread queue, timers,
// OpenUri printed as "open <uri>"), Application.Properties kept in a file, and FormsAppCompatActivity, which shows
// the loaded application on the host's screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new HeadlessPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
            DependencyService.Register<IDeserializer, FilePropertiesDeserializer>();
            IsInitialized = true;
        }
    }

    class HeadlessSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    /// <summary>Application.Properties in a file in the Personal folder, as the Android platform keeps them.</summary>
    class FilePropertiesDeserializer : IDeserializer
    {
        static string PropertiesFile
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "PropertyStore.forms"); }
        }

        static DataContractSerializer Serializer()
        {
            return new DataContractSerializer(typeof(Dictionary<string, object>));
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> result = null;
            if (File.Exists(PropertiesFile))
            {
                using (var stream = File.OpenRead(PropertiesFile))
                {
                    result = (IDictionary<string, object>)Serializer().ReadObject(stream);
                }
            }
            return Task.FromResult(result);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (var stream = File.Create(PropertiesFile))
            {
                Serializer().WriteObject(stream, new Dictionary<string, object>(properties));
            }
            return Task.CompletedTask;
        }
    }

    class HeadlessPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired { get { return !Host.IsMainThread; } }
        public string RuntimePlatform { get { return Device.Android; } }
        /// <summary>
        /// The theme is always Dark here, while the Android platform reports the theme the system
        /// is set to.
        /// </summary>
        public OSAppTheme RequestedTheme { get { return OSAppTheme.Dark; } }

        public void BeginInvokeOnMainThread(Action action) { Host.Post(action); }
        /// <summary>
        /// Any animation that needs a ticker fails in this stub, while Android's platform returns a
        /// working ticker.
        /// </summary>
        public Ticker CreateTicker() { throw new NotSupportedException("No animations without a renderer"); }
        public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
            }
        }

        public Color GetNamedColor(string name) { return Color.Default; }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                default: return 18;
            }
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Every native view measures 100 by 40 here, whatever its content or constraints,
            // while Android measures the real view.
            return new SizeRequest(new Size(100, 40));
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            // Nothing is downloaded in this stub, while the Android platform fetches the stream
            // over HTTP.
            throw new NotSupportedException("No network for " + uri);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException();
        }

        public void OpenUriAction(Uri uri) { Host.WriteLine("open " + uri); }

        public void QuitApplication() { Host.Quit(); }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Host.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>Shows App.MainPage: Android inflates the activity's views (OnCreateView), then starts the application.</summary>
        protected void LoadApplication(Application application)
        {
            OnCreateView(null, "FrameLayout", this, null);
            Application.Current = application;
            Host.Show(application);
        }
    }
}
