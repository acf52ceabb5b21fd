/*
 * Adds an lhchunk chat command on both client and server that inspects block entities in the
 * player's chunk column and, within radius r, its neighbours. The client side counts carved
 * blocks, checks whether their data and meshes build, and lists other block entity types. With
 * redraw it also drops meshes that rebuild cleanly and releases chunks that LHUploadPerfSystem
 * reports as stuck. The server side finds block entities stored under the wrong key or chunk and
 * those left without a matching block. With fix it relocates or removes them and rebroadcasts
 * every scanned chunk part. Both sides share Misplaced and return a text report that is also
 * written to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CyriDex;

/// <summary>
/// Инструмент для колонки чанков, где стоит игрок: что в ней есть, сошлось ли и как починить.
///
/// Клиент: сводка по резьбе и её сеткам, по команде redraw — пересборка сеток и снятие зависших частей.
/// Сервер: блок-сущности без блока, которому они нужны (призраки), убираются; блок-сущности,
/// лежащие не под своим ключом или не в своём чанке, перекладываются; резьба переотправляется.
/// </summary>
public class LHChunkFixSystem : ModSystem
{
    /// <summary>
    /// Whether the system loads on a given side is decided by PerfGate.Load; each start method
    /// registers its own lhchunk command.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide side) => PerfGate.Load(side);

    /// <summary>
    /// Both subcommands go through ClientMesh with an optional radius that defaults to 0; redraw
    /// differs from mesh only by passing true.
    /// </summary>
    public override void StartClientSide(ICoreClientAPI capi)
    {
        var p = capi.ChatCommands.Parsers;
        capi.ChatCommands.Create("lhchunk")
            .WithDescription("Резьба в колонке чанков, где вы стоите: что видит клиент")
            .BeginSubCommand("mesh").WithArgs(p.OptionalInt("radius", 0)).HandleWith(a => ClientMesh(capi, (int)a[0], false)).EndSubCommand()
            .BeginSubCommand("redraw").WithArgs(p.OptionalInt("radius", 0)).HandleWith(a => ClientMesh(capi, (int)a[0], true)).EndSubCommand();
    }

    /// <summary>
    /// Scans (2r+1)² columns, each with every vertical chunk part, and adds to counters and capped
    /// example lists as it goes. It then assembles one multi-line report; r=1 with sy=8 visits
    /// 9×8=72 chunk parts.
    /// </summary>
    private static TextCommandResult ClientMesh(ICoreClientAPI capi, int r, bool redraw)
    {
        var player = capi.World.Player?.Entity;
        if (player == null) return TextCommandResult.Error("нет игрока");
        // Bounds the radius, so 5 becomes 2 and at most 5×5 columns are scanned; negative values
        // become 0.
        r = Math.Clamp(r, 0, 2);
        var ba = capi.World.BlockAccessor;
        // Chunk coordinates come from integer division by the 32-block chunk size: X=70.4 gives
        // 70/32=2.
        int cx = (int)player.Pos.X / GlobalConstants.ChunkSize, cz = (int)player.Pos.Z / GlobalConstants.ChunkSize;
        // Number of vertical chunk parts, never below 1; MapSizeY 256 gives 8.
        int sy = Math.Max(1, ba.MapSizeY / GlobalConstants.ChunkSize);

        int micro = 0, noData = 0, noMesh = 0, emptyMesh = 0, emptyRebuilds = 0, unknownMaterial = 0, crashes = 0, others = 0, mispl = 0, mplNoMesh = 0, ch = 0, unstuck = 0;
        var examples = new List<string>();
        var other = new Dictionary<string, int>();
        var chNotes = new List<string>();
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++)
                for (int cy = 0; cy < sy; cy++)
                {
                    int wx = cx + dx, wz = cz + dz;
                    var chunk = ba.GetChunk(wx, cy, wz);
                    var bes = chunk?.BlockEntities;
                    // Unloaded parts and parts without block entities are skipped, so ch counts
                    // only parts that have some.
                    if (bes == null || bes.Count == 0) continue;
                    ch++;

                    // A first pass gathers per-part carved totals for the r=0 notes; for cy=3 the
                    // note shows y 96–127.
                    int chM = 0, noMeshButData = 0;
                    foreach (var e in bes)
                    {
                        if (e.Value is not BlockEntityMicroBlock m) continue;
                        chM++;
                        if (m.Mesh == null) noMeshButData++;
                    }
                    if (chM > 0) chNotes.Add($"часть {wx},{cy},{wz} (y {cy * GlobalConstants.ChunkSize}–{(cy + 1) * GlobalConstants.ChunkSize - 1}): резных {chM}, без сетки {noMeshButData}; {ChunkState(chunk)}");

                    // Runs before the per-entity pass, only in redraw mode, and counts each part
                    // handed to Unstick.
                    if (redraw && LHUploadPerfSystem.IsStuck(chunk)) { LHUploadPerfSystem.Unstick(capi, chunk, wx, cy, wz); unstuck++; }

                    // Enumerates a snapshot, so the dictionary can change during the pass without
                    // breaking enumeration.
                    foreach (var kv in bes.ToList())
                    {
                        var be = kv.Value;
                        if (be == null) continue;
                        // A misplaced entity is still classified below; it is counted in both
                        // places.
                        if (Misplaced(kv.Key, be.Pos, wx, cy, wz))
                        {
                            mispl++;
                            if (be is BlockEntityMicroBlock mm && mm.Mesh == null) mplNoMesh++;
                            // All example kinds share one list capped at 8, so the earliest
                            // findings in scan order win.
                            if (examples.Count < 8) examples.Add($"не на месте: ключ {kv.Key} (изм. {kv.Key.dimension}), позиция {be.Pos} (изм. {be.Pos.dimension}), часть {wx},{cy},{wz}");
                        }
                        switch (be)
                        {
                            case BlockEntityMicroBlock m:
                                {
                                    micro++;
                                    // Missing or empty cuboids or material ids count as no data,
                                    // and no mesh build is attempted.
                                    if (m.VoxelCuboids == null || m.VoxelCuboids.Count == 0 || m.BlockIds == null || m.BlockIds.Length == 0)
                                    {
                                        noData++;
                                        if (examples.Count < 8) examples.Add($"нет данных в {kv.Key}");
                                    }
                                    else
                                    {
                                        // Stops at the first unknown material, whether it is null,
                                        // id 0 or has no code, so each entity adds at most one to
                                        // unknownMaterial.
                                        foreach (int id in m.BlockIds)
                                        {
                                            var b = capi.World.GetBlock(id);
                                            if (b == null || b.Id == 0 || b.Code == null)
                                            {
                                                unknownMaterial++;
                                                if (examples.Count >= 8) break;
                                                examples.Add($"неизвестный материал id {id} в {kv.Key}");
                                                break;
                                            }
                                        }
                                        // Describes the cached mesh before the rebuild test; the
                                        // two counts are independent.
                                        if (m.Mesh == null) noMesh++;
                                        else if (m.Mesh.VerticesCount == 0) emptyMesh++;
                                        // A fresh mesh is built to see whether the data yields
                                        // geometry at all. Exceptions are counted so one bad
                                        // entity does not end the scan.
                                        try
                                        {
                                            var fresh = m.GenMesh();
                                            if (fresh == null || fresh.VerticesCount == 0)
                                            {
                                                emptyRebuilds++;
                                                if (examples.Count < 8) examples.Add($"заново — пустая сетка в {kv.Key} (кубоидов {m.VoxelCuboids.Count}, материалов {m.BlockIds.Length})");
                                            }
                                            else if (redraw)
                                            {
                                                // The cached mesh is dropped and the block marked
                                                // dirty only when the fresh build produced vertices.
                                                // Redraw therefore never discards a mesh in favour
                                                // of one known to come out empty or throw.
                                                m.Mesh = null;
                                                ba.MarkBlockDirty(kv.Key);
                                            }
                                        }
                                        catch (Exception ex)
                                        { crashes++; if (examples.Count < 8) examples.Add($"сборка падает в {kv.Key}: {ex.GetType().Name}: {ex.Message}"); }
                                    }
                                    break;
                                }
                            default:
                                // Non-carved block entities are tallied by runtime type name.
                                others++;
                                var tn = be.GetType().Name;
                                other[tn] = other.GetValueOrDefault(tn) + 1;
                                break;
                        }
                    }
                }

        var s = new System.Text.StringBuilder();
        s.Append($"Клиент, колонка {cx},{cz} (радиус {r}): частей с блок-сущностями {ch}; резных {micro}: без данных {noData}, неизвестный материал {unknownMaterial}, ");
        s.Append($"сетки нет {noMesh}, сетка пустая {emptyMesh}, заново пустая {emptyRebuilds}, сборка падает {crashes}. Прочих блок-сущностей {others}");
        // Lists only the six most frequent other types, most frequent first.
        if (other.Count > 0) s.Append(" (").Append(string.Join(", ", other.OrderByDescending(x => x.Value).Take(6).Select(x => x.Key + " " + x.Value))).Append(')');
        s.Append($". НЕ НА МЕСТЕ (ключ/позиция/часть не совпадают): {mispl}, из них резных без сетки {mplNoMesh}");
        if (redraw) s.Append($". Перестройка колонки запрошена; снято зависаний частей: {unstuck}");
        s.Append(". ").Append(LHMealRetryGuard.Report()).Append('.');
        // Per-part notes and the Harmony patch list are included only at radius 0, keeping wider
        // reports short.
        if (r == 0)
            foreach (var n in chNotes) s.Append("\n ▸ ").Append(n);
        if (r == 0) s.Append("\n ▸ перехваты сборки: ").Append(PatchOwners());
        foreach (var ex in examples) s.Append("\n • ").Append(ex);
        // Newlines are flattened to spaces so the report takes a single log line.
        capi.Logger.Notification("[cyridex] .lhchunk {0}: {1}", redraw ? "redraw" : "mesh", s.ToString().Replace('\n', ' '));
        return TextCommandResult.Success(s.ToString());
    }

    /// <summary>Поля чанка, относящиеся к отрисовке и очередям: значение, размер или тип.</summary>
    private static string ChunkState(object chunk)
    {
        var notes = new List<string>();
        try
        {
            // Walks all instance fields, public and non-public, and keeps those whose lowercased
            // name contains one of the listed substrings.
            foreach (System.Reflection.FieldInfo fi in chunk.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                string fn = fi.Name, fl = fn.ToLowerInvariant();
                if (!(fl.Contains("pool") || fl.Contains("tess") || fl.Contains("redraw") || fl.Contains("draw") || fl.Contains("queue") || fl.Contains("empty") || fl.Contains("loaded")))
                    continue;
                object v = fi.GetValue(chunk);
                // Null prints "null", arrays their length in brackets, other collections their
                // count in parentheses, primitives and strings their value, and anything else its
                // type name.
                string s = v == null ? "null"
                    : v is Array arr ? $"[{arr.Length}]"
                    : v is System.Collections.ICollection c ? $"({c.Count})"
                    : (v.GetType().IsPrimitive || v is string) ? v.ToString() : v.GetType().Name;
                notes.Add(fn + "=" + s);
            }
        }
        catch (Exception ex) { notes.Add("?" + ex.Message); }
        // If reflection throws, the fields gathered so far are kept and "?" plus the message is
        // appended.
        return string.Join(", ", notes);
    }

    private static string PatchOwners()
    {
        var notes = new List<string>();
        try
        {
            // Only patched methods declared on types with these short names are reported.
            var want = new HashSet<string> { "BlockEntityMicroBlock", "BlockMicroBlock", "JsonTesselator", "ChunkTesselator", "TCTCache", "ClientChunk", "ChunkTesselatorManager", "SystemChunkVisibilityCalc" };
            // Enumerates every method patched through Harmony in the process, not just this mod's.
            // Each hit lists the owner ids of all its patches.
            foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods())
            {
                if (m.DeclaringType == null || !want.Contains(m.DeclaringType.Name)) continue;
                var p = HarmonyLib.Harmony.GetPatchInfo(m);
                notes.Add(m.DeclaringType.Name + "." + m.Name + ": " + string.Join("/", p.Owners));
            }
        }
        catch (Exception ex) { notes.Add("?" + ex.Message); }
        // Returns "нет" when no matching patched method was found.
        return notes.Count == 0 ? "нет" : string.Join("; ", notes);
    }

    /// <summary>Хранится не там, где ей место: ключ расходится с позицией, измерение не нулевое, или позиция — чужой чанк.</summary>
    private static bool Misplaced(BlockPos key, BlockPos pos, int cx, int cy, int cz)
    {
        // A missing key or position counts as misplaced.
        if (pos == null || key == null) return true;
        // Key and position must be equal and both in dimension 0.
        if (!key.Equals(pos) || key.dimension != 0 || pos.dimension != 0) return true;
        // The entity must also fall inside the chunk part being scanned, using InternalY for the
        // vertical index. Position (70,100,5) matches part 2,3,0.
        return pos.X / GlobalConstants.ChunkSize != cx || pos.InternalY / GlobalConstants.ChunkSize != cy || pos.Z / GlobalConstants.ChunkSize != cz;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        var p = api.ChatCommands.Parsers;
        // Unlike the client command, this one needs the controlserver privilege and a player
        // caller, since fix changes world data.
        api.ChatCommands.Create("lhchunk")
            .WithDescription("Проверка и починка колонки чанков, где вы стоите (призрачные блок-сущности, невидимая резьба)")
            .RequiresPrivilege(Privilege.controlserver)
            .RequiresPlayer()
            .BeginSubCommand("check").WithArgs(p.OptionalInt("radius", 0)).HandleWith(a => Run(api, a.Caller.Player as IServerPlayer, (int)a[0], false)).EndSubCommand()
            .BeginSubCommand("fix").WithArgs(p.OptionalInt("radius", 0)).HandleWith(a => Run(api, a.Caller.Player as IServerPlayer, (int)a[0], true)).EndSubCommand();
    }

    /// <summary>
    /// Same column walk as the client. Each block entity is either handled as misplaced (relocated
    /// in fix mode) or checked against the block at its key; fix also resends every visited part.
    /// </summary>
    private static TextCommandResult Run(ICoreServerAPI api, IServerPlayer sp, int r, bool fix)
    {
        if (sp?.Entity == null) return TextCommandResult.Error("Нужен игрок");
        r = Math.Clamp(r, 0, 2);
        var ba = api.World.BlockAccessor;
        int cx = (int)sp.Entity.Pos.X / GlobalConstants.ChunkSize, cz = (int)sp.Entity.Pos.Z / GlobalConstants.ChunkSize;
        int sy = Math.Max(1, ba.MapSizeY / GlobalConstants.ChunkSize);

        int ghosts = 0, removed = 0, classMismatch = 0, micro = 0, emptyMicro = 0, resent = 0, mispl = 0, moved = 0;
        var notes = new List<string>();
        for (int dx = -r; dx <= r; dx++)
            for (int dz = -r; dz <= r; dz++)
                for (int cy = 0; cy < sy; cy++)
                {
                    int wx = cx + dx, wz = cz + dz;
                    var chunk = ba.GetChunk(wx, cy, wz);
                    var bes = chunk?.BlockEntities;
                    if (bes == null || bes.Count == 0) continue;

                    bool changed = false;
                    // A snapshot is required here, because entries are removed from bes inside the
                    // loop.
                    foreach (var kv in bes.ToList())
                    {
                        var be = kv.Value;
                        if (be == null) continue;
                        if (Misplaced(kv.Key, be.Pos, wx, cy, wz))
                        {
                            mispl++;
                            if (notes.Count < 12) notes.Add($"не на месте: ключ {kv.Key} (изм. {kv.Key.dimension}), позиция {be.Pos} (изм. {be.Pos.dimension}), часть {wx},{cy},{wz}");
                            if (fix)
                            {
                                string cls = null;
                                // The registered class name is later compared with the block's
                                // EntityClass; if lookup fails, cls stays null.
                                try { cls = api.ClassRegistry.GetBlockEntityClass(be.GetType()); } catch { }
                                // Candidate homes are the entity's position and its key, both
                                // forced into dimension 0. The position is preferred, and a
                                // candidate is used only if the block there expects this entity
                                // class.
                                var atPos = new BlockPos(be.Pos.X, be.Pos.Y, be.Pos.Z, 0);
                                var atKey = new BlockPos(kv.Key.X, kv.Key.Y, kv.Key.Z, 0);
                                var target = string.Equals(ba.GetBlock(atPos)?.EntityClass, cls, StringComparison.OrdinalIgnoreCase) ? atPos
                                    : string.Equals(ba.GetBlock(atKey)?.EntityClass, cls, StringComparison.OrdinalIgnoreCase) ? atKey
                                    : null;
                                if (target != null)
                                {
                                    var dest = ba.GetChunk(target.X / GlobalConstants.ChunkSize, target.Y / GlobalConstants.ChunkSize, target.Z / GlobalConstants.ChunkSize);
                                    // Moves only when the destination part is loaded and the slot
                                    // is empty or already holds this same entity; otherwise the
                                    // entry stays and is counted only in mispl.
                                    if (dest?.BlockEntities != null && (!dest.BlockEntities.TryGetValue(target, out var there) || there == be))
                                    {
                                        // The old key is removed before insertion. Pos and the new
                                        // key each get their own copy of target, so they share no
                                        // instance.
                                        bes.Remove(kv.Key);
                                        be.Pos = target.Copy();
                                        dest.BlockEntities[target.Copy()] = be;
                                        // The destination is marked modified here; the source part
                                        // is marked after the loop through changed.
                                        dest.MarkModified();
                                        changed = true;
                                        moved++;
                                        try { be.MarkDirty(true); } catch { }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For a correctly stored entity, the block at its key decides whether
                            // it belongs there.
                            var block = ba.GetBlock(kv.Key);
                            string want = block?.EntityClass;
                            string cls = null;
                            try { cls = api.ClassRegistry.GetBlockEntityClass(be.GetType()); } catch { }

                            // Ghost means no block, air (id 0), or a block that declares no entity
                            // class.
                            if (block == null || block.Id == 0 || string.IsNullOrEmpty(want))
                            {
                                ghosts++;
                                if (notes.Count < 12) notes.Add($"призрак {cls ?? be.GetType().Name} в {kv.Key} (на месте — {block?.Code?.ToShortString() ?? "ничего"})");
                                if (fix)
                                {
                                    // OnBlockRemoved runs first so the entity can react to its
                                    // block being removed. A failure is only logged, and removal
                                    // proceeds anyway.
                                    try { be.OnBlockRemoved(); }
                                    catch (Exception ex) { api.Logger.Warning("[cyridex] lhchunk: OnBlockRemoved {0} в {1}: {2}", cls, kv.Key, ex.Message); }
                                    bes.Remove(kv.Key);
                                    removed++;
                                    changed = true;
                                }
                            }
                            else
                            {
                                // A class mismatch is only reported and never changed; an unknown
                                // cls skips this check.
                                if (cls != null && !string.Equals(cls, want, StringComparison.OrdinalIgnoreCase))
                                {
                                    classMismatch++;
                                    if (notes.Count < 12) notes.Add($"класс {cls} у блока {block.Code?.ToShortString()} (ждёт {want}) в {kv.Key} — не трогаю");
                                }
                                if (be is BlockEntityMicroBlock mb)
                                {
                                    micro++;
                                    // Empty carvings are counted; fix only marks them dirty and
                                    // cannot restore their data.
                                    if (mb.VoxelCuboids == null || mb.VoxelCuboids.Count == 0 || mb.BlockIds == null || mb.BlockIds.Length == 0)
                                    {
                                        emptyMicro++;
                                        if (notes.Count < 12) notes.Add($"пустая резьба в {kv.Key} ({block.Code?.ToShortString()})");
                                    }
                                    if (fix)
                                    {
                                        try { mb.MarkDirty(true); } catch { }
                                    }
                                }
                            }
                        }
                    }
                    // Each part is marked modified at most once, after all of its entries are
                    // handled.
                    if (changed) chunk.MarkModified();
                    if (fix)
                    {
                        // Every part with block entities is resent in fix mode, whether it changed
                        // or not. Parts skipped as empty are not resent.
                        api.WorldManager.BroadcastChunk(wx, cy, wz, true);
                        resent++;
                    }
                }

        var s = new System.Text.StringBuilder();
        s.Append(fix ? "Починка" : "Проверка").Append($" колонки {cx},{cz} (радиус {r}): резных блоков {micro}, из них пустых {emptyMicro}; ");
        s.Append($"призраков {ghosts}").Append(fix ? $" (убрано {removed})" : "").Append($"; несовпадений класса {classMismatch}");
        s.Append($"; НЕ НА МЕСТЕ {mispl}").Append(fix ? $" (переложено {moved})" : "");
        if (fix) s.Append($"; переотправлено частей чанков {resent}");
        s.Append('.');
        foreach (var n in notes) s.Append("\n • ").Append(n);
        // The hint repeats the radius only when non-zero: r=2 suggests "/lhchunk fix 2".
        if (!fix && (ghosts > 0 || micro > 0 || mispl > 0))
            s.Append("\nДальше: /lhchunk fix").Append(r > 0 ? " " + r : "");
        if (emptyMicro > 0)
            s.Append("\nПустая резьба — данные потеряны; вернуть её может только резервная копия мира.");
        // The log line also names the player who ran the command.
        api.Logger.Notification("[cyridex] lhchunk {0} ({1}): {2}", fix ? "fix" : "check", sp.PlayerName, s.ToString().Replace('\n', ' '));
        return TextCommandResult.Success(s.ToString());
    }
}
