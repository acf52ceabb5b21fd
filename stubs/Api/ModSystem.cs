// Stand-in of the game: mod systems, sides and the core api interface, written from the add-on's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class ModInfo
    {
        public string ModID;
        public string Name;
        public string Version;
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
        public string SourcePath { get; set; }
        public ILogger Logger { get; set; }
        public IReadOnlyCollection<ModSystem> Systems { get; set; }
    }

    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        bool IsModEnabled(string modID);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        IModLoader ModLoader { get; }
        IChatCommandApi ChatCommands { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IAssetManager Assets { get; }
        bool IsSinglePlayer { get; }
        T LoadModConfig<T>(string jsonfilename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public interface IClassRegistryAPI
    {
        string GetBlockEntityClass(Type type);
    }
}
