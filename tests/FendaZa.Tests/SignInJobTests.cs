/*
 * Runs the app through AppSession against a local cloud catalogue and checks the screens and the
 * SQLite database left under the session's HOME. Sign-in syncs devices, designs and firmware into
 * that database. Cancelling shows an error, and a saved account signs in silently on the next
 * start. Seven taps on the logo toggle between the test and normal catalogues, and a resume after
 * long inactivity signs in again. Each test quits the app before opening the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>The sign-in jobs: sign in and sync the catalogue, cancel, silent sign-in, test catalogue, resume.</summary>
    public class SignInJobTests
    {
        static SQLiteConnection Database(AppSession app)
        {
            // The app's database under the session's HOME, opened only after Quit.
            return new SQLiteConnection(Path.Combine(app.Home, "Documents", "LucenWear.db"));
        }

        [Theory]
        [InlineData("Twitter")]
        [InlineData("Facebook")]
        public void SignInShowsTheDevicesPageAndSyncsTheCatalogue(string provider)
        {
            using (var app = new AppSession())
            {
                app.Expect("You must sign in");
                // Each provider opens its own dialog with Sign in and Cancel.
                app.Type("tap " + provider).Expect("---- dialog: " + provider, "button: Sign in", "button: Cancel");
                app.Type("tap Sign in").ExpectWithin(60, "==== < Devices");
                app.Do("tap Allow", "button: Allow").Expect("Click to Search Again");
                app.Type("back").Expect("==== Sign In");
                // Backing out to Sign In must not start a new sign-in within the next 3 seconds.
                Thread.Sleep(3000);
                Assert.DoesNotContain("Signing in", app.Recent);
                Assert.StartsWith("==== Sign In", app.Screen);
                app.Quit();
                using (var db = Database(app))
                {
                    var device = db.Table<DeviceInfo>().Single();
                    Assert.Equal("LW-0", device.DeviceBleName);
                    Assert.NotEmpty(device.DeviceImage);

                    var designs = db.Table<DesignInfo>().OrderBy(d => d.DesignKey).ToList();
                    // The base catalogue holds three designs, keyed 1 to 3.
                    Assert.Equal(new[] { 1, 2, 3 }, designs.Select(d => d.DesignKey));
                    Assert.Equal(new[] { "Sunrise", "Sunrise", "Ember" }, designs.Select(d => d.DesignName));
                    Assert.All(designs, d => { Assert.NotEmpty(d.DesignImage); Assert.NotEmpty(d.DesignData); });

                    var firmware = db.Table<FirmwareInfo>().Single();
                    // The synced firmware is version 0.2.
                    Assert.Equal((0, 2), (firmware.FirmwareMajorVersion, firmware.FirmwareMinorVersion));
                    Assert.NotEmpty(firmware.FirmwareData);
                }
            }
        }

        [Fact]
        public void CancelAtTheProviderShowsTheLoginErrorAndStaysOnSignIn()
        {
            using (var app = new AppSession())
            {
                app.Expect("You must sign in");
                app.Type("tap Twitter").Expect("button: Sign in");
                // Cancelling at the provider shows the Login Error dialog.
                app.Type("tap Cancel").Expect("---- dialog: Login Error", "Something went wrong with your login");
                app.Type("tap OK").Expect("==== Sign In");
                Thread.Sleep(500);
                Assert.StartsWith("==== Sign In", app.Screen);
                // No dialog comes back after OK.
                Assert.DoesNotContain("dialog", app.Screen);
                // Sign-in can be started again afterwards.
                app.Type("tap Twitter").Expect("---- dialog: Twitter", "button: Sign in");
            }
        }

        [Fact]
        public void NextStartSignsInSilentlyWithTheSavedAccount()
        {
            // More changed devices and designs than one select page holds, with a content of 0.5 read on a phone
            // whose numbers are written 0,5.
            var catalogue = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud", "simpledb.json")));
            // Keys 100 to 1099 add 1000 designs, and keys below 250 add 150 devices. With the base
            // catalogue's 1 device and 3 designs, the expected counts are 151 and 1003.
            for (var key = 100; key < 1100; key++)
            {
                if (key < 250)
                    ((JArray)catalogue["DeviceInfo_EN"]).Add(JObject.FromObject(new { Name = "device-" + key, Attributes = new Dictionary<string, string>
                        { { "DEVICE_Key", key.ToString() }, { "DEVICE_DateUpdated", "4529000" }, { "DEVICE_BLE_Name", "LW-" + key }, { "DEVICE_Deleted", "0" } } }));
                ((JArray)catalogue["DesignInfo_EN"]).Add(JObject.FromObject(new { Name = "design-" + key, Attributes = new Dictionary<string, string>
                    { { "DESIGN_Key", key.ToString() }, { "DESIGN_DateUpdated", "4529500" }, { "DESIGN_DEVICE_Key", "99" }, { "DESIGN_RedContent", "0.5" }, { "DESIGN_Deleted", "0" } } }));
            }
            // Written to its own temporary folder, so the base simpledb.json stays unchanged.
            var cloud = Path.Combine(Directory.CreateTempSubdirectory("fendaza-cloud-").FullName, "simpledb.json");
            File.WriteAllText(cloud, catalogue.ToString());

            string home;
            // In the German locale the decimal separator is a comma.
            using (var first = new AppSession(cloud: cloud, locale: "de_DE.UTF-8"))
            {
                home = first.Home;
                first.SignIn("Facebook");
                first.Quit();
                using (var db = Database(first))
                {
                    Assert.Equal(151, db.Table<DeviceInfo>().Count());
                    Assert.Equal(1003, db.Table<DesignInfo>().Count());
                    // The content must read as 0.5, not as "0.5" parsed with the locale's
                    // separators.
                    Assert.Equal(0.5m, db.Find<DesignInfo>(1099).DesignRedContent);
                }
            }

            // The firmware, released before that sync, is deleted in the cloud afterwards.
            catalogue["FirmwareInfo_EN"][0]["Attributes"]["FIRMWARE_Deleted"] = "1";
            File.WriteAllText(cloud, catalogue.ToString());
            // Reuses the first session's HOME, so the saved account is present.
            using (var next = new AppSession(home: home, cloud: cloud))
            {
                next.ExpectWithin(60, "(loading: Signing in)", "==== < Devices");
                // A silent sign-in never shows the provider dialog.
                Assert.DoesNotContain("dialog: Facebook", next.Output);
                next.Quit();
                using (var db = Database(next))
                    Assert.Empty(db.Table<FirmwareInfo>());
            }
        }

        [Fact]
        public void SevenQuickTapsOnTheLogoSwitchTheCatalogueAndSignInSyncsTheTestOne()
        {
            using (var app = new AppSession())
            {
                app.Expect("milelinlogo.png");
                app.Type("tap milelinlogo.png 6");
                Thread.Sleep(1500);
                // Six taps are not enough to show the catalogue dialog.
                Assert.DoesNotContain("dialog", app.Recent);
                // Each run of seven taps toggles the catalogue, so three runs end on Test.
                foreach (var catalogue in new[] { "Test", "Normal", "Test" })
                {
                    app.Type("tap milelinlogo.png 7").Expect("---- dialog", "  " + catalogue);
                    app.Type("tap OK").Expect("==== Sign In");
                    // The pause keeps each run of seven apart from the next.
                    Thread.Sleep(1200);
                }
                app.SignIn();
                app.Quit();
                using (var db = Database(app))
                {
                    // Design 5 and firmware 2 come from the test catalogue.
                    Assert.Equal("Meadow", db.Find<DesignInfo>(5).DesignName);
                    Assert.Equal(3, db.Find<FirmwareInfo>(2).FirmwareMinorVersion);
                }
            }
        }

        [Fact]
        public void ResumeAfterLongInactivitySignsInAgain()
        {
            // In-process, so OnMainThread can change AppProps directly.
            using (var app = new AppSession(inProcess: true))
            {
                app.SignIn();
                app.Type("sleep").Expect("(asleep)");
                app.OnMainThread(() =>
                {
                    // The last sleep is set 20 minutes back and the last login 13 hours back, so
                    // the next resume signs in again.
                    AppProps.LastSleep = DateTime.Now.AddMinutes(-20);
                    var account = AppProps.GetLastLoginAccount();
                    account.Properties["lastlogin"] = DateTime.Now.AddHours(-13).Ticks.ToString();
                    AppProps.SaveLastLoginAccount(account);
                });
                app.Type("resume").ExpectWithin(60, "==== Sign In", "(loading: Signing in)", "==== < Devices");

                app.Type("sleep").Expect("(asleep)");
                // A resume right after sleeping stays on Devices.
                app.Type("resume").Expect("(resumed)");
                Thread.Sleep(1000);
                Assert.DoesNotContain("Sign In", app.Recent);
                Assert.StartsWith("==== < Devices", app.Screen);
            }
        }
    }
}
