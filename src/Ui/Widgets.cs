/*
 * The widget tree the add-on's dialogs are written in. A widget measures itself against the width
 * it is given, then adds the game's plain GUI elements at its place. Nothing keeps element state
 * between compositions except a NumericField's text, kept by tree path (a keyed SizedBox adds its
 * key to the path, so a new key starts the fields below it afresh).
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

    /// <summary>One composition pass: the composer being filled, the kept field states and who to tell when a Live needs recomposing.</summary>
    public sealed class BuildContext
    {
        internal GuiComposer Composer;
        internal readonly Dictionary<string, object> State;
        internal readonly HashSet<string> Used = new HashSet<string>();
        internal readonly Action Invalidate;
        internal int PeriodMs;
        internal string Path = "";

        internal BuildContext(Dictionary<string, object> state, Action invalidate)
        {
            State = state; Invalidate = invalidate;
        }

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
            ctx.Composer.AddElement(new GuiElementInset(ElementBounds.Fixed(x, y, SizeW, SizeH), _style.Color is { } c ? Pal.Rgba(c) : null));
            ctx.Emit(_child, "0", x, y);
        }
    }
}

namespace Gui.Widgets.Input
{
    using Gui.Widgets.Framework;
    using Gui.Widgets.Painting;

    /// <summary>A number input. onChange gets every edit that reads as a number; the typed text is kept across compositions until the value changes from elsewhere or the key above changes.</summary>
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
            if (!(ctx.State.TryGetValue(path, out var o) && o is Typed s && (s.Edited || s.Seen == _value)))
                ctx.State[path] = s = new Typed { Text = _value.ToString(CultureInfo.InvariantCulture) };
            s.Seen = _value;
            s.Edited = false;
            var onChange = _onChange;
            var el = new GuiElementNumberInput(ElementBounds.Fixed(x, y, SizeW, SizeH), text =>
            {
                s.Text = text;
                s.Edited = true;
                if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) onChange?.Invoke(v);
            }, T.Label(13));
            el.SetValue(s.Text, false);
            ctx.Composer.AddElement(el);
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
            ctx.Composer.AddElement(new GuiElementDropDown(ElementBounds.Fixed(x, y, SizeW, SizeH), values, names, sel,
                (code, selected) => { if (selected) onChange?.Invoke(items[int.Parse(code, CultureInfo.InvariantCulture)].Value); }, LHCore.Ui.T.Label(13)));
        }
    }
}
