// Stand-in for the BepInEx 6 mod loader: only the members that the plug-in, the example and the tests use.
using System;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// GUID and Version are dropped here, while BepInEx's attribute keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute { public BepInProcess(string ProcessName) {} }
    public static class Paths { public static string ManagedPath { get; set; } }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level + ": " + name + "] " + data); }
    }
}

namespace BepInEx.Unity.Mono {
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name); }
        protected Logging.ManualLogSource Logger { get; }
    }
}
