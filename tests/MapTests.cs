/*
 * Drives the running game through the map scene and checks what the player sees. It covers saved
 * progress drawn as button sprites and stars, the avatar standing above the current level and
 * walking after a win, scrolling with its limits, the pre-play panel, loading into the Board,
 * settings, Facebook links, messages and analytics. Each test seeds PlayerPrefs first, then
 * launches through GameTest and advances time with waits. Most asserted values therefore depend on
 * the order and length of those waits.
 */
using System.Linq;
using Facebook;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The map scene "CoreMenu": jobs 1 to 10, then the rules they rest on.</summary>
public class MapTests : GameTest
{
    /// <summary>
    /// The map's vertical scroll offset. A drag toward lower screen y lowers it, as ScrollMap and
    /// TapWhileDraggingIsIgnored expect.
    /// </summary>
    static float MapY => Position(Find("mapsContainer")).y;

    /// <summary>
    /// Friends' markers share this clone name, so the red channel of the third Image beneath a
    /// marker is what marks the player's own; a marker with fewer than three Images would throw
    /// here.
    /// </summary>
    static GameObject Avatar => Everything().First(g => g.name == "PlayerPrefab(Clone)" && g.GetComponentsInChildren<Image>()[2].color.r == 1);

    /// <summary>
    /// Takes the first Text under every object whose name starts with the prefix, in the
    /// depth-first order of Everything, so list rows come back in hierarchy order.
    /// </summary>
    static string[] Texts(string prefix) => Everything().Where(g => g.name.StartsWith(prefix)).Select(g => g.GetComponentsInChildren<Text>()[0].text).ToArray();

