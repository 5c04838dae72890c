using System;
using System.IO;
using System.Linq;
using Facebook;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the game afresh as host/ does, with PlayerPrefs in memory, its own server
/// stand-in and an empty sign-in account; it fails on any error a script reported.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly GameServer server = new GameServer();

    protected GameTest()
    {
        Engine.Reset();
        PlayerPrefs.UseFile(null);
        CoreStaticData.gameHasStarted = false;
        CoreStaticData.just_won = false;
        CoreStaticData.previousLevelWasAlreadyDone = false;
        Firebase.Analytics.FirebaseAnalytics.logged.Clear();
        GoogleAnalyticsV4.logged.Clear();
        AdManager.requested.Clear();
        AudioSource.played.Clear();
        FB.LogOut();
        FB.refuse = false;
        FB.userId = "10";
        FB.friends.Clear();
        FB.invites.Clear();
        Host.Out = TextWriter.Null;
    }

    public void Dispose()
    {
        server.Dispose();
        Assert.Empty(Engine.errors);
    }

    /// <summary>The first launch, which ends on the Board of the current level.</summary>
    protected void Launch()
    {
        Host.Start(server);
        Wait(2);
    }

    /// <summary>The first launch, then back to the map from the pause menu.</summary>
    protected void ToMap()
    {
        Launch();
        Run("click pauseBtn", "wait 1", "click menuBtn", "wait 3");
    }

    protected static void Run(params string[] commands)
    {
        foreach (string command in commands) Assert.True(Host.Run(command));
    }

    protected static void Wait(float seconds) => Engine.Run(seconds);

    protected static string Scene => SceneManager.activeScene;

    /// <summary>The first object of that name, active or not, depth-first.</summary>
    protected static GameObject Find(string name) => Everything().FirstOrDefault(g => g.name == name);

    protected static GameObject[] Everything() => Engine.Roots.SelectMany(Tree).ToArray();

    static GameObject[] Tree(GameObject go) => new[] { go }.Concat(go.transform.Cast<Transform>().SelectMany(t => Tree(t.gameObject))).ToArray();

    protected static T Script<T>() where T : Component => Everything().Select(g => g.GetComponent<T>()).First(c => c != null);

    protected static bool Active(string name) => Find(name)?.activeInHierarchy == true;

    protected static string TextOf(string name) => Find(name).GetComponentInChildren<Text>().text;

    protected static Vector2 Position(GameObject go) => go.GetComponent<RectTransform>().anchoredPosition;

    /// <summary>The level button of that level, found by its number.</summary>
    protected static GameObject LevelButton(int level)
        => Everything().First(g => g.GetComponent<Button>() != null && g.name.StartsWith("Level") && g.GetComponentInChildren<Text>()?.text == level.ToString());
}
