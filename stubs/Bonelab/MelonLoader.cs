// Stand-in for MelonLoader: loads a mod the way the loader does (finds the MelonMod named by
// [assembly: MelonInfo] for BONELAB, gives it its logger and Harmony instance, applies its [HarmonyPatch]
// classes, then OnInitializeMelon and OnLateInitializeMelon), prints the loggers to standard output and
// keeps MelonPreferences in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        /// <summary>
        /// The download link is accepted and then dropped in this stub, while MelonLoader's
        /// attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    // The loader itself: what MelonLoader does when BONELAB starts.
    public static class Loader
    {
        public static readonly List<MelonMod> Mods = new List<MelonMod>();

        // LabFusion first when it is installed (in Mods/), then the mods, by assembly name.
        public static void Load(bool fusion, params string[] assemblies)
        {
            Directory.CreateDirectory(Utils.MelonEnvironment.UserDataDirectory);
            if (fusion)
            {
                Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Mods", "LabFusion.dll"));
                MelonLogger.Msg("Loading Melon: LabFusion");
            }
            foreach (var name in assemblies)
            {
                var asm = Assembly.Load(name);
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                // A MelonGame attribute with neither developer nor name counts as no match here,
                // whereas MelonLoader treats it as universal and loads the mod for any game.
                bool forGame = asm.GetCustomAttributes<MelonGameAttribute>().Any(g => g.Developer == "Stress Level Zero" && g.Name == "BONELAB");
                if (info == null || !forGame || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
                {
                    MelonLogger.Warning($"{name} is not a melon for BONELAB: skipped");
                    continue;
                }
                MelonLogger.Msg($"Loading Melon: {info.Name} v{info.Version} by {info.Author}");
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.Info = info;
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                mod.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                mod.HarmonyInstance.PatchAll(asm);
                Mods.Add(mod);
            }
            foreach (var m in Mods) m.OnInitializeMelon();
            foreach (var m in Mods) m.OnLateInitializeMelon();
        }

        // The game quits: patches come off, preferences are read anew at the next start.
        public static void Unload()
        {
            foreach (var m in Mods) m.HarmonyInstance.UnpatchAll(m.HarmonyInstance.Id);
            Mods.Clear();
            MelonPreferences.Forget();
        }
    }

    public static class MelonLogger
    {
        // every line printed since the start, for the host to read back
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Lines go only to standard output and to Lines, with no time stamp, unlike MelonLoader,
        /// which stamps each line with the time and also writes its log file.
        /// </summary>
        internal static void Print(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public static void Msg(string txt) => Print(txt);
        public static void Warning(string txt) => Print("[WARNING] " + txt);
        public static void Error(string txt) => Print("[ERROR] " + txt);

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Print($"[{_name}] {txt}");
            public void Warning(string txt) => Print($"[{_name}] [WARNING] {txt}");
            public void Error(string txt) => Print($"[{_name}] [ERROR] {txt}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract object Boxed { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override object Boxed => Value;
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        /// <summary>
        /// The display name is ignored in this stub, while MelonLoader keeps it on the entry.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Saved.TryGetValue((Identifier, identifier), out string text))
            {
                try { e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { MelonLogger.Warning($"MelonPreferences: bad value for {Identifier}.{identifier}: {text}"); }
            }
            Entries.RemoveAll(x => x.Identifier == identifier);
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<(string, string), string> _saved;

        private static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // what the file held when the game started: [Category] and Key = value lines
        internal static Dictionary<(string, string), string> Saved
        {
            get
            {
                if (_saved != null) return _saved;
                _saved = new Dictionary<(string, string), string>();
                if (!File.Exists(FilePath)) return _saved;
                string cat = "";
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) cat = line.Substring(1, line.Length - 2);
                    else if (line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        _saved[(cat, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim().Trim('"');
                    }
                }
                return _saved;
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = Categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category { Identifier = identifier });
            return c;
        }

        /// <summary>
        /// Strings are written without quotes, unlike MelonLoader, whose preferences file is TOML
        /// and quotes them.
        /// </summary>
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var c in Categories)
            {
                lines.Add($"[{c.Identifier}]");
                foreach (var e in c.Entries)
                {
                    string v = Convert.ToString(e.Boxed, CultureInfo.InvariantCulture);
                    lines.Add($"{e.Identifier} = {(e.Boxed is bool ? v.ToLowerInvariant() : v)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Utils.MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, lines);
        }

        internal static void Forget()
        {
            Categories.Clear();
            _saved = null;
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>
    /// UserDataDirectory follows the current working directory in this stub, while MelonLoader
    /// places UserData in the game's root folder whatever the working directory is.
    /// </summary>
    public static class MelonEnvironment
    {
        // UserData sits under the game's working folder
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
