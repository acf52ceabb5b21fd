/*
 * Throttles the engine's upload of tessellated chunk parts. A Harmony prefix on the tessellator
 * manager's per-frame method drains the priority queue itself under the queue's lock and stops
 * once the frame's vertex count reaches Budget; a postfix sets the processing flag again when
 * parts are left. A prefix and postfix on the renderer's add method time each upload, and the
 * start of every frame folds those timings into session counters that Report prints. A watchdog
 * tick scans chunks around the player for parts flagged as waiting for upload that have no model
 * pool locations, and after a delay clears the flag and marks the chunk dirty. All engine members
 * are reached by reflection and resolved once in StartClientSide; if any required member is
 * missing, nothing is patched.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace CyriDex;

/// <summary>
/// Движок заливает за один кадр все части чанков, которые лежат в очереди выгрузки.
/// Патч: выгружаем очередь сами, за один кадр не больше Budget вершин; остаток берёт следующий кадр движка.
/// Патч ставится только из StartClientSide; если нужных членов движка нет, патч не ставится.
/// </summary>
public class LHUploadPerfSystem : ModSystem
{
    /// <summary>Ручной kill-switch: false — движок выгружает всё как прежде.</summary>
    public static volatile bool Upload = true;

    /// <summary>Бюджет вершин на кадр. Чанки целиком; первый выгружается всегда.</summary>
    public static int Budget = 120_000;

    /// <summary>
    /// Loads only on the client, and only when PerfGate.Load also agrees for that side.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side) && side == EnumAppSide.Client;
    public override double ExecuteOrder() => 0.05;

    private const string HarmonyId = "cyridex.uploadperf";
    private static Harmony harmony;

    /// <summary>
    /// One stopwatch shared by AddPrefix and AddPostfix; it is restarted before each add and
    /// stopped after it, so only the add call itself is measured.
    /// </summary>
    private static readonly Stopwatch sw = new();
    /// <summary>
    /// Per-frame accumulators that AddPostfix fills and CloseFrame folds into the session counters
    /// and zeroes.
    /// </summary>
    private static double frameMs;
    private static int frameChunks;
    private static long frameVerts;

    // счётчики кадров заливки
    public static long Frames, FramesOver4, FramesOver10, ChunksUploaded, ChunksDeferred;
    /// <summary>
    /// Largest VerticesCount of any single uploaded part this session.
    /// </summary>
    public static long MaxChunkVerts;
    public static double MaxFrameMs, TotalMs;

    // поля ChunkTesselatorManager
    private static FieldInfo fProcess, fQueue, fQueueLock, fSingleDelay, fTmpPos, fGame;
    private static FieldInfo fTcChunk, fTcX, fTcY, fTcZ, fTcVerts;   // поля TesselatedChunk
    private static FieldInfo fQueued;                                // ClientChunk.queuedForUpload
    private static FieldInfo fWorldMap, fRenderer, fEvents;          // ClientMain
    private static MethodInfo mDequeue, mGetChunk, mAdd, mRetess, mUnused;
    private static ICoreClientAPI capiRef; // для лога

    /// <summary>Сколько частей починил watchdog и сколько выгрузок упало. Счётчики сессии.</summary>
    public static long Failed, Unstuck;

    /// <summary>
    /// Optional: it is not part of the required-member check, so UploadOne passes -1 when it is
    /// absent.
    /// </summary>
    private static FieldInfo fTcRtx;
    /// <summary>
    /// Parameter count of the resolved retessellation trigger: 3, 2, or 0 when none was found;
    /// UploadOne picks its argument list by this value.
    /// </summary>
    private static int retessArgs;
    /// <summary>
    /// Milliseconds a part must stay stuck, measured with Environment.TickCount64, before Watch
    /// unsticks it.
    /// </summary>
    private const long StuckMs = 10000L;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capiRef = api;
        // Registered before the patch guard, so the watchdog runs whenever Upload is on, even if
        // patching below fails or was already done.
        api.Event.RegisterGameTickListener(LHTicks.W("UploadPerf stuck", _ => { if (Upload) Watch(api); }), 5000);
        // The Harmony instance is static, so a second client start in the same process does not
        // patch twice.
        if (harmony != null)
        {
            return;
        }
        try
        {
            var tm = AccessTools.TypeByName("Vintagestory.Client.NoObf.ChunkTesselatorManager");
            var tc = AccessTools.TypeByName("Vintagestory.Client.NoObf.TesselatedChunk");
            var ck = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientChunk");
            var cm = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
            var cr = AccessTools.TypeByName("Vintagestory.Client.NoObf.ChunkRenderer");
            var wmT = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientWorldMap");
            var emT = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientEventManager");
            fProcess = AccessTools.Field(tm, "processPrioQueue");
            fQueue = AccessTools.Field(tm, "tessChunksQueuePriority");
            fQueueLock = AccessTools.Field(tm, "tessChunksQueuePriorityLock");
            fSingleDelay = AccessTools.Field(tm, "singleUploadDelayCounter");
            fTmpPos = AccessTools.Field(tm, "tmpPos");
            fGame = AccessTools.Field(AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSystem"), "game");
            fTcChunk = AccessTools.Field(tc, "chunk");
            fTcX = AccessTools.Field(tc, "positionX");
            fTcY = AccessTools.Field(tc, "positionYAndDimension");
            fTcZ = AccessTools.Field(tc, "positionZ");
            fTcVerts = AccessTools.Field(tc, "VerticesCount");
            fQueued = AccessTools.Field(ck, "queuedForUpload");
            fWorldMap = AccessTools.Field(cm, "WorldMap");
            fRenderer = AccessTools.Field(cm, "chunkRenderer");
            fEvents = AccessTools.Field(cm, "eventManager");
            mDequeue = fQueue?.FieldType.GetMethod("Dequeue");
            mGetChunk = AccessTools.Method(wmT, "GetChunkAtBlockPos", new[] { typeof(int), typeof(int), typeof(int) });
            mAdd = AccessTools.Method(cr, "AddTesselatedChunk", new[] { tc, ck });
            // событие перетесселяции: сначала вариант с тремя аргументами, иначе с двумя
            mRetess = AccessTools.Method(emT, "TriggerChunkRetesselated", new[] { typeof(Vec3i), ck, typeof(int) })
                   ?? AccessTools.Method(emT, "TriggerChunkRetesselated", new[] { typeof(Vec3i), ck });
            retessArgs = mRetess?.GetParameters().Length ?? 0;
            fTcRtx = AccessTools.Field(tc, "rtxDrawCount");  // может отсутствовать; UploadOne проверит наличие
            mUnused = AccessTools.Method(tc, "UnusedDispose");
            var onFrame = AccessTools.Method(tm, "OnBeforeFrame", new[] { typeof(float) });

            // Every required member sits in one array, so a single null check decides whether
            // anything is patched; fTcRtx is not in it.
            object[] slots = { fProcess, fQueue, fQueueLock, fSingleDelay, fTmpPos, fGame,
                fTcChunk, fTcX, fTcY, fTcZ, fTcVerts, fQueued, fWorldMap, fRenderer, fEvents,
                mDequeue, mGetChunk, mAdd, mRetess, mUnused, onFrame };
            if (Array.IndexOf(slots, null) >= 0)
            {
                // Names are in the same order as slots, so index i in both arrays refers to the
                // same member.
                string[] names = { "processPrioQueue", "tessChunksQueuePriority", "tessChunksQueuePriorityLock", "singleUploadDelayCounter", "tmpPos",
                    "ClientSystem.game", "TesselatedChunk.chunk", "positionX", "positionYAndDimension", "positionZ", "VerticesCount", "queuedForUpload",
                    "WorldMap", "chunkRenderer", "eventManager", "Dequeue", "GetChunkAtBlockPos", "AddTesselatedChunk", "TriggerChunkRetesselated",
                    "UnusedDispose", "OnBeforeFrame" };
                var miss = new System.Collections.Generic.List<string>();
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null)
                    {
                        miss.Add(names[i]);
                    }
                }
                api.Logger.Warning("[cyridex] uploadperf: члены движка не найдены ({0}) — upload выключен", string.Join(", ", miss));
                return;
            }

            harmony = new Harmony(HarmonyId);
            // Because Harmony rewrites the add method itself, the calls UploadOne makes through
            // reflection are timed by these patches too.
            harmony.Patch(onFrame, prefix: new HarmonyMethod(typeof(LHUploadPerfSystem), nameof(BeforePrefix)),
                postfix: new HarmonyMethod(typeof(LHUploadPerfSystem), nameof(BeforePostfix)));
            // замеряется только время самих вызовов Add
            harmony.Patch(mAdd, prefix: new HarmonyMethod(typeof(LHUploadPerfSystem), nameof(AddPrefix)),
                postfix: new HarmonyMethod(typeof(LHUploadPerfSystem), nameof(AddPostfix)));
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[cyridex] uploadperf: патч не встал — {0}", ex.Message);
        }
    }

    public override void Dispose()
    {
        if (harmony != null)
        {
            // Removes only the patches made under this Harmony id; clearing the field lets a later
            // StartClientSide patch again.
            harmony.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }

    public static void AddPrefix(object tesschunk)
    {
        sw.Restart();
    }

    public static void AddPostfix(object tesschunk)
    {
        sw.Stop();
        // Elapsed is read after Stop, so the time added covers only the add call.
        frameMs += sw.Elapsed.TotalMilliseconds;
        frameChunks++;
        try
        {
            // The vertex count is read after the add; if reading it fails, the upload still counts
            // toward time and chunks, just not toward vertices.
            int v = (int)fTcVerts.GetValue(tesschunk);
            frameVerts += v;
            if (v > MaxChunkVerts)
            {
                MaxChunkVerts = v;
            }
        }
        catch { }
    }

    /// <summary>Закрыть счётчик кадра заливки. Без заливки кадр не считается.</summary>
    private static void CloseFrame()
    {
        // Runs at the start of each frame's prefix, so it closes the previous frame's uploads; a
        // frame with no add calls leaves every counter unchanged.
        if (frameChunks == 0)
        {
            return;
        }
        Frames++;
        ChunksUploaded += frameChunks;
        TotalMs += frameMs;
        // Example: three parts taking 6.2 ms in total raise Frames and FramesOver4 by one, leave
        // FramesOver10 alone and add 6.2 to TotalMs.
        if (frameMs > 4d)
        {
            FramesOver4++;
        }
        if (frameMs > 10d)
        {
            FramesOver10++;
        }
        if (frameMs > MaxFrameMs)
        {
            MaxFrameMs = frameMs;
        }
        frameMs = 0d;
        frameChunks = 0;
        // frameVerts is zeroed here but is not carried into any session counter.
        frameVerts = 0;
    }

    /// <summary>Prefix OnBeforeFrame: выгружает очередь в пределах бюджета и сбрасывает флаг обработки; __state — выгрузка шла здесь.</summary>
    public static void BeforePrefix(object __instance, out bool __state)
    {
        // Stays false on every early return, so the postfix only acts after this prefix actually
        // drained the queue.
        __state = false;
        // Runs even when Upload is off, so upload frames keep being counted.
        CloseFrame();
        if (!Upload)
        {
            return;
        }
        try
        {
            // When the engine's processing flag is not set, there is nothing to drain this frame.
            if (!(bool)fProcess.GetValue(__instance))
            {
                return;
            }
            // The queue is read through ICollection only for Count; parts are taken out by
            // invoking its Dequeue method by reflection.
            var queue = (ICollection)fQueue.GetValue(__instance);
            var qlock = fQueueLock.GetValue(__instance);
            if (queue == null || qlock == null)
            {
                return;
            }
            object game = fGame.GetValue(__instance);
            int spend = 0;
            int uploaded = 0;
            // The same lock the postfix takes, held for the whole drain and for the deferred count
            // below.
            lock (qlock)
            {
                // The first part is always taken, even if it alone exceeds Budget; after that a
                // part is taken while the spend so far is below Budget, and its vertices count
                // before it is uploaded, so a frame can pass the budget by up to one part. Example
                // with Budget 120000 and parts of 50000, 50000, 30000 and 40000 vertices: spend
                // goes 50000, 100000, 130000, so three are uploaded and the fourth waits.
                while (queue.Count > 0 && (uploaded == 0 || spend < Budget))
                {
                    object tc = mDequeue.Invoke(queue, null);
                    uploaded++;
                    // A part whose upload fails below still counts toward the spend.
                    spend += (int)fTcVerts.GetValue(tc);
                    try
                    {
                        UploadOne(__instance, game, tc);
                    }
                    catch (Exception ex)
                    {
                        // выгрузка упала — часть отправляется на пересборку
                        Failed++;
                        // Clearing the queued flag and marking the chunk dirty sends the part to a
                        // fresh tessellation instead of leaving it waiting; any error in this
                        // recovery is ignored.
                        try
                        {
                            object ck = fTcChunk.GetValue(tc);
                            if (ck != null)
                            {
                                fQueued.SetValue(ck, false);
                            }
                            int px = (int)fTcX.GetValue(tc), py = (int)fTcY.GetValue(tc), pz = (int)fTcZ.GetValue(tc);
                            // Block positions are divided by ChunkSize to get chunk coordinates;
                            // with ChunkSize 32, block X 100 gives chunk 3.
                            Retess(game, px / GlobalConstants.ChunkSize, py / GlobalConstants.ChunkSize, pz / GlobalConstants.ChunkSize);
                        }
                        catch { }
                        // Only the first three failures of the session are logged; Failed keeps
                        // counting past that.
                        if (Failed <= 3)
                        {
                            // Invoke wraps the exception thrown inside the called method, so the
                            // inner message is preferred.
                            capiRef?.Logger.Warning("[cyridex] uploadperf: выгрузка части чанка не удалась, отправлена на пересборку: {0}", ex.InnerException?.Message ?? ex.Message);
                        }
                    }
                }
                if (queue.Count > 0)
                {
                    // Added on every frame for every part still queued, so a part that waits
                    // several frames is counted once per frame.
                    ChunksDeferred += queue.Count;
                }
            }
            // Cleared even while parts remain; the postfix sets it again only when the queue is
            // not empty.
            fProcess.SetValue(__instance, false);
            __state = true;
        }
        catch { }
    }

    /// <summary>Postfix: если в очереди остались части, снова ставим флаг обработки — их выгрузит следующий кадр.</summary>
    public static void BeforePostfix(object __instance, bool __state)
    {
        if (!__state)
        {
            return;
        }
        try
        {
            var queue = (ICollection)fQueue.GetValue(__instance);
            lock (fQueueLock.GetValue(__instance))
            {
                // Set again only when parts are left, so the next frame's prefix drains them; an
                // empty queue leaves the flag cleared.
                if (queue.Count > 0)
                {
                    fProcess.SetValue(__instance, true);
                }
            }
        }
        catch { }
    }

    private static void UploadOne(object mgr, object game, object tc)
    {
        // The queued flag is cleared before the chunk lookup, so it is reset whether the part is
        // added or disposed.
        object ck = fTcChunk.GetValue(tc);
        if (ck != null)
        {
            fQueued.SetValue(ck, false);
        }
        int px = (int)fTcX.GetValue(tc), py = (int)fTcY.GetValue(tc), pz = (int)fTcZ.GetValue(tc);
        // Looks up the live chunk at the part's block position through the game's world map.
        object chunk = mGetChunk.Invoke(fWorldMap.GetValue(game), new object[] { px, py, pz });
        if (chunk != null)
        {
            mAdd.Invoke(fRenderer.GetValue(game), new object[] { tc, chunk });
            // The manager's tmpPos vector is overwritten in place with chunk coordinates and
            // handed to the event.
            var pos = (Vec3i)fTmpPos.GetValue(mgr);
            pos.Set(px / GlobalConstants.ChunkSize, py / GlobalConstants.ChunkSize, pz / GlobalConstants.ChunkSize);
            object evMgr = fEvents.GetValue(game);
            if (evMgr != null)
            {
                if (retessArgs == 3)
                {
                    // rtxDrawCount is passed when that field exists, otherwise -1.
                    mRetess.Invoke(evMgr, new object[] { pos, chunk, fTcRtx != null ? fTcRtx.GetValue(tc) : (object)-1 });
                }
                else
                {
                    mRetess.Invoke(evMgr, new object[] { pos, chunk });
                }
            }
        }
        else
        {
            // With no chunk at that position the part is not added, and UnusedDispose is called on
            // it instead.
            mUnused.Invoke(tc, null);
        }
    }

    // --- watchdog зависаний ---

    public static bool IsStuck(object chunk)
    {
        if (chunk == null)
        {
            return false;
        }
        // Field handles are cached from the runtime type of the first chunk examined and reused
        // for every later chunk.
        var t = chunk.GetType();
        wQueued ??= AccessTools.Field(t, "queuedForUpload");
        wCenter ??= AccessTools.Field(t, "centerModelPoolLocations");
        wEdge ??= AccessTools.Field(t, "edgeModelPoolLocations");
        wLastTess ??= AccessTools.Field(t, "lastTesselationMs");
        // lastTesselationMs is not required here; only Unstick uses it.
        if (wQueued == null || wCenter == null || wEdge == null)
        {
            return false; // чужая форма — пусть watchdog молчит
        }
        // Stuck means flagged as queued for upload while both the center and edge pool locations
        // are null.
        return (bool)wQueued.GetValue(chunk) && wCenter.GetValue(chunk) == null && wEdge.GetValue(chunk) == null;
    }

    /// <summary>Снять зависшую часть: сбросить флаг ожидания выгрузки и отправить чанк на новую тесселяцию.</summary>
    public static void Unstick(ICoreClientAPI api, object chunk, int cx, int cy, int cz)
    {
        try
        {
            wQueued?.SetValue(chunk, false);
            // Reset to 0 only when the field exists and is a long.
            if (wLastTess != null && wLastTess.FieldType == typeof(long))
            {
                wLastTess.SetValue(chunk, 0L);
            }
            // Here the world comes from api.World, while BeforePrefix passes the engine's game
            // object; Retess reads WorldMap from whichever it is given.
            Retess(api.World, cx, cy, cz);
            // Counted only when nothing above threw.
            Unstuck++;
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[cyridex] uploadperf: не удалось снять зависание части {0},{1},{2}: {3}", cx, cy, cz, ex.Message);
        }
    }

    private static FieldInfo wQueued, wCenter, wEdge, wLastTess;
    private static MethodInfo wMarkDirty;
    private static FieldInfo wWorldMap;

    private static void Retess(object world, int cx, int cy, int cz)
    {
        // The WorldMap field handle is cached from the runtime type of the first world object
        // passed in.
        wWorldMap ??= AccessTools.Field(world.GetType(), "WorldMap");
        var map = wWorldMap?.GetValue(world);
        if (map == null)
        {
            return;
        }
        // The eight-parameter MarkChunkDirty overload is resolved once; if it is missing, nothing
        // is marked.
        wMarkDirty ??= AccessTools.Method(map.GetType(), "MarkChunkDirty",
            new[] { typeof(int), typeof(int), typeof(int), typeof(bool), typeof(bool), typeof(Action), typeof(bool), typeof(bool) });
        // The chunk is marked dirty with fixed flag arguments and no callback.
        wMarkDirty?.Invoke(map, new object[] { cx, cy, cz, true, false, null, true, false });
    }

    /// <summary>Когда часть впервые замечена зависшей; снимается, если висит дольше StuckMs.</summary>
    private static readonly ConditionalWeakTable<object, long[]> seen = new();

    private static void Watch(ICoreClientAPI api)
    {
        var player = api.World?.Player?.Entity;
        if (player == null)
        {
            return;
        }
        var acc = api.World.BlockAccessor;
        // Used when reading viewDistance from the settings fails.
        int dist = 128;
        try { dist = api.Settings.Int["viewDistance"]; } catch { }
        // Scan radius in chunks, capped at 16; with viewDistance 128 and ChunkSize 32 it is 5, so
        // an 11 by 11 square of columns is scanned.
        int r = Math.Min(16, dist / GlobalConstants.ChunkSize + 1);
        // Covers every vertical chunk layer of the map, and at least one.
        int sy = Math.Max(1, acc.MapSizeY / GlobalConstants.ChunkSize);
        int pcx = (int)player.Pos.X / GlobalConstants.ChunkSize, pcz = (int)player.Pos.Z / GlobalConstants.ChunkSize;
        long now = Environment.TickCount64;
        for (int dx = -r; dx <= r; dx++)
        {
            for (int dz = -r; dz <= r; dz++)
            {
                for (int cy = 0; cy < sy; cy++)
                {
                    var chunk = acc.GetChunk(pcx + dx, cy, pcz + dz);
                    if (chunk == null)
                    {
                        continue;
                    }
                    bool stuck;
                    // If IsStuck throws, the whole scan for this tick stops.
                    try { stuck = IsStuck(chunk); } catch { return; }
                    if (!stuck)
                    {
                        // A part that is no longer stuck loses its record, so a later hang is
                        // timed from the start.
                        seen.Remove(chunk);
                        continue;
                    }
                    // seen holds its keys weakly, so unloaded chunks are not kept alive by it. The
                    // first sighting stores the current time, and later ticks compare against it.
                    // Example with the 5000 ms tick: first seen at time t, at t plus 5 s the gap
                    // 5000 is below StuckMs, at t plus 10 s it is not, so the part is unstuck on
                    // the third tick that finds it stuck.
                    var rec = seen.GetValue(chunk, _ => new long[] { now });
                    if (now - rec[0] < StuckMs)
                    {
                        continue;
                    }
                    // The record is dropped before unsticking, so if the part is still stuck later
                    // it is timed from scratch.
                    seen.Remove(chunk); // дальше перезнакомится
                    // Logs only while fewer than five parts have been unstuck this session.
                    if (Unstuck < 5)
                    {
                        api.Logger.Warning("[cyridex] uploadperf: часть чанка {0},{1},{2} висела «ждёт выгрузки» без сеток дольше {3} с — пересобираю", pcx + dx, cy, pcz + dz, StuckMs / 1000);
                    }
                    Unstick(api, chunk, pcx + dx, cy, pcz + dz);
                }
            }
        }
    }

    public static void ResetCounters()
    {
        // Failed and Unstuck are not reset here and keep counting for the whole session.
        Frames = FramesOver4 = FramesOver10 = ChunksUploaded = ChunksDeferred = MaxChunkVerts = 0;
        MaxFrameMs = TotalMs = 0;
    }

    public static string Report()
    {
        // The average divides TotalMs by Frames and shows 0 when no frame had an upload.
        return $"\nЗаливка чанков: кадров с заливкой {Frames}, чанков {ChunksUploaded}, отложено на следующий кадр {ChunksDeferred}; " +
            $"дольше 4 мс — {FramesOver4} кадров, дольше 10 мс — {FramesOver10}; худший кадр {MaxFrameMs:0.0} мс, самый тяжёлый чанк {MaxChunkVerts} вершин, " +
            $"в среднем {(Frames > 0 ? TotalMs / Frames : 0d):0.00} мс; ошибок выгрузки {Failed}, снято зависаний {Unstuck}. " +
            $"Вкл: upload {(Upload ? "да" : "нет")}, бюджет {Budget} вершин";
    }
}
