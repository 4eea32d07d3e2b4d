// Stand-in for the Unity engine's Debug console, PlayerPrefs, Resources, TextAsset and
// WaitForSecondsRealtime: only what src/, the example and the tests call. PlayerPrefs are kept
// in PlayerPrefs.json, and Resources.Load reads <path>.bytes under Resources/, both beside the
// running program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            LogError(exception);
        }
    }

    public static class PlayerPrefs
    {
        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");

        public static string GetString(string key)
        {
            string value;
            return Load().TryGetValue(key, out value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            // Each set writes the file at once, while Unity keeps changes in memory until
            // PlayerPrefs.Save or a normal quit.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }

        public static void DeleteAll()
        {
            File.Delete(FilePath);
        }

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".bytes");
            // Only <path>.bytes is read, and a T that a TextAsset cannot be cast to gives null;
            // Unity also loads text assets with other extensions such as .txt.
            return File.Exists(file) ? new TextAsset(File.ReadAllBytes(file)) as T : null;
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; private set; }

        internal TextAsset(byte[] data)
        {
            bytes = data;
        }
    }

    // A nested enumerator that keeps its coroutine waiting until the real clock passes its end.
    public class WaitForSecondsRealtime : IEnumerator
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly double _end;

        public WaitForSecondsRealtime(float time)
        {
            _end = Clock.Elapsed.TotalSeconds + time;
        }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return Clock.Elapsed.TotalSeconds < _end;
        }

        public void Reset()
        {
        }
    }
}
