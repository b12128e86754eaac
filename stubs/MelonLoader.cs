/*
 * Stand-in for MelonLoader: loads a mod from its DLL (its MelonInfo type, Harmony's patches of
 * the assembly, then the init call), calls its update each frame, keeps the preferences in
 * UserData/MelonPreferences.cfg under the working directory (TOML, read when an entry is created,
 * written on quit, names and descriptions as comments) and writes the logger's lines.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using StandIn;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    /// <summary>Stand-in only: the loader's own part, which the game's start runs.</summary>
    public static class MelonHost
    {
        private static readonly List<MelonMod> Melons = new();
        private static readonly HashSet<Assembly> Patched = new();

        /// <summary>MelonLoader's debug mode (--melonloader.debug).</summary>
        public static bool Debug { get; set; }

        public static IReadOnlyList<MelonMod> Loaded => Melons;

        /// <summary>Loads the mod in <paramref name="path"/> as MelonLoader does; null when it is not one.</summary>
        public static MelonMod Load(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
            {
                Output.Write($"[MelonLoader] {Path.GetFileName(path)} has no MelonInfo of a MelonMod, not loaded.");
                return null;
            }

            MelonPreferences.Open();
            var melon = (MelonMod)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            // One process patches an assembly once, however often it is loaded.
            if (Patched.Add(assembly)) melon.HarmonyInstance.PatchAll(assembly);
            Output.Write($"[MelonLoader] {info.Name} v{info.Version} by {info.Author}, {melon.HarmonyInstance.GetPatchedMethods().Count()} method(s) patched.");
            Melons.Add(melon);
            if (Melons.Count == 1) Engine.Updating += Update;
            melon.OnInitializeMelon();
            return melon;
        }

        /// <summary>The game quits: the melons are told, the preferences written.</summary>
        public static void Quit()
        {
            foreach (var melon in Melons) melon.OnApplicationQuit();
            MelonPreferences.Save();
            Engine.Updating -= Update;
            Melons.Clear();
        }

        private static void Update()
        {
            foreach (var melon in Melons.ToArray())
                try { melon.OnUpdate(); }
                catch (Exception e) { MelonLogger.Write(melon.Info.Name, "ERROR: " + e); }
        }

        internal static string NameOf(Assembly assembly) =>
            Melons.FirstOrDefault(m => m.GetType().Assembly == assembly)?.Info.Name ?? assembly.GetName().Name;
    }

    public static class MelonDebug
    {
        public static bool IsEnabled() => MelonHost.Debug;
    }

    public static class MelonLogger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(MelonHost.NameOf(Assembly.GetCallingAssembly()), text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(MelonHost.NameOf(Assembly.GetCallingAssembly()), "WARNING: " + text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write(MelonHost.NameOf(Assembly.GetCallingAssembly()), "ERROR: " + text);

        internal static void Write(string name, string text) => Output.Write($"[{name}] {text}");
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine)
        {
            Engine.Start(routine, null);
            return routine;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static TomlDocument _file;

        /// <summary>
        /// This stub looks for the file under the process's working directory. MelonLoader itself
        /// keeps it in the UserData folder of the game's directory, whatever the working directory
        /// is.
        /// </summary>
        internal static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
            category.DisplayName = displayName ?? identifier;
            return category;
        }

        /// <summary>Reads the file anew, for the entries that are created next.</summary>
        internal static void Open()
        {
            // Every mod load in this stub drops all categories and rereads the file, so Save
            // writes only the categories created since the latest load. MelonLoader keeps its
            // categories for the whole session.
            Categories.Clear();
            _file = null;
            if (!File.Exists(FilePath)) return;
            try { _file = new TomlParser().Parse(File.ReadAllText(FilePath)); }
            catch (Exception e) { Output.Write($"[MelonLoader] {FilePath} unreadable, defaults used: {e.Message}"); }
        }

        internal static bool TryRead<T>(string category, string identifier, out T value)
        {
            value = default;
            if (_file == null || !_file.TryGetValue(category, out var table) || table is not TomlTable t || !t.TryGetValue(identifier, out var stored))
                return false;
            try
            {
                value = (T)TomletMain.To(typeof(T), stored);
                return true;
            }
            catch { return false; }
        }

        public static void Save()
        {
            var document = TomlDocument.CreateEmpty();
            foreach (var category in Categories)
            {
                var table = new TomlTable();
                table.Comments.PrecedingComment = category.DisplayName;
                foreach (var entry in category.Entries)
                {
                    var value = entry.Serialize();
                    value.Comments.PrecedingComment = string.IsNullOrEmpty(entry.Description) ? entry.DisplayName : $"{entry.DisplayName}\n{entry.Description}";
                    table.PutValue(entry.Identifier, value);
                }
                document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;
        public string Identifier { get; }
        public string DisplayName { get; set; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier,
                DisplayName = display_name ?? identifier,
                Description = description,
                Value = MelonPreferences.TryRead<T>(Identifier, identifier, out var stored) ? stored : default_value,
            };
            Entries.RemoveAll(e => e.Identifier == identifier);
            Entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        internal abstract TomlValue Serialize();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override TomlValue Serialize() => TomletMain.ValueFrom(typeof(T), Value);
    }
}
