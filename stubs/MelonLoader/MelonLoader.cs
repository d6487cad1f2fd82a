// Stand-in for the MelonLoader mod loader's API (not the loader itself): the mod base class and
// its info attribute, the logger, the settings file and the game's folders, with only the members
// that the mod and the example host call. The settings file is TOML, read and written by Tomlet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Exceptions;
using Tomlet.Models;

namespace MelonLoader
{
    // Names the class that the loader creates from a mod's assembly.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) { Console.WriteLine("[Msg] " + text); }
        public static void Warning(string text) { Console.WriteLine("[Warning] " + text); }
        public static void Error(string text) { Console.WriteLine("[Error] " + text); }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            return new MelonPreferences_Category(identifier);
        }

        internal static string FilePath
        {
            get { return Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); }
        }

        internal static TomlDocument ReadFile()
        {
            return File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly string identifier;
        private readonly TomlTable saved;
        private readonly List<Action<TomlTable>> writers = new List<Action<TomlTable>>();

        // The category's values as the settings file holds them when it is created.
        internal MelonPreferences_Category(string identifier)
        {
            this.identifier = identifier;
            TomlDocument document = MelonPreferences.ReadFile();
            saved = document.ContainsKey(identifier) ? document.GetSubTable(identifier) : new TomlTable();
        }

        // A value that the file already holds wins over the default; one of the wrong type is
        // passed over.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (saved.ContainsKey(identifier))
            {
                try { entry.Value = TomletMain.To<T>(saved.GetValue(identifier)); }
                catch (TomlException) { }
            }
            writers.Add(delegate (TomlTable table)
            {
                // Floats are written as their shortest text, so 0.92 stays 0.92 in the file.
                TomlValue value = entry.Value is float number
                    ? new TomlDouble(double.Parse(number.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                    : TomletMain.ValueFrom(entry.Value);
                value.Comments.PrecedingComment = description;
                table.Entries[identifier] = value;
            });
            return entry;
        }

        // Writes every entry of this category under its own section and keeps the other sections.
        public void SaveToFile(bool printmsg)
        {
            TomlDocument document = MelonPreferences.ReadFile();
            TomlTable table = new TomlTable();
            table.ForceNoInline = true;
            foreach (Action<TomlTable> write in writers) write(table);
            document.Entries[identifier] = table;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    // The game's folder is the working directory, as when the game is started from it.
    public static class MelonEnvironment
    {
        public static string UserDataDirectory
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "UserData"); }
        }

        public static string ModsDirectory
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "Mods"); }
        }
    }
}
