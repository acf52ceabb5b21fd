/*
 * Patches game and third-party methods through Harmony to cut per-frame work. Each change is
 * independent, and a change is logged and left off when its target is missing. A transpiler
 * replaces the one-element string arrays built for IsAnimationActive with a call to a helper that
 * uses a per-thread buffer. Prefixes gate the creative search cache, distant selection boxes and a
 * stamina bar redraw. The search change shares searchPending: the cache prefix sets it when it
 * skips a build, and the mode-change and text-change hooks clear it by building later. Reflection
 * handles are bound in Start before the prefixes that read them are attached.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace CyriDex {
    // Кадровые исправления:
    //   1) IsAnimationActive(new string[]{код}) в EntityAgent.OnGameTick выделял массив на каждый вызов;
    //      вызов лишь проверяет, идёт ли анимация, на это хватает буфера из одного элемента на поток.
    //   2) Творческий инвентарь строит поиск по предметам лишь в творческом режиме; иначе сборка откладывается
    //      до смены режима или ввода в поиск и идёт фоном.
    //   3) EntityBehaviorSelectionBoxes: рамки выбора существ дальше, чем досягает выбор, не считаются.
    //   4) Полоса выносливости Vigor (сторонний мод) перерисовывается только при переменах.
    // Режимы: search (по умолчанию вкл.), selbox (по умолчанию вкл.), vigor (по умолчанию вкл.).
    public class LHFramePerfSystem : ModSystem {
        /// <summary>
        /// Used both to create the Harmony instance and to unpatch only this system's patches in
        /// Dispose.
        /// </summary>
        const string HarmonyId = "cyridex.frameperf";
        /// <summary>
        /// Static, so a second Start call in the same process finds it set and does not patch
        /// twice; Dispose clears it.
        /// </summary>
        static Harmony harmony;

        public static volatile bool Search = true;   // поиск творческого инвентаря: Off — как в чистой игре
        public static volatile bool SelBox = true;   // рамки выбора далёких существ: Off — как в чистой игре
        public static volatile bool Vigor  = true;   // полоса выносливости чужого мода: Off — как в чистой игре

        /// <summary>
        /// Diagnostic counters shown by Report. AnimArrSites counts the sites the last patch run
        /// rewrote, which is why ResetCounters leaves it alone.
        /// </summary>
        public static long AnimArrSites, SearchSkipped, SearchBuiltLater, SelBoxSkipped, VigorSkipped, VigorDone;

        // ——— 1: IsAnimationActive без нового массива на каждый вызов ———
        [ThreadStatic] static string[] one;
        // буфер на поток: вызов лишь проверяет, идёт ли анимация, буфера в один элемент на это хватает
        public static bool Active1(IAnimationManager m, string code) {
            // Allocates the thread's buffer on first use, because a ThreadStatic field starts null
            // on every thread and a field initializer would run for only one of them.
            var a = one ?? (one = new string[1]);
            a[0] = code;
            try {
                return m.IsAnimationActive(a);
            } finally {
                // Clears the slot even when the call throws, so the buffer never keeps the last
                // animation code reachable.
                a[0] = null;
            }
        }
        /// <summary>
        /// Accepts only a call named IsAnimationActive that takes a single string[] and is declared
        /// on IAnimationManager or a type implementing it, so other overloads and unrelated methods
        /// with that name are left alone.
        /// </summary>
        static bool IsActiveCall(CodeInstruction ci) {
            if (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) {
                if (ci.operand is MethodInfo m && m.Name == "IsAnimationActive") {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string[])) return typeof(IAnimationManager).IsAssignableFrom(m.DeclaringType);
                }
            }
            return false;
        }
        /// <summary>
        /// Looks for ldc 1, newarr string, dup, ldc 0, the instructions that load the element, then
        /// stelem.ref followed directly by the IsAnimationActive call. For example, ldc.i4.1;
        /// newarr; dup; ldc.i4.0; ldstr "walk"; stelem.ref; callvirt becomes ldstr "walk"; nop;
        /// call Active1. That leaves the manager and the string on the stack as Active1's two
        /// arguments.
        /// </summary>
        public static IEnumerable<CodeInstruction> AnimArrTranspiler(IEnumerable<CodeInstruction> instr) {
            var code = instr.ToList();
            var act1 = AccessTools.Method(typeof(LHFramePerfSystem), nameof(Active1));
            long sites = 0;
            for (int i = 1; i + 3 < code.Count; i++) {
                if (code[i].opcode != OpCodes.Newarr || !(code[i].operand is Type t) || t != typeof(string)) continue;
                if (!code[i - 1].LoadsConstant(1)) continue;
                if (code[i + 1].opcode != OpCodes.Dup || !code[i + 2].LoadsConstant(0)) continue;
                int store = -1;
                // Scans at most 13 instructions for the store. It gives up at a nested array,
                // another dup, a branch target or an exception block, since rewriting across those
                // could change control flow.
                for (int j = i + 3; j < code.Count - 1 && j < i + 16; j++) {
                    if (code[j].opcode == OpCodes.Newarr || code[j].opcode == OpCodes.Dup || code[j].labels.Count > 0 || code[j].blocks.Count > 0) break;
                    if (code[j].opcode == OpCodes.Stelem_Ref) {
                        if (!IsActiveCall(code[j + 1])) break;
                        store = j;
                        break;
                    }
                }
                // store == i + 3 means no instruction loads the element; such a site is left as it
                // is.
                if (store < 0 || store == i + 3) continue;
                var first = code[i + 3];   // загрузка элемента
                // Jumps that targeted the removed ldc 1 must now land on the element load, which
                // becomes the first instruction of the site.
                for (int k = i - 1; k <= i + 2; k++) {
                    first.labels.AddRange(code[k].labels);   // метки и блоки удаляемых инструкций переносим на загрузку элемента
                    first.blocks.AddRange(code[k].blocks);
                }
                var call = code[store + 1];                // callvirt IsAnimationActive
                code[store + 1] = new CodeInstruction(OpCodes.Call, act1) { labels = call.labels, blocks = call.blocks };
                // The store becomes a nop rather than being removed, so its labels and blocks keep
                // an instruction and the indices found above stay valid until the removal below.
                code[store] = new CodeInstruction(OpCodes.Nop) { labels = code[store].labels, blocks = code[store].blocks };
                code.RemoveRange(i - 1, 4);                // ldc 1, newarr, dup, ldc 0
                sites++;
                // With four instructions gone, this keeps the scan from skipping ahead: after the
                // loop's i++ it resumes right after the element's first load. It never goes below
                // index 1, which code[i - 1] needs.
                i = Math.Max(1, i - 1);
            }
            // Harmony runs the transpiler again whenever it rebuilds the method, so each run sets
            // the count rather than adding to it.
            AnimArrSites = sites;
            return code;
        }

        // творческий инвентарь: поиск отложен, пока игрок не в творческом режиме
        static volatile bool searchPending;
        /// <summary>
        /// SearchCache property of the tab type. It is read to hand back the existing cache when a
        /// build is skipped, and to see whether the current tab still lacks one.
        /// </summary>
        static PropertyInfo fTabCache;
        /// <summary>
        /// creativeInv field of the inventory dialog; the tabs and the current tab are reached from
        /// it by name.
        /// </summary>
        static FieldInfo fInvCreative;
        static AccessTools.FieldRef<object, bool> selDebug;   // EntityBehaviorSelectionBoxes.debug — при отладке рамки считаются как в игре

        /// <summary>
        /// Yields false, not an exception, when any link from the API to the game mode is null.
        /// </summary>
        static bool IsCreative(ICoreClientAPI capi) => capi?.World?.Player?.WorldData?.CurrentGameMode == EnumGameMode.Creative;

        // ——— 2: поиск творческого инвентаря строится лишь в творческом режиме ———
        public static bool SearchPrefix(object __instance, IWorldAccessor world, ref Dictionary<int, string> __result) {
            try {
                if (Search && (world?.Api as ICoreClientAPI)?.World?.Player?.WorldData != null && !IsCreative((ICoreClientAPI)world.Api)) {
                    searchPending = true;                     // построим при переходе в творческий режим или вводе в поиск
                    SearchSkipped++;
                    __result = fTabCache?.GetValue(__instance) as Dictionary<int, string>;
                    return false;
                }
            } catch { }
            return true;
        }
        /// <summary>
        /// Clears searchPending before queuing, so repeated mode or text events do not queue a
        /// second build, and sets it again if the build fails so a later event retries. The build
        /// runs off the main thread through the patched CreateSearchCache, whose prefix lets it
        /// through because both callers have just checked that the mode is creative. If the tabs
        /// are not there yet, nothing is queued and the flag stays set.
        /// </summary>
        static void BuildAll(object dlg, ICoreClientAPI capi) {
            var tabs = Traverse.Create(fInvCreative.GetValue(dlg)).Property("CreativeTabs");
            if (tabs.GetValue() == null) return;
            searchPending = false;
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    tabs.Method("CreateSearchCache", new[] { typeof(IWorldAccessor) }, new object[] { capi.World }).GetValue();
                    SearchBuiltLater++;
                } catch (Exception e) { searchPending = true; capi.Logger.Warning("[cyridex] frameperf: поиск творческого инвентаря не построен: {0}", e.Message); }
            });
        }
        /// <summary>
        /// Runs after the game's own mode-change handling. It builds only when an earlier build was
        /// skipped and the new mode is creative.
        /// </summary>
        public static void ModeChangedPostfix(object __instance, ICoreClientAPI ___capi) {
            try { if (searchPending && IsCreative(___capi)) BuildAll(__instance, ___capi); } catch { }
        }
        /// <summary>
        /// Runs before the game filters by the typed text. The current tab's cache is built
        /// synchronously when missing, so this search already has data, and the other tabs follow
        /// in the background.
        /// </summary>
        public static void TextChangedPrefix(object __instance, ICoreClientAPI ___capi) {
            try {
                if (!searchPending || !IsCreative(___capi)) return;
                var tab = Traverse.Create(fInvCreative.GetValue(__instance)).Property("CurrentTab").GetValue();
                if (tab != null && fTabCache.GetValue(tab) == null) { Traverse.Create(tab).Method("CreateSearchCache", new[] { typeof(IWorldAccessor) }, new object[] { ___capi.World }).GetValue(); SearchBuiltLater++; }
                BuildAll(__instance, ___capi);
            } catch { }
        }

        // ——— 3: рамки выбора далёких существ не считаются ———
        public static bool SelBoxPrefix(EntityBehavior __instance) {
            try {
                if (!SelBox || selDebug(__instance)) return true;
                var e = __instance.entity;
                var capi = e?.Api as ICoreClientAPI;
                if (capi == null) return true;
                var player = capi.World.Player;
                var pe = player?.Entity;
                if (pe == null || player.WorldData == null || player.CurrentEntitySelection?.Entity == e) return true;   // на прицеле — как в игре
                var box = e.SelectionBox;
                // An entity with no selection box is treated as 4 blocks across.
                double size = box == null ? 4 : Math.Max(box.XSize, Math.Max(box.YSize, box.ZSize));
                double reach = player.WorldData.PickingRange + size + 8;   // досягаемость выбора + размер рамки + запас
                double dx = e.Pos.X - pe.Pos.X, dy = e.Pos.Y - pe.Pos.Y, dz = e.Pos.Z - pe.Pos.Z;
                // Compares squared distances to avoid a square root; an entity in another
                // dimension always falls through to the game.
                if (e.Pos.Dimension == pe.Pos.Dimension && dx * dx + dy * dy + dz * dz > reach * reach) { SelBoxSkipped++; return false; }
            } catch { }
            return true;
        }

        // ——— 4: полоса выносливости чужого мода перерисовывается лишь при переменах ———
        static AccessTools.FieldRef<object, bool> vRadial, vExh, vDbg;
        /// <summary>
        /// Field accessors and last-drawn state for the stamina HUD, bound in Start only when every
        /// field exists. vigorInst records which HUD instance the saved values belong to.
        /// </summary>
        static AccessTools.FieldRef<object, object> vBar;
        static AccessTools.FieldRef<object, float> vStam, vMax, vThr;
        static object vigorInst;
        static float lastStam, lastMax, lastThr;
        static bool lastExh, lastDbg;
        static long lastMs;
        /// <summary>
        /// Skips the redraw when the same HUD instance shows the same maximum, exhaustion,
        /// threshold and debug flag, and the stamina is either unchanged or changed less than 33 ms
        /// after the last redraw. Saved values update only on a redraw, so a held-back stamina
        /// change still counts as a change later. At 144 frames per second, steady drain redraws
        /// about every fifth frame.
        /// </summary>
        public static bool VigorPrefix(object __instance) {
            try {
                // Radial mode or a missing bar runs the original and forgets the instance, so the
                // first bar update after that always redraws.
                if (!Vigor || vRadial(__instance) || vBar(__instance) == null) { vigorInst = null; return true; }   // кольцо не трогаем, только полосу
                float stam = vStam(__instance), max = vMax(__instance), thr = vThr(__instance);
                bool exh = vExh(__instance), dbg = vDbg(__instance);
                // Monotonic milliseconds since system start, unaffected by wall-clock changes.
                long ms = Environment.TickCount64;
                if (__instance == vigorInst && max == lastMax && exh == lastExh && dbg == lastDbg && thr == lastThr && (stam == lastStam || ms - lastMs < 33)) { VigorSkipped++; return false; }   // при изменении выносливости — не чаще ≈30 Гц
                vigorInst = __instance; lastStam = stam; lastMax = max; lastThr = thr; lastExh = exh; lastDbg = dbg; lastMs = ms;
                VigorDone++;
                return true;
            } catch { return true; }
        }

        // ——— жизненный цикл ———
        static void Patch(ICoreAPI api, MethodBase m, string what, string pre = null, string post = null, string tr = null) {
            if (m == null) { api.Logger.Warning("[cyridex] frameperf: {0} — метод не найден, правка выключена", what); return; }
            try {
                var me = typeof(LHFramePerfSystem);
                harmony.Patch(m,
                    prefix:     pre  == null ? null : new HarmonyMethod(me, pre),
                    postfix:    post == null ? null : new HarmonyMethod(me, post),
                    transpiler: tr   == null ? null : new HarmonyMethod(me, tr));
            } catch (Exception e) { api.Logger.Warning("[cyridex] frameperf: {0} — патч не встал: {1}", what, e.Message); }
        }

        public static void ResetCounters() {
            SearchSkipped = SearchBuiltLater = SelBoxSkipped = VigorSkipped = VigorDone = 0;
        }

        public static string Report() {
            return $"Кадр (15.11): массивов IsAnimationActive убрано мест {AnimArrSites}; поиск творческого не построен {SearchSkipped}, построен позже {SearchBuiltLater}; " +
                   $"лучей рамок выбора у далёких существ пропущено {SelBoxSkipped}; Vigor — перерисовок полосы пропущено {VigorSkipped}, сделано {VigorDone}. " +
                   $"Вкл: search {(Search ? "да" : "нет")}, selbox {(SelBox ? "да" : "нет")}, vigor {(Vigor ? "да" : "нет")}";
        }

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side);
        public override double ExecuteOrder() => 0.05;   // вместе с остальным промером, под gate

        public override void Start(ICoreAPI api) {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            Patch(api, AccessTools.DeclaredMethod(typeof(EntityAgent), "OnGameTick", new[] { typeof(float) }), "animarr", tr: nameof(AnimArrTranspiler));
            // Harmony runs the transpiler during Patch, so AnimArrSites is already final here;
            // zero means the pattern was not found and this change does nothing.
            if (AnimArrSites == 0) api.Logger.Warning("[cyridex] frameperf: animarr — в EntityAgent.OnGameTick не найдено ни одного IsAnimationActive(new[]{…})");

            // Types are looked up by name, and the search patches go in only when both exist,
            // because the hooks read fields resolved from them.
            var tabT = AccessTools.TypeByName("Vintagestory.Common.CreativeTab");
            var dlgT = AccessTools.TypeByName("Vintagestory.Client.NoObf.GuiDialogInventory");
            if (tabT != null && dlgT != null) {
                fTabCache = AccessTools.Property(tabT, "SearchCache");
                fInvCreative = AccessTools.Field(dlgT, "creativeInv");
                Patch(api, AccessTools.DeclaredMethod(tabT, "CreateSearchCache", new[] { typeof(IWorldAccessor) }), "search", pre: nameof(SearchPrefix));
                Patch(api, AccessTools.DeclaredMethod(dlgT, "OnPlayerModeChanged"), "search (смена режима)", post: nameof(ModeChangedPostfix));
                Patch(api, AccessTools.DeclaredMethod(dlgT, "OnTextChanged", new[] { typeof(string) }), "search (поиск)", pre: nameof(TextChangedPrefix));
            } else api.Logger.Warning("[cyridex] frameperf: search — типы творческого инвентаря не найдены, правка выключена");

            var selT = AccessTools.TypeByName("Vintagestory.GameContent.EntityBehaviorSelectionBoxes");
            // The debug field must exist before the prefix is attached, since SelBoxPrefix reads
            // it on every call.
            if (selT != null && AccessTools.Field(selT, "debug") != null) {
                selDebug = AccessTools.FieldRefAccess<bool>(selT, "debug");
                Patch(api, AccessTools.DeclaredMethod(selT, "OnRenderFrame", new[] { typeof(float), typeof(EnumRenderStage) }), "selbox", pre: nameof(SelBoxPrefix));
            }

            // Nothing is logged when the HUD type is absent. When the type is present but a field
            // or the method differs, the warning names what is missing.
            var hv = AccessTools.TypeByName("Vigor.Hud.HudVigorBar");
            if (hv != null) {
                var need = new[] { "_useRadial", "_staminaStatbar", "_displayedStamina", "_displayedMaxStamina", "_displayedIsExhausted", "_displayedRecoveryThreshold", "_debugHideStaminaBar" }.Where(n => AccessTools.Field(hv, n) == null).ToArray();
                var upd = AccessTools.DeclaredMethod(hv, "UpdateVigorDisplay", Type.EmptyTypes);
                if (need.Length == 0 && upd != null) {
                    vRadial = AccessTools.FieldRefAccess<bool>(hv, "_useRadial");
                    vBar = AccessTools.FieldRefAccess<object>(hv, "_staminaStatbar");
                    vStam = AccessTools.FieldRefAccess<float>(hv, "_displayedStamina");
                    vMax = AccessTools.FieldRefAccess<float>(hv, "_displayedMaxStamina");
                    vExh = AccessTools.FieldRefAccess<bool>(hv, "_displayedIsExhausted");
                    vThr = AccessTools.FieldRefAccess<float>(hv, "_displayedRecoveryThreshold");
                    vDbg = AccessTools.FieldRefAccess<bool>(hv, "_debugHideStaminaBar");
                    Patch(api, upd, "vigor", pre: nameof(VigorPrefix));
                } else api.Logger.Warning("[cyridex] frameperf: vigor — код мода другой ({0}), правка выключена", need.Length != 0 ? "нет " + string.Join(", ", need) : "нет UpdateVigorDisplay");
            }
        }

        public override void Dispose() {
            // Removes only patches made under this id and clears harmony, so a later Start patches
            // again.
            if (harmony != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
            // Drops the saved HUD instance so it is no longer kept reachable and the next HUD
            // redraws on its first update.
            vigorInst = null;
        }
    }
}
