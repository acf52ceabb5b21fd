// Issue 4: the LOD renderer takes the chiseled blocks the game tessellates, merges, uploads and draws them.
using System;
using System.Collections.Generic;
using CyriDex.Rendering;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Xunit;

namespace CyriDex.Tests
{
    [Collection("game")]
    public class LodRendererTests
    {
        // The player stands at about (128.5, 64, 128.5) looking toward -Z.
        const string Near = "chisel 128 64 120 0 0 0 16 8 16 0 0 8 0 8 16 8 1", Near2 = "chisel 131 64 104 2 0 2 14 12 14 2",
            Far = "chisel 136 64 8 0 0 0 16 16 16 3", Behind = "chisel 128 64 200 0 0 0 16 16 16 0";

        static CyriDexClientSystem Lod => CyriDexClientSystem.Instance;
        static CyriDexClientSystem.LodStats S => Lod.GetStats();
        static string Dump() => $"{S} sel={ChiselRenderStats.Selected0}/{ChiselRenderStats.Selected1}/{ChiselRenderStats.Selected2} skip={ChiselRenderStats.LevelSkip}/{ChiselRenderStats.FrustumSkip}/{ChiselRenderStats.OcclusionSkip} failures={ChiselRenderStats.WorkerFailures}";

        static void Apply(TestGame g, Action<LodConfig> edit) => g.Host.Invoke(() => { var c = Lod.Config.Clone(); edit(c); Lod.ApplyConfig(c, false); });

        static int GameMeshes(TestGame g, int x, int y, int z)
        {
            int n = 0;
            g.Host.Invoke(() => n = ((ClientChunk)g.Host.Client.WorldMap.GetChunk(x, y, z)).centerModelPoolLocations?.Length ?? 0);
            return n;
        }

        [Fact]
        public void ChiseledBlocksAreCapturedMergedAndDrawnAtTheirLevel()
        {
            using var g = new TestGame(world: new[] { Near, Near2, Far, Behind });
            // Far: its region is past FarDistance, so it draws its far level; Behind: outside the frustum.
            Assert.True(g.WaitFor(() => S.DrawnParts0 > 0 && S.DrawnParts2 > 0 && ChiselRenderStats.FrustumSkip > 0, 20), Dump());
            var s = S;
            Assert.True(s.Near >= 4 && s.Far >= 4 && s.Unsupported == 0 && s.Exceptions == 0, Dump());
            Assert.True(s.GpuParts0 >= 3 && s.GpuParts2 >= 3 && s.VisibleDraws > 0, Dump());
            // None of these materials needs a colour map: their merges go through the mended ColorMap line.
            Assert.Equal(0, ChiselRenderStats.WorkerFailures);
            Assert.Equal(0, ChiselRenderStats.LeakWitness);
            // With the game's chunk culling the region behind is hidden even without the frustum test.
            Apply(g, c => { c.ChiselOcclusion = true; c.ChiselFrustumCulling = false; });
            Assert.True(g.WaitFor(() => ChiselRenderStats.OcclusionSkip > 0 && ChiselRenderStats.FrustumSkip == 0 && S.DrawnParts0 > 0, 10), Dump());
        }

        [Fact]
        public void DistancesChosenChangeTheLevel()
        {
            // A block high above the player: 23 blocks away across, 52 in a straight line.
            using var g = new TestGame(world: "chisel 128 120 112 0 0 0 16 16 16 0");
            Assert.True(g.WaitFor(() => ChiselRenderStats.Selected0 == 1 && S.GpuParts0 > 0 && S.GpuParts2 > 0, 20), Dump());
            Apply(g, c => { c.FarDistance = 40; c.SingleLevelGpu = true; c.ChiselFrustumCulling = false; });
            Assert.True(g.WaitFor(() => ChiselRenderStats.Selected2 == 1 && S.DrawnParts2 > 0 && S.GpuParts0 == 0, 10), Dump());
            // Measured across only, the block is near again: level 0 is merged and uploaded anew, the far one freed.
            Apply(g, c => c.LevelUsesHorizontalDistance = true);
            Assert.True(g.WaitFor(() => ChiselRenderStats.Selected0 == 1 && S.DrawnParts0 > 0 && S.GpuParts2 == 0, 10), Dump());
            Assert.Equal(0, ChiselRenderStats.LeakWitness);
        }

