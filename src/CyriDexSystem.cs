/*
 * Registers the cyridex chat command on both sides and wires each subcommand to a measuring helper,
 * which does the work and returns the text shown to the caller. On the server every subcommand
 * needs the controlserver privilege, and a deep probe can also start by itself whenever a player
 * joins. On the client the command adds frame, memory and hitch meters, option switches, visual
 * trade-offs and the LOD renderer toggle. Durations typed by the player are clamped before they
 * reach a meter.
 */
using System;
using System.Linq;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyriDex;

// cyridex — замер средней загрузки таймеров мода: командами .cyridex start|stop|show на стороне
// клиента и серверным .cyridex на выделенном сервере.
public class CyriDexSystem : ModSystem
{
    /// <summary>
    /// Both sides pass through PerfGate, so whether the command exists at all depends on its
    /// decision.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side);
    public override double ExecuteOrder() => 0;

    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides, so LHTicks gets a logger whichever side loads.
        LHTicks.Log = api.Logger;
    }

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        // Options are loaded before the join handler is attached, because that handler reads
        // ServerDeepSec.
        CyriDexOpts.LoadServer(sapi);
        sapi.Event.PlayerJoin += p =>
        {
            // Each join starts a deep probe for ServerDeepSec seconds unless one is already
            // running or the value is zero or below; it passes null for the player, whereas the
            // deep subcommand passes the caller.
            if (CyriDexOpts.ServerDeepSec > 0 && !DeepProbe.Running) DeepProbe.Begin(sapi, CyriDexOpts.ServerDeepSec, null);
        };
        // Deep and alloc clamp their seconds to 5–300, so deep 1000 runs 300 s and alloc 2 runs 5
        // s; on this side start, stop and show touch only LHTicks, with no other counters reset.
        sapi.ChatCommands.Create("cyridex").WithDescription("Замер таймеров мода: start | stop | show | save (следующий автосейв по модам) | alloc [сек] (кто выделяет память) | deep [сек] (глубокий замер, отчёт в Logs)")
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("save").HandleWith(a => TextCommandResult.Success(SaveMeter.Arm(sapi, a.Caller.Player as IServerPlayer))).EndSubCommand()
            .BeginSubCommand("deep").WithArgs(sapi.ChatCommands.Parsers.OptionalInt("sec", 30))
                .HandleWith(a => TextCommandResult.Success(DeepProbe.Begin(sapi, Math.Clamp((int)a[0], 5, 300), a.Caller.Player as IServerPlayer))).EndSubCommand()
            .BeginSubCommand("alloc").WithArgs(sapi.ChatCommands.Parsers.OptionalInt("sec", 30))
                .HandleWith(a => TextCommandResult.Success(AllocMeter.Begin(sapi, Math.Clamp((int)a[0], 5, 300)))).EndSubCommand()
            .BeginSubCommand("start").HandleWith(_ => { LHTicks.Start(); return TextCommandResult.Success("Замер идёт"); }).EndSubCommand()
            .BeginSubCommand("stop").HandleWith(_ => { LHTicks.Stop(); return TextCommandResult.Success(LHTicks.Report(20)); }).EndSubCommand()
            .BeginSubCommand("show").HandleWith(_ => TextCommandResult.Success(LHTicks.Report(20))).EndSubCommand();
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        var p = capi.ChatCommands.Parsers;
        // The client command has no privilege check. In agr the mode parser accepts the union of
        // every choice's values, so a mode can pass parsing and still be rejected when IndexOf
        // gives -1 for the chosen code; a non-null Locked message blocks the change, index 0
        // returns an empty success, and any other index returns the choice's warnings. Clamps: gc
        // 5–600 s, deep and alloc 5–300 s, hitch 5–1800 s, frames at least 3 s with no upper
        // bound.
        // Each choice code with its values, e.g. "agr upscale off|fsr|fsr75".
        var agrHelp = string.Join("; ", CyriDexOpts.Aggr.Select(c => "agr " + c.Code + " " + string.Join("|", c.Values)));
        capi.ChatCommands.Create("cyridex").WithDescription("Замер на клиенте: start | stop | show | frames [сек] | gc [сек] | hitch [сек] | alloc [сек] | deep [сек] | chisel | opt <код> on|off | agr <код> <режим> | lod on|off (рендерер LOD) | ui (окно, Ctrl+F9)")
            .BeginSubCommand("start").HandleWith(_ =>
            {
                // Starting resets the counters of every per-area system together with LHTicks, so
                // stop and show cover the same window.
                LHTicks.Start();
                LHGearPerfSystem.ResetCounters();
                LHClientPerfSystem.ResetCounters();
                LHVanillaPerfSystem.ResetCounters();
                LHTickPerfSystem.ResetCounters();
                LHFramePerfSystem.ResetCounters();
                LHAnimPerfSystem.ResetCounters();
                LHTessPerfSystem.ResetCounters();
                LHMealRetryGuard.ResetCounters();
                LHRainPerfSystem.ResetCounters();
                LHGlPerfSystem.ResetCounters();
                LHChiselFlattenSystem.ResetCounters();
                LHChiselPerfSystem.ResetCounters();
                LHRoofPerfSystem.ResetCounters();
                LHMechPerfSystem.ResetCounters();
                LHModPerfSystem.ResetCounters();
                return TextCommandResult.Success("Замер идёт");
            }).EndSubCommand()
            .BeginSubCommand("stop").HandleWith(_ => { LHTicks.Stop(); return TextCommandResult.Success(LHTicks.Report(20) + CyriDexOpts.Report()); }).EndSubCommand()
            .BeginSubCommand("show").HandleWith(_ => TextCommandResult.Success(LHTicks.Report(20) + CyriDexOpts.Report())).EndSubCommand()
            .BeginSubCommand("opt").WithArgs(p.Word(CyriDexOpts.Codes), p.OptionalBool("on", "on"))
                .HandleWith(a => { var o = CyriDexOpts.Find((string)a[0]); if (o is null) return TextCommandResult.Error(CyriDexOpts.Codes.Replace("|", " | "), ""); CyriDexOpts.Set(o, (bool)a[1]); return TextCommandResult.Success(CyriDexOpts.Report()); }).EndSubCommand()
            .BeginSubCommand("agr").WithDescription("Агрессивные правки (меняют картинку): " + agrHelp)
                .WithArgs(p.Word("code", CyriDexOpts.Aggr.Select(c => c.Code).ToArray()),
                          p.Word("mode", CyriDexOpts.Aggr.SelectMany(c => c.Values).Distinct().ToArray()))
                .HandleWith(a => { var c = CyriDexOpts.FindChoice((string)a[0]); var v = c is null ? -1 : Array.IndexOf(c.Values, (string)a[1]); if (c is null || v < 0) return TextCommandResult.Error(agrHelp, ""); var why = c.Locked?.Invoke(); if (why is not null) return TextCommandResult.Error(why, ""); CyriDexOpts.SetChoice(c, v); return TextCommandResult.Success(v == 0 ? "" : c.Warn + " " + c.ValueWarn(v)); }).EndSubCommand()
            .BeginSubCommand("ui").HandleWith(_ => { capi.ModLoader.GetModSystem<CyriDexUiSystem>(true)?.Toggle(); return TextCommandResult.Success(""); }).EndSubCommand()
            .BeginSubCommand("lod").WithArgs(p.OptionalBool("on", "on")).HandleWith(a =>
            {
                // Instance is null when the LOD renderer was not brought up, and that case is
                // answered with an error.
                var mod = CyriDexClientSystem.Instance;
                if (mod is null) return TextCommandResult.Error("LOD-рендерер не поднят");
                // A clone is edited so that only Enabled changes, and the whole copy is then
                // applied.
                var cfg = mod.Config.Clone();
                cfg.Enabled = (bool)a[0];
                mod.ApplyConfig(cfg, true);
                return TextCommandResult.Success("LOD " + ((bool)a[0] ? "вкл" : "выкл"));
            }).EndSubCommand()
            .BeginSubCommand("chisel").HandleWith(_ =>
            {
                // Survey and both reports are joined into one message; any exception becomes an
                // error reply carrying its message instead of leaving the handler.
                try { return TextCommandResult.Success(LHChiselPerfSystem.Survey(capi) + LHChiselPerfSystem.Report() + LHUploadPerfSystem.Report()); }
                catch (Exception ex) { return TextCommandResult.Error("Сводка не удалась: " + ex.Message); }
            }).EndSubCommand()
            .BeginSubCommand("gc").WithArgs(p.OptionalInt("sec", 60))
                .HandleWith(a => TextCommandResult.Success(GcMeter.Begin(capi, Math.Clamp((int)a[0], 5, 600)))).EndSubCommand()
            .BeginSubCommand("deep").WithArgs(p.OptionalInt("sec", 30))
                .HandleWith(a => TextCommandResult.Success(DeepProbe.Begin(capi, Math.Clamp((int)a[0], 5, 300), null))).EndSubCommand()
            .BeginSubCommand("alloc").WithArgs(p.OptionalInt("sec", 30))
                .HandleWith(a => TextCommandResult.Success(AllocMeter.Begin(capi, Math.Clamp((int)a[0], 5, 300)))).EndSubCommand()
            .BeginSubCommand("hitch").WithArgs(p.OptionalInt("sec", 120))
                .HandleWith(a => TextCommandResult.Success(HitchMeter.Begin(capi, Math.Clamp((int)a[0], 5, 1800)))).EndSubCommand()
            .BeginSubCommand("frames").WithArgs(p.OptionalInt("sec", 20))
                .HandleWith(a => { var sec = Math.Max(3, (int)a[0]); FrameMeter.Begin(capi, sec); return TextCommandResult.Success($"Пишу время кадра {sec} с — не трогайте мышь"); }).EndSubCommand();
    }
}
