// Stand-in for MelonLoader, the mod loader that hosts this mod inside the game: the mod base class, its
// registration attribute, the log and the preferences file. Only what src/ calls.
using System;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Tommy;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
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

    public abstract class MelonMod
    {
        private Harmony harmonyInstance;

        public Harmony HarmonyInstance => harmonyInstance ??= new Harmony(GetType().Assembly.GetName().Name);

        public virtual void OnInitializeMelon() { }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public virtual void OnUpdate() { }
    }

    /// <summary>
    /// MelonLoader ships HarmonyX, whose Harmony has PatchAll(Type); Lib.Harmony lacks that overload.
    /// </summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);

        public static void Error(string txt) => Console.WriteLine("[ERROR] " + txt);
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) => new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly string identifier;

        internal MelonPreferences_Category(string identifier) => this.identifier = identifier;

        /// <summary>
        /// The entry starts from UserData/MelonPreferences.cfg (TOML, one table per category) when the file holds
        /// it, else from its default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            string path = Path.Combine("UserData", "MelonPreferences.cfg");
            if (File.Exists(path))
            {
                using var reader = File.OpenText(path);
                TomlTable file = TOML.Parse(reader);
                if (file.HasKey(this.identifier) && file[this.identifier].HasKey(identifier))
                {
                    entry.Value = (T)Convert.ChangeType(file[this.identifier][identifier].ToString(), typeof(T), CultureInfo.InvariantCulture);
                }
            }
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
