/*
 * Drives the PrisaTo plugin through a Stream Deck host object and checks what the plugin sends
 * back. It covers key titles and images built from the status files the plugin reads, dial
 * feedback and pit menu writes to a local game REST server on port 6397, and the pit menu controls
 * called directly. Start points the plugin at a fresh folder through environment variables before
 * creating the app, so each test sees only the files it writes. Title and Image wait up to Wait
 * for one matching setTitle or setImage message, and Feedback and Current pull single values out
 * of messages and menu JSON. The collection attribute keeps these tests from running in parallel
 * with other tests in the same collection, which also use port 6397.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using DalroLia.V2.Stubs.Lmu;
using DalroLia.V2.Stubs.StreamDeck;
using Xunit;

namespace DalroLia.V2.Tests.StreamDeck
{
    /// <summary>PrisaTo.exe run through the Stream Deck stand-in, with the game stand-in on 127.0.0.1:6397.</summary>
    [Collection("LMU REST 6397")]
    public class PrisaToTests
    {
        /// <summary>
        /// Both paths are resolved from TestFolders.SimHub and made absolute, so they do not depend
        /// on the current directory.
        /// </summary>
        internal static readonly string PluginFolder = Path.GetFullPath(Path.Combine(TestFolders.SimHub, "../StreamDeck/com.dalrolia.prisato.sdPlugin"));
        private static readonly string MenuFile = Path.GetFullPath(Path.Combine(TestFolders.SimHub, "../../stubs/Lmu/pitmenu.json"));
        /// <summary>
        /// Upper bound for every WaitFor in this class: a message that never arrives fails its
        /// assertion after 15 seconds instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>Starts the program with its status and command files in <paramref name="root"/>.</summary>
        internal static StreamDeckApp Start(string root)
        {
            // These are process-wide variables set before the app is created; the pit-ready status
            // file is placed in the same root as the other status files.
            Environment.SetEnvironmentVariable("DALROLIA_CONTROL_DECK_ROOT", root);
            Environment.SetEnvironmentVariable("DALROLIA_PIT_READY_STATUS_FILE", Path.Combine(root, "PitReady.status"));
            // The empty delegate discards the host's log output.
            return new StreamDeckApp(PluginFolder, 0) { Log = delegate { } };
        }

        /// <summary>
        /// Returns true as soon as a setTitle for this context carries exactly this title,
        /// including its newline, and false if none arrives within Wait.
        /// </summary>
        internal static bool Title(StreamDeckApp deck, string context, string title)
        {
            return deck.WaitFor(m => (string)m["event"] == "setTitle" && (string)m["context"] == context && (string)((Dictionary<string, object>)m["payload"])["title"] == title, Wait) != null;
        }

        [Fact]
        public void StatusFileValuesReachTheKeyTitles()
        {
            string root = TestFolders.New();
            // The fuel key title is the value followed by the unit, kept as written: 42.5 becomes
            // FUEL\n42.5 L.
            File.WriteAllText(Path.Combine(root, "PrisaTo.status"), "Fuel=42.5\nFuelLaps=6\n");
            using (var deck = Start(root))
            {
                deck.Appear("k1", "fuel");
                Assert.True(Title(deck, "k1", "FUEL\n42.5 L"));
                // Rewriting the file while the key is visible must change the title, so the file
                // is read again after start; 30 shows without a decimal.
                File.WriteAllText(Path.Combine(root, "PrisaTo.status"), "Fuel=30\n");
                Assert.True(Title(deck, "k1", "FUEL\n30 L"));
            }
        }

        [Fact]
        public void RecentCommandShowsCheckDoneOnlyWithinItsWindow()
        {
            string root = TestFolders.New(), status = Path.Combine(root, "PrisaTo.status");
            // LastCommandTicks holds UTC ticks in invariant culture; a timestamp of now falls
            // inside the window, so the pit key shows CHECK DONE.
            File.WriteAllText(status, "LastCommand=ENGINEER_PIT\nLastCommandTicks=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            using (var deck = Start(root))
            {
                deck.Appear("k1", "pit");
                Assert.True(Title(deck, "k1", "CHECK\nDONE"));
                // A timestamp four seconds old is outside the window, so the key falls back to its
                // normal PIT INFO title.
                File.WriteAllText(status, "LastCommand=ENGINEER_PIT\nLastCommandTicks=" + DateTime.UtcNow.AddSeconds(-4).Ticks.ToString(CultureInfo.InvariantCulture));
                Assert.True(Title(deck, "k1", "PIT\nINFO"));
            }
        }

        [Fact]
        public void FreshPitReadyLineShowsItsStatusAndTargetOnTheKey()
        {
            string root = TestFolders.New(), file = Path.Combine(root, "PitReady.status");
            // The pit-ready line is pipe-separated: UTC ticks, a status word, then four numbers.
            // With a fresh timestamp the key shows the first number as VE percent above the
            // status, in green.
            File.WriteAllText(file, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|READY|64|65|0.92|0.92");
            using (var deck = Start(root))
            {
                deck.Appear("k1", "pitready");
                Assert.True(Image(deck, "k1", "VE 64%\nREADY", "green"));
                // Six seconds old counts as stale, so the key reverts to the blue PIT --- image
                // even though the numbers are unchanged.
                File.WriteAllText(file, DateTime.UtcNow.AddSeconds(-6).Ticks.ToString(CultureInfo.InvariantCulture) + "|WAIT|64|65|0.92|0.92");
                Assert.True(Image(deck, "k1", "PIT\n---", "blue"));
            }
        }

        /// <summary>
        /// Renders the expected key with PitMenuIcons.RenderPng for the pitready action and
        /// compares the full base64 data URL, so only a byte-identical PNG matches.
        /// </summary>
        private static bool Image(StreamDeckApp deck, string context, string title, string colour)
        {
            string expected = "data:image/png;base64," + Convert.ToBase64String(PitMenuIcons.RenderPng("com.dalrolia.prisato.pitready", title, colour));
            return deck.WaitFor(m => (string)m["event"] == "setImage" && (string)m["context"] == context && (string)((Dictionary<string, object>)m["payload"])["image"] == expected, Wait) != null;
        }

        [Fact]
        public void CameraKeyDoesNotEndTheProgram()
        {
            string root = TestFolders.New();
            using (var deck = Start(root))
            {
                // A camera key press and release must not stop the plugin: a later key still gets
                // its title, the process is still running, and no command file is written.
                deck.Appear("c1", "camera.swingman");
                deck.KeyDown("c1");
                deck.KeyUp("c1");
                deck.Appear("k1", "voice");
                Assert.True(Title(deck, "k1", "VOICE\nOFF"));
                Assert.True(deck.PluginRunning);
                Assert.False(File.Exists(Path.Combine(root, "PrisaToCommand.txt")));
            }
        }

        [Fact]
        public void PitMenuDialTurnChangesTheFuelRatioInTheGameMenu()
        {
            using (var game = new LmuRest(6397, MenuFile, null, null))
            using (var deck = Start(TestFolders.New()))
            {
                deck.Appear("d1", "pitmenu.dial.ratio");
                // The dial first shows the current fuel ratio as feedback. One clockwise tick
                // moves it one option, from 1.00 to 1.05, and the game menu's currentSetting for
                // FUEL RATIO: becomes 3.
                Assert.NotNull(deck.WaitFor(m => (string)m["event"] == "setFeedback" && Feedback(m) == "1.00", Wait));
                deck.Rotate("d1", 1);
                Assert.NotNull(deck.WaitFor(m => (string)m["event"] == "setFeedback" && Feedback(m) == "1.05", Wait));
                Assert.Equal(3, Current(game.MenuJson, "FUEL RATIO:"));
                deck.Appear("k1", "pitmenu.select.ratio");
                var image = deck.WaitFor(m => (string)m["event"] == "setImage" && (string)m["context"] == "k1", Wait);
                string data = (string)((Dictionary<string, object>)image["payload"])["image"];
                // The PNG bytes start after the comma of the data URL, and the pixel at (1,1) must
                // be exactly RGB 0,140,60.
                using (var key = new Bitmap(new MemoryStream(Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1)))))
                    Assert.Equal(Color.FromArgb(0, 140, 60).ToArgb(), key.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void DialTicksStopAtTheEndsOfTheOptions()
        {
            // In the sample menu one tick lands on 3, so the ratio starts at 2. A step of +4 (to
            // 6) stops at 4 and a step of -5 (to -3) stops at 0, so steps are clamped to the
            // option range and do not wrap.
            string menu = File.ReadAllText(MenuFile);
            Assert.Equal(4, Current(PitMenuControls.PrepareAdjustmentPayloadForTest(menu, "ratio", 4), "FUEL RATIO:"));
            Assert.Equal(0, Current(PitMenuControls.PrepareAdjustmentPayloadForTest(menu, "ratio", -5), "FUEL RATIO:"));
            Assert.Equal(3, Current(PitMenuControls.PrepareAdjustmentPayloadForTest(menu, "ratio", 1), "FUEL RATIO:"));
        }

        [Fact]
        public void MenuWithoutTheFieldIsLeftAloneAndTheKeyShowsTheError()
        {
            string dir = TestFolders.New(), menu = Path.Combine(dir, "menu.json");
            var entries = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(MenuFile));
            // Writes a copy of the sample menu with the R WING: entry removed.
            File.WriteAllText(menu, new JavaScriptSerializer().Serialize(entries.Where(e => (string)e["name"] != "R WING:").ToList()));
            using (var game = new LmuRest(6397, menu, null, null))
            {
                string before = game.MenuJson;
                // Turning the wing dial against that menu must post nothing, so MenuJson is
                // unchanged, and the second element of Describe reports red.
                PitMenuControls.Handle("com.dalrolia.prisato.pitmenu.dial.wing", 1);
                Assert.Equal(before, game.MenuJson);
                Assert.Equal("red", PitMenuControls.Describe("com.dalrolia.prisato.pitmenu.dial.wing")[1]);
            }
        }

        private static string Feedback(Dictionary<string, object> message) { return (string)((Dictionary<string, object>)message["payload"])["value"]; }

        /// <summary>
        /// Returns currentSetting of the first entry whose name matches exactly, trailing colon
        /// included; First throws if no entry matches.
        /// </summary>
        private static int Current(string menuJson, string name)
        {
            var entries = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(menuJson);
            return Convert.ToInt32(entries.First(e => (string)e["name"] == name)["currentSetting"], CultureInfo.InvariantCulture);
        }
    }
}
