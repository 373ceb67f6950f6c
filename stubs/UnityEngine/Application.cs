// Stand-in for the Unity engine's application-level statics (Application, Debug, UnityException,
// Screen, Resources, DefaultExecutionOrder), written from how the mod calls them. Not Unity's code.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        public static string version { get; set; } = "1.0";

        /// <summary>Stand-in only: set once the mod has asked the player to quit; the host reads it.</summary>
        public static bool QuitRequested { get; set; }

        public static void Quit() => QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        /// <summary>Every live component (active or not) and scriptable object of the type.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindObjectsOfType(typeof(T), true).Concat(ScriptableObject.Live.Where(s => s != null)).OfType<T>().Distinct().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
