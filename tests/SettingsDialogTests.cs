// The settings dialog, opened as CyriDexUiSystem opens it and driven as the example's screen/click/type/pick lines drive it.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Xunit;

namespace CyriDex.Tests
{
    /// <summary>
    /// Tests in the "game" collection never run in parallel, since the dialog and the perf switches
    /// are shared statics.
    /// </summary>
    [Collection("game")]
    public class SettingsDialogTests
    {
        /// <summary>Runs on the game thread; elements are found by the label on their line (or the row name before them) and their kind.</summary>
        sealed class Ui
        {
            readonly TestGame g;
            /// <summary>
            /// Opening with the hotkey is asserted, so a Ui always starts on an open dialog.
            /// </summary>
            public Ui(TestGame g) { this.g = g; Assert.True(g.Host.Hotkey("cyridex-ui")); }
            /// <summary>
            /// The result is captured in a local variable, because Invoke returns only after f has
            /// run on the game thread.
            /// </summary>
            public string Run(Func<string> f) { string r = null; g.Host.Invoke(() => r = f()); return r; }
            public string Screen => Run(GuiScreen.Screen);
            /// <summary>
            /// GuiScreen's reply is returned. The tests expect an empty string on a plain success,
            /// and names of sounds played or a "disabled" note otherwise.
            /// </summary>
            public string Click(string label, string kind = "") => Run(() => GuiScreen.Click(N(label, kind)));
            public string Type(string label, string text) => Run(() => GuiScreen.Type(N(label, "number"), text));
            public string Pick(string label, string value) => Run(() => GuiScreen.Pick(N(label, "dropdown"), value));
            /// <summary>As the example's hold line: presses, lets the game run, releases.</summary>
            public string Hold(string label, double seconds)
            {
                // N runs on the game thread, since it reads the screen; its number comes back as a
                // string and is parsed here.
                int n = int.Parse(Run(() => N(label, "button").ToString()));
                // The press must succeed quietly before game time is allowed to pass.
                Assert.Equal("", Run(() => GuiScreen.Press(n)));
                g.Host.Wait(seconds);
                return Run(() => GuiScreen.Release(n));
            }
            /// <summary>
            /// The live config instance, so assertions see values only after the dialog publishes
            /// them.
            /// </summary>
            public LodConfig Config => CyriDexClientSystem.Instance.Config;
            /// <summary>
            /// Reads the saved file from this game's data folder, to check that a change was
            /// written to disk.
            /// </summary>
            public string File(string name) => System.IO.File.ReadAllText(Path.Combine(g.Data, "ModConfig", name));

            public static int N(string label, string kind)
            {
                string screen = GuiScreen.Screen();
                // Only lines of the form "<number> <rest>" are kept; the number is the element's
                // id on the screen.
                var lines = screen.Split('\n').Select(l => Regex.Match(l, @"^\s*(\d+)\s+(.*)$")).Where(m => m.Success).ToList();
                // The label is matched with its quotes, so "Far" does not match the line of "Far
                // grid".
                int i = lines.FindIndex(m => m.Groups[2].Value.Contains("\"" + label + "\""));
                // The search for the kind starts at the label's own line. An empty kind therefore
                // matches the label's line itself, because StartsWith("") is true. Example: "12
                // text "Near"" followed by "13 number "20"" gives N("Near", "number") = 13.
                int j = i < 0 ? -1 : lines.FindIndex(i, m => m.Groups[2].Value.StartsWith(kind));
                // If the label or a following element of that kind is missing, the assertion fails
                // and shows the whole screen.
                Assert.True(j >= 0, kind + " " + label + " is not on the screen:\n" + screen);
                return int.Parse(lines[j].Groups[1].Value);
            }
        }

