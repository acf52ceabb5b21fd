/*
 * Cuts server tick cost in Vintage Story by patching game and mod methods with Harmony, and
 * measures where tick time goes. LHTickPerfSystem reroutes smelt checks through a cached wrapper
 * and skips repeated barrel recipe scans, idle bowl updates and dormant Bola ticks. It keeps
 * per-object memory in weak tables, so entries disappear with their objects. Runtime switches turn
 * each part on or off, and counters feed Report. LHTickProbe brackets tick listeners and game
 * ticks with prefix and postfix pairs, sums the time per owner type under one lock, and logs a
 * top-ten summary once per second. LHTickProbeSystem hands the probe its client api and turns it
 * off on dispose; the probe patches nothing until SetOn(true) is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace CyriDex
{
    // Правки тиков на сервере: проверки готовки и бочек берутся из памяти,
    // пока содержимое не менялось; чаши без вращения и Bola без признака
    // не тикают.
    public class LHTickPerfSystem : ModSystem
    {
        /// <summary>
        /// Patches are applied and removed under this id, so Dispose undoes only this class's
        /// patches.
        /// </summary>
        private const string HarmonyId = "cyridex.tickperf";
        /// <summary>
        /// Non-null once Start has patched; it keeps patching to once per process until Dispose
        /// clears it.
        /// </summary>
        private static Harmony harmony;

        /// <summary>
        /// Counters shown by Report, changed with plain increments and zeroed only by
        /// ResetCounters.
        /// </summary>
        public static long SmeltHits;
        public static long SmeltMiss;
        public static long BarrelSkipped;
        public static long BarrelScans;
        public static long MixSkipped;
        public static long BolaSkipped;

        /// <summary>
        /// Every patched call reads these switches; turning one off sends that patch straight to
        /// the original work without unpatching anything.
        /// </summary>
        public static volatile bool Smelt = true;
        public static volatile bool Barrel = true;
        public static volatile bool MixIdle = true;
        public static volatile bool Bola = true;

        /// <summary>
        /// Per-thread buffer reused by Gather; the next call on the same thread overwrites it,
        /// which is why Snap.Of copies it.
        /// </summary>
        [ThreadStatic]
        private static ItemStack[] tmpStacks;
        /// <summary>
        /// Reflected getters for MixSpeed and Bolaed, set in Start only when their types are found.
        /// </summary>
        private static MethodInfo bowlSpeed;
        private static MethodInfo bolaGet;

        /// <summary>
        /// Attributes left out when snapshots compare stacks; timeFrozen is added to the game's
        /// list, so a change to that attribute alone does not count as a change.
        /// </summary>
        private static readonly string[] Ignored = GlobalConstants.IgnoredStackAttributes.Concat(new[] { "timeFrozen" }).ToArray();
        /// <summary>
        /// Weak tables keyed by the object itself: an entry lives as long as its provider, barrel
        /// or behavior and needs no removal once that object is gone.
        /// </summary>
        private static readonly ConditionalWeakTable<object, SmeltEntry> smeltCache = new ConditionalWeakTable<object, SmeltEntry>();
        private static readonly ConditionalWeakTable<BlockEntityBarrel, Snap> barrelNoMatch = new ConditionalWeakTable<BlockEntityBarrel, Snap>();
        private static readonly ConditionalWeakTable<object, BolaState> bola = new ConditionalWeakTable<object, BolaState>();

        public override bool ShouldLoad(EnumAppSide side) { return PerfGate.Load(side); }
        public override double ExecuteOrder() { return 0.05; }

        public override void Start(ICoreAPI api)
        {
            // A second Start in the same process returns here, so methods are never patched twice.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            Type me = typeof(LHTickPerfSystem);

            // Missing methods and failing patches are logged and skipped, so one absent target
            // leaves the other patches in place.
            void TryPatch(MethodBase m, string what, string pre = null, string post = null, string tr = null)
            {
                if (m == null)
                {
                    api.Logger.Warning("[cyridex] tickperf: {0} — метод не найден, правка выключена", what);
                    return;
                }
                try
                {
                    harmony.Patch(m,
                        pre == null ? null : new HarmonyMethod(me, pre),
                        post == null ? null : new HarmonyMethod(me, post),
                        tr == null ? null : new HarmonyMethod(me, tr),
                        null);
                }
                catch (Exception e)
                {
                    api.Logger.Warning("[cyridex] tickperf: {0} — патч не встал: {1}", what, e.Message);
                }
            }

            // Both smelt call sites use the same transpiler; the counter type is patched only if
            // it is loaded.
            TryPatch(AccessTools.DeclaredMethod(typeof(BlockEntityFirepit), "canSmeltInput"), "smelt (костёр)", null, null, "CanSmeltTranspiler");
            Type counter = AccessTools.TypeByName("BlushAndBins.Features.ChefsCounter.BlockEntityChefsCounter");
            if (counter != null)
                TryPatch(AccessTools.DeclaredMethod(counter, "CanSmeltInput"), "smelt (кухонная стойка)", null, null, "CanSmeltTranspiler");

            // Only the overload taking an IPlayer is patched.
            TryPatch(AccessTools.DeclaredMethod(typeof(BlockEntityBarrel), "FindMatchingRecipe", new[] { typeof(IPlayer) }), "barrel", "BarrelPrefix", "BarrelPostfix");

            Type bowl = AccessTools.TypeByName("ACulinaryArtillery.BlockEntityMixingBowl");
            if (bowl != null)
            {
                // Without the MixSpeed getter, BowlPrefix could not tell whether the bowl is idle,
                // so the bowl is left unpatched.
                bowlSpeed = AccessTools.PropertyGetter(bowl, "MixSpeed");
                if (bowlSpeed != null)
                    TryPatch(AccessTools.DeclaredMethod(bowl, "Every100ms", new[] { typeof(float) }), "mixidle", "BowlPrefix");
            }

            Type immobilized = AccessTools.TypeByName("Bola.BehaviorImmobilized");
            if (immobilized != null)
            {
                bolaGet = AccessTools.PropertyGetter(immobilized, "Bolaed");
                MethodInfo bolaSet = AccessTools.PropertySetter(immobilized, "Bolaed");
                // Setter and tick are patched only as a pair, because ticks may be skipped only
                // while the setter prefix can wake the behavior.
                if (bolaGet != null && bolaSet != null)
                {
                    TryPatch(bolaSet, "bola (признак)", "BolaSetPrefix");
                    TryPatch(AccessTools.DeclaredMethod(immobilized, "OnGameTick", new[] { typeof(float) }), "bola", "BolaTickPrefix", "BolaTickPostfix");
                    // Returning here skips the warning below, which covers a missing getter or
                    // setter.
                    return;
                }
                api.Logger.Warning("[cyridex] tickperf: bola — код мода другой, правка выключена");
            }
        }

        public override void Dispose()
        {
            if (harmony != null)
            {
                // Removes this id's patches and clears the instance so a later Start patches
                // again.
                harmony.UnpatchAll(HarmonyId);
                harmony = null;
            }
        }

        // Вход, выход и слоты поставщика в одном буфере на поток.
        private static ItemStack[] Gather(ISlotProvider p, ItemStack input, ItemStack output)
        {
            // Layout is input at 0, output at 1, then each provider slot. A provider with 4 slots
            // gives n = 6, with its slots at indices 2 to 5; a null Slots array leaves just the
            // two.
            ItemSlot[] slots = p != null ? p.Slots : null;
            int n = (slots != null ? slots.Length : 0) + 2;
            ItemStack[] st = tmpStacks;
            // Reallocated only when the size changes, so a thread alternating between providers of
            // different slot counts allocates on each switch.
            if (st == null || st.Length != n) st = tmpStacks = new ItemStack[n];
            st[0] = input;
            st[1] = output;
            for (int i = 2; i < n; i++) st[i] = slots[i - 2]?.Itemstack;
            return st;
        }

        /// <summary>
        /// Stands in for CollectibleObject.CanSmelt at patched call sites, receiving the original
        /// receiver as col. A cached answer is reused only for the same provider and collectible,
        /// when it is under 2000 ms old and every gathered stack is the same object with the same
        /// size and equal contents. For example, an entry stored at 10000 ms hits at 11500 and is
        /// recomputed at 12000.
        /// </summary>
        public static bool CanSmeltCached(CollectibleObject col, IWorldAccessor world, ISlotProvider provider, ItemStack input, ItemStack output)
        {
            // With the switch off or world or provider missing, this behaves as the original call.
            if (!Smelt || provider == null || world == null) return col.CanSmelt(world, provider, input, output);
            try
            {
                ItemStack[] st = Gather(provider, input, output);
                long now = Environment.TickCount64;
                SmeltEntry entry;
                if (smeltCache.TryGetValue(provider, out entry) && entry.Col == col && now - entry.Ms < 2000L && entry.S.Same(world, st))
                {
                    SmeltHits++;
                    return entry.Result;
                }
                bool result = col.CanSmelt(world, provider, input, output);
                // Snap.Of copies the shared buffer, so the entry stays valid after the next Gather
                // overwrites it.
                smeltCache.AddOrUpdate(provider, new SmeltEntry { Col = col, S = Snap.Of(st), Result = result, Ms = now });
                SmeltMiss++;
                return result;
            }
            catch
            {
                // Errors in the caching path fall back to the plain call.
                return col.CanSmelt(world, provider, input, output);
            }
        }

        /// <summary>
        /// Rewrites each call or callvirt to a CanSmelt taking (IWorldAccessor, ISlotProvider,
        /// ItemStack, ItemStack) into a static call to CanSmeltCached. The stack already holds the
        /// receiver and four arguments, which match the static method's five parameters, so no
        /// other instruction needs to change.
        /// </summary>
        public static IEnumerable<CodeInstruction> CanSmeltTranspiler(IEnumerable<CodeInstruction> instr)
        {
            MethodInfo target = AccessTools.Method(typeof(CollectibleObject), "CanSmelt", new[] { typeof(IWorldAccessor), typeof(ISlotProvider), typeof(ItemStack), typeof(ItemStack) });
            MethodInfo repl = AccessTools.Method(typeof(LHTickPerfSystem), "CanSmeltCached");
            foreach (CodeInstruction ci in instr)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && ci.operand is MethodInfo mi && mi.Name == "CanSmelt"
                    && mi.GetParameters().Select(p => p.ParameterType).SequenceEqual(target.GetParameters().Select(p => p.ParameterType)))
                {
                    // Labels and exception blocks move to the new instruction, so branches and try
                    // regions still point at it.
                    yield return new CodeInstruction(OpCodes.Call, repl) { labels = ci.labels, blocks = ci.blocks };
                    continue;
                }
                yield return ci;
            }
        }

        /// <summary>
        /// Barrel snapshots cover only inventory slots 0 and 1.
        /// </summary>
        private static ItemStack[] BarrelStacks(BlockEntityBarrel be)
        {
            return new[] { be.Inventory[0].Itemstack, be.Inventory[1].Itemstack };
        }

        /// <summary>
        /// Skips the recipe scan when no player triggered it, no recipe is current, and slots 0 and
        /// 1 are unchanged since a scan that found nothing. __state tells the postfix whether the
        /// original ran under these conditions, so its outcome should be recorded.
        /// </summary>
        public static bool BarrelPrefix(BlockEntityBarrel __instance, IPlayer byPlayer, out bool __state)
        {
            __state = false;
            try
            {
                if (!Barrel || byPlayer != null || __instance.CurrentRecipe != null || __instance.Api == null) return true;
                __state = true;
                Snap snap;
                if (barrelNoMatch.TryGetValue(__instance, out snap) && snap.Same(__instance.Api.World, BarrelStacks(__instance)))
                {
                    // Harmony still runs the postfix after a skipped original; clearing __state
                    // keeps the postfix from touching the snapshot.
                    __state = false;
                    BarrelSkipped++;
                    return false;
                }
                BarrelScans++;
                return true;
            }
            catch
            {
                __state = false;
                return true;
            }
        }

        /// <summary>
        /// A scan that found nothing stores a snapshot of the slots; one that found a recipe drops
        /// it, so the next call without a player scans again.
        /// </summary>
        public static void BarrelPostfix(BlockEntityBarrel __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                if (__instance.CurrentRecipe == null) barrelNoMatch.AddOrUpdate(__instance, Snap.Of(BarrelStacks(__instance)));
                else barrelNoMatch.Remove(__instance);
            }
            catch { }
        }

        /// <summary>
        /// On the server, skips the bowl's update while MixSpeed is zero or below. Client ticks, a
        /// missing api and reflection errors all let the original run.
        /// </summary>
        public static bool BowlPrefix(BlockEntity __instance)
        {
            if (!MixIdle || __instance.Api == null || __instance.Api.Side != EnumAppSide.Server) return true;
            try
            {
                if ((float)bowlSpeed.Invoke(__instance, null) > 0f) return true;
                MixSkipped++;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Marks the behavior active whenever the flag is set above zero, waking a skipped behavior
        /// on its next tick. Values of zero or below change nothing here; the tick postfix clears
        /// Active instead.
        /// </summary>
        public static void BolaSetPrefix(object __instance, int value)
        {
            BolaState state = bola.GetValue(__instance, _ => new BolaState());
            if (value > 0) state.Active = true;
        }

        /// <summary>
        /// Skips a server tick only after one full tick has been observed and the flag read after
        /// it was not positive. For example, the first tick runs and the postfix reads 0, leaving
        /// Seen set and Active cleared; later ticks are skipped until the setter receives a
        /// positive value.
        /// </summary>
        public static bool BolaTickPrefix(EntityBehavior __instance, out bool __state)
        {
            __state = false;
            if (!Bola || __instance.entity?.World?.Side != EnumAppSide.Server) return true;
            BolaState state = bola.GetValue(__instance, _ => new BolaState());
            if (state.Seen && !state.Active)
            {
                // __state stays false, so the postfix leaves the state untouched.
                BolaSkipped++;
                return false;
            }
            __state = true;
            return true;
        }

        public static void BolaTickPostfix(EntityBehavior __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                BolaState state = bola.GetValue(__instance, _ => new BolaState());
                state.Seen = true;
                // Active mirrors the flag after each tick, so a tick that clears the flag lets
                // later ticks be skipped.
                state.Active = (int)bolaGet.Invoke(__instance, null) > 0;
            }
            catch { }
        }

        /// <summary>
        /// Zeroes every counter shown by Report; the switches keep their values.
        /// </summary>
        public static void ResetCounters()
        {
            SmeltHits = SmeltMiss = BarrelSkipped = BarrelScans = MixSkipped = BolaSkipped = 0L;
        }

        public static string Report()
        {
            return $"Сервер (15.11): готовка — ответ из памяти {SmeltHits}, пересчёт {SmeltMiss}; бочки — перебор пропущен {BarrelSkipped}, сделан {BarrelScans}; "
                + $"чаши без вращения — тиков пропущено {MixSkipped}; Bola — проверок пропущено {BolaSkipped}. Вкл: smelt {(Smelt ? "да" : "нет")}, barrel {(Barrel ? "да" : "нет")}, mixidle {(MixIdle ? "да" : "нет")}, bola {(Bola ? "да" : "нет")}";
        }

        // Снимок стаков: те же ссылки, те же размеры, равное содержимое.
        private sealed class Snap
        {
            public ItemStack[] Refs;
            public ItemStack[] Copies;
            public int[] Sizes;

            /// <summary>
            /// Refs keeps the exact stack objects, Copies their cloned contents and Sizes their
            /// counts; null slots leave Copies and Sizes at their defaults.
            /// </summary>
            public static Snap Of(ItemStack[] st)
            {
                Snap snap = new Snap { Refs = (ItemStack[])st.Clone(), Copies = new ItemStack[st.Length], Sizes = new int[st.Length] };
                for (int i = 0; i < st.Length; i++)
                {
                    if (st[i] != null)
                    {
                        snap.Copies[i] = st[i].Clone();
                        snap.Sizes[i] = st[i].StackSize;
                    }
                }
                return snap;
            }

            /// <summary>
            /// Any replaced or emptied slot, size change, or content difference under Equals with
            /// Ignored fails the match. Because Copies are clones, changes made in place on a live
            /// stack still show up.
            /// </summary>
            public bool Same(IWorldAccessor w, ItemStack[] st)
            {
                if (st.Length != Refs.Length) return false;
                for (int i = 0; i < st.Length; i++)
                {
                    ItemStack s = st[i];
                    if (s != Refs[i]) return false;
                    if (s != null && (s.StackSize != Sizes[i] || !s.Equals(w, Copies[i], Ignored))) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Cached smelt answer, with the collectible it was computed for and the
        /// Environment.TickCount64 time in milliseconds when it was stored.
        /// </summary>
        private sealed class SmeltEntry
        {
            public CollectibleObject Col;
            public Snap S;
            public bool Result;
            public long Ms;
        }

        /// <summary>
        /// Seen means at least one tick ran and was observed; Active means the flag was positive at
        /// the last read or has been set positive since.
        /// </summary>
        private sealed class BolaState
        {
            public bool Seen;
            public bool Active;
        }
    }

    // Замер: время тика и листенеров по владельцам, отчёт раз в секунду.
    public static class LHTickProbe
    {
        private const string HarmonyId = "cyridex.tickprobe";
        private const int Top = 10;
        private static Harmony harmony;
        private static ICoreAPI api;
        /// <summary>
        /// Checked by the postfixes, so switching off stops accumulation even before the patches
        /// come off.
        /// </summary>
        private static volatile bool on;
        /// <summary>
        /// Message from the last failed Enable; a successful Enable sets it back to null.
        /// </summary>
        private static string broken;
        private static double listenerMs;
        private static double tickMs;
        private static long tickCalls;
        private static long listenerCalls;
        /// <summary>
        /// Stopwatch timestamp at which the current one-second window began.
        /// </summary>
        private static long windowStart;

        /// <summary>
        /// Guards byOwner and all window totals; both postfixes, ResetWindow and Report work under
        /// it.
        /// </summary>
        private static readonly object lk = new object();
        private static readonly Dictionary<string, Stat> byOwner = new Dictionary<string, Stat>(StringComparer.Ordinal);
        /// <summary>
        /// Per listener type, the instance fields of delegate type that Compute searches.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> handlerFields = new ConcurrentDictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Owner names computed once per listener object.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string> names = new ConditionalWeakTable<object, string>();

        public static bool On { get { return on; } }
        public static string Broken { get { return broken; } }

        public static void Hook(ICoreAPI logApi)
        {
            api = logApi;
        }

        public static void SetOn(bool value)
        {
            if (value) Enable();
            else Disable();
        }

        private static void Enable()
        {
            // Already patched, so only resume accumulation.
            if (harmony != null)
            {
                on = true;
                return;
            }
            // Hook must run first; without an api nothing is patched and the reason is kept in
            // Broken.
            if (api == null)
            {
                broken = "нет api";
                return;
            }
            Harmony patcher = null;
            try
            {
                patcher = new Harmony(HarmonyId);
                HarmonyMethod listenerPre = new HarmonyMethod(typeof(LHTickProbe), "ListenerPrefix");
                HarmonyMethod listenerPost = new HarmonyMethod(typeof(LHTickProbe), "ListenerPostfix");
                int patched = 0;
                // Each listener type is optional, but at least one must be patched or the whole
                // probe is abandoned.
                foreach (string typeName in new[] { "Vintagestory.Common.GameTickListener", "Vintagestory.Common.GameTickListenerBlock" })
                {
                    Type t = AccessTools.TypeByName(typeName);
                    MethodInfo m = t == null ? null : AccessTools.Method(t, "OnTriggered");
                    if (m == null) continue;
                    try
                    {
                        patcher.Patch(m, listenerPre, listenerPost, null, null);
                        patched++;
                    }
                    catch (Exception e)
                    {
                        api.Logger.Warning("[cyridex tickprobe] {0}.OnTriggered не пропатчен: {1}", typeName, e.Message);
                    }
                }
                if (patched == 0) throw new InvalidOperationException("нет GameTickListener.OnTriggered");

                Type events = AccessTools.TypeByName("Vintagestory.Common.EventManager");
                // Every overload named TriggerGameTick declared on EventManager gets the tick
                // prefix and postfix.
                MethodBase[] ticks = events != null
                    ? events.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(m => m.Name == "TriggerGameTick").Cast<MethodBase>().ToArray()
                    : new MethodBase[0];
                if (ticks.Length == 0) throw new InvalidOperationException("нет EventManager.TriggerGameTick");

                HarmonyMethod tickPre = new HarmonyMethod(typeof(LHTickProbe), "TickPrefix");
                HarmonyMethod tickPost = new HarmonyMethod(typeof(LHTickProbe), "TickPostfix");
                foreach (MethodBase m in ticks) patcher.Patch(m, tickPre, tickPost, null, null);

                // Stored only after all patches succeed, so a failure leaves harmony null and
                // Enable can be tried again.
                harmony = patcher;
                broken = null;
                ResetWindow();
                on = true;
                api.Logger.Notification("[cyridex tickprobe] включён: топ-10 листенеров по времени тика раз в секунду");
            }
            catch (Exception e)
            {
                on = false;
                broken = e.Message;
                // Undoes any listener patches applied before the failure.
                try { patcher?.UnpatchAll(HarmonyId); } catch { }
                harmony = null;
                try { api.Logger.Warning("[cyridex tickprobe] не встал: {0}", e.Message); } catch { }
            }
        }

        private static void Disable()
        {
            // The off message is logged only if the probe was running.
            bool wasOn = on;
            on = false;
            if (harmony != null)
            {
                try
                {
                    harmony.UnpatchAll(HarmonyId);
                }
                catch (Exception e)
                {
                    try { api?.Logger.Warning("[cyridex tickprobe] снятие патчей: {0}", e.Message); } catch { }
                }
            }
            harmony = null;
            ResetWindow();
            if (wasOn)
            {
                try { api?.Logger.Notification("[cyridex tickprobe] выключен"); } catch { }
            }
        }

        private static void ResetWindow()
        {
            lock (lk)
            {
                byOwner.Clear();
                listenerMs = tickMs = 0d;
                tickCalls = listenerCalls = 0L;
                windowStart = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Converts a timestamp difference to milliseconds; at a Frequency of 10,000,000, a
        /// difference of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double Ms(long since)
        {
            return (Stopwatch.GetTimestamp() - since) * 1000d / Stopwatch.Frequency;
        }

        public static void ListenerPrefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        public static void ListenerPostfix(object __instance, long __state)
        {
            // A zero state or the off switch drops the sample.
            if (!on || __instance == null || __state == 0L) return;
            try
            {
                double ms = Ms(__state);
                // The name is resolved outside the lock because the first lookup for a listener
                // reflects over its fields.
                string owner = Name(__instance);
                lock (lk)
                {
                    Stat stat;
                    if (!byOwner.TryGetValue(owner, out stat)) byOwner[owner] = stat = new Stat();
                    stat.Ms += ms;
                    stat.Calls++;
                    listenerMs += ms;
                    listenerCalls++;
                }
            }
            catch { }
        }

        private static string Name(object listener)
        {
            string cached;
            if (names.TryGetValue(listener, out cached)) return cached;
            string name;
            try
            {
                name = Compute(listener);
            }
            catch (Exception)
            {
                name = listener.GetType().Name;
            }
            // Add throws if another thread stored this listener first; the error is ignored and
            // this thread's name is returned.
            try { names.Add(listener, name); } catch (Exception) { }
            return name;
        }

        // Владелец — тип, которому принадлежит первый делегат в полях листенера.
        private static string Compute(object listener)
        {
            // Takes the first non-null delegate field in the order GetFields returns. An instance
            // handler names its target's type; a static handler has no target, so its declaring
            // type plus the method name is used.
            FieldInfo[] fields = handlerFields.GetOrAdd(listener.GetType(),
                t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(x => typeof(Delegate).IsAssignableFrom(x.FieldType)).ToArray());
            foreach (FieldInfo f in fields)
            {
                Delegate handler = f.GetValue(listener) as Delegate;
                if (handler == null) continue;
                Type targetType = handler.Target?.GetType();
                if (targetType == null) return Outer(handler.Method.DeclaringType)?.ToString() + "." + handler.Method.Name;
                return Outer(targetType).ToString();
            }
            return listener.GetType().Name;
        }

        /// <summary>
        /// Climbs from nested types whose names start with '&lt;' to the first enclosing type whose
        /// name does not, so such types report the type that contains them.
        /// </summary>
        private static Type Outer(Type t)
        {
            while (t != null && t.IsNested && t.Name.StartsWith("<", StringComparison.Ordinal)) t = t.DeclaringType;
            return t;
        }

        public static void TickPrefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        public static void TickPostfix(long __state)
        {
            if (!on || __state == 0L) return;
            try
            {
                double ms = Ms(__state);
                string report = null;
                lock (lk)
                {
                    tickMs += ms;
                    tickCalls++;
                    long now = Stopwatch.GetTimestamp();
                    // Under one second since the window began, only the totals grow; returning
                    // inside the lock releases it.
                    if (now - windowStart < Stopwatch.Frequency) return;
                    report = Report(now);
                }
                // The report is logged after the lock is released.
                if (report != null) api?.Logger.Notification("{0}", report);
            }
            catch { }
        }

        /// <summary>
        /// Called with lk held. Builds the summary, then clears the totals and starts the next
        /// window at now. Percentages are taken against total tick time: with tickMs 50 and
        /// listenerMs 20 the header shows 40%, and zero tick time shows 0%.
        /// </summary>
        private static string Report(long now)
        {
            double windowSec = (now - windowStart) / (double)Stopwatch.Frequency;
            // Only the 10 owners with the largest summed time are listed; the others are discarded
            // along with the window.
            List<KeyValuePair<string, Stat>> top = byOwner.OrderByDescending(kv => kv.Value.Ms).Take(Top).ToList();
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("[cyridex tickprobe] окно {0:0.0} с: тиков {1}, в них {2:0.0} мс; листенеров вызвано {3}, их время {4:0.0} мс ({5:0}% тика). Топ по сумме:",
                windowSec, tickCalls, tickMs, listenerCalls, listenerMs, tickMs > 0d ? 100d * listenerMs / tickMs : 0d);
            for (int i = 0; i < top.Count; i++)
            {
                sb.AppendFormat("\n  {0,2}. {1,9:0.00} мс {2,5:0.0}% тика  вызовов {3,-6} {4}",
                    i + 1, top[i].Value.Ms, tickMs > 0d ? 100d * top[i].Value.Ms / tickMs : 0d, top[i].Value.Calls, top[i].Key);
            }
            if (top.Count == 0) sb.Append("\n  листенеры не вызывались");
            byOwner.Clear();
            listenerMs = tickMs = 0d;
            tickCalls = listenerCalls = 0L;
            windowStart = now;
            return sb.ToString().Replace("{", "(").Replace("}", ")");
        }

        private sealed class Stat
        {
            public double Ms;
            public long Calls;
        }
    }

    /// <summary>
    /// Client-only host for the probe.
    /// </summary>
    public class LHTickProbeSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide side) { return PerfGate.Load(side) && side == EnumAppSide.Client; }
        public override double ExecuteOrder() { return 0.055; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Only stores the api; patching waits for LHTickProbe.SetOn(true).
            LHTickProbe.Hook(api);
        }

        public override void Dispose()
        {
            // Turns the probe off, removing its patches when the mod unloads.
            LHTickProbe.SetOn(false);
        }
    }
}
