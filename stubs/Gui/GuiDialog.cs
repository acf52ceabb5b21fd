// Stand-in of the game: the dialog base class, written from the add-on's calls.
using System.Collections.Generic;
using Vintagestory.Client.NoObf;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public Dictionary<string, GuiComposer> Composers = new Dictionary<string, GuiComposer>();

        public GuiComposer SingleComposer
        {
            get => Composers.TryGetValue("single", out var c) ? c : null;
            set => Composers["single"] = value;
        }

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public abstract string ToggleKeyCombinationCode { get; }

        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen() => TryOpen(true);

        /// <summary>
        /// withFocus is ignored in this stub and focus is never given, unlike the game, which
        /// focuses the dialog when withFocus is true.
        /// </summary>
        public virtual bool TryOpen(bool withFocus)
        {
            if (opened) return false;
            opened = true;
            GuiAPI.Current.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            GuiAPI.Current.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }

        public virtual bool OnEscapePressed() => TryClose();

        public virtual void OnBeforeRenderFrame3D(float deltaTime) { }

        public virtual void OnRenderGUI(float deltaTime)
        {
            foreach (var c in new List<GuiComposer>(Composers.Values)) c.Render(deltaTime);
        }

        public virtual void OnFinalizeFrame(float dt) { }
    }
}
