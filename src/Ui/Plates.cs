/*
 * The toolkit's controls: tabs, plates (buttons and toggles), the hold-to-confirm plate with its
 * own button element, the scroll well and the banded bar.
 */
using System;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Gui.Widgets.Framework;

namespace LHCore.Ui
{
    /// <summary>A tab button; the active tab shows pressed.</summary>
    public sealed class LeatherTab : Widget
    {
        readonly string _label;
        readonly bool _active;
        readonly Action _onClick;

        public LeatherTab(string label, bool active, Action onClick)
        {
            _label = label ?? ""; _active = active; _onClick = onClick;
        }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            SizeW = _label.Length * 7 + 28;
            SizeH = 30;
        }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            var onClick = _onClick;
            ctx.Composer.AddToggleButton(_label, T.Strong(13, _active ? Pal.Brass : Pal.ParchmentDim).Font, _ => onClick?.Invoke(),
                ElementBounds.Fixed(x, y, SizeW, SizeH), ctx.Path);
            ctx.Composer.GetToggleButton(ctx.Path).SetValue(_active);
        }
    }

    /// <summary>
    /// A button, or with toggleOn a toggle showing that state. A disabled plate ignores clicks and
    /// shows desc when hovered; an enabled one shows desc2.
    /// </summary>
    public class Plate : Widget
    {
        readonly string _label;
        readonly Action _onClick;
        readonly bool _enabled;
        readonly string _desc, _desc2;
        readonly float _fontSize;
        readonly bool? _toggleOn;
        readonly bool _offHot;

        public Plate(string label, Action onClick, bool enabled = true, string desc = null, string desc2 = null,
            float width = 120, float height = 30, float fontSize = 13, bool? toggleOn = null, bool offHot = false)
        {
            _label = label ?? ""; _onClick = onClick; _enabled = enabled; _desc = desc; _desc2 = desc2;
            SizeW = width; SizeH = height; _fontSize = fontSize; _toggleOn = toggleOn; _offHot = offHot;
        }

        internal override void Measure(BuildContext ctx, float maxW) { }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            var b = ElementBounds.Fixed(x, y, SizeW, SizeH);
            var color = !_enabled ? Pal.A(Pal.ParchmentDim, .5f) : _toggleOn == true ? Pal.Brass : _offHot ? Pal.Parchment : Pal.ParchmentDim;
            var font = T.Strong(_fontSize, color).Font;
            var onClick = _onClick;
            GuiElementControl el;
            if (_toggleOn is bool on)
            {
                ctx.Composer.AddToggleButton(_label, font, _ => onClick?.Invoke(), b, ctx.Path);
                var toggle = ctx.Composer.GetToggleButton(ctx.Path);
                toggle.SetValue(on);
                el = toggle;
            }
            else
            {
                ctx.Composer.AddButton(_label, () => { onClick?.Invoke(); return true; }, b, font, key: ctx.Path);
                el = ctx.Composer.GetButton(ctx.Path);
            }
            el.Enabled = _enabled;
            var tip = _enabled ? _desc2 : _desc;
            if (!string.IsNullOrEmpty(tip)) ctx.Hover(tip, b);
        }
    }

    /// <summary>Acts only once held down for holdMs: its HoldButton times the press, kept across compositions.</summary>
    public sealed class HoldPlate : Widget
    {
        readonly string _label;
        readonly Action _onHold;
        readonly bool _enabled;
        readonly int _holdMs;
        public bool Danger;

        public HoldPlate(string label, Action onHold, bool enabled = true, float width = 160, int holdMs = 800)
        {
            _label = label ?? ""; _onHold = onHold; _enabled = enabled; _holdMs = holdMs;
            SizeW = width; SizeH = 30;
        }

        internal override void Measure(BuildContext ctx, float maxW) { }

        internal override void Emit(BuildContext ctx, float x, float y) =>
            ctx.Composer.AddInteractiveElement(new HoldButton(ctx.Capi, _label, T.Strong(13, Danger ? Pal.Danger : Pal.Parchment).Font,
                ElementBounds.Fixed(x, y, SizeW, SizeH), _holdMs, ctx.Kept<HoldButton.Press>(), _onHold) { Enabled = _enabled });
    }

    /// <summary>
    /// The game's text button, timed: a release acts only when the press has lasted holdMs of
    /// frames. The press lives outside the element, so it carries over to the element of the next
    /// composition at the same place.
    /// </summary>
    public sealed class HoldButton : GuiElementTextButton
    {
        internal sealed class Press
        {
            public bool Down;
            public float HeldMs;
        }

        readonly int _holdMs;
        readonly Press _press;
        readonly Action _onHold;

        internal HoldButton(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds, int holdMs, Press press, Action onHold)
            : base(capi, text, font, font, () => true, bounds)
        {
            _holdMs = holdMs; _press = press; _onHold = onHold;
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!Enabled) return;
            _press.Down = true;
            _press.HeldMs = 0;
        }

        public override void RenderInteractiveElements(float deltaTime)
        {
            base.RenderInteractiveElements(deltaTime);
            if (_press.Down) _press.HeldMs += deltaTime * 1000f;
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            bool held = _press.Down && _press.HeldMs >= _holdMs;
            _press.Down = false;
            if (held && Enabled) _onHold?.Invoke();
        }
    }

    /// <summary>
    /// A fixed-size window onto its content, which the game's scrollbar at its right edge scrolls
    /// vertically; the position is kept across compositions.
    /// </summary>
    public sealed class ScrollWell : Widget
    {
        const float BarW = 10;

        sealed class Position
        {
            public float Y;
        }

        readonly Widget _content;

        public ScrollWell(Widget content, float width, float height)
        {
            _content = content; SizeW = width; SizeH = height;
        }

        internal override void Measure(BuildContext ctx, float maxW) => _content.Measure(ctx, SizeW - BarW);

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            var pos = ctx.Kept<Position>();
            pos.Y = Math.Clamp(pos.Y, 0, Math.Max(0, _content.SizeH - SizeH));
            var refresh = ctx.Refresh;
            ctx.Composer.AddVerticalScrollbar(v => { pos.Y = v; refresh(); }, ElementBounds.Fixed(x + SizeW - BarW, y, BarW, SizeH), ctx.Path);
            var bar = ctx.Composer.GetScrollbar(ctx.Path);
            bar.SetHeights(SizeH, _content.SizeH);
            bar.CurrentYPosition = pos.Y;
            ctx.Composer.BeginClip(ElementBounds.Fixed(x, y, SizeW, SizeH));
            ctx.Emit(_content, "0", x, y - pos.Y);
            ctx.Composer.EndClip();
        }
    }

    /// <summary>A horizontal bar of colour bands; each stop ends a band at u in [0, 1], and a tick mark crosses the bar at each of marksU.</summary>
    public sealed class Tube : Widget
    {
        const float MarkW = 2, MarkOver = 3;

        readonly (float u, Vector4 col)[] _stops;
        readonly float[] _marksU;

        public Tube(float restAmp = 0, Vector4 outCol = default, float width = 100, float height = 2,
            (float, Vector4)[] stops = null, float maxAmp = -1, float[] marksU = null)
        {
            SizeW = width; SizeH = height; _stops = stops ?? Array.Empty<(float, Vector4)>(); _marksU = marksU ?? Array.Empty<float>();
        }

        internal override void Measure(BuildContext ctx, float maxW) { }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            float from = 0;
            foreach (var (u, col) in _stops)
            {
                float to = Math.Clamp(u, from, 1f);
                ctx.Fill(x + from * SizeW, y, (to - from) * SizeW, SizeH, col);
                from = to;
            }
            foreach (var u in _marksU)
                ctx.Fill(x + Math.Clamp(u, 0f, 1f) * SizeW - MarkW / 2, y - MarkOver, MarkW, SizeH + 2 * MarkOver, Pal.Parchment);
        }
    }
}
