/*
 * Times one world save by taking over the save event's dispatch. Arm finds the server's trigger
 * method and event field by name and patches a prefix onto the trigger. On the next save, the
 * prefix calls each subscriber itself under a stopwatch, then logs the sorted times and messages
 * the requester. It then schedules Disarm, which removes the patch. The static fields carry the
 * API, the requester and the state between these calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace CyriDex;

/// <summary>
/// Замер одного автосейва: сколько миллисекунд занимает каждый подписчик OnGameWorldBeingSaved.
/// Подписчики вызываются самим замером, по одному, под таймером; итог уходит в лог и в чат тому, кто попросил.
/// </summary>
public static class SaveMeter
{
    private const string HarmonyId = "cyridex.savemeter";
    private static Harmony? harmony;
    private static ICoreServerAPI? sapi;
    private static string? askedBy;
    /// <summary>
    /// Only the first call after arming does the measuring. Calls that arrive before the patch is
    /// removed go to the original trigger.
    /// </summary>
    private static volatile bool fired;

    /// <summary>Ставит префикс на ServerEventManager.TriggerGameWorldBeingSaved; он срабатывает на ближайшем сохранении один раз и затем снимается.</summary>
    public static string Arm(ICoreServerAPI api, IServerPlayer? by)
    {
        sapi = api;
        askedBy = by?.PlayerUID;
        // A non-null harmony with fired clear means a patch is already waiting. Because sapi and
        // askedBy are set above this check, a repeat request sends the chat result to the newer
        // requester. After a measured save whose patch is not removed yet, the patch is armed
        // again, and the pending Disarm leaves it in place.
        if (harmony != null && !fired) return "Уже жду автосейв";
        var host = AccessTools.TypeByName("Vintagestory.Server.ServerEventManager");
        var method = host == null ? null : AccessTools.Method(host, "TriggerGameWorldBeingSaved");
        var evField = host == null ? null : AccessTools.Field(host, "OnGameWorldBeingSaved");
        if (method == null || evField == null) return "Не нашёл ServerEventManager.TriggerGameWorldBeingSaved — другая версия игры?";
        // Reset before patching so the new patch is the one that measures.
        fired = false;
        if (harmony == null)
        {
            harmony = new Harmony(HarmonyId);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(SaveMeter), nameof(Prefix)));
        }
        return "Жду следующий автосейв (или /autosavenow) — время каждого мода придёт в чат и в server-main.log";
    }

    private static bool Prefix(object __instance)
    {
        if (fired) return true;
        fired = true;
        // Whatever the outcome, the finally block schedules Disarm through a 1 ms server callback
        // instead of unpatching right away; an Arm before that callback clears fired and keeps the
        // patch.
        try
        {
            // If the field holds no Action, for example when there are no subscribers, the
            // original is skipped because there is nothing to call.
            if (AccessTools.Field(__instance.GetType(), "OnGameWorldBeingSaved")?.GetValue(__instance) is not Action ev) return false;
            var list = new System.Collections.Generic.List<(string Who, double Ms)>();
            var whole = Stopwatch.GetTimestamp();
            foreach (Action sub in ev.GetInvocationList())
            {
                var t = Stopwatch.GetTimestamp();
                // Each subscriber is caught on its own, so one failure still lets the rest run and
                // be timed.
                try { sub(); }
                catch (Exception ex) { sapi?.Logger.Error("Exception thrown during handling event OnGameWorldBeingSaved. Will skip over."); sapi?.Logger.Error(ex); }
                // Ticks are converted to milliseconds; for example, 30000 ticks at a frequency of
                // 10000000 gives 3.0 ms.
                var ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                var m = sub.Method;
                var mod = m.DeclaringType?.Assembly.GetName().Name ?? "?";
                list.Add(($"{mod}: {m.DeclaringType?.Name}.{m.Name}", ms));
            }
            var total = (Stopwatch.GetTimestamp() - whole) * 1000.0 / Stopwatch.Frequency;
            // The chat message carries only the eight slowest, while the log line below lists
            // every subscriber.
            var top = string.Join("; ", list.OrderByDescending(r => r.Ms).Take(8).Select(r => $"{r.Who} {r.Ms:0.0} мс"));
            var msg = $"Автосейв: подписчики GameWorldSave {list.Count}, всего {total:0} мс. Дольше всех: {top}";
            sapi?.Logger.Notification("[cyridex save] {0}", msg);
            foreach (var r in list.OrderByDescending(r => r.Ms)) sapi?.Logger.Notification("[cyridex save]   {0,8:0.00} мс  {1}", r.Ms, r.Who);
            if (askedBy != null && sapi?.World.PlayerByUid(askedBy) is IServerPlayer p)
                p.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
            // Returning false skips the original trigger, so the subscribers are not called a
            // second time.
            return false; // сервер не будет звать событие повторно
        }
        catch (Exception e)
        {
            sapi?.Logger.Warning("[cyridex save] замер не удался ({0}) — ванильное сохранение", e.Message);
            return true;
        }
        finally { sapi?.Event.RegisterCallback(_ => { if (fired) Disarm(); }, 1); }
    }

    public static void Disarm()
    {
        // Removes only the patches registered under this id. Clearing the field lets Arm patch
        // again.
        try { harmony?.UnpatchAll(HarmonyId); } catch { /* уже снято */ }
        harmony = null;
    }
}
