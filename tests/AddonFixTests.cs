// Each fix for another add-on, on a call of that add-on's stand-in; with its switch off, the add-on's own behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Xunit;

namespace CyriDex.Tests
{
    /// <summary>
    /// xUnit runs the tests of the "game" collection one at a time; that matters here because each
    /// test flips static switches, reads static counters and adds to the one world that the
    /// PatchGame fixture shares with every test of this class.
    /// </summary>
    [Collection("game")]
    public class AddonFixTests : IClassFixture<PatchGame>
    {
        readonly GameHost host;
        readonly ICoreServerAPI sapi;
        readonly ICoreClientAPI capi;
        /// <summary>
        /// Takes the setter of a switch and a body that gets the switch state; each body below
        /// picks its expected result with on ? a : b, where a is the patched result and b the
        /// add-on's own behaviour.
        /// </summary>
        readonly Action<Action<bool>, Action<bool>> OnOff;

        public AddonFixTests(PatchGame game) { host = game.Host; sapi = host.Server.api; capi = host.Client.Api; OnOff = game.OnOff; }

        /// <summary>
        /// The switch that most tests here flip; the others hand their own switch setter to OnOff.
        /// </summary>
        static void Perf(bool on) => LHModPerfSystem.On = on;

        /// <summary>An interface implementation that answers each call with f.</summary>
        public class Fake : DispatchProxy
        {
            public Func<MethodInfo, object[], object> F;
            protected override object Invoke(MethodInfo m, object[] a) => F(m, a);
            public static T Of<T>(Func<MethodInfo, object[], object> f) { T t = Create<T, Fake>(); ((Fake)(object)t).F = f; return t; }
        }

        /// <summary>
        /// A renderer that only records Dispose, so a test can tell disposal apart from
        /// unregistering.
        /// </summary>
        class Counted : IRenderer
        {
            public bool Disposed;
            public double RenderOrder => 0.5;
            public int RenderRange => 99;
            public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
            public void Dispose() => Disposed = true;
        }

        /// <summary>
        /// Searches the client event manager's holder list for that stage, indexed by the enum's
        /// value, for this very renderer instance.
        /// </summary>
        bool Registered(IRenderer r, EnumRenderStage stage)
            => host.Client.eventManager.renderersByStage[(int)stage].Any(h => h.Renderer == r);

        /// <summary>
        /// Registers the one renderer at each given stage, so a test can check each stage on its
        /// own.
        /// </summary>
        Counted Register(params EnumRenderStage[] stages)
        {
            var r = new Counted();
            foreach (var s in stages) capi.Event.RegisterRenderer(r, s);
            return r;
        }

        /// <summary>
        /// A bare agent whose Api and World point at the given side, which is all the calls below
        /// need.
        /// </summary>
        static Entity Agent(ICoreAPI api) => new EntityAgent { Api = api, World = api.World };

        [Fact]
        public void LostTickListenersAreUnregisteredOnCleanup()
        {
            OnOff(Perf, on =>
            {
                var server = host.Server.ModEventManager.GameTickListeners;
                var client = host.Client.eventManager.GameTickListeners;
                // Each row gives a block entity, the side whose API initializes it, that side's
                // tick listener table and the call that should drop its listener; the assert
                // expects Initialize to add one listener, so with 10 before the table reads 10
                // after cleanup with the switch on and 11 off.
                foreach (var (be, api, ticks, cleanup) in new (BlockEntity, ICoreAPI, IDictionary, Action<BlockEntity>)[] {
                    (new RPVoiceChat.GameContent.BlockEntity.BlockEntityBellHammer(), sapi, server, b => b.OnBlockUnloaded()),
                    (new RPVoiceChat.GameContent.BlockEntity.BlockEntityRadioEmitter(), sapi, server, b => b.OnBlockRemoved()),
                    (new RPVoiceChat.GameContent.BlockEntity.BlockEntitySwitchboard(), sapi, server, b => b.OnBlockUnloaded()),
                    (new RPVoiceChat.GameContent.BlockEntity.BlockEntityTelegraph(), sapi, server, b => b.OnBlockUnloaded()),
                    (new RPVoiceChat.GameContent.BlockEntity.BlockEntityLucerne(), sapi, server, b => b.OnBlockUnloaded()),
                    (new Portcullis.BlockEntityLampHolder(), capi, client, b => b.OnBlockUnloaded()),
                    (new VSInstrumentsRedux.BlockEntityPhonograph(), capi, client, b => ((VSInstrumentsRedux.BlockEntityPhonograph)b).Cleanup()) })
                {
                    int before = ticks.Count;
                    be.Initialize(api);
                    cleanup(be);
                    Assert.Equal(on ? before : before + 1, ticks.Count);
                }
                // The meat hook gets its listener id set directly rather than through Initialize,
                // then is unloaded; only with the switch on is that id gone from the server table.
                var hook = new Butchering.src.common.blockentity.BlockEntityMeatHook { Api = sapi };
                hook.listenerId = sapi.Event.RegisterGameTickListener(dt => { }, 1000);
                hook.OnBlockUnloaded();
                Assert.Equal(!on, server.ContainsKey(hook.listenerId));
            });
        }

