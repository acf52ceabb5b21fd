/*
 * Holds the table of on/off optimization switches and level choices, each wired through getter and
 * setter lambdas to a static flag elsewhere, so the panel and config code never touch those flags
 * directly. Load reads the client config and applies stored levels and disabled switches, and
 * LoadServer does the same for server-flagged switches. Set, SetChoice and SetChoiceQuiet apply a
 * change and then call Save, which rewrites the whole file from the current getter values. Save
 * does nothing until Load has stored the client API, so server-side code never writes the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace CyriDex;

// The switch panel's store: every optimization switch and level choice, persisted in cyridex-perf.json.
public static class CyriDexOpts
{
    // Read from the server's config file when the server starts.
    public static int ServerDeepSec;
    /// <summary>
    /// Set together with ServerDeepSec by LoadServer, from GenOnStart; stays false unless
    /// LoadServer has read a file.
    /// </summary>
    public static bool ServerAutoGen;

    /// <summary>
    /// Order here fixes the order of Codes and of the Off list written by Save. Entries built with
    /// a final true are Server switches: the client's Load disables them only in single player, and
    /// LoadServer disables them on the server. Codes must be unique, since Find returns the first
    /// match.
    /// </summary>
    public static readonly Opt[] Opts =
    [
        // gear
        O("gear", "gear", () => LHGearPerfSystem.GearFilter, v => LHGearPerfSystem.GearFilter = v),
        O("shapes", "gear", () => LHGearPerfSystem.ShapeCache, v => LHGearPerfSystem.ShapeCache = v),
        // vanilla
        O("cull", "vanilla", () => LHClientPerfSystem.Cull, v => LHClientPerfSystem.Cull = v),
        O("occl", "vanilla", () => LHOcclPerfSystem.Occl, v => LHOcclPerfSystem.Occl = v),
        O("mech", "vanilla", () => LHMechPerfSystem.Mech, v => LHMechPerfSystem.Mech = v),
        O("talk", "vanilla", () => LHClientPerfSystem.Talk, v => LHClientPerfSystem.Talk = v),
        O("nest", "vanilla", () => LHClientPerfSystem.Nest, v => LHClientPerfSystem.Nest = v),
        O("firepit", "vanilla", () => LHClientPerfSystem.Firepit, v => LHClientPerfSystem.Firepit = v),
        O("sound", "vanilla", () => LHClientPerfSystem.Sound, v => LHClientPerfSystem.Sound = v),
        O("ctick", "vanilla", () => LHVanillaPerfSystem.CTick, v => LHVanillaPerfSystem.CTick = v),
        O("unreg", "vanilla", () => LHVanillaPerfSystem.Unreg, v => LHVanillaPerfSystem.Unreg = v),
        O("bush", "vanilla", () => LHVanillaPerfSystem.Bush, v => LHVanillaPerfSystem.Bush = v, true),
        O("smelt", "vanilla", () => LHTickPerfSystem.Smelt, v => LHTickPerfSystem.Smelt = v, true),
        O("barrel", "vanilla", () => LHTickPerfSystem.Barrel, v => LHTickPerfSystem.Barrel = v, true),
        O("search", "vanilla", () => LHFramePerfSystem.Search, v => LHFramePerfSystem.Search = v),
        O("selbox", "vanilla", () => LHFramePerfSystem.SelBox, v => LHFramePerfSystem.SelBox = v),
        O("animcull", "vanilla", () => LHAnimPerfSystem.Cull, v => LHAnimPerfSystem.Cull = v),
        O("upload", "chunks", () => LHUploadPerfSystem.Upload, v => LHUploadPerfSystem.Upload = v),
        O("tesstrim", "chunks", () => LHTessPerfSystem.On, v => LHTessPerfSystem.On = v),
        O("mealretry", "chunks", () => LHMealRetryGuard.On, v => LHMealRetryGuard.On = v),
        O("rainfall", "vanilla", () => LHRainPerfSystem.On, v => LHRainPerfSystem.On = v),
        O("uboiter", "vanilla", () => LHGlPerfSystem.Ubo, v => LHGlPerfSystem.Ubo = v),
        O("animshadow", "vanilla", () => LHAnimPerfSystem.AnimShadow, v => LHAnimPerfSystem.AnimShadow = v),
        O("shadowmat", "vanilla", () => LHAnimPerfSystem.ShadowMat, v => LHAnimPerfSystem.ShadowMat = v),
        // chisel
        O("beam", "chisel", () => LHChiselPerfSystem.Beam, v => LHChiselPerfSystem.Beam = v),
        O("chnb", "chisel", () => LHChiselPerfSystem.Neighbors, v => LHChiselPerfSystem.Neighbors = v),
        O("chload", "chisel", () => LHChiselPerfSystem.Load, v => LHChiselPerfSystem.Load = v),
        O("chedge", "chisel", () => LHChiselPerfSystem.Edge, v => LHChiselPerfSystem.Edge = v),
        O("chmat", "chisel", () => LHChiselPerfSystem.MatCache, v => LHChiselPerfSystem.MatCache = v),
        O("chfree", "chisel", () => LHChiselPerfSystem.Free, v => LHChiselPerfSystem.Free = v),
        O("chcompact", "chisel", () => LHChiselPerfSystem.Compact, v => LHChiselPerfSystem.Compact = v),
        O("chmaj", "chisel", () => LHChiselPerfSystem.Majority, v => LHChiselPerfSystem.Majority = v),
        O("chcoll", "chisel", () => LHChiselPerfSystem.Coll, v => LHChiselPerfSystem.Coll = v),
        O("chsys", "chisel", () => LHChiselPerfSystem.Sys, v => LHChiselPerfSystem.Sys = v),
        O("chflat", "chisel", () => LHChiselFlattenSystem.On, v => LHChiselFlattenSystem.On = v, true),
        // load
        O("loadslice", "load", () => LHLoadPerfSystem.Slice, v => LHLoadPerfSystem.Slice = v),
        O("loadjson", "load", () => LHLoadPerfSystem.Json, v => LHLoadPerfSystem.Json = v),
        O("loadpool", "load", () => LHLoadPerfSystem.Pool, v => LHLoadPerfSystem.Pool = v),
        O("jit", "load", () => LHJitWarmSystem.Jit, LHJitWarmSystem.SetOn),
        O("gclat", "load", () => LHGcModeSystem.On, LHGcModeSystem.SetOn),
        // mods
        O("roof", "mods", () => LHRoofPerfSystem.Compact, v => LHRoofPerfSystem.Compact = v),
        O("mods", "mods", () => LHModPerfSystem.On, v => LHModPerfSystem.On = v),
        O("vigor", "mods", () => LHFramePerfSystem.Vigor, v => LHFramePerfSystem.Vigor = v),
        O("winch", "mods", () => LHAnimPerfSystem.Winch, v => LHAnimPerfSystem.Winch = v),
        O("shipcoll", "mods", () => LHAnimPerfSystem.ShipColl, v => LHAnimPerfSystem.ShipColl = v),
        O("imguimon", "mods", () => LHGlPerfSystem.ImGuiMon, v => LHGlPerfSystem.ImGuiMon = v),
        O("mixidle", "mods", () => LHTickPerfSystem.MixIdle, v => LHTickPerfSystem.MixIdle = v, true),
        O("bola", "mods", () => LHTickPerfSystem.Bola, v => LHTickPerfSystem.Bola = v, true),
        // experimental
        O("meshqueue", "experimental", () => LHMeshQueue.On, v => LHMeshQueue.On = v),
        O("tickprobe", "experimental", () => LHTickProbe.On, v => LHTickProbe.SetOn(v)),
    ];

    /// <summary>
    /// Lists each Opt group name once; Choice entries default to the separate group "aggr", which
    /// is not listed here.
    /// </summary>
    public static readonly string[] Groups = { "vanilla", "gear", "chunks", "chisel", "load", "mods", "experimental" };

    // The mesh upload budget in milliseconds; the index into these arrays is what gets picked and stored,
    // and a value that isn't listed snaps to the nearest one.
    public static readonly string[] MeshBudgetModes = { "2", "1", "4", "8" };
    /// <summary>
    /// Parallel to MeshBudgetModes: the same index gives the label and the millisecond value, so
    /// both arrays must keep the same length and order. Index 0 is the default level that Save
    /// leaves out.
    /// </summary>
    private static readonly float[] MeshBudgetValues = { 2, 1, 4, 8 };
    private static int MeshBudget
    {
        get
        {
            var ms = LHMeshQueue.BudgetMs;
            int i = 0;
            // Finds the nearest listed value by absolute distance and keeps the earlier index on
            // ties. For BudgetMs 3, index 0 (2 ms) and index 2 (4 ms) are both 1 away, so index 0
            // wins; for 6, index 2 (4 ms) beats index 3 (8 ms) by the same rule.
            for (int j = 1; j < MeshBudgetValues.Length; j++)
                if (Math.Abs(MeshBudgetValues[j] - ms) < Math.Abs(MeshBudgetValues[i] - ms)) i = j;
            // Reading the property writes the snapped value back to LHMeshQueue.BudgetMs, so a Get
            // call from the panel or from Save can change the budget.
            if (ms != MeshBudgetValues[i]) LHMeshQueue.BudgetMs = MeshBudgetValues[i];
            return i;
        }
        // Out-of-range indices are ignored silently; SetChoice and SetChoiceQuiet reject them
        // before calling Set anyway.
        set { if (value >= 0 && value < MeshBudgetValues.Length) LHMeshQueue.BudgetMs = MeshBudgetValues[value]; }
    }

    // The level choices that trade accuracy for speed.
    public static readonly Choice[] Aggr =
    [
        new() { Code = "upscale", Values = LHUpscaleSystem.Modes, Get = () => LHUpscaleSystem.Mode, Set = LHUpscaleSystem.SetMode, Locked = () => LHUpscaleSystem.Locked },
        new() { Code = "animlod", Values = LHAnimPerfSystem.LodModes, Get = () => LHAnimPerfSystem.Lod, Set = LHAnimPerfSystem.SetLod, Locked = () => LHAnimPerfSystem.LodLocked, PlateWidth = 56 },
        new() { Code = "meshtime", Values = MeshBudgetModes, Get = () => MeshBudget, Set = v => MeshBudget = v, Group = "experimental", PlateWidth = 56 },
    ];
    /// <summary>
    /// One level setting: Get and Set move an index into Values, and index 0 is treated as the off
    /// or default level. All display text comes from language keys built from Code and the value
    /// names.
    /// </summary>
    public sealed class Choice
    {
        public string Code;
        public string[] Values;
        public Func<int> Get;
        public Action<int> Set;
        public string Group = "aggr";
        public int PlateWidth = 104;
        public Func<string> Locked; // non-null when the setting is save-frozen right now
        public string Name => Lang.Get("cyridex:perfui-agr-" + Code);
        public string Desc => Lang.Get("cyridex:perfui-agr-" + Code + "-desc");
        public string Warn => Lang.Get("cyridex:perfui-agr-" + Code + "-warn");
        public string ValueName(int i) => Lang.Get("cyridex:perfui-agr-mode-" + Values[i]);
        /// <summary>
        /// Level 0 has no warning. For higher levels, the key puts the value name before the code.
        /// </summary>
        public string ValueWarn(int i) => i > 0 ? Lang.Get("cyridex:perfui-agr-w-" + Values[i] + "-" + Code) : null;
    }
    /// <summary>
    /// Returns null for an unknown code; Load relies on that to skip stale entries.
    /// </summary>
    public static Choice FindChoice(string code) => Aggr.FirstOrDefault(c => c.Code == code);

    /// <summary>
    /// Applies the same checks as SetChoice except the unchanged-value test, and it also accepts a
    /// null choice. It saves even when the level is unchanged and posts no chat message.
    /// </summary>
    public static void SetChoiceQuiet(Choice c, int v)
    {
        if (c == null || c.Locked?.Invoke() != null || v < 0 || v >= c.Values.Length) return;
        c.Set(v);
        Save();
    }

    // Applies and saves a level, then tells the player in chat.
    public static void SetChoice(Choice c, int v)
    {
        // c must not be null here. Setting the current value again is a no-op, so nothing is saved
        // and no message is shown.
        if (c.Locked?.Invoke() != null || v < 0 || v >= c.Values.Length || c.Get() == v) return;
        c.Set(v);
        Save();
        // Saving has already been attempted; without a client API there is no chat to post to, and
        // Save itself returned early.
        if (capi == null) return;
        var key = "cyridex:perfui-agr-" + c.Code + "-applied";
        var offKey = "cyridex:perfui-agr-" + c.Code + "-off";
        // Level 0 reports the setting as off, and other levels name the chosen value. A
        // per-setting key is used when the language file has it, otherwise the shared generic key,
        // so a new choice works without its own texts.
        var msg = v == 0
            ? Lang.Get(Lang.HasTranslation(offKey) ? offKey : "cyridex:perfui-agr-off", c.Name)
            : Lang.Get(Lang.HasTranslation(key) ? key : "cyridex:perfui-agr-applied", c.Name, c.ValueName(v));
        capi.ShowChatMessage($"<font color=\"#f2786c\">{msg}</font>");
    }

    /// <summary>
    /// One on/off switch. Get and Set read and write the static flag it controls, and Code is both
    /// the language-key suffix and the token stored in the config file's Off list.
    /// </summary>
    public sealed class Opt
    {
        public string Code;
        public string Group;
        public bool Server; // applied on the server side as well
        public Func<bool> Get;
        public Action<bool> Set;
        public string Name => Lang.Get("cyridex:perfui-opt-" + Code);
        public string Desc => Lang.Get("cyridex:perfui-opt-" + Code + "-desc");
    }
    /// <summary>
    /// Returns null for unknown codes, which lets Load ignore switches no longer in Opts.
    /// </summary>
    public static Opt Find(string code) => Opts.FirstOrDefault(o => o.Code == code);

    /// <summary>
    /// Pipe-separated list of all switch codes in Opts order, starting gear|shapes|cull.
    /// </summary>
    public static string Codes => string.Join("|", Opts.Select(o => o.Code));

    public static string GroupKey(string group) => "cyridex:perfui-group-" + group;

    // Collects the reports of all systems, built when called.
    public static string Report()
    {
        // Each system's report is built at call time, so the text reflects current counters. The
        // mod entry concatenates several reports and adds counts only when they are above zero.
        // The last-load entry is null when LHLoadPerfSystem.Last is null.
        string[] parts =
        [
            LHGearPerfSystem.Report(), LHClientPerfSystem.Report(), LHMechPerfSystem.Report(), LHVanillaPerfSystem.Report(),
            LHFramePerfSystem.Report(), LHAnimPerfSystem.Report(), LHTessPerfSystem.Report(), LHRainPerfSystem.Report(),
            LHGlPerfSystem.Report(), LHTickPerfSystem.Report(),
            LHChiselFlattenSystem.Report(), LHChiselPerfSystem.Report(), LHOcclPerfSystem.Report(), LHJitWarmSystem.Report(), LHGcModeSystem.Report(), LHUpscaleSystem.Report(), LHUploadPerfSystem.Report(), LHRoofPerfSystem.Report(),
            LHModPerfSystem.Report() + LHModLeaksSystem.Report()
                + (LHModCullSystem.Types > 0 ? $" Отсечение у блоков чужих модов: видов {LHModCullSystem.Types}." : "")
                + (LHModFastSystem.Hits > 0 ? $" Броня overhaul из кэша: {LHModFastSystem.Hits}." : ""),
            LHLoadPerfSystem.Last == null ? null : "Последний " + LHLoadPerfSystem.Last,
        ];
        // Entries are trimmed, null or empty ones are dropped, and the rest are joined by
        // newlines. The result always starts with a newline, even when every entry is dropped.
        return "\n" + string.Join("\n", parts.Select(x => x?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
    }

    private const string File = "cyridex-perf.json";
    /// <summary>
    /// Set only by Load on the client; while it is null, Save and the chat message in SetChoice do
    /// nothing.
    /// </summary>
    private static ICoreClientAPI capi;

    /// <summary>
    /// Shorthand for building Opts entries; the optional last argument marks a server switch.
    /// </summary>
    private static Opt O(string code, string group, Func<bool> get, Action<bool> set, bool server = false) =>
        new() { Code = code, Group = group, Get = get, Set = set, Server = server };

    // What goes to the config file: disabled switches and chosen levels.
    public class Saved
    {
        /// <summary>
        /// Written as the inverse of PerfGate.Load for the client side; nothing in this class reads
        /// it back.
        /// </summary>
        public bool PerfOff;
        /// <summary>
        /// DeepSec and GenOnStart are read only by LoadServer, into ServerDeepSec and
        /// ServerAutoGen.
        /// </summary>
        public int DeepSec;
        public bool GenOnStart;
        /// <summary>
        /// Codes of switches that are off; switches not listed keep whatever their flags already
        /// hold.
        /// </summary>
        public List<string> Off = new();
        public Dictionary<string, string> Aggr = new(); // code -> value name
    }
    /// <summary>
    /// Must run before any Save can write, because it stores the client API. Levels are applied
    /// before disabled switches, and a missing or unreadable file only logs a warning and leaves
    /// every flag as it was.
    /// </summary>
    public static void Load(ICoreClientAPI api)
    {
        capi = api;
        Saved s = null;
        try { s = api.LoadModConfig<Saved>(File); }
        catch (Exception e) { api.Logger.Warning("[cyridex] {0}: {1}", File, e.Message); }
        if (s?.Aggr != null)
            foreach (var kv in s.Aggr)
            {
                var c = FindChoice(kv.Key);
                // Values are matched by their stored name. An unknown code or name gives -1, and
                // index 0 is the default, so only an index above 0 changes anything. A locked
                // choice keeps its current level.
                int i = c == null ? -1 : Array.IndexOf(c.Values, kv.Value);
                if (i > 0 && c.Locked?.Invoke() == null)
                {
                    c.Set(i);
                    api.Logger.Notification("[cyridex] агрессивная оптимизация по настройке: {0} = {1}", kv.Key, kv.Value);
                }
            }
        if (s?.Off == null) return;
        foreach (var code in s.Off)
        {
            var o = Find(code);
            // Server switches are disabled here only in single player; on a multiplayer client
            // they stay as they are.
            if (o != null && (!o.Server || api.IsSinglePlayer)) o.Set(false);
        }
        // The log lists every stored code, including ones Find did not match.
        if (s.Off.Count > 0)
            api.Logger.Notification("[cyridex] оптимизации выключены по настройке: {0}", string.Join(", ", s.Off));
    }
    /// <summary>
    /// Applies the value and then saves; o must not be null.
    /// </summary>
    public static void Set(Opt o, bool on)
    {
        o.Set(on);
        Save();
    }
    // Server side: turns off the server switches listed in the file and reads its server settings.
    public static void LoadServer(Vintagestory.API.Server.ICoreServerAPI api)
    {
        // A missing or unreadable file leaves every switch as it is and ServerDeepSec and
        // ServerAutoGen at their current values.
        Saved s = null;
        try { s = api.LoadModConfig<Saved>(File); }
        catch (Exception e) { api.Logger.Warning("[cyridex] {0}: {1}", File, e.Message); }
        if (s?.Off == null) return;
        // Only switches marked Server are considered, and unknown codes in the file are ignored.
        var off = Opts.Where(o => o.Server && s.Off.Contains(o.Code)).ToList();
        foreach (var o in off) o.Set(false);
        if (off.Count > 0)
            api.Logger.Notification("[cyridex] серверные оптимизации выключены по настройке: {0}", string.Join(", ", off.Select(o => o.Code)));
        ServerDeepSec = s.DeepSec;
        ServerAutoGen = s.GenOnStart;
    }

    /// <summary>
    /// Rebuilds the switches and levels from live getters on each call instead of merging with
    /// what is stored, so a code that is no longer in Opts drops out of Off on the next save. The
    /// server settings DeepSec and GenOnStart keep the values the file holds.
    /// </summary>
    private static void Save()
    {
        if (capi == null) return;
        // An unreadable file is written afresh.
        Saved stored = null;
        try { stored = capi.LoadModConfig<Saved>(File); } catch { }
        try
        {
            // Levels at index 0 are left out, which matches Load ignoring index 0. Write failures
            // are logged and not rethrown.
            capi.StoreModConfig(new Saved
            {
                PerfOff = !PerfGate.Load(EnumAppSide.Client),
                DeepSec = stored?.DeepSec ?? 0,
                GenOnStart = stored?.GenOnStart ?? false,
                Off = Opts.Where(x => !x.Get()).Select(x => x.Code).ToList(),
                Aggr = Aggr.Where(c => c.Get() > 0).ToDictionary(c => c.Code, c => c.Values[c.Get()]),
            }, File);
        }
        catch (Exception e) { capi.Logger.Warning("[cyridex] {0}: {1}", File, e.Message); }
    }
}
