/*
 * Plays the level scene through the GameTest harness and checks what the game's scripts leave
 * behind. Each test first sets what the scene reads when it starts (PlayerPrefs save data through
 * Save, or fake Facebook friends), then calls Launch or ToMap. It then drives the game with Run
 * commands (send a message, click, type, wait) or with Wait, Engine.Frame and direct calls on
 * scripts. Assertions read back UI texts and sprites, PlayerPrefs, static CoreStaticData fields
 * and the call logs kept by GoogleAnalyticsV4, AudioSource and FB.
 */
using System.Collections.Generic;
using System.Linq;
using Facebook;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The level scene "Board": jobs 11 to 21.</summary>
public class BoardTests : GameTest
{
    /// <summary>
    /// An expression-bodied property, so Script is called again at each use rather than cached.
    /// </summary>
    static CoreBoard Board => Script<CoreBoard>();

    /// <summary>
    /// Counts only objects active in the hierarchy, so pooled or hidden objects of the same name
    /// are left out (compare the Everything count in Particles). Names must match exactly, so
    /// clones are counted under their "(Clone)" name.
    /// </summary>
    static int Count(string name) => Everything().Count(g => g.name == name && g.activeInHierarchy);

    /// <summary>
    /// The tests treat "level" as the count of levels completed: Save(2, …) leads to level 3 being
    /// played (LevelStart), and Save(14, …) to level 15 (Win). Every save starts with 0 stars and 2
    /// hints.
    /// </summary>
    static void Save(int level, string history)
    {
        PlayerPrefs.SetString("coresave", "{\"level\":\"" + level + "\",\"stars\":\"0\",\"bonus\":[[\"hint\",2]]}");
        PlayerPrefs.SetString("corehistory", history);
    }

    [Fact]
    public void LevelStart()
    {
        // History maps a level number to [stars, score, "0"]. Here level 3 was done with 2 stars
        // and 700 points, which is why starsOfThisLevel is 2 and winPreviousScore reads 700.
        Save(2, "{\"3\":[2,700,\"0\"]}");
        Launch();
        Assert.Equal(new[] { "screen Level 003" }, GoogleAnalyticsV4.logged);
        Assert.Equal(2, CoreStaticData.starsOfThisLevel);
        Assert.True(Board.levelAlreadyDone);
        Assert.Equal(36, Board.LoadLevel()["tg"][0][1].AsInt);
        // A replay won with only 100 points still shows the earlier 700 as the previous score.
        Run("send canvas Win 100 1", "wait 1.5");
        Assert.Equal("700", TextOf("winPreviousScore"));
    }

    [Fact]
    public void Win()
    {
        // Winning level 15 stores [2,1000,"0"] under "15" in the history, saves level 15 with 2
        // stars, and moves _level on to 16. It also leaves a message and a notification flag for
        // the first 15 levels.
        Save(14, "{}");
        Launch();
        Run("send canvas Win 1000 2");
        Assert.Contains("Well done for completing the first 15 levels!", PlayerPrefs.GetString("msg"));
        Assert.Equal(1, PlayerPrefs.GetInt("notification"));
        Assert.Equal("[2,1000,\"0\"]", JSON.Parse(PlayerPrefs.GetString("corehistory"))["15"].ToString());
        JSONNode save = JSON.Parse(PlayerPrefs.GetString("coresave"));
        Assert.Equal(15, save["level"].AsInt);
        Assert.Equal(2, save["stars"].AsInt);
        Assert.Equal(16, CoreStaticData._level);
        // The win panel comes up late: it is hidden right after the win and shown by 1.7 s.
        Assert.False(Active("winContainer"));
        Wait(1.7f);
        Assert.True(Active("winContainer"));
        Assert.Equal("Level 15", TextOf("winTitle"));
        // The score counts up. Partway through it lies strictly between 0 and 1000, and it reaches
        // the full 1000 after 2.5 s more.
        Assert.InRange(int.Parse(TextOf("winScore")), 1, 999);
        Wait(2.5f);
        Assert.Equal("1000", TextOf("winScore"));
        // Two stars won give two big shiny stars, and winStar1 gets a particle burst as a child.
        Assert.Equal(2, Count("bigShinyStar(Clone)"));
        Assert.Contains(Find("winStar1").transform.Cast<Transform>(), t => t.name == "particlePrefab(Clone)");

        // While the win panel is up, a bubble request leaves the bubbles hidden.
        Run("send BubbleManager MakeBubble \"Well done\" true");
        Assert.False(Active("bubbles"));
    }

