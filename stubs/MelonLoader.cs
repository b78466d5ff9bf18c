// Stand-in for MelonLoader, the mod loader that hosts the mod: the registration attribute, the
// MelonMod callbacks the loader calls, and a logger that writes to the console.
using System;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>Names the assembly's mod class; the loader creates that class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }

        protected MelonMod()
        {
            LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Error(string txt) => Console.Error.WriteLine($"[{_name}] {txt}");
        }
    }
}
