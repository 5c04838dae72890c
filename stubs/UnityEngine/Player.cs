// Stand-in for the Unity engine (UnityEngine): time, screen, application, input, PlayerPrefs kept in
// a file, WWW over System.Net.Http, assets, audio, and scene loading by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime;
        public static float time;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 by 1920 in this stub, unlike Unity, where width and height report the real
        /// screen or window size.
        /// </summary>
        public static int width = 1080;
        public static int height = 1920;
        public static int sleepTimeout;
    }

    public static class Application
    {
        public static string version = "1.0";
        public static string productName = "";
        public static string identifier = "";
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position;
        public TouchPhase phase;
    }

    /// <summary>Mouse and touches as the start or a test sets them before a frame.</summary>
    public static class Input
    {
        static bool held, wasHeld, down, up;
        public static Vector3 mousePosition;
        public static Touch[] touches = new Touch[0];
        public static int touchCount => touches.Length;

        /// <summary>
        /// Only button 0 ever reads as pressed in this stub, unlike Unity, which also reports
        /// buttons 1 and 2.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && down;
        public static bool GetMouseButton(int button) => button == 0 && held;
        public static bool GetMouseButtonUp(int button) => button == 0 && up;

        /// <summary>Holds or releases the left button at a screen position, from the next frame on.</summary>
        public static void SetMouse(bool press, Vector2 position)
        {
            held = press;
            mousePosition = position;
        }

        public static void Release()
        {
            held = wasHeld = false;
            touches = new Touch[0];
        }

        internal static void BeginFrame()
        {
            down = held && !wasHeld;
            up = !held && wasHeld;
        }

        internal static void EndFrame() => wasHeld = held;
    }

    /// <summary>Kept in a JSON file so progress survives a restart; in memory when no file is set.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values = new Dictionary<string, string>();
        static string file;

        public static void UseFile(string path)
        {
            file = path;
            values = path != null && File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out string v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        /// <summary>
        /// Every set or delete here writes the whole file at once, unlike Unity, which writes to
        /// disk only on Save or when the application quits.
        /// </summary>
        public static void SetString(string key, string value) { values[key] = value; Save(); }
        public static void SetInt(string key, int value) => SetString(key, value.ToString());
        public static void DeleteKey(string key) { values.Remove(key); Save(); }

        public static void Save()
        {
            if (file != null) File.WriteAllText(file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
    }

    /// <summary>A real HTTP GET; a coroutine that yields it resumes once it has finished.</summary>
    public class WWW
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        readonly Task request;
        public string error { get; private set; }
        public string text { get; private set; } = "";
        public bool isDone => request.IsCompleted;

        public WWW(string url)
        {
            request = Task.Run(async () =>
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false);
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            });
        }

        public static string EscapeURL(string s) => Uri.EscapeDataString(s);

        /// <summary>The frame waits for the answer, as a slow frame would.</summary>
        internal bool Finish() => request.Wait(TimeSpan.FromSeconds(15));
    }

    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    /// <summary>Plays nothing; records what it is asked to play.</summary>
    public class AudioSource : Behaviour
    {
        public static readonly List<string> played = new List<string>();
        public AudioClip clip;
        public float volume = 1;
        public bool loop;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            played.Add("play " + clip?.name);
        }

        public void Stop()
        {
            if (isPlaying) played.Add("stop " + clip?.name);
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1) => played.Add("one shot " + shot?.name);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>What builds each scene, registered by the start.</summary>
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        public static string activeScene;
        internal static string pending;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void LoadScene(string sceneName)
        {
            // An unknown scene throws here, unlike Unity, which logs an error and loads nothing.
            if (!scenes.ContainsKey(sceneName)) throw new ArgumentException("Scene '" + sceneName + "' is not registered");
            pending = sceneName;
        }
    }
}