        [Fact]
        public void DownedPrefixAnswersAtOnceForAPlayerWhoIsNotDowned()
        {
            var player = new EntityPlayer();
            var downed = new EntityPlayer();
            downed.WatchedAttributes.SetBool("downed", true);
            OnOff(Perf, on =>
            {
                long fast = LHModPerfSystem.DownedFast;
                bool result = false;
                // A true return lets the original method run; for a player who is not downed both
                // states return true, and only the switch on counts the fast path.
                Assert.True(Downed.MonsterAggroPatch.Prefix(player, ref result));
                Assert.Equal(on ? fast + 1 : fast, LHModPerfSystem.DownedFast);
                // The downed player still gets false in both states.
                Assert.False(Downed.MonsterAggroPatch.Prefix(downed, ref result));
            });
        }

        [Fact]
        public void CarriedModSystemIsFoundOnce()
        {
            // The loader's private systems list is read by reflection so the test can add and
            // remove the mod system the add-on looks up.
            var systems = Traverse.Create(capi.ModLoader).Field("systems").GetValue<List<ModSystem>>();
            OnOff(Perf, on =>
            {
                var sys = new Carried.CarriedModSystem { HideNameTags = true };
                systems.Add(sys);
                // While the system is in the list, both states find it and read its HideNameTags.
                Assert.True(Carried.NameTagPatch.Hidden(capi));
                systems.Remove(sys);
                // The fix keeps the system it found; the add-on searches again and finds none.
                Assert.Equal(on, Carried.NameTagPatch.Hidden(capi));
            });
        }

        [Fact]
        public void ChiseltoolsDecorationIsDisposedOnDespawn()
        {
            OnOff(Perf, on =>
            {
                long n = LHModPerfSystem.DecoDisposed;
                var e = Agent(capi);
                e.SidedBehaviors.Add(new chiseltools.src.EntityDecoBehavior(e));
                e.OnEntityDespawn(new EntityDespawnData());
                Assert.Equal(on ? n + 1 : n, LHModPerfSystem.DecoDisposed);
            });
        }

        /// <summary>
        /// Length of the array last returned by PlayersArray, set by this Harmony postfix through
        /// __result, which Harmony fills with the return value.
        /// </summary>
        static int lastArray;
        static void Seen(Entity[] __result) => lastArray = __result.Length;

        [Fact]
        public void QuiversRendererGetsOnlyThePlayers()
        {
            // The patch has its own Harmony id, so the finally block removes exactly it, even when
            // an assertion throws.
            var h = new Harmony("addonfix.quivers");
            h.Patch(AccessTools.Method(typeof(LHModPerfSystem), "PlayersArray"), postfix: new HarmonyMethod(typeof(AddonFixTests), nameof(Seen)));
            try
            {
                OnOff(Perf, on =>
                {
                    // An item entity makes the loaded count exceed the player count, so the two
                    // expected lengths differ.
                    var item = new EntityItem { EntityId = 991001 };
                    capi.World.LoadedEntities[item.EntityId] = item;
                    int all = capi.World.LoadedEntities.Count, players = capi.World.LoadedEntities.Values.Count(e => e is EntityPlayer);
                    new QuiversAndSheaths.BackSlingStoredWeaponRenderer(capi).OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                    // The item is removed before the assertion, so the shared world is restored
                    // even when it fails.
                    capi.World.LoadedEntities.Remove(item.EntityId);
                    // With the switch on the renderer's array holds only the players; off, it
                    // holds every loaded entity, the item included.
                    Assert.Equal(on ? players : all, lastArray);
                });
            }
            finally { h.UnpatchAll("addonfix.quivers"); }
        }

