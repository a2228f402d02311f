// Stands in for the Unity engine: Application, Debug, Random, PlayerPrefs (kept in PlayerPrefs.txt in the working folder)
// and JsonUtility (public fields filled from JSON).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate = -1;

        public static void OpenURL(string url)
        {
            Console.WriteLine(url); // a server has no browser
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive)
        {
            // System.Random.Next throws ArgumentOutOfRangeException when minInclusive exceeds
            // maxExclusive, whereas Unity's Random.Range does not throw there.
            return System.Random.Shared.Next(minInclusive, maxExclusive);
        }
    }

    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.txt";

        static Dictionary<string, int> Load()
        {
            return !File.Exists(FileName) ? new Dictionary<string, int>()
                : File.ReadAllLines(FileName).Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Load().TryGetValue(key, out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Dictionary<string, int> prefs = Load();
            prefs[key] = value;
            File.WriteAllLines(FileName, prefs.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
        }
    }
}
