// The LOD renderer takes the chiseled blocks the game tessellates, merges, uploads and draws them.
using System;
using System.Collections.Generic;
using System.IO;
using CyriDex.Rendering;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Xunit;

namespace CyriDex.Tests
{
    [Collection("game")]
    public class LodRendererTests
    {
        // The player stands at about (128.5, 64, 128.5) looking toward -Z; Near and Near2 share the chunk (3, 2, 2).
        const string Near = "chisel 120 64 88 0 0 0 16 8 16 0 0 8 0 8 16 8 1", Near2 = "chisel 110 64 70 2 0 2 14 12 14 2",
            Far = "chisel 136 64 8 0 0 0 16 16 16 3", Behind = "chisel 128 64 200 0 0 0 16 16 16 0";

        static CyriDexClientSystem Lod => CyriDexClientSystem.Instance;
        static CyriDexClientSystem.LodStats S => Lod.GetStats();
        static string Dump() => $"{S} sel={ChiselRenderStats.Selected0}/{ChiselRenderStats.Selected1}/{ChiselRenderStats.Selected2} skip={ChiselRenderStats.LevelSkip}/{ChiselRenderStats.FrustumSkip}/{ChiselRenderStats.OcclusionSkip} failures={ChiselRenderStats.WorkerFailures} builds={ChiselRenderStats.Builds} deleted={ChiselRenderStats.DeletedMeshes} invalidated={ChiselRenderStats.Invalidated} skipped={ChiselRenderStats.MergeSkipped} empty={ChiselRenderStats.EmptyIndexMeshes}";

