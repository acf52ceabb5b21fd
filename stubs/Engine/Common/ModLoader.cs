// Stand-in of the game: the mod loader, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    /// <summary>Finds the add-on's mod systems, starts those that load on this side in ExecuteOrder, and disposes them.</summary>
    public class ModLoader : IModLoader
    {
        private readonly ICoreAPI api;
        private readonly EnumAppSide side;
        private readonly List<Mod> mods = new List<Mod>();
        private readonly List<ModSystem> systems = new List<ModSystem>();

        public IEnumerable<Mod> Mods => mods;
        public IEnumerable<ModSystem> Systems => systems;

        public ModLoader(ICoreAPI api, EnumAppSide side)
        {
            this.api = api;
            this.side = side;
        }

        /// <summary>The add-on assemblies: loaded assemblies with ModSystem subclasses, plus the dlls in addonRoot and the app folder that use the game api.</summary>
        public static List<Assembly> FindModAssemblies(string addonRoot)
        {
            var own = typeof(ModSystem).Assembly;
            // Only addonRoot and the app folder are searched for dlls, whereas the game scans its
            // mod folders.
            var dirs = new[] { addonRoot, AppContext.BaseDirectory }.Where(Directory.Exists);
            foreach (var dll in dirs.SelectMany(d => Directory.GetFiles(d, "*.dll")))
            {
                if (!IsAddon(dll)) continue;
                var name = AssemblyName.GetAssemblyName(dll);
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name)) Assembly.LoadFrom(dll);
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != own && !a.IsDynamic && ModSystemTypes(a).Any())
                .ToList();
        }

        /// <summary>Whether the dll references the game's api assembly, read without loading it.</summary>
        private static bool IsAddon(string dll)
        {
            try
            {
                using var pe = new PEReader(File.OpenRead(dll));
                if (!pe.HasMetadata) return false;
                var md = pe.GetMetadataReader();
                return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "VintagestoryAPI");
            }
            catch (BadImageFormatException) { return false; }
        }

        private static IEnumerable<Type> ModSystemTypes(Assembly a)
        {
            Type[] types;
            try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(ModSystem).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
        }

        public void LoadMods(IEnumerable<Assembly> assemblies, string addonRoot)
        {
            var info = ReadModInfo(addonRoot);
            foreach (var asm in assemblies)
            {
                // Every assembly gets the same ModInfo, read once from modinfo.json in addonRoot,
                // or an empty ModInfo when that file is missing. The game reads a modinfo for each
                // mod.
                var mod = new Mod { Info = info, SourcePath = addonRoot, Logger = api.Logger };
                var own = new List<ModSystem>();
                foreach (var t in ModSystemTypes(asm))
                {
                    var sys = (ModSystem)Activator.CreateInstance(t);
                    sys.Mod = mod;
                    if (sys.ShouldLoad(side)) own.Add(sys);
                }
                mod.Systems = own;
                mods.Add(mod);
                systems.AddRange(own);
            }
            var ordered = systems.OrderBy(s => s.ExecuteOrder()).ToList();
            systems.Clear();
            systems.AddRange(ordered);
            api.Logger.Notification("Loaded {0} mod(s) with {1} {2} mod system(s): {3}", mods.Count, systems.Count, side, string.Join(", ", systems.Select(s => s.GetType().Name)));
        }

        private static ModInfo ReadModInfo(string addonRoot)
        {
            string file = Path.Combine(addonRoot, "modinfo.json");
            if (!File.Exists(file)) return new ModInfo();
            var j = JObject.Parse(File.ReadAllText(file));
            string Get(string key) => (string)j.Properties().FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase))?.Value;
            return new ModInfo { ModID = Get("modid"), Name = Get("name"), Version = Get("version") };
        }

        public void StartMods()
        {
            Each("StartPre", s => s.StartPre(api));
            Each("Start", s => s.Start(api));
        }

        /// <summary>The assets are loaded: on the server before the sided start, on the client after it, once the server's assets have come.</summary>
        public void OnAssetsLoaded()
        {
            Each("AssetsLoaded", s => s.AssetsLoaded(api));
            Each("AssetsFinalize", s => s.AssetsFinalize(api));
        }

        public void StartSided()
        {
            if (side == EnumAppSide.Server) Each("StartServerSide", s => s.StartServerSide((API.Server.ICoreServerAPI)api));
            else Each("StartClientSide", s => s.StartClientSide((API.Client.ICoreClientAPI)api));
        }

        public void Dispose() => Each("Dispose", s => s.Dispose());

        private void Each(string phase, Action<ModSystem> run)
        {
            foreach (var s in systems.ToList())
            {
                try { run(s); }
                catch (Exception e) { api.Logger.Error("Exception in {0}.{1}: {2}", s.GetType().FullName, phase, e); }
            }
        }

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => (T)systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));

        public bool IsModEnabled(string modID) => mods.Any(m => m.Info?.ModID == modID);
    }
}
