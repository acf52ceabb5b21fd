/*
 * Layout and text helpers (rows, columns, fixed boxes, padding, hover tips, headers, rules,
 * swatches), the text styles T, the palette Pal and the click sounds Sfx.
 */
using System;
using System.Linq;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Gui.Widgets.Framework;

namespace LHCore.Ui
{
    /// <summary>
    /// Factory shortcuts that build the widgets below, and SizedBox, so dialogs can write their
    /// trees as nested calls.
    /// </summary>
    public static class W
    {
        /// <summary>
        /// A horizontal Flow: children sit side by side, each centred vertically within the tallest
        /// one, and null children are skipped here too.
        /// </summary>
        public static Widget Row(float gap, params Widget[] children) => new Flow(false, gap, children);

        /// <summary>Null children are skipped.</summary>
        public static Widget Col(float gap, params Widget[] children) => new Flow(true, gap, children);

        /// <summary>
        /// Box takes no key, so its child's path segment is always "0".
        /// </summary>
        public static Widget Box(float width, float? height, Widget child) => new Gui.Widgets.Layout.SizedBox(width, height, child);

        public static Widget Txt(string text, TextStyle style) => new Text(text, style);

        public static Widget Pad(float all, Widget child) => new Padding(all, child);

        public static Widget Tip(Widget child, string tooltip) => new Tooltip(child, tooltip);

        /// <summary>
        /// A null text gives an empty label; the text is upper-cased with the invariant culture and
        /// drawn bold at size 12.
        /// </summary>
        public static Widget Caps(string text, Vector4 color) => new Text((text ?? "").ToUpperInvariant(), T.Strong(12, color));

        /// <summary>
        /// A rule is a swatch 1 unit high in brass at 40% opacity.
        /// </summary>
        public static Widget Rule(float width) => new Swatch(width, 1, Pal.A(Pal.Brass, .4f));

        /// <summary>
        /// A square swatch with size on each side.
        /// </summary>
        public static Widget Seal(Vector4 color, float size) => new Swatch(size, size, color);

        /// <summary>
        /// Lays out its children in a line, one after another, with gap between neighbours.
        /// </summary>
        sealed class Flow : Widget
        {
            readonly bool _vertical;
            readonly float _gap;
            readonly Widget[] _children;

            public Flow(bool vertical, float gap, Widget[] children)
            {
                // Null children are dropped here, so indices count only real children; making a
                // child null shifts the path, and so the kept state, of each sibling after it.
                _vertical = vertical; _gap = gap; _children = (children ?? Array.Empty<Widget>()).Where(c => c != null).ToArray();
            }

            internal override void Measure(BuildContext ctx, float maxW)
            {
                // Reset first, so a repeat Measure does not add onto the last result.
                SizeW = SizeH = 0;
                foreach (var c in _children)
                {
                    // A row gives its children unlimited width, so text in a row never wraps; a
                    // column passes its own limit down.
                    c.Measure(ctx, _vertical ? maxW : float.PositiveInfinity);
                    if (_vertical) { SizeW = Math.Max(SizeW, c.SizeW); SizeH += c.SizeH; }
                    else { SizeW += c.SizeW; SizeH = Math.Max(SizeH, c.SizeH); }
                }
                // Gaps go only between neighbours: a column with gap 4 and children 20 and 30 high
                // is 54 high, and no children give no gap.
                float gaps = _gap * Math.Max(0, _children.Length - 1);
                if (_vertical) SizeH += gaps; else SizeW += gaps;
            }

            internal override void Emit(BuildContext ctx, float x, float y)
            {
                for (int i = 0; i < _children.Length; i++)
                {
                    var c = _children[i];
                    // Each child's path segment is its index. In a row, a child 10 high in a row
                    // 30 high is placed 10 down, so it is centred.
                    if (_vertical) { ctx.Emit(c, i.ToString(), x, y); y += c.SizeH + _gap; }
                    else { ctx.Emit(c, i.ToString(), x, y + (SizeH - c.SizeH) / 2); x += c.SizeW + _gap; }
                }
            }
        }

        /// <summary>Static text; it wraps to the width it is given.</summary>
        sealed class Text : Widget
        {
            readonly string _text;
            readonly TextStyle _style;

            public Text(string text, TextStyle style) { _text = text ?? ""; _style = style; }

            /// <summary>
            /// Estimates the size from character counts rather than measuring glyphs.
            /// </summary>
            internal override void Measure(BuildContext ctx, float maxW)
            {
                // Each character is taken as 0.52 of the font size wide, so at size 13 a character
                // is 6.76 wide.
                float size = _style.Size, cw = size * 0.52f;
                int lines = 0;
                SizeW = 0;
                foreach (var part in _text.Split('\n'))
                {
                    float w = part.Length * cw;
                    // An infinite or non-positive limit, or a line that fits, takes one line;
                    // otherwise the count is rounded up: 30 characters at size 13 are 202.8 wide,
                    // which at maxW 100 makes 3 lines.
                    int n = float.IsInfinity(maxW) || maxW <= 0 || w <= maxW ? 1 : (int)Math.Ceiling(w / maxW);
                    lines += n;
                    // A wrapped line claims the whole limit as its width.
                    SizeW = Math.Max(SizeW, n > 1 ? maxW : w);
                }
                // Each line is 1.35 times the size high, rounded up, so 3 lines at size 13 give
                // 53. Empty text still splits into one empty part and so takes one line.
                SizeH = (float)Math.Ceiling(lines * size * 1.35f);
            }

