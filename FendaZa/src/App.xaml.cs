/*
 * Builds the application shell: it sets global AWS SDK logging and region, puts the login page at
 * the root of a navigation stack, and keeps both pages in static fields for other code to reach.
 * When a playlist page leaves the stack, its BLE device and the page itself are disposed. OnSleep
 * records the sleep time in AppProps, and OnResume reads it together with the stored last-login
 * time to decide whether to send the user back to the login page.
 */
using System;

using Xamarin.Auth;
using Xamarin.Forms;

using Amazon.Util;
using Amazon.CognitoIdentity;
using Amazon.Runtime;
using Amazon.S3;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Extensions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;

using static FendaZa.BLEDevice;
using Telerik.XamarinForms.DataControls.ListView;
using Acr.UserDialogs;
using System.Diagnostics;
using Amazon;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using Newtonsoft.Json;
using static Plugin.Permissions.PermissionsImplementation;

namespace FendaZa
{
    public class App : Application
    {
        public static NavigationPage OurNavigationPage = null;
        protected static LoginPage OurLoginPage = null;
        public static String LocalFilePath = null;

        public static SQLite.SQLiteConnection GarroViaDataBase = null;

        public static ResourceDictionary ResourceDictionary = new ResourceDictionary()
		{
			{ "major_version", "0" },

			{ "background_color", Color.FromRgb(30,30,30) },
			{ "header_background_color", Color.FromRgb(45,45,45) },
            { "text_color", Color.White },
            { "button_border_color", Color.White },
            { "navbar_background_color", Color.FromRgb(65, 27, 107) },
            { "navbar_text_color", Color.White },
            { "picker_background_color", Color.DimGray },
            { "picker_text_color", Color.White },
            { "playlist_playing_background_color", Color.FromRgb(32, 13, 53) },
            { "openbonding_device_background_color", Color.FromRgb(1, 6, 100) },

            { "unknown_device_background_color", Color.DimGray },
            { "link_color", Color.FromRgb(6,69,173) }
        };

        public App()
        {
            // These are process-wide settings, set before any page is built, so they are in place
            // before the pages use the SDK.
            AWSConfigs.LoggingConfig.LogMetrics = true;
            AWSConfigs.LoggingConfig.LogResponses = ResponseLoggingOption.Always;
            AWSConfigs.LoggingConfig.LogMetricsFormat = LogMetricsFormatOption.JSON;
            AWSConfigs.LoggingConfig.LogTo = LoggingOptions.SystemDiagnostics;
            AWSConfigs.AWSRegion = "us-east-1";
            // Clock skew correction lets the SDK adjust signed request times when the device clock
            // differs from the service clock.
            AWSConfigs.CorrectForClockSkew = true;
            
            OurLoginPage = new LoginPage();
            OurNavigationPage = new NavigationPage(OurLoginPage)
            {
                BarBackgroundColor = (Color)ResourceDictionary["navbar_background_color"],
                BarTextColor = (Color)ResourceDictionary["navbar_text_color"]
            };
            // Popped fires each time a page leaves the stack, which is where per-page cleanup is
            // hooked in.
            OurNavigationPage.Popped += MyNav_Popped;



           
            MainPage = OurNavigationPage;
            // GarroViaDataBase is never assigned in this class, so it is still null here unless
            // other code sets it before App is constructed.
            SQLiteDBManager.InitializeTables(GarroViaDataBase);
        }

        async void MyNav_Popped(object sender, NavigationEventArgs e)
        {
            // Only playlist pages are cleaned up here; other popped pages are left alone.
            if(e.Page is PlaylistPage)
            {
                Plugin.BLE.Abstractions.Trace.Message("Disposing BLEDevice and Playlist page");
                // The device is checked for null because a playlist page may not hold one, and it
                // is awaited so it is disposed before the page.
                if (((PlaylistPage)e.Page)._bleDevice != null)
                { 
                    await ((PlaylistPage)e.Page)._bleDevice.Dispose();
                }
                ((PlaylistPage)e.Page).Dispose();
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            AppProps.LastSleep = DateTime.Now;
        }

        /// <summary>
        /// Login is skipped if the login page is already showing, if the app slept for under 15
        /// minutes, or if the last login was under 12 hours ago; otherwise the stack returns to the
        /// login page. Example: sleeping 20 minutes fails the second test, but a login 3 hours
        /// earlier passes the third, so nothing happens.
        /// </summary>
        protected override async void OnResume()
        {
            // Handle when your app resumes
            bool mustLogin = true;

            if (OurNavigationPage.CurrentPage == OurLoginPage)
            {
                mustLogin = false;
            }
            else
            if ( (TimeSpan.FromTicks(DateTime.Now.Ticks - AppProps.LastSleep.Ticks)).TotalMinutes < 15)
            {
                mustLogin = false;
            }
            else
            {
                String lastLoginStr = AppProps.GetLastLoginAccountProperty("lastlogin");
                if (lastLoginStr != null)
                {
                    long lastLoginTicks;
                    // If parsing fails, lastLoginTicks stays 0, so the gap is measured from year 1
                    // and login is required.
                    long.TryParse(lastLoginStr, out lastLoginTicks);
                    TimeSpan diff = TimeSpan.FromTicks(DateTime.Now.Ticks - lastLoginTicks);
                    if(diff.TotalHours < 12)
                    {
                        mustLogin = false;
                    }
                }
            }

            if(mustLogin)
            {
                // The flag is set before the pop, so it is already true when the login page
                // reappears.
                OurLoginPage.firstAppearance = true;
                // The login page is the root of the stack, so popping to the root returns to it.
                await OurNavigationPage.PopToRootAsync();
            }
        }
    }
}
