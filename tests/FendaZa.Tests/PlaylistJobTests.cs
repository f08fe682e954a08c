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
        const string PlayingBg = "(bg #200d35)";

        /// <summary>The list rows of a screen (group headers are not rows).</summary>
        static string[] Rows(string screen)
        {
            return screen.Split('\n').Where(l => l.Contains("] row: ")).ToArray();
        }

        /// <summary>The first image of a line as the screen shows it: size and average colour.</summary>
        static string Image(string line)
        {
            return Regex.Match(line, @"image: \d+x\d+ #[0-9a-f]{6}").Value;
        }

        /// <summary>The text of the element printed right after the one holding the label.</summary>
        static string After(string screen, string label)
        {
            var lines = screen.Split('\n');
            var i = Array.FindIndex(lines, l => l.Contains(label));
            return Regex.Replace(lines[i + 1], @"^\s*\[\d+\] ", "").Trim();
        }

        static void Until(AppSession app, Func<string, bool> test)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!test(app.Screen) && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.True(test(app.Screen), "Not seen on the screen:\n" + app.Output);
        }

        /// <summary>Waits for the progress dialog with the title to show and then to close.</summary>
        static void Finish(AppSession app, string title)
        {
            app.Expect("(progress: " + title);
            Until(app, s => !s.Contains("(progress"));
        }

        /// <summary>From the Playlist page: opens the Design Shop, expands the group if needed and taps the row.</summary>
        static void Add(AppSession app, string group, string row)
        {
            app.Type("tap Design Shop").Expect("==== < Design Shop", "| " + group + " |");
            if (app.Screen.Contains("| " + group + " | image: expand.png"))
                app.Type("tap " + group).Expect("| " + group + " | image: collapse.png");
            app.Type("tap " + row).ExpectWithin(60, "==== < Playlist");
        }

        /// <summary>From the Playlist page: back to the Devices page (disconnects), then connects again.</summary>
        static void Reconnect(AppSession app)
        {
            app.Type("back").Expect("==== < Devices", "| Aurora");
            app.Type("tap Aurora").ExpectWithin(60, "==== < Playlist");
        }

        [Fact]
        public void DesignShopShowsACollapsedGroupPerNameThatExpandsToItsColourProfiles()
        {
            using (var app = new AppSession())
            {
                app.Connect();
                app.Type("tap Design Shop").Expect("==== < Design Shop", "| Ember | image: expand.png", "| Sunrise | image: expand.png");
                Assert.Equal(2, app.Screen.Split('\n').Count(l => l.Contains("] group: ")));
                Assert.Empty(Rows(app.Screen));

                app.Type("tap Ember").Expect("| Ember | image: collapse.png");
                var ember = Rows(app.Screen);
                Assert.Equal(4, ember.Length);
                Assert.Equal(4, ember.Select(Image).Distinct().Count());
                Assert.All(ember, r => Assert.Contains("| image: none | Cloud", r));
                Assert.Contains("group: " + Image(ember[0]) + " | Ember", app.Screen);

                app.Type("tap Sunrise").Expect("| Sunrise | image: collapse.png");
                var sunrise = Rows(app.Screen).Skip(4).ToArray();
                Assert.Equal(5, sunrise.Length);
                Assert.Contains("| image: color_wheel.png | Cloud", Assert.Single(sunrise, r => r.Contains("color_wheel.png")));
                Assert.Equal(4, sunrise.Where(r => r.Contains("image: none | Cloud")).Select(Image).Distinct().Count());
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
                var profile2 = Image(Rows(app.Screen)[1]);
                app.Type("tap " + profile2).ExpectWithin(60, "==== < Playlist", profile2 + " | Ember " + PlayingBg);

                Add(app, "Sunrise", "color_wheel");
                app.Expect("| Sunrise " + PlayingBg, profile2 + " | Ember (bg");
                Reconnect(app);
                Assert.Equal(new[] { "Ember", "Sunrise" }, Rows(app.Screen).Select(r => Regex.Match(r, @"\| (\w+) \(bg").Groups[1].Value));
                Assert.StartsWith("[2] row: " + profile2, Rows(app.Screen)[0]);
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
                app.Type("swipe Cloud").Expect("cannot swipe");
                app.Type("swipe color_wheel").Expect("button: Remove");
                app.Type("tap Remove").Expect("---- dialog: Remove from Playlist?", "button: Cancel");
                app.Type("tap Remove");
                Finish(app, "Removing File");

                app.Type("back").Expect("==== < Playlist");
                Assert.Empty(Rows(app.Screen));
                app.Type("tap Design Shop").Expect("color_wheel.png | Cloud");
                Assert.DoesNotContain("| Device", app.Screen);
                app.Type("swipe color_wheel").Expect("cannot swipe");
            }
        }
    }
}