            /// <summary>
            /// The bounds are the measured size, so the estimate decides the box the game draws the
            /// text into.
            /// </summary>
            internal override void Emit(BuildContext ctx, float x, float y) =>
                ctx.Composer.AddStaticText(_text, _style.Font, ElementBounds.Fixed(x, y, SizeW, SizeH));
        }

        sealed class Padding : Widget
        {
            readonly float _all;
            readonly Widget _child;

            public Padding(float all, Widget child) { _all = all; _child = child; }

            internal override void Measure(BuildContext ctx, float maxW)
            {
                // The child gets the width less the padding on both sides; an infinite width stays
                // infinite.
                _child.Measure(ctx, maxW - 2 * _all);
                SizeW = _child.SizeW + 2 * _all;
                SizeH = _child.SizeH + 2 * _all;
            }

            /// <summary>
            /// The child is shifted inward by the padding on both axes.
            /// </summary>
            internal override void Emit(BuildContext ctx, float x, float y) => ctx.Emit(_child, "0", x + _all, y + _all);
        }

        /// <summary>The child, with a hover text over its area.</summary>
        sealed class Tooltip : Widget
        {
            readonly Widget _child;
            readonly string _tip;

            public Tooltip(Widget child, string tip) { _child = child; _tip = tip; }

            internal override void Measure(BuildContext ctx, float maxW)
            {
                _child.Measure(ctx, maxW);
                SizeW = _child.SizeW;
                SizeH = _child.SizeH;
            }

            internal override void Emit(BuildContext ctx, float x, float y)
            {
                ctx.Emit(_child, "0", x, y);
                // The hover area is added after the child and covers the child's measured box; a
                // null or empty tip adds nothing.
                if (!string.IsNullOrEmpty(_tip)) ctx.Hover(_tip, ElementBounds.Fixed(x, y, SizeW, SizeH));
            }
        }

        /// <summary>A plain filled area: rules, swatches, bar bands.</summary>
        internal sealed class Swatch : Widget
        {
            readonly Vector4 _color;

            public Swatch(float w, float h, Vector4 color) { SizeW = w; SizeH = h; _color = color; }

            /// <summary>
            /// The size is fixed at construction, and the available width is ignored.
            /// </summary>
            internal override void Measure(BuildContext ctx, float maxW) { }

            internal override void Emit(BuildContext ctx, float x, float y) => ctx.Fill(x, y, SizeW, SizeH, _color);
        }
    }

    /// <summary>A text style: its size, which text measures with, and the game's font for it.</summary>
    public sealed class TextStyle
    {
        /// <summary>
        /// The size that Text.Measure estimates width and height from.
        /// </summary>
        internal readonly float Size;
        internal readonly CairoFont Font;

        internal TextStyle(float size, Vector4 color, bool bold)
        {
            Size = size;
            Font = new CairoFont(size, GuiStyle.StandardFontName, Pal.Rgba(color));
            // Bold replaces Font with the result of WithWeight.
            if (bold) Font = Font.WithWeight(Cairo.FontWeight.Bold);
        }
    }

    /// <summary>Text styles.</summary>
    public static class T
    {
        /// <summary>
        /// A caption defaults to dim parchment at regular weight.
        /// </summary>
        public static TextStyle Caption(float size, Vector4? color = null) => new TextStyle(size, color ?? Pal.ParchmentDim, false);
        public static TextStyle Strong(float size, Vector4 color) => new TextStyle(size, color, true);
        public static TextStyle Label(float size) => new TextStyle(size, Pal.Parchment, false);
    }

    public static class Pal
    {
        public static readonly Vector4 Parchment = new Vector4(0.93f, 0.87f, 0.74f, 1f);
        public static readonly Vector4 ParchmentDim = new Vector4(0.72f, 0.66f, 0.55f, 1f);
        public static readonly Vector4 Brass = new Vector4(0.85f, 0.67f, 0.32f, 1f);
        public static readonly Vector4 Clear = new Vector4(0f, 0f, 0f, 0f);
        public static readonly Vector4 Good = new Vector4(0.45f, 0.78f, 0.40f, 1f);
        public static readonly Vector4 Water = new Vector4(0.35f, 0.62f, 0.88f, 1f);
        public static readonly Vector4 Danger = new Vector4(0.90f, 0.30f, 0.25f, 1f);

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha.
        /// </summary>
        public static Vector4 A(Vector4 color, float alpha) => new Vector4(color.X, color.Y, color.Z, alpha);

        /// <summary>
        /// Doubles in the order r, g, b, a, the form the CairoFont constructor above is given.
        /// </summary>
        internal static double[] Rgba(Vector4 c) => new double[] { c.X, c.Y, c.Z, c.W };
    }

    /// <summary>Click sounds: the game's menu sounds, played through the client api of the dialog made last.</summary>
    public static class Sfx
    {
        internal static ICoreClientAPI Capi;

        /// <summary>
        /// Commit and Press play the same sound.
        /// </summary>
        public static void Commit() => Capi.Gui.PlaySound("menubutton_press");
        public static void Toggle() => Capi.Gui.PlaySound("toggleswitch");
        public static void Press() => Capi.Gui.PlaySound("menubutton_press");
    }
}
