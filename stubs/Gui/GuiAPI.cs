// Stand-in of the game: the GUI api, its implementation and the example's screen access, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vintagestory.Client.NoObf;

namespace Vintagestory.API.Client
{
    public interface IGuiAPI
    {
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
    }

    /// <summary>What the example's screen, click N, type N TEXT and pick N VALUE lines do with the open dialogs.</summary>
    public static class GuiScreen
    {
        static List<GuiElement> Numbered() =>
            GuiAPI.Current.OpenedGuis.SelectMany(d => d.Composers.Values).SelectMany(c => c.Elements).ToList();

        public static string Screen()
        {
            var open = GuiAPI.Current.OpenedGuis;
            if (open.Count == 0) return "no dialog is open";
            var sb = new StringBuilder();
            int n = 0;
            foreach (var d in open)
            {
                sb.Append("dialog ").Append(d.DialogCode).Append('\n');
                foreach (var c in d.Composers.Values)
                    foreach (var e in c.Elements)
                    {
                        int depth = 0;
                        for (var k = e.Clip; k != null; k = k.Clip) depth++;
                        sb.Append((++n).ToString().PadLeft(4)).Append(new string(' ', 1 + 2 * depth)).Append(Describe(e)).Append('\n');
                    }
            }
            return sb.ToString().TrimEnd('\n');
        }

        static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

        static string Describe(GuiElement e) => e switch
        {
            GuiElementDialogTitleBar t => "title " + Q(t.Text) + " (click closes)",
            GuiElementStaticText t => "text " + Q(t.Text),
            GuiElementTextButton b => (b.HoldMs > 0 ? "hold " + b.HoldMs + "ms " : b.Toggleable ? "toggle " : "button ") + Q(b.Text)
                + (b.Toggleable ? (b.On ? " [on]" : " [off]") : "") + (b.Enabled ? "" : " (disabled)"),
            GuiElementDropDown dd => "dropdown " + Q(dd.SelectedIndex >= 0 && dd.SelectedIndex < dd.Names.Length ? dd.Names[dd.SelectedIndex] : "")
                + " of " + string.Join(" | ", dd.Names),
            GuiElementNumberInput ni => "number " + Q(ni.Text),
            GuiElementHoverText h => "hover " + Q(h.Text),
            GuiElementClip c => string.Format(CultureInfo.InvariantCulture, "scroll {0}x{1} (content {2})", c.Bounds.fixedWidth, c.Bounds.fixedHeight, Math.Round(c.ContentHeight)),
            GuiElementInset i => string.Format(CultureInfo.InvariantCulture, "inset {0}x{1}", Math.Round(i.Bounds.fixedWidth), Math.Round(i.Bounds.fixedHeight))
                + (i.Color != null ? " " + Hex(i.Color) : ""),
            _ => e.GetType().Name,
        };

        static string Hex(double[] c) => "#" + string.Concat(c.Take(3).Select(v => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("x2")));

        static GuiElement Get(int n, out string error)
        {
            var all = Numbered();
            error = n < 1 || n > all.Count ? "no element " + n + (all.Count == 0 ? " (no dialog is open)" : " (1.." + all.Count + ")") : null;
            return error == null ? all[n - 1] : null;
        }

        public static string Click(int n)
        {
            var e = Get(n, out var error);
            if (error != null) return error;
            switch (e)
            {
                case GuiElementDialogTitleBar t:
                    t.OnClose?.Invoke();
                    return "";
                case GuiElementTextButton b:
                    if (!b.Enabled) return "element " + n + " is disabled";
                    b.OnMouseDown();
                    // A hold button is held down over frames until it has been held long enough.
                    while (b.HeldMs < b.HoldMs) b.RenderInteractiveElements(1 / 60f);
                    b.OnMouseUp();
                    return "";
                default:
                    return "element " + n + " cannot be clicked";
            }
        }

        public static string Type(int n, string text)
        {
            var e = Get(n, out var error);
            if (error != null) return error;
            if (e is not GuiElementNumberInput ni) return "element " + n + " takes no text";
            ni.SetValue(text);
            return "";
        }

        public static string Pick(int n, string value)
        {
            var e = Get(n, out var error);
            if (error != null) return error;
            if (e is not GuiElementDropDown dd) return "element " + n + " is no dropdown";
            return dd.Select(value) ? "" : "no entry " + Q(value) + " in element " + n + " (" + string.Join(" | ", dd.Names) + ")";
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public class GuiAPI : IGuiAPI
    {
        public static GuiAPI Current = new GuiAPI();

        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);

        /// <summary>Called by the client engine every frame for the open dialogs.</summary>
        public void RenderFrame(float dt)
        {
            foreach (var d in OpenedGuis.ToArray()) d.OnBeforeRenderFrame3D(dt);
            foreach (var d in OpenedGuis.ToArray()) d.OnRenderGUI(dt);
            foreach (var d in OpenedGuis.ToArray()) d.OnFinalizeFrame(dt);
        }

        /// <summary>Esc: the dialog opened last closes.</summary>
        public bool Escape() => OpenedGuis.Count > 0 && OpenedGuis[^1].OnEscapePressed();
    }
}
