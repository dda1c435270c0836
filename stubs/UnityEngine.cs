// Stand-in for the engine's core types (UnityEngine): only the members the bench calls. The engine
// itself is not rebuilt; BenchHost plays its part.
using System;
using System.IO;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class ScriptableObject : Object
    {
    }

    // The host calls Awake, OnEnable, Start, Update and OnDisable by name, as the engine does.
    public class MonoBehaviour : Object
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine(string.Format("ERROR: {0}", message));
        }
    }

    public static class Application
    {
        public static bool runInBackground;

        // The content folder, as the engine's Assets folder: the game's JSON assets are read here.
        public static string dataPath = Path.Combine(AppContext.BaseDirectory, "Content");

        // Where the game writes its saves.
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "Saves");
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenuAttribute : Attribute
    {
        public readonly string menuItem;

        public ContextMenuAttribute(string itemName)
        {
            menuItem = itemName;
        }
    }
}