        [Fact]
        public void LodOffGivesTheBlocksBackToTheGameAndOnTakesThemAgain()
        {
            using var g = new TestGame(world: Near);
            Assert.True(g.WaitFor(() => S.DrawnParts > 0, 20), Dump());
            // The chunk (4, 2, 3) holds only the chiseled block, so the game meshes nothing of it while it is captured.
            Assert.Equal(0, GameMeshes(g, 4, 2, 3));
            Assert.Contains("LOD выкл", g.Host.ClientCommand(".cyridex lod off"));
            Assert.True(g.WaitFor(() => GameMeshes(g, 4, 2, 3) == 1 && S.GpuParts == 0 && S.DrawnParts == 0, 10), Dump());
            Assert.Contains("LOD вкл", g.Host.ClientCommand(".cyridex lod on"));
            Assert.True(g.WaitFor(() => GameMeshes(g, 4, 2, 3) == 0 && S.DrawnParts > 0, 10), Dump());
        }

        [Fact]
        public void EditingACapturedBlockUpdatesIt()
        {
            using var g = new TestGame(world: "chisel 128 64 120 0 0 0 16 8 16 0");
            Assert.True(g.WaitFor(() => S.DrawnParts0 > 0, 20), Dump());
            long vertices = S.DrawnVertices, deleted = ChiselRenderStats.DeletedMeshes;
            Assert.Contains("2 boxes", g.Host.Chisel("chisel 128 64 120 0 0 0 16 4 16 0 0 4 0 8 12 8 1"));
            Assert.True(g.WaitFor(() => S.DrawnParts0 > 0 && S.DrawnVertices != vertices && ChiselRenderStats.DeletedMeshes > deleted, 10), Dump());
        }

        [Fact]
        public void ChiselCommandPrintsTheSurveyAndTheReports()
        {
            using var g = new TestGame(world: new[] { Near, Near2 });
            Assert.True(g.WaitFor(() => S.DrawnParts > 0, 20), Dump());
            string reply = g.Host.ClientCommand(".cyridex chisel");
            Assert.Contains("Резные блоки вокруг игрока: 2 в 1 частях чанков, коробок 3, материалов 3", reply);
            Assert.Matches(@"LOD захватил: вблизи [1-9]\d*, средних 0, дальних [1-9]\d*; частей на GPU [1-9]", reply);
            Assert.Contains("Резные блоки: сводок 1, в последней блоков 2, коробок 3", reply);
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
            using var g = new TestGame(world: new[] { Near, Far, Behind, "chisel 100 64 60 0 0 0 16 16 16 1", "chisel 160 64 60 0 0 0 16 16 16 2" });
            Assert.True(g.WaitFor(() => S.GpuParts0 >= 5, 20), Dump());
            var probe = new Probe();
            g.Host.Invoke(() => g.Host.Client.api.Event.RegisterRenderer(probe, EnumRenderStage.Opaque, "probe"));
            bool on = LHMeshQueue.On;
            float budget = LHMeshQueue.BudgetMs;
            try
            {
                // Taking the blocks again re-merges each region's levels at once.
                LHMeshQueue.On = true;
                LHMeshQueue.BudgetMs = 0;
                g.Host.ClientCommand(".cyridex lod off");
                g.Host.ClientCommand(".cyridex lod on");
                g.Host.Wait(0.3);
                Assert.True(g.WaitFor(() => S.GpuParts0 >= 5 && S.GpuParts2 >= 5 && S.QueuedParts == 0, 10), Dump());
                g.Host.Invoke(() =>
                {
                    Assert.All(probe.Frames, f => Assert.True(f.Applied <= 1, $"{f}"));
                    Assert.Contains(probe.Frames, f => f.Waiting > 0);
                    probe.Frames.Clear();
                });
                LHMeshQueue.On = false;
                g.Host.ClientCommand(".cyridex lod off");
                g.Host.ClientCommand(".cyridex lod on");
                g.Host.Wait(0.3);
                Assert.True(g.WaitFor(() => S.GpuParts0 >= 5 && S.GpuParts2 >= 5, 10), Dump());
                g.Host.Invoke(() =>
                {
                    Assert.All(probe.Frames, f => Assert.Equal(0, f.Waiting));
                    Assert.Contains(probe.Frames, f => f.Applied > 1);
                });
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
            Assert.Equal(0, DistancePolicy.Select(double.NaN, 2, c));
            c.Enabled = false;
            Assert.Equal(0, DistancePolicy.Select(500, 2, c));
        }
    }
}
