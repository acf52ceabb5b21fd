// Issue 5: each speed-up patch on a game target, on a call of the stand-in's target; with its switch off, the game's own behaviour.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace CyriDex.Tests
{
    public sealed class PatchGame : IDisposable
    {
        public readonly TestGame Game = new TestGame();
        public void Dispose() => Game.Dispose();
    }

    [Collection("game")]
    public class PatchTests : IClassFixture<PatchGame>
    {
        readonly GameHost host;
        readonly ICoreServerAPI sapi;
        readonly ICoreClientAPI capi;
        readonly RenderAPIGame render;
        static readonly BlockPos Behind = new BlockPos(128, 64, 150), InFront = new BlockPos(128, 64, 110);

        public PatchTests(PatchGame game) { host = game.Game.Host; sapi = host.Server.api; capi = host.Client.Api; render = (RenderAPIGame)capi.Render; }

        /// <summary>Runs check on the game thread with the switch on, then off; leaves it on.</summary>
        void OnOff(Action<bool> set, Action<bool> check)
        {
            try { foreach (bool on in new[] { true, false }) { set(on); host.Invoke(() => check(on)); } }
            finally { set(true); }
        }

        static T Be<T>(ICoreAPI api, int x, int z) where T : BlockEntity => (T)api.World.BlockAccessor.GetBlockEntity(new BlockPos(x, 64, z));
        static object Field(object o, string name) => Traverse.Create(o).Field(name).GetValue();
        int Listeners() => host.Client.eventManager.GameTickListeners.Count + host.Client.eventManager.GameTickListenersBlock.Count;

        class CountingItem : Item
        {
            public int Calls;
            public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack) { Calls++; return false; }
        }

        [Fact]
        public void Firepit_smelt_check_is_remembered_and_an_unchanged_barrel_is_not_scanned_again()
        {
            var firepit = Be<BlockEntityFirepit>(sapi, 127, 122);
            OnOff(on => LHTickPerfSystem.Smelt = on, on =>
            {
                var item = new CountingItem { Code = new AssetLocation("game:ore-test"), Id = 99 };
                firepit.Inventory[1].Itemstack = new ItemStack(item);
                firepit.canSmeltInput();
                firepit.canSmeltInput();
                Assert.Equal(on ? 1 : 2, item.Calls);
            });
            var barrel = new BlockEntityBarrel { Api = sapi, Pos = new BlockPos(1, 64, 1) };
            OnOff(on => LHTickPerfSystem.Barrel = on, on =>
            {
                long skipped = LHTickPerfSystem.BarrelSkipped;
                barrel.FindMatchingRecipe(null);
                barrel.FindMatchingRecipe(null);
                Assert.Equal(on ? skipped + 1 : skipped, LHTickPerfSystem.BarrelSkipped);
            });
        }

        [Fact]
        public void Bush_update_sends_its_state_without_a_redraw_when_nothing_shows_a_change()
        {
            var bush = Be<BlockEntityFastForwardGrowth>(sapi, 133, 122);
            OnOff(on => LHVanillaPerfSystem.Bush = on, on =>
            {
                host.Server.DirtyBlocks.Clear();
                bush.Update(1);
                Assert.Equal(!on, host.Server.DirtyBlocks.Contains(bush.Pos));
            });
        }

        [Fact]
        public void Plain_container_on_the_client_gets_no_ten_second_tick_and_a_renderer_leaves_in_one_pass()
        {
            var block = capi.World.GetBlock(new AssetLocation("game:chest-east"));
            OnOff(on => LHVanillaPerfSystem.CTick = on, on =>
            {
                int before = Listeners();
                var chest = new BlockEntityGenericTypedContainer { Pos = new BlockPos(2, 64, 2), Block = block };
                chest.Initialize(capi);
                Assert.Equal(on ? before : before + 1, Listeners());
                chest.OnBlockRemoved();
            });
            OnOff(on => LHVanillaPerfSystem.Unreg = on, on =>
            {
                long calls = LHVanillaPerfSystem.UnregCalls;
                var r = new DummyRenderer();
                capi.Event.RegisterRenderer(r, EnumRenderStage.OIT, "test");
                capi.Event.UnregisterRenderer(r, EnumRenderStage.OIT);
                Assert.DoesNotContain(host.Client.eventManager.renderersByStage[(int)EnumRenderStage.OIT], h => h.Renderer == r);
                Assert.Equal(on ? calls + 1 : calls, LHVanillaPerfSystem.UnregCalls);
            });
        }

        [Fact]
        public void Hen_box_is_not_redrawn_when_the_server_resends_the_same_contents()
        {
            var server = Be<BlockEntityHenBox>(sapi, 125, 122);
            var client = Be<BlockEntityHenBox>(capi, 125, 122);
            OnOff(on => LHClientPerfSystem.Nest = on, on =>
            {
                var tree = new TreeAttribute();
                server.ToTreeAttributes(tree);
                client.FromTreeAttributes(tree, capi.World);
                var drawn = Field(client, "tfMatrices");
                client.FromTreeAttributes(tree, capi.World);
                Assert.Equal(on, ReferenceEquals(drawn, Field(client, "tfMatrices")));
            });
        }

        [Fact]
        public void Firepit_renderer_keeps_the_mesh_of_the_same_item_and_is_not_drawn_behind_the_camera()
        {
            var item = host.Server.Items[0];
            OnOff(on => LHClientPerfSystem.Firepit = on, on =>
            {
                var r = new FirepitContentsRenderer(capi, InFront);
                r.SetContents(new ItemStack(item), null);
                var mesh = Field(r, "meshref");
                r.SetContents(new ItemStack(item), null);
                Assert.Equal(on, ReferenceEquals(mesh, Field(r, "meshref")));
            });
            OnOff(on => LHClientPerfSystem.Cull = on, on =>
            {
                var r = new FirepitContentsRenderer(capi, Behind);
                r.SetContents(new ItemStack(item), null);
                int draws = render.DrawCalls;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                Assert.Equal(on ? draws : draws + 1, render.DrawCalls);
            });
        }

        [Fact]
        public void Talk_drops_stopped_syllables_and_the_renderer_of_a_creature_that_is_gone()
        {
            var ghost = new EntityTrader { EntityId = 991001, Api = capi, World = capi.World };
            OnOff(on => LHClientPerfSystem.Talk = on, on =>
            {
                var talk = new EntityTalkUtil(capi, ghost);
                var renderer = host.Client.eventManager.renderersByStage[(int)EnumRenderStage.Before].Last().Renderer;
                talk.Talk();
                talk.OnRenderTick(1f);
                Assert.Equal(on ? 0 : 3, ((IList)Field(talk, "stoppedSlidingSounds")).Count);
                for (int i = 0; i < 3; i++) Traverse.Create(typeof(LHClientPerfSystem)).Method("TalkSweep", 2f).GetValue();
                Assert.Equal(!on, host.Client.eventManager.renderersByStage[(int)EnumRenderStage.Before].Any(h => h.Renderer == renderer));
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Before);
            });
        }

        [Fact]
        public void Sounds_are_preloaded_on_background_threads()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cyridex-sounds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            OnOff(on => LHClientPerfSystem.Sound = on, on =>
            {
                long preloaded = Interlocked.Read(ref LHClientPerfSystem.SoundsPreloaded);
                ScreenManager.soundAudioDataAsyncLoadTemp.Clear();
                for (int i = 0; i < 200; i++)
                {
                    string file = Path.Combine(dir, $"{on}-{i}.ogg");
                    File.WriteAllBytes(file, new byte[64 * 1024]);
                    ScreenManager.soundAudioDataAsyncLoadTemp[new AssetLocation("game", $"sounds/test/{on}-{i}.ogg")] = new AudioData { FilePath = file };
                }
                ScreenManager.LoadSoundsSlow(host.Client);
                Thread.Sleep(300);
                Assert.Equal(on, Interlocked.Read(ref LHClientPerfSystem.SoundsPreloaded) > preloaded);
                Assert.All(ScreenManager.soundAudioDataAsyncLoadTemp.Values, a => Assert.Equal(2, a.Loaded));
            });
            ScreenManager.soundAudioDataAsyncLoadTemp.Clear();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Creative_search_is_built_only_in_creative_mode()
        {
            var data = (ClientWorldPlayerData)capi.World.Player.WorldData;
            OnOff(on => LHFramePerfSystem.Search = on, on =>
            {
                data.CurrentGameMode = EnumGameMode.Survival;
                var dlg = new GuiDialogInventory(capi);
                var tabs = (CreativeTabsConfig)Traverse.Create(Field(dlg, "creativeInv")).Property("CreativeTabs").GetValue();
                Assert.Equal(on, tabs.Tabs.All(t => t.SearchCache == null));
                data.CurrentGameMode = EnumGameMode.Creative;
                dlg.OnPlayerModeChanged();
                Assert.True(SpinWait.SpinUntil(() => tabs.Tabs.All(t => t.SearchCache != null), 5000));
                data.CurrentGameMode = EnumGameMode.Survival;
            });
        }

        [Fact]
        public void Far_creatures_are_spared_selection_boxes_and_a_resting_boat_its_collision_update()
        {
            var far = capi.World.LoadedEntities.Values.OfType<EntityTrader>().First(e => e.Pos.Z < 100);
            var boxes = far.GetBehavior<EntityBehaviorSelectionBoxes>();
            OnOff(on => LHFramePerfSystem.SelBox = on, on =>
            {
                long skipped = LHFramePerfSystem.SelBoxSkipped;
                boxes.OnRenderFrame(0.016f, EnumRenderStage.AfterOIT);
                Assert.Equal(on ? skipped + 1 : skipped, LHFramePerfSystem.SelBoxSkipped);
            });
            var boat = capi.World.LoadedEntities.Values.OfType<EntityBoat>().Single().GetBehavior<EntityBehaviorPassivePhysicsMultiBox>();
            OnOff(on => LHAnimPerfSystem.ShipColl = on, on =>
            {
                long skipped = LHAnimPerfSystem.ShipSkipped;
                boat.AdjustCollisionBoxesToYaw(0.05f, true, 1.5f);
                boat.AdjustCollisionBoxesToYaw(0.05f, true, 1.5f);
                Assert.Equal(on ? skipped + 1 : skipped, LHAnimPerfSystem.ShipSkipped);
            });
        }

        [Fact]
        public void Animated_block_is_not_drawn_out_of_view_and_reuses_its_matrix()
        {
            var mesh = new MeshData(4, 6);
            mesh.AddVertex(0, 0, 0, 0, 0);
            OnOff(on => LHAnimPerfSystem.Cull = LHAnimPerfSystem.AnimShadow = on, on =>
            {
                var r = new AnimatableRenderer(capi, new Vec3d(Behind.X, Behind.Y, Behind.Z), capi.Render.UploadMesh(mesh));
                int draws = render.DrawCalls;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                r.OnRenderFrame(0.016f, EnumRenderStage.ShadowNear);
                Assert.Equal(on ? draws : draws + 2, render.DrawCalls);
            });
            OnOff(on => LHAnimPerfSystem.ShadowMat = on, on =>
            {
                var r = new AnimatableRenderer(capi, new Vec3d(InFront.X, InFront.Y, InFront.Z), capi.Render.UploadMesh(mesh));
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                var first = r.ModelMat;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                Assert.Equal(on, ReferenceEquals(first, r.ModelMat));
            });
        }

        [Fact]
        public void Far_creature_is_posed_every_other_frame_at_the_chosen_distance()
        {
            var far = (AnimationManager)capi.World.LoadedEntities.Values.OfType<EntityTrader>().First(e => e.Pos.Z < 100).AnimManager;
            foreach (var mode in new[] { "b12", "off" })
            {
                host.ClientCommand(".cyridex agr animlod " + mode);
                host.Invoke(() =>
                {
                    long skipped = LHAnimPerfSystem.LodSkipped;
                    for (int i = 0; i < 4; i++) far.OnClientFrame(0.016f);
                    Assert.Equal(mode == "off", LHAnimPerfSystem.LodSkipped == skipped);
                });
            }
        }

        [Fact]
        public void Mechanical_devices_out_of_view_are_not_written()
        {
            var block = capi.World.GetBlock(new AssetLocation("game:woodenaxle-ns"));
            OnOff(on => LHMechPerfSystem.Mech = on, on =>
            {
                var r = new GenericMechBlockRenderer(capi);
                foreach (var pos in new[] { InFront, Behind })
                    r.AddDevice(new BEBehaviorMPAxle(new BlockEntityGeneric { Pos = pos, Block = block, Api = capi }) { Api = capi });
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                Assert.Equal(on ? 1 : 2, (int)Field(r, "quantityBlocks"));
            });
        }

        [Fact]
        public void Rain_search_answers_like_the_game_and_shader_buffers_reuse_their_enumerator()
        {
            var pos = new BlockPos(128, 64, 128);
            OnOff(on => LHRainPerfSystem.On = on, on =>
            {
                long calls = LHRainPerfSystem.Calls;
                int d = host.Client.BlockAccessorBase.GetDistanceToRainFall(pos, 4, 1);
                Assert.Equal(LHRainPerfSystem.Vanilla(capi.World.BlockAccessor, pos, 4, 1), d);
                Assert.Equal(on, LHRainPerfSystem.Calls > calls);
            });
            var prog = new ShaderProgram();
            prog.ubos["test"] = new UBORef();
            OnOff(on => LHGlPerfSystem.Ubo = on, on =>
            {
                long reused = LHGlPerfSystem.UboReused;
                prog.Use();
                prog.Stop();
                Assert.Equal(on ? reused + 2 : reused, LHGlPerfSystem.UboReused);
            });
        }

        [Fact]
        public void Chunk_parts_are_copied_at_their_used_length_and_a_meal_that_keeps_failing_is_cut()
        {
            OnOff(on => LHTessPerfSystem.On = on, on =>
            {
                var chunk = (ClientChunk)host.Client.WorldMap.GetChunk(4, 1, 3);
                var part = host.Client.tesselatorManager.tesselator.NowProcessChunk(chunk).centerParts[0];
                Assert.Equal(on, part.CustomInts.Values.Length == part.CustomInts.Count);
            });
            var pot = capi.World.GetBlock(new AssetLocation("game:chest-east"));
            var meal = new[] { new ItemStack { Class = EnumItemClass.Item } };
            OnOff(on => LHMealRetryGuard.On = on, on =>
            {
                int thrown = 0;
                for (int i = 0; i < 25; i++)
                    try { new MealMeshCache().GetOrCreateMealInContainerMeshRef(pot, null, meal); }
                    catch (RetryTesselationException) { thrown++; }
                Assert.Equal(on ? 20 : 25, thrown);
            });
        }

        [Fact]
        public void Tick_probe_and_gc_latency_come_and_go_with_their_switches()
        {
            bool Probed() => Harmony.GetPatchInfo(AccessTools.Method(typeof(GameTickListener), "OnTriggered"))?.Owners.Contains("cyridex.tickprobe") == true;
            host.ClientCommand(".cyridex opt tickprobe on");
            Assert.True(Probed());
            host.ClientCommand(".cyridex opt tickprobe off");
            Assert.False(Probed());
            host.ClientCommand(".cyridex opt gclat off");
            Assert.NotEqual(System.Runtime.GCLatencyMode.SustainedLowLatency, System.Runtime.GCSettings.LatencyMode);
            host.ClientCommand(".cyridex opt gclat on");
            Assert.Equal(System.Runtime.GCLatencyMode.SustainedLowLatency, System.Runtime.GCSettings.LatencyMode);
        }

        [Fact]
        public void Upscale_renders_the_world_smaller_and_blits_it_through_the_fsr_passes()
        {
            try
            {
                host.ClientCommand(".cyridex agr upscale fsr75");
                Assert.Equal(0.75f, ClientSettings.SSAA, 3);
                long frames = LHUpscaleSystem.Frames;
                host.Wait(0.5);
                Assert.True(LHUpscaleSystem.Frames > frames);
            }
            finally { host.ClientCommand(".cyridex agr upscale off"); }
            Assert.Equal(1f, ClientSettings.SSAA, 3);
        }

        class Slots : InventoryBase { public Slots() { slots = new[] { new ItemSlot() }; } }

        class Gear : EntityBehaviorContainer
        {
            readonly Slots inv = new Slots();
            public int Loads;
            public Gear(Entity e) : base(e) { }
            public override InventoryBase Inventory => inv;
            public override string PropertyName() => "gear";
            public override void loadInv() => Loads++;
            public void Modified(int slot) => Inventory_SlotModified(slot);
        }

        [Fact]
        public void Gear_is_not_rebuilt_when_only_its_wear_changed_and_its_shape_is_parsed_once()
        {
            var tunic = new Item { Code = new AssetLocation("game:clothes-upperbody-tunic"), Id = 7, Shape = new CompositeShape { Base = new AssetLocation("game:entity/humanoid/seraphclothes/upperbody/tunic") } };
            var gear = new Gear(new EntityAgent { Api = capi, World = capi.World });
            void Tesselate() { Shape shape = new Shape(); bool cloned = false; string[] deleted = null; gear.OnTesselation(ref shape, "test", ref cloned, ref deleted); }
            OnOff(on => LHGearPerfSystem.GearFilter = LHGearPerfSystem.ShapeCache = on, on =>
            {
                gear.Loads = 0;
                gear.Inventory[0].Itemstack = new ItemStack(tunic);
                long hits = LHGearPerfSystem.CacheHit;
                Tesselate();
                Tesselate();
                Assert.Equal(on, LHGearPerfSystem.CacheHit > hits);
                gear.Inventory[0].Itemstack.Attributes.SetInt("condition", 3);
                gear.Modified(0);
                Assert.Equal(on ? 0 : 1, gear.Loads);
            });
        }

        [Fact]
        public void Priority_chunk_uploads_stop_at_the_vertex_budget_of_a_frame()
        {
            var mgr = host.Client.tesselatorManager;
            OnOff(on => LHUploadPerfSystem.Upload = on, on =>
            {
                var chunk = (ClientChunk)host.Client.WorldMap.GetChunk(4, 1, 4);
                lock (mgr.tessChunksQueuePriorityLock)
                {
                    for (int i = 0; i < 4; i++)
                        mgr.tessChunksQueuePriority.Enqueue(new TesselatedChunk { chunk = chunk, positionX = 128, positionYAndDimension = 32, positionZ = 128, centerParts = new MeshData[0], VerticesCount = 50000 });
                    mgr.processPrioQueue = true;
                }
                mgr.OnBeforeFrame(0.016f);
                Assert.Equal(on ? 1 : 0, mgr.tessChunksQueuePriority.Count);
                host.Client.WorldMap.MarkChunkDirty(4, 1, 4, true);
            });
        }

        [Fact]
        public void While_the_game_runs_the_counters_of_the_fixes_move()
        {
            host.ClientCommand(".cyridex start");
            host.Wait(4);
            Assert.True(LHTickPerfSystem.SmeltHits > 0 && LHTickPerfSystem.BarrelSkipped + LHTickPerfSystem.BarrelScans > 0, "smelt/barrel");
            Assert.True(LHVanillaPerfSystem.BushCoalesced > 0, "bush");
            Assert.True(LHClientPerfSystem.NestSkipped > 0 && LHClientPerfSystem.FireReused > 0 && LHClientPerfSystem.Culled > 0 && LHClientPerfSystem.TalkCleared > 0, LHClientPerfSystem.Report());
            Assert.True(LHFramePerfSystem.SelBoxSkipped > 0 && LHAnimPerfSystem.ShipSkipped > 0 && LHAnimPerfSystem.CullSkipped > 0 && LHAnimPerfSystem.ShadowDrawn > 0, "frame/anim");
            Assert.True(LHMechPerfSystem.Culled > 0 && LHMechPerfSystem.Drawn > 0 && LHOcclPerfSystem.Tested > 0, "mech/occl");
            Assert.True(LHTessPerfSystem.Trimmed > 0 && LHGlPerfSystem.UboReused > 0 && LHRainPerfSystem.Calls > 0, "tess/ubo/rain");
        }
    }

    [Collection("game")]
    public class FlattenAndDiscoveryTests
    {
        static string Code(TestGame g, ICoreAPI api, int x, int z)
        {
            string code = null;
            g.Host.Invoke(() => code = api.World.BlockAccessor.GetBlock(new BlockPos(x, 64, z)).Code.ToString());
            return code;
        }

        [Fact]
        public void Chflat_turns_an_untouched_cube_back_into_its_block_when_its_column_loads()
        {
            // Column 0,0 is the last ring to load, about four seconds after the start.
            using var g = new TestGame(world: new[] { "chisel 10 64 10 0 0 0 16 16 16 0", "chisel 12 64 10 0 0 0 16 16 8 0", "chisel 14 64 10 0 0 0 16 16 8 0 0 8 0 16 16 16 1" });
            try
            {
                g.Host.ClientCommand(".cyridex opt chflat on");
                Assert.True(g.WaitFor(() => g.Output.Contains("[cyridex] chflat:"), 10), g.Output);
                g.Host.Wait(0.2);
                Assert.Equal("game:rock-granite", Code(g, g.Host.Server.api, 10, 10));
                Assert.Equal("game:rock-granite", Code(g, g.Host.Client.Api, 10, 10));
                Assert.Equal("game:chiseledblock", Code(g, g.Host.Server.api, 12, 10));
                Assert.Equal("game:chiseledblock", Code(g, g.Host.Server.api, 14, 10));
                Assert.Equal(2, LHChiselFlattenSystem.KeptShape);
            }
            finally { LHChiselFlattenSystem.On = false; }
        }

        [Fact]
        public void Alloc_meter_and_deep_probe_find_the_engine_systems_ticks_handlers_and_renderers()
        {
            using var g = new TestGame();
            string alloc = g.Host.ClientCommand(".cyridex alloc 5");
            Assert.True(g.WaitFor(() => g.Output.Contains("[cyridex alloc] Выделено"), 15), g.Output);
            foreach (var found in new[] { "FirepitContentsRenderer", "GenericMechBlockRenderer", "AnimatableRenderer", "BlockEntityFirepit", "BlockEntityBarrel" })
                Assert.Contains(found, g.Output);
            g.Host.ClientCommand(".cyridex deep 5");
            Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-client-*.txt").Length == 1, 30), g.Output);
            g.Host.ServerCommand("/cyridex deep 5");
            g.Host.ServerCommand("/cyridex show");
            Assert.True(g.WaitFor(() => g.Logs("cyridex-deep-server-*.txt").Length == 1, 30), g.Output);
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
    }
}
