/*
 * The widget tree the add-on's dialogs are written in. A widget measures itself against the width
 * it is given, then adds the game's GUI elements at its place through the composer's helpers.
 * Nothing keeps element state between compositions except a NumericField's text, a HoldPlate's
 * press and a ScrollWell's position, kept by tree path (a keyed SizedBox adds its key to the path,
 * so a new key starts the fields below it afresh).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using LHCore.Ui;

namespace Gui.Widgets.Framework
{
    public abstract class Widget
    {
        internal float SizeW, SizeH;

        /// <summary>Sets SizeW and SizeH for the given available width.</summary>
        internal abstract void Measure(BuildContext ctx, float maxW);

        /// <summary>Adds the game's elements with the top left corner at x, y.</summary>
        internal abstract void Emit(BuildContext ctx, float x, float y);
    }

    public sealed class ValueKey<T>
    {
        public readonly T Value;
        public ValueKey(T value) { Value = value; }
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One composition pass: the client api, the composer being filled, the kept states and who to
    /// tell when a Live needs recomposing (Invalidate, for a poke) or the same state is to be shown
    /// again (Refresh, for a scroll).
    /// </summary>
    public sealed class BuildContext
    {
        internal readonly ICoreClientAPI Capi;
        internal GuiComposer Composer;
        internal readonly Dictionary<string, object> State;
        internal readonly HashSet<string> Used = new HashSet<string>();
        internal readonly Action Invalidate, Refresh;
        /// <summary>This pass follows a poke: fields show the values they are given, not typed text.</summary>
        internal bool Poked;
        internal int PeriodMs;
        internal string Path = "";

        internal BuildContext(ICoreClientAPI capi, Dictionary<string, object> state, Action invalidate, Action refresh)
        {
            Capi = capi; State = state; Invalidate = invalidate; Refresh = refresh;
        }

        /// <summary>The state kept at this path, made when there is none.</summary>
        internal TState Kept<TState>() where TState : class, new()
        {
            Used.Add(Path);
            if (!(State.TryGetValue(Path, out var o) && o is TState s)) State[Path] = s = new TState();
            return s;
        }

        /// <summary>A hover text over the bounds, in the caption style.</summary>
        internal void Hover(string text, ElementBounds bounds) => Composer.AddHoverText(text, T.Caption(12).Font, 320, bounds);

        /// <summary>A filled rectangle in the colour: a band, swatch or rule.</summary>
        internal void Fill(float x, float y, float w, float h, Vector4 color) =>
            Composer.AddStaticCustomDraw(ElementBounds.Fixed(x, y, w, h), (cr, surface, bounds) =>
            {
                cr.SetSourceRGBA(color.X, color.Y, color.Z, color.W);
                cr.Rectangle(x, y, w, h);
                cr.Fill();
            });

        internal void Emit(Widget child, string segment, float x, float y)
        {
            var p = Path;
            Path = p + "/" + segment;
            child.Emit(this, x, y);
            Path = p;
        }

        /// <summary>Drops the states of fields that this pass did not compose.</summary>
        internal void Prune()
        {
            foreach (var k in new List<string>(State.Keys)) if (!Used.Contains(k)) State.Remove(k);
        }
    }
}

namespace Gui.Widgets.Painting
{
    public sealed class BoxStyle
    {
        public float? Width;
        public float? Height;
        public Vector4? Color;
    }
}

namespace Gui.Widgets.Layout
{
    using Gui.Widgets.Framework;

    /// <summary>A fixed width; a null height takes the child's. A key names the child's state: a new key rebuilds it.</summary>
    public sealed class SizedBox : Widget
    {
        readonly float _w;
        readonly float? _h;
        readonly Widget _child;
        readonly object _key;

        public SizedBox(float width, float? height, Widget child, object key = null)
        {
            _w = width; _h = height; _child = child; _key = key;
        }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            _child.Measure(ctx, _w);
            SizeW = _w;
            SizeH = _h ?? _child.SizeH;
        }

        internal override void Emit(BuildContext ctx, float x, float y) =>
            ctx.Emit(_child, _key == null ? "0" : "key=" + _key, x, y);
    }
}

namespace Gui.Widgets.Basic
{
    using Gui.Widgets.Framework;
    using Gui.Widgets.Painting;

    /// <summary>Paints the style's fill behind the child.</summary>
    public sealed class Container : Widget
    {
        readonly BoxStyle _style;
        readonly Widget _child;

        public Container(BoxStyle style, Widget child) { _style = style; _child = child; }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            _child.Measure(ctx, _style.Width ?? maxW);
            SizeW = _style.Width ?? _child.SizeW;
            SizeH = _style.Height ?? _child.SizeH;
        }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            if (_style.Color is { } c) ctx.Fill(x, y, SizeW, SizeH, c);
            ctx.Emit(_child, "0", x, y);
        }
    }
}

namespace Gui.Widgets.Input
{
    using Gui.Widgets.Framework;
    using Gui.Widgets.Painting;

    /// <summary>
    /// A number input. onChange gets every edit that reads as a number; the typed text is kept
    /// across compositions until the value changes from elsewhere, a poke recomposes (a publish:
    /// the field then shows the live value) or the key above changes.
    /// </summary>
    public sealed class NumericField : Widget
    {
        sealed class Typed
        {
            public string Text;
            public float Seen;
            public bool Edited;
        }

        readonly float _value;
        readonly Action<float> _onChange;
        readonly BoxStyle _style;

        public NumericField(float value, float step, Action<float> onChange, BoxStyle style)
        {
            _value = value; _onChange = onChange; _style = style;
        }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            SizeW = _style?.Width ?? 100;
            SizeH = _style?.Height ?? 28;
        }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            var path = ctx.Path;
            ctx.Used.Add(path);
            if (ctx.Poked || !(ctx.State.TryGetValue(path, out var o) && o is Typed s && (s.Edited || s.Seen == _value)))
                ctx.State[path] = s = new Typed { Text = _value.ToString(CultureInfo.InvariantCulture) };
            s.Seen = _value;
            s.Edited = false;
            var onChange = _onChange;
            // Setting the shown text below is no edit: only a text other than the kept one is.
            ctx.Composer.AddNumberInput(ElementBounds.Fixed(x, y, SizeW, SizeH), text =>
            {
                if (text == s.Text) return;
                s.Text = text;
                s.Edited = true;
                if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) onChange?.Invoke(v);
            }, T.Label(13).Font, path);
            ctx.Composer.GetNumberInput(path).SetValue(s.Text);
        }
    }

    public sealed class DropdownItem<T>
    {
        public T Value;
        public string Label;
    }

    /// <summary>Shows the value given at each composition; picking an item calls onChange with its value.</summary>
    public sealed class Dropdown<T> : Widget
    {
        readonly T _value;
        readonly List<DropdownItem<T>> _items;
        readonly Action<T> _onChange;
        readonly float _width;

        public Dropdown(T value, List<DropdownItem<T>> items, Action<T> onChange, float width = 150)
        {
            _value = value; _items = items; _onChange = onChange; _width = width;
        }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            SizeW = _width;
            SizeH = 28;
        }

        internal override void Emit(BuildContext ctx, float x, float y)
        {
            var values = new string[_items.Count];
            var names = new string[_items.Count];
            for (int i = 0; i < _items.Count; i++) { values[i] = i.ToString(CultureInfo.InvariantCulture); names[i] = _items[i].Label; }
            int sel = _items.FindIndex(it => EqualityComparer<T>.Default.Equals(it.Value, _value));
            var items = _items;
            var onChange = _onChange;
            ctx.Composer.AddDropDown(values, names, sel,
                (code, selected) => { if (selected) onChange?.Invoke(items[int.Parse(code, CultureInfo.InvariantCulture)].Value); },
                ElementBounds.Fixed(x, y, SizeW, SizeH), LHCore.Ui.T.Label(13).Font);
        }
    }
}
