// Stand-in of the game: the client api interfaces, renderers, input and settings types, written from the add-on's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        IRenderAPI Render { get; }
        IShaderAPI Shader { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        ISettings Settings { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        long ElapsedMilliseconds { get; }
        int TesselationThreadId { get; }
        void ShowChatMessage(string message);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IPlayer Player { get; }
        Dictionary<long, Entity> LoadedEntities { get; }
        ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ);
    }

    public delegate bool ActionBoolReturn();

    public interface IClientEventAPI : IEventAPI
    {
        event ActionBoolReturn ReloadShader;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowNear, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class DummyRenderer : IRenderer
    {
        public Action<float> action;
        public double RenderOrder { get; set; } = 0.5;
        public int RenderRange { get; set; } = 999;
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => action?.Invoke(deltaTime);
        public void Dispose() { }
    }

    public class ColorMapData
    {
        public int Value;
        public ColorMapData(byte climateMapIndex, byte seasonMapIndex) { Value = climateMapIndex | seasonMapIndex << 8; }
        public int ClimateMapIndex => Value & 0xFF;
        public int SeasonMapIndex => (Value >> 8) & 0xFF;
    }

    public interface ISettings
    {
        ISettingsClass<int> Int { get; }
    }

    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
    }

    public enum GlKeys { F9 = 18 }

    public enum HotkeyType { CharacterControls }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }

    public delegate bool ActionConsumable<T>(T t);

    public interface ILoadedSound { }

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }
}
