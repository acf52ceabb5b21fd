/*
 * Lets the client skip rebuilding an entity's worn-gear model when a slot change leaves the look
 * the same, and serves gear shape files from a cache while that model is built. After each
 * tessellation of an EntityBehaviorContainer, OnTesselationPostfix stores a hash signature per
 * slot. The slot and inventory change prefixes recompute signatures and cancel the game's handler
 * when none differs. GearEnter and GearExit keep a per-thread depth, so TryGetPrefix caches only
 * Shape.TryGet calls made inside addGearToShape, and each hit is checked against the asset's
 * current byte array. Timing hooks around TesselateShape and the counters feed Report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CyriDex
{
    /// <summary>
    /// Оптимизации пересборки модели одежды на клиенте.
    /// </summary>
    public class LHGearPerfSystem : ModSystem
    {
        const string HarmonyId = "cyridex.gearperf";
        /// <summary>
        /// Set by the first StartClientSide call. While it is non-null, later starts skip patching;
        /// Dispose clears it.
        /// </summary>
        static Harmony? harmony;
        static ICoreClientAPI? capi;

        /// <summary>Пропускать пересборку модели, если вид надетого не изменился.</summary>
        public volatile static bool GearFilter = true;

        /// <summary>Кэш разобранных форм (Shape.TryGet). Форму достают каждый раз при перетесселяции.</summary>
        public volatile static bool ShapeCache = true;

        // Сигнатура того, что реально надето. Сравниваем, поменялось ли для перетесселяции.
        static ConditionalWeakTable<EntityBehaviorContainer, string[]> sigs = new();

        // Что в стеке не трогает то, как выглядит вещь — целостность, условие, хлебная корка, вяление.
        // Всё это растёт само со временем, и при каждом изменении заново пересобиралась модель.
        // renderVariant в этот список не входит: по нему вещь и выбирает, какую модель показывать.
        static readonly HashSet<string> Ignored = MakeIgnored();

        // Поле с внутренним контейнером, чтобы грузить только его.
        static readonly AccessTools.FieldRef<EntityBehaviorContainer, InWorldContainer>? ContainerRef = MakeContainerRef();

        // Какие loadInv выполняет базовая загрузка, а какие переопределены и её обязаны полностью сменить.
        static readonly ConcurrentDictionary<Type, bool> plainLoad = new();

        // Форма (файл) → (байты файла, разобранная форма).
        // Сверяем по массиву данных ассета: моды вычищают дату с расчётом на одну перетесселяцию, а при кэшировании
        // по пути модель бы зависла в старом состоянии. На хите разбор JSON не нужен —
        // глубокая копия дешевле.
        static readonly ConcurrentDictionary<string, (byte[] data, Shape shape)> cache = new();

        // Глубина вложенности addGearToShape в текущем потоке.
        [ThreadStatic] static int inGear;

        /// <summary>Сколько раз пересборка модели одежды пропущена.</summary>
        public static long Skipped, Passed;
        /// <summary>Попадания в кэш форм / разборы JSON.</summary>
        public static long CacheHit, CacheMiss;
        /// <summary>Пересборки модели сущностей: сколько раз и сколько длились (в тиках Stopwatch).</summary>
        public static long TessCount, TessTicks, TessMax;

        /// <summary>
        /// Loads only on the client, and only when PerfGate.Load agrees for that side.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Stored before the early return, so the static reference always belongs to the latest
            // client start.
            capi = api;

            // Harmony patches are process-wide, so a second start in the same process keeps the
            // existing ones instead of patching twice. The ReloadShapes handler below is also
            // added only on the first start.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);

            // Each target is looked up by exact name and parameter types. If a signature differs,
            // TryPatch only logs a warning and that one optimisation stays off.
            var ebc = typeof(EntityBehaviorContainer);
            TryPatch(AccessTools.DeclaredMethod(ebc, "Inventory_SlotModified", new[] { typeof(int) }), prefix: nameof(SlotModifiedPrefix));
            TryPatch(AccessTools.DeclaredMethod(ebc, "inventoryModified", Type.EmptyTypes), prefix: nameof(InvModifiedPrefix));
            // The postfix records the signatures that both skip checks compare against. Without
            // it, both prefixes always let the original run.
            TryPatch(AccessTools.DeclaredMethod(ebc, "OnTesselation", new[] {
                    typeof(Shape).MakeByRefType(), typeof(string), typeof(bool).MakeByRefType(), typeof(string[]).MakeByRefType() }),
                postfix: nameof(OnTesselationPostfix));

            // Внутри addGearToShape формы грузятся через Shape.TryGet — отмечаем, что мы внутри.
            TryPatch(AccessTools.DeclaredMethod(ebc, "addGearToShape", new[] {
                    typeof(ICoreAPI), typeof(Entity), typeof(ITextureAtlasAPI), typeof(Shape),
                    typeof(ItemStack), typeof(IAttachableToEntity), typeof(string), typeof(string),
                    typeof(string[]).MakeByRefType(), typeof(IDictionary<string, CompositeTexture>),
                    typeof(Dictionary<string, StepParentElementTo>) }),
                prefix: nameof(GearEnter), finalizer: nameof(GearExit));

            // Форма — от Shape.TryGet; кэшируем только вызовы из addGearToShape.
            TryPatch(AccessTools.DeclaredMethod(typeof(Shape), "TryGet", new[] { typeof(ICoreAPI), typeof(AssetLocation) }),
                prefix: nameof(TryGetPrefix));

            // Время собранной модели.
            TryPatch(AccessTools.DeclaredMethod(typeof(EntityShapeRenderer), "TesselateShape", new[] { typeof(Action<MeshData>), typeof(string[]) }),
                prefix: nameof(TessPrefix), postfix: nameof(TessPostfix));

            // Архив сменился — сверять/кэшировать по именам больше нельзя: у новых файлов ровно такие же.
            api.Event.ReloadShapes += () => cache.Clear();
        }

        /// <summary>
        /// Patches one method with whichever of prefix, postfix or finalizer are given, all taken
        /// from this class by name. A missing target or a failing patch is logged and never stops
        /// the remaining patches.
        /// </summary>
        void TryPatch(System.Reflection.MethodInfo? m, string? prefix = null, string? postfix = null, string? finalizer = null)
        {
            if (m == null) { capi!.Logger.Warning("[cyridex] gearperf: метод не найден — эта оптимизация выключена"); return; }
            try
            {
                harmony!.Patch(m,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(LHGearPerfSystem), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(LHGearPerfSystem), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(LHGearPerfSystem), finalizer));
            }
            catch (Exception e) { capi!.Logger.Warning("[cyridex] gearperf: патч {0} не встал: {1}", m.Name, e.Message); }
        }

        /// <summary>
        /// Removes only this system's patches and drops both caches. A later start then has no
        /// stored signatures, so every first slot change goes through.
        /// </summary>
        public override void Dispose()
        {
            if (harmony != null && capi != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
            cache.Clear();
            sigs = new ConditionalWeakTable<EntityBehaviorContainer, string[]>();
        }

        static HashSet<string> MakeIgnored()
        {
            // Starts from the game's ignored stack attributes and adds condition, so a stack whose
            // only change is condition keeps the same signature.
            var s = new HashSet<string>(GlobalConstants.IgnoredStackAttributes) { "condition" };
            // renderVariant picks the displayed model, so a change in it must change the
            // signature.
            s.Remove("renderVariant");
            return s;
        }

        /// <summary>
        /// Сигнатура одного слота: какая вещь и с какими атрибутами. null — сигнатуру не построить надёжно.
        /// „-“ — слот пуст.
        /// </summary>
        static string? Signature(ItemSlot? slot)
        {
            // An empty slot yields the dash, so empty matches empty. A missing collectible or
            // shape code from outside Trusted yields null, and the prefixes never treat null as a
            // match, so such slots always rebuild.
            var s = slot?.Itemstack;
            if (s == null) return "-";
            var col = s.Collectible;
            if (col == null) return null;

            // Если предмет своё правило перетесселяции задаёт — не смеем оптимизировать.
            if (col is IWearableShapeSupplier && !Trusted(col.GetType())) return null;

            var att = IAttachableToEntity.FromCollectible(col);
            if (att != null && !Trusted(att.GetType())) return null;

            // Folds in class, collectible id and stack size, so taking one item off a stack of 3
            // changes the signature even with identical attributes.
            ulong h = 0xcbf29ce484222325;
            Mix(ref h, (int)s.Class);
            Mix(ref h, col.Id);
            Mix(ref h, s.StackSize);

            // Only a TreeAttribute root is walked. Each key is mixed before its value, so moving a
            // value to another key changes the hash.
            if (s.Attributes is TreeAttribute tree)
                foreach (var kv in tree)
                {
                    if (Ignored.Contains(kv.Key)) continue;
                    Mix(ref h, kv.Key);
                    HashAttr(ref h, kv.Value, 0);
                }

            return h.ToString("x16");
        }

        /// <summary>
        /// Xors the value as an unsigned 32-bit number, then multiplies by a fixed constant,
        /// wrapping on overflow; -1 enters as 0xFFFFFFFF.
        /// </summary>
        internal static void Mix(ref ulong h, int v) { h = (h ^ (uint)v) * 0x100000001b3; }
        internal static void Mix(ref ulong h, string? s)
        {
            // Null mixes as -1 and so differs from the empty string, which mixes no characters and
            // then length 0.
            if (s == null) { Mix(ref h, -1); return; }
            // Mixing the length after the characters keeps boundaries apart: key ab with value c
            // hashes differently from key a with value bc.
            foreach (char c in s) h = (h ^ c) * 0x100000001b3;
            Mix(ref h, s.Length);
        }

        /// <summary>
        /// Хэш значения атрибута вместе с вложенными деревьями, стеками и массивами; глубина ограничена 16 уровнями.
        /// </summary>
        internal static void HashAttr(ref ulong h, object? a, int depth)
        {
            // Beyond 16 nested levels a fixed marker stands in for the rest, so deeper differences
            // don't change the signature.
            if (depth > 16) { Mix(ref h, 777); return; }
            switch (a)
            {
                // Each kind gets its own tag before its content (0 null, 1 tree, 2 stack, 3
                // array), so an empty tree and an empty array hash differently.
                case null: Mix(ref h, 0); break;
                case TreeAttribute tr:
                    Mix(ref h, 1); Mix(ref h, tr.Count);
                    foreach (var kv in tr) { Mix(ref h, kv.Key); HashAttr(ref h, kv.Value, depth + 1); }
                    break;
                case ItemStack st:
                    // The ignored-key filter applies only at the root. A condition change inside a
                    // nested stack therefore still changes the signature.
                    Mix(ref h, 2); Mix(ref h, (int)st.Class); Mix(ref h, st.Id); Mix(ref h, st.StackSize);
                    HashAttr(ref h, st.Attributes, depth + 1);
                    break;
                // Wrapped attributes are unwrapped through GetValue and hashed one level deeper.
                case IAttribute at: HashAttr(ref h, at.GetValue(), depth + 1); break;
                case string str: Mix(ref h, str); break;
                case Array ar:
                    Mix(ref h, 3); Mix(ref h, ar.Length);
                    foreach (var e in ar) HashAttr(ref h, e, depth + 1);
                    break;
                // Numbers and other values go through their invariant-culture text, so 1.5 hashes
                // the same under any client locale.
                default: Mix(ref h, Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)); break;
            }
        }

        /// <summary>
        /// Тесселяция одежды вызывает хендлеры IWearableShapeSupplier и IAttachableToEntity.
        /// Доверяем только игровым сборкам и своей: чужой код может менять вид по своим правилам.
        /// </summary>
        static bool Trusted(Type t)
        {
            // Matches base game assemblies by simple name, and this mod's own assembly by
            // identity.
            var a = t.Assembly.GetName().Name;
            return a == "VSSurvivalMod" || a == "VSEssentials" || a == "VSCreativeMod" ||
                   a == "VintagestoryAPI" || t.Assembly == typeof(LHGearPerfSystem).Assembly;
        }

        // ---------- патчи EntityBehaviorContainer ----------

        public static bool SlotModifiedPrefix(EntityBehaviorContainer __instance, int slotid)
        {
            try
            {
                // Returning true lets the game's handler run and rebuild; false cancels it. The
                // filter acts only on the client and only when switched on.
                if (!GearFilter || __instance?.entity?.Api?.Side != EnumAppSide.Client) return true;

                // With no signatures from an earlier tessellation, or an index outside the stored
                // array, there is nothing to compare, so the change goes through.
                if (!sigs.TryGetValue(__instance, out var old) || old == null || slotid < 0 || slotid >= old.Length) { Passed++; return true; }
                var inv = __instance.Inventory;
                if (inv == null || slotid >= inv.Count) { Passed++; return true; }

                var sig = Signature(inv[slotid]);
                // For example, a slot whose condition went from 0.9 to 0.8 hashes the same, so the
                // handler is cancelled.
                if (sig != null && sig == old[slotid]) { Skipped++; return false; }
                Passed++;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// If the private field can't be resolved, ContainerRef stays null and InvModifiedPrefix
        /// always lets the original run.
        /// </summary>
        static AccessTools.FieldRef<EntityBehaviorContainer, InWorldContainer>? MakeContainerRef() { try { return AccessTools.FieldRefAccess<EntityBehaviorContainer, InWorldContainer>("container"); } catch { return null; } }

        /// <summary>
        /// Считается один раз на тип: грузить только поле контейнера можно, лишь когда loadInv у типа базовый.
        /// Переопределённый loadInv может грузить и чужое состояние — тогда идём полным путём.
        /// </summary>
        static bool PlainLoad(Type t) => plainLoad.GetOrAdd(t, x => AccessTools.Method(x, "loadInv", Type.EmptyTypes)?.DeclaringType == typeof(EntityBehaviorContainer));

        /// <summary>
        /// Loads the container itself and compares every slot's signature with the stored ones. The
        /// original is cancelled only when all of them match.
        /// </summary>
        public static bool InvModifiedPrefix(EntityBehaviorContainer __instance)
        {
            try
            {
                if (!GearFilter || ContainerRef == null || __instance?.entity?.Api?.Side != EnumAppSide.Client) return true;

                // Any type whose loadInv isn't the base one takes the full original path.
                if (!sigs.TryGetValue(__instance, out var old) || old == null || !PlainLoad(__instance.GetType())) { Passed++; return true; }
                var container = ContainerRef(__instance);
                var inv = __instance.Inventory;
                if (container == null || inv == null) { Passed++; return true; }

                // The load runs before the comparison so the signatures see the new contents. When
                // the original is cancelled, the inventory is therefore already current.
                container.FromTreeAttributes(__instance.entity.WatchedAttributes, __instance.entity.World);
                // A changed slot count means the stored array no longer lines up slot by slot.
                if (inv.Count != old.Length) { Passed++; return true; }

                for (int i = 0; i < old.Length; i++)
                {
                    var sig = Signature(inv[i]);
                    // One differing or unbuildable signature is enough to send the change through.
                    if (sig == null || sig != old[i]) { Passed++; return true; }
                }
                Skipped++;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Stores null for slots that can't be signed, which keeps those slots always counted as
        /// changed.
        /// </summary>
        public static void OnTesselationPostfix(EntityBehaviorContainer __instance)
        {
            try
            {
                if (__instance?.entity?.Api?.Side != EnumAppSide.Client) return;
                var inv = __instance.Inventory;
                if (inv == null) return;

                var s = new string[inv.Count];
                for (int i = 0; i < s.Length; i++) s[i] = Signature(inv[i]);
                // ConditionalWeakTable ties each entry to its behavior instance, so the signatures
                // go away with unloaded entities.
                sigs.AddOrUpdate(__instance, s);
            }
            catch { }
        }

        /// <summary>
        /// Per-thread depth, so shape loads on other threads never see this thread's nesting.
        /// </summary>
        public static void GearEnter() { inGear++; }

        /// <summary>
        /// Harmony runs a finalizer even when addGearToShape throws, so the depth always drops
        /// back. Returning the exception unchanged lets it propagate.
        /// </summary>
        public static Exception? GearExit(Exception? __exception)
        {
            inGear--;
            return __exception;
        }

        public static bool TryGetPrefix(ICoreAPI api, AssetLocation shapePath, ref Shape? __result)
        {
            // Outside gear building, with the cache off, off the client or with no path, the
            // game's own TryGet runs untouched.
            if (inGear <= 0 || !ShapeCache || api?.Side != EnumAppSide.Client || shapePath == null) return true;

            ShapeElement.locationForLogging = shapePath;
            try
            {
                // Past this point the original is always cancelled; a missing asset yields a null
                // shape.
                var asset = api.Assets.TryGet(shapePath, true);
                if (asset == null) { __result = null; return false; }

                string key = shapePath.ToString();
                // Array == compares references, so a hit needs the very same Data object. Replaced
                // asset data misses even under the same path.
                if (cache.TryGetValue(key, out var hit) && hit.data == asset.Data && hit.data != null)
                {
                    CacheHit++;
                    // Hands out the result of LHDeepClone.Clone rather than the stored shape
                    // itself.
                    __result = LHDeepClone.Clone(hit.shape);
                    return false;
                }

                CacheMiss++;
                // The caller gets this parsed object, and the cache keeps a separate clone of it.
                var shape = asset.ToObject<Shape>();
                if (shape != null && asset.Data != null)
                {
                    // Past 1024 entries the whole cache is emptied rather than trimmed, so the
                    // next loads all miss once.
                    if (cache.Count > 1024) cache.Clear();
                    cache[key] = (asset.Data, LHDeepClone.Clone(shape));
                }
                __result = shape;
                return false;
            }
            catch (Exception e)
            {
                // Parse failures are logged with the path and return null, without running the
                // original.
                api.World.Logger.Error("Exception thrown when trying to load shape file {0}\n{1}", shapePath, e.Message);
                __result = null;
                return false;
            }
        }

        public static void TessPrefix(out long __state)
        {
            // A start timestamp is taken only while LHCore.LHTicks.On is set. A value of 0 tells
            // the postfix to ignore the call.
            __state = LHCore.LHTicks.On ? Stopwatch.GetTimestamp() : 0L;
        }

        public static void TessPostfix(long __state)
        {
            if (__state == 0) return;
            // The elapsed ticks are added to the total and kept as the maximum when they are the
            // longest so far.
            long dt = Stopwatch.GetTimestamp() - __state;
            TessCount++;
            TessTicks += dt;
            if (dt > TessMax) TessMax = dt;
        }

        /// <summary>
        /// Clears only the counters; the toggles and caches stay as they are.
        /// </summary>
        public static void ResetCounters() { Skipped = Passed = CacheHit = CacheMiss = TessCount = TessTicks = TessMax = 0; }

        public static string Report()
        {
            // Ticks become milliseconds as ticks / Frequency × 1000. With frequency 10,000,000 and
            // 25,000,000 ticks over 10 rebuilds, the report shows 2500.0 ms total and 250.00 ms
            // average. Math.Max avoids dividing by zero.
            double f = Stopwatch.Frequency;
            return $"Одежда: пересборок модели {TessCount} (гл. поток всего {TessTicks / f * 1000d:0.0} мс, ср {TessTicks / f * 1000d / Math.Max(1L, TessCount):0.00} мс, макс {TessMax / f * 1000d:0.0} мс); " +
                   $"слот изменён без смены вида — пропущено {Skipped}, пропущено дальше {Passed}; формы из кэша {CacheHit}, разобрано {CacheMiss}. " +
                   $"Фильтр износа {(GearFilter ? "вкл" : "выкл")}, кэш форм {(ShapeCache ? "вкл" : "выкл")}";
        }
    }
}
