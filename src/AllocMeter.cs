/*
 * Measures memory allocation over a window of a given number of seconds, then reports a summary to
 * chat (or to the log on a server) and a longer breakdown to the log. Begin records the current
 * thread as the main thread, installs Harmony prefix/postfix pairs on tick-listener triggers and
 * renderer frame methods, starts a runtime event listener, takes allocation and collection-count
 * baselines, and schedules Finish. While the window is open, the patches and the listener
 * accumulate into shared tables guarded by lk. Finish unpatches, copies the tables under the lock,
 * and formats the result. Running blocks a second Begin until Finish clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace CyriDex
{
    // ----------------------------------------------------------------------
    // AllocMeter — замер выделений памяти за окно заданной длины.
    //
    // Что считается, в одном окне:
    //  1. события рантайма GCAllocationTick: сколько выделено и какими типами;
    //  2. патч обработчиков тиков: GameTickListener и GameTickListenerBlock (OnTriggered);
    //  3. патч рендереров: OnRenderFrame всех зарегистрированных по стадиям;
    //  4. сборки поколений 0, 1 и 2;
    //  5. выделения больших массивов — LOH; эти буферы уходят в полную сборку.
    // ----------------------------------------------------------------------
    public static class AllocMeter
    {
        const string HarmonyId = "cyridex.allocmeter";
        /// <summary>
        /// Volatile because Begin and Finish may be reached from different threads; a false value
        /// here is the only guard against overlapping windows.
        /// </summary>
        public static volatile bool Running;
        /// <summary>
        /// Holds the summary text of the most recent finished window, in the same form that went to
        /// chat.
        /// </summary>
        public static string Last;
        static ICoreAPI api;
        static Harmony harmony;
        static RuntimeListener listener;
        /// <summary>
        /// Baselines taken at the end of Begin; Finish reports differences from them.
        /// </summary>
        static long t0, allocAll0, allocMain0;
        static int g0, g1, g2;
        static int mainOsThread, mainManagedThread; // поток замера — фиксируется в Begin
        static string patchNote = "";          // что не удалось пропатчить и почему — видно сразу

        /// <summary>
        /// Per-key totals for one handler or renderer type, and the number of calls that added to
        /// them; mutated only inside Add under lk.
        /// </summary>
        sealed class Stat { public long Bytes; public double Ms; public long Calls; }
        /// <summary>
        /// Guards every table below, because runtime events arrive on other threads while the
        /// patches run on the main thread.
        /// </summary>
        static readonly object lk = new object();
        /// <summary>
        /// Key is the runtime's type name. The first element gathers bytes from events on the main
        /// OS thread and the second gathers the rest, and Finish prints the first as the
        /// main-thread share.
        /// </summary>
        static readonly Dictionary<string, (long main, long other)> byType = new Dictionary<string, (long, long)>();
        /// <summary>
        /// Indexed by the event's AllocationKind; Finish reads index 0 as small, 1 as large (LOH)
        /// and 2 as pinned.
        /// </summary>
        static readonly long[] byKind = new long[3];
        static readonly Dictionary<string, Stat> byRenderer = new Dictionary<string, Stat>();
        static readonly Dictionary<string, Stat> byTick = new Dictionary<string, Stat>();
        /// <summary>
        /// Caches, per tick-listener type, its first delegate-typed field, or null when none
        /// exists, so the reflection scan runs once per type.
        /// </summary>
        static readonly ConcurrentDictionary<Type, FieldInfo> delegateField = new ConcurrentDictionary<Type, FieldInfo>();

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        static extern int GetCurrentThreadId();
        [DllImport("libc", EntryPoint = "gettid")]
        static extern int LinuxGetTid();

        // Возвращает текст ответа игроку.
        public static string Begin(ICoreAPI a, int sec)
        {
            // Running is set before any patching so that a second call during setup is turned
            // away.
            if (Running)
                return "Замер выделений уже идёт";
            Running = true;
            api = a;
            // Clears the previous window's data so the new report starts from zero.
            lock (lk) { byType.Clear(); byRenderer.Clear(); byTick.Clear(); Array.Clear(byKind, 0, 3); }
            // Recorded before patching because every prefix compares against these IDs; the OS ID
            // is what the runtime events report, the managed ID is what the prefixes can read.
            mainManagedThread = Environment.CurrentManagedThreadId;
            mainOsThread = OsThreadId();
            patchNote = "";
            int count = 0;
            harmony = new Harmony(HarmonyId);
            // Each patch group fails independently; its error is appended to patchNote and the
            // window still runs with whatever did patch.
            try { count += PatchTicks(); }
            catch (Exception e) { patchNote += " тики: " + e.Message; }
            // Renderer patching only exists on the client, since it needs the client world and
            // event manager.
            if (a is ICoreClientAPI)
            {
                try { count += PatchRenderers(); }
                catch (Exception e) { patchNote += " рендереры: " + e.Message; }
            }
            try { listener = new RuntimeListener(); listener.Start(); }
            catch (Exception e) { listener = null; patchNote += " события рантайма: " + e.Message; }

            // Baselines are taken after patching and listener start, so the allocations those
            // steps make stay out of the totals.
            g0 = GC.CollectionCount(0); g1 = GC.CollectionCount(1); g2 = GC.CollectionCount(2);
            allocAll0 = GC.GetTotalAllocatedBytes();
            allocMain0 = GC.GetAllocatedBytesForCurrentThread();
            t0 = Stopwatch.GetTimestamp();
            // Finish runs once, sec seconds later, from the game's own callback scheduling.
            a.Event.RegisterCallback(_ => Finish(), sec * 1000);
            return $"Считаю выделения памяти {sec} с (патчей {count}"
                + (patchNote.Length > 0 ? ";" + patchNote : "") + "). Играйте как обычно.";
        }

        static void Finish()
        {
            try
            {
                // Window length in seconds measured from t0, so the rates use actual elapsed time
                // rather than the requested sec.
                double win = (double)(Stopwatch.GetTimestamp() - t0) / Stopwatch.Frequency;
                long total = GC.GetTotalAllocatedBytes() - allocAll0;
                // The per-thread counter only makes sense on the thread that took allocMain0; when
                // Finish runs elsewhere, -1 marks the main/other split as unknown and it is left
                // out of the text.
                long main = Environment.CurrentManagedThreadId == mainManagedThread
                    ? GC.GetAllocatedBytesForCurrentThread() - allocMain0 : -1;

                // Unpatching before formatting keeps the patched handlers from adding to the
                // tables while the report is built.
                listener?.Stop();
                harmony?.UnpatchAll(HarmonyId); harmony = null;

                var note = new StringBuilder();
                var full = new StringBuilder();
                // Example: 600 MB allocated over a 30 s window prints "600 МБ (20 МБ/с)"; 1048576
                // is bytes per MiB.
                full.Append($"Выделено за {win:0} с: {total / 1048576.0:0} МБ ({total / 1048576.0 / win:0} МБ/с)");
                if (main >= 0)
                    full.Append($", из них главный поток {main / 1048576.0 / win:0} МБ/с, другие потоки {(total - main) / 1048576.0 / win:0} МБ/с");
                full.Append($". Сборки: gen0 {GC.CollectionCount(0) - g0}, gen1 {GC.CollectionCount(1) - g1}, gen2 {GC.CollectionCount(2) - g2}.");

                var pairs = new List<KeyValuePair<string, (long main, long other)>>();
                var rend = new List<KeyValuePair<string, Stat>>();
                var tick = new List<KeyValuePair<string, Stat>>();
                long kSmall, kLarge, kPinned;
                // Sorted copies are taken inside the lock so the listener thread cannot modify the
                // dictionaries during enumeration.
                lock (lk)
                {
                    pairs = byType.OrderByDescending(x => x.Value.main + x.Value.other).ToList();
                    rend = byRenderer.OrderByDescending(x => x.Value.Bytes).ToList();
                    tick = byTick.OrderByDescending(x => x.Value.Bytes).ToList();
                    kSmall = byKind[0]; kLarge = byKind[1]; kPinned = byKind[2];
                }
                long kAll = kSmall + kLarge + kPinned;
                // kAll is the sum of sampled event bytes, so zero means no allocation events
                // arrived at all, whether the listener failed to start or the runtime sent none.
                if (kAll > 0)
                {
                    full.Append($"\nБольшие массивы (LOH, ведут к полным сборкам): {kLarge / 1048576.0:0} МБ ({100.0 * kLarge / kAll:0}%), закреплённые {kPinned / 1048576.0:0} МБ.");
                    // Chat gets the top six types. The main-thread percentage is shown only when
                    // an OS thread ID was obtained; Math.Max(1, …) keeps a zero total from
                    // dividing by zero.
                    full.Append("\nТипы: " + string.Join("; ", pairs.Take(6)
                        .Select(t => $"{Short(t.Key)} {(t.Value.main + t.Value.other) / 1048576.0:0} МБ" + (mainOsThread != 0 ? $" ({100.0 * t.Value.main / Math.Max(1, t.Value.main + t.Value.other):0}% гл.)" : ""))));
                    note.Append("\n  По типам (выборка ~100 КБ; гл. — главный поток):");
                    foreach (var t in pairs.Take(40))
                        note.Append($"\n    {(t.Value.main + t.Value.other) / 1048576.0,9:0.0} МБ  гл. {t.Value.main / 1048576.0,8:0.0}  {t.Key}");
                }
                else
                {
                    full.Append("\nПо типам: событий рантайма нет" + (listener == null ? " (не включились)" : "") + ".");
                }

                if (rend.Count > 0)
                {
                    // Chat shows the top five renderers as MB and milliseconds per second of
                    // window; the log gets up to forty by bytes and twenty by time.
                    full.Append("\nРендереры: " + string.Join("; ", rend.Take(5).Select(r => $"{r.Key} {r.Value.Bytes / 1048576.0 / win:0.0} МБ/с, {r.Value.Ms / win:0.0} мс/с")));
                    note.Append("\n  Рендереры (главный поток):");
                    foreach (var r in rend.Take(40))
                        note.Append($"\n    {r.Value.Bytes / 1048576.0,8:0.0} МБ  {r.Value.Ms,8:0} мс  вызовов {r.Value.Calls,7}  {r.Key}");
                    note.Append("\n  Рендереры по времени:");
                    foreach (var r in rend.OrderByDescending(x => x.Value.Ms).Take(20))
                        note.Append($"\n    {r.Value.Ms,8:0} мс  {r.Value.Bytes / 1048576.0,8:0.0} МБ  {r.Key}");
                }
                if (tick.Count > 0)
                {
                    // Same layout as the renderers, applied to the tick-handler table.
                    full.Append("\nТики: " + string.Join("; ", tick.Take(5).Select(r => $"{r.Key} {r.Value.Bytes / 1048576.0 / win:0.0} МБ/с, {r.Value.Ms / win:0.0} мс/с")));
                    note.Append("\n  Тики (обработчики RegisterGameTickListener и тики блоков):");
                    foreach (var r in tick.Take(40))
                        note.Append($"\n    {r.Value.Bytes / 1048576.0,8:0.0} МБ  {r.Value.Ms,8:0} мс  вызовов {r.Value.Calls,7}  {r.Key}");
                    note.Append("\n  Тики по времени:");
                    foreach (var r in tick.OrderByDescending(x => x.Value.Ms).Take(20))
                        note.Append($"\n    {r.Value.Ms,8:0} мс  {r.Value.Bytes / 1048576.0,8:0.0} МБ  {r.Key}");
                }
                if (patchNote.Length > 0) note.Append("\n  Не удалось:" + patchNote);
                full.Append("\nПолный список — в логе ([cyridex alloc]).");
                Last = full.ToString();

                // The text is passed as format arguments rather than as the format string, so
                // braces inside type names cannot be read as placeholders; newlines in the summary
                // become " | " to keep it on one log line.
                api.Logger.Notification("[cyridex alloc] {0}{1}", Last.Replace("\n", " | "), note.ToString());
                // Angle brackets in type names are swapped for look-alike characters before the
                // text goes to chat.
                if (api is ICoreClientAPI cca) cca.ShowChatMessage(Last.Replace("<", "‹").Replace(">", "›"));
                else api.Logger.Notification("[cyridex alloc] замер окончен");
            }
            catch (Exception e)
            {
                api?.Logger.Warning("[cyridex alloc] итог не собран: {0}", e);
            }
            finally
            {
                // Repeats the unpatch in case an exception came before the first one; failures
                // here are swallowed so Running is still reset.
                try { harmony?.UnpatchAll(HarmonyId); } catch { }
                harmony = null; listener = null;
                // Cleared last, so a new Begin can start only after cleanup.
                Running = false;
            }
        }

        /// <summary>
        /// Strips the namespace but keeps generic and array suffixes:
        /// "System.Collections.Generic.List`1[System.Int32]" is cut at the backtick, the last dot
        /// before it is found, and "List`1[System.Int32]" is returned; "System.Byte[]" gives
        /// "Byte[]".
        /// </summary>
        static string Short(string type)
        {
            if (string.IsNullOrEmpty(type)) return "?";
            int gen = type.IndexOfAny(new[] { '[', '`', '<' });
            var ns = (gen > 0 ? type.Substring(0, gen) : type).LastIndexOf('.');
            return ns < 0 ? type : type.Substring(ns + 1);
        }

        /// <summary>
        /// Key format "Assembly: Full.Type.Name", so identically named types from different mods
        /// stay separate.
        /// </summary>
        static string Owner(Type t)
        {
            if (t == null) return "?";
            return t.Assembly.GetName().Name + ": " + t.FullName;
        }

        static void Add(Dictionary<string, Stat> d, string key, long bytes, double ms)
        {
            lock (lk)
            {
                // The first sighting of a key creates its Stat; every call counts one call even
                // when it allocated nothing.
                if (!d.TryGetValue(key, out var s)) { s = new Stat(); d[key] = s; }
                s.Bytes += bytes; s.Ms += ms; s.Calls++;
            }
        }

        sealed class RuntimeListener : EventListener
        {
            /// <summary>
            /// Static, so a source found when one listener was created is still known to later
            /// ones.
            /// </summary>
            static EventSource runtime;
            volatile bool on;

            /// <summary>
            /// EventListener reports already existing sources as soon as the listener is
            /// constructed, so the runtime source is normally known before Start is called.
            /// </summary>
            protected override void OnEventSourceCreated(EventSource es)
            {
                if (es.Name == "Microsoft-Windows-DotNETRuntime") runtime = es;
            }
            public void Start()
            {
                // Without the source, Start throws; Begin catches this, drops the listener and
                // records the reason.
                if (runtime == null) throw new InvalidOperationException("нет источника Microsoft-Windows-DotNETRuntime");
                on = true;
                // Verbose level with the keyword mask shown; only the events filtered in
                // OnEventWritten are used.
                EnableEvents(runtime, EventLevel.Verbose, (EventKeywords)0x1);
            }
            public void Stop()
            {
                // Events still in flight after Stop are ignored through this flag rather than
                // counted into the report being built.
                on = false;
                try { if (runtime != null) DisableEvents(runtime); } catch { }
                Dispose();
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (!on || e.Payload == null) return;
                // Accepts event id 10 or any event whose name starts with GCAllocationTick;
                // everything else the source emits is dropped.
                if (e.EventId != 10 && (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick"))) return;
                var names = e.PayloadNames;
                long bytes = 0;
                int kind = 0;
                string type = null;
                for (int i = 0; i < names.Count; i++)
                {
                    switch (names[i])
                    {
                        // The 64-bit amount always wins; the 32-bit one is used only when no
                        // 64-bit value has been seen, whichever order the payload lists them in.
                        case "AllocationAmount64": bytes = Convert.ToInt64(e.Payload[i]); break;
                        case "AllocationAmount": if (bytes == 0) bytes = Convert.ToInt64(e.Payload[i]); break;
                        case "AllocationKind": kind = Convert.ToInt32(e.Payload[i]); break;
                        case "TypeName": type = e.Payload[i] as string; break;
                    }
                }
                // Events with no usable amount are skipped entirely, including their kind and
                // type.
                if (bytes <= 0) return;
                // When no OS thread ID could be obtained, mainOsThread is 0 and every event counts
                // as another thread's.
                bool main = mainOsThread != 0 && e.OSThreadId == mainOsThread;
                lock (lk)
                {
                    // Kinds outside 0–2 still add to byType but not to the LOH/pinned figures.
                    if (kind >= 0 && kind < 3) byKind[kind] += bytes;
                    string k = string.IsNullOrEmpty(type) ? "?" : type;
                    byType.TryGetValue(k, out var s);
                    // The dictionary holds value tuples, so the updated pair is written back; a
                    // missing key starts from (0, 0).
                    byType[k] = main ? (s.main + bytes, s.other) : (s.main, s.other + bytes);
                }
            }
        }

        /// <summary>
        /// Returns 0 on platforms other than Windows and Linux or when the native call fails; 0
        /// disables the per-type main-thread split.
        /// </summary>
        static int OsThreadId()
        {
            try { if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return GetCurrentThreadId(); } catch { }
            try { if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return LinuxGetTid(); } catch { }
            return 0;
        }

        static int PatchTicks()
        {
            int patched = 0;
            // Harmony finds these public static methods by name, so renaming them breaks patching.
            var pre = new HarmonyMethod(typeof(AllocMeter), "TickPrefix");
            var post = new HarmonyMethod(typeof(AllocMeter), "TickPostfix");
            foreach (var name in new[] { "Vintagestory.Common.GameTickListener", "Vintagestory.Common.GameTickListenerBlock" })
            {
                var t = AccessTools.TypeByName(name);
                // A missing type or method is noted and skipped; the other type is still patched.
                var m = t == null ? null : AccessTools.Method(t, "OnTriggered");
                if (m == null)
                {
                    patchNote += " нет " + name + ".OnTriggered;";
                    continue;
                }
                harmony.Patch(m, prefix: pre, postfix: post);
                patched++;
            }
            return patched;
        }

        /// <summary>
        /// Harmony hands this __state from the prefix to the postfix of the same call. Calls off
        /// the main thread store -1, because the per-thread allocation counter would be meaningless
        /// there.
        /// </summary>
        public static void TickPrefix(out (long, long) __state)
        {
            __state = Environment.CurrentManagedThreadId == mainManagedThread
                ? (GC.GetAllocatedBytesForCurrentThread(), Stopwatch.GetTimestamp())
                : (-1, 0);
        }
        public static void TickPostfix(object __instance, (long bytes, long sw) __state)
        {
            if (__state.bytes < 0) return;
            try
            {
                // Bytes the main thread allocated during the handler, including anything it
                // called; the time is wall-clock time for the call.
                long d = GC.GetAllocatedBytesForCurrentThread() - __state.bytes;
                double ms = (Stopwatch.GetTimestamp() - __state.sw) * 1000.0 / Stopwatch.Frequency;
                Add(byTick, HandlerName(__instance), d, ms);
            }
            catch { }
        }

        /// <summary>
        /// Builds a key from the delegate the listener stores, as "Assembly: Owner.Method", plus a
        /// «label» when one can be found.
        /// </summary>
        static string HandlerName(object tickListener)
        {
            var field = delegateField.GetOrAdd(tickListener.GetType(), t => t
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => typeof(Delegate).IsAssignableFrom(x.FieldType)));
            // With no delegate field, or a null value in it, the listener's own type name is used
            // as the key.
            if (!(field?.GetValue(tickListener) is Delegate d))
                return tickListener.GetType().Name;

            var method = d.Method;
            var owner = d.Target?.GetType() ?? method.DeclaringType;
            string label = null;
            // For a target whose type name starts with "<", the first non-empty string field of
            // the target is shown as a label, which tells apart handlers that share one method.
            if (d.Target != null && d.Target.GetType().Name.StartsWith("<"))
            {
                label = d.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(x => x.FieldType == typeof(string))
                    .Select(x => x.GetValue(d.Target) as string)
                    .FirstOrDefault(s => !string.IsNullOrEmpty(s));
            }
            // Walks out of nested types whose names start with "<" to the first enclosing type, so
            // the key names the type that declares the handler.
            while (owner != null && owner.IsNested && owner.Name.StartsWith("<"))
                owner = owner.DeclaringType;
            return Owner(owner) + "." + method.Name + (label != null ? " «" + label + "»" : "");
        }

        static int PatchRenderers()
        {
            // The internal event manager and its per-stage renderer lists are reached by name
            // through reflection; if either field is missing, no renderers are patched.
            var cemType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
            var handlerType = AccessTools.TypeByName("Vintagestory.Client.NoObf.RenderHandler");
            var cemField = cemType == null ? null : AccessTools.Field(cemType, "renderersByStage");
            var handlerRendererField = handlerType == null ? null : AccessTools.Field(handlerType, "Renderer");
            if (cemField == null || handlerRendererField == null)
            {
                patchNote += " нет ClientEventManager.renderersByStage;";
                return 0;
            }

            var capi = (ICoreClientAPI)api;
            // The event manager instance is the first field of the world object whose declared
            // type is ClientEventManager.
            var eventManager = capi.World.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.FieldType == cemType)
                ?.GetValue(capi.World);
            if (eventManager == null)
            {
                patchNote += " менеджер событий не найден;";
                return 0;
            }

            var types = new HashSet<Type>();
            // Each stage's entry is enumerated and the Renderer field of every handler is read.
            // Only types registered at this moment are found, so renderers of types first
            // registered later in the window are not measured.
            if (cemField.GetValue(eventManager) is Array bags)
            {
                foreach (var bag in bags)
                {
                    if (!(bag is System.Collections.IEnumerable all)) continue;
                    foreach (var x in all)
                    {
                        if (x == null) continue;
                        var r = handlerRendererField.GetValue(x) as IRenderer;
                        if (r != null) types.Add(r.GetType());
                    }
                }
            }

            var targets = new HashSet<MethodBase>();
            var args = new[] { typeof(float), typeof(EnumRenderStage) };
            foreach (var t in types)
            {
                // Looks first for an OnRenderFrame(float, EnumRenderStage) declared by the type;
                // when none is found, the interface map supplies the method that implements
                // IRenderer's OnRenderFrame.
                var m = t.GetMethod("OnRenderFrame", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
                if (m == null)
                {
                    try
                    {
                        var map = t.GetInterfaceMap(typeof(IRenderer));
                        int idx = Array.FindIndex(map.InterfaceMethods, x => x.Name == "OnRenderFrame");
                        if (idx >= 0) m = map.TargetMethods[idx];
                    }
                    catch { }
                }
                // Harmony patches only a method taken from its declaring type, so an inherited one
                // is looked up again there.
                if (m != null && m.ReflectedType != m.DeclaringType)
                    m = m.DeclaringType.GetMethod(m.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, args, null) ?? m;
                // Abstract and open generic methods cannot be patched, and methods declared by
                // HitchMeter or FrameMeter are left unpatched.
                if (m == null || m.IsAbstract || m.ContainsGenericParameters || m.DeclaringType == typeof(HitchMeter) || m.DeclaringType == typeof(FrameMeter)) continue;
                // A set, because several renderer types can share one inherited method; each
                // method is patched once, while RenderPostfix still keys results by the concrete
                // instance type.
                targets.Add(m);
            }

            var pre = new HarmonyMethod(typeof(AllocMeter), "RenderPrefix");
            var post = new HarmonyMethod(typeof(AllocMeter), "RenderPostfix");
            int ok = 0;
            int fail = 0;
            foreach (var m in targets)
            {
                // A failed patch on one renderer is counted and the rest continue.
                try { harmony.Patch(m, prefix: pre, postfix: post); ok++; }
                catch { fail++; }
            }
            if (fail > 0) patchNote += $" рендереров не пропатчено {fail};";
            return ok;
        }

        /// <summary>
        /// Same main-thread gate as TickPrefix; Harmony finds this method and RenderPostfix by
        /// name.
        /// </summary>
        public static void RenderPrefix(out (long, long) __state)
        {
            __state = Environment.CurrentManagedThreadId == mainManagedThread
                ? (GC.GetAllocatedBytesForCurrentThread(), Stopwatch.GetTimestamp())
                : (-1, 0);
        }
        public static void RenderPostfix(object __instance, (long bytes, long sw) __state)
        {
            // The null check on __instance guards the GetType call below.
            if (__state.bytes < 0 || __instance == null) return;
            try
            {
                long d = GC.GetAllocatedBytesForCurrentThread() - __state.bytes;
                double ms = (Stopwatch.GetTimestamp() - __state.sw) * 1000.0 / Stopwatch.Frequency;
                Add(byRenderer, Owner(__instance.GetType()), d, ms);
            }
            catch { }
        }
    }
}
