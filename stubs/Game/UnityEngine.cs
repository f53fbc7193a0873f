// Stand-in for the Unity engine (UnityEngine): only the members that the plug-in, the example and the tests use.
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine {
    public class Object {
        static readonly List<Object> live = new List<Object>();
        public Object() { lock (live) live.Add(this); }
        public static T FindObjectOfType<T>() where T : Object { lock (live) foreach (var item in live) if (item is T found) return found; return null; }
        /// <summary>
        /// Removal here is immediate, whereas Unity defers destruction until after the current
        /// frame and then makes the object compare equal to null.
        /// </summary>
        public static void Destroy(Object obj) { lock (live) live.Remove(obj); }
    }
    public class MonoBehaviour : Object { public bool enabled = true; }
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
    }
    public class Transform { public Vector3 position; }
    public static class Time {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene { public string name; }
    public static class SceneManager {
        static Scene active = new Scene { name = "" };
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string name) { active = new Scene { name = name }; }
    }
}
