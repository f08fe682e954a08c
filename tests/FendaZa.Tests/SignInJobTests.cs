using System;
using System.IO;
using System.Linq;
using System.Threading;
using SQLite;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>The sign-in jobs: sign in and sync the catalogue, cancel, silent sign-in, test catalogue, resume.</summary>
    public class SignInJobTests
    {
        static SQLiteConnection Database(AppSession app)
        {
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
                app.Type("tap " + provider).Expect("---- dialog: " + provider, "button: Sign in", "button: Cancel");
                app.Type("tap Sign in").ExpectWithin(60, "==== < Devices");
                app.Quit();
                using (var db = Database(app))
                {
                    var device = db.Table<DeviceInfo>().Single();
                    Assert.Equal("LW-0", device.DeviceBleName);
                    Assert.NotEmpty(device.DeviceImage);

                    var designs = db.Table<DesignInfo>().OrderBy(d => d.DesignKey).ToList();
                    Assert.Equal(new[] { 1, 2, 3 }, designs.Select(d => d.DesignKey));
                    Assert.Equal(new[] { "Sunrise", "Sunrise", "Ember" }, designs.Select(d => d.DesignName));
                    Assert.All(designs, d => { Assert.NotEmpty(d.DesignImage); Assert.NotEmpty(d.DesignData); });

                    var firmware = db.Table<FirmwareInfo>().Single();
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
                app.Type("tap Cancel").Expect("---- dialog: Login Error", "Something went wrong with your login");
                app.Type("tap OK").Expect("==== Sign In");
                Thread.Sleep(500);
                Assert.StartsWith("==== Sign In", app.Screen);
                Assert.DoesNotContain("dialog", app.Screen);
                app.Type("tap Twitter").Expect("---- dialog: Twitter", "button: Sign in");
            }
        }

        [Fact]
        public void NextStartSignsInSilentlyWithTheSavedAccount()
        {
            string home;
            using (var first = new AppSession())
            {
                home = first.Home;
                first.SignIn("Facebook");
            }
            using (var next = new AppSession(home: home))
            {
                next.ExpectWithin(60, "(loading: Signing in)", "==== < Devices");
                Assert.DoesNotContain("dialog: Facebook", next.Output);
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
                Assert.DoesNotContain("dialog", app.Recent);
                foreach (var catalogue in new[] { "Test", "Normal", "Test" })
                {
                    app.Type("tap milelinlogo.png 7").Expect("---- dialog", "  " + catalogue);
                    app.Type("tap OK").Expect("==== Sign In");
                    Thread.Sleep(1200);
                }
                app.SignIn();
                app.Quit();
                using (var db = Database(app))
                {
                    Assert.Equal("Meadow", db.Find<DesignInfo>(5).DesignName);
                    Assert.Equal(3, db.Find<FirmwareInfo>(2).FirmwareMinorVersion);
                }
            }
        }

        [Fact]
        public void ResumeAfterLongInactivitySignsInAgain()
        {
            using (var app = new AppSession(inProcess: true))
            {
                app.SignIn();
                app.Type("sleep").Expect("(asleep)");
                app.OnMainThread(() =>
                {
                    AppProps.LastSleep = DateTime.Now.AddMinutes(-20);
                    var account = AppProps.GetLastLoginAccount();
                    account.Properties["lastlogin"] = DateTime.Now.AddHours(-13).Ticks.ToString();
                    AppProps.SaveLastLoginAccount(account);
                });
                app.Type("resume").ExpectWithin(60, "==== Sign In", "(loading: Signing in)", "==== < Devices");

                app.Type("sleep").Expect("(asleep)");
                app.Type("resume").Expect("(resumed)");
                Thread.Sleep(1000);
                Assert.DoesNotContain("Sign In", app.Recent);
                Assert.StartsWith("==== < Devices", app.Screen);
            }
        }
    }
}