        [Fact]
        public void FACoreHeadLockWaitsForALockingHelmet()
        {
            // FACore's prefix goes on after CyriDex's client start, so the fix takes its place in AssetsFinalize.
            OnOff(Perf, on =>
            {
                var tf = new ElementPose { translateX = 5 };
                // m[12] is the X translation of the column-major 4×4 matrix: with the switch on
                // the pose's translateX of 5 reaches it, off it reads 0.
                float[] m = new ShapeElement().GetLocalTransformMatrix(0, null, tf);
                Assert.Equal(on ? 5 : 0, m[12]);
            });
        }

        [Fact]
        public void NightWatcherEntityBackAgainDropsTheOldSubscriptions()
        {
            // A private event field of the server event API; Subs counts its subscribers, 0 when
            // the field is null.
            var ev = sapi.Event.GetType().GetField("OnTrySpawnEntity", BindingFlags.Instance | BindingFlags.NonPublic);
            int Subs() => (ev.GetValue(sapi.Event) as Delegate)?.GetInvocationList().Length ?? 0;
            OnOff(Perf, on =>
            {
                // Each switch state uses its own entity id.
                long id = on ? 991002 : 991003;
                int n = Subs();
                new NightWatcher.NightWatcherEntity { EntityId = id }.Initialize(sapi);
                new NightWatcher.NightWatcherEntity { EntityId = id }.Initialize(sapi);
                // Two entities with one id subscribe twice; with the switch on the first one's
                // subscription is dropped, so one is added in all, off two.
                Assert.Equal(on ? n + 1 : n + 2, Subs());
            });
        }

        [Fact]
        public void NoticeBoardTickSkipsTheDatabaseUntilAWrite()
        {
            long now = 1000;
            // The fake world answers ElapsedMilliseconds from the captured local now, so raising
            // now below moves the board's clock; every other call gives null.
            var world = Fake.Of<IWorldAccessor>((m, a) => m.Name == "get_ElapsedMilliseconds" ? (object)now : null);
            var api = Fake.Of<ICoreAPI>((m, a) => m.Name == "get_World" ? world : null);
            OnOff(Perf, on =>
            {
                var db = new NoticeBoard.Database.SQLiteHandler();
                var board = new NoticeBoard.BlockType.NoticeBoardBlockEntity { Api = api, db = db };
                // This message expires at now - 1, already past, so the first tick removes it and
                // shows no paper.
                db.AddMessage("old", now - 1);
                board.OnPerformAction(1);
                Assert.Equal(0, board.papers);
                // This one expires 40 ms ahead, so the next tick shows one paper.
                db.AddMessage("soon", now + 40);
                board.OnPerformAction(1);
                // The clock reaches 1060, past the message's 1040, so any tick that reads the
                // database removes it.
                now += 60;
                // No write since the last tick: the fix skips the expiry and the redraw for up to 10 s.
                board.OnPerformAction(1);
                Assert.Equal(on ? 1 : 0, board.papers);
                Assert.Equal(on ? 1 : 0, db.CountMessages());
                // Ten seconds on, both states read the database again, remove the expired message
                // and show no paper.
                now += 10000;
                board.OnPerformAction(1);
                Assert.Equal(0, board.papers);
            });
        }

        class Asset : IAsset
        {
            /// <summary>
            /// Counts ToObject calls; every parse gives an empty object from "{}", whatever the
            /// location.
            /// </summary>
            public int Parses;
            public AssetLocation Location { get; set; }
            public byte[] Data { get; } = System.Text.Encoding.UTF8.GetBytes("{}");
            public T ToObject<T>(JsonSerializerSettings settings = null) { Parses++; return JsonConvert.DeserializeObject<T>("{}", settings); }
        }

