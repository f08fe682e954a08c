/*
 * Drives the whole app through AppSession against a connected garment named Aurora. Commands are
 * typed as text such as "tap", "swipe", "pick" and "slide", and assertions are made on the printed
 * screen. Rows, Image, Until, Settled and Idle read or wait on that screen text. Add and Reconnect
 * chain page moves from the Playlist page. Each test reconnects before asserting what was written,
 * so the values checked are the ones read back from the garment rather than the ones the page
 * kept.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>The jobs on a connected garment: design shop, playlist, playlist options, colour picker, device settings.</summary>
    public class PlaylistJobTests
    {
        /// <summary>
        /// The background of the row that is playing. Tests append it to a row's text to assert
        /// which entry plays, while "(bg" alone matches any row.
        /// </summary>
        const string PlayingBg = "(bg #200d35)";

        /// <summary>The list rows of a screen (group headers are not rows).</summary>
        static string[] Rows(string screen)
        {
            // Rows carry "] row: "; group headers carry "] group: " and are left out.
            return screen.Split('\n').Where(l => l.Contains("] row: ")).ToArray();
        }

        /// <summary>The first image of a line as the screen shows it: size and average colour.</summary>
        static string Image(string line)
        {
            // Regex.Match returns an empty Value when there is no match, so a line whose only
            // image is "image: none" yields "".
            return Regex.Match(line, @"image: \d+x\d+ #[0-9a-f]{6}").Value;
        }

        static void Until(AppSession app, Func<string, bool> test)
        {
            // Polls every 50 ms for up to 30 seconds. The assert re-tests after the loop, so a
            // match at the deadline still passes, and a failure prints the whole Output.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!test(app.Screen) && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.True(test(app.Screen), "Not seen on the screen:\n" + app.Output);
        }

        /// <summary>Waits for a screen with no dialog and no progress: what the last command started has finished.</summary>
        static void Settled(AppSession app)
        {
            // A dialog or a progress marker on the screen means the last command is still running.
            Until(app, s => !s.Contains("---- dialog") && !s.Contains("(progress"));
        }

        /// <summary>
        /// After the options page closes, the Playlist page stops, saves and restarts playing with nothing changing on the
        /// screen. The host prints a screen once the app's main thread has nothing queued: a swipe shows when that work
        /// is done (a tap on a row closes the swipe again).
        /// </summary>
        static void Idle(AppSession app, string row)
        {
            // Expect waits for the swipe's Remove button, which the host only shows once the
            // queued main-thread work has run.
            app.Type("swipe " + row).Expect("button: Remove");
        }

        /// <summary>From the Playlist page: opens the Design Shop, expands the group if needed and taps the row.</summary>
        static void Add(AppSession app, string group, string row)
        {
            app.Type("tap Design Shop").Expect("==== < Design Shop", "| " + group + " |");
            // Tapping an already expanded group would collapse it, so the tap is made only while
            // the expand icon shows.
            if (app.Screen.Contains("| " + group + " | image: expand.png"))
                app.Type("tap " + group).Expect("| " + group + " | image: collapse.png");
            // Tapping a design sends it to the garment before the Playlist returns, hence the
            // 60-second wait.
            app.Type("tap " + row).ExpectWithin(60, "==== < Playlist");
        }

        /// <summary>From the Playlist page: back to the Devices page (disconnects), then connects again.</summary>
        static void Reconnect(AppSession app)
        {
            // Leaving the Playlist disconnects, and tapping Aurora connects again and reads the
            // garment back.
            app.Type("back").Expect("==== < Devices", "| Aurora");
            app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist");
        }

        [Fact]
        public void DesignShopShowsACollapsedGroupPerNameThatExpandsToItsColourProfiles()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                // Both groups start collapsed.
                app.Type("tap Design Shop").Expect("==== < Design Shop", "| Ember | image: expand.png", "| Sunrise | image: expand.png");
                Assert.Equal(2, app.Screen.Split('\n').Count(l => l.Contains("] group: ")));
                // A collapsed group shows no rows.
                Assert.Empty(Rows(app.Screen));

                app.Type("tap Ember").Expect("| Ember | image: collapse.png");
                var ember = Rows(app.Screen);
                Assert.Equal(4, ember.Length);
                // Each of Ember's four profiles has its own image, so the four image strings
                // differ.
                Assert.Equal(4, ember.Select(Image).Distinct().Count());
                // "Cloud" marks designs that are not yet on the garment.
                Assert.All(ember, r => Assert.Contains("| image: none | Cloud", r));
                // The group header shows the image of its first profile.
                Assert.Contains("group: " + Image(ember[0]) + " | Ember", app.Screen);

                app.Type("tap Sunrise").Expect("| Sunrise | image: collapse.png");
                // Ember stays expanded, so its four rows come first and are skipped.
                var sunrise = Rows(app.Screen).Skip(4).ToArray();
                Assert.Equal(5, sunrise.Length);
                // Exactly one Sunrise row carries the colour wheel icon.
                Assert.Contains("| image: color_wheel.png | Cloud", Assert.Single(sunrise, r => r.Contains("color_wheel.png")));
                Assert.Equal(4, sunrise.Where(r => r.Contains("image: none | Cloud")).Select(Image).Distinct().Count());
                // At least one Sunrise profile's image is the one its header shows.
                Assert.Contains(sunrise, r => app.Screen.Contains("group: " + Image(r) + " | Sunrise"));
            }
        }

        [Fact]
        public void TappingADesignSendsItAndPlaysItInThePlaylist()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                app.Type("tap Design Shop").Expect("| Ember |");
                app.Type("tap Ember").Expect("| Ember | image: collapse.png");
                // The second Ember profile, picked by its image.
                var profile2 = Image(Rows(app.Screen)[1]);
                // Tapping a profile sends it and starts playing it, and the row keeps that
                // profile's image.
                app.Type("tap " + profile2).ExpectWithin(60, "==== < Playlist", profile2 + " | Ember " + PlayingBg);

                Add(app, "Sunrise", "color_wheel");
                // The newly added Sunrise plays and Ember still shows, but no longer with the
                // playing background.
                app.Expect("| Sunrise " + PlayingBg, profile2 + " | Ember (bg");
                Reconnect(app);
                // After reconnecting, the playlist read from the garment keeps the order the
                // designs were added in.
                Assert.Equal(new[] { "Ember", "Sunrise" }, Rows(app.Screen).Select(r => Regex.Match(r, @"\| (\w+) \(bg").Groups[1].Value));
                // The first row still shows profile2's image, so the chosen profile was written to
                // the garment.
                Assert.StartsWith("[2] row: " + profile2, Rows(app.Screen)[0]);
                app.Type("tap Design Shop").Expect("| Sunrise |");
                // "Device" replaces "Cloud" for designs stored on the garment.
                app.Type("tap Ember").Expect("| image: none | Device");
                app.Type("tap Sunrise").Expect("color_wheel.png | Device");
            }
        }

        [Fact]
        public void RemovingADesignFromTheGarmentAsksWhenItIsInThePlaylist()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                Add(app, "Sunrise", "color_wheel");
                app.Type("tap Design Shop").Expect("color_wheel.png | Device");
                // A design still in the cloud offers no swipe actions.
                app.Type("swipe Cloud").Expect("cannot swipe");
                app.Type("swipe color_wheel").Expect("button: Remove");
                // The design is in the playlist, so removing it asks first.
                app.Type("tap Remove").Expect("---- dialog: Remove from Playlist?", "button: Cancel");
                // The second tap confirms through the dialog's Remove button.
                app.Type("tap Remove");
                Settled(app);

                app.Type("back").Expect("==== < Playlist");
                // Removing the design from the garment also removed its playlist entry.
                Assert.Empty(Rows(app.Screen));
                app.Type("tap Design Shop").Expect("color_wheel.png | Cloud");
                Assert.DoesNotContain("| Device", app.Screen);
                // Back in the cloud, the row can no longer be swiped.
                app.Type("swipe color_wheel").Expect("cannot swipe");
            }
        }

        [Fact]
        public void PlaylistOptionsShowTheEntrySaveWritesThemAndCancelLeavesThem()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                Add(app, "Ember", "row");
                // The defaults for a new entry: 15 seconds, with the slider at its full 15.97
                // shown as 100%.
                app.Type("tap Ember").Expect("==== Playlist Options", "picker Hours: 00", "picker Minutes: 00", "picker Seconds: 15", "slider: 15.97 of 15.97",
                                             "100%", "picker Play Speed: Normal", "picker Fade Speed: Fast", "picker Color Profile: Profile 1", "Typical Play Time");
                var typical = AppSession.After(app.Screen, "Typical Play Time");
                app.Type("pick Minutes 02").Expect("picker Minutes: 02");
                // 8 of 15.97 is 50.09%, shown as 50%.
                app.Type("slide slider 8").Expect("slider: 8.00", "50%");
                app.Type("pick Play Speed 200%").Expect("picker Play Speed: 200%");
                app.Type("pick Fade Slow").Expect("picker Fade Speed: Slow");
                app.Type("pick Color Profile 3").Expect("picker Color Profile: Profile 3");
                // The typical play time is recomputed after the changes, and Save is tapped only
                // once a new value is shown.
                Until(app, s => AppSession.After(s, "Typical Play Time") is string now && now != typical);
                app.Type("tap Save").Expect("==== < Playlist");
                // Waits for the stop, save and restart that follow the page closing, before
                // reconnecting.
                Idle(app, "Ember");

                // Every saved option must come back from the garment after reconnecting.
                Reconnect(app);
                app.Type("tap Ember").Expect("==== Playlist Options", "picker Minutes: 02", "slider: 8.00", "picker Play Speed: 200%", "picker Fade Speed: Slow",
                                             "picker Color Profile: Profile 3");
                app.Type("pick Minutes 05").Expect("picker Minutes: 05");
                // Cancel must leave the saved 02 minutes in place.
                app.Type("tap Cancel").Expect("==== < Playlist");
                Idle(app, "Ember");
                app.Type("tap Ember").Expect("==== Playlist Options", "picker Minutes: 02");
            }
        }

        [Fact]
        public void ColourBoxOpensTheWheelAndShowsTheChosenColour()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                Add(app, "Sunrise", "color_wheel");
                var image = Image(Rows(app.Screen)[0]);
                // The colour box starts white.
                app.Type("tap Sunrise").Expect("==== Playlist Options", "box: #ffffff");
                app.Type("tap box").Expect("==== Choose Color", "button: Ok");
                // Reads the colour of cell 3 before tapping it, to compare with what the box shows
                // afterwards.
                var cell = Regex.Match(app.Screen, @"\[3\] box: (#\w{6})").Groups[1].Value;
                app.Type("tap 3");
                // The chosen colour shows in the box at the end of the screen.
                Until(app, s => s.TrimEnd().EndsWith("box: " + cell));
                app.Type("tap Ok").Expect("==== Playlist Options", "box: " + cell);
                app.Type("tap Save").Expect("==== < Playlist");
                // After saving, the playlist row's thumbnail changes to the new colour.
                Until(app, s => Rows(s).Length == 1 && Image(Rows(s)[0]) != image);
            }
        }

        [Fact]
        public void PlaylistPagePlaysNeighboursReordersRemovesAndSetsTheBrightness()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                Add(app, "Ember", "3");
                Add(app, "Ember", "4");
                Add(app, "Sunrise", "color_wheel");
                // The last design added is the one playing.
                app.Expect("| Sunrise " + PlayingBg);
                var first = Image(Rows(app.Screen)[0]);
                var second = Image(Rows(app.Screen)[1]);
                // Previous steps from Sunrise back to the second Ember entry; next returns to
                // Sunrise.
                app.Type("tap previous").Expect(second + " | Ember " + PlayingBg);
                app.Type("tap next").Expect("| Sunrise " + PlayingBg);

                var time = AppSession.After(app.Screen, "Remaining Play Time:");
                // The brightness slider also feeds the remaining play time estimate, which is
                // awaited next.
                app.Type("slide slider 8").Expect("slider: 8.00", "50%");
                Until(app, s => AppSession.After(s, "Remaining Play Time:") is string now && now != time);
                // "garment list" prints the host's view of the garment, so this checks the
                // brightness reached it.
                Assert.Matches("Aurora [^;]*brightness 64;", app.Type("garment list").Expect("Aurora").Recent);

                app.Type("move 3 to 1");
                // The move is done once the second Ember entry heads the list and no progress
                // marker is shown.
                Until(app, s => Rows(s)[0].Contains(second) && !s.Contains("(progress"));
                app.Type("swipe Sunrise").Expect("button: Remove");
                // Removing a playlist entry asks whether to delete the file too, and the second
                // Remove chooses to delete it.
                app.Type("tap Remove").Expect("---- dialog: Remove File?", "button: Leave");
                app.Type("tap Remove");
                Settled(app);
                Assert.Equal(2, Rows(app.Screen).Length);
                Assert.DoesNotContain("Sunrise", app.Screen);

                Reconnect(app);
                // After reconnecting, the garment keeps the reordered playlist and the brightness.
                Assert.Equal(new[] { second, first }, Rows(app.Screen).Select(Image));
                Assert.Contains("slider: 8.00", app.Screen);
                app.Type("tap Design Shop").Expect("| Sunrise |");
                // Sunrise is back to "Cloud", so its file was deleted from the garment.
                app.Type("tap Sunrise").Expect("color_wheel.png | Cloud");
            }
        }

        [Fact]
        public void DeviceSettingsKeepTheNameToSixteenCharactersAndSaveNameAndShutdownTime()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                app.Type("tap Design Shop").Expect("toolbar: Device Settings");
                app.Type("tap Device Settings").Expect("==== Device Settings", "entry: Aurora", "picker Display Shutdown Time: 15 minutes");
                // Cancel below must discard both the name and the shutdown time.
                app.Type("type entry Nova").Expect("entry: Nova");
                app.Type("pick Display 5 minutes").Expect("Display Shutdown Time: 5 minutes");
                app.Type("tap Cancel").Expect("==== < Design Shop");
                app.Type("tap Device Settings").Expect("entry: Aurora", "Display Shutdown Time: 15 minutes");

                app.Type("type entry Nova Jacket 2024").Expect("entry: Nova Jacket 2024");
                // "Nova Jacket 2024" is already 16 characters, so the 17th is refused and the
                // entry keeps the 16.
                app.Type("type entry Nova Jacket 20245");
                app.Type("pick Display 30 minutes").Expect("Display Shutdown Time: 30 minutes");
                Assert.DoesNotContain("20245", app.Screen);
                app.Type("tap Save").Expect("==== < Design Shop");
                app.Type("back").Expect("==== < Playlist");
                // The Devices page lists the garment under its saved name.
                app.Type("back").Expect("==== < Devices", "| Nova Jacket 2024");

                // The tap matches the row by its first word.
                app.Type("tap Nova").ExpectWithin(60, "==== < Playlist");
                app.Type("tap Design Shop").Expect("toolbar: Device Settings");
                app.Type("tap Device Settings").Expect("entry: Nova Jacket 2024", "Display Shutdown Time: 30 minutes");
            }
        }
    }
}
