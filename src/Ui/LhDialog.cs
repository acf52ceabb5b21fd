/*
 * The add-on's dialog base: Body() is a widget tree that is measured and composed into the game's
 * composer, below a title bar whose close button (like Esc) closes the dialog. A Live in the tree
 * recomposes the whole dialog when its Poke fires and every periodMs. DialogCode names the dialog
 * and is the hotkey code the game asks for as ToggleKeyCombinationCode.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Gui.Widgets.Framework;

namespace LHCore.Ui
{
    public abstract class LhDialog : GuiDialog
    {
        const float Margin = 15, TitleH = 30;

        Widget _root;
        readonly Dictionary<string, object> _state = new Dictionary<string, object>();
        bool _composing, _again, _poked;
        int _periodMs;
        float _sinceMs;

        protected LhDialog(ICoreClientAPI capi) : base(capi) { Sfx.Capi = capi; }

        public abstract string DialogCode { get; }

        public override string ToggleKeyCombinationCode => DialogCode;

        protected abstract string Title { get; }

        protected abstract Widget Body();

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            _root = Body();
            Recompose();
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            _root = null;
        }

        public override void OnRenderGUI(float deltaTime)
        {
            if (_periodMs > 0 && (_sinceMs += deltaTime * 1000f) >= _periodMs) Recompose();
            base.OnRenderGUI(deltaTime);
        }

        /// <summary>A poke: the next composition shows the values given, not typed text.</summary>
        void Poked()
        {
            _poked = true;
            Recompose();
        }

        void Recompose()
        {
            if (!IsOpened() || _root == null) return;
            // A poke fired while composing composes once more afterwards.
            if (_composing) { _again = true; return; }
            _composing = true;
            try
            {
                do { _again = false; ComposeOnce(); } while (_again && IsOpened() && _root != null);
            }
            finally { _composing = false; }
        }

        void ComposeOnce()
        {
            var ctx = new BuildContext(capi, _state, Poked, Recompose) { Poked = _poked };
            _poked = false;
            _root.Measure(ctx, float.PositiveInfinity);
            var c = capi.Gui.CreateCompo(DialogCode, ElementBounds.Fixed(0, 0, _root.SizeW + 2 * Margin, _root.SizeH + TitleH + 2 * Margin));
            c.AddDialogTitleBar(Title, () => TryClose(), T.Strong(15, Pal.Parchment).Font);
            ctx.Composer = c;
            ctx.Emit(_root, "0", Margin, TitleH + Margin);
            ctx.Prune();
            SingleComposer = c.Compose();
            _periodMs = ctx.PeriodMs;
            _sinceMs = 0;
        }
    }

    /// <summary>Fire() makes the Live bound to it recompose.</summary>
    public sealed class Poke
    {
        internal event Action Fired;
        public void Fire() => Fired?.Invoke();
    }

    /// <summary>Builds its child at every composition; the dialog recomposes when the poke fires and every periodMs.</summary>
    public sealed class Live : Widget
    {
        readonly Func<Widget> _build;
        readonly int _periodMs;
        readonly Poke _poke;
        Widget _child;

        public Live(Func<Widget> build, int periodMs, Poke poke)
        {
            _build = build; _periodMs = periodMs; _poke = poke;
        }

        internal override void Measure(BuildContext ctx, float maxW)
        {
            if (_poke != null) { _poke.Fired -= ctx.Invalidate; _poke.Fired += ctx.Invalidate; }
            if (_periodMs > 0 && (ctx.PeriodMs == 0 || _periodMs < ctx.PeriodMs)) ctx.PeriodMs = _periodMs;
            _child = _build();
            _child.Measure(ctx, maxW);
            SizeW = _child.SizeW;
            SizeH = _child.SizeH;
        }

        internal override void Emit(BuildContext ctx, float x, float y) => ctx.Emit(_child, "0", x, y);
    }
}
