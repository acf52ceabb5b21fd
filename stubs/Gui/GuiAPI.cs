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
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f);
    }

    /// <summary>What the example's screen, click N, hold N MS, type N TEXT, pick N VALUE and scroll N Y lines do with the open dialogs.</summary>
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
                sb.Append("dialog ").Append(d.ToggleKeyCombinationCode).Append('\n');
                foreach (var c in d.Composers.Values)
                    foreach (var e in c.Elements)
                    {
                        int depth = 0;
                        bool hidden = false;
                        for (var k = e.Clip; k != null; k = k.Clip) { depth++; hidden |= !Inside(e.Bounds, k.Bounds); }
                        sb.Append((++n).ToString().PadLeft(4)).Append(new string(' ', 1 + 2 * depth)).Append(Describe(e))
                            .Append(hidden ? " (out of view)" : "").Append('\n');
                    }
            }
            return sb.ToString().TrimEnd('\n');
        }

        static bool Inside(ElementBounds e, ElementBounds clip) =>
            e.fixedX >= clip.fixedX && e.fixedY >= clip.fixedY
            && e.fixedX + e.fixedWidth <= clip.fixedX + clip.fixedWidth && e.fixedY + e.fixedHeight <= clip.fixedY + clip.fixedHeight;

        static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

        static string F(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);

        /// <summary>An element of the add-on's own class shows that class after the kind it derives from.</summary>
        static string Own(GuiElement e) => e.GetType().Assembly == typeof(GuiElement).Assembly ? "" : " (" + e.GetType().Name + ")";

        static string Describe(GuiElement e) => e switch
        {
            GuiElementDialogTitleBar t => "title " + Q(t.Text) + " (click closes)",
            GuiElementStaticText t => "text " + Q(t.Text),
            GuiElementTextButton b => "button " + Q(b.Text) + Own(b) + (b.Enabled ? "" : " (disabled)"),
            GuiElementToggleButton b => "toggle " + Q(b.Text) + (b.On ? " [on]" : " [off]") + (b.Enabled ? "" : " (disabled)"),
            GuiElementDropDown dd => "dropdown " + Q(dd.SelectedIndex >= 0 && dd.SelectedIndex < dd.Names.Length ? dd.Names[dd.SelectedIndex] : "")
                + " of " + string.Join(" | ", dd.Names),
            GuiElementNumberInput ni => "number " + Q(ni.Text),
            GuiElementHoverText h => "hover " + Q(h.Text),
            GuiElementClip c => "clip " + F(c.Bounds.fixedWidth) + "x" + F(c.Bounds.fixedHeight),
            GuiElementScrollbar s => "scrollbar at " + F(s.CurrentYPosition) + " of " + F(Math.Max(0, s.TotalHeight - s.VisibleHeight))
                + " (" + F(s.VisibleHeight) + " of " + F(s.TotalHeight) + " shown)",
            GuiElementCustomDraw d => "draw " + F(d.Bounds.fixedWidth) + "x" + F(d.Bounds.fixedHeight)
                + string.Concat(d.Fills.Select(f => " " + Hex(f.Rgba)).Distinct()),
            _ => e.GetType().Name,
        };

        static string Hex(double[] c) => "#" + string.Concat(c.Take(3).Select(v => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("x2")));

        static GuiElement Get(int n, out string error)
        {
            var all = Numbered();
            error = n < 1 || n > all.Count ? "no element " + n + (all.Count == 0 ? " (no dialog is open)" : " (1.." + all.Count + ")") : null;
            return error == null ? all[n - 1] : null;
        }

        static GuiElementControl Control(int n, out string error)
        {
            var e = Get(n, out error);
            if (error == null && e is not GuiElementControl) error = "element " + n + " cannot be clicked";
            if (error == null && !((GuiElementControl)e).Enabled) error = "element " + n + " is disabled";
            return error == null ? (GuiElementControl)e : null;
        }

        /// <summary>Appends the sounds played since the last report, one "sound NAME" line each.</summary>
        static string WithSounds(string reply)
        {
            var played = GuiAPI.Current.TakeSounds().Select(s => "sound " + s);
            return string.Join("\n", new[] { reply }.Where(r => r != "").Concat(played));
        }

        /// <summary>Presses and at once releases element N (the title bar's click closes the dialog).</summary>
        public static string Click(int n)
        {
            if (Get(n, out var error) is GuiElementDialogTitleBar t) { t.OnClose?.Invoke(); return ""; }
            var c = Control(n, out error);
            if (error != null) return error;
            c.OnMouseDownOnElement(GuiAPI.Current.Api, new MouseEvent());
            c.OnMouseUpOnElement(GuiAPI.Current.Api, new MouseEvent());
            return WithSounds("");
        }

        /// <summary>Presses element N and keeps it down; Release lets go over element N of the screen then shown.</summary>
        public static string Press(int n)
        {
            var c = Control(n, out var error);
            if (error != null) return error;
            c.OnMouseDownOnElement(GuiAPI.Current.Api, new MouseEvent());
            return "";
        }

        public static string Release(int n)
        {
            var e = Get(n, out var error);
            if (error != null) return error;
            e.OnMouseUpOnElement(GuiAPI.Current.Api, new MouseEvent());
            return WithSounds("");
        }

        public static string Type(int n, string text) =>
            Act<GuiElementNumberInput>(n, "takes no text", ni => { ni.SetValue(text); return ""; });

        public static string Pick(int n, string value) =>
            Act<GuiElementDropDown>(n, "is no dropdown", dd =>
                dd.Select(value) ? "" : "no entry " + Q(value) + " in element " + n + " (" + string.Join(" | ", dd.Names) + ")");

        public static string Scroll(int n, float y) =>
            Act<GuiElementScrollbar>(n, "is no scrollbar", s => { s.MoveTo(y); return ""; });

        /// <summary>Acts on element N when it is a T, else says what it is not; the sounds played follow the reply.</summary>
        static string Act<T>(int n, string notT, Func<T, string> act) where T : GuiElement
        {
            var e = Get(n, out var error);
            if (error != null) return error;
            return e is T t ? WithSounds(act(t)) : "element " + n + " " + notT;
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    using Vintagestory.API.Client;

    public class GuiAPI : IGuiAPI
    {
        public static GuiAPI Current = new GuiAPI(null);

        public readonly ICoreClientAPI Api;
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        /// <summary>Every sound played, by name, in order.</summary>
        public List<string> Sounds { get; } = new List<string>();
        int reported;

        public GuiAPI(ICoreClientAPI api) { Api = api; }

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(Api, dialogName, bounds);

        /// <summary>
        /// Only the name is recorded: randomizePitch and volume are ignored and nothing is heard,
        /// whereas the game's GuiAPI plays the sound.
        /// </summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f) => Sounds.Add(soundname);

        /// <summary>The sounds played since the last call.</summary>
        public List<string> TakeSounds()
        {
            var list = Sounds.Skip(reported).ToList();
            reported = Sounds.Count;
            return list;
        }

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
