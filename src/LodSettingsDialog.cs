/*
 * Builds the add-on's settings window around a private draft of the LOD config that every edit
 * flows into. The static builders never touch the dialog itself: Body packs the draft, tab,
 * version, stats and callbacks into a LodSettingsView, and the builders change that draft in place
 * and hand it back through Commit. Commit either publishes at once or records a dirty time that a
 * 100 ms tick listener drains once typing pauses. Publish applies and saves the draft, re-clones
 * the live config and fires the shared Poke so Live recomposes. Options and choices outside
 * LodConfig go straight to CyriDexOpts, and a static pending slot holds the two-click confirm
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using LHCore.Ui;
using static LHCore.Ui.W;
using GL = Gui.Widgets.Layout;
using GP = Gui.Widgets.Painting;
using GIN = Gui.Widgets.Input;
using GF = Gui.Widgets.Framework;
using GB = Gui.Widgets.Basic;

namespace CyriDex
{
    // All settings on one scroll well. Tabs switch the well's content; a fixed footer below the well
    // stays visible on every tab.
    public sealed class LodSettingsDialog : LhDialog
    {
        public override string DialogCode => "cyridex-ui";
        protected override string Title => Lang.Get("cyridex:set-title");

        /// <summary>
        /// Rw is 14 narrower than the inner width Iw. Rows size their name column as Rw minus the
        /// control width minus a 12 gap, so next to a FieldW control the name box is 626 - 150 - 12
        /// = 464 wide.
        /// </summary>
        const int Iw = 640, Rw = 626, FieldW = 150, PresetW = 210;
        const int ScrollH = 470;

        const int CustomPreset = 5;                 // the "custom" dropdown entry past the 5 packaged presets

        const long ConfirmMs = 6000;                // how long an armed aggressive value waits for its confirm click
        /// <summary>
        /// Options and choices whose Group equals this are kept off the options and aggressive tabs
        /// and appear only on the experimental tab.
        /// </summary>
        const string ExperimentalGroup = "experimental";

        /// <summary>
        /// The pending confirm state is static, so every dialog instance shares it and it survives
        /// closing and reopening. BenchPending writes it from outside, and ChoiceRow both reads and
        /// writes it. A null pendCode means nothing is armed, and pendUntil is on the
        /// ElapsedMilliseconds clock.
        /// </summary>
        static string pendCode;
        static int pendValue;
        static long pendUntil;

        readonly CyriDexClientSystem _system;
        readonly Poke _poke = new Poke();
        /// <summary>
        /// The draft is a clone and never the live config itself, so field edits change nothing
        /// until Publish hands it to ApplyConfig.
        /// </summary>
        LodConfig _draft;
        /// <summary>
        /// TryOpen does not reset _tab, so a reopened dialog shows the tab it was last on.
        /// </summary>
        int _tab = 0;
        // Bumps when the draft is replaced from outside the fields (open, reset, a publish that changed
        // values); it keys the well's content so it rebuilds, while a plain edit keeps the caret.
        int _version;

        public LodSettingsDialog(ICoreClientAPI capi, CyriDexClientSystem system) : base(capi)
        {
            _system = system;
            _draft = system.Config.Clone();
        }

        /// <summary>Reopening starts from the live config.</summary>
        public override bool TryOpen(bool withFocus)
        {
            // Discards any unpublished draft from an earlier session and bumps _version, so the
            // well's keyed content is rebuilt instead of keeping old field text.
            _draft = _system.Config.Clone();
            _version++;
            return base.TryOpen(withFocus);
        }

        long _tickId;                                // debounce publisher

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // Publisher: drains a stopped edit into the live system even if focus was lost without a key event.
            _tickId = capi.Event.RegisterGameTickListener(dt => Flush(), 100);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Zero marks that no listener is registered, so a second close does not unregister
            // again.
            if (_tickId != 0)
            {
                capi.Event.UnregisterGameTickListener(_tickId);
                _tickId = 0;
            }
            if (_dirtyAt != 0) { _dirtyAt = 0; Publish(); }   // closing always leaves committed edits applied, paused or not
        }

        // ---- Live commit, no Apply. Widgets call Commit(draft, immediate); immediate applies
        // now (toggles, presets), per-keystroke edits DEBOUNCE so a typed number doesn't rebuild every
        // LOD cache on each digit. Open → tweak → see it; Esc only closes.
        const long DebounceMs = 250;
        /// <summary>
        /// Holds the ElapsedMilliseconds of the last deferred edit, with 0 meaning nothing is
        /// waiting. Each keystroke restamps it, so the 250 ms pause counts from the last digit.
        /// </summary>
        long _dirtyAt;

        void Commit(LodConfig draft, bool immediate)
        {
            // The draft is stored even for deferred edits, so a recomposition before the flush
            // still renders the typed value.
            _draft = draft;
            if (immediate)
                Publish();
            else
                _dirtyAt = capi.ElapsedMilliseconds;     // the publisher tick flushes after the pause
        }

        /// <summary>Tick publisher: applies a debounced edit once typing has paused.</summary>
        void Flush(float _ = 0)
        {
            // Example: a digit typed at 10000 ms stamps 10000. Ticks at 10100 and 10200 return
            // early, and the tick at 10300 (300 ≥ 250) clears the stamp and publishes.
            if (_dirtyAt == 0 || capi.ElapsedMilliseconds - _dirtyAt < DebounceMs) return;
            // Cleared before publishing so the edit is published once; the next keystroke stamps a
            // fresh time.
            _dirtyAt = 0;
            Publish();
        }

        void Publish()
        {
            // Rebuild the fields only when applying changed the values (e.g. clamping).
            var before = _draft;
            // ApplyConfig may adjust values while applying, and re-cloning Config makes the draft
            // match what is live. If a typed value comes back changed, SameUiValues fails,
            // _version bumps and the fields rebuild with the real value. When nothing changed the
            // fields and caret stay put.
            _system.ApplyConfig(_draft, persist: true);
            _draft = _system.Config.Clone();
            if (!SameUiValues(before, _draft)) _version++;
            // Recomposes the Live body so the preset dropdown and rows show the applied values.
            _poke.Fire();
        }

        void Reset()
        {
            // Reset bumps _version itself, so the fields rebuild even when the defaults equal the
            // current values and Publish sees no change.
            _draft = new LodConfig();                // factory defaults
            _version++;
            Publish();
        }

        /// <summary>The numeric and grid settings a publish may change underneath the fields.</summary>
        static bool SameUiValues(LodConfig a, LodConfig b) =>
            a.NearDistance == b.NearDistance && a.MediumDistance == b.MediumDistance && a.FarDistance == b.FarDistance &&
            a.Hysteresis == b.Hysteresis && a.MediumGrid == b.MediumGrid && a.FarGrid == b.FarGrid &&
            a.ScanBudget == b.ScanBudget && a.ChunkCap == b.ChunkCap && a.UrgentMultiplier == b.UrgentMultiplier &&
            a.MaxTracked == b.MaxTracked && a.TickIntervalMs == b.TickIntervalMs && a.MeshCacheSize == b.MeshCacheSize &&
            a.DebugIntervalMs == b.DebugIntervalMs;

        /// <summary>
        /// Live gets a fresh LodSettingsView on each composition and takes _poke. Callbacks that
        /// change what is shown fire it, but a deferred Commit does not, so a typed field keeps its
        /// own text until Publish. Now and Stats are read at composition time, which is also the
        /// time the confirm deadline is judged against. OnTab changes only _tab and pokes; it
        /// leaves the draft and _version alone.
        /// </summary>
        protected override GF.Widget Body() =>
            new Live(() => Compose(new LodSettingsView
            {
                Draft = _draft, Tab = _tab, Version = _version, Stats = _system.GetStats(), ConfigPath = _system.ConfigPath,
                SinglePlayer = capi.IsSinglePlayer, Now = capi.ElapsedMilliseconds,
                Commit = Commit, OnTab = t => { _tab = t; _poke.Fire(); }, Reset = Reset,
                PerfChanged = () => _poke.Fire(),
                Measure = () => { FrameMeter.Begin(capi, 20); _poke.Fire(); },
            }), 1000, _poke);

        /// <summary>Arms a pending aggressive choice so the next click on that value confirms it.</summary>
        public static void BenchPending(string code, int value, long now)
        {
            // now must be on the ElapsedMilliseconds clock, since ChoiceRow compares pendUntil
            // with the view's Now. For example, now 20000 keeps the value armed until 26000.
            pendCode = code;
            pendValue = value;
            pendUntil = now + ConfirmMs;
        }

        /// <summary>
        /// The order matches the indices Compose's switch maps to pages: 0 LOD, 1 options, 2
        /// aggressive, 3 experimental, and anything else debug.
        /// </summary>
        static readonly string[] TabLabels =
        {
            "cyridex:set-tab-lod",
            "cyridex:set-tab-opts",
            "cyridex:set-tab-aggr",
            "cyridex:set-tab-experimental",
            "cyridex:set-tab-debug",
        };
        /// <summary>
        /// Indices 0–4 must line up with the cases of PresetMatches and ApplyPreset. The last entry
        /// is CustomPreset (5) and serves only as a dropdown label.
        /// </summary>
        static readonly (string Code, string Key)[] PresetCodes =
        {
            ("quality", "cyridex:preset-quality"), ("balanced", "cyridex:preset-balanced"), ("speed", "cyridex:preset-speed"),
            ("potato", "cyridex:preset-potato"), ("toaster", "cyridex:preset-toaster"), ("custom", "cyridex:preset-custom"),
        };

        // ---------- composition (narrow fields + single rows; the well scrolls the rest) ----------

        /// <summary>The whole dialog for one state: tab strip, hover hint, preset picker, the scroll well's page
        /// and the fixed footer.</summary>
        public static GF.Widget Compose(LodSettingsView v)
        {
            var tabs = new GF.Widget[TabLabels.Length];
            for (int i = 0; i < TabLabels.Length; i++)
            {
                // Copies the loop variable so each tab's callback captures its own index.
                int tab = i;
                tabs[i] = new LeatherTab(Lang.Get(TabLabels[i]), v.Tab == tab, () => v.OnTab?.Invoke(tab));
            }

            // Any index past 3 falls through to the debug page.
            GF.Widget page = v.Tab switch
            {
                0 => LodTab(v),
                1 => OptsTab(v),
                2 => AggrTab(v),
                3 => ExperimentalTab(v),
                _ => DebugTab(v),
            };

            // The page sits inside a SizedBox keyed by v.Version. An unchanged version keeps the
            // existing field widgets and their caret, while a bumped one makes the well rebuild
            // them from the draft.
            return Col(10,
                W.Row(2f, tabs),
                Box(Iw, null, Txt(Lang.Get("cyridex:hint-hover"), T.Caption(11, Pal.ParchmentDim))),
                W.Row(10, Txt(Lang.Get("cyridex:preset-label"), T.Strong(14, Pal.ParchmentDim)), PresetDropdown(v)),
                new ScrollWell(Pad(2f, new GL.SizedBox(Rw, null, page, new GF.ValueKey<int>(v.Version))),
                    Iw, ScrollH),
                Footer(v)
            );
        }

        /// <summary>Fixed footer below the well: hold-to-reset, config path, hotkey hint.</summary>
        static GF.Widget Footer(LodSettingsView v) =>
            Col(6,
                W.Row(10, new HoldPlate(Lang.Get("cyridex:btn-reset"), () => v.Reset?.Invoke(), enabled: true, width: 210, holdMs: 900) { Danger = true },
                    Box(420, null, Txt(Lang.Get("cyridex:hint-config", v.ConfigPath), T.Caption(11)))),
                Box(Iw, null, Txt(Lang.Get("cyridex:hint-hotkey"), T.Caption(11))));

        // ---------- rows ----------

        /// <summary>Settings row: name left with the description as hover tooltip, control right.</summary>
        static GF.Widget Row(string nameKey, string descKey, GF.Widget control, float controlW, Vector4? nameCol = null) =>
            Tip(W.Row(12, Box(Rw - controlW - 12f, null, Txt(Lang.Get(nameKey), T.Strong(14, nameCol ?? Pal.Parchment))), control), Lang.Get(descKey));

        /// <summary>
        /// The plate shows the current state, and a click passes the opposite of the on value
        /// captured at composition.
        /// </summary>
        static GF.Widget Toggle(string nameKey, string descKey, bool on, Action<bool> set, Vector4? nameCol = null) =>
            Row(nameKey, descKey,
                new Plate(Lang.Get(on ? "cyridex:set-on" : "cyridex:set-off"), () => set(!on), enabled: true, width: 92, height: 28, fontSize: 13, toggleOn: on, offHot: !on),
                92, nameCol);

        /// <summary>
        /// The field shows the value rounded to a whole number. Its output is rounded and then
        /// clamped to [min, max] before set sees it, so 9000 typed into the scan budget (1–8192)
        /// arrives as 8192, and 12.6 arrives as 13.
        /// </summary>
        static GF.Widget NumField(double value, double min, double max, Action<double> set) =>
            new GIN.NumericField((float)Math.Round(value), 1f, x => set(Math.Clamp(Math.Round(x), min, max)),
                new GP.BoxStyle { Width = FieldW, Height = 28 });

        static GF.Widget Num(string nameKey, string descKey, string unitKey, double value, double min, double max, Action<double> set) =>
            Row(nameKey, descKey,
                Col(2, NumField(value, min, max, set), Txt(Lang.Get(unitKey), T.Caption(11))), FieldW);

        static GF.Widget GridRow(string nameKey, string descKey, int value, Action<int> set)
        {
            var items = new List<GIN.DropdownItem<int>>();
            // One entry per value in LodConfig.Grids, so the dropdown offers only grids that
            // LodConfig lists.
            foreach (int g in LodConfig.Grids) items.Add(new GIN.DropdownItem<int> { Value = g, Label = GridLabel(g) });
            return Row(nameKey, descKey, new GIN.Dropdown<int>(value, items, set, width: FieldW), FieldW);
        }

        /// <summary>
        /// Grid 1 reads as the hull label; any other size n shows as n×n×n, for example 4 becomes
        /// 4×4×4.
        /// </summary>
        static string GridLabel(int grid) => grid == 1 ? Lang.Get("cyridex:grid-hull") : $"{grid}×{grid}×{grid}";

        static GF.Widget LodTab(LodSettingsView v)
        {
            // d is the view's draft object itself; the lambdas below change it in place and pass
            // it back to Commit.
            var d = v.Draft;
            var plate = new List<GF.Widget>();

            plate.Add(Toggle("cyridex:opt-enabled", "cyridex:opt-enabled-desc", d.Enabled,
                x => { d.Enabled = x; v.Commit?.Invoke(d, true); }));

            // View-distance bar: three band widths on one track in zone colors.
            float track = (float)Math.Max(d.FarDistance * 1.3, d.FarDistance + 24.0);
            // The track is the longer of 30% past Far or Far plus 24, so the hull band always
            // keeps some width. For Balanced (20/48/96) the track is max(124.8, 120) = 124.8, with
            // marks near 0.16, 0.38 and 0.77. For Far 48, max(62.4, 72) = 72 wins, and above Far
            // 80 the 30% margin is the larger.
            float uNear = (float)d.NearDistance / track, uMed = (float)d.MediumDistance / track, uFar = (float)d.FarDistance / track;
            plate.Add(Col(6,
                Caps(Lang.Get("cyridex:opt-distances"), Pal.Brass),
                new GL.SizedBox(Rw, 24, new Tube(
                    restAmp: 0, outCol: Pal.Clear, width: Rw, height: 2,
                    stops: new[] { (uNear, Pal.Good), (uMed, Pal.Water), (uFar, Pal.Brass), (1f, Pal.Danger) },
                    maxAmp: -1, marksU: new[] { uNear, uMed, uFar })),
                W.Row(14, Zone(Lang.Get("cyridex:zone-full"), Pal.Good), Zone(Lang.Get("cyridex:zone-medium"), Pal.Water),
                    Zone(Lang.Get("cyridex:zone-far"), Pal.Brass), Zone(Lang.Get("cyridex:zone-hull"), Pal.Danger)),
                W.Row(16, DistanceField(v, "cyridex:field-near", d.NearDistance, 4, 1024, x => SetNear(v, x)),
                    DistanceField(v, "cyridex:field-medium", d.MediumDistance, 8, 4096, x => SetMedium(v, x)),
                    DistanceField(v, "cyridex:field-far", d.FarDistance, 16, 8192, x => SetFar(v, x)))));

            // Hysteresis debounces like every typed number on this tab, while its toggles and
            // dropdowns commit immediately.
            plate.Add(Num("cyridex:opt-hysteresis", "cyridex:opt-hysteresis-desc", "cyridex:unit-blocks", d.Hysteresis, 0, 64,
                x => { d.Hysteresis = x; v.Commit?.Invoke(d, false); }));

            plate.Add(Rule(586));
            // Picking a medium grid also pulls the far grid down to at most the new value, so
            // FarGrid never exceeds MediumGrid. For example, changing medium from 8 to 4 with far
            // 8 leaves far at 4.
            plate.Add(GridRow("cyridex:opt-medium-grid", "cyridex:opt-medium-grid-desc", d.MediumGrid,
                x => { d.MediumGrid = x; d.FarGrid = Math.Min(d.FarGrid, x); v.Commit?.Invoke(d, true); }));
            // A far grid picked above the medium one is cut to the medium grid: far 8 with medium
            // 4 stores 4.
            plate.Add(GridRow("cyridex:opt-far-grid", "cyridex:opt-far-grid-desc", d.FarGrid,
                x => { d.FarGrid = Math.Min(x, d.MediumGrid); v.Commit?.Invoke(d, true); }));
            plate.Add(Toggle("cyridex:opt-usemedium", "cyridex:opt-usemedium-desc", d.UseMediumLevel,
                x => { d.UseMediumLevel = x; v.Commit?.Invoke(d, true); }));
            plate.Add(Toggle("cyridex:opt-horizontal", "cyridex:opt-horizontal-desc", d.LevelUsesHorizontalDistance,
                x => { d.LevelUsesHorizontalDistance = x; v.Commit?.Invoke(d, true); }));

            plate.Add(Rule(586));
            plate.AddRange(CostRows(v));
            return Col(12, plate.ToArray());
        }

        // ---- Preset dropdown: any edit away from a packaged preset reads as Custom.

        static GF.Widget PresetDropdown(LodSettingsView v)
        {
            var items = new List<GIN.DropdownItem<int>>();
            for (int i = 0; i < PresetCodes.Length; i++) items.Add(new GIN.DropdownItem<int> { Value = i, Label = Lang.Get(PresetCodes[i].Key) });

            // The selection is recomputed from the draft by CurrentPreset on each composition, not
            // remembered from the last pick.
            return new GIN.Dropdown<int>(CurrentPreset(v.Draft), items, x => { if (x != CustomPreset) ApplyPreset(v, x); }, width: PresetW);
        }

        public static int CurrentPreset(LodConfig d)
        {
            // upscale/animlod aren't LodConfig fields — fold the live option values into the comparison.
            // "Custom" (index 5) is never stored: selecting it is a no-op.
            int us = CyriDexOpts.FindChoice("upscale")?.Get() ?? 0;
            int al = CyriDexOpts.FindChoice("animlod")?.Get() ?? 0;
            // First match wins.
            for (int i = 0; i < PresetCodes.Length - 1; i++)
                if (PresetMatches(i, d.NearDistance, d.MediumDistance, d.FarDistance, d.Hysteresis, d.MediumGrid, d.FarGrid,
                    d.MeshCacheSize, d.TickIntervalMs, d.ScanBudget, d.ChunkCap, d.UrgentMultiplier, d.MaxTracked,
                    d.UseMediumLevel, us, al)) return i;
            // Reached when no packaged preset matches every value, upscale and animlod included,
            // so a single field off reads as Custom. Balanced with Near 21, for example, returns
            // 5.
            return CustomPreset;
        }

        /// <summary>
        /// Each case must mirror what ApplyPreset writes for the same index, or an applied preset
        /// would read back as Custom right away. The doubles compare exactly, which works because
        /// the numeric fields and coupled setters only produce whole numbers.
        /// </summary>
        static bool PresetMatches(int i, double near, double medium, double far, double hyst, int medGrid, int farGrid,
            int cache, int tick, int scan, int cap, int urgent, int maxTracked, bool mediumLevel, int upscale, int animlod) =>
            i switch
            {
                0 => near == 48 && medium == 96 && far == 192 && hyst == 4 && medGrid == 8 && farGrid == 2 && cache == 4096 && tick == 100 && scan == 512 && cap == 8 && urgent == 2 && maxTracked == 16384 && !mediumLevel && upscale == 0 && animlod == 0,
                1 => near == 20 && medium == 48 && far == 96 && hyst == 4 && medGrid == 8 && farGrid == 1 && cache == 2048 && tick == 100 && scan == 512 && cap == 8 && urgent == 2 && maxTracked == 16384 && !mediumLevel && upscale == 0 && animlod == 0,
                2 => near == 12 && medium == 32 && far == 64 && hyst == 2 && medGrid == 8 && farGrid == 1 && cache == 1024 && tick == 200 && scan == 1024 && cap == 12 && urgent == 4 && maxTracked == 8192 && !mediumLevel && upscale == 2 && animlod == 4,
                3 => near == 8 && medium == 24 && far == 48 && hyst == 2 && medGrid == 4 && farGrid == 1 && cache == 512 && tick == 250 && scan == 1024 && cap == 16 && urgent == 4 && maxTracked == 4096 && mediumLevel && upscale == 2 && animlod == 5,
                4 => near == 4 && medium == 16 && far == 32 && hyst == 1 && medGrid == 2 && farGrid == 1 && cache == 256 && tick == 250 && scan == 2048 && cap == 24 && urgent == 4 && maxTracked == 2048 && mediumLevel && upscale == 2 && animlod == 6,
                _ => false,
            };

        /// <summary>Writes a packaged preset into the draft plus its damper options (upscale, animlod),
        /// then commits and pokes.</summary>
        static void ApplyPreset(LodSettingsView v, int i)
        {
            // Writes straight into the view's draft object, which is then committed.
            var d = v.Draft;
            int us = 0, al = 0;
            bool surv = false;                       // the lightest presets also switch a set of options on
            // Index 1 (Balanced) and any unlisted index take the default branch.
            switch (i)
            {
                case 0: // Quality
                    d.NearDistance = 48; d.MediumDistance = 96; d.FarDistance = 192; d.Hysteresis = 4;
                    d.MediumGrid = 8; d.FarGrid = 2; d.MeshCacheSize = 4096; d.TickIntervalMs = 100;
                    d.ScanBudget = 512; d.ChunkCap = 8; d.UrgentMultiplier = 2; d.MaxTracked = 16384;
                    d.UseMediumLevel = false;
                    break;
                case 2: // Speed
                    d.NearDistance = 12; d.MediumDistance = 32; d.FarDistance = 64; d.Hysteresis = 2;
                    d.MediumGrid = 8; d.FarGrid = 1; d.MeshCacheSize = 1024; d.TickIntervalMs = 200;
                    d.ScanBudget = 1024; d.ChunkCap = 12; d.UrgentMultiplier = 4; d.MaxTracked = 8192;
                    d.UseMediumLevel = false;
                    us = 2;
                    al = 4;
                    break;
                case 3: // Potato
                    d.NearDistance = 8; d.MediumDistance = 24; d.FarDistance = 48; d.Hysteresis = 2;
                    d.MediumGrid = 4; d.FarGrid = 1; d.MeshCacheSize = 512; d.TickIntervalMs = 250;
                    d.ScanBudget = 1024; d.ChunkCap = 16; d.UrgentMultiplier = 4; d.MaxTracked = 4096;
                    d.UseMediumLevel = true;
                    us = 2;
                    al = 5;
                    surv = true;
                    break;
                case 4: // Toaster
                    d.NearDistance = 4; d.MediumDistance = 16; d.FarDistance = 32; d.Hysteresis = 1;
                    d.MediumGrid = 2; d.FarGrid = 1; d.MeshCacheSize = 256; d.TickIntervalMs = 250;
                    d.ScanBudget = 2048; d.ChunkCap = 24; d.UrgentMultiplier = 4; d.MaxTracked = 2048;
                    d.UseMediumLevel = true;
                    us = 2;
                    al = 6;
                    surv = true;
                    break;
                default: // Balanced
                    d.NearDistance = 20; d.MediumDistance = 48; d.FarDistance = 96; d.Hysteresis = 4;
                    d.MediumGrid = 8; d.FarGrid = 1; d.MeshCacheSize = 2048; d.TickIntervalMs = 100;
                    d.ScanBudget = 512; d.ChunkCap = 8; d.UrgentMultiplier = 2; d.MaxTracked = 16384;
                    d.UseMediumLevel = false;
                    break;
            }
            // Quieter than CyriDexOpts.Set; the commit below pokes once.
            CyriDexOpts.SetChoiceQuiet(CyriDexOpts.FindChoice("upscale"), us);
            CyriDexOpts.SetChoiceQuiet(CyriDexOpts.FindChoice("animlod"), al);
            // Any later edit flips CurrentPreset to Custom (it reads the real option values) — never a stored
            // preset number.
            if (surv)
                foreach (string code in new[] { "animcull", "animshadow", "shadowmat", "winch", "mods" })
                {
                    // Options that cannot be found are skipped. Only Potato and Toaster touch
                    // these options, and only to switch them on; other presets leave them as they
                    // are.
                    var o = CyriDexOpts.Find(code);
                    if (o != null) CyriDexOpts.Set(o, true);
                }
            // The immediate commit publishes the draft, and PerfChanged then pokes again to cover
            // the option changes.
            v.Commit?.Invoke(d, true);
            v.PerfChanged?.Invoke();
        }

        static GF.Widget Zone(string label, Vector4 col) =>
            W.Row(5, Seal(col, 9f), Txt(label, T.Caption(11, Pal.ParchmentDim)));

        /// <summary>
        /// Stacks caption, field and unit for the three distance inputs. NumField clamps to min and
        /// max before the coupled setter runs.
        /// </summary>
        static GF.Widget DistanceField(LodSettingsView v, string capKey, double value, double min, double max, Action<double> set) =>
            Col(3, Txt(Lang.Get(capKey), T.Label(12)), NumField(value, min, max, set), Txt(Lang.Get("cyridex:unit-blocks"), T.Caption(11)));

        // Keep Near < Medium < Far while editing (coupled fields).
        static void SetNear(LodSettingsView v, double x) { var d = v.Draft; d.NearDistance = x; d.MediumDistance = Math.Max(d.MediumDistance, x + 2); d.FarDistance = Math.Max(d.FarDistance, d.MediumDistance + 4); v.Commit?.Invoke(d, false); }
        /// <summary>
        /// SetMedium raises a value below Near + 2 to it, then pushes Far to at least Medium + 4.
        /// With Near 20, typing 10 stores Medium 22 and Far stays max(96, 26) = 96. SetNear above
        /// works upward: Near 50 with Medium 48 lifts Medium to 52.
        /// </summary>
        static void SetMedium(LodSettingsView v, double x) { var d = v.Draft; d.MediumDistance = Math.Max(x, d.NearDistance + 2); d.FarDistance = Math.Max(d.FarDistance, d.MediumDistance + 4); v.Commit?.Invoke(d, false); }
        /// <summary>
        /// Far is floored at Medium + 4, so typing 30 with Medium 48 stores 52.
        /// </summary>
        static void SetFar(LodSettingsView v, double x) { var d = v.Draft; d.FarDistance = Math.Max(x, d.MediumDistance + 4); v.Commit?.Invoke(d, false); }

        /// <summary>
        /// Integer settings pass through the double-valued Num and are cast back with (int), which
        /// is exact because NumField has already rounded. Every numeric row here debounces, and the
        /// single-level toggle publishes at once.
        /// </summary>
        static GF.Widget[] CostRows(LodSettingsView v)
        {
            var d = v.Draft;
            return new GF.Widget[]
            {
                Num("cyridex:opt-scanbudget", "cyridex:opt-scanbudget-desc", "cyridex:unit-blocks", d.ScanBudget, 1, 8192, x => { d.ScanBudget = (int)x; v.Commit?.Invoke(d, false); }),
                Num("cyridex:opt-chunkcap", "cyridex:opt-chunkcap-desc", "cyridex:unit-chunks", d.ChunkCap, 1, 128, x => { d.ChunkCap = (int)x; v.Commit?.Invoke(d, false); }),
                Num("cyridex:opt-urgent", "cyridex:opt-urgent-desc", "cyridex:unit-x", d.UrgentMultiplier, 1, 8, x => { d.UrgentMultiplier = (int)x; v.Commit?.Invoke(d, false); }),
                Num("cyridex:opt-tickinterval", "cyridex:opt-tickinterval-desc", "cyridex:unit-ms", d.TickIntervalMs, 50, 2000, x => { d.TickIntervalMs = (int)x; v.Commit?.Invoke(d, false); }),
                Num("cyridex:opt-maxtracked", "cyridex:opt-maxtracked-desc", "cyridex:unit-blocks", d.MaxTracked, 64, 262144, x => { d.MaxTracked = (int)x; v.Commit?.Invoke(d, false); }),
                Num("cyridex:opt-meshcache", "cyridex:opt-meshcache-desc", "cyridex:unit-meshes", d.MeshCacheSize, 0, 65536, x => { d.MeshCacheSize = (int)x; v.Commit?.Invoke(d, false); }),
                Toggle("cyridex:opt-singlelevel", "cyridex:opt-singlelevel-desc", d.SingleLevelGpu, x => { d.SingleLevelGpu = x; v.Commit?.Invoke(d, true); }),
            };
        }

        // ---------- OPTIONS tab ----------

        static GF.Widget OptsTab(LodSettingsView v)
        {
            bool sp = v.SinglePlayer;
            // The all-on button may switch an option only if it is client-side or the game is
            // single-player, and never when it is experimental.
            bool AnyOn(CyriDexOpts.Opt o) => (!o.Server || sp) && o.Group != ExperimentalGroup;
            // Counts the options the button would still change; at 0 the button is disabled.
            int anyOff = CyriDexOpts.Opts.Count(o => !o.Get() && AnyOn(o));
            var p = new List<GF.Widget>
            { new Plate(Lang.Get("cyridex:perfui-all-on"), () =>
                    {
                        Sfx.Commit();
                        // Only options that are off are set, so options already on are not set
                        // again.
                        foreach (var o in CyriDexOpts.Opts) if (!o.Get() && AnyOn(o)) CyriDexOpts.Set(o, true);
                        v.PerfChanged?.Invoke();
                    }, enabled: anyOff > 0, desc: Lang.Get("cyridex:perfui-all-on-already"), width: 160, height: 30, fontSize: 13)
            };
            foreach (var g in CyriDexOpts.Groups)
            {
                if (g == ExperimentalGroup) continue;        // experimental lives on its own tab
                // Groups with no options are skipped without a rule or header.
                var opts = CyriDexOpts.Opts.Where(o => o.Group == g).ToArray();
                if (opts.Length == 0) continue;
                p.Add(Rule(586));
                p.Add(Caps(Lang.Get(CyriDexOpts.GroupKey(g)), Pal.Brass));
                foreach (var o in opts) p.Add(OptRow(o, sp, v));
            }
            return Col(8, p.ToArray());
        }

        // Toggle row; the hover tooltip carries the description plus the server note.
        static GF.Widget OptRow(CyriDexOpts.Opt o, bool sp, LodSettingsView v)
        {
            // serverOnly disables the plate for server options when the game is not single-player.
            bool on = o.Get(), serverOnly = o.Server && !sp;
            // Server options always carry the server note in their tooltip, whether or not they
            // can be switched here.
            string desc = o.Desc + (o.Server ? " " + Lang.Get("cyridex:perfui-server-note") : "");
            return Tip(W.Row(12,
                Box(Rw - 96, null, Txt(o.Name, T.Strong(14, on ? Pal.Parchment : Pal.ParchmentDim))),
                new Plate(Lang.Get(on ? "cyridex:perfui-on" : "cyridex:perfui-off"), () =>
                {
                    Sfx.Toggle();
                    // Sets the inverse of the state read at composition.
                    CyriDexOpts.Set(o, !on);
                    v.PerfChanged?.Invoke();
                }, enabled: !serverOnly, desc: Lang.Get("cyridex:perfui-server-only"), width: 84, height: 26, fontSize: 12, toggleOn: on)
            ), desc);
        }

        // ---------- AGGRESSIVE tab ----------

        static GF.Widget AggrTab(LodSettingsView v)
        {
            var p = new List<GF.Widget> { Caps(Lang.Get("cyridex:perfui-group-aggr"), Pal.Danger), Box(Rw, null, Txt(Lang.Get("cyridex:perfui-aggr-intro"), T.Caption(12, Pal.Danger))) };
            // Experimental choices are left out here; ExperimentalTab shows them with the
            // single-click row.
            foreach (var c in CyriDexOpts.Aggr.Where(c => c.Group != ExperimentalGroup))
                p.Add(ChoiceRow(c, v, aggressive: true));
            return Col(10, p.ToArray());
        }

        // Tinted alert box in the subject's color — separates the confirm/warning prose from the row.
        static GF.Widget Alert(Vector4 col, string head, params string[] lines)
        {
            var items = new List<GF.Widget>();
            // Null or empty head and lines are dropped, so callers can pass null for parts that do
            // not apply.
            if (!string.IsNullOrEmpty(head)) items.Add(Txt(head, T.Strong(12, col)));
            foreach (var l in lines) if (!string.IsNullOrEmpty(l)) items.Add(Txt(l, T.Caption(12, col)));
            return new GB.Container(new GP.BoxStyle { Color = Pal.A(col, .13f) }, Pad(8, new GL.SizedBox(Rw - 20, null,
                Col(3, items.ToArray()))));
        }

        // Name, value buttons and an alert. On aggressive rows a non-Off value needs a second click
        // within ConfirmMs.
        static GF.Widget ChoiceRow(CyriDexOpts.Choice c, LodSettingsView v, bool aggressive = true)
        {
            // cur is read once at composition, while the click handler rereads c.Get(), so clicks
            // on the value already live are ignored.
            int cur = c.Get();
            // A non-null Locked text disables every value button and is also shown under the row.
            string locked = c.Locked?.Invoke();
            // Armed needs this row's code and an unexpired deadline. Experimental rows never show
            // the confirm state, even if their code was armed.
            bool armed = aggressive && pendCode == c.Code && v.Now < pendUntil;   // armed only on aggressive rows
            var bs = new List<GF.Widget>();
            for (int i = 0; i < c.Values.Length; i++)
            {
                int val = i;
                bool pendThis = armed && pendValue == val;
                bs.Add(new Plate(pendThis ? Lang.Get("cyridex:perfui-agr-sure") : c.ValueName(val), () =>
                {
                    // Clicking the value that is already live does nothing, not even a sound.
                    if (val == c.Get()) return;
                    if (!aggressive)
                    {
                        Sfx.Commit();                 // one click, one sound
                        CyriDexOpts.SetChoiceQuiet(c, val);
                    }
                    else if (val == 0 || (pendCode == c.Code && pendValue == val && v.Now < pendUntil))
                    {
                        // Reached for Off (value 0), which applies on one click, or for the armed
                        // value before its deadline. Example: with Off live and the view's Now at
                        // 10000, clicking 2 arms it until 16000 and relabels it. A second click on
                        // 2 before then applies it, while clicking 1 instead re-arms on 1.
                        Sfx.Commit();
                        // Clearing pendCode disarms every row once a value is applied.
                        pendCode = null;
                        CyriDexOpts.SetChoice(c, val);
                    }
                    else
                    {
                        // Arming replaces any pending value on any row, since there is one static
                        // pending slot.
                        Sfx.Toggle();
                        pendCode = c.Code; pendValue = val; pendUntil = v.Now + ConfirmMs;
                    }
                    // Every path that changes state pokes, and the recomposition shows the sure
                    // label or the new value.
                    v.PerfChanged?.Invoke();
                }, enabled: locked == null, desc: locked, width: c.PlateWidth, height: 28, fontSize: 13, toggleOn: val == cur || pendThis, offHot: val != cur && !pendThis));
            }
            // While armed, the row shows the warning for the pending value rather than the live
            // one.
            int showCur = armed ? pendValue : cur;
            var col = aggressive ? Pal.Danger : Pal.Brass;
            // Name (tooltip: description), then the value buttons.
            var box = new List<GF.Widget>();
            // The name turns red only on aggressive rows whose live value is not Off.
            box.Add(Tip(Txt(c.Name, T.Strong(14, aggressive && cur > 0 ? Pal.Danger : Pal.Parchment)), c.Desc));
            box.Add(W.Row(6, bs.ToArray()));
            // Aggressive rows get the stern red alert; Experimental the softer Brass one.
            var head = aggressive ? Lang.Get("cyridex:perfui-agr-head").ToUpperInvariant() : null;
            // Null entries are filtered out by Alert: no confirm text when unarmed, no header on
            // experimental rows, and any empty warning.
            box.Add(Alert(col, head,
                (aggressive && armed ? Lang.Get("cyridex:perfui-agr-confirm", c.ValueName(pendValue)) : null),
                c.Warn, c.ValueWarn(showCur)));
            if (locked != null) box.Add(Txt(locked, T.Caption(12, col)));
            return Col(6, box.ToArray());
        }

        // ---------- EXPERIMENTAL tab ----------

        static GF.Widget ExperimentalTab(LodSettingsView v)
        {
            bool sp = v.SinglePlayer;
            var cards = new List<GF.Widget> { Box(Rw, null, Txt(Lang.Get("cyridex:exp-intro"), T.Caption(12, Pal.Brass))) };
            // Experimental boolean options reuse OptRow, so server options stay disabled outside
            // single-player.
            foreach (var o in CyriDexOpts.Opts.Where(o => o.Group == ExperimentalGroup))
                cards.Add(OptRow(o, sp, v));                 // boolean toggles
            foreach (var c in CyriDexOpts.Aggr.Where(c => c.Group == ExperimentalGroup))
            {
                cards.Add(Rule(586));
                // aggressive: false makes every value, not only Off, apply on a single click.
                cards.Add(ChoiceRow(c, v, aggressive: false));
            }
            return Col(10, cards.ToArray());
        }

        // ---------- DEBUG tab ----------

        static GF.Widget DebugTab(LodSettingsView v)
        {
            // The debug toggles publish at once; the two numeric fields below debounce.
            var d = v.Draft; var col = new List<GF.Widget>();
            col.Add(Toggle("cyridex:opt-dedicated", "cyridex:opt-dedicated-desc", d.UseDedicatedRenderer, x => { d.UseDedicatedRenderer = x; v.Commit?.Invoke(d, true); }));
            col.Add(Toggle("cyridex:opt-frustum", "cyridex:opt-frustum-desc", d.ChiselFrustumCulling, x => { d.ChiselFrustumCulling = x; v.Commit?.Invoke(d, true); }));
            col.Add(Toggle("cyridex:opt-occlusion", "cyridex:opt-occlusion-desc", d.ChiselOcclusion, x => { d.ChiselOcclusion = x; v.Commit?.Invoke(d, true); }));
            col.Add(Toggle("cyridex:opt-forcelod", "cyridex:opt-forcelod-desc", d.ForceLod, x => { d.ForceLod = x; v.Commit?.Invoke(d, true); }));
            col.Add(Toggle("cyridex:opt-debuglog", "cyridex:opt-debuglog-desc", d.DebugLog, x => { d.DebugLog = x; v.Commit?.Invoke(d, true); }));
            // Accepts 1000 to 600000 ms, and the auto-deep row 0 to 300 s, after NumField
            // rounding.
            col.Add(Num("cyridex:opt-debuginterval", "cyridex:opt-debuginterval-desc", "cyridex:unit-ms", d.DebugIntervalMs, 1000, 600000, x => { d.DebugIntervalMs = (int)x; v.Commit?.Invoke(d, false); }));
            col.Add(Num("cyridex:opt-autodeep", "cyridex:opt-autodeep-desc", "cyridex:unit-sec", d.AutoDeepSec, 0, 300, x => { d.AutoDeepSec = (int)x; v.Commit?.Invoke(d, false); }));

            col.Add(Rule(586));
            // The measure button is disabled while FrameMeter runs. Measure starts it and pokes so
            // the disabled state and running text appear.
            col.Add(W.Row(10,
                new Plate(Lang.Get("cyridex:perfui-frames"), () => { Sfx.Press(); v.Measure?.Invoke(); }, enabled: !FrameMeter.Running, width: 170, height: 30, fontSize: 13,
                    desc: Lang.Get("cyridex:perfui-frames-running"), desc2: Lang.Get("cyridex:perfui-frames-hint"), offHot: true)));
            // Shows the running text, otherwise the last result, otherwise the none text. The
            // caption is brass only when a last result exists.
            col.Add(Box(Rw, null, Txt(
                FrameMeter.Running ? Lang.Get("cyridex:perfui-frames-running") : (FrameMeter.Last ?? Lang.Get("cyridex:perfui-frames-none")),
                T.Caption(12, FrameMeter.Last != null ? Pal.Brass : Pal.ParchmentDim))));
            // The join timing row appears only when LHLoadPerfSystem.Last is set.
            col.Add(LHLoadPerfSystem.Last != null
                ? Box(Rw, null, Txt(Lang.Get("cyridex:perfui-lastjoin", LHLoadPerfSystem.Last), T.Caption(12, Pal.ParchmentDim)))
                : null);

            col.Add(Rule(586));
            col.Add(Caps(Lang.Get("cyridex:stats-title"), Pal.Brass));
            // Stats come from the view, which Body fills from GetStats on each composition, so
            // these numbers refresh whenever the body recomposes.
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-tracked", v.Stats.Tracked, v.Stats.MaxTracked), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-meshes", v.Stats.Submitted, v.Stats.CacheHits, v.Stats.CacheMisses), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-levels", v.Stats.Near, v.Stats.Medium, v.Stats.Far), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-draw", v.Stats.DrawnParts, v.Stats.GpuParts, v.Stats.QueuedParts, v.Stats.VisibleDraws), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-upload", v.Stats.UploadedMeshes, v.Stats.UploadMsTotal, v.Stats.MergeMsTotal, v.Stats.FrameUploadMsMax), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-scan", v.Stats.LastScanBlocks, v.Stats.LastScanChunks, v.Stats.LastScanMs), T.Caption(12))));
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:stats-errors", v.Stats.Unsupported, v.Stats.EmptyFallback, v.Stats.SizeFallback, v.Stats.Exceptions), T.Caption(12))));
            col.Add(Rule(586));
            // Option report in its own small scroll well.
            col.Add(new ScrollWell(Pad(6, Col(2, ReportLines())), Rw, 150));
            // An empty or null plan shows the none label.
            col.Add(Box(Rw, null, Txt(Lang.Get("cyridex:opt-autoplan", string.IsNullOrEmpty(d.AutoBenchPlan) ? Lang.Get("cyridex:plan-none") : d.AutoBenchPlan), T.Caption(12, Pal.ParchmentDim))));
            return Col(10, col.ToArray());
        }

        /// <summary>
        /// Trims outer whitespace, replaces ≈ with ~, and makes one caption per line of the report.
        /// </summary>
        static GF.Widget[] ReportLines() => CyriDexOpts.Report().Trim().Replace("≈", "~").Split('\n').Select(l => Txt(l, T.Caption(11, Pal.ParchmentDim))).ToArray();
    }
}
