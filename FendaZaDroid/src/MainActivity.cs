/*
 * Launch activity that swaps the splash theme for the main theme, initializes dialogs, Forms,
 * authentication and the current-activity plugin, and opens the SQLite database before loading the
 * Forms App. The database is reused from the personal folder or first seeded from a raw resource.
 * It also records the latest inflating Context for the screenshot code and forwards permission
 * results to Plugin.Permissions.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Acr.UserDialogs;
using Xamarin.Auth.Presenters.XamarinAndroid;
using Java.Lang;
using Android.Content.Res;
using Android.Support.V4.Content;
using System.IO;
using SQLite;
using Xamarin.Forms.Platform.Android;

namespace FendaZa.Droid
{
    [Activity( Label = "Clara Lumé", Theme = "@style/SplashScreen", MainLauncher = true, Icon = "@drawable/milelin_icon", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTop )]
    public class MainActivity : FormsAppCompatActivity
    {
        public static Context Context { get; private set; }
        public override Android.Views.View OnCreateView(Android.Views.View parent, string name, Context context, Android.Util.IAttributeSet attrs)
        {
            // OnCreateView runs for each inflated view, so the static is overwritten with the most
            // recent context, which Capture casts to Activity.
            Context = context;
            return base.OnCreateView(parent, name, context, attrs);
        }
        protected override void OnCreate(Bundle bundle)
        {    
            // The tab and toolbar layouts, the window feature and the theme are all set before
            // base.OnCreate so creation uses them, replacing the splash theme named in the
            // attribute.
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            Window.RequestFeature( global::Android.Views.WindowFeatures.ActionBar );
            SetTheme( Resource.Style.MainTheme );
            base.OnCreate( bundle );
            

            UserDialogs.Init( this );
            global::Xamarin.Forms.Forms.Init( this, bundle );

            AuthenticationConfiguration.Init( this, bundle );
            // LocalFilePath must be set first because dbPath is derived from it.
            App.LocalFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string dbPath = System.IO.Path.Combine(App.LocalFilePath, "LucenWear.db");
            // An existing database is opened as is, keeping its data; only a missing one is seeded
            // from the Lucent resource.
            if (System.IO.File.Exists(dbPath))
            {
                 App.GarroViaDataBase = new SQLiteConnection(dbPath);
            }
            else
            {
                // The raw resource bytes are copied unchanged into a new file beside dbPath, which
                // takes dbPath's name only once whole, so a copy cut short is made again on the
                // next start. Then the connection is opened.
                using (var dbStream =  Resources.OpenRawResource(Resource.Drawable.Lucent))
                using (var dbFile = System.IO.File.Create(dbPath + ".part"))
                {
                    dbStream.CopyTo(dbFile);
                }
                // File.Create truncates any leftover .part file, so a fresh copy always starts
                // from empty before this move.
                System.IO.File.Move(dbPath + ".part", dbPath);
                App.GarroViaDataBase = new SQLiteConnection(dbPath);
            }
            // The current-activity plugin is initialized before LoadApplication so the App can
            // reach this activity while it starts.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, bundle);
            LoadApplication(new App());

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
{
    // Passes the result on to Plugin.Permissions so its pending permission requests complete, then
    // lets the base class handle it.
    Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
    base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
}

    }

}
