/*
 * Drives the app's Devices page end to end through AppSession by typing commands such as tap,
 * back, pull and garment, then matching texts on the screen and in the output. The garment command
 * changes a garment's state from the test (link button, power, brightness, battery), and "garment
 * list" reports the state that GarmentShows polls. Each test opens its own session and disposes it
 * with using; the auto-connect test passes the first session's Home to a second one, so the second
 * one starts from the same stored data. InRange narrows which garments a session can find by
 * writing a filtered copy of devices.json to a new temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>The Devices page jobs: scan, connect, pair, auto-connect, firmware update, disconnect, garment changes.</summary>
    public class DevicesJobTests
    {
        /// <summary>
        /// Every garment row ends with one of these tags: OpenBg while its bonding is open,
        /// UnknownBg while it is closed and never paired, and KnownBg once it has been paired. The
        /// tests compare only the end of the row.
        /// </summary>
        const string OpenBg = "(bg #010664)", UnknownBg = "(bg #696969)", KnownBg = "(bg #1e1e1e)";
        /// <summary>
        /// The two spaces are part of the dialog text, which is matched exactly.
        /// </summary>
        const string Unlock = "Unable to unlock device.  Try pressing link button.";

        /// <summary>A devices file holding only the named garments of the stand-in's devices.json.</summary>
        static string InRange(params string[] names)
        {
            // Reads the devices.json that sits beside the test assembly under Ble; each entry is
            // picked by its personalName.
            var all = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Ble", "devices.json")));
            // Each call gets a new temporary folder, so sessions never share one devices file.
            var path = Path.Combine(Directory.CreateTempSubdirectory("fendaza-ble-").FullName, "devices.json");
            // Entries keep their original order; a name that matches no entry is simply left out.
            File.WriteAllText(path, new JArray(all.Where(g => names.Contains((string)g["personalName"]))).ToString());
            return path;
        }

        /// <summary>The garment's row on the last screen.</summary>
        static string Row(AppSession app, string name)
        {
            // Single fails the test if the garment has no row or more than one row. The space
            // after the name keeps a longer name that starts with it from matching.
            return app.Screen.Split('\n').Single(l => l.Contains("] row: ") && l.Contains("| " + name + " "));
        }

        static int RemainingMinutes(AppSession app)
        {
            // The text after the label must be exactly hours, two-digit minutes and ":00", so
            // "2:05:00" gives 120 + 5 = 125 minutes.
            var time = Regex.Match(AppSession.After(app.Screen, "Estimated Remaining Play Time:"), @"^(\d+):(\d\d):00$");
            Assert.True(time.Success, app.Screen);
            return int.Parse(time.Groups[1].Value) * 60 + int.Parse(time.Groups[2].Value);
        }

        /// <summary>Types `garment list` until the garment's state line holds the text.</summary>
        static void GarmentShows(AppSession app, string name, string text)
        {
            // Polls for up to 30 seconds. The text must appear after "name (" with no semicolon
            // before it, so it has to fall in the first part of the garment's state line.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!Regex.IsMatch(app.Type("garment list").Expect(name + " (").Recent, Regex.Escape(name) + @" \([^;]*" + Regex.Escape(text)))
            {
                // Once the deadline has passed, the failure message carries the whole output.
                Assert.True(DateTime.Now < deadline, "Garment " + name + " never showed '" + text + "':\n" + app.Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>Signs in and allows the scan; both LW-0 garments are listed (so no auto-connect of a lone garment).</summary>
        static AppSession Scan(AppSession app)
        {
            // Allowing the location permission starts the scan. Waiting for both LW-0 garments
            // means two are in range, so neither is connected on its own.
            app.SignIn();
            app.Do("tap Allow", "button: Allow").Expect("| Aurora ", "| Borealis ");
            return app;
        }

        [Fact]
        public void ScanAsksForLocationListsSupportedGarmentsWithTheirStateAndScansAgain()
        {
            using (var app = new AppSession())
            {
                app.SignIn();
                // Signing in first asks for location permission, and the dialog names fine
                // location.
                app.Expect("---- dialog: Permission", "ACCESS_FINE_LOCATION", "button: Deny");
                // Denying leads to two explanations and then to the same permission dialog again;
                // only Allow starts the search.
                app.Type("tap Deny").Expect("---- dialog: Location Denied", "Can not continue, try again.");
                app.Type("tap OK").Expect("In order to access Bluetooth devices we need location permissions.");
                app.Type("tap OK").Expect("---- dialog: Permission", "button: Allow");
                app.Type("tap Allow").Expect("Searching...", "| Light Wear LW-0 | Aurora ", "| Light Wear LW-0 | Borealis ");
                // At the start Aurora is open for bonding and Borealis is closed and unknown.
                Assert.EndsWith(OpenBg, Row(app, "Aurora"));
                Assert.EndsWith(UnknownBg, Row(app, "Borealis"));

                // The scan ends within 30 seconds. The Pulse and HeartBand garment types must
                // never appear, because only supported garments are listed.
                app.ExpectWithin(30, "Click to Search Again");
                Assert.DoesNotContain("Pulse", app.Output);
                Assert.DoesNotContain("HeartBand", app.Output);

                // Both the search button and a pull on the list start a new scan, with the button
                // disabled while it runs.
                app.Type("tap Click to Search Again").Expect("Searching... (disabled)", "| Aurora ");
                app.ExpectWithin(30, "Click to Search Again");
                app.Type("pull Aurora").Expect("Searching... (disabled)", "| Aurora ");
            }
        }

        [Fact]
        public void ConnectingToTheOpenBondingGarmentShowsItsPlaylistPage()
        {
            using (var app = Scan(new AppSession()))
            {
                // The first connection may take up to 60 seconds before the Playlist page shows.
                app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist", "Estimated Remaining Play Time:");
                // Aurora: brightness 128 on the square-root slider, battery 6750000 of 9000000.
                Assert.Contains("] 71%", app.Screen);
                Assert.Contains("] slider: 11.31 of 15.97", app.Screen);
                Assert.Contains("] image: battery_5.png", app.Screen);
                // Here the estimate is only checked to parse in the h:mm:00 form.
                RemainingMinutes(app);
                // Once connected, the garment has closed its bonding again.
                GarmentShows(app, "Aurora", "Connected, bonding closed");
            }
        }

        [Fact]
        public void TheClosedGarmentIsRefusedUntilItsLinkButtonOpensBondingThenItIsKnown()
        {
            using (var app = Scan(new AppSession()))
            {
                app.Type("tap Borealis").Expect("---- dialog: Device Not Paired", "button: Connect", "button: Cancel");
                app.Type("tap Cancel").Expect("==== < Devices");
                // The wait of one second checks that cancelling leaves no dialog to pop up later.
                Thread.Sleep(1000);
                Assert.DoesNotContain("dialog", app.Recent);
                GarmentShows(app, "Borealis", "Disconnected");

                app.Type("tap Borealis").Expect("---- dialog: Device Not Paired");
                // Connecting while the garment's bonding is closed fails with the hint to press
                // the link button.
                app.Type("tap Connect").Expect("---- dialog: Unable to connect!", Unlock);

                // Opening bonding from the garment side lets the next scan list Borealis as open,
                // and tapping it now connects instead of asking to pair.
                app.Type("garment Borealis link").Expect("bonding open");
                app.Type("tap OK").Expect("Searching...", "| Borealis ");
                Assert.EndsWith(OpenBg, Row(app, "Borealis"));
                // Borealis carries the older firmware, so connecting offers an update; Later skips
                // it.
                app.Type("tap Borealis").Expect("---- dialog: Device Update Available");
                Assert.DoesNotContain("Device Not Paired", app.Recent);
                app.Type("tap Later").Expect("==== < Playlist");

                app.Type("back").Expect("==== < Devices", "| Borealis ");
                // After Back, Borealis is listed as known even though its bonding has closed, and
                // it connects again without the pairing dialog.
                Assert.EndsWith(KnownBg, Row(app, "Borealis"));
                GarmentShows(app, "Borealis", "bonding closed");
                app.Type("tap Borealis").Expect("---- dialog: Device Update Available");
                Assert.DoesNotContain("Device Not Paired", app.Recent);
                app.Type("tap Later").Expect("==== < Playlist");
            }
        }

        [Fact]
        public void ALoneGarmentIsConnectedAfterTheScanStartsAndTheLastOneUsedOnTheNextStart()
        {
            string home;
            // Only Aurora is in range, so the scan connects to it without a tap.
            using (var app = new AppSession(devices: InRange("Aurora")))
            {
                // The Home folder is kept so that the next session reuses this session's stored
                // data.
                home = app.Home;
                app.SignIn();
                app.Do("tap Allow", "button: Allow").Expect("(loading: Searching for devices)", "| Aurora ");
                app.ExpectWithin(30, "==== < Playlist");
                GarmentShows(app, "Aurora", "Connected");
            }
            // The second session sees both garments again, yet it connects to Aurora, the one used
            // last, and leaves Borealis disconnected.
            using (var next = new AppSession(home: home))
            {
                // No SignIn here: the shared Home lets the app start on the Devices page.
                next.ExpectWithin(60, "==== < Devices");
                next.Do("tap Allow", "button: Allow").ExpectWithin(30, "==== < Playlist");
                Assert.Contains("| Aurora ", next.Recent);
                GarmentShows(next, "Aurora", "Connected");
                GarmentShows(next, "Borealis", "Disconnected");
            }
        }

        [Fact]
        public void TheOlderFirmwareIsUpdatedOnRequestAndTheGarmentReconnects()
        {
            using (var app = new AppSession())
            {
                app.SignIn();
                // Opening Borealis's bonding before the scan lets the tap connect directly to the
                // update dialog.
                app.Type("garment Borealis link").Expect("bonding open");
                app.Do("tap Allow", "button: Allow").Expect("| Aurora ", "| Borealis ");
                app.Type("tap Borealis").Expect("---- dialog: Device Update Available", "button: Update Now", "button: Later");
                app.Type("tap Later").Expect("==== < Playlist");
                // Before the update the garment reports firmware 0.1.
                GarmentShows(app, "Borealis", "Connected, bonding closed, firmware 0.1,");

                app.Type("back").Expect("==== < Devices", "| Borealis ");
                app.Type("tap Borealis").Expect("---- dialog: Device Update Available");
                // Installing may take up to 60 seconds. Afterwards the app is back on the Playlist
                // page, with neither the update error nor the lost-connection dialog showing.
                app.Type("tap Update Now").ExpectWithin(60, "(loading: Installing software on device)", "==== < Playlist");
                Assert.DoesNotContain("Unable to update software!", app.Recent);
                Assert.DoesNotContain("Connection to device lost!", app.Recent);
                // After the update it reports firmware 0.2 and is connected again.
                GarmentShows(app, "Borealis", "Connected, bonding closed, firmware 0.2,");
            }
        }

        [Fact]
        public void BackDisconnectsAndScansAgainAndALostGarmentReturnsToTheDevicesPage()
        {
            using (var app = Scan(new AppSession()))
            {
                app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist");
                // Back disconnects the garment and starts a new scan; the garment stays on.
                app.Type("back").Expect("==== < Devices", "Searching...", "| Aurora ");
                GarmentShows(app, "Aurora", "on, Disconnected");

                app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist");
                // Switching the connected garment off brings up the lost-connection dialog, and OK
                // goes back to a new scan.
                app.Type("garment Aurora off").Expect("Connection to device lost!");
                app.Type("tap OK").Expect("==== < Devices", "Searching...");
                Thread.Sleep(1000);
                // After a second of scanning, the switched-off garment must not be listed.
                Assert.DoesNotContain("| Aurora ", app.Screen);
            }
        }

        [Fact]
        public void BrightnessAndBatteryChangedOnTheGarmentShowOnThePlaylistPage()
        {
            using (var app = Scan(new AppSession()))
            {
                app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist");
                // A design on the playlist gives the remaining time something to play.
                app.Type("tap Design Shop").Expect("==== < Design Shop", "| Ember |");
                app.Type("tap Ember").Expect("] row: ");
                // Taps the first numbered row on the screen and waits for Ember to show on the
                // playlist.
                app.Type("tap " + Regex.Match(app.Screen, @"\[(\d+)\] row: ").Groups[1].Value).ExpectWithin(60, "==== < Playlist", "| Ember (bg");
                var before = RemainingMinutes(app);
                Assert.True(before > 0, app.Screen);

                // √200 ≈ 14.14 and 14.14 / 15.97 ≈ 89%, matching the brightness slider.
                app.Type("garment Aurora brightness 200").Expect("] slider: 14.14 of 15.97", "] 89%");
                var brighter = RemainingMinutes(app);
                // A brighter garment drains faster, so the estimate must drop.
                Assert.True(brighter < before, app.Screen);

                // 1800000 of 9000000 is 20% and shows battery_2.png.
                app.Type("garment Aurora battery 1800000").Expect("] image: battery_2.png");
                // The estimate follows the charge left: 1800000 of the 6750000 before.
                Assert.InRange(RemainingMinutes(app), brighter * 1800000 / 6750000 - 1, brighter * 1800000 / 6750000 + 1);
            }
        }
    }
}