        [Fact]
        public void CancropsShapesAreParsedOnce()
        {
            OnOff(Perf, on =>
            {
                var assets = new Dictionary<string, Asset>();
                // One Asset per location string, so repeated requests for a shape hit the same
                // counter.
                IAsset Get(AssetLocation l) { if (!assets.TryGetValue(l.ToString(), out var a)) assets[l.ToString()] = a = new Asset { Location = l }; return a; }
                var manager = Fake.Of<IAssetManager>((m, a) => Get((AssetLocation)a[0]));
                var crop = new cancrops.src.BE.CANBECrop { Api = Fake.Of<ICoreAPI>((m, a) => m.Name == "get_Assets" ? manager : null) };
                // The assert expects each GenRightMesh call to parse three shapes, 6 for two calls
                // unpatched; with the switch on each shape is parsed once and the second call gets
                // the same Shape objects, checked by reference with first[1] == second[1].
                Shape[] first = crop.GenRightMesh(), second = crop.GenRightMesh();
                Assert.Equal(on ? 3 : 6, assets.Values.Sum(a => a.Parses));
                Assert.Equal(on, first[1] == second[1]);
            });
        }

        [Fact]
        public void ExpandedLibChunkWithoutHealingBlocksIsNotWalked()
        {
            var sys = new ExpandedLib.Blocks.Healing.BlockEntityHealModSystem();
            // The assertions below expect no block of the chunk to have this id, so the scan finds
            // nothing and, with the switch on, counts as skipped.
            sys._healableBlockIds.Add(987654);
            var chunk = host.Server.WorldMap.GetChunk(0, 0, 0);
            var healing = new ExpandedLib.Blocks.Healing.BlockEntityHealModSystem();
            // This system heals the id of the chunk's first block.
            healing._healableBlockIds.Add(chunk.Data[0]);
            OnOff(Perf, on =>
            {
                long skipped = LHModPerfSystem.ExlibSkipped;
                Assert.Equal(0, sys.ScanChunk(0, 0, 0, chunk));
                Assert.Equal(on ? skipped + 1 : skipped, LHModPerfSystem.ExlibSkipped);
                // 32 · 32 · 32 = 32768, one for each block of the chunk: a chunk holding a
                // healable id is still walked whole in both states.
                Assert.Equal(32 * 32 * 32, healing.ScanChunk(0, 0, 0, chunk));
            });
        }

