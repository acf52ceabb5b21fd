// Each speed-up patch on a game target, on a call of the stand-in's target; with its switch off, the game's own behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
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
    /// <summary>The game of a test class of patches; FACore, another add-on, starts in it too.</summary>
    public sealed class PatchGame : IDisposable
    {
        public readonly TestGame Game;
        public GameHost Host => Game.Host;

        /// <summary>
        /// FACoreStart.Load is true only while this game is built, so FACoreStart loads into this
        /// game alone; the finally resets it even if construction throws, and later TestGame
        /// instances start without FACore.
        /// </summary>
        public PatchGame()
        {
            FACoreStart.Load = true;
            try { Game = new TestGame(); }
            finally { FACoreStart.Load = false; }
        }

        /// <summary>Runs check on the game thread with the switch on, then off; leaves it on.</summary>
        public void OnOff(Action<bool> set, Action<bool> check)
        {
            // The pass with the switch on runs first, then the pass with it off. Only check runs
            // on the game thread; set runs on the calling thread. If an assertion throws in either
            // pass, the finally still turns the switch back on, so other tests sharing this game
            // do not inherit a disabled patch.
            try { foreach (bool on in new[] { true, false }) { set(on); Host.Invoke(() => check(on)); } }
            finally { set(true); }
        }

        /// <summary>
        /// As an xUnit class fixture, this runs once after every test in the class has finished,
        /// and shuts the shared game down.
        /// </summary>
        public void Dispose() => Game.Dispose();
    }

    /// <summary>FACore's mod system: on the client it puts its prefix on GetLocalTransformMatrix, after CyriDex's systems have started.</summary>
    public class FACoreStart : ModSystem
    {
        /// <summary>
        /// Read by ShouldLoad when mods are loaded; PatchGame holds it true only for the length of
        /// its TestGame constructor.
        /// </summary>
        public static bool Load;
        public override bool ShouldLoad(EnumAppSide forSide) => Load && forSide == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.2;
        /// <summary>
        /// The prefix is registered under the Harmony id "facore", separate from CyriDex's own
        /// patches on the same method.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api) => new Harmony("facore").Patch(AccessTools.Method(typeof(ShapeElement), "GetLocalTransformMatrix"),
            prefix: new HarmonyMethod(typeof(FACore.JoustingHelmetHeadLock), "BeforeTransform"));
        /// <summary>
        /// UnpatchAll with an owner id removes only the "facore" patches, so CyriDex's patches stay
        /// in place.
        /// </summary>
        public override void Dispose() => new Harmony("facore").UnpatchAll("facore");
    }

    /// <summary>
    /// xUnit does not run classes of the same collection in parallel, and these tests change static
    /// switches and counters of one running game.
    /// </summary>
    [Collection("game")]
    public class PatchTests : IClassFixture<PatchGame>
    {
        readonly GameHost host;
        readonly ICoreServerAPI sapi;
        readonly ICoreClientAPI capi;
        readonly RenderAPIGame render;
        /// <summary>
        /// Both points are at the same height and x. The tests use InFront where the renderer must
        /// be drawn and Behind where culling is expected to skip it.
        /// </summary>
        static readonly BlockPos Behind = new BlockPos(128, 64, 150), InFront = new BlockPos(128, 64, 110);

        /// <summary>
        /// The fixture's OnOff, so each test runs its check once with the patch switch on and once
        /// with it off.
        /// </summary>
        readonly Action<Action<bool>, Action<bool>> OnOff;

        /// <summary>
        /// Render is cast to RenderAPIGame so the tests can read its DrawCalls counter before and
        /// after a frame.
        /// </summary>
        public PatchTests(PatchGame game) { host = game.Host; sapi = host.Server.api; capi = host.Client.Api; render = (RenderAPIGame)capi.Render; OnOff = game.OnOff; }

        /// <summary>
        /// Reads the block entity at height 64 from the given side's world; the cast throws if a
        /// different kind of block entity stands there.
        /// </summary>
        static T Be<T>(ICoreAPI api, int x, int z) where T : BlockEntity => (T)api.World.BlockAccessor.GetBlockEntity(new BlockPos(x, 64, z));
        /// <summary>
        /// Reads a private field through Harmony's Traverse by name, so the tests can compare the
        /// object before and after a call.
        /// </summary>
        static object Field(object o, string name) => Traverse.Create(o).Field(name).GetValue();
        /// <summary>
        /// Sums both tick-listener lists, so a listener registered on either list raises the count
        /// by one.
        /// </summary>
        int Listeners() => host.Client.eventManager.GameTickListeners.Count + host.Client.eventManager.GameTickListenersBlock.Count;

        /// <summary>
        /// Counts each CanSmelt call and always answers false, so the firepit never starts smelting
        /// and only the number of checks changes.
        /// </summary>
        class CountingItem : Item
        {
            public int Calls;
            public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack) { Calls++; return false; }
        }

        [Fact]
        public void FirepitSmeltCheckIsRememberedAndAnUnchangedBarrelIsNotScannedAgain()
        {
            var firepit = Be<BlockEntityFirepit>(sapi, 127, 122);
            // A new CountingItem in each pass restarts Calls at 0. With the switch on, the second
            // check on the same stack is answered from memory, giving 1 call instead of 2. Raising
            // the stack size to 2 changes the input, so the check runs again: 2 calls instead of
            // 3.
            OnOff(on => LHTickPerfSystem.Smelt = on, on =>
            {
                var item = new CountingItem { Code = new AssetLocation("game:ore-test"), Id = 99 };
                firepit.Inventory[1].Itemstack = new ItemStack(item);
                firepit.canSmeltInput();
                firepit.canSmeltInput();
                Assert.Equal(on ? 1 : 2, item.Calls);
                firepit.Inventory[1].Itemstack.StackSize = 2;
                firepit.canSmeltInput();
                Assert.Equal(on ? 2 : 3, item.Calls);
            });
            // The barrel is not placed in the world; it only has an Api and a Pos, so
            // FindMatchingRecipe runs on unchanged empty contents.
            var barrel = new BlockEntityBarrel { Api = sapi, Pos = new BlockPos(1, 64, 1) };
            OnOff(on => LHTickPerfSystem.Barrel = on, on =>
            {
                long skipped = LHTickPerfSystem.BarrelSkipped;
                barrel.FindMatchingRecipe(null);
                barrel.FindMatchingRecipe(null);
                // Two calls on unchanged contents: with the patch on, the second call counts as
                // skipped, so BarrelSkipped rises by exactly one; with it off, the counter stays
                // the same.
                Assert.Equal(on ? skipped + 1 : skipped, LHTickPerfSystem.BarrelSkipped);
            });
        }

        [Fact]
        public void BushUpdateSendsItsStateWithoutARedrawWhenNothingShowsAChange()
        {
            var bush = Be<BlockEntityFastForwardGrowth>(sapi, 133, 122);
            OnOff(on => LHVanillaPerfSystem.Bush = on, on =>
            {
                // The dirty set is cleared first, so Contains below reflects only this one Update
                // call.
                host.Server.DirtyBlocks.Clear();
                bush.Update(1);
                // With Bush on, the update must not mark the block for a redraw; with it off, the
                // game's own path does.
                Assert.Equal(!on, host.Server.DirtyBlocks.Contains(bush.Pos));
            });
        }

        [Fact]
        public void PlainContainerOnTheClientGetsNoTenSecondTickAndARendererLeavesInOnePass()
        {
            var block = capi.World.GetBlock(new AssetLocation("game:chest-east"));
            OnOff(on => LHVanillaPerfSystem.CTick = on, on =>
            {
                int before = Listeners();
                // A new, unplaced container is built in each pass, so each Initialize starts from
                // the listener count read just before it.
                var chest = new BlockEntityGenericTypedContainer { Pos = new BlockPos(2, 64, 2), Block = block };
                chest.Initialize(capi);
                // With CTick on, a plain container on the client registers no tick listener; with
                // it off, the game adds one.
                Assert.Equal(on ? before : before + 1, Listeners());
                // OnBlockRemoved drops whatever Initialize registered, so the second pass starts
                // from the same listener count.
                chest.OnBlockRemoved();
            });
            OnOff(on => LHVanillaPerfSystem.Unreg = on, on =>
            {
                long calls = LHVanillaPerfSystem.UnregCalls;
                var r = new DummyRenderer();
                capi.Event.RegisterRenderer(r, EnumRenderStage.OIT, "test");
                capi.Event.UnregisterRenderer(r, EnumRenderStage.OIT);
                // The renderer must be gone from the OIT list in both passes. Only the UnregCalls
                // counter shows whether the patched path took the call.
                Assert.DoesNotContain(host.Client.eventManager.renderersByStage[(int)EnumRenderStage.OIT], h => h.Renderer == r);
                Assert.Equal(on ? calls + 1 : calls, LHVanillaPerfSystem.UnregCalls);
            });
        }

        [Fact]
        public void HenBoxIsNotRedrawnWhenTheServerResendsTheSameContents()
        {
            var server = Be<BlockEntityHenBox>(sapi, 125, 122);
            // The same hen box is read on both sides, so the server's saved tree can be fed
            // straight into the client copy.
            var client = Be<BlockEntityHenBox>(capi, 125, 122);
            OnOff(on => LHClientPerfSystem.Nest = on, on =>
            {
                var tree = new TreeAttribute();
                server.ToTreeAttributes(tree);
                client.FromTreeAttributes(tree, capi.World);
                // The tfMatrices reference is taken after the first load. The second load uses the
                // very same tree, so the contents do not change.
                var drawn = Field(client, "tfMatrices");
                client.FromTreeAttributes(tree, capi.World);
                // With Nest on, the unchanged resend keeps the same tfMatrices object, so nothing
                // is rebuilt; with it off, a new one replaces it.
                Assert.Equal(on, ReferenceEquals(drawn, Field(client, "tfMatrices")));
            });
        }

        [Fact]
        public void FirepitRendererKeepsTheMeshOfTheSameItemAndIsNotDrawnBehindTheCamera()
        {
            var item = host.Server.Items[0];
            OnOff(on => LHClientPerfSystem.Firepit = on, on =>
            {
                // A new renderer per pass at the visible position, so the mesh test is not mixed
                // with culling.
                var r = new FirepitContentsRenderer(capi, InFront);
                r.SetContents(new ItemStack(item), null);
                var mesh = Field(r, "meshref");
                r.SetContents(new ItemStack(item), null);
                // With Firepit on, setting the same item again keeps the same meshref object; with
                // it off, the mesh is built anew.
                Assert.Equal(on, ReferenceEquals(mesh, Field(r, "meshref")));
            });
            OnOff(on => LHClientPerfSystem.Cull = on, on =>
            {
                // At the Behind position the renderer is expected to be culled. DrawCalls is read
                // only after SetContents, so that setting the contents cannot affect the count.
                var r = new FirepitContentsRenderer(capi, Behind);
                r.SetContents(new ItemStack(item), null);
                int draws = render.DrawCalls;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // With Cull on, the opaque frame adds no draw call; with it off, exactly one.
                Assert.Equal(on ? draws : draws + 1, render.DrawCalls);
            });
        }

        [Fact]
        public void TalkDropsStoppedSyllablesAndTheRendererOfACreatureThatIsGone()
        {
            // This trader is created with new and given an id, but it is not added to the world,
            // so it counts as a creature that is gone.
            var ghost = new EntityTrader { EntityId = 991001, Api = capi, World = capi.World };
            OnOff(on => LHClientPerfSystem.Talk = on, on =>
            {
                var talk = new EntityTalkUtil(capi, ghost);
                // The last renderer in the Before stage is assumed to be the one the
                // EntityTalkUtil constructor just registered.
                var renderer = host.Client.eventManager.renderersByStage[(int)EnumRenderStage.Before].Last().Renderer;
                talk.Talk();
                talk.OnRenderTick(1f);
                // One render tick of a full second after Talk. With Talk on, the stopped sounds
                // are dropped from the list; with it off, three remain.
                Assert.Equal(on ? 0 : 3, ((IList)Field(talk, "stoppedSlidingSounds")).Count);
                // TalkSweep is private and static, so Traverse calls it by name, three times with
                // 2 seconds each.
                for (int i = 0; i < 3; i++) Traverse.Create(typeof(LHClientPerfSystem)).Method("TalkSweep", 2f).GetValue();
                // With Talk on, the sweep removes the renderer of the unloaded trader; with it
                // off, the renderer stays registered.
                Assert.Equal(!on, host.Client.eventManager.renderersByStage[(int)EnumRenderStage.Before].Any(h => h.Renderer == renderer));
                // The renderer is unregistered in both passes, so renderers from each pass do not
                // pile up in the Before stage.
                capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Before);
            });
        }

        [Fact]
        public void SoundsArePreloadedOnBackgroundThreads()
        {
            // A directory with a unique name per run, so sound files from earlier runs cannot be
            // picked up.
            string dir = Path.Combine(Path.GetTempPath(), "cyridex-sounds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            OnOff(on => LHClientPerfSystem.Sound = on, on =>
            {
                long preloaded = Interlocked.Read(ref LHClientPerfSystem.SoundsPreloaded);
                // Clearing the shared queue leaves only this pass's 200 entries for
                // LoadSoundsSlow.
                ScreenManager.soundAudioDataAsyncLoadTemp.Clear();
                for (int i = 0; i < 200; i++)
                {
                    // The switch value is part of each file and asset name, so entries from the
                    // two passes never collide.
                    string file = Path.Combine(dir, $"{on}-{i}.ogg");
                    File.WriteAllBytes(file, new byte[64 * 1024]);
                    ScreenManager.soundAudioDataAsyncLoadTemp[new AssetLocation("game", $"sounds/test/{on}-{i}.ogg")] = new AudioData { FilePath = file };
                }
                // LoadSoundsSlow takes its work from soundAudioDataAsyncLoadTemp. The sleep gives
                // background threads time to run before the counters are read.
                ScreenManager.LoadSoundsSlow(host.Client);
                Thread.Sleep(300);
                // The preload counter rises only with Sound on. In both passes every entry must
                // then have Loaded equal to 2.
                Assert.Equal(on, Interlocked.Read(ref LHClientPerfSystem.SoundsPreloaded) > preloaded);
                Assert.All(ScreenManager.soundAudioDataAsyncLoadTemp.Values, a => Assert.Equal(2, a.Loaded));
            });
            // The shared queue is emptied before the files are deleted, so no entry is left
            // pointing at a missing file.
            ScreenManager.soundAudioDataAsyncLoadTemp.Clear();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CreativeSearchIsBuiltOnlyInCreativeMode()
        {
            // The concrete player data is needed to set the game mode by hand.
            var data = (ClientWorldPlayerData)capi.World.Player.WorldData;
            OnOff(on => LHFramePerfSystem.Search = on, on =>
            {
                data.CurrentGameMode = EnumGameMode.Survival;
                var dlg = new GuiDialogInventory(capi);
                // The creative inventory is a private field, and its tabs are read through a
                // property by reflection.
                var tabs = (CreativeTabsConfig)Traverse.Create(Field(dlg, "creativeInv")).Property("CreativeTabs").GetValue();
                // In Survival, with Search on, no tab has a search cache; with it off, at least
                // one tab has one.
                Assert.Equal(on, tabs.Tabs.All(t => t.SearchCache == null));
                data.CurrentGameMode = EnumGameMode.Creative;
                // The search caches may be finished after OnPlayerModeChanged returns, so the test
                // polls for up to five seconds.
                dlg.OnPlayerModeChanged();
                Assert.True(SpinWait.SpinUntil(() => tabs.Tabs.All(t => t.SearchCache != null), 5000));
                // Survival is set back so the next pass, and later tests, start in the same mode.
                data.CurrentGameMode = EnumGameMode.Survival;
            });
        }

        [Fact]
        public void FarCreaturesAreSparedSelectionBoxesAndARestingBoatItsCollisionUpdate()
        {
            // The first trader whose Z is below 100 is the test world's far creature.
            var far = capi.World.LoadedEntities.Values.OfType<EntityTrader>().First(e => e.Pos.Z < 100);
            var boxes = far.GetBehavior<EntityBehaviorSelectionBoxes>();
            OnOff(on => LHFramePerfSystem.SelBox = on, on =>
            {
                long skipped = LHFramePerfSystem.SelBoxSkipped;
                boxes.OnRenderFrame(0.016f, EnumRenderStage.AfterOIT);
                // With SelBox on, one frame on the far creature adds exactly one skip; with it
                // off, the counter does not move.
                Assert.Equal(on ? skipped + 1 : skipped, LHFramePerfSystem.SelBoxSkipped);
            });
            // Single throws unless the world holds exactly one boat.
            var boat = capi.World.LoadedEntities.Values.OfType<EntityBoat>().Single().GetBehavior<EntityBehaviorPassivePhysicsMultiBox>();
            OnOff(on => LHAnimPerfSystem.ShipColl = on, on =>
            {
                long skipped = LHAnimPerfSystem.ShipSkipped;
                boat.AdjustCollisionBoxesToYaw(0.05f, true, 1.5f);
                boat.AdjustCollisionBoxesToYaw(0.05f, true, 1.5f);
                // Two calls with the same yaw and position: with ShipColl on, the second call is
                // skipped.
                Assert.Equal(on ? skipped + 1 : skipped, LHAnimPerfSystem.ShipSkipped);
                // Moving the boat one block makes the third call differ from the last, so it must
                // not be skipped. The skip count stays at one, and the shift is then undone.
                boat.entity.Pos.X += 1;
                boat.AdjustCollisionBoxesToYaw(0.05f, true, 1.5f);
                boat.entity.Pos.X -= 1;
                Assert.Equal(on ? skipped + 1 : skipped, LHAnimPerfSystem.ShipSkipped);
            });
        }

        [Fact]
        public void AnimatedBlockIsNotDrawnOutOfViewAndReusesItsMatrix()
        {
            // A mesh with a single vertex is enough for a draw call to be counted.
            var mesh = new MeshData(4, 6);
            mesh.AddVertex(0, 0, 0, 0, 0);
            // Cull and AnimShadow are switched together, because the check covers both the opaque
            // pass and the shadow pass.
            OnOff(on => LHAnimPerfSystem.Cull = LHAnimPerfSystem.AnimShadow = on, on =>
            {
                var r = new AnimatableRenderer(capi, new Vec3d(Behind.X, Behind.Y, Behind.Z), capi.Render.UploadMesh(mesh));
                int draws = render.DrawCalls;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                r.OnRenderFrame(0.016f, EnumRenderStage.ShadowNear);
                // Behind the camera, with both on, neither pass draws; with both off, each pass
                // draws once: two calls.
                Assert.Equal(on ? draws : draws + 2, render.DrawCalls);
            });
            OnOff(on => LHAnimPerfSystem.ShadowMat = on, on =>
            {
                var r = new AnimatableRenderer(capi, new Vec3d(InFront.X, InFront.Y, InFront.Z), capi.Render.UploadMesh(mesh));
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // ModelMat is taken after the first frame. With ShadowMat on, the next frame
                // reuses the same matrix object.
                var first = r.ModelMat;
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                Assert.Equal(on, ReferenceEquals(first, r.ModelMat));
            });
        }

        [Fact]
        public void FarCreatureIsPosedEveryOtherFrameAtTheChosenDistance()
        {
            // The cast is needed to call OnClientFrame on the far creature's animation manager.
            var far = (AnimationManager)capi.World.LoadedEntities.Values.OfType<EntityTrader>().First(e => e.Pos.Z < 100).AnimManager;
            // The mode is set by chat command, not OnOff, so the loop leaves animation LOD at
            // "off".
            foreach (var mode in new[] { "b12", "off" })
            {
                host.ClientCommand(".cyridex agr animlod " + mode);
                host.Invoke(() =>
                {
                    long skipped = LHAnimPerfSystem.LodSkipped;
                    // Posing every other frame means that four frames under b12 skip at least one;
                    // under "off" none is skipped.
                    for (int i = 0; i < 4; i++) far.OnClientFrame(0.016f);
                    Assert.Equal(mode == "off", LHAnimPerfSystem.LodSkipped == skipped);
                });
            }
        }

        [Fact]
        public void MechanicalDevicesOutOfViewAreNotWritten()
        {
            var block = capi.World.GetBlock(new AssetLocation("game:woodenaxle-ns"));
            OnOff(on => LHMechPerfSystem.Mech = on, on =>
            {
                var r = new GenericMechBlockRenderer(capi);
                foreach (var pos in new[] { InFront, Behind })
                    r.AddDevice(new BEBehaviorMPAxle(new BlockEntityGeneric { Pos = pos, Block = block, Api = capi }) { Api = capi });
                r.OnRenderFrame(0.016f, EnumRenderStage.Opaque);
                // quantityBlocks counts the devices written this frame: with Mech on only the
                // visible one, 1; with it off both, 2.
                Assert.Equal(on ? 1 : 2, (int)Field(r, "quantityBlocks"));
            });
        }

        [Fact]
        public void RainSearchAnswersLikeTheGameAndShaderBuffersReuseTheirEnumerator()
        {
            var pos = new BlockPos(128, 64, 128);
            OnOff(on => LHRainPerfSystem.On = on, on =>
            {
                long calls = LHRainPerfSystem.Calls;
                // The answer must equal LHRainPerfSystem.Vanilla in both passes. Only the Calls
                // counter shows that the patched search ran.
                int d = host.Client.BlockAccessorBase.GetDistanceToRainFall(pos, 4, 1);
                Assert.Equal(LHRainPerfSystem.Vanilla(capi.World.BlockAccessor, pos, 4, 1), d);
                Assert.Equal(on, LHRainPerfSystem.Calls > calls);
            });
            // A bare program with one UBO entry, so Use and Stop each go through the buffer
            // enumeration once.
            var prog = new ShaderProgram();
            prog.ubos["test"] = new UBORef();
            OnOff(on => LHGlPerfSystem.Ubo = on, on =>
            {
                long reused = LHGlPerfSystem.UboReused;
                prog.Use();
                prog.Stop();
                // With Ubo on, Use and Stop each reuse the enumerator, adding 2; with it off,
                // nothing is counted.
                Assert.Equal(on ? reused + 2 : reused, LHGlPerfSystem.UboReused);
            });
        }

        [Fact]
        public void ChunkPartsAreCopiedAtTheirUsedLengthAndAMealThatKeepsFailingIsCut()
        {
            OnOff(on => LHTessPerfSystem.On = on, on =>
            {
                var chunk = (ClientChunk)host.Client.WorldMap.GetChunk(4, 1, 3);
                // The chunk is tessellated directly on this thread, and the first center part is
                // inspected.
                var part = host.Client.tesselatorManager.tesselator.NowProcessChunk(chunk).centerParts[0];
                // With the patch on, the CustomInts array is exactly as long as its used count;
                // with it off, the array is longer.
                Assert.Equal(on, part.CustomInts.Values.Length == part.CustomInts.Count);
            });
            var pot = capi.World.GetBlock(new AssetLocation("game:chest-east"));
            // A single stack with an item class but no item, so every attempt to build the meal
            // mesh fails.
            var meal = new[] { new ItemStack { Class = EnumItemClass.Item } };
            OnOff(on => LHMealRetryGuard.On = on, on =>
            {
                int thrown = 0;
                // A new MealMeshCache is made on each attempt, so the failure count that triggers
                // the cut lives outside any one cache.
                for (int i = 0; i < 25; i++)
                    try { new MealMeshCache().GetOrCreateMealInContainerMeshRef(pot, null, meal); }
                    catch (RetryTesselationException) { thrown++; }
                // With the guard on, the first 20 attempts throw and the last 5 are cut; with it
                // off, all 25 throw.
                Assert.Equal(on ? 20 : 25, thrown);
            });
        }

        [Fact]
        public void TickProbeAndGcLatencyComeAndGoWithTheirSwitches()
        {
            // Null-conditional access makes this false both when the method has no patches at all
            // and when the probe's owner id is missing.
            bool Probed() => Harmony.GetPatchInfo(AccessTools.Method(typeof(GameTickListener), "OnTriggered"))?.Owners.Contains("cyridex.tickprobe") == true;
            host.ClientCommand(".cyridex opt tickprobe on");
            Assert.True(Probed());
            host.ClientCommand(".cyridex opt tickprobe off");
            Assert.False(Probed());
            host.ClientCommand(".cyridex opt gclat off");
            // Off only has to leave a mode other than SustainedLowLatency; On must set exactly
            // that mode.
            Assert.NotEqual(System.Runtime.GCLatencyMode.SustainedLowLatency, System.Runtime.GCSettings.LatencyMode);
            host.ClientCommand(".cyridex opt gclat on");
            Assert.Equal(System.Runtime.GCLatencyMode.SustainedLowLatency, System.Runtime.GCSettings.LatencyMode);
        }

        [Fact]
        public void UpscaleRendersTheWorldSmallerAndBlitsItThroughTheFsrPasses()
        {
            try
            {
                // fsr75 sets SSAA to 0.75, compared to three decimal places.
                host.ClientCommand(".cyridex agr upscale fsr75");
                Assert.Equal(0.75f, ClientSettings.SSAA, 3);
                long frames = LHUpscaleSystem.Frames;
                // Half a second of game time must render frames through the upscale path, or the
                // Frames counter would not move.
                host.Wait(0.5);
                Assert.True(LHUpscaleSystem.Frames > frames);
            }
            finally { host.ClientCommand(".cyridex agr upscale off"); }
            Assert.Equal(1f, ClientSettings.SSAA, 3);
        }

        /// <summary>
        /// An inventory with a single empty slot, enough to hold the tunic.
        /// </summary>
        class Slots : InventoryBase { public Slots() { slots = new[] { new ItemSlot() }; } }

        /// <summary>
        /// loadInv only counts calls, so the test sees each rebuild without any real loading.
        /// Modified exposes the protected slot-modified handler.
        /// </summary>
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
        public void GearIsNotRebuiltWhenOnlyItsWearChangedAndItsShapeIsParsedOnce()
        {
            var tunic = new Item { Code = new AssetLocation("game:clothes-upperbody-tunic"), Id = 7, Shape = new CompositeShape { Base = new AssetLocation("game:entity/humanoid/seraphclothes/upperbody/tunic") } };
            // The agent is not spawned; it only carries the client Api and World that
            // OnTesselation reaches.
            var gear = new Gear(new EntityAgent { Api = capi, World = capi.World });
            // Each call passes a new empty shape, so the second call can only be faster if the
            // tunic's parsed shape was cached.
            void Tesselate() { Shape shape = new Shape(); bool cloned = false; string[] deleted = null; gear.OnTesselation(ref shape, "test", ref cloned, ref deleted); }
            // GearFilter and ShapeCache are switched as one, because both halves of the check run
            // in the same pass.
            OnOff(on => LHGearPerfSystem.GearFilter = LHGearPerfSystem.ShapeCache = on, on =>
            {
                // Loads is reset and a new stack is set, so each pass counts only its own
                // rebuilds.
                gear.Loads = 0;
                gear.Inventory[0].Itemstack = new ItemStack(tunic);
                long hits = LHGearPerfSystem.CacheHit;
                Tesselate();
                Tesselate();
                // With ShapeCache on, the second tessellation hits the cache; with it off,
                // CacheHit stays the same.
                Assert.Equal(on, LHGearPerfSystem.CacheHit > hits);
                // Only the condition attribute changes. With GearFilter on this causes no loadInv
                // call; with it off, it causes one.
                gear.Inventory[0].Itemstack.Attributes.SetInt("condition", 3);
                gear.Modified(0);
                Assert.Equal(on ? 0 : 1, gear.Loads);
            });
            // A cached copy's dictionaries and sets keyed by objects hashed by identity find their copied keys.
            var map = LHDeepClone.Clone(new Dictionary<List<int>, int> { [new List<int> { 1 }] = 1 });
            var set = LHDeepClone.Clone(new HashSet<List<int>> { new List<int> { 2 } });
            Assert.True(map.ContainsKey(map.Keys.First()) && set.Contains(set.First()));
        }

        [Fact]
        public void PriorityChunkUploadsStopAtTheVertexBudgetOfAFrame()
        {
            var mgr = host.Client.tesselatorManager;
            OnOff(on => LHUploadPerfSystem.Upload = on, on =>
            {
                var chunk = (ClientChunk)host.Client.WorldMap.GetChunk(4, 1, 4);
                // The queue is filled under the same lock the manager uses, so OnBeforeFrame never
                // sees a half-filled queue.
                lock (mgr.tessChunksQueuePriorityLock)
                {
                    for (int i = 0; i < 4; i++)
                        mgr.tessChunksQueuePriority.Enqueue(new TesselatedChunk { chunk = chunk, positionX = 128, positionYAndDimension = 32, positionZ = 128, centerParts = new MeshData[0], VerticesCount = 50000 });
                    mgr.processPrioQueue = true;
                }
                mgr.OnBeforeFrame(0.016f);
                // With Upload on, the frame stops at its vertex budget and leaves one entry
                // queued; with it off, all four are taken in one frame.
                Assert.Equal(on ? 1 : 0, mgr.tessChunksQueuePriority.Count);
                // The chunk is marked dirty so it is tessellated again in place of the empty
                // entries handled here.
                host.Client.WorldMap.MarkChunkDirty(4, 1, 4, true);
            });
        }
    }

    [Collection("game")]
    public class ChiselFlattenTests
    {
        static string Code(TestGame g, ICoreAPI api, int x, int z)
        {
            string code = null;
            // Invoke returns only after the block has been read on the game thread, so code is set
            // when it is returned.
            g.Host.Invoke(() => code = api.World.BlockAccessor.GetBlock(new BlockPos(x, 64, z)).Code.ToString());
            return code;
        }

        [Fact]
        public void ChflatTurnsAnUntouchedCubeBackIntoItsBlockWhenItsColumnLoads()
        {
            // Column 0,0 is the last ring to load, about four seconds after the start.
            using var g = new TestGame(world: new[] { "chisel 10 64 10 0 0 0 16 16 16 0", "chisel 12 64 10 0 0 0 16 16 8 0", "chisel 14 64 10 0 0 0 16 16 8 0 0 8 0 16 16 16 1" });
            try
            {
                // Turning chflat on starts flattening. The wait allows up to ten seconds for its
                // report line, and then 0.2 seconds more for the client to receive the change.
                g.Host.ClientCommand(".cyridex opt chflat on");
                Assert.True(g.WaitFor(() => g.Output.Contains("[cyridex] chflat:"), 10), g.Output);
                g.Host.Wait(0.2);
                // The untouched full cube at 10,10 is turned back into granite on both sides. The
                // cubes at 12,10 and 14,10 keep their chiseled block, and KeptShape counts those
                // two.
                Assert.Equal("game:rock-granite", Code(g, g.Host.Server.api, 10, 10));
                Assert.Equal("game:rock-granite", Code(g, g.Host.Client.Api, 10, 10));
                Assert.Equal("game:chiseledblock", Code(g, g.Host.Server.api, 12, 10));
                Assert.Equal("game:chiseledblock", Code(g, g.Host.Server.api, 14, 10));
                Assert.Equal(2, LHChiselFlattenSystem.KeptShape);
            }
            finally { LHChiselFlattenSystem.On = false; }
        }
    }
}
