/*
 * Installs Harmony patches onto types from other add-ons. Each patch is guarded by a shape check
 * that logs a warning and leaves the target untouched on a mismatch. Start applies the server and
 * shared patches, StartClientSide the client ones, and AssetsFinalize finishes the one patch that
 * must wait for another add-on's prefix. Every hook first reads the shared switch On and falls
 * back to the original behaviour when the switch is off or when anything throws. Static counters
 * record each saving; ResetCounters zeroes them and Report formats them. Dispose removes every
 * patch under the one Harmony id and clears the shared caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CyriDex
{
	/// <summary>
	/// Чужие моды, которые тратят время вхолостую: патчи Harmony поверх чужих
	/// кодовых баз с разобранной версией; если сигнатура поменялась — патч не
	/// встаёт и мод работает, как раньше.
	/// </summary>
	public class LHModPerfSystem : ModSystem
	{
		/// <summary>
		/// Every patch is made under this id, so Dispose can remove exactly these patches with
		/// UnpatchAll.
		/// </summary>
		const string HarmonyId = "cyridex.modperf";
		/// <summary>
		/// Every prefix, postfix and replacement reads this on each call. It is volatile so a
		/// change from another thread is seen without locking. Clearing it makes each hook pass
		/// straight through to the original code.
		/// </summary>
		public static volatile bool On = true;
		/// <summary>
		/// A non-null value means patching has already run; Start returns early on a later call so
		/// the patches are not stacked twice in one process.
		/// </summary>
		static Harmony harmony;
		static ILogger log;

		public override bool ShouldLoad(EnumAppSide side) { return PerfGate.Load(side); }
		public override double ExecuteOrder() { return 0.06; }

		public override void Start(ICoreAPI api)
		{
			if (harmony != null) return;
			log = api.Logger;
			harmony = new Harmony(HarmonyId);
			// The MonsterAggroPatch, NightWatcherEntity and notice board patches are installed
			// only when this instance runs on the server side.
			if (api.Side == EnumAppSide.Server)
			{
				PatchDowned();
				PatchNightWatcher();
				PatchNoticeBoard();
			}
			PatchMeatHook();
			if (api.Side == EnumAppSide.Server) PatchExlib();
			PatchStove();
			PatchScaffolding();
			PatchHorsePlow(api.Side);
			// Блок-сущности этих модов регистрируют в Initialize таймер, не сохраняя его номер,
			// и не снимают его при выгрузке или удалении блока: номер запоминаем здесь,
			// а в методах очистки снимаем таймер.
			foreach (string name in new string[] { "BlockEntityBellHammer", "BlockEntityRadioEmitter",
				"BlockEntitySwitchboard", "BlockEntityTelegraph", "BlockEntityLucerne" })
				PatchLeak("RPVoiceChat.GameContent.BlockEntity." + name, "Initialize", new string[] { "OnBlockUnloaded", "OnBlockRemoved" });
		}
		/// <summary>
		/// Runs after Start, so harmony and log are already set. There is no repeat guard here, but
		/// PatchLeak's leakPatched and leakCleanupPatched sets keep a second call from patching the
		/// same methods again.
		/// </summary>
		public override void StartClientSide(ICoreClientAPI api)
		{
			PatchLeak("Portcullis.BlockEntityLampHolder", "Initialize", new string[] { "OnBlockUnloaded", "OnBlockRemoved" });
			PatchLeak("VSInstrumentsRedux.BlockEntityPhonograph", "Initialize", new string[] { "Cleanup" });
			PatchCarried();
			PatchChiselTools();
			PatchQuivers();
			PatchFACore();
			PatchCancrops();
		}
		/// <summary>
		/// Removes every patch made under HarmonyId and resets shared state for the next load.
		/// Replacing the weak table drops all tracked timer ids, clearing the sets lets PatchLeak
		/// patch again, and the cached mod system and scaffold flags are discarded.
		/// </summary>
		public override void Dispose()
		{
			if (harmony != null) { harmony.UnpatchAll(HarmonyId); harmony = null; }
			leaked = new ConditionalWeakTable<object, StrongBox<long>>();
			lock (leakPatched) { leakPatched.Clear(); leakCleanupPatched.Clear(); }
			carriedSys = null; carriedApi = null;
			scafCache = new sbyte[0];
			patchedPlow = false; patchedUnload.Clear();
		}

		/// <summary>
		/// Tries the full name first. If that fails, it scans every loaded assembly for a
		/// BlockEntity subclass with the same short name, so a type that moved to another namespace
		/// is still found. Example: "A.B.BlockEntityLucerne" falls back to any BlockEntity named
		/// BlockEntityLucerne. Returns the first match, or null.
		/// </summary>
		static Type FindType(string fullName)
		{
			Type t = AccessTools.TypeByName(fullName);
			if (t != null) return t;
			// With no dot in the name, LastIndexOf gives -1 and the whole string is used as the
			// short name.
			string name = fullName.Substring(fullName.LastIndexOf('.') + 1);
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] all;
				// An assembly that only partly loads still yields its loadable types, with null
				// entries for the rest; any other failure skips that assembly.
				try { all = a.GetTypes(); }
				catch (ReflectionTypeLoadException e) { all = e.Types; }
				catch { continue; }
				foreach (Type n in all)
					if (n != null && n.Name == name && typeof(BlockEntity).IsAssignableFrom(n)) return n;
			}
			return null;
		}

		/// <summary>
		/// Makes one block-entity type remember the timer id its init method throws away, and
		/// unregister that timer from its cleanup methods. It proceeds only if the init method
		/// takes ICoreAPI, contains exactly one discarded RegisterGameTickListener result, and
		/// every cleanup name resolves; otherwise it logs and changes nothing.
		/// </summary>
		void PatchLeak(string typeName, string init, string[] cleanups)
		{
			try
			{
				Type bet = FindType(typeName);
				if (bet == null) return;
				MethodInfo method; List<MethodInfo> cleanupM;
				// The type is marked before the checks run, so a type that fails them is not
				// retried until Dispose clears the set.
				lock (leakPatched) { if (!leakPatched.Add(bet)) return; }
				method = AccessTools.DeclaredMethod(bet, init, new Type[] { typeof(ICoreAPI) });
				if (method == null || CountLostListeners(method) != 1)
				{
					log.Warning("[cyridex] modperf: {0}.{1} не совпадает с разобранной версией — пропуск", bet.Name, init);
					return;
				}
				cleanupM = new List<MethodInfo>();
				foreach (string name in cleanups)
				{
					// Prefers a method declared on the type itself and otherwise takes an
					// inherited parameterless one. The next line then switches to the
					// parameterless overload declared on the class that owns the method, if there
					// is one.
					MethodInfo cm = AccessTools.DeclaredMethod(bet, name) ?? AccessTools.Method(bet, name, Type.EmptyTypes);
					if (cm != null) cm = AccessTools.DeclaredMethod(cm.DeclaringType, name, Type.EmptyTypes) ?? cm;
					// One missing cleanup method aborts the whole type before anything is patched,
					// so the init transpiler is never applied without its matching postfix.
					if (cm == null) { log.Warning("[cyridex] modperf: {0}.{1} не найден — пропуск", bet.Name, name); return; }
					cleanupM.Add(cm);
				}
				harmony.Patch(method, transpiler: new HarmonyMethod(typeof(LHModPerfSystem), "LeakTranspiler"));
				foreach (MethodInfo cm in cleanupM)
				{
					lock (leakPatched)
					{
						// Several types can inherit the same cleanup method. The set gives it a
						// single postfix, which serves every type because LeakCleanup looks up the
						// instance in leaked.
						if (leakCleanupPatched.Add(cm))
							harmony.Patch(cm, postfix: new HarmonyMethod(typeof(LHModPerfSystem), "LeakCleanup"));
					}
				}
			}
			catch (Exception e)
			{
				log.Warning("[cyridex] modperf: {0} — патч не встал: {1}", typeName, e.Message);
			}
		}
		/// <summary>
		/// RegisterGameTickListener без номера — потерянный вызов. Вызовы через саму
		/// BlockEntity не считаются: такие таймеры она снимает сама.
		/// </summary>
		static bool IsRegister(CodeInstruction ci)
		{
			if (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
			{
				MethodInfo mi = ci.operand as MethodInfo;
				if (mi != null && mi.Name == "RegisterGameTickListener" && mi.ReturnType == typeof(long))
					return !typeof(BlockEntity).IsAssignableFrom(mi.DeclaringType);
			}
			return false;
		}
		/// <summary>
		/// Scans the unpatched IL, so patches added earlier do not change the count. A call site
		/// counts when its returned id is popped by the very next instruction. PatchLeak requires
		/// exactly 1, because LeakTranspiler rewrites only the first such site.
		/// </summary>
		static int CountLostListeners(MethodInfo mi)
		{
			int n = 0;
			List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(mi);
			for (int i = 0; i + 1 < code.Count; i++)
				if (IsRegister(code[i]) && code[i + 1].opcode == OpCodes.Pop) n++;
			return n;
		}
		/// <summary>
		/// Rewrites the first call-then-pop pair. The pop becomes ldarg.0, so the stack holds the
		/// id and then this, and the inserted call to Track consumes both. Example: "call
		/// RegisterGameTickListener; pop" becomes "call RegisterGameTickListener; ldarg.0; call
		/// Track".
		/// </summary>
		public static IEnumerable<CodeInstruction> LeakTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> list = new List<CodeInstruction>(instructions);
			for (int i = 0; i + 1 < list.Count; i++)
			{
				if (!IsRegister(list[i]) || list[i + 1].opcode != OpCodes.Pop) continue;
				CodeInstruction track = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LHModPerfSystem), "Track"));
				CodeInstruction thisLoad = new CodeInstruction(OpCodes.Ldarg_0);
				// The replaced pop may be a branch target or sit inside an exception block. Its
				// labels and blocks move to the new instruction; without them, jumps to that spot
				// would break.
				thisLoad.labels.AddRange(list[i + 1].labels);
				thisLoad.blocks.AddRange(list[i + 1].blocks);
				list[i + 1] = thisLoad;
				list.Insert(i + 2, track);
				break;
			}
			return list;
		}
		/// <summary>
		/// Maps each tracked block entity to its timer id without keeping the entity alive; when an
		/// entity is collected, its entry goes with it.
		/// </summary>
		static ConditionalWeakTable<object, StrongBox<long>> leaked = new ConditionalWeakTable<object, StrongBox<long>>();
		/// <summary>
		/// leakPatched and leakCleanupPatched are both read and written only under the leakPatched
		/// lock.
		/// </summary>
		static readonly HashSet<Type> leakPatched = new HashSet<Type>();
		static readonly HashSet<MethodBase> leakCleanupPatched = new HashSet<MethodBase>();
		/// <summary>
		/// Called from the rewritten init IL with the new id and the instance. Add throws on an
		/// existing key, so Remove runs first; a repeated Initialize on the same instance keeps
		/// only the newest id.
		/// </summary>
		public static void Track(long id, object be)
		{
			try
			{
				if (be == null) return;
				leaked.Remove(be);
				leaked.Add(be, new StrongBox<long>(id));
			}
			catch { }
		}
		public static long LeakFixed;
		/// <summary>
		/// Postfix on each patched cleanup method. The entry is removed before the timer is
		/// unregistered, so a second cleanup call on the same instance, such as unload followed by
		/// remove, finds nothing. Negative ids are dropped without being unregistered.
		/// </summary>
		public static void LeakCleanup(BlockEntity __instance)
		{
			try
			{
				// With the switch off, nothing is unregistered and the entry stays in the table.
				if (!On || __instance == null || __instance.Api == null) return;
				StrongBox<long> box;
				if (!leaked.TryGetValue(__instance, out box)) return;
				leaked.Remove(__instance);
				if (box.Value >= 0) { __instance.Api.Event.UnregisterGameTickListener(box.Value); LeakFixed++; }
			}
			catch { }
		}

		// ---- Downed: префикс агрессии мобов вызывается для каждого игрока; игрок без
		//      атрибута "downed" получает ответ сразу.
		void PatchDowned()
		{
			try
			{
				Type p = AccessTools.TypeByName("Downed.MonsterAggroPatch");
				if (p == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(p, "Prefix");
				ParameterInfo[] pars = m == null ? null : m.GetParameters();
				// This is a shape check only: a bool result, an EntityPlayer first parameter and a
				// by-ref second parameter. Any other shape is left alone.
				if (m == null || m.ReturnType != typeof(bool) || pars.Length != 2
					|| pars[0].ParameterType != typeof(EntityPlayer) || !pars[1].ParameterType.IsByRef)
				{ log.Warning("[cyridex] modperf: Downed.MonsterAggroPatch не совпадает — пропуск"); return; }
				harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "DownedPrefix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: downed — патч не встал: {0}", e.Message); }
		}
		public static long DownedFast;
		/// <summary>
		/// Runs before the add-on's prefix. If the player's watched attribute "downed" is false or
		/// absent, it sets that prefix's return value to true and skips its body. In every other
		/// case, or on an exception, the body runs as before.
		/// </summary>
		public static bool DownedPrefix(EntityPlayer __0, ref bool __result)
		{
			if (!On || __0 == null) return true;
			try
			{
				if (!__0.WatchedAttributes.GetBool("downed", false)) { __result = true; DownedFast++; return false; }
			}
			catch { }
			return true;
		}

		// ---- Carried: Hidden искал систему мода перебором на каждый вызов; система
		//      запоминается, а HideNameTags читается напрямую.
		static object carriedSys;
		/// <summary>
		/// carriedSys is valid only for this API object. CarriedPrefix searches again when a
		/// different API object arrives, and Dispose clears both fields.
		/// </summary>
		static object carriedApi;
		// Свойство читается собранным методом доступа: быстрее отражения, а результат тот же.
		// Не собрался — остаётся отражение.
		static Func<object, bool> hideGetter;
		void PatchCarried()
		{
			try
			{
				Type sig = AccessTools.TypeByName("Carried.NameTagPatch");
				Type sysT = AccessTools.TypeByName("Carried.CarriedModSystem");
				if (sig == null || sysT == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(sig, "Hidden", new Type[] { typeof(ICoreClientAPI) });
				PropertyInfo hide = AccessTools.Property(sysT, "HideNameTags");
				if (m == null || m.ReturnType != typeof(bool) || hide == null || hide.GetMethod == null || hide.PropertyType != typeof(bool))
				{ log.Warning("[cyridex] modperf: Carried.NameTagPatch не совпадает — пропуск"); return; }
				MethodInfo getter = hide.GetMethod;
				// The reflection fallback is assigned first, so if MakeGetter throws, the prefix
				// still has a working getter.
				hideGetter = o => (bool)getter.Invoke(o, null);
				try { hideGetter = (Func<object, bool>)MakeGetter(sysT, getter); } catch { }
				carriedType = sysT;
				harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "CarriedPrefix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: carried — патч не встал: {0}", e.Message); }
		}
		static Type carriedType;
		/// <summary>
		/// Emits a tiny method that casts the object to the system type and calls the getter
		/// directly; the final true argument lets it call a non-public getter. An object of the
		/// wrong type throws InvalidCastException, and CarriedPrefix answers that by running the
		/// original.
		/// </summary>
		static Delegate MakeGetter(Type sysT, MethodInfo getter)
		{
			DynamicMethod dm = new DynamicMethod("lh_carried_hide", typeof(bool), new Type[] { typeof(object) }, typeof(LHModPerfSystem).Module, true);
			ILGenerator il = dm.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Castclass, sysT);
			il.Emit(OpCodes.Callvirt, getter);
			il.Emit(OpCodes.Ret);
			return dm.CreateDelegate(typeof(Func<object, bool>));
		}
		public static long CarriedFast;
		/// <summary>
		/// The first call for each API walks ModLoader.Systems once; later calls read HideNameTags
		/// straight from the cached instance. If no instance of the type exists, the original runs
		/// and the next call searches again.
		/// </summary>
		public static bool CarriedPrefix(ICoreClientAPI capi, ref bool __result)
		{
			if (!On || capi == null) return true;
			try
			{
				if (carriedApi != capi || carriedSys == null)
				{
					object found = null;
					foreach (ModSystem s in capi.ModLoader.Systems)
						if (carriedType.IsInstanceOfType(s)) { found = s; break; }
					if (found == null) return true;
					carriedSys = found; carriedApi = capi;
				}
				__result = hideGetter(carriedSys);
				CarriedFast++;
				return false;
			}
			catch { return true; }
		}

		// ---- chiseltools: EntityDecoBehavior освобождается через IDisposable, но при исчезновении
		//      сущности Dispose никто не вызывает. Постфикс на EntityBehavior.OnEntityDespawn зовёт его сам.
		static Type decoType;
		public static long DecoDisposed;
		void PatchChiselTools()
		{
			try
			{
				decoType = AccessTools.TypeByName("chiseltools.src.EntityDecoBehavior");
				if (decoType == null) return;
				// The postfix goes on the base EntityBehavior method, so it fires for every
				// behaviour. It can only reach EntityDecoBehavior when that type does not override
				// OnEntityDespawn, which this check requires.
				if (!typeof(IDisposable).IsAssignableFrom(decoType) || AccessTools.DeclaredMethod(decoType, "OnEntityDespawn") != null)
				{ log.Warning("[cyridex] modperf: chiseltools EntityDecoBehavior не совпадает — пропуск"); decoType = null; return; }
				MethodInfo parent = AccessTools.DeclaredMethod(typeof(EntityBehavior), "OnEntityDespawn");
				harmony.Patch(parent, postfix: new HarmonyMethod(typeof(LHModPerfSystem), "DecoDespawnPostfix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: chiseltools — патч не встал: {0}", e.Message); decoType = null; }
		}
		/// <summary>
		/// Uses an exact type comparison, so subclasses of the behaviour type are not disposed.
		/// </summary>
		public static void DecoDespawnPostfix(EntityBehavior __instance)
		{
			if (!On || decoType == null || __instance == null || __instance.GetType() != decoType) return;
			try { ((IDisposable)__instance).Dispose(); DecoDisposed++; }
			catch { }
		}

		// ---- Quivers: BackSlingStoredWeaponRenderer.OnRenderFrame на каждый кадр собирал массив
		//      сущностей через ToArray; замена собирает в массив только игроков.
		void PatchQuivers()
		{
			try
			{
				Type t = AccessTools.TypeByName("QuiversAndSheaths.BackSlingStoredWeaponRenderer");
				if (t == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(t, "OnRenderFrame", new Type[] { typeof(float), typeof(EnumRenderStage) });
				// The method must contain exactly one Enumerable.ToArray call producing Entity[],
				// the one QuiversTranspiler redirects.
				if (m == null || CountToArrayEntity(m) != 1) { log.Warning("[cyridex] modperf: quiversfork не совпадает — пропуск"); return; }
				harmony.Patch(m, transpiler: new HarmonyMethod(typeof(LHModPerfSystem), "QuiversTranspiler"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: quiversfork — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// Identifies the closed generic Enumerable.ToArray for Entity by its declaring type and
		/// Entity[] return type.
		/// </summary>
		static bool IsToArrayEntity(CodeInstruction ci)
		{
			if (ci.opcode == OpCodes.Call)
			{
				MethodInfo mi = ci.operand as MethodInfo;
				if (mi != null && mi.Name == "ToArray" && mi.DeclaringType == typeof(Enumerable))
					return mi.ReturnType == typeof(Entity[]);
			}
			return false;
		}
		static int CountToArrayEntity(MethodInfo m)
		{
			int n = 0; foreach (CodeInstruction ci in PatchProcessor.GetOriginalInstructions(m)) if (IsToArrayEntity(ci)) n++;
			return n;
		}
		/// <summary>
		/// Only the call target changes. PlayersArray takes the same IEnumerable&lt;Entity&gt;
		/// argument and returns Entity[], so the stack stays balanced.
		/// </summary>
		public static IEnumerable<CodeInstruction> QuiversTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			foreach (CodeInstruction ci in instructions)
			{
				if (IsToArrayEntity(ci)) ci.operand = AccessTools.Method(typeof(LHModPerfSystem), "PlayersArray");
				yield return ci;
			}
		}
		/// <summary>
		/// Keeps only EntityPlayer instances, so the caller loops over fewer entities. With the
		/// switch off, it returns every entity as before.
		/// </summary>
		public static Entity[] PlayersArray(IEnumerable<Entity> src)
		{
			if (!On) return src.ToArray();
			List<Entity> l = new List<Entity>(32);
			foreach (Entity e in src) if (e is EntityPlayer) l.Add(e);
			return l.ToArray();
		}

		// ---- FACore: JoustingHelmetHeadLock.BeforeTransform — префикс на ShapeElement.GetLocalTransformMatrix,
		//      работает на каждый элемент каждый кадр. Пока ни у одного игрока не замечен шлем с блокировкой
		//      головы (проверка в постфиксе AnimationManager.OnClientFrame), префикс мода не вызывается;
		//      после первого такого шлема он снова выполняется всегда.
		static volatile bool helmetSeen;
		static MethodInfo faBeforeTransform, faHasHelmet;
		/// <summary>
		/// Typed delegate to BeforeTransform, so the per-element call avoids reflection; it is cast
		/// to TransformCall where it is used.
		/// </summary>
		static Delegate faTransformCall;
		void PatchFACore()
		{
			try
			{
				Type jt = AccessTools.TypeByName("FACore.JoustingHelmetHeadLock");
				if (jt == null) return;
				faBeforeTransform = AccessTools.DeclaredMethod(jt, "BeforeTransform");
				faHasHelmet = AccessTools.DeclaredMethod(jt, "HasLockingHelmet", new Type[] { typeof(IInventory) });
				MethodInfo gl = AccessTools.Method(typeof(ShapeElement), "GetLocalTransformMatrix");
				MethodInfo cf = AccessTools.Method(typeof(AnimationManager), "OnClientFrame");
				ParameterInfo[] pars = faBeforeTransform == null ? null : faBeforeTransform.GetParameters();
				// BeforeTransform must take exactly one ref ElementPose to fit TransformCall; any
				// other signature would make CreateDelegate throw in ApplyFACore.
				if (faBeforeTransform == null || faHasHelmet == null || faHasHelmet.ReturnType != typeof(bool)
					|| pars == null || pars.Length != 1 || pars[0].ParameterType != typeof(ElementPose).MakeByRefType()
					|| gl == null || cf == null)
				{ log.Warning("[cyridex] modperf: FACore не совпадает — пропуск"); return; }
				// Префикс мода может встать позже нас — тогда замена откладывается до AssetsFinalize.
				Patches gi = Harmony.GetPatchInfo(gl);
				if (gi == null || !gi.Prefixes.Any(p => p.PatchMethod == faBeforeTransform))
				{ pendingFACore = true; return; }
				ApplyFACore(gl, cf);
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: FACore — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// Set when the add-on's prefix was not yet on GetLocalTransformMatrix. AssetsFinalize
		/// checks it once on the client and clears it whether or not the patch goes in.
		/// </summary>
		static bool pendingFACore;
		/// <summary>
		/// This is the second and last attempt: if the prefix is still absent, FACore is left
		/// unpatched.
		/// </summary>
		public override void AssetsFinalize(ICoreAPI api)
		{
			if (!pendingFACore || api.Side != EnumAppSide.Client) return;
			pendingFACore = false;
			try
			{
				MethodInfo gl = AccessTools.Method(typeof(ShapeElement), "GetLocalTransformMatrix");
				Patches gi = Harmony.GetPatchInfo(gl);
				if (gi != null && gi.Prefixes.Any(p => p.PatchMethod == faBeforeTransform))
					ApplyFACore(gl, AccessTools.Method(typeof(AnimationManager), "OnClientFrame"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: FACore — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// The delegate is built before anything is unpatched, so if CreateDelegate throws, the
		/// add-on's prefix stays in place. After that, our prefix replaces theirs and the frame
		/// postfix starts watching for helmets.
		/// </summary>
		static void ApplyFACore(MethodInfo gl, MethodInfo cf)
		{
			faTransformCall = Delegate.CreateDelegate(typeof(TransformCall), faBeforeTransform);
			// Unpatch with a specific patch method removes that prefix from the target, whichever
			// Harmony instance added it.
			harmony.Unpatch(gl, faBeforeTransform);
			harmony.Patch(gl, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "FATransformPrefix"));
			harmony.Patch(cf, postfix: new HarmonyMethod(typeof(LHModPerfSystem), "FAFramePostfix"));
		}
		delegate void TransformCall(ref ElementPose tf);
		/// <summary>
		/// While no locking helmet has been seen, the add-on's work is skipped. Once helmetSeen is
		/// set, or with the switch off, every element goes through BeforeTransform as before. The
		/// prefix returns void, so the original always runs.
		/// </summary>
		public static void FATransformPrefix(ref ElementPose tf)
		{
			if (On && !helmetSeen) return;
			((TransformCall)faTransformCall)(ref tf);
		}
		/// <summary>
		/// The triple-underscore parameter reads AnimationManager's private field entity. Only
		/// players are checked, and checking stops for good after the first hit.
		/// </summary>
		public static void FAFramePostfix(Entity ___entity)
		{
			if (helmetSeen || !(___entity is EntityPlayer plr)) return;
			try
			{
				IInventory inv = plr.Player?.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
				if ((bool)faHasHelmet.Invoke(null, new object[] { inv })) helmetSeen = true;
			}
			catch { helmetSeen = true; }
		}

		// ---- Butchering: MeatHook не переопределяет OnBlockUnloaded, и его таймер listenerId
		//      при выгрузке блока не снимается; постфикс снимает его.
		static Type hookType;
		/// <summary>
		/// Direct accessor for the private listenerId field, read on each unload.
		/// </summary>
		static AccessTools.FieldRef<object, long> hookListener;
		/// <summary>
		/// Unload methods that already have the postfix, so a repeated PatchMeatHook call does not
		/// stack a second one.
		/// </summary>
		static readonly HashSet<MethodInfo> patchedUnload = new HashSet<MethodInfo>();
		void PatchMeatHook()
		{
			try
			{
				hookType = AccessTools.TypeByName("Butchering.src.common.blockentity.BlockEntityMeatHook");
				if (hookType == null) return;
				FieldInfo lid = AccessTools.Field(hookType, "listenerId");
				// The meat hook must not declare OnBlockUnloaded itself. The method found next is
				// then an inherited one, which is why the postfix filters by exact type.
				if (lid == null || lid.FieldType != typeof(long) || AccessTools.DeclaredMethod(hookType, "OnBlockUnloaded") != null)
				{
					log.Warning("[cyridex] modperf: butchering MeatHook не совпадает — пропуск"); hookType = null; return;
				}
				hookListener = AccessTools.FieldRefAccess<object, long>(lid);
				MethodInfo unload = AccessTools.Method(hookType, "OnBlockUnloaded");
				if (unload == null) { hookType = null; return; }
				unload = AccessTools.DeclaredMethod(unload.DeclaringType, "OnBlockUnloaded", Type.EmptyTypes) ?? unload;
				if (patchedUnload.Add(unload))
					harmony.Patch(unload, postfix: new HarmonyMethod(typeof(LHModPerfSystem), "HookUnloadPostfix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: butchering — патч не встал: {0}", e.Message); hookType = null; }
		}
		/// <summary>
		/// Runs for every block entity that uses the inherited unload method. Only exact
		/// BlockEntityMeatHook instances have their listenerId unregistered, and each one adds to
		/// LeakFixed like the other timers.
		/// </summary>
		public static void HookUnloadPostfix(BlockEntity __instance)
		{
			if (!On || hookType == null || __instance == null || __instance.GetType() != hookType || __instance.Api == null) return;
			try { __instance.Api.World.UnregisterGameTickListener(hookListener(__instance)); LeakFixed++; }
			catch { }
		}

		static Type nwType;
		public static long NWUnsubscribed;
		/// <summary>
		/// Holds the last NightWatcherEntity object seen for each EntityId, weakly, so an old
		/// object can still be collected; each entry is overwritten when the same id initializes
		/// again.
		/// </summary>
		static readonly Dictionary<long, WeakReference<object>> nwLast = new Dictionary<long, WeakReference<object>>();
		void PatchNightWatcher()
		{
			try
			{
				nwType = AccessTools.TypeByName("NightWatcher.NightWatcherEntity");
				if (nwType == null) return;
				MethodInfo init = AccessTools.DeclaredMethod(nwType, "Initialize");
				// All three handler methods must exist, because Unsub builds delegates to them by
				// name.
				if (init == null || AccessTools.DeclaredMethod(nwType, "SpawnInterceptor") == null
					|| AccessTools.DeclaredMethod(nwType, "Event_EntitySpawn") == null
					|| AccessTools.DeclaredMethod(nwType, "OnRiftSpawn") == null)
				{
					log.Warning("[cyridex] modperf: NightWatcher не совпадает — пропуск"); nwType = null; return;
				}
				harmony.Patch(init, postfix: new HarmonyMethod(typeof(LHModPerfSystem), "NWInitPostfix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: NightWatcher — патч не встал: {0}", e.Message); nwType = null; }
		}
		/// <summary>
		/// When Initialize runs on a new object whose EntityId was already seen, and the earlier
		/// object is still alive, the earlier object's three handlers are removed. Example: entity
		/// 42 comes back as object B after object A, so A's SpawnInterceptor, Event_EntitySpawn and
		/// OnRiftSpawn subscriptions are dropped and B is recorded for 42. The same object
		/// initializing twice is left alone.
		/// </summary>
		public static void NWInitPostfix(Entity __instance, ICoreAPI api)
		{
			if (!On || nwType == null || __instance == null || api == null || api.Side != EnumAppSide.Server
				|| __instance.GetType() != nwType) return;
			try
			{
				lock (nwLast)
				{
					WeakReference<object> old;
					object prev;
					if (nwLast.TryGetValue(__instance.EntityId, out old) && old.TryGetTarget(out prev) && !ReferenceEquals(prev, __instance))
					{
						ICoreServerAPI sapi = (ICoreServerAPI)api;
						Unsub(sapi.Event, "OnTrySpawnEntity", prev, "SpawnInterceptor");
						Unsub(sapi.Event, "OnEntitySpawn", prev, "Event_EntitySpawn");
						ModSystemRifts rifts = api.ModLoader.GetModSystem<ModSystemRifts>(true);
						if (rifts != null) Unsub(rifts, "OnTrySpawnRift", prev, "OnRiftSpawn");
						NWUnsubscribed++;
					}
					nwLast[__instance.EntityId] = new WeakReference<object>(__instance);
				}
			}
			catch { }
		}
		/// <summary>
		/// Looks for the event on the public instance members first, then on the implemented
		/// interfaces. It removes a delegate built for target and its declared method; delegates
		/// with the same target and method compare equal, so this matches the original
		/// subscription.
		/// </summary>
		static void Unsub(object source, string evName, object target, string method)
		{
			EventInfo ev = source.GetType().GetEvent(evName, BindingFlags.Instance | BindingFlags.Public);
			if (ev == null) foreach (Type i in source.GetType().GetInterfaces()) { ev = i.GetEvent(evName); if (ev != null) break; }
			if (ev == null) return;
			Delegate prev = Delegate.CreateDelegate(ev.EventHandlerType, target, AccessTools.DeclaredMethod(target.GetType(), method));
			ev.RemoveEventHandler(source, prev);
		}

		/// <summary>
		/// Wraps every writing method of the handler type with a version bump. The board's expiry
		/// and paper-refresh methods are then gated so that, inside a tick, they run only after a
		/// write or after 10000 ms.
		/// </summary>
		void PatchNoticeBoard()
		{
			try
			{
				Type be = AccessTools.TypeByName("NoticeBoard.BlockType.NoticeBoardBlockEntity");
				Type h = AccessTools.TypeByName("NoticeBoard.Database.SQLiteHandler") ?? FindByName("SQLiteHandler", "NoticeBoard");
				if (be == null || h == null) return;
				MethodInfo tick = AccessTools.DeclaredMethod(be, "OnPerformAction", new Type[] { typeof(float) });
				MethodInfo expire = AccessTools.DeclaredMethod(be, "ExpireAgedNotices", Type.EmptyTypes);
				MethodInfo slots = AccessTools.DeclaredMethod(be, "RefreshPaperVisuals", Type.EmptyTypes);
				if (tick == null || expire == null || slots == null)
				{ log.Warning("[cyridex] modperf: NoticeBoard не совпадает — пропуск"); return; }
				int n = 0;
				foreach (MethodInfo m in h.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
				{
					if (m.IsAbstract || m.IsGenericMethodDefinition || m.IsSpecialName) continue;
					// Methods starting with Get, Has or Count are treated as reads, and
					// compiler-generated names starting with '<' are skipped; every other method
					// bumps the version.
					if (m.Name.StartsWith("Get") || m.Name.StartsWith("Has") || m.Name.StartsWith("Count") || m.Name.StartsWith("<")) continue;
					// TakeExpiredMessages bumps the version only when its returned collection is
					// non-empty, so an empty sweep does not force a refresh.
					bool take = m.Name == "TakeExpiredMessages" && typeof(System.Collections.ICollection).IsAssignableFrom(m.ReturnType);
					harmony.Patch(m, postfix: new HarmonyMethod(typeof(LHModPerfSystem), take ? "NBBumpTake" : "NBBump"));
					n++;
				}
				// With no write method found, changes could never be seen, so the gates are not
				// installed.
				if (n == 0) return;
				// The finalizer runs even when the tick throws, which keeps nbInTick balanced.
				harmony.Patch(tick,
					prefix: new HarmonyMethod(typeof(LHModPerfSystem), "NBTickPrefix"),
					finalizer: new HarmonyMethod(typeof(LHModPerfSystem), "NBTickFinalizer"));
				harmony.Patch(expire, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "NBGate"));
				harmony.Patch(slots, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "NBGate"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: NoticeBoard — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// Returns the first type with this short name in any assembly whose name starts with the
		/// given prefix.
		/// </summary>
		static Type FindByName(string name, string asmPrefix)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if (a.GetName().Name.StartsWith(asmPrefix))
				{
					Type[] types;
					try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
					foreach (Type t in types) if (t != null && t.Name == name) return t;
				}
			return null;
		}
		/// <summary>
		/// Per board: slot 0 holds the nbVersion seen at the last allowed tick, slot 1 that tick's
		/// world time in ms. The initial -1 never matches a version, so the first tick always runs.
		/// </summary>
		static readonly ConditionalWeakTable<object, long[]> nbState = new ConditionalWeakTable<object, long[]>();
		/// <summary>
		/// One write counter shared by all boards, so a write lets every board refresh once.
		/// </summary>
		static long nbVersion;
		/// <summary>
		/// Tick depth and permission are per thread. NBGate acts only while a tick is running on
		/// this thread, so calls made outside OnPerformAction always run.
		/// </summary>
		[ThreadStatic] static int nbInTick;
		[ThreadStatic] static bool nbAllow;
		public static long NBSkipped, NBRan;
		public static void NBBump() { Interlocked.Increment(ref nbVersion); }
		public static void NBBumpTake(object __result)
		{ if (__result is System.Collections.ICollection c && c.Count > 0) Interlocked.Increment(ref nbVersion); }
		/// <summary>
		/// Decides once per tick whether the gated methods may run. Example: version unchanged at
		/// 5, last run at 20000 ms and now 25000 ms gives 5000 &lt; 10000, so nbAllow is false and
		/// both gated calls are skipped; at 30000 ms the gap reaches 10000 and they run.
		/// </summary>
		public static void NBTickPrefix(BlockEntity __instance)
		{
			// Incremented before any early return, so the finalizer's decrement always pairs with
			// it.
			nbInTick++;
			nbAllow = true;
			if (!On || __instance?.Api == null) return;
			try
			{
				long now = __instance.Api.World.ElapsedMilliseconds;
				long v = Interlocked.Read(ref nbVersion);
				// Halving the minimum keeps now - st[1] from overflowing on the first comparison.
				long[] st = nbState.GetValue(__instance, _ => new long[] { -1, long.MinValue / 2 });
				if (st[0] != v || now - st[1] >= 10000)
				{ st[0] = v; st[1] = now; nbAllow = true; }
				else nbAllow = false;
			}
			catch { nbAllow = true; }
		}
		/// <summary>
		/// Returns the exception unchanged, so errors from the tick still propagate.
		/// </summary>
		public static Exception NBTickFinalizer(Exception __exception)
		{ nbInTick--; nbAllow = true; return __exception; }
		/// <summary>
		/// Returns false, skipping the original, only inside a tick that NBTickPrefix denied. NBRan
		/// counts the runs allowed inside ticks.
		/// </summary>
		public static bool NBGate()
		{
			if (nbInTick > 0 && !nbAllow) { NBSkipped++; return false; }
			if (nbInTick > 0) NBRan++;
			return true;
		}

		/// <summary>
		/// Matches IAsset's ToObject call with a Shape result and one settings argument, the call
		/// WeedShape stands in for.
		/// </summary>
		static bool IsShapeToObject(CodeInstruction ci)
		{
			if (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
			{
				MethodInfo mi = ci.operand as MethodInfo;
				if (mi != null && mi.Name == "ToObject" && mi.ReturnType == typeof(Shape)
					&& mi.DeclaringType == typeof(IAsset))
					return mi.GetParameters().Length == 1;
			}
			return false;
		}
		// cancrops: GenRightMesh трижды разбирает форму из актива. Кэш по имени актива
		// и его массиву байт: новые байты — промах и разбор заново.
		public static long WeedHits;
		/// <summary>
		/// Keyed by the asset location string. The stored byte array is compared by reference, so
		/// an asset reloaded with a new array misses and is parsed again.
		/// </summary>
		static readonly ConcurrentDictionary<string, (byte[] data, Shape shape)> weedCache
			= new ConcurrentDictionary<string, (byte[], Shape)>();
		void PatchCancrops()
		{
			try
			{
				Type cls = AccessTools.TypeByName("cancrops.src.BE.CANBECrop");
				if (cls == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(cls, "GenRightMesh", Type.EmptyTypes);
				int n = 0;
				// GenRightMesh must contain exactly three such calls.
				if (m != null) foreach (CodeInstruction ci in PatchProcessor.GetOriginalInstructions(m)) if (IsShapeToObject(ci)) n++;
				if (m == null || n != 3)
				{ log.Warning("[cyridex] modperf: cancrops не совпадает — пропуск"); return; }
				harmony.Patch(m, transpiler: new HarmonyMethod(typeof(LHModPerfSystem), "WeedTranspiler"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: cancrops — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// The interface call becomes a static call. The asset that was the receiver becomes
		/// WeedShape's first argument and the settings its second, so no other IL changes.
		/// </summary>
		public static IEnumerable<CodeInstruction> WeedTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo repl = AccessTools.Method(typeof(LHModPerfSystem), "WeedShape");
			foreach (CodeInstruction ci in instructions)
			{
				if (IsShapeToObject(ci)) { ci.opcode = OpCodes.Call; ci.operand = repl; }
				yield return ci;
			}
		}
		/// <summary>
		/// Only calls with null settings use the cache; with other settings the call simply parses
		/// the asset.
		/// </summary>
		public static Shape WeedShape(IAsset asset, JsonSerializerSettings settings)
		{
			if (!On || asset == null || settings != null || asset.Data == null) return asset.ToObject<Shape>(settings);
			string key = asset.Location.ToString();
			(byte[] data, Shape shape) hit;
			if (weedCache.TryGetValue(key, out hit) && hit.data == asset.Data) { WeedHits++; return hit.shape; }
			Shape s = asset.ToObject<Shape>(settings);
			// A null parse is not cached, so it is tried again next time.
			if (s != null) weedCache[key] = (asset.Data, s);
			return s;
		}

		// exlib HealableBlocks: ScanChunk перебирал все блоки чанка. Если ни одного лечебного Id
		// нет ни в блоках, ни в жидкостях чанка — ответ 0 без перебора, иначе проход как раньше.
		static AccessTools.FieldRef<object, HashSet<int>> exlibIds;
		/// <summary>
		/// fluidsLayer and its Contains(int) method are resolved for the concrete chunk data type
		/// and resolved again when a different type shows up.
		/// </summary>
		static FieldInfo fluidsField;
		static MethodInfo layerContains;
		public static long ExlibSkipped, ExlibScanned;
		void PatchExlib()
		{
			try
			{
				Type t = AccessTools.TypeByName("ExpandedLib.Blocks.Healing.BlockEntityHealModSystem");
				if (t == null) return;
				FieldInfo f = AccessTools.Field(t, "_healableBlockIds");
				MethodInfo m = AccessTools.DeclaredMethod(t, "ScanChunk", new Type[] { typeof(int), typeof(int), typeof(int), typeof(IWorldChunk) });
				if (f == null || f.FieldType != typeof(HashSet<int>) || m == null || m.ReturnType != typeof(int))
				{ log.Warning("[cyridex] modperf: exlib не совпадает — пропуск"); return; }
				exlibIds = AccessTools.FieldRefAccess<object, HashSet<int>>(f);
				harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "ExlibScanPrefix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: exlib — патч не встал: {0}", e.Message); }
		}
		// Слой жидкостей не открыт в API — читается через закэшированное отражение. Нет поля —
		// InvalidOperationException, и ExlibScanPrefix отдаёт проход оригиналу.
		static bool FluidContains(IChunkBlocks data, int id)
		{
			if (fluidsField == null || fluidsField.DeclaringType != data.GetType())
			{
				fluidsField = AccessTools.Field(data.GetType(), "fluidsLayer");
				layerContains = fluidsField == null ? null : AccessTools.Method(fluidsField.FieldType, "Contains", new Type[] { typeof(int) });
			}
			if (fluidsField == null || layerContains == null) throw new InvalidOperationException("no fluids layer");
			object layer = fluidsField.GetValue(data);
			// A null layer counts as not containing the id.
			return layer != null && (bool)layerContains.Invoke(layer, new object[] { id });
		}
		/// <summary>
		/// Before the original walks every block, checks whether any healable id appears in the
		/// chunk's block or fluid layer. The first hit hands over to the original scan; no hit
		/// returns 0 directly. Example: with ids {0, 17}, 0 is skipped, and if 17 is in neither
		/// layer the result is 0 with no walk.
		/// </summary>
		public static bool ExlibScanPrefix(object __instance, IWorldChunk chunk, ref int __result)
		{
			if (!On || chunk == null) return true;
			try
			{
				HashSet<int> ids = exlibIds(__instance);
				if (ids == null) return true;
				// Unpack runs before chunk.Data is queried.
				chunk.Unpack();
				IChunkBlocks data = chunk.Data;
				if (data == null) return true;
				foreach (int id in ids)
				{
					if (id == 0) continue;
					// Лечебный блок может стоять и в слое жидкостей.
					if (data.ContainsBlock(id) || FluidContains(data, id))
					{ ExlibScanned++; return true; }
				}
				ExlibSkipped++;
				__result = 0;
				return false;
			}
			catch { return true; } // чужие внутренности могли не совпасть — проход как раньше
		}

		// kevinsfurniture Stove: OnBurnTick на каждом тике искал рецепт перебором. Найденный
		// рецепт кэшируется для каждого списка рецептов по содержимому входов: класс, id, размер
		// и атрибуты стеков без игнорируемых.
		static readonly ConditionalWeakTable<object, Dictionary<ulong, CookingRecipe>> stoveCache
			= new ConditionalWeakTable<object, Dictionary<ulong, CookingRecipe>>();
		/// <summary>
		/// For each closure type of the recipe predicate, caches its "inputs" field of type
		/// ItemStack[], or null when there is none, so reflection runs once per type.
		/// </summary>
		static readonly Dictionary<Type, FieldInfo> closureInputs = new Dictionary<Type, FieldInfo>();
		/// <summary>
		/// Keys listed in GlobalConstants.IgnoredStackAttributes are left out of the cache key, so
		/// stacks that differ only in those share an entry.
		/// </summary>
		static readonly HashSet<string> recipeIgnored = new HashSet<string>(GlobalConstants.IgnoredStackAttributes);
		public static long StoveHits, StoveMiss;
		/// <summary>
		/// Matches the two-argument Enumerable.FirstOrDefault for CookingRecipe, the form whose
		/// parameters StoveRecipe copies.
		/// </summary>
		static bool IsFirstRecipe(CodeInstruction ci)
		{
			if (ci.opcode == OpCodes.Call)
			{
				MethodInfo mi = ci.operand as MethodInfo;
				if (mi != null && mi.Name == "FirstOrDefault" && mi.DeclaringType == typeof(Enumerable)
					&& mi.ReturnType == typeof(CookingRecipe))
					return mi.GetParameters().Length == 2;
			}
			return false;
		}
		void PatchStove()
		{
			try
			{
				Type t = AccessTools.TypeByName("kevinsfurniture.BlockEntityStove");
				if (t == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(t, "OnBurnTick", new Type[] { typeof(float) });
				int n = 0;
				if (m != null) foreach (CodeInstruction ci in PatchProcessor.GetOriginalInstructions(m)) if (IsFirstRecipe(ci)) n++;
				if (m == null || n != 1) { log.Warning("[cyridex] modperf: kevinsfurniture плита не совпадает — пропуск"); return; }
				harmony.Patch(m, transpiler: new HarmonyMethod(typeof(LHModPerfSystem), "StoveTranspiler"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: kevinsfurniture — патч не встал: {0}", e.Message); }
		}
		public static IEnumerable<CodeInstruction> StoveTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo repl = AccessTools.Method(typeof(LHModPerfSystem), "StoveRecipe");
			foreach (CodeInstruction ci in instructions)
			{
				if (IsFirstRecipe(ci)) ci.operand = repl;
				yield return ci;
			}
		}
		/// <summary>
		/// Builds a key from the recipe list's count and, for each input stack, its class, id, size
		/// and remaining attributes. The result, including null, is cached per recipe-list object.
		/// It falls back to a plain FirstOrDefault when the predicate captures no inputs field or a
		/// stack has no Collectible. The predicate itself is not part of the key.
		/// </summary>
		public static CookingRecipe StoveRecipe(IEnumerable<CookingRecipe> src, Func<CookingRecipe, bool> pred)
		{
			if (!On || src == null || pred?.Target == null) return src.FirstOrDefault(pred);
			FieldInfo inputsField; ItemStack[] inputs;
			try
			{
				Type ct = pred.Target.GetType();
				lock (closureInputs)
				{
					if (!closureInputs.TryGetValue(ct, out inputsField))
					{
						inputsField = AccessTools.Field(ct, "inputs");
						if (inputsField != null && inputsField.FieldType != typeof(ItemStack[])) inputsField = null;
						closureInputs[ct] = inputsField;
					}
				}
				if (inputsField == null) return src.FirstOrDefault(pred);
				inputs = (ItemStack[])inputsField.GetValue(pred.Target);
				// Starting value of the key; LHGearPerfSystem.Mix folds each value into it.
				ulong key = 14695981039346656037UL;
				ICollection<CookingRecipe> coll = src as ICollection<CookingRecipe>;
				// -1 marks a source that is not a collection, so it keys differently from an empty
				// list.
				LHGearPerfSystem.Mix(ref key, coll == null ? -1 : coll.Count);
				LHGearPerfSystem.Mix(ref key, inputs == null ? -1 : inputs.Length);
				if (inputs != null) foreach (ItemStack s in inputs)
				{
					// An empty slot still adds a marker, so the position of each stack affects the
					// key.
					if (s == null) { LHGearPerfSystem.Mix(ref key, -7); continue; }
					if (s.Collectible == null) return src.FirstOrDefault(pred); // мало ли что найдут — сам посчитает
					LHGearPerfSystem.Mix(ref key, (int)s.Class);
					LHGearPerfSystem.Mix(ref key, s.Collectible.Id);
					LHGearPerfSystem.Mix(ref key, s.StackSize);
					TreeAttribute tree = s.Attributes as TreeAttribute;
					if (tree == null) continue;
					foreach (KeyValuePair<string, IAttribute> e in tree)
					{
						if (recipeIgnored.Contains(e.Key)) continue;
						LHGearPerfSystem.Mix(ref key, e.Key);
						LHGearPerfSystem.HashAttr(ref key, e.Value, 0);
					}
				}
				// The cache belongs to the src object and is collected with it, so a rebuilt
				// recipe list starts with an empty cache.
				Dictionary<ulong, CookingRecipe> m = stoveCache.GetValue(src, s0 => new Dictionary<ulong, CookingRecipe>());
				lock (m) if (m.TryGetValue(key, out CookingRecipe hit)) { StoveHits++; return hit; }
				CookingRecipe res = src.FirstOrDefault(pred);
				lock (m)
				{
					if (m.Count > 4096) m.Clear(); // редкие ключи — лучше заново, чем держать словарь размером с мир
					// Null is stored too, so a "no recipe" answer is also served from the cache.
					m[key] = res;
				}
				StoveMiss++;
				return res;
			}
			catch { return src.FirstOrDefault(pred); }
		}

		// Scaffolding: PlayerPatches.InjectCustomTerrainCollisionBoxes вызывается для всех сущностей.
		// Игроку при лазании или подкрадывании и всем сущностям, кроме игроков и предметов, рамки
		// не добавляются; остальным — только рамки блоков лесов, признак блока кэшируется по id.
		static sbyte[] scafCache = new sbyte[0];
		/// <summary>
		/// Caches the wildcard test per block id in a growable array: 1 means scaffolding, -1 means
		/// not, 0 means unknown. Example: id 100 with an empty cache creates a 101-slot array,
		/// since 101 beats 0*2+64 = 64. Negative ids are tested every time and never cached.
		/// </summary>
		static bool IsScaf(Block block)
		{
			int id = block.Id;
			sbyte[] cache = scafCache;
			if (id >= 0 && id < cache.Length && cache[id] != 0) return cache[id] > 0;
			bool isScaf = block.WildCardMatch("scaffolding-*-*");
			if (id >= 0)
			{
				if (id >= cache.Length)
				{
					sbyte[] bigger = new sbyte[Math.Max(id + 1, cache.Length * 2 + 64)];
					Array.Copy(cache, bigger, cache.Length);
					cache = bigger; scafCache = cache;
				}
				cache[id] = (sbyte)(isScaf ? 1 : -1);
			}
			return isScaf;
		}
		public static long ScafCalls;
		void PatchScaffolding()
		{
			try
			{
				Type t = AccessTools.TypeByName("Scaffolding.Patches.PlayerPatches");
				if (t == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(t, "InjectCustomTerrainCollisionBoxes", new Type[] { typeof(IBlockAccessor), typeof(CollisionTester), typeof(Entity) });
				if (m == null) { log.Warning("[cyridex] modperf: scaffolding не совпадает — пропуск"); return; }
				harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "ScafPrefix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: scaffolding — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// Replaces the original completely: every path that does not throw returns false. Climbing
		/// or sneaking players and entities that are neither players nor items get no boxes.
		/// Everything else gets the selection boxes of scaffolding blocks in the tester's range. On
		/// an exception the original runs.
		/// </summary>
		public static bool ScafPrefix(IBlockAccessor blockAccessor, CollisionTester tester, Entity entity)
		{
			if (!On) return true;
			try
			{
				if (entity is EntityPlayer player)
				{
					if (player.Controls.IsClimbing || player.Controls.Sneak) return false;
				}
				else if (!(entity is EntityItem)) return false;
				ScafCalls++;
				// Walks the blocks between the tester's min and max positions, adding each
				// scaffolding block's selection boxes as collision boxes at its position.
				blockAccessor.WalkBlocks(tester.minPos, tester.maxPos, (block, x, y, z) =>
				{
					if (block != null && IsScaf(block)) tester.CollisionBoxList.Add(block.SelectionBoxes, x, y, z, block);
				}, true);
				return false;
			}
			catch { return true; }
		}

		// HorsePlowMod.SuppressWorkCollarEatAnimation вызывается для всех сущностей; оригинал
		// выполняется только для тех, кого можно привязать верёвкой.
		public static long PlowSkipped;
		static bool patchedPlow;
		void PatchHorsePlow(EnumAppSide side)
		{
			try
			{
				Type t = AccessTools.TypeByName("HorsePlowMod.HorsePlowModSystem");
				if (t == null) return;
				MethodInfo m = AccessTools.DeclaredMethod(t, "SuppressWorkCollarEatAnimation", new Type[] { typeof(Entity) });
				if (m == null) { log.Warning("[cyridex] modperf: horseplow не совпадает — пропуск"); return; }
				// The flag is set only after the method is found, and it keeps a later call from
				// adding a second prefix.
				if (patchedPlow) return;
				patchedPlow = true;
				harmony.Patch(m, prefix: new HarmonyMethod(typeof(LHModPerfSystem), "PlowPrefix"));
			}
			catch (Exception e) { log.Warning("[cyridex] modperf: horseplow — патч не встал: {0}", e.Message); }
		}
		/// <summary>
		/// The original runs only for agents that carry EntityBehaviorRopeTieable; every other
		/// entity, including non-agents, skips it and is counted.
		/// </summary>
		public static bool PlowPrefix(Entity entity)
		{
			if (!On) return true;
			EntityAgent ea = entity as EntityAgent;
			if (ea != null && ea.GetBehavior<EntityBehaviorRopeTieable>() != null) return true;
			PlowSkipped++;
			return false;
		}

		/// <summary>
		/// Zeroes every savings counter; helmetSeen and On keep their values.
		/// </summary>
		public static void ResetCounters()
		{
			PlowSkipped = ScafCalls = StoveMiss = StoveHits = ExlibScanned = ExlibSkipped = WeedHits =
				NBRan = NBSkipped = NWUnsubscribed = DecoDisposed = CarriedFast = DownedFast = LeakFixed = 0;
		}
		/// <summary>
		/// Formats all counters into one line in a fixed order, then whether a locking helmet was
		/// seen and whether the switch is on.
		/// </summary>
		public static string Report()
		{
			return string.Format("Чужие моды: снято потерянных таймеров {0}, освобождено рендереров chiseltools {1}, сняты старые подписки NightWatcher {2}, доски объявлений: пропущено запросов {3}, выполнено {4}, формы сорняка из кэша {5}, exlib чанков без перебора {6}/с перебором {7}, рецепт плиты из кэша {8}/поиск {9}, scaffolding {10}, horseplow пропущено {11}, быстрых ответов downed {12}, carried {13}, шлем FACore {14}; {15}. ",
				LeakFixed, DecoDisposed, NWUnsubscribed, NBSkipped, NBRan, WeedHits, ExlibSkipped, ExlibScanned, StoveHits, StoveMiss, ScafCalls, PlowSkipped, DownedFast, CarriedFast, (helmetSeen ? "был" : "не был"), (On ? "вкл" : "выкл"));
		}
	}
}
