/*
 * Unhooks renderers that several other add-ons leave registered after their block entity is
 * unloaded or removed, or their entity despawns. Each target type is looked up by name, and its
 * fields and methods are checked against the expected shape. Then Harmony prefixes or postfixes
 * are attached that unregister or dispose the leftover renderer. Unload fixes go through one
 * shared postfix that dispatches by runtime type. The static counter Fixed feeds Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace CyriDex;

/// <summary>
/// Снимает рендереры чужих модов, которые те сами не снимают при выгрузке
/// или удалении блока либо при исчезновении сущности.
/// </summary>
public class LHModLeaksSystem : ModSystem
{
    /// <summary>
    /// The same id is passed to UnpatchAll in Dispose, so only this system's patches are removed.
    /// </summary>
    private const string HarmonyId = "cyridex.modleaks";

    /// <summary>
    /// Loads only when PerfGate.Load allows it and only on the client.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.07;

    /// <summary>
    /// The state is static because Harmony calls the static patch methods below, and they have no
    /// access to the ModSystem instance.
    /// </summary>
    private static Harmony harmony;
    private static ICoreClientAPI capi;

    /// <summary>
    /// Counts renderers unregistered or disposed by the patches. Dispose does not reset it.
    /// </summary>
    public static long Fixed;

    // действие для каждого пропатченного класса; OnBlockUnloaded патчится один раз на объявивший его тип
    private static readonly Dictionary<Type, Action<BlockEntity>> onUnload = new();
    /// <summary>
    /// A type that does not declare its own OnBlockUnloaded shares its base class's method, so that
    /// method must be patched only once. Per-type behaviour then comes from onUnload.
    /// </summary>
    private static readonly HashSet<MethodBase> patchedUnload = new();

    /// <summary>
    /// Field handles are kept here so the static patch methods can read the renderer from the
    /// patched instance.
    /// </summary>
    private static FieldInfo projR, stoveR, ballGui, grindR;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // On a repeat StartClientSide before Dispose, only capi is refreshed, so no patch is
        // applied twice.
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        // Each target is patched independently. An absent add-on is skipped silently, and a
        // mismatch or exception only logs a warning.
        Try("hod-valve", Valve);
        Try("ct-projector", Projector);
        Try("is-flask", Flask);
        Try("is-stove", Stove);
        Try("ballista", Ballista);
        Try("cj-grinder", Grinder);
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        onUnload.Clear();
        patchedUnload.Clear();
        capi = null;
    }

    private static void Try(string name, Func<bool> patch)
    {
        try
        {
            if (!patch())
                capi.Logger.Warning("[cyridex] modleaks: {0} не совпадает с разобранной версией — пропуск", name);
        }
        catch (Exception e)
        {
            capi.Logger.Warning("[cyridex] modleaks: {0} — патч не встал: {1}", name, e.Message);
        }
    }

    private static Type T(string full) => AccessTools.TypeByName(full);
    private static bool Missing(Type t) => t == null;

    /// <summary>
    /// Resolves the OnBlockUnloaded that actually runs for t, possibly inherited, to its declaring
    /// type's own method. The patch lands there. Every block entity sharing that method then
    /// reaches UnloadPostfix.
    /// </summary>
    private static void OnUnload(Type t, Action<BlockEntity> fix)
    {
        var m = AccessTools.Method(t, "OnBlockUnloaded", Type.EmptyTypes);
        m = AccessTools.DeclaredMethod(m.DeclaringType, "OnBlockUnloaded", Type.EmptyTypes) ?? m;
        // The fix is stored before patching, so the postfix can find it on the first call.
        onUnload[t] = fix;
        if (patchedUnload.Add(m)) harmony.Patch(m, postfix: new HarmonyMethod(typeof(LHModLeaksSystem), nameof(UnloadPostfix)));
    }

    public static void UnloadPostfix(BlockEntity __instance)
    {
        if (!LHModPerfSystem.On || __instance == null || capi == null) return;
        // The lookup uses the exact runtime type. Other block entities that share a patched base
        // method, and subclasses of a target, are ignored.
        if (!onUnload.TryGetValue(__instance.GetType(), out var fix)) return;
        // Exceptions are swallowed so the original unload path is never disturbed.
        try { fix(__instance); } catch { }
    }

    private static void Unreg(object r, EnumRenderStage st)
    {
        // A null value or a non-renderer falls through without counting.
        if (r is IRenderer ir) { capi.Event.UnregisterRenderer(ir, st); Fixed++; }
    }

    /* Кран: свой OnBlockUnloaded не объявлен, рендерер из свойства HandleRenderer
       при выгрузке освобождается и обнуляется. */
    private static bool Valve()
    {
        var t = T("HydrateOrDiedrate.Piping.ShutoffValve.BlockEntityShutoffValve");
        if (Missing(t)) return true;
        var p = AccessTools.Property(t, "HandleRenderer");
        // A setter is required to null the property afterwards. A type that declares its own
        // OnBlockUnloaded does not match the expected shape, so it returns false and gets a
        // warning.
        if (p == null || p.GetSetMethod(true) == null || AccessTools.DeclaredMethod(t, "OnBlockUnloaded") != null) return false;
        if (!typeof(IRenderer).IsAssignableFrom(p.PropertyType)) return false;
        OnUnload(t, be =>
        {
            if (p.GetValue(be) is IDisposable d)
            {
                d.Dispose();
                p.SetValue(be, null);
                Fixed++;
            }
        });
        return true;
    }

    private static bool Projector()
    {
        var t = T("chiseltools.src.BEChiselProjector");
        if (Missing(t)) return true;
        projR = AccessTools.Field(t, "renderer");
        var m = AccessTools.DeclaredMethod(t, "OnBlockRemoved");
        if (projR == null || m == null || AccessTools.DeclaredMethod(t, "OnBlockUnloaded") != null) return false;
        if (!typeof(IRenderer).IsAssignableFrom(projR.FieldType)) return false;
        // On unload the renderer is unregistered from the Opaque stage and then disposed.
        OnUnload(t, be =>
        {
            var r = projR.GetValue(be);
            if (r == null) return;
            Unreg(r, EnumRenderStage.Opaque);
            ((IDisposable)r).Dispose();
        });
        // On removal the projector renderer is only unregistered, not disposed.
        harmony.Patch(m, postfix: new HarmonyMethod(typeof(LHModLeaksSystem), nameof(ProjectorRemoved)));
        return true;
    }

    public static void ProjectorRemoved(BlockEntity __instance)
    {
        if (!LHModPerfSystem.On || capi == null) return;
        try { if (projR.GetValue(__instance) is { } r) Unreg(r, EnumRenderStage.Opaque); } catch { }
    }

    /* Колба: свой OnBlockUnloaded не объявлен, рендерер при выгрузке
       освобождается и обнуляется. */
    private static bool Flask()
    {
        var t = T("IndustrialStory.ApparatusReceivingFlaskEntity");
        if (Missing(t)) return true;
        var f = AccessTools.Field(t, "renderer");
        if (f == null || !typeof(IRenderer).IsAssignableFrom(f.FieldType) || AccessTools.DeclaredMethod(t, "OnBlockUnloaded") != null) return false;
        OnUnload(t, be =>
        {
            if (f.GetValue(be) is IDisposable d) { d.Dispose(); f.SetValue(be, null); Fixed++; }
        });
        return true;
    }

    /* Печь: перед OnBlockUnloaded и OnBlockRemoved снимаем contentsRenderer
       со стадии OIT. */
    private static bool Stove()
    {
        var t = T("IndustrialStory.BlockEntityStove");
        if (Missing(t)) return true;
        stoveR = AccessTools.Field(t, "contentsRenderer");
        var u = AccessTools.DeclaredMethod(t, "OnBlockUnloaded");
        var rm = AccessTools.DeclaredMethod(t, "OnBlockRemoved");
        if (stoveR == null || u == null || rm == null) return false;
        if (!typeof(IRenderer).IsAssignableFrom(stoveR.FieldType)) return false;
        var pre = new HarmonyMethod(typeof(LHModLeaksSystem), nameof(StovePrefix));
        // A prefix runs before the original method, so the field still holds the renderer when it
        // is read.
        harmony.Patch(u, prefix: pre);
        harmony.Patch(rm, prefix: pre);
        return true;
    }

    public static void StovePrefix(BlockEntity __instance)
    {
        // Block entities also exist on the server, where no renderer was registered.
        if (!LHModPerfSystem.On || capi == null || __instance?.Api?.Side != EnumAppSide.Client) return;
        try { Unreg(stoveR.GetValue(__instance), EnumRenderStage.OIT); }
        catch { }
    }

    /* Баллиста: после OnEntityDespawn снимаем rendererGUI со стадии AfterOIT. */
    private static bool Ballista()
    {
        var t = T("Ballista.Entities.EntityBallista");
        if (Missing(t)) return true;
        ballGui = AccessTools.Field(t, "rendererGUI");
        var dm = AccessTools.DeclaredMethod(t, "OnEntityDespawn", new[] { typeof(EntityDespawnData) });
        if (ballGui == null || dm == null) return false;
        if (!typeof(IRenderer).IsAssignableFrom(ballGui.FieldType)) return false;
        // The postfix runs after despawn. It reads rendererGUI from the still-reachable instance.
        harmony.Patch(dm, postfix: new HarmonyMethod(typeof(LHModLeaksSystem), nameof(BallistaDespawn)));
        return true;
    }

    public static void BallistaDespawn(Entity __instance)
    {
        if (!LHModPerfSystem.On || capi == null || __instance?.Api?.Side != EnumAppSide.Client) return;
        try { Unreg(ballGui.GetValue(__instance), EnumRenderStage.AfterOIT); }
        catch { }
    }

    /* Гранильный станок: перед OnBlockUnloaded и OnBlockRemoved рендерер
       снимается с обеих стадий теней. */
    private static bool Grinder()
    {
        var t = T("canjewelry.src.jewelry.BEJewelGrinder");
        // If the full name is not found, the first loaded BlockEntity subclass with that simple
        // name is used.
        if (t == null) t = AccessTools.AllTypes().FirstOrDefault(x => x.Name == "BEJewelGrinder" && typeof(BlockEntity).IsAssignableFrom(x));
        if (Missing(t)) return true;
        grindR = AccessTools.Field(t, "renderer");
        var u = AccessTools.DeclaredMethod(t, "OnBlockUnloaded");
        var rm = AccessTools.DeclaredMethod(t, "OnBlockRemoved");
        if (grindR == null || u == null || rm == null) return false;
        if (!typeof(IRenderer).IsAssignableFrom(grindR.FieldType)) return false;
        var pre = new HarmonyMethod(typeof(LHModLeaksSystem), nameof(GrinderPrefix));
        harmony.Patch(u, prefix: pre); harmony.Patch(rm, prefix: pre);
        return true;
    }

    public static void GrinderPrefix(BlockEntity __instance)
    {
        if (!LHModPerfSystem.On || capi == null || __instance?.Api?.Side != EnumAppSide.Client) return;
        try
        {
            // A null or non-renderer field value ends here without counting.
            if (grindR.GetValue(__instance) is not IRenderer r) return;
            capi.Event.UnregisterRenderer(r, EnumRenderStage.ShadowFar);
            capi.Event.UnregisterRenderer(r, EnumRenderStage.ShadowNear);
            // Removing the renderer from both shadow stages counts as one fix.
            Fixed++;
        }
        catch { }
    }

    public static string Report()
    {
        long f = Fixed;

        // Returns an empty string when nothing was fixed. Otherwise it returns a sentence with the
        // count, with a leading space so it can be appended to other text.
        return f <= 0 ? "" : $" Снято потерянных рендереров чужих модов: {f}.";
    }
}
