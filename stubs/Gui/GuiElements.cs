// Stand-in of the game: the plain GUI elements (title bar, text, text and toggle buttons, dropdown, number input, hover text, clip, scrollbar, custom draw), written from the add-on's calls. They keep their kind, bounds, text, state and handlers and run the game's plain behaviour; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable();
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public delegate void DrawDelegateWithBounds(Cairo.Context ctx, Cairo.ImageSurface surface, ElementBounds currentBounds);

    public enum EnumButtonStyle { Normal }

    public class MouseEvent { }

    public abstract class GuiElement
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        /// <summary>The clip this element was added inside, if any (kept for the example's screen).</summary>
        public GuiElementClip Clip;

        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }

        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) { }
    }

    public abstract class GuiElementControl : GuiElement
    {
        bool enabled = true;

        protected GuiElementControl(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public virtual bool Enabled { get => enabled; set => enabled = value; }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public Action OnClose;

        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text; OnClose = onClose; Font = font;
        }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;

        public GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text; Font = font;
        }
    }

    /// <summary>A button: a click (press and release on it) calls onClick while enabled.</summary>
    public class GuiElementTextButton : GuiElementControl
    {
        public string Text;
        public CairoFont Font, HoverFont;
        public EnumButtonStyle Style;
        readonly ActionConsumable onClick;

        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal)
            : base(capi, bounds)
        {
            Text = text; Font = font; HoverFont = hoverFont; this.onClick = onClick; Style = style;
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (Enabled) onClick?.Invoke();
        }
    }

    /// <summary>A toggle button: a click flips On and hands the new state to onToggle.</summary>
    public class GuiElementToggleButton : GuiElementControl
    {
        public string Text;
        public CairoFont Font;
        public bool On;
        readonly Action<bool> onToggle;

        public GuiElementToggleButton(ICoreClientAPI capi, string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text; Font = font; this.onToggle = onToggle;
        }

        public void SetValue(bool on) => On = on;

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!Enabled) return;
            On = !On;
            onToggle?.Invoke(On);
        }
    }

    public class GuiElementDropDown : GuiElement
    {
        public string[] Values;
        public string[] Names;
        public int SelectedIndex;
        public CairoFont Font;
        readonly SelectionChangedDelegate onSelectionChanged;

        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font)
            : base(capi, bounds)
        {
            Values = values; Names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged; Font = font;
        }

        /// <summary>Selects the entry whose name or value matches, as a click in the open list does.</summary>
        public bool Select(string nameOrValue)
        {
            int i = Array.FindIndex(Names, n => string.Equals(n, nameOrValue, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = Array.FindIndex(Values, v => string.Equals(v, nameOrValue, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            SelectedIndex = i;
            onSelectionChanged?.Invoke(Values[i], true);
            return true;
        }
    }

    /// <summary>A number input: SetValue (and typing) changes the text and calls onTextChanged.</summary>
    public class GuiElementNumberInput : GuiElement
    {
        public string Text = "";
        public CairoFont Font;
        readonly Action<string> onTextChanged;

        public GuiElementNumberInput(ICoreClientAPI capi, Action<string> onTextChanged, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        {
            this.onTextChanged = onTextChanged; Font = font;
        }

        public void SetValue(string text, bool setCaretPosToEnd = true)
        {
            Text = text ?? "";
            onTextChanged?.Invoke(Text);
        }
    }

    public class GuiElementHoverText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public int Width;

        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int width, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text; Font = font; Width = width;
        }
    }

    /// <summary>A clip: the elements added after it until EndClip show only inside its bounds.</summary>
    public class GuiElementClip : GuiElement
    {
        public GuiElementClip(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
    }

    /// <summary>A vertical scrollbar over a visible height of a total height; moving it calls onNewScrollbarValue with the new position.</summary>
    public class GuiElementScrollbar : GuiElement
    {
        public float VisibleHeight, TotalHeight;
        readonly Action<float> onNewScrollbarValue;

        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds)
        {
            this.onNewScrollbarValue = onNewScrollbarValue;
        }

        public float CurrentYPosition { get; set; }

        public void SetHeights(float visibleHeight, float totalHeight)
        {
            VisibleHeight = visibleHeight; TotalHeight = totalHeight;
        }

        /// <summary>Drags the handle to y (kept within 0 .. total - visible), as the mouse does.</summary>
        public void MoveTo(float y)
        {
            CurrentYPosition = Math.Clamp(y, 0, Math.Max(0, TotalHeight - VisibleHeight));
            onNewScrollbarValue?.Invoke(CurrentYPosition);
        }
    }

    /// <summary>A static custom draw: composing runs onDraw once on the dialog's surface; the fills it made are kept.</summary>
    public class GuiElementCustomDraw : GuiElement
    {
        readonly DrawDelegateWithBounds onDraw;
        public List<Cairo.Context.FillRecord> Fills = new List<Cairo.Context.FillRecord>();

        public GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : base(capi, bounds)
        {
            this.onDraw = onDraw;
        }

        public void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
        {
            int before = ctx.Fills.Count;
            onDraw?.Invoke(ctx, surface, Bounds);
            Fills = ctx.Fills.Skip(before).ToList();
        }
    }
}