        /// <summary>
        /// Waits until the check holds between two frames. ChiselRenderStats outlive a game, so checks that read
        /// them also ask for UploadedMeshes, which the renderer of this game zeroes when it starts.
        /// </summary>
        static void Until(TestGame g, Func<CyriDexClientSystem.LodStats, bool> check, double seconds = 10, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
            Assert.True(g.WaitFor(() => { bool ok = false; g.Host.Invoke(() => ok = check(S)); return ok; }, seconds), line + " " + Dump());

        static void Apply(TestGame g, Action<LodConfig> edit) => g.Host.Invoke(() => { var c = Lod.Config.Clone(); edit(c); Lod.ApplyConfig(c, false); });

        static int GameMeshes(TestGame g, int x, int y, int z) =>
            ((ClientChunk)g.Host.Client.WorldMap.GetChunk(x, y, z)).centerModelPoolLocations?.Length ?? 0;

        [Fact]
        public void ChiseledBlocksAreCapturedMergedAndDrawnAtTheirLevel()
        {
            using var g = new TestGame(world: new[] { Near, Near2, Far, Behind });
            // Far: its region is past FarDistance, so it draws its far level; Behind: outside the frustum.
            Until(g, s => s.UploadedMeshes > 0 && s.DrawnParts0 > 0 && s.DrawnParts2 > 0 && ChiselRenderStats.FrustumSkip > 0, 20);
            var s = S;
            Assert.True(s.Near >= 4 && s.Far >= 4 && s.Unsupported == 0 && s.Exceptions == 0, Dump());
            Assert.True(s.GpuParts0 >= 3 && s.GpuParts2 >= 3 && s.VisibleDraws > 0, Dump());
            // None of these materials needs a colour map: their merges go through the mended ColorMap line.
            Assert.Equal(0, ChiselRenderStats.WorkerFailures);
            Assert.Equal(0, ChiselRenderStats.LeakWitness);
            // With the game's chunk culling the region behind is hidden even without the frustum test.
            Apply(g, c => { c.ChiselOcclusion = true; c.ChiselFrustumCulling = false; });
            Until(g, s => ChiselRenderStats.OcclusionSkip > 0 && ChiselRenderStats.FrustumSkip == 0 && s.DrawnParts0 > 0);
        }

        [Fact]
        public void DistancesChosenChangeTheLevel()
        {
            // A block high above the player: 23 blocks away across, 52 in a straight line.
            using var g = new TestGame(world: "chisel 128 120 112 0 0 0 16 16 16 0");
            Until(g, s => s.UploadedMeshes > 0 && ChiselRenderStats.Selected0 == 1 && s.GpuParts0 > 0 && s.GpuParts2 > 0, 20);
            Apply(g, c => { c.MediumDistance = 30; c.FarDistance = 40; c.SingleLevelGpu = true; c.ChiselFrustumCulling = false; });
            Until(g, s => ChiselRenderStats.Selected2 == 1 && s.DrawnParts2 > 0 && s.GpuParts0 == 0);
            // Measured across only, the block is near again: level 0 is merged and uploaded anew, the far one freed.
            Apply(g, c => c.LevelUsesHorizontalDistance = true);
            Until(g, s => ChiselRenderStats.Selected0 == 1 && s.DrawnParts0 > 0 && s.GpuParts2 == 0);
            Assert.Equal(0, ChiselRenderStats.LeakWitness);
        }

        [Fact]
        public void LodOffGivesTheBlocksBackToTheGameAndOnTakesThemAgain()
        {
            using var g = new TestGame(world: Near);
            Until(g, s => s.UploadedMeshes > 0 && s.DrawnParts > 0, 20);
            // While captured the game's mesh of the chunk leaves the block out; given back, it holds one mesh more.
            int captured = GameMeshes(g, 3, 2, 2);
            Assert.Contains("LOD выкл", g.Host.ClientCommand(".cyridex lod off"));
            Until(g, s => GameMeshes(g, 3, 2, 2) == captured + 1 && s.GpuParts == 0 && s.DrawnParts == 0);
            Assert.Contains("LOD вкл", g.Host.ClientCommand(".cyridex lod on"));
            Until(g, s => GameMeshes(g, 3, 2, 2) == captured && s.DrawnParts > 0);
        }

        [Fact]
        public void ALevelChosenRightAfterItsBucketMergedStillLands()
        {
            // 52 blocks away in a straight line: drawn near until the far distance drops below that.
            using var g = new TestGame(world: "chisel 128 120 112 0 0 0 16 16 16 0");
            Until(g, s => s.UploadedMeshes > 0 && s.GpuParts0 > 0, 20);
            Apply(g, c => { c.SingleLevelGpu = true; c.ChiselFrustumCulling = false; });
            Until(g, s => s.GpuParts0 > 0 && s.GpuParts2 == 0);
            // A new material merges both levels at once, and only the near one is kept. The far level, chosen
            // within the 500 ms that follow, merges once that time is up and lands.
            long uploaded = S.UploadedMeshes;
            g.Host.Chisel("chisel 128 120 112 0 0 0 16 16 16 1");
            Until(g, s => s.UploadedMeshes > uploaded);
            Apply(g, c => { c.MediumDistance = 30; c.FarDistance = 40; });
            Until(g, s => s.DrawnParts2 > 0 && s.GpuParts0 == 0);
        }

        [Fact]
        public void TurningLodOnAfterAStartWithItOffCapturesTheLoadedBlocks()
        {
            string data = Path.Combine(Path.GetTempPath(), "cyridex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "cyridex.json"), "{ \"Enabled\": false }");
            using var g = new TestGame(data: data, world: new[] { Near, Near2, Far });
            // The game has meshed the near blocks itself before the renderer is turned on.
            Assert.True(g.WaitFor(() => GameMeshes(g, 3, 2, 2) > 0, 10));
            Assert.Contains("LOD вкл", g.Host.ClientCommand(".cyridex lod on"));
            Until(g, s => s.UploadedMeshes > 0 && s.Near >= 3 && s.GpuParts0 >= 2 && s.DrawnParts > 0);
        }

        [Fact]
        public void EditingACapturedBlockUpdatesIt()
        {
            using var g = new TestGame(world: "chisel 120 64 88 0 0 0 16 8 16 0");
            Until(g, s => s.UploadedMeshes > 0 && s.DrawnParts0 > 0, 20);
            long vertices = S.DrawnVertices, deleted = ChiselRenderStats.DeletedMeshes;
            Assert.Contains("2 boxes", g.Host.Chisel("chisel 120 64 88 0 0 0 16 4 16 0 0 4 0 8 12 8 1"));
            Until(g, s => s.DrawnParts0 > 0 && s.DrawnVertices != vertices && ChiselRenderStats.DeletedMeshes > deleted);
        }

        [Fact]
        public void ChiselCommandPrintsTheSurveyAndTheReports()
        {
            using var g = new TestGame(world: new[] { Near, Near2 });
            Until(g, s => s.UploadedMeshes > 0 && s.DrawnParts > 0, 20);
            string reply = g.Host.ClientCommand(".cyridex chisel");
            Assert.Matches(@"Резные блоки вокруг игрока: \d+ в \d+ частях чанков, коробок \d+, материалов \d+ \(.*planks-oak-ud", reply);
            Assert.Matches(@"LOD захватил: вблизи [1-9]\d*, средних 0, дальних [1-9]\d*; частей на GPU [1-9]", reply);
            Assert.Contains("Резные блоки: сводок 1", reply);
            Assert.Contains("Заливка чанков", reply);
        }

        /// <summary>After the chisel renderer in the opaque stage: what it applied and left waiting each frame.</summary>
        sealed class Probe : IRenderer
        {
            long last = -1;
            public readonly List<(long Applied, long Waiting)> Frames = new();
            public double RenderOrder => 0.375;
            public int RenderRange => 0;
            public void OnRenderFrame(float dt, EnumRenderStage stage)
            {
                long builds = ChiselRenderStats.Builds;
                if (last >= 0 && (builds > last || ChiselRenderStats.QueuedParts > 0)) Frames.Add((builds - last, ChiselRenderStats.QueuedParts));
                last = builds;
            }
            public void Dispose() { }
        }

        [Fact]
        public void MeshQueueSpreadsUploadsOverFramesWhileOnAndUploadsAllAtOnceWhenOff()
        {
            using var g = new TestGame(world: new[] { Near, Far, Behind, "chisel 100 64 40 0 0 0 16 16 16 1", "chisel 160 64 40 0 0 0 16 16 16 2" });
            Until(g, s => s.UploadedMeshes > 0 && s.GpuParts0 >= 5, 20);
            var probe = new Probe();
            var frames = new List<(long Applied, long Waiting)>();
            g.Host.Invoke(() => g.Host.Client.api.Event.RegisterRenderer(probe, EnumRenderStage.Opaque, "probe"));
            bool on = LHMeshQueue.On;
            float budget = LHMeshQueue.BudgetMs;
            try
            {
                // Taking the blocks again re-merges each region's levels at once.
                g.Host.Invoke(() => { LHMeshQueue.On = true; LHMeshQueue.BudgetMs = 0; probe.Frames.Clear(); });
                g.Host.ClientCommand(".cyridex lod off");
                g.Host.ClientCommand(".cyridex lod on");
                Until(g, s => probe.Frames.Count > 0 && s.GpuParts0 >= 5 && s.GpuParts2 >= 5 && s.QueuedParts == 0);
                g.Host.Invoke(() => { frames.AddRange(probe.Frames); probe.Frames.Clear(); LHMeshQueue.On = false; });
                Assert.All(frames, f => Assert.True(f.Applied <= 1, $"{f}"));
                Assert.Contains(frames, f => f.Waiting > 0);
                g.Host.ClientCommand(".cyridex lod off");
                g.Host.ClientCommand(".cyridex lod on");
                Until(g, s => probe.Frames.Count > 0 && s.GpuParts0 >= 5 && s.GpuParts2 >= 5);
                frames.Clear();
                g.Host.Invoke(() => frames.AddRange(probe.Frames));
                Assert.All(frames, f => Assert.Equal(0, f.Waiting));
                Assert.Contains(frames, f => f.Applied > 1);
            }
            finally { LHMeshQueue.On = on; LHMeshQueue.BudgetMs = budget; }
        }

        [Fact]
        public void DistancePolicyKeepsTheLevelWithinTheHysteresisBand()
        {
            var c = new LodConfig { NearDistance = 100, FarDistance = 300, Hysteresis = 20 };
            Assert.Equal(0, DistancePolicy.Select(110, 0, c));
            Assert.Equal(1, DistancePolicy.Select(110, -1, c));
            Assert.Equal(1, DistancePolicy.Select(300, 1, c));
            Assert.Equal(2, DistancePolicy.Select(320, 0, c));
            Assert.Equal(2, DistancePolicy.Select(290, 2, c));
            Assert.Equal(1, DistancePolicy.Select(279, 2, c));
            Assert.Equal(0, DistancePolicy.Select(99, 2, c));
        }
    }
}
