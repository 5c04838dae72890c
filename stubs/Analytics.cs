// Stand-ins for the analytics plug-ins (Firebase.Analytics and GoogleAnalyticsV4): they send
// nothing anywhere and record what they are sent, so a run or a test can read it back.
using System.Collections.Generic;
using UnityEngine;

namespace Firebase.Analytics
{
    public static class FirebaseAnalytics
    {
        public const string EventLogin = "login";
        public static readonly List<string> logged = new List<string>();
        public static void LogEvent(string name) => logged.Add(name);
    }
}

public class GoogleAnalyticsV4 : MonoBehaviour
{
    public static readonly List<string> logged = new List<string>();
    static GoogleAnalyticsV4 instance;
    public string bundleVersion;
    public string productName;
    public string bundleIdentifier;

    public static GoogleAnalyticsV4 getInstance() => instance;

    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void LogScreen(string title) => logged.Add("screen " + title);

    public void LogEvent(string category, string action, string label, long value)
        => logged.Add("event " + category + " / " + action + " / " + label + " / " + value);
}
