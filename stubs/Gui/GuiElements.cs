// Stand-in of the game: the plain GUI elements (text, button/toggle, dropdown, number input, inset, hover text, scrolled clip), written from the add-on's calls. They keep their kind, bounds, text, state and handlers; nothing is drawn.
using System;

namespace Vintagestory.API.Client
{
    public abstract class GuiElement
    {
        public ElementBounds Bounds;
        public GuiElementClip Clip;

        protected GuiElement(ElementBounds bounds) { Bounds = bounds; }

        public virtual void RenderInteractiveElements(float deltaTime) { }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public Action OnClose;

        public GuiElementDialogTitleBar(ElementBounds bounds, string text, CairoFont font, Action onClose) : base(bounds)
        {
            Text = text; Font = font; OnClose = onClose;
        }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;

        public GuiElementStaticText(ElementBounds bounds, string text, CairoFont font) : base(bounds)
        {
            Text = text; Font = font;
        }
    }

    /// <summary>A button; as a toggle it flips On when clicked; with HoldMs above zero it acts only once held that long.</summary>
    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public Action OnClick;
        public bool Enabled = true;
        public bool Toggleable;
        public bool On;
        public int HoldMs;
        bool pressed;
        float heldMs;

        public GuiElementTextButton(ElementBounds bounds, string text, CairoFont font, Action onClick) : base(bounds)
        {
            Text = text; Font = font; OnClick = onClick;
        }

        public float HeldMs => heldMs;

        public void OnMouseDown()
        {
            if (!Enabled) return;
            pressed = true;
            heldMs = 0;
        }

        public void OnMouseUp()
        {
            if (!pressed) return;
            pressed = false;
            if (!Enabled || heldMs < HoldMs) return;
            if (Toggleable) On = !On;
            OnClick?.Invoke();
        }

        public override void RenderInteractiveElements(float deltaTime)
        {
            if (pressed) heldMs += deltaTime * 1000f;
        }
    }

    public class GuiElementDropDown : GuiElement
    {
        public string[] Values;
        public string[] Names;
        public int SelectedIndex;
        public CairoFont Font;
        public Action<string, bool> OnSelectionChanged;

        public GuiElementDropDown(ElementBounds bounds, string[] values, string[] names, int selectedIndex, Action<string, bool> onSelectionChanged, CairoFont font) : base(bounds)
        {
            Values = values; Names = names; SelectedIndex = selectedIndex; OnSelectionChanged = onSelectionChanged; Font = font;
        }

        /// <summary>Selects the entry whose name or value matches, as a click in the open list does.</summary>
        public bool Select(string nameOrValue)
        {
            int i = Array.FindIndex(Names, n => string.Equals(n, nameOrValue, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = Array.FindIndex(Values, v => string.Equals(v, nameOrValue, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            SelectedIndex = i;
            OnSelectionChanged?.Invoke(Values[i], true);
            return true;
        }
    }

    public class GuiElementNumberInput : GuiElement
    {
        public string Text = "";
        public CairoFont Font;
        public Action<string> OnTextChanged;

        public GuiElementNumberInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(bounds)
        {
            OnTextChanged = onTextChanged; Font = font;
        }

        public void SetValue(string text, bool triggerOnChange = true)
        {
            Text = text ?? "";
            if (triggerOnChange) OnTextChanged?.Invoke(Text);
        }
    }

    public class GuiElementInset : GuiElement
    {
        public double[] Color;

        public GuiElementInset(ElementBounds bounds, double[] color) : base(bounds) { Color = color; }
    }

    public class GuiElementHoverText : GuiElement
    {
        public string Text;
        public CairoFont Font;

        public GuiElementHoverText(ElementBounds bounds, string text, CairoFont font) : base(bounds)
        {
            Text = text; Font = font;
        }
    }

    /// <summary>A scrolled clip: the elements added after it until EndClip show through a window of Bounds' size.</summary>
    public class GuiElementClip : GuiElement
    {
        public double ContentHeight;

        public GuiElementClip(ElementBounds bounds, double contentHeight) : base(bounds) { ContentHeight = contentHeight; }
    }
}
