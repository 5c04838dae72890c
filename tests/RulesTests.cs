/*
 * Checks the save and load rules directly on CoreSaveManager and the static state. It also checks
 * the branches the map and board take on edge cases: capped and recounted values, best-of results,
 * hint strings, friend filtering, message retries, the tutorial command, bad word indices, and
 * which wins make the avatar walk. Load fixes the level total at 30 before loading, so the cap
 * applies to whatever the test wrote into PlayerPrefs.
 */
using System.Linq;
using Facebook;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RulesTests : GameTest
{
    /// <summary>
    /// Parses the JSON stored under a key, to check what a save wrote.
    /// </summary>
    static JSONNode Saved(string key) => JSON.Parse(PlayerPrefs.GetString(key));

    /// <summary>
    /// The total is set first because the loaded level is capped by it: a saved 40 comes back as
    /// 30.
    /// </summary>
    static void Load()
    {
        CoreStaticData._totalLevel = 30;
        CoreSaveManager.Load();
    }

    /// <summary>
    /// With nothing saved, the load gives level 1, no stars, no bonus and every setting on, and
    /// writes the update and star_bugfix keys.
    /// </summary>
    [Fact]
    public void FirstRunDefaultsAndTheLevelCappedByTheTotal()
    {
        Load();
        Assert.Equal(1, CoreStaticData._level);
        Assert.Equal(0, CoreStaticData._stars);
        Assert.Empty(CoreStaticData.Bonus);
        Assert.True(CoreStaticData.hasSound && CoreStaticData.hasMusic && CoreStaticData.hasNotifications);
        Assert.Equal(CoreSaveManager.init_coresave, PlayerPrefs.GetString("update"));
        Assert.Equal("1", PlayerPrefs.GetString("star_bugfix"));

        PlayerPrefs.SetString("coresave", "{\"level\":\"40\",\"stars\":\"0\",\"bonus\":[]}");
        PlayerPrefs.SetInt("nomusic", 1);
        Load();
        Assert.Equal(30, CoreStaticData._level);
        Assert.False(CoreStaticData.hasMusic);
    }

    /// <summary>
    /// The first load sums stars from history, 3 + 2 = 5. The star_bugfix key written by that load
    /// stops a recount, so a later saved 7 stays 7, and winning level 3 with 2 stars makes 9.
    /// </summary>
    [Fact]
    public void StarsAreRecountedFromTheHistoryOnceThenKeptAcrossALoad()
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"2\",\"stars\":\"0\",\"bonus\":[]}");
        PlayerPrefs.SetString("corehistory", "{\"1\":[3,900,\"0\"],\"2\":[2,500,\"0\"]}");
        Load();
        Assert.Equal(5, CoreStaticData._stars);

        PlayerPrefs.SetString("coresave", "{\"level\":\"2\",\"stars\":\"7\",\"bonus\":[]}");
        Load();
        Assert.Equal(7, CoreStaticData._stars);
        CoreSaveManager.GetStarsAndPointsFromLevel(3);
        CoreSaveManager.SaveLevel(3, 400, 2);
        Assert.Equal(9, Saved("coresave")["stars"].AsInt);
    }

    /// <summary>
    /// Stars and score are each kept at their best. Saving 500 with 2 stars, then 400 with 3,
    /// raises the stars to 3 but keeps 500. Then 900 with 1 star raises the score to 900 but keeps
    /// 3 stars. The star total goes 2, 3, 3, and the level moves to 2 on the first save.
    /// </summary>
    [Fact]
    public void OnlyABetterResultChangesTheHistoryAndTheStarTotal()
    {
        Load();
        CoreSaveManager.GetStarsAndPointsFromLevel(1);
        CoreSaveManager.SaveLevel(1, 500, 2);
        Assert.Equal(2, CoreStaticData._stars);
        Assert.Equal(2, CoreStaticData._level);
        CoreSaveManager.SaveLevel(1, 400, 3);
        Assert.Equal("[3,500,\"0\"]", Saved("corehistory")["1"].ToString());
        Assert.Equal(3, CoreStaticData._stars);
        CoreSaveManager.SaveLevel(1, 900, 1);
        Assert.Equal("[3,900,\"0\"]", Saved("corehistory")["1"].ToString());
        Assert.Equal(3, Saved("coresave")["stars"].AsInt);
        Assert.Equal(new[] { 3, 900 }, CoreSaveManager.GetStarsAndPointsFromLevel(1));
    }

    /// <summary>
    /// Saving level 2 writes its hints as "1,3" and loads level 3's hints, "4,5". Saving level 3
    /// loads level 4's hints; level 4 has no history, which gives a single 0.
    /// </summary>
    [Fact]
    public void HintsAreSavedAsAStringAndTheNextLevelsAreLoaded()
    {
        PlayerPrefs.SetString("corehistory", "{\"3\":[1,100,\"4,5\"]}");
        Load();
        CoreSaveManager.GetStarsAndPointsFromLevel(2);
        CoreStaticData.hints_already_used = new[] { 1, 3 };
        CoreSaveManager.SaveLevel(2, 300, 2);
        Assert.Equal("1,3", Saved("corehistory")["2"][2].Value);
        Assert.Equal(new[] { 4, 5 }, CoreStaticData.hints_already_used);
        CoreSaveManager.SaveLevel(3, 300, 2);
        Assert.Equal(new[] { 0 }, CoreStaticData.hints_already_used);
    }

    /// <summary>
    /// Saved 19 makes 20 the furthest level, so a win on level 15 writes neither a message nor a
    /// notification key.
    /// </summary>
    [Fact]
    public void MilestoneMessagesOnlyOnTheFurthestLevel()
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"19\",\"stars\":\"0\",\"bonus\":[]}");
        Launch();
        CoreStaticData._chosen_level = 15;
        Script<CoreBoard>().Win(300, 1);
        Assert.False(PlayerPrefs.HasKey("msg"));
        Assert.False(PlayerPrefs.HasKey("notification"));
    }

    /// <summary>
    /// For level 1, Ben is left out because his level is 1, and Cy because he has no level 1 score.
    /// Di at 950 comes before Ana at 800, with the two placed 120 apart.
    /// </summary>
    [Fact]
    public void TheFooterListsFriendsPastTheLevelWithAScoreForIt_HighestFirst()
    {
        FB.friends.Add(new FBFriend { id = "21", name = "Ana", level = 5, history = JSON.Parse("{\"1\":[3,800]}") });
        FB.friends.Add(new FBFriend { id = "22", name = "Ben", level = 1, history = JSON.Parse("{\"1\":[3,999]}") });
        FB.friends.Add(new FBFriend { id = "23", name = "Cy", level = 5, history = JSON.Parse("{\"2\":[3,999]}") });
        FB.friends.Add(new FBFriend { id = "24", name = "Di", level = 9, history = JSON.Parse("{\"1\":[1,950]}") });
        PlayerPrefs.SetString("coresave", "{\"level\":\"1\",\"stars\":\"0\",\"bonus\":[]}");
        ToMap();
        Run("click settingsBtn", "wait 1", "click settingsFBBtn", "click settingsCloseBtn", "wait 1", "click 1", "wait 1.5");
        GameObject[] stats = Everything().Where(g => g.name == "friendStatPrefab(Clone)").ToArray();
        Assert.Equal(new[] { "Di", "Ana" }, stats.Select(g => g.GetComponentsInChildren<Text>()[0].text));
        Assert.Equal(new[] { 0f, 120f }, stats.Select(g => Position(g).x));
    }

    /// <summary>
    /// With the server gone, both sends are stored as unsent, at indices 1 and 2.
    /// </summary>
    [Fact]
    public void UnsentMessagesAreKeptAndRetriedOnceAtTheNextVisit()
    {
        ToMap();
        server.Dispose();
        Run("click msgBtn", "wait 1", "type InputMsg one", "click msgSendBtn", "type InputMsg two", "click msgSendBtn", "wait 0.5");
        Assert.Equal(new[] { "no", "no" }, Enumerable.Range(1, 2).Select(i => Saved("msg")[i]["sent"].Value));

        // After a round trip through a level, both are posted to the new server in either order,
        // hence the sort. The array keeps 3 entries, and a second return posts nothing more.
        using (GameServer back = new GameServer())
        {
            CoreConst.API_SERVER = back.Url;
            Run("click msgCloseBtn", "wait 1", "click 1", "wait 1.5", "click playBtn", "wait 1", "click pauseBtn", "wait 1", "click menuBtn", "wait 2");
            Assert.Equal(new[] { "player: one", "player: two" }, back.Received.OrderBy(m => m));
            Assert.Equal(3, Saved("msg").Count);
            Assert.Equal(new[] { "yes", "yes" }, Enumerable.Range(1, 2).Select(i => Saved("msg")[i]["sent"].Value));
            Run("click pauseBtn", "wait 1", "click menuBtn", "wait 2");
            Assert.Equal(2, back.Received.Length);
        }
    }

    /// <summary>
    /// Sending "/tuto" removes the tuto keys and posts nothing.
    /// </summary>
    [Fact]
    public void TutoResetsTheTutorialsAndSendsNothing()
    {
        PlayerPrefs.SetInt("tuto1", 1);
        PlayerPrefs.SetInt("tuto7", 1);
        ToMap();
        Run("click msgBtn", "wait 1", "type InputMsg /tuto", "click msgSendBtn", "wait 0.5");
        Assert.False(PlayerPrefs.HasKey("tuto1") || PlayerPrefs.HasKey("tuto7"));
        Assert.Empty(server.Received);
    }

    /// <summary>
    /// An index past the two words (5) is dropped on its own, giving 1/2. A list of three entries
    /// for two words counts nothing at all, giving 0/2.
    /// </summary>
    [Fact]
    public void SavedWordIndicesThatDoNotFitTheLevelAreIgnored()
    {
        PlayerPrefs.SetString("hiddenwords", "{\"1\":[0,5]}");
        Launch();
        DictionaryManager words = Script<DictionaryManager>();
        words.DictionarySet(new[] { "CAT", "DOG" }.ToList());
        words.DictionaryAppear();
        Assert.Equal("Hidden words 1/2", Find("Hidden").GetComponent<Text>().text);

        PlayerPrefs.SetString("hiddenwords", "{\"1\":[0,1,0]}");
        Run("click pauseBtn", "wait 1", "click menuBtn", "wait 3", "click 1", "wait 1.5", "click playBtn", "wait 1");
        words = Script<DictionaryManager>();
        words.DictionarySet(new[] { "CAT", "DOG" }.ToList());
        words.DictionaryAppear();
        Assert.Equal("Hidden words 0/2", Find("Hidden").GetComponent<Text>().text);
    }

    /// <summary>
    /// Saved 4 makes 5 current. Winning already-done level 1 clears both flags, opens no pre-play
    /// panel, and leaves the avatar over button 5.
    /// </summary>
    [Fact]
    public void AWinOnALevelAlreadyDoneBringsNoWalk()
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"4\",\"stars\":\"0\",\"bonus\":[]}");
        PlayerPrefs.SetString("corehistory", "{\"1\":[3,900,\"0\"]}");
        ToMap();
        Run("click 1", "wait 1.5", "click playBtn", "wait 1", "send canvas Win 800 3", "wait 3", "click continueBtn", "wait 1.5", "click pauseBtn", "wait 1", "click menuBtn", "wait 4");
        Assert.False(Active("prePlayContainer"));
        Assert.False(CoreStaticData.just_won || CoreStaticData.previousLevelWasAlreadyDone);
        Assert.InRange(Position(Find("PlayerPrefab(Clone)")).y - Position(LevelButton(5)).y, 50, 70);
    }

    /// <summary>
    /// Winning done level 4 brings no walk, but the second win, after continuing, does. Back on the
    /// map, the avatar first stands over 5, then walks to 6 and opens its pre-play panel.
    /// </summary>
    [Fact]
    public void ANewLevelWonAfterAContinuedReplayBringsTheWalk()
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"4\",\"stars\":\"0\",\"bonus\":[]}");
        PlayerPrefs.SetString("corehistory", "{\"4\":[3,900,\"0\"]}");
        ToMap();
        Run("click 4", "wait 1.5", "click playBtn", "wait 1", "send canvas Win 800 3", "wait 3", "click continueBtn", "wait 2");
        Run("send canvas Win 850 3", "wait 3", "click continueBtn", "wait 2", "click pauseBtn", "wait 1", "click menuBtn");
        Engine.Frame();
        Assert.InRange(Position(Find("PlayerPrefab(Clone)")).y - Position(LevelButton(5)).y, 50, 70);
        Wait(4);
        Assert.InRange(Position(Find("PlayerPrefab(Clone)")).y - Position(LevelButton(6)).y, 50, 70);
        Assert.True(Active("prePlayContainer"));
        Assert.Equal("Level 6", TextOf("LevelTitle"));
    }

    /// <summary>
    /// Winning level 30 keeps the level at 30 both in memory and in the save, and the pre-play
    /// panel reopens on level 30.
    /// </summary>
    [Fact]
    public void WinningTheLastLevelKeepsTheLevelAtTheTotal()
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"29\",\"stars\":\"0\",\"bonus\":[]}");
        Launch();
        Run("send canvas Win 900 3", "wait 3", "click continueBtn", "wait 1.5", "click pauseBtn", "wait 1", "click menuBtn", "wait 4");
        Assert.Equal(30, CoreStaticData._level);
        Assert.Equal(30, Saved("coresave")["level"].AsInt);
        Assert.Equal("Level 30", TextOf("LevelTitle"));
    }
}
