// Stand-in of the game: the GUI composer, element bounds and fonts, written from the add-on's calls. Keeps what was composed; draws nothing.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;

        public static ElementBounds Fixed(double x, double y, double width, double height) =>
            new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
    }

    public class CairoFont
    {
        public double UnscaledFontsize;
        public double[] Color;
        public bool Bold;

        public CairoFont(double size, double[] color, bool bold = false)
        {
            UnscaledFontsize = size; Color = color; Bold = bold;
        }
    }

    public class GuiComposer
    {
        public string DialogName;
        public ElementBounds Bounds;
        public List<GuiElement> Elements = new List<GuiElement>();
        public bool Composed;
        GuiElementClip clip;

        public GuiComposer(string dialogName, ElementBounds bounds)
        {
            DialogName = dialogName; Bounds = bounds;
        }

        public GuiComposer AddDialogTitleBar(string text, System.Action onClose, CairoFont font = null) =>
            AddElement(new GuiElementDialogTitleBar(ElementBounds.Fixed(0, 0, Bounds.fixedWidth, 30), text, font, onClose));

        public GuiComposer AddElement(GuiElement element)
        {
            element.Clip = clip;
            Elements.Add(element);
            return this;
        }

        public GuiComposer BeginClip(ElementBounds bounds, double contentHeight)
        {
            var c = new GuiElementClip(bounds, contentHeight);
            AddElement(c);
            clip = c;
            return this;
        }

        public GuiComposer EndClip()
        {
            clip = clip?.Clip;
            return this;
        }

        public GuiComposer Compose()
        {
            Composed = true;
            return this;
        }

        public void Render(float deltaTime)
        {
            foreach (var e in Elements) e.RenderInteractiveElements(deltaTime);
        }
    }
}
