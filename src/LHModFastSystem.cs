/*
 * Caches the answer of CombatOverhaul's IsArmorOrArmorComponent for each collectible. Start
 * patches that method with ArmorPrefix on every side that loads, and the static harmony field
 * keeps a process running both sides from patching twice. Until the world is ready on that side,
 * or while LHModPerfSystem.On is false, the original runs every time. After that, the first call
 * for a collectible computes the answer through Call and stores it. Later calls for any stack of
 * the same collectible return the stored answer, whatever the stack's attributes.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyriDex
{
    /// <summary>
    /// Кэш ответа CombatOverhaul на вопрос, является ли предмет бронёй или её
    /// частью. Ответ запоминается по коллекционному объекту стека и выдаётся
    /// повторно после загрузки мира.
    /// </summary>
    public class LHModFastSystem : ModSystem
    {
        const string HarmonyId = "cyridex.modfast";
        static Harmony harmony;
        static volatile bool ready;
        /// <summary>
        /// Weak keys let an entry disappear together with its collectible. StrongBox wraps the bool
        /// because the table needs reference-type values.
        /// </summary>
        static ConditionalWeakTable<CollectibleObject, StrongBox<bool>> armor =
            new ConditionalWeakTable<CollectibleObject, StrongBox<bool>>();
        static Func<ItemStack, bool> armorOrig;

        public static long Hits;

        /// <summary>
        /// This is per thread, so only the nested call made from Call on the same thread bypasses
        /// the cache.
        /// </summary>
        [ThreadStatic] static bool inside;

        public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side);
        public override double ExecuteOrder() => 0.07;

        public override void Start(ICoreAPI api)
        {
            if (harmony != null) return;
            try
            {
                var qu = AccessTools.TypeByName("CombatOverhaul.Utils.QuenchableStateUtil");
                var arm = qu == null ? null : AccessTools.DeclaredMethod(qu, "IsArmorOrArmorComponent", new[] { typeof(ItemStack) });
                if (qu == null) return;          // мод не стоит — нечего патчить
                if (arm == null || arm.ReturnType != typeof(bool))
                { api.Logger.Warning("[cyridex] modfast: overhaul — не совпадает, пропуск"); return; }

                harmony = new Harmony(HarmonyId);
                harmony.Patch(arm, prefix: new HarmonyMethod(typeof(LHModFastSystem), nameof(ArmorPrefix)));
            }
            catch (Exception exception) { api.Logger.Warning("[cyridex] modfast: {0}", exception.Message); }
        }

        public override void StartClientSide(ICoreClientAPI api) =>
            api.Event.LevelFinalize += () => ready = true;

        public override void StartServerSide(ICoreServerAPI api) =>
            api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => ready = true);

        public override void Dispose()
        {
            ready = false;
            // A fresh table replaces the old one, dropping every cached answer.
            armor = new ConditionalWeakTable<CollectibleObject, StrongBox<bool>>();
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }

        public static bool ArmorPrefix(ItemStack stack, ref bool __result)
        {
            if (inside || !ready || !LHModPerfSystem.On) return true;
            var key = stack?.Collectible;
            if (key == null) return true;
            if (armor.TryGetValue(key, out var box)) { __result = box.Value; Hits++; return false; }

            inside = true;
            bool answer;
            // Call invokes the patched method, so this prefix runs again. Because inside is
            // already true, it returns true and the original body computes the answer.
            try { answer = Call(stack); }
            catch { return true; }          // родной метод считает сам, ключ не помечается
            finally { inside = false; }
            // A failed store is ignored, and the answer is still returned.
            try { armor.AddOrUpdate(key, new StrongBox<bool>(answer)); } catch { }
            __result = answer;
            return false;
        }

        static bool Call(ItemStack stack)
        {
            // The delegate is bound once, on first use, as a static method taking only the stack.
            if (armorOrig == null)
            {
                var m = AccessTools.DeclaredMethod(AccessTools.TypeByName("CombatOverhaul.Utils.QuenchableStateUtil"),
                    "IsArmorOrArmorComponent", new[] { typeof(ItemStack) });
                armorOrig = (Func<ItemStack, bool>)Delegate.CreateDelegate(typeof(Func<ItemStack, bool>), m);
            }
            return armorOrig(stack);
        }
    }
}