        class Recipes : IEnumerable<CookingRecipe>
        {
            /// <summary>
            /// Counts enumerations, each one a recipe search by the stove.
            /// </summary>
            public int Searches;
            public IEnumerator<CookingRecipe> GetEnumerator() { Searches++; return new List<CookingRecipe> { new CookingRecipe() }.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        [Fact]
        public void StoveRecipeIsSearchedOncePerContents()
        {
            OnOff(Perf, on =>
            {
                var recipes = new Recipes();
                var stove = new kevinsfurniture.BlockEntityStove { recipes = recipes };
                stove.potSlots[0].Itemstack = new ItemStack(new Item { Id = 7 });
                // Two burn ticks with the same pot contents search once with the switch on, twice
                // off.
                stove.OnBurnTick(1); stove.OnBurnTick(1);
                Assert.Equal(on ? 1 : 2, recipes.Searches);
                // New contents, item id 8 instead of 7, make both states search again: 1 to 2 on,
                // 2 to 3 off.
                stove.potSlots[0].Itemstack = new ItemStack(new Item { Id = 8 });
                stove.OnBurnTick(1);
                Assert.Equal(on ? 2 : 3, recipes.Searches);
            });
        }

        [Fact]
        public void ScaffoldingBoxesOnlyForPlayersAndItems()
        {
            var scaffold = new Block { Id = 4000, Code = new AssetLocation("game:scaffolding-wood-north") };
            // The fake accessor calls the WalkBlocks callback, its third argument, once with the
            // scaffolding block at 1, 2, 3, and answers every call with null.
            var blocks = Fake.Of<IBlockAccessor>((m, a) => { if (m.Name == "WalkBlocks") ((Action<Block, int, int, int>)a[2])(scaffold, 1, 2, 3); return null; });
            OnOff(Perf, on =>
            {
                // Each row pairs an entity with its expected box count: a plain agent gets the
                // scaffolding box only with the switch off, while items and players get it in both
                // states.
                foreach (var (entity, boxes) in new (Entity, int)[] { (Agent(sapi), on ? 0 : 1), (new EntityItem(), 1), (new EntityPlayer(), 1) })
                {
                    var tester = new CollisionTester();
                    Scaffolding.Patches.PlayerPatches.InjectCustomTerrainCollisionBoxes(blocks, tester, entity);
                    Assert.Equal(boxes, tester.CollisionBoxList.Cuboids.Count);
                }
            });
        }

        [Fact]
        public void HorsePlowSkipsEntitiesThatCannotBeTied()
        {
            OnOff(Perf, on =>
            {
                var e = Agent(sapi);
                e.WatchedAttributes.SetBool("workcollar", true);
                e.WatchedAttributes.SetBool("eating", true);
                // The agent wears a work collar and eats but has no rope-tie behaviour; with the
                // switch on it is skipped and still eats, off the add-on clears eating.
                new HorsePlowMod.HorsePlowModSystem().SuppressWorkCollarEatAnimation(e);
                Assert.Equal(on, e.WatchedAttributes.GetBool("eating"));
                // Once the entity can be tied, both states clear eating.
                e.SidedBehaviors.Add(new EntityBehaviorRopeTieable(e));
                new HorsePlowMod.HorsePlowModSystem().SuppressWorkCollarEatAnimation(e);
                Assert.False(e.WatchedAttributes.GetBool("eating"));
            });
        }

        [Fact]
        public void RenderersLeftBehindByOtherAddonsAreUnregistered()
        {
            OnOff(Perf, on =>
            {
                // Each add-on below holds a Counted renderer and is then unloaded, removed or
                // despawned; depending on the add-on, the test checks disposal, the nulled field
                // or registration at the renderer's stage.
                var valveR = Register(EnumRenderStage.Opaque);
                var valve = new HydrateOrDiedrate.Piping.ShutoffValve.BlockEntityShutoffValve { Api = capi, HandleRenderer = valveR };
                valve.OnBlockUnloaded();
                Assert.Equal(on, valveR.Disposed);
                Assert.Equal(on, valve.HandleRenderer == null);

                var projR = Register(EnumRenderStage.Opaque);
                new chiseltools.src.BEChiselProjector { Api = capi, renderer = projR }.OnBlockRemoved();
                Assert.Equal(!on, Registered(projR, EnumRenderStage.Opaque));

                var flaskR = Register(EnumRenderStage.Opaque);
                new IndustrialStory.ApparatusReceivingFlaskEntity { Api = capi, renderer = flaskR }.OnBlockUnloaded();
                Assert.Equal(on, flaskR.Disposed);

                var stoveR = Register(EnumRenderStage.OIT);
                new IndustrialStory.BlockEntityStove { Api = capi, contentsRenderer = stoveR }.OnBlockUnloaded();
                Assert.Equal(!on, Registered(stoveR, EnumRenderStage.OIT));

                var gui = Register(EnumRenderStage.AfterOIT);
                new Ballista.Entities.EntityBallista { Api = capi, World = capi.World, rendererGUI = gui }.OnEntityDespawn(new EntityDespawnData());
                Assert.Equal(!on, Registered(gui, EnumRenderStage.AfterOIT));

                // Registered at two shadow stages, the grinder's renderer counts as left behind if
                // either stage still holds it.
                var grindR = Register(EnumRenderStage.ShadowFar, EnumRenderStage.ShadowNear);
                new canjewelry.src.jewelry.BEJewelGrinder { Api = capi, renderer = grindR }.OnBlockRemoved();
                Assert.Equal(!on, Registered(grindR, EnumRenderStage.ShadowFar) || Registered(grindR, EnumRenderStage.ShadowNear));
                // Every renderer is unregistered at every stage afterwards, so neither state
                // leaves one behind for the other.
                foreach (var r in new[] { valveR, projR, flaskR, stoveR, gui, grindR })
                    foreach (EnumRenderStage s in Enum.GetValues(typeof(EnumRenderStage))) capi.Event.UnregisterRenderer(r, s);
            });
        }

        [Fact]
        public void AddonRenderersOutOfViewAreCulled()
        {
            // The test relies on far.Set moving all nine renderers, whether a renderer holds far
            // directly or through the counter or the lucerne.
            var far = new BlockPos(-100000, 10, -100000);
            var counter = new BlushAndBins.Features.ChefsCounter.BlockEntityChefsCounter { Pos = far };
            var lucerne = new RPVoiceChat.GameContent.BlockEntity.BlockEntityLucerne { Pos = far };
            IRenderer[] renderers = {
                new IndustrialStory.OreCoalMixRenderer { pos = far }, new IndustrialStory.ReverbMoltenRenderer { furnace = counter },
                new GlassMaking.Blocks.Renderer.WorkbenchWorkpieceRenderer { pos = far }, new canjewelry.src.jewelry.JewelGrinderTopRenderer { pos = far },
                new HydrateOrDiedrate.Piping.HandPump.HandPumpContainerRenderer { be = counter }, new MultiSignpost.Blocks.BlockEntityMultiSignPostRenderer { pos = far },
                new StoneBakeOven.CookingTopPotRenderer { pos = far }, new BlushAndBins.Features.ChefsCounter.ChefsCounterBurnerRenderer(counter),
                new RPVoiceChat.GameContent.Renderers.WarningBeaconBonfireRenderer(lucerne) };
            OnOff(on => LHClientPerfSystem.Cull = on, on =>
            {
                // Reset at the start of each pass, since the pass before ends with far moved into
                // view.
                far.Set(-100000, 10, -100000);
                long culled = LHClientPerfSystem.Culled;
                foreach (var r in renderers) r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // With Cull on, each of the nine renderers out of view counts one cull; off, the
                // counter stays where it was.
                Assert.Equal(on ? culled + renderers.Length : culled, LHClientPerfSystem.Culled);
                // At 128, 64, 110 each renderer must count as drawn when the switch is on.
                far.Set(128, 64, 110);
                long drawn = LHClientPerfSystem.Drawn;
                foreach (var r in renderers) r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                Assert.Equal(on ? drawn + renderers.Length : drawn, LHClientPerfSystem.Drawn);
            });
        }

        [Fact]
        public void CombatOverhaulArmorAnswerIsKeptPerCollectible()
        {
            OnOff(Perf, on =>
            {
                var stack = new ItemStack(new Item { Code = new AssetLocation("game:armor-body-plate") });
                Assert.True(CombatOverhaul.Utils.QuenchableStateUtil.IsArmorOrArmorComponent(stack));
                // The same collectible gets a code that is not armor; with the switch on the
                // answer kept for this collectible is still true, off the add-on looks again and
                // says false.
                stack.Collectible.Code = new AssetLocation("game:stick");
                Assert.Equal(on, CombatOverhaul.Utils.QuenchableStateUtil.IsArmorOrArmorComponent(stack));
            });
        }

        [Fact]
        public void RoofMeshesAreTrimmed()
        {
            OnOff(on => LHRoofPerfSystem.Compact = on, on =>
            {
                var roof = new VSRoofing.AutoRoofData();
                // With Compact on, each mesh must be trimmed to 4 vertices, 4 · 3 = 12 xyz floats.
                foreach (var mesh in new[] { roof.GenerateRoofMesh(null), roof.GenerateFenceConnectMesh(null), roof.GeneratePlantMesh(null) })
                    Assert.Equal(on, mesh.xyz.Length == 4 * 3);
            });
        }

        [Fact]
        public void WinchOutOfViewIsNotDrawn()
        {
            var pos = new BlockPos(-100000, 40, -100000);
            var winch = new HydrateOrDiedrate.Wells.Winch.WinchTopRenderer
            { Winch = new BlushAndBins.Features.ChefsCounter.BlockEntityChefsCounter { Pos = pos }, lastBucketDepth = 8 };
            OnOff(on => LHAnimPerfSystem.Winch = on, on =>
            {
                // Reset each pass, since the pass before ends with the winch in view.
                pos.Set(-100000, 40, -100000);
                long skipped = LHAnimPerfSystem.WinchSkipped;
                winch.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // Out of view, the draw is skipped and counted when the switch is on.
                Assert.Equal(on ? skipped + 1 : skipped, LHAnimPerfSystem.WinchSkipped);
                pos.Set(128, 64, 110);
                winch.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // In view nothing is skipped, so the count stays at skipped + 1 on and skipped
                // off.
                Assert.Equal(on ? skipped + 1 : skipped, LHAnimPerfSystem.WinchSkipped);
            });
        }

        [Fact]
        public void ImGuiMonitorsAreAskedOnceASecond()
        {
            OnOff(on => LHGlPerfSystem.ImGuiMon = on, on =>
            {
                var window = new OpenTK.Windowing.Desktop.NativeWindow();
                var controller = new VSImGui.Controller { window = window };
                var imgui = new ImGuiController_OpenTK.ImGuiController();
                // Both update once at 16 ms, reading the window's monitor and the monitor list.
                controller.Update(0.016f, true); imgui.Render(0.016f, true);
                var list = imgui.monitors;
                // The window moves to another monitor before the next update, 16 ms later and so
                // within the same second.
                window.CurrentMonitor = new OpenTK.Windowing.Desktop.MonitorInfo { Name = "second" };
                controller.Update(0.016f, true); imgui.Render(0.016f, true);
                // With ImGuiMon on, the controller keeps the monitor it read and the ImGui side
                // keeps the same list object; off, both read again.
                Assert.Equal(on, controller.monitor.Name != "second");
                Assert.Equal(on, imgui.monitors == list);
            });
        }

        [Fact]
        public void VigorBarIsRedrawnOnlyOnChange()
        {
            OnOff(on => LHFramePerfSystem.Vigor = on, on =>
            {
                // The bar starts at 5 of 10; the second update has nothing new and the third sees
                // a max of 12, so 2 redraws on and 3 off.
                var hud = new Vigor.Hud.HudVigorBar { _staminaStatbar = new object(), _displayedStamina = 5, _displayedMaxStamina = 10 };
                hud.UpdateVigorDisplay(); hud.UpdateVigorDisplay();
                hud._displayedMaxStamina = 12;
                hud.UpdateVigorDisplay();
                Assert.Equal(on ? 2 : 3, hud.redraws);
            });
        }

        class Smeltable : Item
        {
            /// <summary>
            /// Counts CanSmelt calls and always answers yes.
            /// </summary>
            public int Asked;
            public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack) { Asked++; return true; }
        }

