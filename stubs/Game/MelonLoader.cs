// Stand-in for MelonLoader, the loader that puts the mod into the game: the MelonInfo attribute,
// MelonMod, the logger, the preferences (kept for real in UserData/MelonPreferences.cfg through
// Tomlet), and the host's side that loads a mod and steps the game's frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;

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
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Lines go to the console as "[name] text".</summary>
    public static class MelonLogger
    {
        public static void Msg(string text) => Write("MelonLoader", text);
        public static void Warning(string text) => Write("MelonLoader", "[Warning] " + text);

        static void Write(string name, string text) => Console.WriteLine("[" + name + "] " + text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(_name, text);
            public void Warning(string text) => Write(_name, "[Warning] " + text);
        }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier);

        internal static TomlDocument ReadFile()
        {
            if (!File.Exists(FilePath)) return TomlDocument.CreateEmpty();
            return new TomlParser().Parse(File.ReadAllText(FilePath));
        }
    }

    /// <summary>One table of the preferences file.</summary>
    public class MelonPreferences_Category
    {
        readonly string _id;
        readonly List<(string id, Func<object> value)> _entries = new List<(string, Func<object>)>();
        /// <summary>This category's table as the file held it when the category was created.</summary>
        readonly TomlTable _saved;

        internal MelonPreferences_Category(string identifier)
        {
            _id = identifier;
            _saved = MelonPreferences.ReadFile().TryGetValue(identifier, out TomlValue table) ? table as TomlTable : null;
        }

        /// <summary>A value already in the file comes back here.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (_saved != null && _saved.TryGetValue(identifier, out TomlValue saved))
            {
                object raw = saved is TomlBoolean b ? b.Value : saved is TomlLong l ? l.Value : saved is TomlDouble d ? (object)d.Value : saved.StringValue;
                try { entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            _entries.Add((identifier, () => entry.Value));
            return entry;
        }

        /// <summary>Writes this category's entries and keeps the rest of the file.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument doc = MelonPreferences.ReadFile();
            TomlTable table = new TomlTable();
            foreach ((string id, Func<object> value) in _entries)
            {
                object v = value();
                // Written as the float's shortest text, so 0.8 stays 0.8 in the file.
                table.PutValue(id, v is float f ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)) : TomletMain.ValueFrom(v.GetType(), v));
            }
            doc.Entries[_id] = table;
            foreach (TomlValue t in doc.Entries.Values) if (t is TomlTable sub) sub.ForceNoInline = true;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Host side: MelonLoader's own part, loading mods and stepping the game's frames.</summary>
    public static class Loader
    {
        public const float FrameStep = 1f / 90f;
        public static readonly List<MelonMod> Mods = new List<MelonMod>();

        /// <summary>Finds the mod through its assembly's MelonInfo, gives it a logger named after it and starts it.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) throw new InvalidOperationException(assembly.GetName().Name + " declares no MelonInfo");
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame: time moves on, each mod updates, then the due delayed destroys.</summary>
        public static void Step()
        {
            Time.unscaledTime += FrameStep;
            Time.deltaTime = FrameStep * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (MelonMod mod in Mods) mod.OnUpdate();
            UnityEngine.Object.RunDueDestroys();
        }

        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameStep); i > 0; i--) Step();
        }

        /// <summary>A fresh game: no mods, an empty scene and menu, time at zero.</summary>
        public static void Reset()
        {
            Mods.Clear();
            UnityEngine.Object.ClearScene();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            Time.timeScale = 1f;
            BoneLib.Player.RigManager = null;
            BoneLib.BoneMenu.Page.ResetRoot();
        }
    }
}
