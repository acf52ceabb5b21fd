/*
 * Skips the opaque-stage OnRenderFrame of listed renderer types from other mods when a sphere
 * around their block is outside the camera frustum. At client start, each entry of list is
 * resolved by type name. The named field must hold either a BlockPos or a BlockEntity. A position
 * getter and the radius are stored in table before the shared Prefix is attached. Absent types are
 * skipped silently, while mismatches are logged and left unpatched. The prefix looks up the
 * instance's runtime type in table and adds to the drawn and culled counters of
 * LHClientPerfSystem.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace CyriDex
{
    /// <summary>
    /// Отсечение рендеров сторонних модов по сфере вокруг их блока: если сфера
    /// вне пирамиды видимости, OnRenderFrame в непрозрачной стадии пропускается.
    /// </summary>
    public class LHModCullSystem : ModSystem
    {
        const string HarmonyId = "cyridex.modcull";
        static Harmony harmony;
        static ICoreClientAPI capi;
        /// <summary>
        /// Keyed by the exact type that declares OnRenderFrame. An instance of an unlisted subclass
        /// finds no entry and renders normally.
        /// </summary>
        static readonly Dictionary<Type, (Func<object, BlockPos> pos, double r)> table =
            new Dictionary<Type, (Func<object, BlockPos>, double)>();

        /// <summary>
        /// Number of types actually patched; reset by Dispose.
        /// </summary>
        public static int Types;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.07;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            // The static harmony guard keeps a repeated start from patching twice, while capi is
            // still refreshed.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            var pre = new HarmonyMethod(typeof(LHModCullSystem), nameof(Prefix));
            foreach (var p in list)
            {
                try
                {
                    var t = AccessTools.TypeByName(p.type);
                    if (t == null) continue;
                    var pf = AccessTools.Field(t, p.field);
                    var m = AccessTools.DeclaredMethod(t, "OnRenderFrame", new[] { typeof(float), typeof(EnumRenderStage) });
                    if (pf == null || m == null) { api.Logger.Warning("[cyridex] modcull: {0} не совпадает — без отсечения", t.Name); continue; }
                    Func<object, BlockPos> get;
                    // The getter reads the field by reflection on every call. A BlockEntity field
                    // yields that entity's Pos, and a null entity yields null.
                    if (pf.FieldType == typeof(BlockPos)) get = o => pf.GetValue(o) as BlockPos;
                    else if (typeof(BlockEntity).IsAssignableFrom(pf.FieldType)) get = o => (pf.GetValue(o) as BlockEntity)?.Pos;
                    else { api.Logger.Warning("[cyridex] modcull: {0}.{1} — не позиция", t.Name, p.field); continue; }
                    table[t] = (get, p.r);
                    harmony.Patch(m, prefix: pre);
                    Types++;
                }
                catch (Exception exception) { api.Logger.Warning("[cyridex] modcull: {0} — патч не встал: {1}", p.type, exception.Message); }
            }
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            table.Clear();
            Types = 0;
            capi = null;
        }

        /// <summary>
        /// __1 is the second OnRenderFrame argument, the render stage. Any other stage, a false
        /// LHClientPerfSystem.Cull or a missing API renders as usual.
        /// </summary>
        public static bool Prefix(object __instance, EnumRenderStage __1)
        {
            if (!LHClientPerfSystem.Cull || __1 != EnumRenderStage.Opaque || capi == null) return true;
            try
            {
                if (!table.TryGetValue(__instance.GetType(), out var cfg)) return true;
                var pos = cfg.pos(__instance);
                // A null position draws instead of culling.
                if (pos == null) return true;
                // The radius is in blocks from the block centre. For an entry with r = 3, the
                // renderer is skipped only when a 3-block sphere around that centre falls outside
                // the frustum.
                if (capi.Render.DefaultFrustumCuller.SphereInFrustum(pos.X + .5, pos.InternalY + .5, pos.Z + .5, cfg.r))
                { LHClientPerfSystem.Drawn++; return true; }
                LHClientPerfSystem.Culled++;
                // Returning false skips the original OnRenderFrame for this frame only; the next
                // frame tests again.
                return false;
            }
            catch { return true; }
        }

        // (тип, поле позиции, радиус). Радиус — от центра блока.
        static readonly (string type, string field, double r)[] list =
        {
            ("IndustrialStory.OreCoalMixRenderer",           "pos", 3),
            ("IndustrialStory.ReceivingFlaskRenderer",       "pos", 3),
            ("IndustrialStory.WindFurnaceContentsRenderer",  "pos", 5),
            ("IndustrialStory.PlateGlassTableRenderer",      "pos", 3),
            ("IndustrialStory.CastingSandRenderer",         "pos", 3),
            ("IndustrialStory.HearthHeapRenderer",          "pos", 5),
            ("IndustrialStory.BrazierFireRenderer",         "pos", 3),
            ("IndustrialStory.ReactionVesselRenderer",       "pos", 3),
            ("IndustrialStory.StackKilnFuelRenderer",        "pos", 5),
            ("IndustrialStory.ReverbMoltenRenderer",         "furnace", 6),
            ("GlassMaking.Blocks.BlockRendererFirebox",      "pos", 3),
            ("GlassMaking.Blocks.BlockRendererGlassSmeltery","pos", 4),
            ("GlassMaking.Blocks.CastingMoldRenderer",       "pos", 3),
            ("GlassMaking.Blocks.Renderer.WorkbenchWorkpieceRenderer", "pos", 4),
            ("canjewelry.src.jewelry.JewelGrinderTopRenderer",          "pos", 3),
            ("canjewelry.src.jewelry.GemCuttingWorkItemRenderer",       "pos", 3),
            ("HydrateOrDiedrate.Piping.HandPump.HandPumpContainerRenderer", "be", 3),
            ("MultiSignpost.Blocks.BlockEntityMultiSignPostRenderer", "pos", 3),
            ("StoneBakeOven.CookingTopPotRenderer",         "pos", 3),
            ("StoneBakeOven.GenericBlockInCookingTopRenderer", "pos", 3),
            ("BlushAndBins.Features.ChefsCounter.ChefsCounterBurnerRenderer", "owner", 3),
            ("RPVoiceChat.GameContent.Renderers.WarningBeaconBonfireRenderer", "lucerne", 5),
        };
    }
}