    [Fact]
    public void Continue()
    {
        Launch();
        // With no save, level 1 is played. Continuing after the win chooses level 2, sets just_won
        // and logs the level 2 screen.
        Run("send canvas Win 500 3", "wait 3", "click continueBtn", "wait 1");
        Assert.Equal(2, CoreStaticData._chosen_level);
        Assert.True(CoreStaticData.just_won);
        Assert.Equal("screen Level 002", GoogleAnalyticsV4.logged.Last());
        Assert.False(Active("winContainer"));
    }

    [Fact]
    public void Pause()
    {
        Launch();
        Run("click pauseBtn", "wait 1");
        Assert.True(Board.gamePaused);
        Assert.Equal("Level 1", TextOf("pauseTitle"));
        Assert.Equal("sound on", Find("soundBtn").GetComponent<Image>().sprite.name);
        // Each click flips a setting. Turning sound or music off sets the nosound or nomusic key
        // and swaps the button sprite, and turning it back on removes the key.
        Run("click soundBtn", "click musicBtn");
        Assert.Equal("sound off", Find("soundBtn").GetComponent<Image>().sprite.name);
        Assert.Equal("music off", Find("musicBtn").GetComponent<Image>().sprite.name);
        Assert.True(PlayerPrefs.HasKey("nosound") && PlayerPrefs.HasKey("nomusic"));
        Run("click soundBtn", "click musicBtn");
        Assert.False(PlayerPrefs.HasKey("nosound") || PlayerPrefs.HasKey("nomusic"));
        // Turning music back on plays it, and the next click stops it again.
        Assert.Equal("play music", AudioSource.played.Last(p => p.Contains("music")));
        Run("click musicBtn");
        Assert.Equal("stop music", AudioSource.played.Last(p => p.Contains("music")));
        Run("click resumeBtn", "wait 1");
        Assert.False(Active("pauseContainer"));
        Assert.False(Board.gamePaused);
        Run("click pauseBtn", "wait 1", "click menuBtn");
        Assert.Equal("CoreMenu", Scene);
    }

    [Fact]
    public void Dialog()
    {
        Launch();
        // The second dialog waits behind the first: after the close it stays on "first" for 0.5 s
        // and shows "second" by 1 s.
        Run("send canvas ShowDialog first character", "send canvas ShowDialog second character", "wait 1");
        Assert.Equal("first", TextOf("dialogText"));
        Run("click dialogCloseBtn", "wait 0.5");
        Assert.Equal("first", TextOf("dialogText"));
        Wait(0.5f);
        Assert.Equal("second", TextOf("dialogText"));
        Assert.True(Active("dialogContainer"));
        // Closing the last queued dialog hides the whole container.
        Run("wait 0.5", "click dialogCloseBtn", "wait 1");
        Assert.False(Active("dialogContainer"));
    }

    [Fact]
    public void BoardFacebookButton()
    {
        // Ana's history has level 1 done with 3 stars and 1450 points. After connecting, her row
        // shows that score for the level just won.
        FB.friends.Add(new FBFriend { id = "21", name = "Ana", level = 5, history = JSON.Parse("{\"1\":[3,1450]}") });
        Launch();
        Run("send canvas Win 500 3", "wait 1.5");
        Assert.Equal("Connect", TextOf("FBConnectPrePlayBtn"));
        Run("click FBConnectPrePlayBtn", "wait 0.5");
        Assert.Equal("Connected with Facebook!", TextOf("topMessagePrefab(Clone)"));
        Assert.Equal("Invite", TextOf("FBConnectPrePlayBtn"));
        // Connecting turns the button into an invite button; the next click records exactly one
        // invite.
        Assert.Equal(new[] { "Ana", "1450" }, Find("friendStatPrefab(Clone)").GetComponentsInChildren<Text>().Select(t => t.text));
        Run("click FBConnectPrePlayBtn");
        Assert.Single(FB.invites);
    }