        [Fact]
        public void HotkeyAndCommandOpenAndCloseTheDialogAndEscClosesIt()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            string s = ui.Screen;
            Assert.Contains("dialog cyridex-ui", s);
            // The regex checks the order of the main rows on the first tab, from the LOD toggle
            // down to the settings file line.
            Assert.Matches("toggle \"LOD\" \\[on\\][\\s\\S]*toggle \"Debug\" \\[off\\][\\s\\S]*dropdown \"Balanced\" of Quality[\\s\\S]*scrollbar at 0 .*\\n.*clip 640x470"
                + "[\\s\\S]*toggle \"On\"[\\s\\S]*button \"Hold to reset\" \\(HoldButton\\)\\n.*Settings file: ", s);
            // The distance bar: four bands, then a mark at each zone edge.
            Assert.Matches("text \"DISTANCES\"(\\n.*draw \\d+x2 #\\w+){4}(\\n.*draw 2x8 #\\w+){3}\\n", s);
            // A second press of the hotkey closes the dialog. The chat command toggles it the same
            // way.
            Assert.True(g.Host.Hotkey("cyridex-ui"));
            Assert.Equal("no dialog is open", ui.Screen);
            g.Host.ClientCommand(".cyridex ui");
            Assert.Contains("dialog cyridex-ui", ui.Screen);
            g.Host.ClientCommand(".cyridex ui");
            Assert.Equal("no dialog is open", ui.Screen);
            g.Host.ClientCommand(".cyridex ui");
            // Escape reports that it was handled and closes the dialog.
            Assert.Equal("True", ui.Run(() => GuiAPI.Current.Escape().ToString()));
            Assert.Equal("no dialog is open", ui.Screen);
        }

        [Fact]
        public void LodTabTogglesAndGridsApplyAtOnceAndAreSaved()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            // An empty reply, with the change already visible in the config and on disk, shows
            // that a toggle applies and saves at once.
            Assert.Equal("", ui.Click("LOD for chiseled blocks", "toggle"));
            Assert.False(ui.Config.Enabled);
            Assert.Contains("\"Enabled\": false", ui.File("cyridex.json"));
            Assert.Contains("toggle \"Off\" [off]", ui.Screen);