    /// <summary>
    /// A saved level n makes n + 1 the current level, as FirstLaunch shows with 3 giving 4; stars
    /// are written as "0" and a hint bonus of 2 is always included.
    /// </summary>
    static void Save(int level, string history = null)
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"" + level + "\",\"stars\":\"0\",\"bonus\":[[\"hint\",2]]}");
        // corehistory maps a level number to [stars, score, hints], which MapOnReturn and TapLevel
        // read back as stars and scores.
        if (history != null) PlayerPrefs.SetString("corehistory", history);
    }

    /// <summary>
    /// Starts the host directly instead of through Launch so the splash can be checked part-way.
    /// After 0.5 s the launch container shows a progress bar 100 to 250 wide, after 1.4 s it is 340
    /// to 375, and by 1.6 s the Board holds level 4. The nosound key turns sound off while music
    /// and notifications stay on by default.
    /// </summary>
    [Fact]
    public void FirstLaunch()
    {
        Save(3);
        PlayerPrefs.SetInt("nosound", 1);
        Host.Start(server);
        Wait(0.5f);
        Assert.Equal(4, CoreStaticData._level);
        Assert.Equal(2, CoreStaticData.Bonus["hint"]);
        Assert.False(CoreStaticData.hasSound);
        Assert.True(CoreStaticData.hasMusic && CoreStaticData.hasNotifications);
        Assert.True(Active("LaunchGameContainer"));
        Assert.Equal("level active", LevelButton(4).GetComponent<Image>().sprite.name);
        Assert.InRange(Find("progressBar").GetComponent<RectTransform>().sizeDelta.x, 100, 250);
        Wait(0.9f);
        Assert.InRange(Find("progressBar").GetComponent<RectTransform>().sizeDelta.x, 340, 375);
        Wait(0.2f);
        Assert.Equal("Board", Scene);
        Assert.Equal(4, CoreStaticData._chosen_level);
    }

    /// <summary>
    /// With levels 1 and 2 done at 3 and 2 stars, button 3 is the active one, and the 42 locked
    /// buttons are 3 * 15 less those three, none showing a number. The avatar stands 50 to 70 above
    /// button 3, has moved within 0.4 s, and shares its parent with the particle effect.
    /// </summary>
    [Fact]
    public void MapOnReturn()
    {
        Save(2, "{\"1\":[3,900,\"0\"],\"2\":[2,500,\"0\"]}");
        ToMap();
        Assert.Equal("CoreMenu", Scene);
        Assert.Equal(3, LevelButton(1).GetComponentsInChildren<Image>().Count(i => i.sprite.name == "small star full"));
        Assert.Equal(2, LevelButton(2).GetComponentsInChildren<Image>().Count(i => i.sprite.name == "small star full"));
        Assert.Equal("level done", LevelButton(2).GetComponent<Image>().sprite.name);
        Assert.Equal("level active", LevelButton(3).GetComponent<Image>().sprite.name);
        GameObject[] locked = Everything().Where(g => g.GetComponent<Image>()?.sprite?.name == "level locked").ToArray();
        Assert.Equal(3 * 15 - 3, locked.Length);
        Assert.All(locked, g => Assert.Null(g.GetComponentInChildren<Text>()));
        float y = Position(Avatar).y;
        Assert.Equal(Position(LevelButton(3)).x, Position(Avatar).x);
        Assert.InRange(y - Position(LevelButton(3)).y, 50, 70);
        Wait(0.4f);
        Assert.NotEqual(y, Position(Avatar).y);
        Assert.True(Find("particlePrefab(Clone)").activeInHierarchy);
        Assert.Same(Avatar.transform.parent, Find("particlePrefab(Clone)").transform.parent);
        Assert.NotNull(Find("cloudPrefab(Clone)"));
        Assert.Contains("play music", AudioSource.played);
    }

    /// <summary>
    /// The mouse is held from y 960 down to 560 and released at 500, 460 pixels in all. The map
    /// therefore moves 460 / 1.35 ≈ 340.7 down, then keeps gliding by more than 20 within a second.
    /// </summary>
    [Fact]
    public void ScrollMap()
    {
        Save(20);
        Launch();
        Run("click pauseBtn", "wait 1", "click menuBtn");
        // Set after the menu click but before the wait in which the map is built, so the map has
        // 150 levels to scroll through.
        CoreStaticData._totalLevel = 150;
        Wait(3);
        float y = MapY;
        for (int i = 0; i <= 10; i++)
        {
            Input.SetMouse(true, new Vector2(540, 960 - 40 * i));
            Engine.Frame();
        }
        Input.SetMouse(false, new Vector2(540, 500));
        Engine.Frame();
        float released = MapY;
        Assert.Equal(y - 460 / 1.35, released, 0.5);
        Wait(1);
        Assert.True(MapY < released - 20);

        // Nine drags of -3000 would reach -27000, but the offset stops at -(17100 + 2048 - 995.6)
        // ≈ -18152. At that point no block stands at 0 and one stands at 17100, and a drag of
        // 30000 brings the offset back to exactly 0 with level 1 present again.
        for (int i = 0; i < 9; i++) Run("drag -3000");
        Assert.Equal(-(1900 * 9 + 2048 - 800 / 0.5625f * 0.7f), MapY, 0);
        float[] blocks = Find("mapsContainer").GetComponentsInChildren<RectTransform>().Where(r => r.name == "MapPrefab(Clone)").Select(r => r.anchoredPosition.y).ToArray();
        Assert.DoesNotContain(0f, blocks);
        Assert.Contains(1900 * 9f, blocks);
        Run("drag 30000");
        Assert.Equal(0, MapY);
        Assert.NotNull(LevelButton(1));
    }

    /// <summary>
    /// Tapping done level 1 shows its title, three full big stars and its saved score of 1234.
    /// Asking for level 3 while level 2 is current opens nothing. Tapping the avatar opens level 2
    /// with a score of 0, since that level has no history.
    /// </summary>
    [Fact]
    public void TapLevel()
    {
        Save(1, "{\"1\":[3,1234,\"0\"]}");
        ToMap();
        Run("click 1", "wait 1.5");
        Assert.True(Active("prePlayContainer"));
        Assert.Equal("Level 1", TextOf("LevelTitle"));
        Assert.All(new[] { "prePlayStar1", "prePlayStar2", "prePlayStar3" }, s => Assert.Equal("big star full", Find(s).GetComponent<Image>().sprite.name));
        Assert.Equal("6x6", TextOf("prePlaySize"));
        Assert.Equal("1234", TextOf("prePlayScore"));
        Run("click closePrePlayBtn", "wait 1");
        Assert.False(Active("prePlayContainer"));

        Script<CoreMenuManager>().LoadLevelBtn(3);
        Wait(1.5f);
        Assert.False(Active("prePlayContainer"));

        Avatar.GetComponent<Button>().onClick.Invoke();
        Wait(1.5f);
        Assert.Equal("Level 2", TextOf("LevelTitle"));
        Assert.Equal("0", TextOf("prePlayScore"));
    }

    /// <summary>
    /// The loading screen is part-way through its fade 0.2 s after play, music has stopped by 0.5
    /// s, and the Board is loaded by 0.7 s. The level screen is logged twice: once at launch and
    /// once now.
    /// </summary>
    [Fact]
    public void Play()
    {
        ToMap();
        Run("click 1", "wait 1.5", "click playBtn", "wait 0.2");
        float alpha = Find("LoadingScreen").GetComponent<CanvasGroup>().alpha;
        Assert.True(Active("LoadingScreen"));
        Assert.InRange(alpha, 0.2f, 0.8f);
        Wait(0.3f);
        Assert.Contains("stop music", AudioSource.played);
        Wait(0.2f);
        Assert.Equal("Board", Scene);
        Assert.Equal(2, GoogleAnalyticsV4.logged.Count(l => l == "screen Level 001"));
    }

    /// <summary>
    /// On the first frame back from a win on level 1, the avatar still stands 50 above button 1.
    /// The pre-play panel is still shut after 1 s, then opens on level 2 once the walk ends by 3.5
    /// s, and just_won is cleared.
    /// </summary>
    [Fact]
    public void AfterWin()
    {
        Launch();
        Run("send canvas Win 500 3", "wait 3", "click continueBtn", "wait 1.5", "click pauseBtn", "wait 1", "click menuBtn");
        Engine.Frame();
        Assert.InRange(Vector2.Distance(Position(LevelButton(1)) + new Vector2(0, 50), Position(Avatar)), 0, 5);
        Wait(1);
        Assert.False(Active("prePlayContainer"));
        Wait(2.5f);
        Assert.Equal(Position(LevelButton(2)).x, Position(Avatar).x);
        Assert.InRange(Position(Avatar).y - Position(LevelButton(2)).y, 50, 70);
        Assert.True(Active("prePlayContainer"));
        Assert.Equal("Level 2", TextOf("LevelTitle"));
        Assert.False(CoreStaticData.just_won);

        // Returning again without a new win shows the avatar over level 2 from the first frame, so
        // the walk is not repeated.
        Run("click playBtn", "wait 1", "click pauseBtn", "wait 1", "click menuBtn");
        Engine.Frame();
        Assert.InRange(Position(Avatar).y - Position(LevelButton(2)).y, 50, 70);
    }

    [Fact]
    public void Settings()
    {
        ToMap();
        Run("click settingsBtn", "wait 1");
        Assert.True(Active("settingsContainer"));
        Assert.Equal("Connect", TextOf("settingsFBBtn"));
        Assert.Equal(0.6f, Find("settingsBG").GetComponent<Image>().color.a, 3);
        Run("click settingsCloseBtn", "wait 1");
        Assert.False(Active("settingsContainer"));
    }

    /// <summary>
    /// Ana is at level 2 with a score of 1450 on level 1. Once connected, her marker stands 50
    /// above button 2 and the level 1 pre-play lists her with that score. Disconnecting restores
    /// the default picture, and with FB.refuse set a connect attempt shows an error while the
    /// button keeps its Connect label.
    /// </summary>
    [Fact]
    public void Facebook()
    {
        FB.friends.Add(new FBFriend { id = "21", name = "Ana", level = 2, history = JSON.Parse("{\"1\":[3,1450]}") });
        Save(1);
        ToMap();
        Run("click settingsBtn", "wait 1", "click settingsFBBtn", "wait 0.5");
        Assert.Contains("Connected with Facebook!", Texts("topMessagePrefab"));
        Assert.Equal("Disconnect", TextOf("settingsFBBtn"));
        Assert.Equal("Invite", TextOf("FBConnectPrePlayBtn"));
        Assert.Equal("picture of 10", Avatar.GetComponentsInChildren<Image>()[1].sprite.name);
        // Single throws unless exactly one other marker exists, matching the one friend added.
        GameObject friend = Everything().Single(g => g.name == "PlayerPrefab(Clone)" && g != Avatar);
        Assert.Equal("picture of 21", friend.GetComponentsInChildren<Image>()[1].sprite.name);
        Assert.Equal(Position(LevelButton(2)) + new Vector2(0, 50), Position(friend));

        Run("click settingsCloseBtn", "wait 1", "click 1", "wait 1.5");
        Assert.Equal(new[] { "Ana" }, Texts("friendStatPrefab"));
        Assert.Equal("1450", Find("friendStatPrefab(Clone)").GetComponentsInChildren<Text>()[1].text);
        Run("click FBConnectPrePlayBtn");
        Assert.Single(FB.invites);

        Run("click closePrePlayBtn", "wait 1", "click settingsBtn", "wait 1", "click settingsFBBtn", "wait 0.5");
        Assert.Contains("Successfully disconnected", Texts("topMessagePrefab"));
        Assert.Equal("Connect", TextOf("settingsFBBtn"));
        Assert.Equal("default user", Avatar.GetComponentsInChildren<Image>()[1].sprite.name);

        FB.refuse = true;
        Run("click settingsFBBtn", "wait 0.5");
        Assert.Contains("Error connecting...", Texts("topMessagePrefab"));
        Assert.Equal("Connect", TextOf("settingsFBBtn"));
    }

    /// <summary>
    /// The unsent saved message is posted when the map is reached, and the held one is fetched, so
    /// both appear in the list. After a new send, the saved array holds all three, with the fetched
    /// one carrying mid 1.
    /// </summary>
    [Fact]
    public void Messages()
    {
        server.Hold("player", "New levels soon");
        PlayerPrefs.SetString("msg", "[{\"from\":\"user\",\"msg\":\"lost one\",\"sent\":\"no\"}]");
        ToMap();
        Assert.True(Active("notification"));
        Assert.Equal(new[] { "player: lost one" }, server.Received);
        Run("click msgBtn", "wait 1", "click msgSendBtn");
        Assert.False(Active("notification"));
        Assert.Equal(new[] { "lost one", "New levels soon" }, Texts("prefabMsg"));
        Run("type InputMsg hello there", "click msgSendBtn", "wait 0.5");
        Assert.Equal(new[] { "lost one", "New levels soon", "hello there" }, Texts("prefabMsg"));
        Assert.Equal(new[] { "player: lost one", "player: hello there" }, server.Received);
        JSONNode saved = JSON.Parse(PlayerPrefs.GetString("msg"));
        Assert.Equal(3, saved.Count);
        Assert.Equal("yes", saved[0]["sent"].Value);
        Assert.Equal(1, saved[1]["mid"].AsInt);
        Assert.Equal("yes", saved[2]["sent"].Value);

        // A message sent while a fetch that brings a new one is on its way.
        server.Hold("player", "Level pack out");
        // The text is typed before the fetch and sent after it. The saved array then ends with the
        // sent message at index 3 and the fetched one at 4, and only the sent one is marked yes.
        Run("type InputMsg one more");
        Script<CoreMessage>().Initiate();
        Wait(0.5f);
        Run("click msgSendBtn", "wait 0.5");
        saved = JSON.Parse(PlayerPrefs.GetString("msg"));
        Assert.Equal(new[] { "one more", "Level pack out" }, new[] { saved[3]["msg"].Value, saved[4]["msg"].Value });
        Assert.Equal("yes", saved[3]["sent"].Value);
        Assert.Equal("", saved[4]["sent"].Value);
        Run("click msgCloseBtn", "wait 1");
        Assert.False(Active("MsgContainer"));
    }

    /// <summary>
    /// Launch logs one Firebase login, one screen view and two ad requests. The pause click adds a
    /// board event before the map event sent by command, and Firebase gains one more entry.
    /// </summary>
    [Fact]
    public void Analytics()
    {
        Launch();
        Assert.Equal(new[] { "login" }, Firebase.Analytics.FirebaseAnalytics.logged);
        Assert.Equal(new[] { "screen Level 001" }, GoogleAnalyticsV4.logged);
        Assert.Equal(2, AdManager.requested.Count);
        Run("click pauseBtn", "wait 1", "click menuBtn", "wait 1", "send CoreMenuManager GA map open daily 3");
        Assert.Equal(2, Firebase.Analytics.FirebaseAnalytics.logged.Count);
        Assert.Equal(new[] { "screen Level 001", "event board / Pause / Show / 0", "event map / open / daily / 3" }, GoogleAnalyticsV4.logged);
    }

    /// <summary>
    /// Saved 15 makes 16 current, and 16 is child 0 of a block under the avatar's parent, so the
    /// avatar stands in that block rather than at the end of the previous one.
    /// </summary>
    [Fact]
    public void FirstLevelOfABlockStandsInThatBlock()
    {
        Save(15);
        ToMap();
        GameObject first = Avatar.transform.parent.Cast<Transform>().First(t => t.name == "LevelBtnsPrefab(Clone)").GetChild(0).gameObject;
        Assert.Equal("16", first.GetComponentInChildren<Text>().text);
        Assert.Equal(Position(first).x, Position(Avatar).x);
        Assert.InRange(Position(Avatar).y - Position(first).y, 50, 70);
    }

    /// <summary>
    /// Winning level 15 walks the avatar onto level 16 in the next block: the avatar is reparented
    /// to that block's container, and the pre-play panel opens on level 16.
    /// </summary>
    [Fact]
    public void AWinOnTheLastLevelOfABlockWalksIntoTheNextBlock()
    {
        Save(14);
        Launch();
        Run("send canvas Win 500 3", "wait 3", "click continueBtn", "wait 1.5", "click pauseBtn", "wait 1", "click menuBtn", "wait 4");
        GameObject first = LevelButton(16);
        Assert.Same(first.transform.parent.parent, Avatar.transform.parent);
        Assert.Equal(Position(first).x, Position(Avatar).x);
        Assert.InRange(Position(Avatar).y - Position(first).y, 50, 70);
        Assert.Equal("Level 16", TextOf("LevelTitle"));
    }

    /// <summary>
    /// A touch moved from 1000 to 900 scrolls the map by -100 / 1.35 ≈ -74.1. A level tap during
    /// that drag, followed by the release, opens no pre-play panel.
    /// </summary>
    [Fact]
    public void TapWhileDraggingIsIgnored()
    {
        ToMap();
        Input.touches = new[] { new Touch { position = new Vector2(540, 1000), phase = TouchPhase.Began } };
        Engine.Frame();
        Input.touches = new[] { new Touch { position = new Vector2(540, 900), phase = TouchPhase.Moved } };
        Engine.Frame();
        Assert.Equal(-100 / 1.35, MapY, 0.5);
        Script<CoreMenuManager>().LoadLevelBtn(1);
        Input.Release();
        Wait(1.5f);
        Assert.False(Active("prePlayContainer"));
    }
}