    [Fact]
    public void HiddenWords()
    {
        Launch();
        DictionaryManager words = Script<DictionaryManager>();
        Run("send DictionaryManager DictionarySet CAT,DOG,EMU");
        // Every word starts hidden as "???".
        Assert.Equal(new[] { "???", "???", "???" }, Everything().Where(g => g.name == "word").Select(g => g.GetComponent<Text>().text));
        // The first search for a listed word gives [true, false], and a repeat gives [false,
        // true]. An unlisted word gives [false, false].
        Assert.Equal(new[] { true, false }, words.WordSearch("DOG"));
        Assert.Equal(new[] { false, true }, words.WordSearch("DOG"));
        Assert.Equal(new[] { false, false }, words.WordSearch("COW"));
        // The found word stays at its list index (DOG is child 1), shows its letters and gets the
        // "valid" sprite at full alpha.
        GameObject dog = Find("WordList").transform.GetChild(1).gameObject;
        Assert.Equal("DOG", dog.GetComponentInChildren<Text>().text);
        Assert.Equal("valid", dog.GetComponentInChildren<Image>().sprite.name);
        Assert.Equal(1, dog.GetComponent<CanvasGroup>().alpha);
        Run("send DictionaryManager DictionaryAppear");
        Assert.Equal("Hidden words 1/3", Find("Hidden").GetComponent<Text>().text);

        // Moving MoveTrack down by 100 moves WordList to y -30 after one frame, checked to 3
        // decimal places.
        Find("MoveTrack").GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -100);
        Engine.Frame();
        Assert.Equal(-30, Position(Find("WordList")).y, 3);

        Run("send DictionaryManager SaveDictionary");
        // Found words are saved per level as lists of word indices: {"1":[1]} is level 1 with word
        // 1 (DOG) found.
        Assert.Equal("{\"1\":[1]}", PlayerPrefs.GetString("hiddenwords"));
        // Leaving to the menu and playing level 1 again restores the found DOG from the saved
        // indices.
        Run("click pauseBtn", "wait 1", "click menuBtn", "wait 3", "click 1", "wait 1.5", "click playBtn", "wait 1", "send DictionaryManager DictionarySet CAT,DOG,EMU", "send DictionaryManager DictionaryAppear");
        Assert.Equal("Hidden words 1/3", Find("Hidden").GetComponent<Text>().text);
        Assert.Equal("DOG", Find("WordList").transform.GetChild(1).GetComponentInChildren<Text>().text);