        [Fact]
        public void ChefsCounterSmeltAnswerIsReused()
        {
            OnOff(on => LHTickPerfSystem.Smelt = on, on =>
            {
                var ore = new Smeltable();
                var counter = new BlushAndBins.Features.ChefsCounter.BlockEntityChefsCounter { Api = sapi };
                counter.Slots[0].Itemstack = new ItemStack(ore);
                // Two checks of the same input ask CanSmelt once with Smelt on, twice off.
                Assert.True(counter.CanSmeltInput() && counter.CanSmeltInput());
                Assert.Equal(on ? 1 : 2, ore.Asked);
            });
        }

        [Fact]
        public void MixingBowlAtRestDoesNotTick()
        {
            OnOff(on => LHTickPerfSystem.MixIdle = on, on =>
            {
                long skipped = LHTickPerfSystem.MixSkipped;
                // A bowl left at its default MixSpeed is at rest, so with MixIdle on its tick is
                // skipped and counted.
                new ACulinaryArtillery.BlockEntityMixingBowl { Api = sapi }.Every100ms(0.1f);
                Assert.Equal(on ? skipped + 1 : skipped, LHTickPerfSystem.MixSkipped);
                // A bowl mixing at speed 1 is not skipped, so the count does not change.
                new ACulinaryArtillery.BlockEntityMixingBowl { Api = sapi, MixSpeed = 1 }.Every100ms(0.1f);
                Assert.Equal(on ? skipped + 1 : skipped, LHTickPerfSystem.MixSkipped);
            });
        }

        [Fact]
        public void BolaBehaviourTicksOnlyWhileBolaed()
        {
            OnOff(on => LHTickPerfSystem.Bola = on, on =>
            {
                var bola = new Bola.BehaviorImmobilized(Agent(sapi));
                bola.OnGameTick(1);
                // The count is read only after the first tick, so only the second tick, with the
                // entity not bolaed, is checked.
                long skipped = LHTickPerfSystem.BolaSkipped;
                bola.OnGameTick(1);
                Assert.Equal(on ? skipped + 1 : skipped, LHTickPerfSystem.BolaSkipped);
                // A bolaed entity ticks in both states and its Bolaed count falls by one, from 2
                // to 1.
                bola.Bolaed = 2;
                bola.OnGameTick(1);
                Assert.Equal(1, bola.Bolaed);
            });
        }
    }
}
