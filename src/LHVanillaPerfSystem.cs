/*
 * Patches base-game methods through Harmony once at mod start. Each optimization is governed by a
 * static volatile switch that its patch reads on every call, and Report shows counters that
 * ResetCounters zeroes. On the server, a prefix on the bush growth Update arms thread-static
 * state, the MarkDirty prefix swallows that block entity's calls, and a finalizer sends one
 * MarkDirty at the end, with a redraw only if the growth, wild or health state changed. On the
 * client, plain container OnTick registrations are skipped, renderer removal runs through a
 * compiled delegate, and AnimationManager's Any calls are rewritten to a dictionary-aware helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace CyriDex
{
    // Общие (клиент+сервер) правки ванильного кода, каждая под своим переключателем.
    // Если нужный метод не найден или патч не встал, правка остаётся выключенной и ваниль идёт как было.
    public class LHVanillaPerfSystem : ModSystem
    {
        /// <summary>
        /// Used both to patch and, in Dispose, to unpatch only the patches made under this ID.
        /// </summary>
        private const string HarmonyId = "cyridex.vanillaperf";
        /// <summary>
        /// Static and process-wide: Start patches only while this is null, so a second Start on the
        /// other side does not patch the same methods twice.
        /// </summary>
        static Harmony harmony;
        static ICoreAPI anyApi;

        /// <summary>
        /// Turning a switch off does not unpatch anything; the prefix returns true on its next call
        /// and the vanilla method runs.
        /// </summary>
        public static volatile bool Bush = true;      // кусты: MarkDirty → одна отправка состояния за проход
        public static volatile bool CTick = true;     // контейнеры на клиенте: пустой тик контейнера не заводится
        public static volatile bool Unreg = true;     // снятие рендерера одним проходом по списку стадии

        /// <summary>
        /// Statistics that Report formats and ResetCounters zeroes.
        /// </summary>
        public static long BushCoalesced, BushRedrawKept, BushRedrawDropped;
        public static long CTickSkipped, UnregCalls;

        /// <summary>
        /// Thread-static, so only MarkDirty calls made on the thread running the bush Update are
        /// intercepted; non-null means a coalescing pass is open, which also stops a nested pass
        /// from starting.
        /// </summary>
        [ThreadStatic] static BlockEntity coalesceBe;
        /// <summary>
        /// Set when a MarkDirty was swallowed during the pass; wantRedraw collects the redraw flags
        /// of all swallowed calls with OR.
        /// </summary>
        [ThreadStatic] static bool wantDirty;
        [ThreadStatic] static bool wantRedraw;

        static readonly MethodInfo ContainerOnTick =
            AccessTools.DeclaredMethod(typeof(BlockEntityContainer), "OnTick", new[] { typeof(float) });
        /// <summary>
        /// Reads a container's inventory by reflection; if the field is not found, the
        /// null-conditional read in RegisterTickPrefix falls back to vanilla.
        /// </summary>
        static readonly FieldInfo fContainer =
            AccessTools.Field(typeof(BlockEntityContainer), "container");
        /// <summary>
        /// Caches per concrete block entity type whether its OnTick is the one declared by
        /// BlockEntityContainer; access is under a lock.
        /// </summary>
        static readonly Dictionary<Type, bool> noopType = new Dictionary<Type, bool>();

        public override bool ShouldLoad(EnumAppSide side)
        {
            return PerfGate.Load(side);
        }

        public override double ExecuteOrder()
        {
            // In the Vintage Story API a lower ExecuteOrder runs earlier, so this system starts
            // before most others.
            return 0.05;
        }

        public override void Start(ICoreAPI api)
        {
            anyApi = api;
            // When the client and server run in one process, Start runs twice; only the first call
            // installs patches.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            var me = typeof(LHVanillaPerfSystem);

            // Resolves patch method names on this class and passes them to Harmony in the order
            // prefix, postfix, transpiler, finalizer; a missing target or a failed patch only logs
            // a warning, and that method stays vanilla.
            void Patch(MethodBase m, string pre = null, string post = null, string fin = null, string tr = null)
            {
                if (m == null)
                {
                    api.Logger.Warning("[cyridex] vanillaperf: метод не найден ({0}{1}{2}) — правка выключена", pre, post, tr);
                    return;
                }
                try
                {
                    harmony.Patch(m,
                        pre == null ? null : new HarmonyMethod(me, pre),
                        post == null ? null : new HarmonyMethod(me, post),
                        tr == null ? null : new HarmonyMethod(me, tr),
                        fin == null ? null : new HarmonyMethod(me, fin));
                }
                catch (Exception e)
                {
                    api.Logger.Warning("[cyridex] vanillaperf: патч {0} не встал: {1}", m.Name, e.Message);
                }
            }

            // A finalizer is used instead of a postfix so that, even if Update throws, the pass is
            // closed and one MarkDirty still goes out.
            Patch(AccessTools.DeclaredMethod(typeof(BlockEntityFastForwardGrowth), "Update", new[] { typeof(float) }),
                "BushUpdatePrefix", null, "BushUpdateFinalizer");
            // The patch sits on the base BlockEntity and sees every block entity's MarkDirty; the
            // prefix filters by coalesceBe.
            Patch(AccessTools.DeclaredMethod(typeof(BlockEntity), "MarkDirty", new[] { typeof(bool), typeof(IPlayer) }),
                "MarkDirtyPrefix");
            // Patching the base method covers every container subclass that registers its tick
            // through it.
            Patch(AccessTools.DeclaredMethod(typeof(BlockEntity), "RegisterGameTickListener",
                new[] { typeof(Action<float>), typeof(int), typeof(int) }), "RegisterTickPrefix");

            // Resolved by name; on a dedicated server it can be null, BuildUnreg then returns null
            // and no unregister patch is attempted.
            var cem = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
            unregFast = BuildUnreg(cem);
            // UnregisterRenderer is only patched if the delegate compiled, since the prefix has
            // nothing to run without it.
            if (unregFast != null)
            {
                Patch(AccessTools.DeclaredMethod(cem, "UnregisterRenderer", new[] { typeof(IRenderer), typeof(EnumRenderStage) }),
                    "UnregisterPrefix");
            }

            foreach (var name in new[] { "OnClientFrame", "OnServerTick" })
            {
                // Each method is patched on its own, so if one is missing the other is still
                // rewritten.
                Patch(AccessTools.DeclaredMethod(typeof(AnimationManager), name, new[] { typeof(float) }), tr: "AnyTranspiler");
            }
        }

        public override void Dispose()
        {
            if (harmony != null)
            {
                // Harmony is also cleared so that a later Start patches again.
                harmony.UnpatchAll(HarmonyId);
                harmony = null;
            }
        }

        // ---- Кусты: на сервере все вызовы MarkDirty за один Update сводятся в один.
        /// <summary>
        /// Запоминает видимое состояние куста (стадия роста, дикое состояние, здоровье)
        /// и включает перехват MarkDirty для этого блока на время Update.
        /// </summary>
        public static void BushUpdatePrefix(BlockEntityFastForwardGrowth __instance, out (bool c, int g, int wild, int hs) __state)
        {
            // The default tuple has c false, which tells the finalizer that no pass was armed.
            __state = default;
            try
            {
                // Skipped when the switch is off, on the client, or when a pass is already open on
                // this thread, in which case the outer pass keeps control.
                if (!Bush || __instance.Api?.Side != EnumAppSide.Server || coalesceBe != null) return;
                var be = __instance.GetBehavior<BEBehaviorFruitingBush>();
                if (be?.BState == null) return;
                // The snapshot encodes a missing wild state as -1 so the finalizer can compare all
                // three values as ints.
                __state = (true, (int)be.BState.Growthstate,
                    be.BState.WildBushState.HasValue ? (int)be.BState.WildBushState.Value : -1,
                    (int)be.GetHealthState());
                // The pass is armed only after the snapshot succeeded; the catch below disarms it
                // on any error.
                coalesceBe = __instance;
                wantDirty = false;
                wantRedraw = false;
            }
            catch { coalesceBe = null; __state = default; }
        }

        /// <summary>
        /// Делает одну отправку состояния; перерисовка остаётся, только если видимое
        /// состояние за проход изменилось.
        /// </summary>
        public static Exception BushUpdateFinalizer(BlockEntityFastForwardGrowth __instance, Exception __exception,
            (bool c, int g, int wild, int hs) __state)
        {
            // Nothing was armed, so any exception from Update passes through untouched.
            if (!__state.c) return __exception;
            // Cleared before the final MarkDirty so that call goes through MarkDirtyPrefix to
            // vanilla instead of being swallowed again.
            coalesceBe = null;
            try
            {
                // If Update never called MarkDirty, nothing is sent.
                if (!wantDirty) return __exception;
                var kept = false;
                if (wantRedraw)
                {
                    var be = __instance.GetBehavior<BEBehaviorFruitingBush>();
                    // The redraw is kept if the behavior or state is gone or any snapshot value
                    // differs. For example, growth stage 1 becoming 2 gives MarkDirty(true), while
                    // equal values give MarkDirty(false), which still sends state.
                    kept = be?.BState == null || (int)be.BState.Growthstate != __state.g
                        || (be.BState.WildBushState.HasValue ? (int)be.BState.WildBushState.Value : -1) != __state.wild
                        || (int)be.GetHealthState() != __state.hs;
                    if (kept) BushRedrawKept++; else BushRedrawDropped++;
                }
                // This single call replaces every MarkDirty swallowed during Update.
                __instance.MarkDirty(kept);
            }
            catch
            {
                // On error it falls back to a full redraw, and errors from that call are ignored.
                try { __instance.MarkDirty(true); } catch { }
            }
            return __exception;
        }

        public static bool MarkDirtyPrefix(BlockEntity __instance, bool redrawOnClient, IPlayer skipPlayer)
        {
            // Only the armed entity is intercepted; calls with a skipPlayer go to vanilla because
            // a merged call would lose the player exclusion.
            if (coalesceBe == null || __instance != coalesceBe || skipPlayer != null) return true;
            wantDirty = true;
            wantRedraw |= redrawOnClient;
            BushCoalesced++;
            // Returning false skips the vanilla MarkDirty.
            return false;
        }

        // ---- Контейнеры: на клиенте 10-секундный тик OnTick контейнера не заводится,
        // если он ванильный и инвентарь — InWorldContainer или ConstantPerishRateContainer
        // без своего OnTick.
        /// <summary>
        /// Пропускает регистрацию таймера OnTick для контейнеров на клиенте, чей тик
        /// берётся из BlockEntityContainer без переопределений. Результат по типу кэшируется.
        /// </summary>
        public static bool RegisterTickPrefix(BlockEntity __instance, Action<float> onGameTick, int millisecondInterval, ref long __result)
        {
            try
            {
                // Only a 10000 ms listener on a client-side container, bound to that same
                // instance's method named OnTick, is a candidate; any other registration goes
                // ahead as usual.
                if (!CTick || millisecondInterval != 10000 || !(__instance is BlockEntityContainer)
                    || __instance.Api?.Side != EnumAppSide.Client
                    || onGameTick == null || onGameTick.Target != __instance || onGameTick.Method.Name != "OnTick") return true;
                var ct = __instance.GetType();
                bool noop;
                lock (noopType)
                    if (!noopType.TryGetValue(ct, out noop))
                    {
                        // тип со своим OnTick тикает как в ванили
                        var m = AccessTools.Method(ct, "OnTick", new[] { typeof(float) });
                        // AccessTools.Method also searches base types, so the type counts as no-op
                        // only if the OnTick it finds is declared on BlockEntityContainer itself,
                        // not overridden.
                        noop = m != null && m.DeclaringType == typeof(BlockEntityContainer);
                        noopType[ct] = noop;
                    }
                if (!noop) return true;
                var invRaw = fContainer?.GetValue(__instance);
                if (invRaw == null) return true;
                var st = invRaw.GetType();
                // The type comparison is exact, so subclasses of these two inventory types still
                // tick.
                if (st != typeof(InWorldContainer) && st != typeof(ConstantPerishRateContainer)) return true;
                // The inventory's OnTick must come from InWorldContainer, so a
                // ConstantPerishRateContainer that declares its own OnTick still ticks.
                if (AccessTools.Method(st, "OnTick", new[] { typeof(float) })?.DeclaringType != typeof(InWorldContainer))
                    return true;
                CTickSkipped++;
                // 0 stands in for the listener id and no timer is created.
                __result = 0;
                return false;
            }
            catch { return true; }
        }

        // ---- Снятие рендерера: список стадии обходится собранным делегатом,
        // первая найденная запись удаляется.
        static Func<object, IRenderer, int, bool> unregFast;
        /// <summary>
        /// Builds, with expression trees, a delegate that casts the event manager, indexes the
        /// renderersByStage array by the stage number and scans that list from index 0. It removes
        /// the first handler whose Renderer field refers to the same object as the given renderer
        /// and returns true, or returns false if none matches. It is compiled once, so calls do no
        /// reflection.
        /// </summary>
        static Func<object, IRenderer, int, bool> BuildUnreg(Type cem)
        {
            try
            {
                var rhT = AccessTools.TypeByName("Vintagestory.Client.NoObf.RenderHandler");
                var fRenderers = AccessTools.Field(cem, "renderersByStage");
                var fRenderer = AccessTools.Field(rhT, "Renderer");
                // Any missing type or field yields null, and UnregisterRenderer is then not
                // patched.
                if (cem == null || rhT == null || fRenderers == null || fRenderer == null) return null;
                var listT = typeof(List<>).MakeGenericType(rhT);
                var oP = Expression.Parameter(typeof(object), "o");
                var hP = Expression.Parameter(typeof(IRenderer), "h");
                var sP = Expression.Parameter(typeof(int), "st");
                var list = Expression.Variable(listT, "list");
                var idx = Expression.Variable(typeof(int), "i");
                var rh = Expression.Variable(rhT, "rh");
                var brk = Expression.Label(typeof(bool), "brk");
                var body = Expression.Block(new[] { list, idx, rh },
                    Expression.Assign(list, Expression.ArrayIndex(
                        Expression.Field(Expression.Convert(oP, cem), fRenderers), sP)),
                    Expression.Assign(idx, Expression.Constant(0)),
                    Expression.Loop(
                        Expression.IfThenElse(Expression.LessThan(idx, Expression.Property(list, "Count")),
                            Expression.Block(
                                Expression.Assign(rh, Expression.Property(list, "Item", idx)),
                                Expression.IfThen(
                                    Expression.AndAlso(Expression.NotEqual(rh, Expression.Constant(null, rhT)),
                                        Expression.ReferenceEqual(Expression.Field(rh, fRenderer), hP)),
                                    Expression.Block(
                                        Expression.Call(list, listT.GetMethod("RemoveAt"), idx),
                                        Expression.Return(brk, Expression.Constant(true)))),
                                Expression.PostIncrementAssign(idx)),
                            Expression.Return(brk, Expression.Constant(false))),
                        brk));
                return Expression.Lambda<Func<object, IRenderer, int, bool>>(body, oP, hP, sP).Compile();
            }
            catch { return null; }
        }
        /// <summary>
        /// The event manager is typed object because its class is only resolved by name at runtime.
        /// </summary>
        public static bool UnregisterPrefix(object __instance, IRenderer handler, EnumRenderStage stage)
        {
            if (!Unreg || unregFast == null) return true;
            // The delegate's result is not used: when no entry matches, nothing is removed and
            // vanilla is still skipped.
            try { unregFast(__instance, handler, (int)stage); }
            catch { return true; }
            UnregCalls++;
            return false;
        }

        // ---- Анимации: в AnimationManager.OnClientFrame и OnServerTick вызов Enumerable.Any
        // по парам ключ-анимация заменяется на AnyKv.
        /// <summary>
        /// Any без выделения перечислителя через интерфейс, когда источник — Dictionary.
        /// </summary>
        public static bool AnyKv(IEnumerable<KeyValuePair<string, AnimationMetaData>> src,
            Func<KeyValuePair<string, AnimationMetaData>, bool> pred)
        {
            // Iterating the Dictionary directly uses its struct enumerator, so no boxed
            // IEnumerator is allocated; a null predicate goes to Enumerable.Any, which handles it
            // as usual.
            if (src is Dictionary<string, AnimationMetaData> d && pred != null)
            {
                foreach (var kv in d) if (pred(kv)) return true;
                return false;
            }
            return Enumerable.Any(src, pred);
        }

        public static IEnumerable<CodeInstruction> AnyTranspiler(IEnumerable<CodeInstruction> instr)
        {
            // The target is Any(source, predicate) closed over the key-animation pair, so only
            // calls to that exact instantiation are replaced.
            var target = typeof(Enumerable).GetMethods()
                .First(m => m.Name == "Any" && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(KeyValuePair<string, AnimationMetaData>));
            var repl = AccessTools.Method(typeof(LHVanillaPerfSystem), nameof(AnyKv));
            foreach (var c in instr)
            {
                if (c.Calls(target))
                {
                    // AnyKv takes the same arguments and returns bool, so only the call target
                    // changes; copying labels and exception blocks keeps jumps and try regions
                    // that refer to this instruction valid.
                    yield return new CodeInstruction(OpCodes.Call, repl) { labels = c.labels, blocks = c.blocks };
                }
                else
                {
                    yield return c;
                }
            }
        }

        public static void ResetCounters()
        {
            UnregCalls = CTickSkipped = BushRedrawDropped = BushRedrawKept = BushCoalesced = 0;
        }
        public static string Report()
        {
            // The leading newline lets this line be appended to other report text.
            return $"\nВаниль: кусты — MarkDirty сведено {BushCoalesced}, перерисовок оставлено {BushRedrawKept}, убрано {BushRedrawDropped}; "
                + $"таймеров сундуков на клиенте не заведено {CTickSkipped}; снятий рендереров {UnregCalls}. Вкл: bush {(Bush ? "да" : "нет")}, ctick {(CTick ? "да" : "нет")}, unreg {(Unreg ? "да" : "нет")}";
        }
    }
}
