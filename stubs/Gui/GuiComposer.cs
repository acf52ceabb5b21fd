// Stand-in of the game: the GUI composer with its helper methods, element bounds and fonts, written from the add-on's calls. Keeps what was composed; draws nothing.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) =>
            new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
    }

    public class CairoFont
    {
        public double UnscaledFontsize;
        public string Fontname;
        public double[] Color, StrokeColor;
        public Cairo.FontWeight FontWeight;

        public CairoFont(double unscaledFontSize, string fontName, double[] color, double[] strokeColor = null)
        {
            UnscaledFontsize = unscaledFontSize; Fontname = fontName; Color = color; StrokeColor = strokeColor;
        }

        public CairoFont WithWeight(Cairo.FontWeight weight)
        {
            FontWeight = weight;
            return this;
        }
    }

    public static class GuiStyle
    {
        public static string StandardFontName = "sans-serif";
    }

    public class GuiComposer
    {
        public readonly ICoreClientAPI Api;
        public string DialogName;
        public ElementBounds Bounds;
        public List<GuiElement> Elements = new List<GuiElement>();
        public bool Composed;
        internal readonly Dictionary<string, GuiElement> keyed = new Dictionary<string, GuiElement>();
        internal GuiElementClip clip;

        public GuiComposer(ICoreClientAPI api, string dialogName, ElementBounds bounds)
        {
            Api = api; DialogName = dialogName; Bounds = bounds;
        }

        public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
        {
            element.Clip = clip;
            Elements.Add(element);
            if (key != null) keyed[key] = element;
            return this;
        }

        /// <summary>Composing draws the static elements: here the custom draws run on a surface of the dialog's size.</summary>
        public GuiComposer Compose(bool focusFirstElement = true)
        {
            var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, (int)Bounds.fixedWidth, (int)Bounds.fixedHeight);
            var ctx = new Cairo.Context(surface);
            foreach (var e in Elements) if (e is GuiElementCustomDraw d) d.ComposeElements(ctx, surface);
            Composed = true;
            return this;
        }

        public void Render(float deltaTime)
        {
            foreach (var e in Elements.ToArray()) e.RenderInteractiveElements(deltaTime);
        }
    }

    /// <summary>The composer's helper methods: each adds one of the game's elements and returns the composer.</summary>
    public static class GuiComposerHelpers
    {
        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null) =>
            composer.AddInteractiveElement(new GuiElementDialogTitleBar(composer.Api, text, onClose, font, bounds ?? ElementBounds.Fixed(0, 0, composer.Bounds.fixedWidth, 30)), key);

        /// <summary>
        /// The stub adds the text as an interactive element, so GuiScreen numbers it and Render
        /// visits it, whereas the game's helper adds static text as a static element.
        /// </summary>
        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null) =>
            composer.AddInteractiveElement(new GuiElementStaticText(composer.Api, text, font, bounds), key);

        public static GuiComposer AddButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, CairoFont buttonFont, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            composer.AddInteractiveElement(new GuiElementTextButton(composer.Api, text, buttonFont, buttonFont, onClick, bounds, style), key);

        public static GuiElementTextButton GetButton(this GuiComposer composer, string key) => Get<GuiElementTextButton>(composer, key);

        public static GuiComposer AddToggleButton(this GuiComposer composer, string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds, string key = null) =>
            composer.AddInteractiveElement(new GuiElementToggleButton(composer.Api, text, font, onToggle, bounds), key);

        public static GuiElementToggleButton GetToggleButton(this GuiComposer composer, string key) => Get<GuiElementToggleButton>(composer, key);

        public static GuiComposer AddDropDown(this GuiComposer composer, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font, string key = null) =>
            composer.AddInteractiveElement(new GuiElementDropDown(composer.Api, values, names, selectedIndex, onSelectionChanged, bounds, font), key);

        public static GuiComposer AddNumberInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) =>
            composer.AddInteractiveElement(new GuiElementNumberInput(composer.Api, onTextChanged, font, bounds), key);

        public static GuiElementNumberInput GetNumberInput(this GuiComposer composer, string key) => Get<GuiElementNumberInput>(composer, key);

        public static GuiComposer AddHoverText(this GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null) =>
            composer.AddInteractiveElement(new GuiElementHoverText(composer.Api, text, font, width, bounds), key);

        public static GuiComposer BeginClip(this GuiComposer composer, ElementBounds bounds)
        {
            var c = new GuiElementClip(composer.Api, bounds);
            composer.AddInteractiveElement(c);
            composer.clip = c;
            return composer;
        }

        public static GuiComposer EndClip(this GuiComposer composer)
        {
            composer.clip = composer.clip?.Clip;
            return composer;
        }

        public static GuiComposer AddVerticalScrollbar(this GuiComposer composer, Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null) =>
            composer.AddInteractiveElement(new GuiElementScrollbar(composer.Api, onNewScrollbarValue, bounds), key);

        public static GuiElementScrollbar GetScrollbar(this GuiComposer composer, string key) => Get<GuiElementScrollbar>(composer, key);

        /// <summary>
        /// This is also kept with the interactive elements, whereas the game's helper adds a static
        /// custom draw as a static element.
        /// </summary>
        public static GuiComposer AddStaticCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw) =>
            composer.AddInteractiveElement(new GuiElementCustomDraw(composer.Api, bounds, onDraw));

        static T Get<T>(GuiComposer composer, string key) where T : GuiElement =>
            composer.keyed.TryGetValue(key, out var e) ? e as T : null;
    }
}
