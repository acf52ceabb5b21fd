// The add-on loads into the stand-in as the game would, and each chat-command job answers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriDex.Tests
{
    /// <summary>A game started in its own data folder; Output holds what it printed (chat and log lines).</summary>
    public sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Root folder handed to GameHost.Start; the mod's settings live under ModConfig and the
        /// game's logs under Logs. A test can pass it back as data to reopen the same files in a
        /// new game.
        /// </summary>
        public readonly string Data;
        public readonly GameHost Host;
        /// <summary>
        /// Collects everything written to Console while this game runs. It is reached only through
        /// sync, because the game writes from its own threads.
        /// </summary>
        readonly StringWriter output = new();
        // Its writes lock the wrapper itself, so reading under the same lock sees whole lines.
        readonly TextWriter sync;
        /// <summary>
        /// Field initializers run before the constructor body, so this still reads the real console
        /// before SetOut replaces it. Dispose puts it back.
        /// </summary>
        readonly TextWriter console = Console.Out;

        /// <summary>
        /// The world lines go to the host unchanged, one per placed object. When data is null a
        /// fresh folder is made, so every test starts with no saved settings.
        /// </summary>
        public TestGame(bool dedicated = false, string perfJson = null, string data = null, params string[] world)
        {
            // The "N" format gives 32 hex digits with no dashes, so the folder name has no
            // separators and never clashes with another game's folder.
            Data = data ?? Path.Combine(Path.GetTempPath(), "cyridex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Data, "ModConfig"));
            // Written before the host starts, so the mod finds these settings when it loads.
            if (perfJson != null) File.WriteAllText(Path.Combine(Data, "ModConfig", "cyridex-perf.json"), perfJson);
            // Redirected before Start so the lines printed while loading, such as the init
            // messages, also end up in Output.
            Console.SetOut(sync = TextWriter.Synchronized(output));
            Host = GameHost.Start(Data, AppContext.BaseDirectory, dedicated, world);
        }

        /// <summary>
        /// Each call returns a new copy of all text so far, so a poller sees the text grow between
        /// calls.
        /// </summary>
        public string Output { get { lock (sync) return output.ToString(); } }

        /// <summary>Waits up to seconds for the output (or a file under the data folder) to satisfy the check.</summary>
        public bool WaitFor(Func<bool> check, double seconds)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms, so a 15-second wait makes about 150 checks.
            while (sw.Elapsed.TotalSeconds < seconds) { if (check()) return true; Thread.Sleep(100); }
            // One last check after the deadline, so a condition that became true during the final
            // sleep still counts. With seconds at zero or less, this is the only check.
            return check();
        }

        /// <summary>
        /// An empty array while the game has not yet made its Logs folder lets WaitFor poll on
        /// Length without throwing. Callers that take [0] still need the file to exist.
        /// </summary>
        public string[] Logs(string pattern) =>
            Directory.Exists(Path.Combine(Data, "Logs")) ? Directory.GetFiles(Path.Combine(Data, "Logs"), pattern) : new string[0];

        /// <summary>
        /// The host is disposed first so its shutdown lines are still captured. The data folder is
        /// left on disk.
        /// </summary>
        public void Dispose() { Host.Dispose(); Console.SetOut(console); }
    }

    /// <summary>
    /// Both test classes share this collection, and the assembly attribute turns parallel runs off.
    /// Statics such as LHMeshQueue.BudgetMs and AllocMeter.Running outlive each game, so games must
    /// not overlap.
    /// </summary>
    [Collection("game")]
    public class GameJobTests
    {
        [Fact]
        public void LoadsOnBothSidesAndAloneOnADedicatedServer()
        {
            using (var g = new TestGame())
            {
                Assert.Contains("Client mod system", g.Output);
                Assert.Contains("CyriDex initialized without server synchronization.", g.Output);
                Assert.Contains("Замер идёт", g.Host.ClientCommand(".cyridex start"));
            }
            // A dedicated host has no client, so the same command is sent through the server
            // instead.
            using (var g = new TestGame(dedicated: true))
            {
                Assert.Null(g.Host.Client);
                Assert.Contains("Замер идёт", g.Host.ServerCommand("/cyridex start"));
            }
        }

        [Fact]
        public void PerfOffLeavesThePerfLayerOut()
        {
            // PerfGate decides once per process, so this runs in a fresh example process.
            string data = Path.Combine(Path.GetTempPath(), "cyridex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "cyridex-perf.json"), "{ \"PerfOff\": true }");
            // Commands reach the separate process through stdin. Closing stdin ends its input,
            // which lets it exit so that ReadToEnd returns.
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" --data \"{data}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            p.StandardInput.WriteLine(".cyridex start");
            p.StandardInput.Close();
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child while the parent waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.DoesNotContain("Замер идёт", output);
            Assert.Contains("[CyriDex] chisel renderer attached", output);
            Assert.DoesNotContain("LHTickPerfSystem", output);
        }

        [Fact]
        public void TimersAreMeasuredBetweenStartAndStop()
        {
            using var g = new TestGame();
            g.Host.ClientCommand(".cyridex start");
            // Lets the game run 2.5 seconds after start, so the timers have samples to show.
            g.Host.Wait(2.5);
            string show = g.Host.ClientCommand(".cyridex show");
            Assert.Matches(@"ClientPerf talk sweep: [\d.]+ мс/с", show);
            Assert.Contains("Вкл: tesstrim", show);
            Assert.Contains("ClientPerf talk sweep", g.Host.ClientCommand(".cyridex stop"));
            // The replies to start and stop are joined, so the text may come from either one.
            Assert.Contains("Таймеры мода", g.Host.ServerCommand("/cyridex start") + g.Host.ServerCommand("/cyridex stop"));
        }

        [Fact]
        public void OptionSwitchIsSavedAndKeptAcrossARestart()
        {
            string data;
            using (var g = new TestGame())
            {
                data = g.Data;
                Assert.Contains("talk нет", g.Host.ClientCommand(".cyridex opt talk off"));
                // The switch is saved to cyridex-perf.json as soon as it changes, not only when
                // the game closes.
                Assert.Contains("\"talk\"", File.ReadAllText(Path.Combine(data, "ModConfig", "cyridex-perf.json")));
                // An unknown option name is answered with the list of known names.
                Assert.Contains("gear | shapes", g.Host.ClientCommand(".cyridex opt nosuch on"));
                Assert.Contains(Vintagestory.API.Config.Lang.Get("cyridex:perfui-agr-w-4-meshtime"), g.Host.ClientCommand(".cyridex agr meshtime 4"));
                Assert.Equal(4f, LHMeshQueue.BudgetMs);
                // b32 is not a meshtime value, so the reply is the usage text for every agr
                // setting.
                Assert.Contains("agr upscale off|fsr|fsr75; agr animlod off|b12|b16|b24|b32|b48|b64|b96|b128; agr meshtime 2|1|4|8",
                    g.Host.ClientCommand(".cyridex agr meshtime b32"));
            }
            // The statics are set away from the saved values before the restart, so the checks
            // below prove the values were read back from the file rather than left in process
            // memory.
            LHClientPerfSystem.Talk = true;
            LHMeshQueue.BudgetMs = 2f;
            using (var g = new TestGame(data: data))
            {
                Assert.False(LHClientPerfSystem.Talk);
                Assert.Equal(4f, LHMeshQueue.BudgetMs);
                // Puts the defaults back, in the file and in the statics, so later games in this
                // process start from them.
                g.Host.ClientCommand(".cyridex opt talk on");
                g.Host.ClientCommand(".cyridex agr meshtime 2");
            }
        }

        [Fact]
        public void MetersAnswerAtOnceAndReportWhenTheirTimeIsUp()
        {
            using var g = new TestGame();
            Assert.Contains("Считаю сборщик мусора 5 с", g.Host.ClientCommand(".cyridex gc 5"));
            Assert.Contains("Пишу время кадра 3 с", g.Host.ClientCommand(".cyridex frames 3"));
            Assert.Contains("Ловлю фризы 5 с", g.Host.ClientCommand(".cyridex hitch 5"));
            Assert.Contains("Считаю выделения памяти 5 с", g.Host.ClientCommand(".cyridex alloc 5"));
            // The meters of 3 and 5 seconds all run at once, so 15 seconds is ample. Output is the
            // failure message, so a failed wait shows what was printed.
            Assert.True(g.WaitFor(() => g.Output.Contains("[cyridex gc]") && g.Output.Contains("cyridex frames:")
                && g.Output.Contains("[cyridex hitch]") && g.Output.Contains("[cyridex alloc]"), 15), g.Output);
            foreach (var found in new[] { "FirepitContentsRenderer", "GenericMechBlockRenderer", "AnimatableRenderer", "BlockEntityFirepit", "BlockEntityBarrel" })
                Assert.Contains(found, g.Output);
            Assert.Contains("[cyridex gc]", File.ReadAllText(g.Logs("client-main.log")[0]));

            // The deep probe is started only once the alloc meter has stopped.
            Assert.True(g.WaitFor(() => !AllocMeter.Running, 10));
            Assert.StartsWith("Глубокий замер: 5 с", g.Host.ClientCommand(".cyridex deep 5"));
            Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-client-*.txt").Length == 1, 30), g.Output);
            g.Host.ServerCommand("/cyridex alloc 5");
            // On the server side the alloc report is looked for in server-main.log rather than in
            // Output.
            Assert.True(g.WaitFor(() => File.ReadAllText(g.Logs("server-main.log")[0]).Contains("[cyridex alloc]"), 15), g.Output);
            Assert.True(g.WaitFor(() => !AllocMeter.Running, 10));
            Assert.StartsWith("Глубокий замер: 5 с", g.Host.ServerCommand("/cyridex deep 5"));
            // A chat packet while the server probe runs, for its engine packets.
            Assert.Contains("Замер не запускался", g.Host.ServerCommand("/cyridex show"));
            Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-server-*.txt").Length == 1, 30), g.Output);
            // Each deep probe writes one file; the waits above made sure exactly one exists for
            // each side.
            string client = File.ReadAllText(g.Logs("cyridex-deep-client-*.txt")[0]), server = File.ReadAllText(g.Logs("cyridex-deep-server-*.txt")[0]);
            foreach (var report in new[] { client, server })
            {
                Assert.DoesNotContain("нет типа", report);
                Assert.DoesNotContain("нет метода", report);
                Assert.Contains("системы · ", report);
                Assert.Contains("тики · ", report);
                Assert.Contains("существа · ", report);
            }
            Assert.Contains("рендереры · ", client);
            Assert.Contains("сеть · ", client);
            Assert.Contains("пакеты движка · ", server);
        }

        [Fact]
        public void SaveReportsEachSubscriberOfTheNextSave()
        {
            using var g = new TestGame();
            Assert.Contains("Жду следующий автосейв", g.Host.ServerCommand("/cyridex save"));
            // A second request while one is armed gives a different reply and does not arm twice.
            Assert.Contains("Уже жду автосейв", g.Host.ServerCommand("/cyridex save"));
            // Asked again right after the measured save, before its patch is taken off: the next save is measured too.
            string again = null;
            // Both commands run in one Invoke on the game thread, so no tick falls between the
            // save and the new request.
            g.Host.Invoke(() => { g.Host.ServerCommand("/autosavenow"); again = g.Host.ServerCommand("/cyridex save"); });
            Assert.Contains("Жду следующий автосейв", again);
            g.Host.ServerCommand("/autosavenow");
            // Two measured saves each write one report to the log, so the count must reach exactly
            // 2.
            Assert.True(g.WaitFor(() => Regex.Matches(File.ReadAllText(g.Logs("server-main.log")[0]), "Автосейв: подписчики").Count == 2, 5), g.Output);
        }

        [Fact]
        public void DeepSecStartsADeepProbeWhenThePlayerJoins()
        {
            using var g = new TestGame(perfJson: "{ \"Off\": [], \"DeepSec\": 5, \"GenOnStart\": true }");
            // A switch changed on the client keeps the server's settings in the file.
            g.Host.ClientCommand(".cyridex opt talk off");
            g.Host.ClientCommand(".cyridex opt talk on");
            string perf = File.ReadAllText(Path.Combine(g.Data, "ModConfig", "cyridex-perf.json"));
            Assert.Contains("\"DeepSec\": 5", perf);
            Assert.Contains("\"GenOnStart\": true", perf);
            Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-server-*.txt").Length == 1, 30), g.Output);
            // These statics were set from the file; resetting them keeps later games in this
            // process from starting a deep probe or generation on their own.
            CyriDexOpts.ServerDeepSec = 0;
            CyriDexOpts.ServerAutoGen = false;
        }

        [Fact]
        public void ASecondWorldInOneProcessGetsEveryPatchOnceMore()
        {
            // A first world is started and closed at once, so the game below is the second world
            // in this process.
            using (new TestGame()) { }
            using var g = new TestGame();
            // Harmony ran the transpilers again for this world: the counts are of the sites each run rewrote.
            string show = g.Host.ClientCommand(".cyridex show");
            Assert.Contains("IsAnimationActive убрано мест 1;", show);
            Assert.Contains("shadowmat да (мест 1)", show);
            Assert.Contains("обычный 0 (мест 2)", show);
            Assert.DoesNotContain("ждали 1", g.Output);
            // The horse-plow prefix and the meat-hook postfix are back.
            var sapi = g.Host.Server.api;
            // Runs on the game thread, since it builds an entity and registers a tick listener on
            // the live server.
            g.Host.Invoke(() =>
            {
                var e = new EntityAgent { Api = sapi, World = sapi.World };
                e.WatchedAttributes.SetBool("workcollar", true);
                e.WatchedAttributes.SetBool("eating", true);
                new HorsePlowMod.HorsePlowModSystem().SuppressWorkCollarEatAnimation(e);
                // The flag is still set after the call; the test takes this as the prefix having
                // run.
                Assert.True(e.WatchedAttributes.GetBool("eating"));
                var hook = new Butchering.src.common.blockentity.BlockEntityMeatHook { Api = sapi };
                hook.listenerId = sapi.Event.RegisterGameTickListener(dt => { }, 1000);
                hook.OnBlockUnloaded();
                // After unloading, the listener id is gone from the server's tick listeners, which
                // the postfix handles.
                Assert.False(g.Host.Server.ModEventManager.GameTickListeners.ContainsKey(hook.listenerId));
            });
        }

        [Fact]
        public void ChunkCommandsReportTheChiseledBlocksAroundThePlayer()
        {
            // Two chiseled blocks, two blocks apart on x at height 70, so one chunk query sees
            // both.
            using var g = new TestGame(world: new[] { "chisel 128 70 128 0 0 0 16 8 16 0 0 8 0 8 16 8 1", "chisel 130 70 128 0 0 0 16 16 16 0" });
            g.Host.Wait(0.5);
            string mesh = g.Host.ClientCommand(".lhchunk mesh 1");
            // \b stops a larger count such as 20 from matching.
            Assert.Matches(@"резных 2\b", mesh);
            Assert.Contains("резных", g.Host.ClientCommand(".lhchunk redraw 0"));
            Assert.Contains("резных блоков 2", g.Host.ServerCommand("/lhchunk check 1"));
            Assert.Contains("Починка", g.Host.ServerCommand("/lhchunk fix 1"));
        }
    }
}
