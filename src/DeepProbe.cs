/*
 * Runs a timed, two-phase profile of game and mod code through Harmony patches. Begin finds target
 * methods by reflection: entity and behaviour ticks, tick listeners, network and packet handlers,
 * engine systems, event handlers, renderers and allocation-heavy library calls. It patches each
 * one with a prefix/postfix pair that measures ticks and bytes allocated on the calling thread.
 * Thread-static counters subtract nested probes and the probes' own cost, and rows are keyed by
 * probe id plus a discriminator. After the first window, EndPhase1 unpatches, builds the first
 * report and rewrites the IL of the heaviest methods so every allocation, box and call is
 * bracketed by SiteEnter/SiteExit. After an equally long second window, EndPhase2 writes the file
 * and chat summary, and Cleanup clears Running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
#pragma warning disable CS0618, CA1416

namespace CyriDex
{
    /// <summary>Глубокий замер: два прохода. Первый — воротца (префикс и постфикс Harmony) на найденных методах:
    /// своя и общая память, время, худший вызов, выборка стеков. Второй — переписывает IL самых тяжёлых методов
    /// из первой таблицы: замер на каждом new, box и вызове. Второй проход идёт столько же секунд, сколько первый.</summary>
    public static class DeepProbe
    {
        /// <summary>
        /// One result row for a (probe id, discriminator) pair, created on first use by GetStat and
        /// shared by every thread that hits that pair.
        /// </summary>
        public sealed class Stat
        {
            /// <summary>
            /// Index of the probe in the parallel lists methods, groups and discs.
            /// </summary>
            public int Mid;
            /// <summary>
            /// Discriminator that splits one probe into rows: null, a Type, an entity code, a
            /// MethodBase or a string label, depending on the probe's Disc.
            /// </summary>
            public object D;
            /// <summary>
            /// Times are in Stopwatch ticks. Incl covers everything under the call, Excl subtracts
            /// nested probes, and MaxT is the largest inclusive time of a single call.
            /// </summary>
            public long Calls, InclB, ExclB, InclT, ExclT, MaxT;
            /// <summary>
            /// Updated with plain increments, because End only touches them on the thread recorded
            /// as main.
            /// </summary>
            public long MainCalls, MainExclB, MainExclT;
            /// <summary>
            /// Created lazily by SampleStack; maps the text of a sampled stack to how many samples
            /// matched it.
            /// </summary>
            public ConcurrentDictionary<string, int> Stacks;
            public int StackOther;
            /// <summary>
            /// Multiplier the reports apply to bytes, times and call counts. PreCId sets it to
            /// CreatorEvery for rows that only measure every eighth call.
            /// </summary>
            public int Weight = 1;
        }

        static ICoreAPI api;
        static IServerPlayer asker;
        static Harmony harmony;
        static bool isClient;
        /// <summary>
        /// Managed id of the thread that called Begin; End and SeeThread compare against it to
        /// decide what counts as main-thread work.
        /// </summary>
        static int mainTid;
        /// <summary>
        /// Gate for the phase-one probes. Prefixes installed before it is set return an empty
        /// state, and after it is cleared End stops adding to rows. It is volatile so worker
        /// threads see the change promptly.
        /// </summary>
        static volatile bool on;
        static int phaseSec;
        /// <summary>
        /// t0 is the start of the current window and is reset for phase two. The two alloc
        /// baselines are taken in Begin after patching, so patch cost stays out of the first
        /// report.
        /// </summary>
        static long t0, allocAll0, allocMain0;
        /// <summary>
        /// Collection counts per generation at the start of phase one, subtracted in BuildReport1.
        /// </summary>
        static int g0, g1, g2;
        static double phase1Sec;
        const string HarmonyId = "cyridex.deepprobe";
        /// <summary>
        /// Frames or server ticks longer than this many milliseconds count as hitches and get a
        /// breakdown line.
        /// </summary>
        const double HitchMs = 50;
        /// <summary>
        /// Group name shared by the redraw probes; BuildReport1 uses it to move those rows into
        /// their own table.
        /// </summary>
        const string Redraw = "перерисовка чанков";

        // методы-воротца
        static readonly StringBuilder notes = new StringBuilder();
        /// <summary>
        /// methods, groups and discs are parallel lists indexed by probe id. Register appends to
        /// all three at once, so an id is valid in each.
        /// </summary>
        static readonly List<MethodBase> methods = new List<MethodBase>();
        static readonly List<string> groups = new List<string>();
        static readonly List<Disc> discs = new List<Disc>();
        /// <summary>
        /// Reverse map from method to probe id. It lets the slow prefixes find their id from
        /// __originalMethod and lets Register spot duplicates.
        /// </summary>
        static readonly ConcurrentDictionary<MethodBase, int> mids = new ConcurrentDictionary<MethodBase, int>();
        /// <summary>
        /// processMid is the server Process probe whose exit closes a server tick; taskMid is the
        /// EnqueueMainThreadTask probe. Each stays -1 when the method is not found.
        /// </summary>
        static int processMid = -1, taskMid = -1;
        /// <summary>
        /// Per-probe call counters for Caller probes, resized after discovery so every id has a
        /// slot.
        /// </summary>
        static long[] creatorCalls = new long[0];
        const int CreatorEvery = 8;

        /// <summary>
        /// How a probe's calls are split into rows: not at all, by runtime type, by entity code, by
        /// tick handler, by mod network message, by engine packet id, or by calling method.
        /// </summary>
        enum Disc { None, InstanceType, EntityCode, TickHandler, NetHandler, ClientPacket, Caller }

        /// <summary>
        /// Because these are thread-static, each thread keeps its own nesting chain, so probes on
        /// different threads never subtract from each other.
        /// </summary>
        [ThreadStatic] static long childA, childT, ovA, ovT;   // childX — вложенные зонды; ovX — накопленная цена самих замеров

        /// <summary>
        /// Turns an OS thread id from the runtime allocation events into the label SeeThread
        /// stored. Threads that never entered a probe show as a bare OS id.
        /// </summary>
        internal static string ThreadLabel(int tid)
        {
            if (!threadNames.TryGetValue(tid, out var n)) return "поток ОС " + tid;
            return n;
        }

        /// <summary>
        /// All rows of phase one, keyed by probe id and discriminator; the discriminator is
        /// compared with its own equality, so equal strings or the same Type share a row.
        /// </summary>
        static readonly ConcurrentDictionary<(int, object), Stat> stats = new ConcurrentDictionary<(int, object), Stat>();
        /// <summary>
        /// Keyed by OS thread id, because the allocation events report OS ids rather than managed
        /// ones.
        /// </summary>
        static readonly ConcurrentDictionary<int, string> threadNames = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Set once per thread by SeeThread, so naming costs only one call per thread.
        /// </summary>
        [ThreadStatic] static bool threadSeen;
        const double MB = 1024.0 * 1024;

        /// <summary>
        /// Native thread id calls; only the one matching the running platform is invoked.
        /// </summary>
        [DllImport("kernel32.dll")] static extern int GetCurrentThreadId();
        [DllImport("libc")] static extern int gettid();
        /// <summary>
        /// Returns 0 on any other platform or when the native call fails. SeeThread then leaves the
        /// thread unnamed.
        /// </summary>
        static int OsTid()
        {
            try { if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return GetCurrentThreadId(); } catch {}
            try { if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return gettid(); } catch {}
            return 0;
        }
        /// <summary>
        /// Records a readable name for the current thread under its OS id, so the per-thread
        /// allocation tables can label threads.
        /// </summary>
        static void SeeThread()
        {
            threadSeen = true;
            int os = OsTid();
            if (os == 0) return;
            var t = Thread.CurrentThread;
            // The main thread gets a fixed label. Others use the thread name, or a pool/plain
            // marker, plus the managed id, for example a pool thread with managed id 14 becomes
            // "пул потоков #14".
            threadNames[os] = Environment.CurrentManagedThreadId == mainTid ? "главный поток"
                : (t.Name ?? (t.IsThreadPoolThread ? "пул потоков" : "поток")) + " #" + t.ManagedThreadId;
        }

        /// <summary>Быстрые воротца: Fr — value-структура в стек вызывающего, без аллокаций.</summary>
        public struct Fr { public long A, T, SavA, SavT, OvA, OvT; public Stat S; }

        /// <summary>
        /// Buffer of main-thread probe exits in the current frame: row, exclusive ticks and
        /// exclusive bytes. fN is the fill count, reset at each frame boundary. Exits past 16384 in
        /// one frame are left out of the hitch breakdown but still counted in the rows.
        /// </summary>
        static Stat[] fS = new Stat[16384]; static long[] fT = new long[16384], fB = new long[16384]; static int fN;
        /// <summary>
        /// Hitch descriptions, capped at 400 lines per run by FrameBoundary; hitchCount keeps
        /// counting past the cap.
        /// </summary>
        static readonly List<string> hitchLines = new List<string>();
        static int hitchCount, frameCount;
        static double worstFrame;
        /// <summary>
        /// Collection counts at the previous frame boundary, used to tell whether a collection
        /// happened inside a given frame.
        /// </summary>
        static int hg0, hg1, hg2;
        /// <summary>
        /// Client-only renderer that marks frame boundaries; the server uses the exit of Process
        /// instead.
        /// </summary>
        static FrameWatch frameWatch;

        /// <summary>Заглушки-префиксы: на каждый метод свой статический метод в динамической сборке,
        /// который кладёт номер зонда и зовёт нужный префикс напрямую, без поиска по __originalMethod.</summary>
        static ModuleBuilder stubModule; static int stubBatch;
        /// <summary>
        /// Shared postfix Q from the stub type; null when the stub assembly failed to build.
        /// </summary>
        static MethodInfo stubPost;
        /// <summary>
        /// Per-probe prefix stubs; a null entry sends that probe down the slow path.
        /// </summary>
        static MethodInfo[] stubs = new MethodInfo[0];
        /// <summary>
        /// Number of probes patched with a stub, reported in the notes.
        /// </summary>
        static int stubOk;
        /// <summary>
        /// Reflection handles resolved on first use from the first object seen, then reused on
        /// every later call.
        /// </summary>
        static FieldInfo fMsgId, fHandlersC, fHandlersS, fPacket, fPacketId;

        /// <summary>
        /// Runtime allocation event listener; stays null when it could not start, and the type
        /// table is then left out.
        /// </summary>
        static RuntimeListener listener;
        /// <summary>
        /// First report, kept from EndPhase1 until EndPhase2 joins it with the line report.
        /// </summary>
        static string report1;

        /// <summary>
        /// Last is the chat summary of the previous run; LastFile is its report path, null when
        /// writing failed.
        /// </summary>
        public static string Last, LastFile;
        /// <summary>
        /// True from Begin until Cleanup; both Begin's guard and the rest of the tool read it to
        /// avoid overlapping runs.
        /// </summary>
        public static volatile bool Running;

        /// <summary>
        /// Starts phase one and returns a status line at once; measuring then runs from game
        /// callbacks. State is reset, targets are discovered, stubs are built and each probe is
        /// patched. Then the listener and frame marker start, baselines are taken, probes are
        /// switched on and EndPhase1 is scheduled.
        /// </summary>
        public static string Begin(ICoreAPI a, int sec, IServerPlayer by = null)
        {
            // A second start while a run is active is refused, not queued.
            if (Running) return "Глубокий замер уже идёт";
            // AllocMeter is checked because its measurements overlap with these probes.
            if (AllocMeter.Running) return "Идёт .cyridex alloc — дождитесь конца";
            Running = true; api = a; asker = by; isClient = a is ICoreClientAPI; phaseSec = sec;
            // The calling thread becomes the main thread for this run.
            mainTid = Environment.CurrentManagedThreadId;
            // All discovery state is cleared, because probe ids are list indices and would
            // otherwise collide with a previous run's.
            notes.Clear(); stats.Clear(); methods.Clear(); groups.Clear(); discs.Clear(); mids.Clear();
            hitchLines.Clear(); hitchCount = frameCount = 0; worstFrame = 0; fN = 0;
            processMid = taskMid = -1;
            // Phase-two site tables are reused from the start; NewSite zeroes each slot as it
            // hands it out.
            siteN = 0; siteMethods.Clear(); typeStats.Clear();
            harmony = new Harmony(HarmonyId);

            var sp = Stopwatch.StartNew();
            // A failure part-way through discovery is noted, and the run continues with the probes
            // registered so far.
            try { Discover(); }
            catch (Exception ex) { notes.Append("\nпоиск зондов: " + ex); }
            // Sized after discovery so PreCId can index it by any probe id.
            creatorCalls = new long[methods.Count];
            stubOk = 0;
            // Stubs must exist before patching, because PatchProbe reads the stubs array.
            BuildStubs();
            int ok = 0, bad = 0;
            // Each probe is patched on its own, so one failed patch only raises the bad count.
            for (int i = 0; i < methods.Count; i++)
                if (PatchProbe(i)) ok++; else bad++;
            notes.Append($"\nФаза 1: зондов {ok} (на быстрых заглушках {stubOk}), не встало {bad}, патч {sp.ElapsedMilliseconds} мс.");

            // Without the listener, the run still measures; only the per-type allocation table is
            // missing.
            try { listener = new RuntimeListener(); listener.Start(); } catch (Exception ex) { listener = null; notes.Append("\nсобытия рантайма: " + ex.Message); }

            // On the client, the Before render stage ends each frame. FrameWatch is registered
            // only after discovery, so RendererMethods does not see it.
            if (a is ICoreClientAPI ca)
            {
                frameWatch = new FrameWatch();
                ca.Event.RegisterRenderer(frameWatch, EnumRenderStage.Before, "cyridex-deep");
            }
            // Baselines are taken after patching, so patch cost and discovery allocations stay out
            // of the window. The hg values also seed the first frame's GC comparison.
            hg0 = g0 = GC.CollectionCount(0); hg1 = g1 = GC.CollectionCount(1); hg2 = g2 = GC.CollectionCount(2);
            allocAll0 = GC.GetTotalAllocatedBytes(false);
            allocMain0 = GC.GetAllocatedBytesForCurrentThread();
            t0 = Stopwatch.GetTimestamp();
            // Switched on last: until here every installed prefix returns an empty state and
            // records nothing.
            on = true;
            // The delay is in milliseconds, so sec = 30 schedules EndPhase1 after 30000 ms.
            a.Event.RegisterCallback(_ => EndPhase1(), sec * 1000);
            return $"Глубокий замер: {sec} с по зондам ({ok} шт., патч {sp.ElapsedMilliseconds} мс), затем {sec} с разбора по строкам. Играйте как обычно; итог — в чат и в файл Logs/cyridex-deep-*.txt.";
        }

        /// <summary>
        /// Adds a method to the parallel lists and returns its probe id, or -1 when it cannot or
        /// should not be probed.
        /// </summary>
        static int Register(MethodBase m, string group, Disc d)
        {
            // Унаследованный метод, полученный через подкласс, берём в его объявлении.
            if (m is MethodInfo mi && mi.DeclaringType != null && mi.ReflectedType != mi.DeclaringType)
                m = Declared(mi.DeclaringType, mi.Name, mi.GetParameters().Select(p => p.ParameterType).ToArray()) ?? m;
            // Normalising to the declaring method first means a method reached through two
            // subclasses gets a single id; a repeat returns the existing id.
            if (m == null || mids.ContainsKey(m)) return m == null ? -1 : mids[m];
            // The null-conditional test is true when the declaring type is null or open generic: a
            // null DeclaringType gives null, and null != false is true, so global methods are
            // rejected too.
            if (m.IsAbstract || m.ContainsGenericParameters || m.DeclaringType?.ContainsGenericParameters != false) return -1;
            // The profiler's own classes are never probed, which keeps the prefixes from measuring
            // themselves.
            if (m.DeclaringType == typeof(DeepProbe) || m.DeclaringType == typeof(AllocMeter)) return -1;
            // Methods without an IL body, or whose body cannot be read, cannot be patched and are
            // skipped.
            try { if (m.GetMethodBody() == null) return -1; } catch { return -1; }
            // The new id is the current list length, so it indexes the entry about to be appended
            // to each list.
            int id = methods.Count;
            methods.Add(m); groups.Add(group); discs.Add(d); mids[m] = id;
            return id;
        }

        /// <summary>
        /// Yields every loadable type outside the framework, Harmony and Mono assemblies, for the
        /// discovery scans.
        /// </summary>
        static IEnumerable<Type> AllTypes()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies, including the stub assembly built here, have nothing to
                // discover.
                if (asm.IsDynamic) continue;
                var n = asm.GetName().Name ?? "";
                // Assemblies are filtered by name prefix only.
                if (n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard" || n.StartsWith("0Harmony") || n.StartsWith("Mono.")) continue;
                Type[] ts;
                // When some types fail to load, the ones that did load are used; the failed ones
                // appear as null entries and are dropped below.
                try { ts = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { ts = e.Types; }
                catch { continue; }
                foreach (var t in ts) if (t != null) yield return t;
            }
        }

        /// <summary>
        /// Finds a method declared on t itself with exactly these parameter types, of any
        /// visibility, static or instance; null when it is absent or the lookup throws.
        /// </summary>
        static MethodInfo Declared(Type t, string name, params Type[] args)
        {
            try
            {
                // DeclaredOnly limits the result to an override or new declaration on t, so each
                // subclass in the scans yields at most its own method.
                return t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.Static | BindingFlags.DeclaredOnly, null, args, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Registers every overload of a named method on a named type; passing ".ctor" registers
        /// all instance constructors instead. A missing type or member is written to the notes, not
        /// thrown.
        /// </summary>
        static void ByName(string type, string method, string group, Disc d = Disc.None)
        {
            var t = AccessTools.TypeByName(type);
            if (t == null) { notes.Append($"\nнет типа {type}"); return; }
            const BindingFlags F = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            // n counts registered overloads; zero means nothing matched, or everything matched was
            // rejected by Register.
            int n = 0;
            foreach (var m in t.GetMethods(F)) if (m.Name == method && Register(m, group, d) >= 0) n++;
            // Static constructors are not included, because only instance constructors are
            // requested.
            foreach (var c in t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (method == ".ctor" && Register(c, group, d) >= 0) n++;
            if (n == 0) notes.Append($"\nнет метода {type}.{method}");
        }

        /// <summary>
        /// Chooses the probe targets for this side and fills methods, groups and discs, plus
        /// processMid and taskMid. The shared targets come first, then the client-only or
        /// server-only ones.
        /// </summary>
        static void Discover()
        {
            var types = AllTypes().ToList();
            var T = typeof(Entity);
            var tB = typeof(EntityBehavior);
            var fr = typeof(float);

            // Only OnGameTick(float) declared on each exact type is taken, so every override gets
            // its own probe; Register drops the nulls from types without one.
            foreach (var t in types)
            {
                if (t.ContainsGenericParameters) continue;
                // Behaviours are split by runtime type at run time, so a base method called on
                // many subclasses still shows each subclass.
                if (T.IsAssignableFrom(t)) // существа — по коду существа
                    Register(Declared(t, "OnGameTick", fr), "существа", Disc.EntityCode);
                else if (tB.IsAssignableFrom(t)) // поведения — по типу поведения
                    Register(Declared(t, "OnGameTick", fr), "поведение существ", Disc.InstanceType);
            }

            // Tick listeners are split by the handler they run, via TickDisc.
            ByName("Vintagestory.Common.GameTickListener", "OnTriggered", "тики", Disc.TickHandler);
            ByName("Vintagestory.Common.GameTickListenerBlock", "OnTriggered", "тики блоков", Disc.TickHandler);

            // создатели мусора — по вызывающему, ×8 по выборке
            ByName("System.Version", ".ctor", "создатели", Disc.Caller);
            // Caller probes record only every CreatorEvery-th call, keyed by the first outside
            // calling method; their tables are scaled by Weight.
            ByName("System.Version", "Parse", "создатели", Disc.Caller);
            ByName("System.Version", "TryParse", "создатели", Disc.Caller);
            ByName("System.Version", "ToString", "создатели", Disc.Caller);
            ByName("System.String", "Split", "создатели", Disc.Caller);
            ByName("System.String", "Format", "создатели", Disc.Caller);
            ByName("System.String", "Join", "создатели", Disc.Caller);
            ByName("System.Text.RegularExpressions.Regex", ".ctor", "создатели", Disc.Caller);
            ByName("System.Text.RegularExpressions.Regex", "IsMatch", "создатели", Disc.Caller);
            ByName("System.Text.RegularExpressions.Regex", "Replace", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Config.Lang", "Get", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Config.Lang", "GetL", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Config.Lang", "GetMatching", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Common.AssetLocation", ".ctor", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Common.AssetLocation", "Clone", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Common.AssetLocation", "ToString", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Common.AssetLocation", "ToShortString", "создатели", Disc.Caller);
            ByName("Vintagestory.API.Common.AssetLocation", "Create", "создатели", Disc.Caller);

            // Chunk data methods are measured whole, without a split.
            foreach (var m in new[] { "DecompressFrom", "CompressInto", "CopyBlocksTo", "UnpackBlocksTo", "CreateNew",
                "EmptyAndReuseArrays", "OldStyleUnpack", "CreateNewDataFromOld", "ClearBlocksAndPrepare" })
                ByName("Vintagestory.Common.ChunkData", m, "чанки", Disc.None);

            // Client targets: dialogs, client systems, renderers, event handlers, network
            // channels, chunk tessellation, redraw requests, frame and task methods.
            if (isClient)
            {
                // Subclasses of this system type contribute their per-frame hooks and every method
                // whose name starts with Handle and contains Packet; the base type itself is
                // skipped.
                var cs = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSystem");
                var gd = typeof(GuiDialog);

                foreach (var t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    // Dialogs register three per-frame hooks each, split by dialog type at run
                    // time.
                    if (gd.IsAssignableFrom(t))
                    {
                        Register(Declared(t, "OnRenderGUI", fr), "окна", Disc.InstanceType);
                        Register(Declared(t, "OnBeforeRenderFrame3D", fr), "окна", Disc.InstanceType);
                        Register(Declared(t, "OnFinalizeFrame", fr), "окна", Disc.InstanceType);
                    }
                    else if (cs != null && cs.IsAssignableFrom(t) && t != cs)
                        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                            if (m.Name == "OnSeperateThreadGameTick" || m.Name == "OnNewFrameReadOnlyMainThread" || m.Name == "OnBeforeFrame" || m.Name == "OnFinalizeFrame"
                                || (m.Name.StartsWith("Handle") && m.Name.Contains("Packet")))
                                Register(m, m.Name.StartsWith("Handle") ? "пакеты движка" : "системы", Disc.None);
                }
                // Рендереры — те, что сейчас подписаны на стадии отрисовки.
                foreach (var m in RendererMethods())
                    Register(m, "рендереры", Disc.InstanceType);

                // Обработчики событий — из подписок API и менеджера событий клиента.
                try
                {
                    // The client event manager is found as whichever world field has that type;
                    // the handlers in both it and the API event object are probed.
                    var world = (api as ICoreClientAPI).World;
                    var cemT = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
                    var cemF = world.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).FirstOrDefault(x => x.FieldType == cemT);
                    EventHandlers(api.Event);
                    EventHandlers(cemF?.GetValue(world));
                }
                catch (Exception ex) { notes.Append("\nобработчики событий: " + ex.Message); }

                // Входящие пакеты: конкретный обработчик сообщения по его номеру.
                ByName("Vintagestory.Client.NoObf.NetworkChannel", "OnPacket", "сеть модов", Disc.NetHandler);
                // Mod network channels, both kinds, are split per message handler via NetDisc.
                ByName("Vintagestory.Client.NoObf.UdpNetworkChannel", "OnPacket", "сеть модов", Disc.NetHandler);
                ByName("Vintagestory.Client.NoObf.SystemNetworkProcess", "TryReadPacket", "сеть", Disc.None);
                // Nested types of the network process class are searched for any method whose name
                // contains ProcessInBackground, so the background reading work gets its own
                // probes.
                var snp = AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemNetworkProcess");
                if (snp != null)
                    foreach (var nt in snp.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                        foreach (var m in nt.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                            if (m.Name.Contains("ProcessInBackground")) Register(m, "сеть", Disc.None);

                // Chunk tessellation pipeline steps, grouped together without a split.
                foreach (var m in new[] { "TesselateChunk", "OnSeperateThreadGameTick", "OnBeforeFrame" })
                    ByName("Vintagestory.Client.NoObf.ChunkTesselatorManager", m, "чанки", Disc.None);
                foreach (var m in new[] { "BeginProcessChunk", "NowProcessChunk", "BuildExtendedChunkData", "populateTesselatedChunkPart",
                    "CalculateVisibleFaces", "BuildBlockPolygons", "BuildDecorPolygons" })
                    ByName("Vintagestory.Client.NoObf.ChunkTesselator", m, "чанки", Disc.None);
                ByName("Vintagestory.Client.NoObf.ChunkRenderer", "AddTesselatedChunk", "чанки", Disc.None);
                // Redraw requests are Caller probes: rows are keyed by who asked for the redraw
                // and reported separately, ordered by call count.
                ByName("Vintagestory.Client.NoObf.ClientWorldMap", "MarkChunkDirty", Redraw, Disc.Caller);
                ByName("Vintagestory.Client.NoObf.ClientWorldMap", "MarkBlockDirty", Redraw, Disc.Caller);
                ByName("Vintagestory.Client.NoObf.ClientWorldMap", "MarkBlockModified", Redraw, Disc.Caller);
                ByName("Vintagestory.API.Common.BlockEntity", "MarkDirty", Redraw, Disc.Caller);
                ByName("Vintagestory.Client.NoObf.ClientChunk", "CreateNewCompressed", "чанки", Disc.None);
                ByName("Vintagestory.Client.NoObf.ClientChunkDataPool", "Request", "чанки", Disc.None);
                ByName("Vintagestory.Client.NoObf.ClientMain", "ExecuteMainThreadTasks", "задачи", Disc.None);
                ByName("Vintagestory.Client.NoObf.ClientMain", "TriggerRenderStage", "кадр", Disc.None);
                ByName("Vintagestory.Client.NoObf.ClientMain", "MainRenderLoop", "кадр", Disc.None);
                var cem = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
                // Every Trigger method of the event manager becomes a probe; TriggerRenderStage
                // keeps the frame group it was registered with above.
                if (cem != null) foreach (var m in cem.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (m.Name.StartsWith("Trigger") && m.Name != "TriggerRenderStage") Register(m, "события", Disc.None);
                var clientMain = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
                // This id gets a special prefix that wraps the queued Action instead of timing the
                // enqueue call.
                taskMid = Register(AccessTools.Method(clientMain, "EnqueueMainThreadTask"), "задачи главного потока", Disc.None);
            }
            else
            {
                // Server targets: server systems, network handlers, engine packets, main-thread
                // tasks, Process as the tick boundary, and event triggers.
                var ss = AccessTools.TypeByName("Vintagestory.Server.ServerSystem");
                foreach (var t in types)
                {
                    // Only concrete subclasses of the server system type are scanned; both
                    // spellings of the separate-thread tick name are accepted below.
                    if (ss == null || !ss.IsAssignableFrom(t) || t == ss || t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        if (m.Name == "OnServerTick" || m.Name == "OnSeparateThreadTick" || m.Name == "OnSeperateThreadTick")
                            Register(m, "системы", Disc.None);
                }

                ByName("Vintagestory.Server.NetworkChannel", "OnPacket", "сеть модов", Disc.NetHandler);
                // Engine packets handled on the main thread are split by packet id via PktDisc.
                ByName("Vintagestory.Server.ServerMain", "HandleClientPacket_mainthread", "пакеты движка", Disc.ClientPacket);

                ByName("Vintagestory.Server.ServerMain", "ProcessMainThreadTasks", "задачи", Disc.None);
                // The exit of Process marks the end of a server tick, and End calls FrameBoundary
                // from there.
                processMid = Register(AccessTools.Method(AccessTools.TypeByName("Vintagestory.Server.ServerMain"), "Process"), "кадр", Disc.None);
                try { EventHandlers(api.Event); } catch (Exception ex) { notes.Append("\nобработчики событий: " + ex.Message); }
                var sem = AccessTools.TypeByName("Vintagestory.Server.ServerEventManager");
                if (sem != null) foreach (var m in sem.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (m.Name.StartsWith("Trigger")) Register(m, "события", Disc.None);
                taskMid = Register(AccessTools.Method(AccessTools.TypeByName("Vintagestory.Server.ServerMain"), "EnqueueMainThreadTask"), "задачи главного потока", Disc.None);

                // Added only when the common event manager type exists.
                if (AccessTools.TypeByName("Vintagestory.Common.EventManager") != null)
                    ByName("Vintagestory.Common.EventManager", "TriggerGameTick", "тики", Disc.None);
            }
        }

        /// <summary>Методы OnRenderFrame всех рендереров, подписанных сейчас на стадии отрисовки
        /// в менеджере событий клиента. Тип берётся с самого объекта рендерера.</summary>
        static IEnumerable<MethodBase> RendererMethods()
        {
            // Renderer lookup works on live subscriptions. It reads the per-stage handler lists of
            // the client event manager, takes each handler's renderer and collects the distinct
            // runtime types. It is an iterator, so this runs only when Discover enumerates it.
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var cem = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
            var rh = AccessTools.TypeByName("Vintagestory.Client.NoObf.RenderHandler");
            // Missing private fields or a missing manager instance end the scan with a note
            // instead of an exception.
            var byStage = cem == null ? null : AccessTools.Field(cem, "renderersByStage");
            var fRen = rh == null ? null : AccessTools.Field(rh, "Renderer");
            var world = (api as ICoreClientAPI).World;
            // The manager instance is whichever world field has its exact type.
            var cemF = world.GetType().GetFields(F).FirstOrDefault(x => x.FieldType == cem);
            var emObj = cemF?.GetValue(world);
            if (byStage == null || fRen == null || emObj == null)
                 notes.Append($"\nрендереры: менеджер событий не найден");
            else
            {
                var types = new HashSet<Type>();
                // Each array element is expected to be an enumerable list of handler objects;
                // anything else is skipped.
                if (byStage.GetValue(emObj) is Array stages)
                {
                    foreach (var stage in stages)
                    {
                        if (stage is not System.Collections.IEnumerable list) continue;
                        foreach (var h in list)
                        {
                            if (h == null) continue;
                            // Handler entries whose renderer field is not an IRenderer are
                            // ignored.
                            if (fRen.GetValue(h) is not IRenderer rr) continue;
                            types.Add(rr.GetType());
                            // У DummyRenderer работа идёт в его делегате action: зонд ставим и на него.
                            if (rr is DummyRenderer dr && dr.action != null) RegisterDelegate(dr.action, "рендереры (действия)");
                        }
                    }
                }
                // The exact renderer signature looked up on each collected type.
                var args = new[] { typeof(float), typeof(EnumRenderStage) };
                foreach (var t in types)
                {
                    // Сначала метод на самом типе, иначе — по карте интерфейса.
                    MethodInfo hr = null;
                    // Without DeclaredOnly, the lookup also finds an inherited implementation.
                    // Register then maps it to the base class's method, so types sharing one
                    // implementation share a probe, split by InstanceType at run time.
                    try { hr = t.GetMethod("OnRenderFrame", F, null, args, null); } catch { }
                    // An explicitly implemented interface method has a different name, so it is
                    // found through the interface map instead.
                    if (hr == null)
                        try
                        {
                            var im = t.GetInterfaceMap(typeof(IRenderer));
                            int k = Array.FindIndex(im.InterfaceMethods, x => x.Name == "OnRenderFrame");
                            if (k >= 0) hr = im.TargetMethods[k];
                        }
                        catch { }
                    // The profiler's own frame marker is excluded by type, since its declaring
                    // type is the nested class and not DeepProbe.
                    if (hr != null && hr.DeclaringType != typeof(FrameWatch)) yield return hr;
                }
            }
        }

        /// <summary>
        /// Registers every method in a delegate's invocation list and returns how many were
        /// accepted; for a lambda this is its compiler-generated method.
        /// </summary>
        static int RegisterDelegate(Delegate d, string group)
        {
            int n = 0;
            if (d == null) return 0;
            // A multicast delegate contributes each subscriber separately.
            foreach (var x in d.GetInvocationList())
                if (x.Method != null && Register(x.Method, group, Disc.None) >= 0) n++;
            return n;
        }

        /// <summary>Обработчики событий — из полей-делегатов и списков делегатов объекта событий.
        /// Вложенные менеджеры событий (поля с EventManager или EventAPI в имени типа) обходятся тоже,
        /// не больше восьми объектов.</summary>
        static void EventHandlers(object root)
        {
            // Scans an event object breadth-first. Delegate fields are registered, collections of
            // delegates are enumerated, and nested event managers are queued. The visited set is
            // capped at eight objects.
            if (root == null) return;
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var q = new Queue<object>();
            q.Enqueue(root);
            int added = 0;
            // The loop stops once eight distinct objects have been seen, whatever is still queued.
            while (q.Count > 0 && seen.Count < 8)
            {
                var o = q.Dequeue();
                // Reference equality keeps distinct objects with overridden Equals apart and stops
                // cycles between managers.
                if (!seen.Add(o)) continue;
                for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        object v;
                        try { v = f.GetValue(o); } catch { continue; }
                        if (v == null) continue;
                        // The field type's last generic argument must be a delegate type before
                        // the collection is enumerated; each element that is itself a delegate is
                        // registered.
                        if (v is Delegate d) added += RegisterDelegate(d, "обработчики событий");
                        else if (v is System.Collections.IEnumerable en && !(v is string)
                            && f.FieldType.IsGenericType && typeof(Delegate).IsAssignableFrom(f.FieldType.GetGenericArguments().Last()))
                        { try { foreach (var x in en) if (x is Delegate xd) added += RegisterDelegate(xd, "обработчики событий"); } catch { } }
                        else if (f.FieldType.Name.Contains("EventManager") || f.FieldType.Name.Contains("EventAPI"))
                            q.Enqueue(v);
                    }
            }
            notes.Append("\nобработчиков событий под зондом: " + added);
        }

        /// <summary>Собирает в динамической сборке по заглушке на каждый метод: заглушка кладёт номер зонда,
        /// передаёт свои аргументы и зовёт нужный префикс. Общий постфикс Q зовёт Post.
        /// Если сборка не собралась, остаются медленные префиксы.</summary>
        static void BuildStubs()
        {
            // Allocated before anything can fail, so if the build throws, every entry stays null
            // and every probe takes the slow path.
            stubs = new MethodInfo[methods.Count];
            try
            {
                // One dynamic module is kept for the whole process. Each call defines a new type
                // in it, numbered by stubBatch, because a type name cannot be defined twice in the
                // same module.
                if (stubModule == null)
                {
                    var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("lhdeepstubs"), AssemblyBuilderAccess.Run);
                    stubModule = asm.DefineDynamicModule("lhdeepstubs");
                }
                // Abstract plus sealed makes a static class holding only the stubs.
                var tb = stubModule.DefineType("LHDeepStubs" + (stubBatch++), TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
                var byRef = typeof(Fr).MakeByRefType();
                var names = new string[methods.Count];
                for (int i = 0; i < methods.Count; i++)
                {
                    // The task probe gets no stub; its null entry makes PatchProbe use
                    // PreTaskClient or PreTaskServer.
                    if (i == taskMid) continue;     // задачи главного потока идут через свой префикс
                    var m = methods[i];
                    var d = discs[i];
                    string wrap;
                    Type[] pars; string[] parNames;
                    // The wrapper choice mirrors PatchProbeSlow, so both paths split and measure
                    // calls the same way.
                    if (d == Disc.Caller) { wrap = nameof(PreCId); pars = new[] { byRef }; parNames = new[] { "__state" }; }
                    else if (d == Disc.NetHandler) { wrap = nameof(PreNetId); pars = new[] { typeof(object), typeof(object), byRef }; parNames = new[] { "__instance", "__0", "__state" }; }
                    else if (d == Disc.ClientPacket) { wrap = nameof(PrePktId); pars = new[] { typeof(object), byRef }; parNames = new[] { "__0", "__state" }; }
                    else if (m.IsStatic || d == Disc.None) { wrap = nameof(PreSId); pars = new[] { byRef }; parNames = new[] { "__state" }; }
                    else { wrap = nameof(PreIId); pars = new[] { typeof(object), byRef }; parNames = new[] { "__instance", "__state" }; }
                    // Each stub takes the wrapper's parameters minus the leading id. The names are
                    // Harmony's injection names, so Harmony supplies the instance, first argument
                    // and state to the stub.
                    var stub = tb.DefineMethod(names[i] = "P" + i, MethodAttributes.Static | MethodAttributes.Public, typeof(void), pars);
                    // __state is marked out, which Harmony needs to treat the Fr as state produced
                    // by the prefix and handed to the postfix.
                    for (int p = 0; p < parNames.Length; p++)
                        stub.DefineParameter(p + 1, parNames[p] == "__state" ? ParameterAttributes.Out : ParameterAttributes.None, parNames[p]);
                    var il = stub.GetILGenerator();
                    il.Emit(OpCodes.Ldc_I4, i);
                    // The IL pushes the constant id, then forwards every stub argument unchanged
                    // and calls the wrapper. For id 5 with PreIId: ldc.i4 5, ldarg 0, ldarg 1,
                    // call, ret. This replaces the dictionary lookup the slow prefixes do.
                    for (int p = 0; p < pars.Length; p++) il.Emit(OpCodes.Ldarg, (short)p);
                    il.Emit(OpCodes.Call, AccessTools.Method(typeof(DeepProbe), wrap));
                    il.Emit(OpCodes.Ret);
                }
                // One postfix Q for all stubs: it receives the state by value and passes it to
                // Post.
                var post = tb.DefineMethod("Q", MethodAttributes.Static | MethodAttributes.Public, typeof(void), new[] { typeof(Fr) });
                post.DefineParameter(1, ParameterAttributes.None, "__state");
                var pi = post.GetILGenerator();
                pi.Emit(OpCodes.Ldarg_0);
                pi.Emit(OpCodes.Call, AccessTools.Method(typeof(DeepProbe), nameof(Post)));
                pi.Emit(OpCodes.Ret);
                // Creating the type is what can fail on some runtimes; the catch below then leaves
                // the slow path in place for all probes.
                var type = tb.CreateType();
                stubPost = type.GetMethod("Q", BindingFlags.Public | BindingFlags.Static);
                // Task and skipped ids keep a null entry.
                for (int i = 0; i < methods.Count; i++)
                    if (names[i] != null) stubs[i] = type.GetMethod(names[i], BindingFlags.Public | BindingFlags.Static);
            }
            catch (Exception ex) { notes.Append("\nзаглушки префиксов не собрались (беру медленные): " + ex.Message); }
        }

        /// <summary>Быстрый способ: патч на готовую заглушку и общий постфикс. Если заглушки нет
        /// или патч не встал — снимаем его и ставим медленный префикс.</summary>
        static bool PatchProbe(int id)
        {
            // The stub is used only when both it and the shared postfix exist.
            var stub = id < stubs.Length && stubPost != null ? stubs[id] : null;
            if (stub != null)
                try { harmony.Patch(methods[id], new HarmonyMethod(stub), new HarmonyMethod(stubPost)); stubOk++; return true; }
                catch { try { harmony.Unpatch(methods[id], HarmonyPatchType.All, HarmonyId); } catch { } }
            return PatchProbeSlow(id);
        }
        /// <summary>
        /// Patches with the generic prefixes that look up the probe id through __originalMethod on
        /// every call; returns false and writes a note when Harmony refuses the method.
        /// </summary>
        static bool PatchProbeSlow(int id)
        {
            var m = methods[id];
            var d = discs[id];
            try
            {
                HarmonyMethod pre;
                // The task probe gets only a prefix: it swaps the queued Action for a measuring
                // wrapper, and the enqueue call itself is not timed.
                if (id == taskMid) pre = new HarmonyMethod(typeof(DeepProbe), isClient ? nameof(PreTaskClient) : nameof(PreTaskServer));
                else if (d == Disc.Caller) pre = new HarmonyMethod(typeof(DeepProbe), nameof(PreC));
                else if (d == Disc.NetHandler) pre = new HarmonyMethod(typeof(DeepProbe), nameof(PreNet));
                else if (d == Disc.ClientPacket) pre = new HarmonyMethod(typeof(DeepProbe), nameof(PrePkt));
                else pre = (m.IsStatic || d == Disc.None) ? new HarmonyMethod(typeof(DeepProbe), nameof(PreS)) : new HarmonyMethod(typeof(DeepProbe), nameof(PreI));
                // No postfix for the task probe, since WrapTask closes its own measurement.
                HarmonyMethod post = id == taskMid ? null : new HarmonyMethod(typeof(DeepProbe), nameof(Post));
                harmony.Patch(m, pre, post);
                return true;
            }
            catch (Exception ex)
            {
                // Failure notes stop after about 6000 characters, so the report header stays
                // readable.
                if (notes.Length < 6000) notes.Append($"\nне встал зонд {Name(m)}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        // ───────────────────────────── префиксы и постфикс ─────────────────────────────

        static Stat GetStat(int id, object d) =>
            stats.GetOrAdd((id, d), k => new Stat { Mid = k.Item1, D = k.Item2 });

        /// <summary>
        /// Starts one measurement and returns its state. oA/oT were read at prefix entry; the gap
        /// from there to now is charged as probe overhead. The parent's nested totals are saved in
        /// the frame and zeroed for this call. The start readings are taken last, so the prefix's
        /// own work stays out of this call's window.
        /// </summary>
        static Fr Begin(Stat s, long oA, long oT)
        {
            if (!threadSeen) SeeThread();
            // c is the count before this call, so stacks are sampled on calls 1, 50 and 1000, then
            // every 5000th (c = 4999, 9999, …).
            var c = Volatile.Read(ref s.Calls);
            if (c == 0 || c == 49 || c == 999 || c % 5000 == 4999) SampleStack(s);
            long eA = GC.GetAllocatedBytesForCurrentThread(), eT = Stopwatch.GetTimestamp();
            // Prefix cost is added before the snapshot below. Enclosing probes subtract it,
            // because it falls between their snapshot and their End, while this call's window
            // starts after it.
            ovA += eA - oA; ovT += eT - oT;
            // SavA/SavT carry the parent's nested totals; OvA/OvT let End find how much overhead
            // nested probes added during this call.
            var f = new Fr { S = s, SavA = childA, SavT = childT, OvA = ovA, OvT = ovT };
            // Zeroed so End sees only the inclusive totals of probes nested directly inside this
            // call.
            childA = 0; childT = 0;
            f.A = GC.GetAllocatedBytesForCurrentThread();
            f.T = Stopwatch.GetTimestamp();
            return f;
        }

        static long OA => GC.GetAllocatedBytesForCurrentThread();
        static long OT => Stopwatch.GetTimestamp();

        /// <summary>
        /// Closes a measurement. With overhead removed, the inclusive time is the wall window; the
        /// exclusive time also drops the nested probes' inclusive totals. The call then folds into
        /// the parent's nested totals and the row counters. For example, a 1000-tick window with
        /// 120 ticks of nested overhead gives 880 inclusive; with 300 nested, 580 exclusive.
        /// </summary>
        static void End(Fr fr)
        {
            var s = fr.S;
            // A default state means the prefix measured nothing, so there is nothing to close.
            if (s == null) return;   // префикс ничего не начал
            long t = Stopwatch.GetTimestamp(), a = GC.GetAllocatedBytesForCurrentThread();
            long incT = t - fr.T - (ovT - fr.OvT), incB = a - fr.A - (ovA - fr.OvA);
            // Overhead estimates can exceed a very short window, so negative results are clamped
            // to zero.
            if (incT < 0) incT = 0; if (incB < 0) incB = 0;
            long exT = incT - childT, exB = incB - childA;
            if (exT < 0) exT = 0; if (exB < 0) exB = 0;
            // родителю отдаём его прежние вложенные плюс всё включительное этого вызова
            childT = fr.SavT + incT; childA = fr.SavA + incB;
            // After phase one ends, only the nesting bookkeeping above continues.
            if (!on) return;
            // Row totals use interlocked adds, because one row can be hit from several threads.
            Interlocked.Increment(ref s.Calls);
            Interlocked.Add(ref s.InclT, incT); Interlocked.Add(ref s.InclB, incB);
            Interlocked.Add(ref s.ExclT, exT); Interlocked.Add(ref s.ExclB, exB);
            long seen;
            // Compare-and-swap retries while this call beats the stored maximum and another thread
            // changed the maximum in between.
            do { seen = Volatile.Read(ref s.MaxT); }
            while (incT > seen && Interlocked.CompareExchange(ref s.MaxT, incT, seen) != seen);
            // Main-thread counters and the frame buffer are written without locks, because only
            // the main thread reaches this branch.
            if (Environment.CurrentManagedThreadId == mainTid)
            {
                s.MainCalls++; s.MainExclB += exB; s.MainExclT += exT;
                // Exits past the buffer size in one frame are left out of the hitch breakdown
                // only.
                if (fN < fS.Length) { fS[fN] = s; fT[fN] = exT; fB[fN] = exB; fN++; }
                // тик сервера замыкается на выходе из Process
                if (s.Mid == processMid) FrameBoundary(incT * 1000.0 / Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Slow path: the probe id comes from mids on every call. An unknown method leaves the
        /// default state, which Post ignores.
        /// </summary>
        public static void PreS(MethodBase __originalMethod, out Fr __state)   // безобъектный префикс (медленный путь)
        { __state = default; if (on && mids.TryGetValue(__originalMethod, out var s)) PreSId(s, out __state); }

        /// <summary>
        /// Prefix for probes that are not split by object; every call of the probe shares the row
        /// with a null discriminator.
        /// </summary>
        public static void PreSId(int id, out Fr __state)   // безобъектный префикс: статические методы и методы без разбивки
        {
            __state = default;
            if (!on) return;
            // Entry readings are taken before any other work, so the whole prefix counts as
            // overhead.
            long eA = OA, eT = OT;
            try { __state = Begin(GetStat(id, null), eA, eT); } catch { }
        }

        /// <summary>
        /// Slow path of the per-object prefix, looking up the id the same way as PreS.
        /// </summary>
        public static void PreI(MethodBase __originalMethod, object __instance, out Fr __state)   // префикс с разбивкой по объекту (медленный путь)
        { __state = default; if (on && mids.TryGetValue(__originalMethod, out var s)) PreIId(s, __instance, out __state); }

        /// <summary>
        /// Chooses the discriminator from the probe's Disc, then starts the measurement. Any
        /// exception leaves the default state, so the call goes unmeasured rather than failing.
        /// </summary>
        public static void PreIId(int id, object __instance, out Fr __state)
        {
            __state = default;
            if (!on) return;
            long eA = OA, eT = OT;
            try
            {
                object d = null;
                switch (discs[id])
                {
                    case Disc.InstanceType: d = __instance?.GetType(); break;
                    // An entity without a code falls back to its runtime type; a non-entity
                    // instance also falls back to its type.
                    case Disc.EntityCode: d = (__instance as Entity)?.Code ?? (object)__instance?.GetType(); break;
                    // Tick listeners are split by the handler they run, cached per listener
                    // object.
                    case Disc.TickHandler: d = TickDisc(__instance); break;
                }
                __state = Begin(GetStat(id, d), eA, eT);
            }
            catch { }
        }

        /// <summary>Общий постфикс: закрывает замер, начатый префиксом. Если префикс ничего не начал — пропускаем.</summary>
        public static void Post(Fr __state)
        {
            // An empty state comes from a prefix that was off, skipped a sampled call, or threw.
            if (__state.S == null) return;
            try { End(__state); } catch { }
        }

        /// <summary>
        /// Slow path of the creator prefix.
        /// </summary>
        public static void PreC(MethodBase __originalMethod, out Fr __state)
        { __state = default; if (on && mids.TryGetValue(__originalMethod, out var s)) PreCId(s, out __state); }

        /// <summary>
        /// Prefix for Caller probes: measures a sample of calls and keys each by the first outside
        /// calling method.
        /// </summary>
        public static void PreCId(int id, out Fr __state)
        {
            __state = default;
            if (!on) return;
            long eA = OA, eT = OT;
            try
            {
                // стек дорогой: меряем каждый CreatorEvery-й вызов, итог умножаем на вес
                if (Interlocked.Increment(ref creatorCalls[id]) % CreatorEvery != 0) return;
                // The stack walk happens only on sampled calls, because it is the expensive part.
                var caller = CallerOf(methods[id].DeclaringType);
                var s = GetStat(id, caller);
                // The weight is stored on the row, so reports can scale counts, bytes and time
                // back up by 8.
                s.Weight = CreatorEvery;
                __state = Begin(s, eA, eT);
            }
            catch { }
        }

        /// <summary>
        /// Walks the current stack to the first frame that belongs to someone other than the
        /// profiler, the probed type, the stubs, Harmony replacements or early framework wrappers.
        /// It returns "assembly: type.method" for that frame, or "?" when none qualifies.
        /// </summary>
        static string CallerOf(Type self)
        {
            // Two frames are skipped, the creator prefix and its stub or slow caller; the loop
            // below skips any remaining own frames.
            var st = new StackTrace(2, false);   // пропускаем PreCId и заглушку
            for (int i = 0; i < st.FrameCount; i++)
            {
                var m = st.GetFrame(i)?.GetMethod();
                if (m == null) continue;
                var t = m.DeclaringType;
                // Frames of the probed type itself are skipped, so an overload calling another
                // overload is charged to the outside caller.
                if (t == typeof(DeepProbe) || t == self) continue;
                // Dynamic assemblies hold the stubs built here.
                if (t?.Assembly.IsDynamic == true) continue;
                var mn = m.Name;
                // пропатченные методы (DMD<…>) и патчи Harmony
                if (t == null && (mn.StartsWith("DMD<") || mn.Contains("_Patch"))) continue;
                // системные обёртки в первых кадрах пропускаем
                if (t != null && (t.Namespace?.StartsWith("System") ?? false) && i < 4) continue;
                // Frames without a declaring type keep the bare method name as the label.
                string lbl = t == null ? mn : Asm(t) + ": " + TN(t) + "." + mn;
                // The first method seen under a label is kept, so overloads sharing a label all
                // point at one MethodBase for phase two.
                if (t != null) callerMethods.TryAdd(lbl, m);   // метод вызывающего — для разбора по строкам во второй фазе
                return lbl;
            }
            return "?";
        }

        /// <summary>
        /// Label-to-method map filled by CallerOf, from which EndPhase1 picks the callers to
        /// analyse line by line.
        /// </summary>
        static readonly ConcurrentDictionary<string, MethodBase> callerMethods = new ConcurrentDictionary<string, MethodBase>();

        /// <summary>
        /// Slow path of the network prefix.
        /// </summary>
        public static void PreNet(MethodBase __originalMethod, object __instance, object __0, out Fr __state)
        { __state = default; if (on && mids.TryGetValue(__originalMethod, out var s)) PreNetId(s, __instance, __0, out __state); }

        /// <summary>
        /// Rows are split by the channel's handler for the packet's message id.
        /// </summary>
        public static void PreNetId(int id, object __instance, object __0, out Fr __state)
        {
            __state = default;
            if (!on) return;
            long eA = OA, eT = OT;
            try { __state = Begin(GetStat(id, NetDisc(__instance, __0)), eA, eT); } catch { }
        }

        /// <summary>
        /// Slow path of the engine-packet prefix.
        /// </summary>
        public static void PrePkt(MethodBase __originalMethod, object __0, out Fr __state)
        { __state = default; if (on && mids.TryGetValue(__originalMethod, out var s)) PrePktId(s, __0, out __state); }

        /// <summary>
        /// Rows are split by engine packet id.
        /// </summary>
        public static void PrePktId(int id, object __0, out Fr __state)
        {
            __state = default;
            if (!on) return;
            long eA = OA, eT = OT;
            try { __state = Begin(GetStat(id, PktDisc(__0)), eA, eT); } catch { }
        }

        /// <summary>Задача главного потока: подменяем Action на обёртку, которая меряет саму задачу
        /// в отдельной записи — на клиенте по имени задачи, на сервере по её методу.</summary>
        public static void PreTaskClient(ref Action __0, string __1)
        {
            // Harmony passes the first argument by ref, so assigning it makes the original method
            // queue the wrapper. The client splits by the task name in the second argument.
            if (!on || __0 == null || taskMid < 0) return;  // __1 — имя задачи
            try { __0 = WrapTask(__0, __1 ?? "?"); } catch { }
        }
        /// <summary>
        /// The server has no task name, so the row is keyed by the method of the innermost delegate
        /// that Unwrap reaches.
        /// </summary>
        public static void PreTaskServer(ref Action __0)
        {
            if (!on || __0 == null || taskMid < 0) return;
            // A failed unwrap leaves the original Action queued and unmeasured.
            try { __0 = WrapTask(__0, Unwrap(__0).Method); } catch { }
        }

        /// <summary>
        /// Returns an Action that measures the queued task when it finally runs, under a row chosen
        /// at enqueue time.
        /// </summary>
        static Action WrapTask(Action orig, object d)
        {
            // The row is looked up once, at enqueue, so running the task costs no dictionary
            // lookup.
            var s = GetStat(taskMid, d);
            return () =>
            {
                // Tasks that run after probes are switched off execute unmeasured.
                Fr fr = on ? Begin(s, OA, OT) : default;
                // End is in a finally block, so a throwing task still closes its measurement and
                // restores the parent's nested totals.
                try { orig(); }
                finally { if (fr.S != null) End(fr); }
            };
        }

        /// <summary>Тики: разбивка по обработчику, который вызывает слушатель тика.</summary>
        static readonly ConditionalWeakTable<object, object> tickCache = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Picks the discriminator for a tick listener from its first delegate field whose name
        /// does not contain Error. It gives a closure label, the handler method, or the listener
        /// type when there is no delegate, and caches the result per listener.
        /// </summary>
        static object TickDisc(object listener)
        {
            if (listener == null) return null;
            if (tickCache.TryGetValue(listener, out var r)) return r;
            Delegate run = null;
            // The first matching field in reflection order is used.
            foreach (var f in listener.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.Name.Contains("Error")
                    && f.GetValue(listener) is Delegate d) { run = d; break; }
            // Для замыканий берём метод внутреннего делегата и строку из замыкания, если она есть.
            object disc;
            // No delegate at all: the listener's own type becomes the row key.
            if (run == null) disc = listener.GetType();
            else
            {
                // A closure that captured a string gets a label such as "method «text»"; otherwise
                // the key is the handler's MethodInfo.
                var lbl = ClosureLabel(run);
                var st = Unwrap(run);
                // A MethodInfo key lets EndPhase1 analyse the handler itself in phase two; a
                // string key cannot be analysed.
                disc = lbl == null ? (object)st.Method
                    : MethodName(st.Method) + " «" + lbl + "»";
            }
            // The table holds listeners weakly, so cached entries do not keep removed listeners
            // alive.
            tickCache.AddOrUpdate(listener, disc);
            return disc;
        }

        /// <summary>Первая непустая строка из полей замыкания — подпись к обработчику.</summary>
        static string ClosureLabel(Delegate h)
        {
            // Only compiler-generated closure objects, whose type names start with '<', are
            // searched for a label.
            var tg = h.Target;
            // Returns null for static lambdas or ordinary object targets.
            if (tg == null || !tg.GetType().Name.StartsWith("<")) return null;
            return tg.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(tg) as string)
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
        }

        /// <summary>Спускаемся через замыкания (не больше четырёх) к делегату, который они оборачивают.</summary>
        static Delegate Unwrap(Delegate d)
        {
            // Follows at most four closure levels. For a lambda that captured an Action and calls
            // it, the result is that Action.
            for (int i = 0; i < 4 && d?.Target != null; i++)
            {
                var t = d.Target;
                // A target that is not a compiler-generated closure is the real handler's object,
                // so the search stops there.
                if (!t.GetType().Name.StartsWith("<")) break;
                Delegate nxt = null;
                foreach (var f in t.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) && f.GetValue(t) is Delegate x) { nxt = x; break; }
                // A closure without a delegate field is the innermost level.
                if (nxt == null) break;
                d = nxt;
            }
            return d;
        }

        /// <summary>
        /// Cache from (channel instance, message id) to its handler label, so reflection runs once
        /// per message type.
        /// </summary>
        static readonly ConcurrentDictionary<(object, int), object> netCache = new ConcurrentDictionary<(object, int), object>();
        /// <summary>Пакет сети мода: обработчик канала по номеру сообщения → имя его метода.</summary>
        static object NetDisc(object channel, object packet)
        {
            // A missing channel or packet falls back to the row with a null discriminator.
            if (channel == null || packet == null) return null;
            // The field is resolved from the first packet's type and reused for every later
            // packet.
            fMsgId ??= AccessTools.Field(packet.GetType(), "MessageId");
            // Without the field, id -1 is used, which always produces the fallback label.
            int id = fMsgId == null ? -1 : (int)fMsgId.GetValue(packet);
            // The lambda uses the key's channel and id, so the cached value matches the entry it
            // is stored under.
            return netCache.GetOrAdd((channel, id), k =>
            {
                var f = isClient ? (fHandlersC ??= AccessTools.Field(channel.GetType(), "handlers"))
                                 : (fHandlersS ??= AccessTools.Field(channel.GetType(), "handlers"));
                // The handlers array is indexed by message id; an out-of-range id or a
                // non-delegate entry gives the fallback label.
                if (f?.GetValue(k.Item1) is Array arr && k.Item2 >= 0 && k.Item2 < arr.Length && arr.GetValue(k.Item2) is Delegate d)
                {
                    var r = Unwrap(d);
                    return MethodName(r.Method) + " (сообщение " + k.Item2 + ")";
                }
                // Fallback label: channel type name plus message id.
                return channel.GetType().Name + " сообщение " + k.Item2;
            });
        }

        /// <summary>
        /// Labels for ids 0 to 511 are built once, so splitting packets on the hot path allocates
        /// no strings.
        /// </summary>
        static readonly string[] pktNames = Enumerable.Range(0, 512).Select(i => "пакет " + i).ToArray();
        /// <summary>
        /// Returns the label of the engine packet id inside the received client packet.
        /// </summary>
        static object PktDisc(object rcp)
        {
            if (rcp == null) return null;
            // Field handles are cached from the first objects seen.
            fPacket ??= AccessTools.Field(rcp.GetType(), "packet");
            var p = fPacket?.GetValue(rcp);
            // A received packet without an inner packet gets its own row.
            if (p == null) return "без пакета";
            fPacketId ??= AccessTools.Field(p.GetType(), "Id");
            int id = fPacketId == null ? -1 : (int)fPacketId.GetValue(p);
            // Ids outside 0 to 511 share one row.
            return id < 0 || id >= pktNames.Length ? "пакет ?" : pktNames[id];
        }

        [ThreadStatic] static bool sampling;
        /// <summary>
        /// Records the current stack under a row. At most 6 distinct stacks are kept; later samples
        /// that match one are counted against it, and new ones only raise StackOther.
        /// </summary>
        static void SampleStack(Stat s)
        {
            // Reading frames builds Version objects, which are probed too: a nested sample would
            // recurse without end.
            if (sampling) return;
            sampling = true;
            try
            {
                // Frames are read with file information, so the runtime can supply file:line when
                // a pdb is available.
                var sf = new StackTrace(3, true);   // пропустить PreSId и службу
                var sb = new StringBuilder();
                int n = 0;
                // Up to 12 outside frames are kept; own frames and stub frames are skipped without
                // counting.
                for (int i = 0; i < sf.FrameCount && n < 12; i++)
                {
                    var fr = sf.GetFrame(i);
                    var m = fr?.GetMethod();
                    // Frames of the profiler itself are skipped.
                    if (m == null || m.DeclaringType == typeof(DeepProbe)) continue;
                    if (m.DeclaringType?.Assembly.IsDynamic == true) continue;   // наши заглушки
                    sb.Append("\n        ← ").Append(FrameText(fr, m));
                    n++;
                }
                var key = sb.ToString();
                s.Stacks ??= new ConcurrentDictionary<string, int>();
                // Once six stacks are stored, a sample with an unseen key only raises StackOther.
                if (s.Stacks.Count >= 6 && !s.Stacks.ContainsKey(key)) Interlocked.Increment(ref s.StackOther);
                else s.Stacks.AddOrUpdate(key, 1, (_, v) => v + 1);
            }
            catch { }
            finally { sampling = false; }
        }

        /// <summary>
        /// Formats one stack frame. It uses the runtime's file:line when available, else a source
        /// line from the assembly's pdb at that IL offset, else the hexadecimal IL offset.
        /// </summary>
        static string FrameText(StackFrame fr, MethodBase m)
        {
            var t = m.DeclaringType;
            var head = t == null ? m.Name : Asm(t) + ": " + TN(t) + "." + m.Name;
            var file = fr.GetFileName();
            int line = fr.GetFileLineNumber();
            int il = fr.GetILOffset();
            // Runtime-supplied file information wins.
            if (!string.IsNullOrEmpty(file) && line > 0) return head + " (" + Path.GetFileName(file) + ":" + line + ")";
            // LineOf reads the pdb directly, which also covers embedded pdbs the runtime did not
            // resolve.
            var lbl = t != null && il >= 0 ? LineOf(m, il) : null;
            // For example, IL offset 26 without a pdb prints as "+IL_001A".
            return lbl != null ? head + " (" + lbl + ")" : (il >= 0 ? head + " +IL_" + il.ToString("X4") : head);
        }

        /// <summary>
        /// Scratch table reused by every hitch; only the thread that calls FrameBoundary uses it.
        /// </summary>
        static readonly Dictionary<Stat, (long t, long b)> frameAgg = new Dictionary<Stat, (long t, long b)>();

        /// <summary>Граница кадра/тика: счёт кадров, худший кадр; для долгого кадра — строка
        /// с главными зондами этого кадра и поколением сборки, если она была.</summary>
        static void FrameBoundary(double ms)
        {
            // Outside phase one, only the buffer is reset, so old exits never leak into a later
            // frame.
            if (!on) { fN = 0; return; }
            // Counts every boundary while probes are on; BuildReport1 turns the count into frames
            // or ticks per second.
            frameCount++;
            if (ms > worstFrame) worstFrame = ms;
            // Counts are read at each boundary and compared with the previous boundary below.
            int g0c = GC.CollectionCount(0), g1c = GC.CollectionCount(1), g2c = GC.CollectionCount(2);
            // A 73 ms frame, for example, is over the 50 ms limit and gets a line once fewer than
            // 400 exist.
            if (ms > HitchMs)
            {
                hitchCount++;
                // Once 400 lines exist, hitches are still counted but no longer described.
                if (hitchLines.Count < 400)
                {
                    frameAgg.Clear();
                    // Sums exclusive ticks and bytes per row over this frame's buffered exits.
                    for (int i = 0; i < fN; i++)
                    {
                        frameAgg.TryGetValue(fS[i], out var h);
                        frameAgg[fS[i]] = (h.t + fT[i], h.b + fB[i]);
                    }
                    // The highest generation whose count rose since the previous boundary names
                    // the collection, since a gen2 collection also raises the lower counts.
                    var gc = g2c > hg2 ? "GC gen2" : g1c > hg1 ? "GC gen1" : g0c > hg0 ? "GC gen0" : "без GC";
                    // Top seven rows by exclusive time within the frame, each with milliseconds
                    // and megabytes.
                    var top = frameAgg.OrderByDescending(x => x.Value.t).Take(7)
                        .Select(x => $"{Name(x.Key)} {x.Value.t * 1000.0 / Stopwatch.Frequency:0.0} мс/{x.Value.b / MB:0.0} МБ");
                    // Wall-clock timestamp, frame length, collection marker and probe exit count
                    // prefix the breakdown.
                    hitchLines.Add($"{DateTime.Now:HH:mm:ss.fff} кадр {ms:0} мс ({gc}, зондов в кадре {fN}): " + string.Join("; ", top));
                }
            }
            // Baselines move to this boundary, and the buffer restarts for the next frame.
            hg0 = g0c; hg1 = g1c; hg2 = g2c; fN = 0;
        }

        // ───────────────────────────── результат ─────────────────────────────

        static void EndPhase1()
        {
            try
            {
                // Probes are switched off before unpatching, so calls still inside a probe stop
                // adding to the rows.
                on = false;
                // The real elapsed time is used as the denominator, since the callback may fire
                // late.
                phase1Sec = (Stopwatch.GetTimestamp() - t0) / (double)Stopwatch.Frequency;
                // Stopping the listener freezes the type table that BuildReport1 reads.
                listener?.Stop(); listener = null;
                if (frameWatch != null && api is ICoreClientAPI ca2) { ca2.Event.UnregisterRenderer(frameWatch, EnumRenderStage.Before); frameWatch = null; }
                // Removes every probe of this run, stubs and slow prefixes alike.
                harmony.UnpatchAll(HarmonyId);
                // The report is built now, while rows, hitch lines and type stats still describe
                // phase one.
                report1 = BuildReport1();

                // цели второй фазы: верхние строки таблиц первой
                drillTargets.Clear();
                // Snapshot of the rows, used for the three target picks below.
                var rows = stats.Values.ToList();
                // Adds up to n new targets from rows in the given order. Each row maps to the
                // method worth analysing. Rows with no method to analyse are skipped, and
                // duplicates do not use up the quota.
                void Take(IEnumerable<Stat> src, int n)
                {
                    foreach (var s in src)
                    {
                        if (n <= 0) break;
                        // Default target: the probed method itself.
                        var m = methods[s.Mid];
                        // Caller rows analyse the recorded caller rather than the library method;
                        // a "?" label has no method and is skipped.
                        if (discs[s.Mid] == Disc.Caller)
                        {
                            // The label must be a string with an entry in callerMethods; otherwise
                            // the row is skipped.
                            if (!(s.D is string cl) || !callerMethods.TryGetValue(cl, out m)) continue;   // разбираем вызывающего
                        }
                        else if (s.D is MethodInfo dm) m = dm;
                        else if (discs[s.Mid] == Disc.TickHandler || discs[s.Mid] == Disc.NetHandler || discs[s.Mid] == Disc.ClientPacket)
                            continue;   // без метода обработчика разбирать нечего
                        else if (s.D is Type ty && discs[s.Mid] == Disc.InstanceType) m = OverrideOf(ty, methods[s.Mid]) ?? m;
                        // n drops only for a new, analysable method, so overlap between the lists
                        // does not shrink a pick.
                        if (Drillable(m) && !drillTargets.Contains(m)) { drillTargets.Add(m); n--; }
                    }
                }
                // Up to 12 by own memory, 12 more by own time, then 10 creators' callers by
                // weighted bytes: at most 34 distinct methods.
                Take(rows.Where(s => discs[s.Mid] != Disc.Caller).OrderByDescending(s => s.ExclB), 12);
                Take(rows.Where(s => discs[s.Mid] != Disc.Caller).OrderByDescending(s => s.ExclT), 12);
                Take(rows.Where(s => discs[s.Mid] == Disc.Caller).OrderByDescending(s => s.ExclB * s.Weight), 10);

                int ok = 0, bad = 0;
                var sw = Stopwatch.StartNew();
                // Each target is rewritten on its own, so one failure only raises the bad count.
                foreach (var m in drillTargets)
                {
                    // The rewrite is done by DrillTranspiler; it calls NewSite, which raises siteN
                    // reported below.
                    try { harmony.Patch(m, transpiler: new HarmonyMethod(typeof(DeepProbe), nameof(DrillTranspiler))); ok++; }
                    catch (Exception ex) { bad++; if (notes.Length < 8000) notes.Append($"\nразбор не встал: {Name(m)}: {ex.GetType().Name}: {ex.Message}"); }
                }
                // siteN here is the number of sites inserted across all rewritten methods.
                notes.Append($"\nФаза 2: методов {ok}, не встало {bad}, мест {siteN}, патч {sw.ElapsedMilliseconds} мс.");
                // The window restarts here, so patch time is not part of phase two.
                t0 = Stopwatch.GetTimestamp();
                // Turned on only after all rewrites are in place, so every method starts counting
                // at the same moment.
                sitesOn = true;
                if (api is ICoreClientAPI cca) cca.ShowChatMessage($"[cyridex deep] Фаза 1 готова, разбираю по строкам {ok} методов ({phaseSec} с)…");
                // Phase two lasts the same number of seconds as phase one was asked to run.
                api.Event.RegisterCallback(_ => EndPhase2(), phaseSec * 1000);
            }
            catch (Exception ex)
            {
                // A phase-one failure is logged, and Cleanup still runs, so Running is cleared.
                api?.Logger.Warning("[cyridex deep] фаза 1: {0}", ex);
                Cleanup();
            }
        }

        /// <summary>
        /// Walks from t up its base chain and returns the first method declared with the same name
        /// and parameter types. A subclass without its own override yields the base implementation;
        /// null when nothing matches.
        /// </summary>
        static MethodBase OverrideOf(Type t, MethodBase baseM)
        {
            try
            {
                // Parameter types come from the probed method, so the lookup matches that exact
                // signature.
                var args = baseM.GetParameters().Select(p => p.ParameterType).ToArray();
                for (var ct = t; ct != null; ct = ct.BaseType)
                {
                    var m = ct.GetMethod(baseM.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, args, null);
                    if (m != null) return m;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rejects methods that cannot be rewritten: abstract, open generic, without a declaring
        /// type, the profiler's own, framework or Harmony namespaces, or without an IL body.
        /// </summary>
        static bool Drillable(MethodBase m)
        {
            if (m == null || m.IsAbstract || m.ContainsGenericParameters || m.DeclaringType == null || m.DeclaringType.ContainsGenericParameters) return false;
            if (m.DeclaringType == typeof(DeepProbe) || m.DeclaringType == typeof(AllocMeter)) return false;
            var ns = m.DeclaringType.Namespace ?? "";
            // The filter tests the declaring type's namespace, not the assembly.
            if (ns.StartsWith("System") || ns.StartsWith("Microsoft") || ns.StartsWith("HarmonyLib")) return false;
            try { return m.GetMethodBody() != null; } catch { return false; }
        }

        // ───────────────────────────── фаза 2: разбор по строкам ─────────────────────────────

        const int MaxSites = 200000;
        /// <summary>
        /// Site tables indexed by site number and reused across runs. Each site records its method
        /// index, IL offset, label, call count, and scaled bytes and ticks.
        /// </summary>
        static readonly int[] siteMethod = new int[MaxSites], siteIl = new int[MaxSites];
        static readonly string[] siteWhat = new string[MaxSites];
        static readonly long[] siteCalls = new long[MaxSites], siteB = new long[MaxSites], siteT = new long[MaxSites];
        static readonly List<MethodBase> siteMethods = new List<MethodBase>();
        static int siteN;
        /// <summary>
        /// Cached targets of the injected calls; IsSite excludes them, so the injected calls
        /// themselves never become sites.
        /// </summary>
        static readonly MethodInfo miEnter = AccessTools.Method(typeof(DeepProbe), nameof(SiteEnter));
        static readonly MethodInfo miExit = AccessTools.Method(typeof(DeepProbe), nameof(SiteExit));
        /// <summary>Методы, которые разбираются во второй фазе.</summary>
        static readonly List<MethodBase> drillTargets = new List<MethodBase>();
        /// <summary>
        /// Gate for phase two: SiteEnter records nothing while it is false.
        /// </summary>
        static volatile bool sitesOn;
        /// <summary>
        /// Only one call in eight is measured at each site; results are multiplied back by 8.
        /// </summary>
        const int SiteEvery = 8;

        /// <summary>Стек открытых мест на потоке: номер места, отметки времени и памяти, меряется ли вызов.</summary>
        [ThreadStatic] static int[] sStack; [ThreadStatic] static long[] sT, sA; [ThreadStatic] static bool[] sMeas; [ThreadStatic] static int sSp;

        /// <summary>
        /// Pushes a site onto this thread's stack. Every eighth call to the site also records start
        /// readings.
        /// </summary>
        public static void SiteEnter(int site)
        {
            // Off means nothing is pushed; SiteExit then finds no matching entry for this call.
            if (!sitesOn) return;
            // Arrays are created on first use per thread, 256 entries deep.
            sStack ??= new int[256]; sT ??= new long[256]; sA ??= new long[256]; sMeas ??= new bool[256];
            // Beyond 256 open sites on a thread, nothing is pushed.
            if (sSp >= 256) return;                  // слишком глубоко — не меряем
            // The counter counts every call on all threads, so calls 8, 16, 24, … are measured.
            bool m = Interlocked.Increment(ref siteCalls[site]) % SiteEvery == 0;  // меряем каждый SiteEvery-й вызов
            sStack[sSp] = site; sMeas[sSp] = m;
            // Allocation is read before the clock, so the timing covers as little of the reading
            // as possible.
            if (m) { sA[sSp] = GC.GetAllocatedBytesForCurrentThread(); sT[sSp] = Stopwatch.GetTimestamp(); }
            sSp++;
        }

        /// <summary>
        /// Pops back to the matching site entry and, for a measured call, adds its time and
        /// allocation multiplied by SiteEvery. A measured call of 3 µs and 2 KB adds 24 µs and 16
        /// KB.
        /// </summary>
        public static void SiteExit(int site)
        {
            // A thread that never entered a site has nothing to close.
            if (sStack == null || sSp == 0) return;
            while (sSp > 0 && sStack[sSp - 1] != site) sSp--;   // места, покинутые исключением, снимаем
            // No matching entry was found: nothing is recorded.
            if (sSp == 0) return;
            // Pops the matching entry itself.
            sSp--;
            // Skipped if this call was not sampled, or if phase two ended while it was running.
            if (!sMeas[sSp] || !sitesOn) return;
            long t1 = Stopwatch.GetTimestamp(), a1 = GC.GetAllocatedBytesForCurrentThread();
            // The time includes everything the site's call did, since nested sites only add to
            // their own totals.
            Interlocked.Add(ref siteT[site], (t1 - sT[sSp]) * SiteEvery);   // вместе со всем, что вызвано из места
            Interlocked.Add(ref siteB[site], (a1 - sA[sSp]) * SiteEvery);
        }

        /// <summary>
        /// Allocates the next site number for a method and IL offset. The method is added to
        /// siteMethods once and referred to by index; -1 means the tables are full.
        /// </summary>
        static int NewSite(MethodBase m, int il, string what)
        {
            // транспилеры могут идти из разных потоков
            lock (siteMethods)
            {
                // When the tables are full, the caller leaves the instruction as it is.
                if (siteN >= MaxSites) return -1;
                // Linear search; there are at most a few dozen analysed methods.
                int methodIdx = siteMethods.IndexOf(m);
                if (methodIdx < 0) { siteMethods.Add(m); methodIdx = siteMethods.Count - 1; }
                int s = siteN++;
                siteMethod[s] = methodIdx; siteIl[s] = il; siteWhat[s] = what;
                // Counters are zeroed because the arrays still hold the previous run's values.
                siteCalls[s] = siteB[s] = siteT[s] = 0;
                return s;
            }
        }

        /// <summary>Перед каждым местом (new, newarr, box, вызов) кладём Ldc_I4 номер и вызов SiteEnter,
        /// после — то же с SiteExit. Метки и блоки исключений переезжают на вход замера.
        /// Префикс инструкции остаётся перед своей инструкцией, tail. вместе со своим вызовом не трогается.</summary>
        public static IEnumerable<CodeInstruction> DrillTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Rewrites a method so each site is bracketed as ld site, call SiteEnter, the
            // instruction, ld site, call SiteExit. SiteEnter and SiteExit each consume their
            // integer and return void, so the operands the instruction needs are left in place.
            var list = instructions.ToList();
            var outp = new List<CodeInstruction>(list.Count * 3);
            // Running offset in the original IL bytes, used to label each site with its original
            // position.
            int offset = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var ins = list[i];
                // Offset of this instruction before moving past it; a prefixed site takes the
                // prefix's offset.
                int insOffset = offset;
                offset += Size(ins);
                // These prefixes must come immediately before their instruction, so the probe
                // brackets the prefix and its instruction together.
                bool pref = ins.opcode == OpCodes.Constrained || ins.opcode == OpCodes.Readonly || ins.opcode == OpCodes.Volatile || ins.opcode == OpCodes.Unaligned;
                // A tail-prefixed call is copied as it is, together with its call, because an exit
                // call after it would separate the call from its return.
                if (ins.opcode == OpCodes.Tailcall)
                {
                    outp.Add(ins);   // хвостовой вызов оставляем как есть
                    // The following call is consumed here, so its size also moves the offset.
                    if (i + 1 < list.Count) { offset += Size(list[i + 1]); outp.Add(list[++i]); }
                    continue;
                }
                // With a prefix, the following instruction decides whether this is a site and how
                // it is labelled.
                var site = pref && i + 1 < list.Count ? list[i + 1] : ins;
                // Everything that is not a site is copied unchanged.
                if (!IsSite(site)) { outp.Add(ins); continue; }
                int s = NewSite(__originalMethod, insOffset, What(site));
                // Tables full: this instruction is copied unchanged.
                if (s < 0) { outp.Add(ins); continue; }
                var ld = new CodeInstruction(OpCodes.Ldc_I4, s);
                // Labels and exception-block starts move to the first inserted instruction.
                // Branches into the site then run SiteEnter as well, and a try starting here
                // encloses it.
                ins.MoveLabelsTo(ld); ins.MoveBlocksTo(ld);
                outp.Add(ld);
                outp.Add(new CodeInstruction(OpCodes.Call, miEnter));
                outp.Add(ins);
                // The prefixed instruction is emitted before the exit pair, and its size is added
                // to the offset.
                if (pref) { offset += Size(list[i + 1]); outp.Add(list[++i]); }
                // Exit is emitted after the instruction, so it is skipped if the instruction
                // throws; SiteExit's stack walk drops such entries later.
                outp.Add(new CodeInstruction(OpCodes.Ldc_I4, s));
                outp.Add(new CodeInstruction(OpCodes.Call, miExit));
            }
            return outp;
        }

        /// <summary>
        /// Sites are object creation, array creation, boxing and method calls; every other opcode
        /// is copied without a probe.
        /// </summary>
        static bool IsSite(CodeInstruction ins)
        {
            // Each of these opcodes allocates or may allocate, so it is measured even without a
            // call.
            if (ins.opcode == OpCodes.Newobj || ins.opcode == OpCodes.Newarr || ins.opcode == OpCodes.Box) return true;
            if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                return ins.operand is MethodBase m && m != miEnter && m != miExit;
            return false;
        }

        /// <summary>
        /// Label for a site, for example "new Type" for a constructor, "Type.Method" for a call,
        /// "new Type[]" or "box Type".
        /// </summary>
        static string What(CodeInstruction ins)
        {
            // Constructors get "new " and drop the method name.
            if (ins.operand is MethodBase m)
            {
                string pre = ins.opcode == OpCodes.Newobj ? "new " : "";
                var t = m.DeclaringType;
                return pre + (t == null ? m.Name : TN(t) + (m.IsConstructor ? "" : "." + m.Name));
            }
            // Array and box sites carry a Type operand.
            if (ins.operand is Type tt)
                return ins.opcode == OpCodes.Newarr ? "new " + TN(tt) + "[]" : "box " + TN(tt);
            return ins.opcode.Name;
        }

        /// <summary>Размер инструкции в байтах исходного IL — для смещения места.</summary>
        static int Size(CodeInstruction ins)
        {
            // Byte size of the original encoding: opcode size plus operand size. ldarg.s is 1 + 1
            // = 2, br is 1 + 4 = 5, ldarg is 2 + 2 = 4, and a switch with 3 targets is 1 + 4 + 12
            // = 17.
            var c = ins.opcode; int n = c.Size;   // сам опкод
            switch (c.OperandType)
            {
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar: n += 1; break;
                case OperandType.InlineVar: n += 2; break;
                case OperandType.InlineI8:
                case OperandType.InlineR: n += 8; break;
                // The switch operand is the target array; a missing operand counts as zero
                // targets.
                case OperandType.InlineSwitch: n += 4 + 4 * ((ins.operand as Array)?.Length ?? 0); break;
                case OperandType.InlineNone: break;
                // Tokens, 32-bit constants, single-precision floats and long branch targets all
                // take four bytes.
                default: n += 4; break;   // любые ссылки и цели ветвлений
            }
            return n;
        }

        static void EndPhase2()
        {
            try
            {
                // Sites stop recording before unpatching, so nothing is added while the report is
                // built.
                sitesOn = false;
                // Real length of the second window, printed in the report header.
                double win = (Stopwatch.GetTimestamp() - t0) / (double)Stopwatch.Frequency;
                // Removes the rewritten methods, restoring their original IL.
                harmony.UnpatchAll(HarmonyId);
                var report2 = BuildReport2(win);
                WriteOut(report1 + report2);
            }
            catch (Exception ex) { api?.Logger.Warning("[cyridex deep] фаза 2: {0}", ex); }
            finally { Cleanup(); }
        }

        /// <summary>
        /// Returns every part of the run to rest: probes off, patches removed, listener stopped,
        /// frame marker removed, then Running cleared. Each step catches its own failure, so it can
        /// follow any partial failure.
        /// </summary>
        static void Cleanup()
        {
            // Switching both gates off first stops recording before patches are removed.
            on = false; sitesOn = false;
            try { harmony?.UnpatchAll(HarmonyId); } catch { }
            try { listener?.Stop(); } catch { }
            listener = null;
            if (frameWatch != null && api is ICoreClientAPI ca) { try { ca.Event.UnregisterRenderer(frameWatch, EnumRenderStage.Before); } catch { } frameWatch = null; }
            // Cleared last, so a new run cannot start while anything above is still active.
            Running = false;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at 10,000,000 ticks per second, 25,000 ticks
        /// is 2.5 ms.
        /// </summary>
        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Short assembly name, or "?" for a null type.
        /// </summary>
        static string Asm(Type t) => t?.Assembly.GetName().Name ?? "?";
        /// <summary>
        /// Readable type name for reports, built recursively. Arrays add one comma per extra rank,
        /// by-ref types add &amp;, nested types join with +, and the arity suffix is cut off.
        /// Generic arguments are appended, with System-namespace arguments shortened to their bare
        /// names.
        /// </summary>
        static string TN(Type t)
        {
            if (t == null) return "?";
            // For example, a rank-2 array of int becomes "Int32[,]": one comma for rank 2.
            if (t.IsArray) return TN(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsByRef) return TN(t.GetElementType()) + "&";
            // Generic parameters are printed by their own name, not as nested types.
            string n = t.IsNested && !t.IsGenericParameter ? TN(t.DeclaringType) + "+" + t.Name
                : (string.IsNullOrEmpty(t.Namespace) ? "" : t.Namespace + ".") + t.Name;
            // Removes the generic arity suffix, for example "List`1" becomes "List".
            int bt = n.LastIndexOf('`');
            if (bt > 0) n = n.Substring(0, bt);
            if (t.IsGenericType)
            {
                var args = t.GetGenericArguments();
                // A nested type also carries its outer type's generic arguments; those are
                // skipped, so only its own arguments are appended here.
                if (t.IsNested && t.DeclaringType.IsGenericType) args = args.Skip(t.DeclaringType.GetGenericArguments().Length).ToArray();
                // An empty argument list adds nothing.
                if (args.Length > 0) n += "<" + string.Join(",", args.Select(a => a.Namespace == "System" ? a.Name : TN(a))) + ">";
            }
            return n;
        }
        /// <summary>Имя метода с типом; для лямбд, итераторов и async-машин — тип, в котором они объявлены.</summary>
        static string MethodName(MethodBase m)
        {
            // A null method prints "?".
            if (m == null) return "?";
            // Climbs out of compiler-generated nested types, whose names start with '<'. A lambda
            // is then reported under the type that declares it, while the method name stays the
            // generated one.
            var t = m.DeclaringType;
            while (t != null && t.IsNested && t.Name.StartsWith("<")) t = t.DeclaringType;
            return t == null ? m.Name : Asm(t) + ": " + TN(t) + "." + m.Name;
        }
        /// <summary>
        /// Alias used where a MethodBase is named.
        /// </summary>
        static string Name(MethodBase m) => MethodName(m);

        static string Name(Stat s)
        {
            // Builds a row label from the probed method and its discriminator; probe is the
            // probed method in short form, or the task marker.
            var m = methods[s.Mid];
            string probe = s.Mid == taskMid ? "задача главного потока" : Asm(m.DeclaringType) + ": " + m.DeclaringType?.Name + "." + m.Name;
            // The discriminator's runtime kind chooses the format.
            switch (s.D)
            {
                // An unsplit probe shows its full method name; a split probe without a key shows
                // the short form.
                case null: return discs[s.Mid] != Disc.None ? probe : MethodName(m);
                // Type keys show the runtime type. For OnRenderFrame the method name is left out,
                // since the type is the renderer itself.
                case Type ty: return Asm(ty) + ": " + TN(ty) + (m.Name == "OnRenderFrame" ? "" : "." + m.Name);
                // Entity-code keys print after the probe in brackets.
                case AssetLocation r: return probe + " [" + r + "]";
                // Caller rows read "probed ← caller"; other method keys print only the handler
                // method.
                case MethodBase mm: return discs[s.Mid] == Disc.Caller ? (probe + " ← " + MethodName(mm)) : Name(mm);
                // Caller rows read "Type.Method ← label", task rows show the task name in quotes,
                // and other string keys follow the probe name.
                case string lab: return discs[s.Mid] == Disc.Caller ? ($"{m.DeclaringType?.Name}.{m.Name} ← " + lab)
                    : (s.Mid == taskMid ? "задача «" + lab + "»" : probe + ": " + lab);
            }
            // Any other key prints after the probe name through its own text form.
            return probe + " " + s.D;
        }

        static string BuildReport1()
        {
            // Every per-second rate in this report divides by the measured phase-one length.
            double sec = phase1Sec;
            // Process-wide allocation since Begin.
            long all = GC.GetTotalAllocatedBytes(false) - allocAll0;
            // Allocation of the thread running this report, measured from the baseline Begin took
            // on its own thread.
            long mainAlloc = GC.GetAllocatedBytesForCurrentThread() - allocMain0;
            var sb = new StringBuilder();
            sb.Append($"=== cyridex deep — {(isClient ? "клиент" : "сервер")}, {DateTime.Now:dd.MM.yyyy HH:mm:ss}, фаза 1: {sec:0.0} с ===\n");
            sb.Append($"Выделено {all / MB:0} МБ ({all / MB / sec:0.0} МБ/с): главный поток {mainAlloc / MB / sec:0.0} МБ/с, остальные {(all - mainAlloc) / MB / sec:0.0} МБ/с. ");
            sb.Append($"Сборки: gen0 {GC.CollectionCount(0) - g0}, gen1 {GC.CollectionCount(1) - g1}, gen2 {GC.CollectionCount(2) - g2}. Режим {GCSettings.LatencyMode}.\n");
            if (frameCount > 0) sb.Append($"{(isClient ? "Кадров" : "Тиков")} {frameCount} ({frameCount / sec:0.0}/с), дольше {HitchMs:0} мс: {hitchCount}, худший {worstFrame:0} мс.\n");

            var rows = stats.Values.ToList();
            double coveredMs = rows.Sum(s => Ms(s.MainExclT));
            // Share of the main thread covered by probes. coveredMs / (sec × 10) equals
            // milliseconds per second divided by 1000, times 100: 12000 ms over 30 s is 400 ms/s,
            // or 40%. Math.Max guards the memory share against zero.
            sb.Append($"Зонды покрыли {coveredMs / (sec * 10):0}% времени главного потока ({coveredMs / sec:0} мс/с из 1000) и {rows.Sum(s => s.MainExclB) / Math.Max(1.0, mainAlloc) * 100:0}% его памяти.\n");
            sb.Append(notes).Append('\n');

            List<KeyValuePair<(string, int), long>> ty; long[] ky;
            // Copied under the lock shared with the listener, which may still deliver events on
            // its own thread.
            lock (tlk) { ty = typeStats.ToList(); ky = new[] { kinds[0], kinds[1], kinds[2] }; }
            long kt = ky[0] + ky[1] + ky[2];
            // The section appears only if the listener recorded any allocation.
            if (kt > 0)
            {
                sb.Append($"\n--- Выделения по типам (события рантайма, выборка ~100 КБ). LOH (большие массивы → полные сборки): {ky[1] / MB:0} МБ ({100.0 * ky[1] / kt:0}%), закреплённые {ky[2] / MB:0} МБ\n");
                sb.Append("  По потокам:\n");
                // Threads ranked by total, top 20, each with its five largest types; then types
                // ranked, top 50, each with its three heaviest threads.
                foreach (var g in ty.GroupBy(x => x.Key.Item2).OrderByDescending(g => g.Sum(x => x.Value)).Take(20))
                    sb.Append($"    {g.Sum(x => x.Value) / MB,9:0.0} МБ  {ThreadLabel(g.Key)}: " + string.Join(", ", g.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Key.Item1} {x.Value / MB:0.0}")) + "\n");
                sb.Append("  По типам:\n");
                foreach (var g in ty.GroupBy(x => x.Key.Item1).OrderByDescending(g => g.Sum(x => x.Value)).Take(50))
                    sb.Append($"    {g.Sum(x => x.Value) / MB,9:0.0} МБ  {g.Key}  ← " + string.Join(", ", g.OrderByDescending(x => x.Value).Take(3).Select(x => $"{ThreadLabel(x.Key.Item2)} {x.Value / MB:0.0}")) + "\n");
            }
            // Splits rows into creator rows and the rest, leaving out rows with no recorded calls.
            List<Stat> R(bool caller) => rows.Where(s => (discs[s.Mid] == Disc.Caller) == caller && s.Calls > 0).ToList();
            // Prints one table. Bytes, times and call counts are multiplied by the row's Weight;
            // maximum call time, bytes per call and main-thread share are per measured call and
            // are not. A creator row with 3 MB own bytes and weight 8 shows 24 MB.
            void Table(string title, IOrderedEnumerable<Stat> rows2, int n)
            {
                sb.Append($"\n--- {title}\n      своё МБ    всё МБ   Б/выз   своё мс    всё мс  макс мс    вызовов  гл.%  группа · что\n");
                foreach (var s in rows2.Take(n))
                {
                    // Weight is 1 for every row except sampled creator rows.
                    int wk = s.Weight;
                    // The main-thread share uses integer division of MainCalls by Calls.
                    sb.Append($"  {s.ExclB * wk / MB,10:0.0} {s.InclB * wk / MB,9:0.0} {(s.Calls == 0 ? 0 : s.InclB / s.Calls),7} {Ms(s.ExclT) * wk,9:0} {Ms(s.InclT) * wk,9:0} {Ms(s.MaxT),8:0.0} {s.Calls * wk,10} {(s.Calls == 0 ? 0 : 100 * s.MainCalls / s.Calls),5}  {groups[s.Mid]} · {Name(s)}{(wk > 1 ? " (≈, выборка)" : "")}\n");
                }
            }
            var mine = R(false);
            Table("Зонды по своей памяти (без вложенных зондов)", mine.OrderByDescending(s => s.ExclB), 100);
            Table("Зонды по своему времени", mine.OrderByDescending(s => s.ExclT), 100);
            Table("Зонды по худшему вызову", mine.OrderByDescending(s => s.MaxT), 40);
            // Creator rows are ordered by weighted inclusive bytes, so allocation in nested probes
            // counts toward the caller too; redraw rows are shown in the next table.
            Table("«Создатели» мусора по вызывающему (×8 по выборке)", R(true).Where(s => groups[s.Mid] != Redraw).OrderByDescending(s => s.InclB * s.Weight), 80);
            // Redraw rows are ranked by raw call count.
            Table("Кто перерисовывает чанки: MarkChunkDirty/MarkBlockDirty/MarkBlockModified/BlockEntity.MarkDirty по вызывающему (×8, по числу вызовов)",
                  rows.Where(s => groups[s.Mid] == Redraw && s.Calls > 0).OrderByDescending(s => s.Calls), 60);

            sb.Append("\n--- Группы (своё)\n");
            // Groups of non-creator rows, ordered by summed exclusive time, with totals and
            // per-second rates.
            foreach (var g in mine.GroupBy(s => groups[s.Mid]).OrderByDescending(g => g.Sum(s => s.ExclT)))
                sb.Append($"  {g.Key,-22} {g.Sum(s => s.ExclB) / MB,9:0.0} МБ {g.Sum(s => Ms(s.ExclT)),9:0} мс  ({g.Sum(s => Ms(s.ExclT)) / sec:0.0} мс/с, {g.Sum(s => s.ExclB) / MB / sec:0.0} МБ/с)\n");

            sb.Append($"\n--- Долгие {(isClient ? "кадры" : "тики")} (> {HitchMs:0} мс), что в них работало\n");
            foreach (var l in hitchLines) sb.Append("  ").Append(l).Append('\n');

            sb.Append("\n--- Кто вызывает (выборка стеков; файл:строка — если у сборки есть pdb, иначе смещение IL)\n");
            // The 40 rows with samples and the largest cost are printed, where cost is the larger
            // of weighted megabytes × 10 and weighted milliseconds. 5 MB and 30 ms score max(50,
            // 30) = 50.
            foreach (var s in rows.Where(s => s.Stacks != null && s.Calls > 0)
                .OrderByDescending(s => Math.Max(s.ExclB * s.Weight / MB * 10.0, Ms(s.ExclT) * s.Weight)).Take(40))
            {
                sb.Append($"  {Name(s)}  [своё {s.ExclB * s.Weight / MB:0.0} МБ, {Ms(s.ExclT) * s.Weight:0} мс]\n");
                foreach (var st in s.Stacks.OrderByDescending(x => x.Value).Take(3))
                    sb.Append($"      ×{st.Value}{st.Key}\n");
                if (s.StackOther > 0) sb.Append($"      …ещё других стеков {s.StackOther}\n");
            }
            return sb.ToString();
        }

        static string BuildReport2(double win)
        {
            // Line report: sites that ran, grouped by method and ordered by total bytes. Each
            // method lists its top 15 sites by bytes and top 10 by time, with source line, IL
            // offset and label.
            var sb = new StringBuilder();
            sb.Append($"\n\n=== Фаза 2: разбор по строкам, {win:0.0} с (места меряются каждый {SiteEvery}-й раз, итог ×{SiteEvery}; «всё» — вместе со всем, что вызвано из места) ===\n");
            // Sites never reached in the window are dropped; siteCalls holds the unscaled call
            // count.
            var idx = Enumerable.Range(0, siteN).Where(i => siteCalls[i] > 0).ToList();
            // siteMethod maps each site to its method's index in siteMethods.
            foreach (var g in idx.GroupBy(i => siteMethod[i]).OrderByDescending(g => g.Sum(i => siteB[i])))
            {
                var m = siteMethods[g.Key];
                sb.Append($"\n  {MethodName(m)}{SrcFile(m)}  — мест {g.Count()}, {g.Sum(i => siteB[i]) / MB:0.0} МБ, {g.Sum(i => Ms(siteT[i])):0} мс\n");
                sb.Append("     по памяти:\n");
                // Take comes before Where, so a method with fewer than 15 allocating sites prints
                // fewer lines.
                foreach (var i in g.OrderByDescending(i => siteB[i]).Take(15).Where(i => siteB[i] > 0))
                    sb.Append($"      {siteB[i] / MB,8:0.00} МБ {Ms(siteT[i]),8:0} мс {siteCalls[i],10}×  {LineOf(m, siteIl[i]) ?? "?"} IL_{siteIl[i]:X4}  {siteWhat[i]}\n");
                sb.Append("     по времени:\n");
                // Same ordering by time, skipping sites with no recorded ticks.
                foreach (var i in g.OrderByDescending(i => siteT[i]).Take(10).Where(i => siteT[i] > 0))
                    sb.Append($"      {Ms(siteT[i]),8:0} мс {siteB[i] / MB,8:0.00} МБ {siteCalls[i],10}×  {LineOf(m, siteIl[i]) ?? "?"} IL_{siteIl[i]:X4}  {siteWhat[i]}\n");
            }
            // Empty report note when no analysed method ran in the window.
            if (idx.Count == 0) sb.Append("  (за окно разобранные методы не вызывались)\n");
            return sb.ToString();
        }

        static void WriteOut(string text)
        {
            string file = null;
            try
            {
                // Writes into the game's log folder, creating it if needed.
                var dir = GamePaths.Logs;
                Directory.CreateDirectory(dir);
                // The file name carries the side and a local timestamp.
                file = Path.Combine(dir, "cyridex-deep-" + (isClient ? "client" : "server") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // UTF-8 without a byte-order mark.
                File.WriteAllText(file, text, new UTF8Encoding(false));
            }
            catch (Exception ex) { api.Logger.Warning("[cyridex deep] файл не записан: {0}", ex.Message); }
            // Null when writing failed; the full text is then sent to the log below.
            LastFile = file;

            // Summary for chat, taken from phase-one rows that recorded calls.
            var rows = stats.Values.Where(s => s.Calls > 0).ToList();
            var sb = new StringBuilder("[cyridex deep] готово. ");
            sb.Append("Больше всего своей памяти: " + string.Join("; ", rows.Where(s => discs[s.Mid] != Disc.Caller).OrderByDescending(s => s.ExclB).Take(4)
                .Select(s => $"{Name(s)} {s.ExclB / MB / phase1Sec:0.0} МБ/с")) + ".");
            sb.Append(" Своего времени: " + string.Join("; ", rows.Where(s => discs[s.Mid] != Disc.Caller).OrderByDescending(s => s.ExclT).Take(4)
                .Select(s => $"{Name(s)} {Ms(s.ExclT) / phase1Sec:0.0} мс/с")) + ".");
            sb.Append(" Создатели: " + string.Join("; ", rows.Where(s => discs[s.Mid] == Disc.Caller).OrderByDescending(s => s.InclB * s.Weight).Take(3)
                .Select(s => $"{Name(s)} {s.InclB * s.Weight / MB / phase1Sec:0.0} МБ/с")) + ".");
            sb.Append(file != null ? " Полный отчёт: " + file : " Файл не записан — см. лог.");
            Last = sb.ToString();
            api.Logger.Notification("{0}", Last);
            if (file == null) api.Logger.Notification("[cyridex deep] {0}", text);
            // Итог — в чат: на клиенте себе, на сервере тому, кто запустил.
            // Угловые скобки чат принял бы за разметку — заменяем на похожие знаки.
            var chat = Last.Replace("<", "‹").Replace(">", "›");
            // On the client the summary goes to the local chat. On the server it goes to the
            // player who started the run; nothing is sent when no player was passed.
            if (api is ICoreClientAPI cc) cc.ShowChatMessage(chat);
            else asker?.SendMessage(GlobalConstants.GeneralChatGroup, chat, EnumChatType.Notification);
        }

        // ───────────────────────────── исходники в отчётах: pdb IL→файл:строка ─────────────────────────────

        static readonly ConcurrentDictionary<Assembly, MetadataReader> pdbs = new ConcurrentDictionary<Assembly, MetadataReader>();
        /// <summary>
        /// Keeps each provider referenced for as long as the reader created from it is cached.
        /// </summary>
        static readonly ConcurrentDictionary<Assembly, MetadataReaderProvider> pdbProviders = new ConcurrentDictionary<Assembly, MetadataReaderProvider>();

        /// <summary>
        /// Returns the cached pdb reader for an assembly, trying a sidecar portable pdb first, then
        /// one embedded in the assembly. Null results are cached too, so a missing pdb is looked up
        /// only once per assembly.
        /// </summary>
        static MetadataReader Pdb(Assembly asm) => pdbs.GetOrAdd(asm, a =>
        {
            try
            {
                var file = a.Location;
                // Assemblies without a file on disk have no pdb to read.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;                 // системные и динамические — без исходников
                MetadataReaderProvider prov = null;
                // Only a pdb beside the assembly with the same base name is tried.
                var pdb = Path.ChangeExtension(file, ".pdb");
                if (File.Exists(pdb))
                {
                    var fs = File.OpenRead(pdb);
                    // The first four bytes are compared with the metadata signature of portable
                    // pdbs, then the stream is rewound for the reader.
                    var magic = new byte[4]; fs.Read(magic, 0, 4); fs.Position = 0;
                    if (magic[0] == 'B' && magic[1] == 'S' && magic[2] == 'J' && magic[3] == 'B')
                        prov = MetadataReaderProvider.FromPortablePdbStream(fs);          // переносимый pdb
                    else fs.Dispose();                          // pdb старого формата — пробуем встроенный
                }
                // Reached when there is no sidecar file or it is not in portable format.
                if (prov == null)
                {
                    using var pe = new PEReader(File.OpenRead(file));
                    // Looks for an embedded portable pdb in the assembly's debug directory.
                    var ed = pe.ReadDebugDirectory().FirstOrDefault(x => x.Type == DebugDirectoryEntryType.EmbeddedPortablePdb);
                    // When no entry exists, FirstOrDefault yields a default entry with size zero.
                    if (ed.DataSize == 0) return null;
                    prov = pe.ReadEmbeddedPortablePdbDebugDirectoryData(ed);
                }
                // Stored before the reader is returned, so the provider is kept as long as the
                // reader.
                pdbProviders[a] = prov;
                // Windows runtime projections are applied when the reader is opened.
                return prov.GetMetadataReader(MetadataReaderOptions.ApplyWindowsRuntimeProjections);
            }
            catch { return null; }
        });

        /// <summary>Строка исходника под смещением IL: последняя видимая точка последовательности не дальше смещения.</summary>
        static string LineOf(MethodBase m, int il)
        {
            try
            {
                // Without a pdb there is no line, and callers fall back to the IL offset.
                var r = Pdb(m.Module.Assembly);
                if (r == null) return null;
                // The low 24 bits of the method token are its row number; method debug rows line
                // up with method definition rows, so the same row is used.
                var mdh = MetadataTokens.MethodDebugInformationHandle(m.MetadataToken & 0xFFFFFF);
                var dbg = r.GetMethodDebugInformation(mdh);
                SequencePoint? best = null;
                foreach (var sp in dbg.GetSequencePoints())
                {
                    // Hidden points mark compiler-inserted code with no source line.
                    if (sp.IsHidden) continue;   // скрытые точки пропускаем
                    // Points beyond the offset end the search.
                    if (sp.Offset > il) break;
                    best = sp;
                }
                if (best == null) return null;
                var doc = r.GetDocument(best.Value.Document);
                return Path.GetFileName(r.GetString(doc.Name)) + ":" + best.Value.StartLine;
            }
            catch { return null; }
        }

        /// <summary>
        /// Note printed after a method header when its assembly has no readable pdb.
        /// </summary>
        static string SrcFile(MethodBase m) => Pdb(m.Module.Assembly) == null
            ? "  (pdb нет — строки как IL)" : "";

        // ───────────────────────────── граница кадра на клиенте ─────────────────────────────

        sealed class FrameWatch : IRenderer
        {
            /// <summary>
            /// Zero until the first frame, so the first call only sets the baseline.
            /// </summary>
            long last;
            public double RenderOrder => 0;
            public int RenderRange => 0;

            public void OnRenderFrame(float dt, EnumRenderStage stage)
            {
                // The time between two Before-stage calls spans one whole frame.
                long now = Stopwatch.GetTimestamp();
                // Skipped on the very first frame, when there is no previous timestamp.
                if (last != 0) FrameBoundary((now - last) * 1000.0 / Stopwatch.Frequency);
                // Read again after FrameBoundary, so the time spent describing a hitch is not
                // counted in the next frame.
                last = Stopwatch.GetTimestamp();
            }

            /// <summary>
            /// The renderer holds no resources.
            /// </summary>
            public void Dispose() { }
        }

        // ───────────────────────────── выделения по типам: события рантайма ─────────────────────────────

        static readonly Dictionary<(string, int), long> typeStats = new Dictionary<(string, int), long>();
        /// <summary>
        /// Totals by allocation kind; the report prints index 1 as large-object heap and index 2 as
        /// pinned.
        /// </summary>
        static readonly long[] kinds = new long[3];   // малые, LOH, закреплённые
        /// <summary>
        /// Lock shared by the listener's event thread and the report code that reads its tables.
        /// </summary>
        static readonly object tlk = new object();

        sealed class RuntimeListener : EventListener
        {
            /// <summary>
            /// Keyword enabled on the runtime source to receive its GC events.
            /// </summary>
            const EventKeywords GcKeyword = (EventKeywords)0x1;
            /// <summary>
            /// Event id accepted together with the GCAllocationTick name check.
            /// </summary>
            const int AllocTickId = 10;
            /// <summary>
            /// Static, so the source found during the base class's source-creation callbacks stays
            /// available to Start.
            /// </summary>
            static EventSource runtime;
            /// <summary>
            /// Volatile, so Stop takes effect for events already on their way.
            /// </summary>
            volatile bool active;

            protected override void OnEventSourceCreated(EventSource es)
            {
                // Only the runtime's own source is kept; other sources are ignored.
                if (es.Name == "Microsoft-Windows-DotNETRuntime") runtime = es;
            }

            public void Start()
            {
                // Begin catches this and notes it; the run then goes on without the type table.
                if (runtime == null) throw new InvalidOperationException("нет Microsoft-Windows-DotNETRuntime");
                // Kind totals restart for this run; Begin clears the type table.
                lock (tlk) Array.Clear(kinds);
                active = true;
                // Events start flowing only after this call, onto a thread chosen by the runtime.
                EnableEvents(runtime, EventLevel.Verbose, GcKeyword);
            }

            public void Stop()
            {
                // Cleared first, so events that arrive while disabling are dropped.
                active = false;
                try { if (runtime != null) DisableEvents(runtime); } catch { }
                // The listener is disposed, so each run creates a new one.
                Dispose();
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                // Ignores events after Stop and events without payload.
                if (!active || e.Payload == null) return;
                // Keeps only allocation tick events, matched by id or by name.
                if (e.EventId != AllocTickId && (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick"))) return;
                long amount = 0; int kind = 0; string type = null;
                var names = e.PayloadNames;
                // Payload fields are matched by name, so a missing field simply keeps its default.
                for (int i = 0; i < names.Count; i++)
                    switch (names[i])
                    {
                        // The 64-bit amount always wins; the 32-bit amount is used only while no
                        // 64-bit value has been read.
                        case "AllocationAmount64": amount = Convert.ToInt64(e.Payload[i]); break;
                        case "AllocationAmount": if (amount == 0) amount = Convert.ToInt64(e.Payload[i]); break;
                        case "AllocationKind": kind = Convert.ToInt32(e.Payload[i]); break;
                        case "TypeName": type = e.Payload[i] as string; break;
                    }
                // Events with no positive amount add nothing.
                if (amount <= 0) return;
                lock (tlk)
                {
                    // Kinds outside 0 to 2 still count toward the type table but not the kind
                    // totals.
                    if (kind >= 0 && kind < 3) kinds[kind] += amount;
                    // Keyed by type name and OS thread id; ThreadLabel later turns the id into the name
                    // SeeThread recorded.
                    var k = (string.IsNullOrEmpty(type) ? "?" : type, (int)e.OSThreadId);
                    typeStats.TryGetValue(k, out var v);
                    typeStats[k] = v + amount;
                }
            }
        }
    }
}
