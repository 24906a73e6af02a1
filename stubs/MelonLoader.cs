// Stand-in for the mod loader (MelonLoader): the base class the loader calls every frame, the
// registration attribute, the registered melons, the logger and the preference entries. The
// loader itself is not rebuilt; the start example and the tests do its part.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    /// <summary>Names the melon class of an assembly, by which the loader finds a mod.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonTypeBase<T>
    {
        /// <summary>The melons the host has registered, in load order.</summary>
        public static readonly List<T> RegisteredMelons = new();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        private MelonInfoAttribute info;
        /// <summary>Set by the host from the assembly's MelonInfo when it registers the mod.</summary>
        public MelonInfoAttribute Info { get => info; set { info = value; LoggerInstance = new MelonLogger(value.Name); } }
        public MelonLogger LoggerInstance { get; private set; } = new("?");
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>Prints each line to the console with the melon's name.</summary>
    public sealed class MelonLogger
    {
        private readonly string name;
        public MelonLogger(string name) { this.name = name; }
        public void Msg(string text) { Console.WriteLine($"[{name}] {text}"); }
        public void Warning(string text) { Console.WriteLine($"[{name}] Warning: {text}"); }
        public void Error(string text) { Console.WriteLine($"[{name}] Error: {text}"); }
    }

    public static class MelonPreferences
    {
        /// <summary>The loader writes its preference file here; the stand-in keeps entries in memory only.</summary>
        public static void Save() { }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = System.IO.Path.GetFullPath("UserData");
    }
}