        // The same list set again for another level.
        CoreStaticData._chosen_level = 2;
        // Progress is kept per level, so level 2 starts at 0/2 even though DOG was found on level
        // 1.
        Run("send DictionaryManager DictionarySet DOG,FOX", "send DictionaryManager DictionaryAppear");
        Assert.Equal("Hidden words 0/2", Find("Hidden").GetComponent<Text>().text);
        Assert.Equal(new[] { "???", "???" }, Everything().Where(g => g.name == "word").Select(g => g.GetComponent<Text>().text));
        Assert.Equal(new[] { true, false }, Script<DictionaryManager>().WordSearch("DOG"));
    }

    [Fact]
    public void Bubbles()
    {
        Launch();
        BubbleManager bubble = Script<BubbleManager>();
        Run("send BubbleManager MakeBubble \"Find the words\" true", "wait 1");
        Assert.True(Active("bubbles"));
        Assert.Equal("Find the words", TextOf("text"));
        // Showing the bubble plays its one-shot sound, and the touch prompt appears 0.5 s later.
        Assert.Contains("one shot bubble", AudioSource.played);
        Wait(0.5f);
        Assert.Equal("TOUCH TO CONTINUE", Find("touch").GetComponent<Text>().text);
        bubble.ChangeText("Well found", 0, false);
        Wait(0.5f);
        Assert.Equal("Well found", TextOf("text"));
        bubble.TouchTextOff();
        // TouchTextOff clears the prompt at once, without waiting for a frame.
        Assert.Equal("", Find("touch").GetComponent<Text>().text);

        bubble.GetBubblesPosition2();
        float bottom = Find("canvas").GetComponent<RectTransform>().rect.height * 0.1f;
        // GetBubblesPosition2 stacks the children at 0, 40, 80 and 150 above a base of a tenth of
        // the canvas height. On a canvas 800 high that gives 80, 120, 160 and 230.
        // GetBubblesPosition1 puts them all back at zero.
        Assert.Equal(new[] { 0f, 40, 80, 150 }.Select(y => y + bottom), bubble.transform.Cast<Transform>().Select(t => Position(t.gameObject).y));
        bubble.GetBubblesPosition1();
        Assert.All(bubble.transform.Cast<Transform>(), t => Assert.Equal(Vector2.zero, Position(t.gameObject)));

        bubble.HideBubble();
        Wait(0.5f);
        Assert.False(Active("bubbles"));
        // Hiding takes 0.5 s and also clears AnimFoundDialog.
        Assert.False(bubble.AnimFoundDialog);

        // A bubble hidden with its prompt blinking, and the next one asking for the prompt again.
        bubble.MakeBubble("Find more", true);
        Wait(1.5f);
        bubble.HideBubble();
        Wait(0.5f);
        bubble.MakeBubble("Again", false);
        bubble.TouchTextOff();
        bubble.ChangeText("Changed", 0, true);
        Wait(1.2f);
        // ChangeText with true brings the prompt back within 1.2 s, even after TouchTextOff and a
        // previous bubble hidden while its prompt was blinking.
        Assert.Equal("TOUCH TO CONTINUE", Find("touch").GetComponent<Text>().text);
        // A bubble made while the last one waits to hide stays.
        bubble.HideBubble(1);
        Wait(0.5f);
        bubble.MakeBubble("Third", false);
        Wait(1.5f);
        Assert.True(Active("bubbles"));
    }

    [Fact]
    public void Particles()
    {
        Launch();
        ParticleUI burst = Object.Instantiate(Board.particlePrefab, Board.transform).GetComponent<ParticleUI>();
        Board.StartCoroutine(burst.BurstEmitter(2, 5, 0.5f));
        burst.StarsBurstEmitter(3, 4);
        // The two bursts together put 9 particles up at once, and all are gone within 3.5 s.
        Assert.Equal(9, Count("particle(Clone)"));
        Wait(3.5f);
        Assert.Equal(0, Count("particle(Clone)"));

        ParticleEmitterCustom custom = Script<ParticleEmitterCustom>();
        // PrepareBurstEmitter returns the emitter itself, so the call can be chained. The 5
        // prepared particles plus the star burst of 3 make 8 active.
        custom.PrepareBurstEmitter(5).ActivatePreparedParticles(0);
        custom.StarsBurstEmitter(1, 3);
        Assert.Equal(8, Count("particle(Clone)"));
        Wait(1.1f);
        Assert.Equal(0, Count("particle(Clone)"));
        // Burst particles are deactivated rather than destroyed: 5 remain in the scene, and
        // ActivatePreparedParticles shows the same 5 again.
        Assert.Equal(5, Everything().Count(g => g.name == "particle(Clone)"));
        custom.ActivatePreparedParticles(1);
        Assert.Equal(5, Count("particle(Clone)"));

        // Stopped and started again while its particles move, the constant emitter starts each one
        // again only when its lifetime is over: at most twice in two seconds.
        ParticleUI constant = Object.Instantiate(Board.particlePrefab, Board.transform).GetComponent<ParticleUI>();
        constant.PrepareConstantEmitter(10, 1);
        Board.StartCoroutine(constant.ConstantEmitter(30, 1));
        Wait(0.5f);
        constant.isActive = false;
        Engine.Frame();
        Board.StartCoroutine(constant.ConstantEmitter(30, 1));
        Wait(1);
        Dictionary<Transform, float> travelled = new Dictionary<Transform, float>();
        int starts = 0;
        for (int i = 0; i < 60; i++)
        {
            Engine.Frame();
            foreach (Transform particle in constant.transform)
            {
                float x = particle.GetChild(0).GetComponent<RectTransform>().anchoredPosition.x;
                // A particle whose child moves left of its last x is counted as started again. The
                // first frame a particle is seen only records its x.
                if (travelled.TryGetValue(particle, out float before) && x < before) starts++;
                travelled[particle] = x;
            }
        }
        Assert.InRange(starts, 1, 20);

        Run("click pauseBtn", "wait 1", "click menuBtn", "wait 3");
        // Back on the menu, the first particlePrefab clone found holds 60 particles, of which 40
        // to 60 are active.
        Assert.Equal(60, Find("particlePrefab(Clone)").transform.childCount);
        Assert.InRange(Count("particle(Clone)"), 40, 60);
    }

    [Fact]
    public void Effects()
    {
        Launch();
        Run("send canvas Win 500 1", "wait 2.2");
        RectTransform shine = Find("bigShinyStar(Clone)").GetComponent<ShinyStar>().shine;
        // The shine on a big star starts at y 0 and moves within -130 to 129 over the next 2 s.
        Assert.Equal(0, shine.anchoredPosition.y);
        Wait(2);
        Assert.InRange(shine.anchoredPosition.y, -130, 129);

        Run("send rays Spin", "wait 1");
        // Spin turns the rays by about 9 to 12 degrees in one second.
        Assert.InRange(Find("rays").transform.localEulerAngles.z, 9, 12);

        SpinShineWheel wheel = Script<SpinShineWheel>();
        float lowest = 1;
        System.Collections.Generic.HashSet<float> angles = new System.Collections.Generic.HashSet<float>();
        for (int i = 0; i < 60; i++)
        {
            Engine.Frame();
            // Over 60 frames the wheel's vertical scale dips to between 0.8 and 0.85, and its
            // shine takes 8 to 10 different angles.
            lowest = Mathf.Min(lowest, wheel.transform.localScale.y);
            angles.Add(wheel.rectShine.localEulerAngles.z);
        }
        Assert.InRange(lowest, 0.8f, 0.85f);
        Assert.InRange(angles.Count, 8, 10);
        // Stopping the wheel resets its scale to 1 and hides the shine within 0.1 s.
        wheel.isActive = false;
        Wait(0.1f);
        Assert.Equal(1, wheel.transform.localScale.y);
        Assert.False(wheel.rectShine.gameObject.activeSelf);
    }

    [Fact]
    public void BonusCounts()
    {
        Save(0, "{}");
        ToMap();
        Run("click msgBtn", "wait 1", "type InputMsg /hints", "click msgSendBtn");
        // The save gives 2 hints, and the "/hints" message adds 10, so 12 are held and saved.
        Assert.Equal(12, CoreStaticData.Bonus["hint"]);
        Assert.Equal("[[\"hint\",12]]", JSON.Parse(PlayerPrefs.GetString("coresave"))["bonus"].ToString());
        // The message shows as exactly one item, either a loop message or a user message.
        Assert.Equal(1, Count("prefabMsgLoop(Clone)") + Count("prefabMsgUser(Clone)"));
        // Taking away 20 from 12 stops at 0 rather than going to -8, and the save holds 0.
        CoreSaveManager.AddRemoveBonus("hint", -20);
        Assert.Equal(0, CoreStaticData.Bonus["hint"]);
        Assert.Equal("[[\"hint\",0]]", JSON.Parse(PlayerPrefs.GetString("coresave"))["bonus"].ToString());
    }
}