            ui.Click("Use the medium level", "toggle");
            Assert.True(ui.Config.UseMediumLevel);
            // An 8×8×8 far grid is kept while the medium grid allows it.
            ui.Pick("Far grid", "8×8×8");
            Assert.Equal(8, ui.Config.FarGrid);
            // A smaller medium grid pulls the far grid down; a far grid picked above it is cut, and the dropdown shows the cut value.
            ui.Pick("Medium grid", "2×2×2");
            ui.Pick("Far grid", "8×8×8");
            Assert.Equal((2, 2), (ui.Config.MediumGrid, ui.Config.FarGrid));
            Assert.Contains("\"FarGrid\": 2", ui.File("cyridex.json"));
            Assert.Matches("text \"Far grid\"\\n.*dropdown \"2×2×2\"", ui.Screen);
        }

        [Fact]
        public void TypedNumbersPublishAfterThePauseClampedAndThenShowTheLiveValue()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            // Near 2 is below the floor of 4; Validate then caps the hysteresis at half the near distance.
            Assert.Equal("20", ui.Run(() => { GuiScreen.Type(Ui.N("Near", "number"), "2"); return CyriDexClientSystem.Instance.Config.NearDistance.ToString(); }));
            // Before publishing, the field still shows the raw typed "2".
            Assert.Matches("number \"2\"", ui.Screen);
            // After the pause, 2 is raised to the floor of 4, and the hysteresis is capped at half
            // of that: 2.
            g.Host.Wait(1);
            Assert.Equal((4.0, 2.0), (ui.Config.NearDistance, ui.Config.Hysteresis));
            Assert.Contains("\"NearDistance\": 4.0", ui.File("cyridex.json"));
            string s = ui.Screen;
            Assert.Matches("text \"Near\"\\n.*number \"4\"[\\s\\S]*text \"Hysteresis\"\\n.*number \"2\"", s);
            // Values typed by hand no longer match a preset, so the preset dropdown shows Custom.
            Assert.Contains("dropdown \"Custom\"", s);

            // A far distance below medium + 4 is lifted to it, and once published the field shows the live value.
            ui.Type("Far", "30");
            g.Host.Wait(1);
            // A far distance of 30 is raised to medium + 4 = 52, since the medium distance is 48
            // here.
            Assert.Equal(52, ui.Config.FarDistance);
            Assert.Matches("text \"Far\"\\n.*number \"52\"", ui.Screen);
            ui.Type("Far", "300");
            ui.Type("Scan budget", "9000");
            g.Host.Wait(1);
            // 300 is kept, while a scan budget of 9000 is capped at 8192.
            Assert.Equal((300.0, 8192), (ui.Config.FarDistance, ui.Config.ScanBudget));
            Assert.Contains("\"ScanBudget\": 8192", ui.File("cyridex.json"));
            Assert.Matches("text \"Scan budget\"\\n.*number \"8192\"", ui.Screen);
        }

        [Fact]
        public void PickedPresetWritesItsValuesAndReadsBack()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            // Picking Quality writes all of its values at once, including far grid 2 and a mesh
            // cache size of 4096.
            Assert.Equal("", ui.Pick("Preset", "Quality"));
            Assert.Equal((48.0, 96.0, 192.0, 2, 4096), (ui.Config.NearDistance, ui.Config.MediumDistance, ui.Config.FarDistance, ui.Config.FarGrid, ui.Config.MeshCacheSize));
            Assert.Contains("\"FarDistance\": 192.0", ui.File("cyridex.json"));
            Assert.Matches("text \"Near\"\\n.*number \"48\"", ui.Screen);
            // Closing and opening the dialog again shows that the dropdown reads the preset back
            // from the saved config.
            g.Host.Hotkey("cyridex-ui");
            g.Host.Hotkey("cyridex-ui");
            Assert.Contains("dropdown \"Quality\"", ui.Screen);
        }

        [Fact]
        public void OptionsTabSwitchesOptionsAndAllOnAndSavesThem()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            try
            {
                // With no kind given, the click goes to the label's own line, here the Options
                // tab.
                ui.Click("Options");
                Assert.Equal("sound toggleswitch", ui.Click("Talk sound cleanup", "toggle"));
                Assert.False(LHClientPerfSystem.Talk);
                // A switch that is off is listed in the perf file; switching all on removes it
                // from the file.
                Assert.Contains("\"talk\"", ui.File("cyridex-perf.json"));
                Assert.Matches("text \"Talk sound cleanup\"\\n.*toggle \"off\".*\\n.*hover \"Clears finished talk sounds", ui.Screen);

                Assert.Equal("sound menubutton_press", ui.Click("Switch all on"));
                Assert.True(LHClientPerfSystem.Talk && LHChiselFlattenSystem.On);
                Assert.DoesNotContain("\"talk\"", ui.File("cyridex-perf.json"));
                // Nothing left to switch: the plate is disabled, ignores clicks and shows its desc.
                Assert.Matches("button \"Switch all on\" \\(disabled\\)\\n.*hover \"All options are on\"", ui.Screen);
                Assert.Contains("is disabled", ui.Click("Switch all on"));
            }
            finally { LHClientPerfSystem.Talk = true; LHChiselFlattenSystem.On = false; }
        }

        [Fact]
        public void AggressiveValueNeedsASecondClickWithinSixSeconds()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            try
            {
                ui.Click("Aggressive");
                // A first click on an aggressive value only asks for a second click, so Lod stays
                // 0.
                ui.Click("12 blocks");
                Assert.Equal(0, LHAnimPerfSystem.Lod);
                Assert.Contains("Click again to apply 12 blocks", ui.Screen);
                ui.Click("Sure?");
                Assert.Equal(1, LHAnimPerfSystem.Lod);
                Assert.Contains("\"animlod\": \"b12\"", ui.File("cyridex-perf.json"));

                ui.Click("16 blocks");
                // Waiting 6.5 seconds outlasts the six-second window, so the confirmation lapses.
                g.Host.Wait(6.5);
                Assert.DoesNotContain("Sure?", ui.Screen);
                // After the lapse, this click only asks again, so Lod stays 1.
                ui.Click("16 blocks");
                Assert.Equal(1, LHAnimPerfSystem.Lod);
                // The kind here is "toggle "off"", which picks the Animation LOD row's off toggle.
                ui.Click("Animation LOD", "toggle \"off\"");
                Assert.Equal(0, LHAnimPerfSystem.Lod);
            }
            finally { LHAnimPerfSystem.SetLod(0); }
        }

        [Fact]
        public void ExperimentalTabSetsTheMeshTimeInOneClick()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            try
            {
                ui.Click("Experimental");
                ui.Click("4 ms");
                // A single click sets the mesh time budget to 4 ms and saves it.
                Assert.Equal(4f, LHMeshQueue.BudgetMs);
                Assert.Contains("\"meshtime\": \"4\"", ui.File("cyridex-perf.json"));
                Assert.Matches("toggle \"4 ms\" \\[on\\]", ui.Screen);
            }
            finally { LHMeshQueue.BudgetMs = 2f; }
        }

        [Fact]
        public void DebugTabMeasuresFramesAndShowsStats()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            ui.Click("Debug");
            string s = ui.Screen;
            Assert.Matches("text \"Tracked \\d+ of 16384\"", s);
            Assert.Matches("button \"Measure frames\"\\n.*hover \"20 s of frame times; keep still\"", s);

            ui.Click("Measure frames");
            // While measuring, the button is disabled and both its hover and a status line show
            // the progress.
            Assert.Matches("button \"Measure frames\" \\(disabled\\)\\n.*hover \"Measuring frames…\"\\n.*text \"Measuring frames…\"", ui.Screen);
            Assert.Contains("is disabled", ui.Click("Measure frames"));
            // Measuring takes 20 seconds, so the test waits up to 40 for the result line.
            Assert.True(g.WaitFor(() => Regex.IsMatch(ui.Screen, "text \"Кадров \\d+: [\\d.,]+ FPS"), 40), ui.Screen);
            Assert.Matches("button \"Measure frames\"\\n", ui.Screen);
        }

        [Fact]
        public void AutoDeepSecStartsADeepProbeWhenTheClientEntersAWorld()
        {
            string data;
            using (var g = new TestGame())
            {
                data = g.Data;
                var ui = new Ui(g);
                ui.Click("Debug");
                // The typed value of 5 is not yet published when the dialog closes right after it.
                ui.Type("Deep probe on entering", "5");
                // Closing within the typing pause still applies the typed value.
                g.Host.Hotkey("cyridex-ui");
                // Closing the dialog publishes the pending value at once.
                Assert.Equal(5, ui.Config.AutoDeepSec);
                // The value is only saved; no deep probe log exists during this session.
                Assert.Empty(g.Logs("cyridex-deep-client-*.txt"));
            }
            // A second game on the same data folder reads the saved value, and must write exactly
            // one deep probe log within 30 seconds.
            using (var g = new TestGame(data: data))
                Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-client-*.txt").Length == 1, 30), g.Output);
        }

        [Fact]
        public void HoldingResetRestoresTheDefaults()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            ui.Pick("Preset", "Quality");
            ui.Click("LOD for chiseled blocks", "toggle");
            // Let go before 900 ms, or a click: nothing happens.
            Assert.Equal("", ui.Hold("Hold to reset", 0.3));
            Assert.Equal("", ui.Click("Hold to reset"));
            Assert.False(ui.Config.Enabled);
            // A hold of 1.3 seconds restores the defaults: LOD on, Near 20, far grid 1, and a
            // cache size of 2048.
            Assert.Equal("", ui.Hold("Hold to reset", 1.3));
            Assert.True(ui.Config.Enabled);
            Assert.Equal((20.0, 1, 2048), (ui.Config.NearDistance, ui.Config.FarGrid, ui.Config.MeshCacheSize));
            Assert.Contains("\"NearDistance\": 20.0", ui.File("cyridex.json"));
            Assert.Matches("dropdown \"Balanced\"[\\s\\S]*toggle \"On\" \\[on\\][\\s\\S]*text \"Near\"\\n.*number \"20\"", ui.Screen);
        }

        [Fact]
        public void TheScrollbarMovesTheWellsContent()
        {
            using var g = new TestGame();
            var ui = new Ui(g);
            // The last row starts below the visible area of the well.
            Assert.Matches("text \"One level on the GPU\" \\(out of view\\)", ui.Screen);
            int bar = int.Parse(Regex.Match(ui.Screen, @"(\d+) scrollbar").Groups[1].Value);
            // Scrolling by 10000 goes past the end; the bar stops at its maximum, so its position
            // equals its range.
            Assert.Equal("", ui.Run(() => GuiScreen.Scroll(bar, 10000)));
            string s = ui.Screen;
            Assert.Matches(@"scrollbar at (\d+) of \1 ", s);
            Assert.Matches("text \"LOD for chiseled blocks\" \\(out of view\\)", s);
            // After scrolling, the first row is out of view and the last row is visible with its
            // toggle and hover.
            Assert.Matches("text \"One level on the GPU\"\\n.*toggle \"Off\" \\[off\\]\\n.*hover \"[^\"]*\"\\n", s);
        }
    }
}
