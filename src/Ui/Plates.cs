/*
 * The toolkit's controls: tabs, plates (buttons and toggles), the hold-to-confirm plate, the
 * scroll well and the banded bar.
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

        internal override void Emit(BuildContext ctx, float x, float y) =>
            ctx.Composer.AddElement(new GuiElementTextButton(ElementBounds.Fixed(x, y, SizeW, SizeH), _label,
                T.Strong(13, _active ? Pal.Brass : Pal.ParchmentDim), _onClick) { Toggleable = true, On = _active });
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
            ctx.Composer.AddElement(new GuiElementTextButton(b, _label, T.Strong(_fontSize, color), _onClick)
            {
                Enabled = _enabled, Toggleable = _toggleOn.HasValue, On = _toggleOn == true,
            });
            var tip = _enabled ? _desc2 : _desc;
            if (!string.IsNullOrEmpty(tip)) ctx.Composer.AddElement(new GuiElementHoverText(b, tip, T.Caption(12)));
        }
    }

    /// <summary>Acts only once held down for holdMs.</summary>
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
            ctx.Composer.AddElement(new GuiElementTextButton(ElementBounds.Fixed(x, y, SizeW, SizeH), _label,
                T.Strong(13, Danger ? Pal.Danger : Pal.Parchment), _onHold) { Enabled = _enabled, HoldMs = _holdMs });
    }

    /// <summary>A fixed-size window onto its content, which scrolls vertically.</summary>
    public sealed class ScrollWell : Widget
    {
        readonly Widget _content;

        public ScrollWell(Widget content, float width, float height)
        {
            _content = content; SizeW = width; SizeH = height;
        }

        internal override void Measure(BuildContext ctx, float maxW) => _content.Measure(ctx, SizeW);

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            ctx.Composer.BeginClip(ElementBounds.Fixed(x, y, SizeW, SizeH), _content.SizeH);
            ctx.Emit(_content, "0", x, y);
            ctx.Composer.EndClip();
        }
    }

    /// <summary>A horizontal bar of colour bands; each stop ends a band at u in [0, 1].</summary>
    public sealed class Tube : Widget
    {
        readonly (float u, Vector4 col)[] _stops;

        public Tube(float restAmp = 0, Vector4 outCol = default, float width = 100, float height = 2,
            (float, Vector4)[] stops = null, float maxAmp = -1, float[] marksU = null)
        {
            SizeW = width; SizeH = height; _stops = stops ?? Array.Empty<(float, Vector4)>();
        }

        internal override void Measure(BuildContext ctx, float maxW) { }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            float from = 0;
            foreach (var (u, col) in _stops)
            {
                float to = Math.Clamp(u, from, 1f);
                ctx.Composer.AddElement(new GuiElementInset(ElementBounds.Fixed(x + from * SizeW, y, (to - from) * SizeW, SizeH), Pal.Rgba(col)));
                from = to;
            }
        }
    }
}
