// The start's two scenes, "CoreMenu" and "Board", built in code as the Unity scenes would hold them:
// an object for every inspector field the scripts use, named after the field, the prefabs with the
// children the scripts index into, blank placeholder sprites, plain curves, and the buttons a player
// presses wired to their handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Each builder makes fresh objects whenever its scene loads. The sprites dictionary outlives the
/// scenes, so a sprite name keeps meaning the same Sprite object.
/// </summary>
public static class Scenes
{
    /// <summary>The placeholder sprites by name; `send` takes a sprite argument by its name.</summary>
    public static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    /// <summary>
    /// This is the canvas height for an 800-unit width at the screen's aspect ratio. At 1080 by
    /// 1920 it is about 1422.2, and full-screen panels and shades use it.
    /// </summary>
    static float ScreenHeight => 800f * Screen.height / Screen.width;

    public static void Register()
    {
        // The builders themselves are stored, not built scenes, so every load runs the builder
        // again.
        SceneManager.scenes["CoreMenu"] = BuildCoreMenu;
        SceneManager.scenes["Board"] = BuildBoard;
    }

    static void BuildCoreMenu()
    {
        GameObject canvas = Canvas("menuCanvas");
        // Managers sit on root objects with no parent, while the UI goes under the canvas.
        CoreMenuManager menu = Obj("CoreMenuManager", null).AddComponent<CoreMenuManager>();
        CoreMessage messages = Obj("CoreMessage", null).AddComponent<CoreMessage>();

        // Both containers are anchored half a canvas down, about -711 at 1080 by 1920, and have
        // zero height.
        menu.mapsContainer = Obj("mapsContainer", canvas, 0, -ScreenHeight / 2, 800, 0);
        menu.overlayContainer = Obj("overlayContainer", canvas, 0, -ScreenHeight / 2, 800, 0);
        menu.menuCanvas = canvas;
        menu.level_done_sprite = Sprite("level done");
        menu.level_locked_sprite = Sprite("level locked");
        menu.level_active_sprite = Sprite("level active");
        menu.bigStarFull = Sprite("big star full");
        menu.bigStarEmpty = Sprite("big star empty");
        menu.smallStarEmpty = Sprite("small star empty");
        menu.defaultUserSprite = Sprite("default user");
        // The numbers are time,value pairs. MoveWithBounce is 0 at time 0, overshoots to 1.1 at
        // 0.7 and settles at 1 at time 1. LeaveWithBounce first dips to -0.1.
        menu.MoveWithBounce = Curve(0, 0, 0.7f, 1.1f, 1, 1);
        menu.LeaveWithBounce = Curve(0, 0, 0.3f, -0.1f, 1, 1);
        menu.SmoothStartAndEnd = Curve(0, 0, 0.2f, 0.1f, 0.8f, 0.9f, 1, 1);
        menu.SmashMove = Curve(0, 0, 1, 1);
        menu.BouncePlayerAC = Curve(0, 0, 0.5f, 1, 1, 0);

        menu.MapPrefab = Prefab("MapPrefab");
        Img(menu.MapPrefab, "map");
        menu.LevelBtnsPrefab = Prefab("LevelBtnsPrefab");
        // Fifteen level buttons alternate between x -150 and x 150 and climb 120 units each.
        // Level1 is at (-150, 100), Level2 at (150, 220) and Level15 at (-150, 1780).
        for (int i = 0; i < 15; i++)
        {
            // An empty label still adds an empty Text child, so these buttons are found by their
            // names Level1 to Level15.
            GameObject level = Btn("Level" + (i + 1), menu.LevelBtnsPrefab, null, "");
            level.GetComponent<RectTransform>().anchoredPosition = new Vector2(i % 2 == 0 ? -150 : 150, 100 + 120 * i);
        }
        menu.PlayerPrefab = Prefab("PlayerPrefab");
        Img(menu.PlayerPrefab, "avatar frame");
        // The picture child gets an Image with no sprite, and ring is stacked above it.
        Img(Obj("picture", menu.PlayerPrefab), null);
        Img(Obj("ring", menu.PlayerPrefab), "avatar ring");
        menu.starLevelPrefab = Prefab("starLevelPrefab");
        Img(menu.starLevelPrefab, "small star full");
        menu.cloudPrefab = Prefab("cloudPrefab");
        Img(menu.cloudPrefab, "cloud");
        menu.cloudPrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(800, 300);
        menu.particlePrefab = ParticlePrefab();
        menu.topMessagePrefab = TopMessagePrefab();
        menu.friendStatPrefab = FriendStatPrefab();
        menu.googleAnalyticsPrefab = AnalyticsPrefab();

        menu.LaunchGameContainer = Obj("LaunchGameContainer", canvas, 0, 0, 800, ScreenHeight);
        Img(menu.LaunchGameContainer, "launch");
        menu.progressBar = Obj("progressBar", menu.LaunchGameContainer, 0, -300, 25, 30);
        Img(menu.progressBar, "progress");

        // settingsBtn and msgBtn have no label, so click reaches them only by name.
        Btn("settingsBtn", canvas, menu.OpenSettings, null);
        GameObject msgBtn = Btn("msgBtn", canvas, messages.OpenMessage, null);
        // The notification object is a child of msgBtn, so it appears and disappears with that
        // button.
        messages.notification = Obj("notification", msgBtn);
        Img(messages.notification, "notification");

        menu.prePlayContainer = Obj("prePlayContainer", canvas);
        menu.prePlayBG = Background("prePlayBG", menu.prePlayContainer);
        menu.prePlayBody = Obj("prePlayBody", menu.prePlayContainer, 0, 140, 600, 700);
        menu.LevelTitle = Txt("LevelTitle", menu.prePlayBody, "");
        // prePlayStar1 to prePlayStar3 start with the empty big star. The array holds their Image
        // components, not the objects.
        menu.prePlayStars = Enumerable.Range(1, 3).Select(i => Img(Obj("prePlayStar" + i, menu.prePlayBody), "big star empty")).ToArray();
        menu.prePlayTargetContainer = Obj("prePlayTargetContainer", menu.prePlayBody);
        Txt("sizeLabel", menu.prePlayTargetContainer, "");
        menu.prePlaySize = Txt("prePlaySize", menu.prePlayTargetContainer, "");
        menu.prePlayScore = Txt("prePlayScore", menu.prePlayBody, "");
        // playBtn carries the label Play, so click Play and click playBtn find the same button.
        menu.playBtn = Btn("playBtn", menu.prePlayBody, menu.StartLevel, "Play");
        Btn("closePrePlayBtn", menu.prePlayBody, menu.ClosePreLevel, "Close");
        menu.prePlayFooter = Obj("prePlayFooter", menu.prePlayContainer, 0, -330, 800, 200);
        menu.podiumFooter = Obj("podiumFooter", menu.prePlayFooter);
        menu.FBConnectPrePlayBtn = Btn("FBConnectPrePlayBtn", menu.prePlayFooter, menu.FBBtnPreLevel, "Connect");

        menu.dialogContainer = Obj("dialogContainer", canvas);
        menu.dialogBG = Background("dialogBG", menu.dialogContainer);
        menu.dialogBody = Obj("dialogBody", menu.dialogContainer, 0, 0, 600, 300);
        menu.dialogCharacter = Obj("dialogCharacter", menu.dialogBody);
        Img(menu.dialogCharacter, "character");
        menu.dialogText = Txt("dialogText", menu.dialogBody, "");
        Btn("dialogCloseBtn", menu.dialogBody, menu.CloseDialog, "OK");

        menu.settingsContainer = Obj("settingsContainer", canvas);
        menu.settingsBG = Background("settingsBG", menu.settingsContainer);
        menu.settingsBody = Obj("settingsBody", menu.settingsContainer, 0, 0, 600, 600);
        menu.settingsFBBtn = Btn("settingsFBBtn", menu.settingsBody, menu.FBBtnSettings, "Connect");
        Btn("settingsCloseBtn", menu.settingsBody, menu.CloseSettings, "Close");

        messages.menu = menu;
        // MsgContainer starts inactive. Its subtree stays out of the snapshot, and click and type
        // cannot find anything in it until it is activated.
        messages.MsgContainer = Obj("MsgContainer", canvas, active: false);
        messages.MsgBg = Background("MsgBg", messages.MsgContainer);
        messages.MsgBody = Obj("MsgBody", messages.MsgContainer, 0, 0, 760, ScreenHeight - 310);
        messages.ListOfMsg = Obj("ListOfMsg", messages.MsgBody, 0, 0, 700, 0);
        messages.InputMsg = Obj("InputMsg", messages.MsgBody).AddComponent<InputField>();
        Btn("msgSendBtn", messages.MsgBody, messages.SendMsg, "Send");
        Btn("msgCloseBtn", messages.MsgBody, messages.CloseMsg, "Close");
        messages.prefabMsgUser = Prefab("prefabMsgUser");
        Img(messages.prefabMsgUser, "bubble user");
        Txt("text", messages.prefabMsgUser, "");
        messages.prefabMsgLoop = Prefab("prefabMsgLoop");
        Img(messages.prefabMsgLoop, "bubble game");
        Txt("text", messages.prefabMsgLoop, "");
        menu.msgManager = messages;

        // LoadingScreen starts inactive, with a CanvasGroup beside its image.
        menu.LoadingScreen = Obj("LoadingScreen", canvas, 0, 0, 800, ScreenHeight, false);
        menu.LoadingScreen.AddComponent<CanvasGroup>();
        Img(menu.LoadingScreen, "loading");

        CoreMainSettings settings = Obj("CoreMainSettings", null).AddComponent<CoreMainSettings>();
        string levels = Path.Combine(AppContext.BaseDirectory, "Levels");
        // Files are ordered by the number in their name, so 10.json follows 9.json rather than
        // 1.json. CoreMainSettings maps array index i to file i+1. A name that is not a number
        // makes int.Parse throw.
        settings.levelFiles = Directory.GetFiles(levels, "*.json")
            .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
            .Select(f => new TextAsset(File.ReadAllText(f))).ToArray();
        menu.mainSettings = settings;

        // The AudioSource is added before CoreMusicManager, because the manager's Awake reads that
        // AudioSource and its volume.
        AudioSource music = Obj("CoreMusicManager", null).AddComponent<AudioSource>();
        music.clip = new AudioClip("music");
        music.loop = true;
        music.gameObject.AddComponent<CoreMusicManager>();
        CoreSoundManager sounds = Obj("CoreSoundManager", null).AddComponent<CoreSoundManager>();
        sounds.gameObject.AddComponent<AudioSource>();
        // The three clips are stored in this order: open, close, start.
        sounds.sounds = new[] { new AudioClip("open"), new AudioClip("close"), new AudioClip("start") };
        // CoreFBManager and AdManager get their own root objects.
        Obj("CoreFBManager", null).AddComponent<CoreFBManager>();
        Obj("AdManager", null).AddComponent<AdManager>();
    }

    static void BuildBoard()
    {
        GameObject canvas = Canvas("canvas");
        // CoreBoard and CorePauseMenu sit on the canvas object itself, not on children.
        CoreBoard board = canvas.AddComponent<CoreBoard>();
        CorePauseMenu pause = canvas.AddComponent<CorePauseMenu>();
        GameManager gm = Obj("GameManager", null).AddComponent<GameManager>();
        gm.effects = gm.gameObject.AddComponent<AudioSource>();
        board.gm = gm;
        board.MoveWithBounce = Curve(0, 0, 0.7f, 1.1f, 1, 1);
        board.LeaveWithBounce = Curve(0, 0, 0.3f, -0.1f, 1, 1);
        board.PopBounce = Curve(0, 0, 0.7f, 1.1f, 1, 1);
        board.StarWinSmash = Curve(0, 0, 1, 1);
        board.particlePrefab = ParticlePrefab();
        board.topMessagePrefab = TopMessagePrefab();
        board.friendStatPrefab = FriendStatPrefab();
        board.googleAnalyticsPrefab = AnalyticsPrefab();

        // pauseBtn has the label Pause and is wired to the board, not to the pause menu.
        Btn("pauseBtn", canvas, board.PauseGame, "Pause");
        board.dialogContainer = Obj("dialogContainer", canvas);
        board.dialogBG = Background("dialogBG", board.dialogContainer);
        board.dialogBody = Obj("dialogBody", board.dialogContainer, 0, 100, 600, 300);
        board.dialogCharacter = Obj("dialogCharacter", board.dialogBody);
        Img(board.dialogCharacter, "character");
        board.dialogText = Txt("dialogText", board.dialogBody, "");
        Btn("dialogCloseBtn", board.dialogBody, board.CloseDialog, "OK");

        board.winContainer = Obj("winContainer", canvas);
        board.winBG = Background("winBG", board.winContainer);
        board.winBody = Obj("winBody", board.winContainer, 0, 130, 600, 700);
        board.rays = Obj("rays", board.winBody).AddComponent<SpinRays>();
        Img(board.rays.gameObject, "rays");
        board.winTitle = Txt("winTitle", board.winBody, "");
        board.winPreviousScore = Txt("winPreviousScore", board.winBody, "");
        board.winScore = Txt("winScore", board.winBody, "");
        board.LevelStars = Obj("LevelStars", board.winBody);
        board.LevelStars.AddComponent<CanvasGroup>();
        // winStar1 to winStar3 are placed at x -100, 0 and 100, all at y 200.
        board.winStars = Enumerable.Range(1, 3).Select(i => Obj("winStar" + i, board.winBody, -200 + 100 * i, 200)).ToArray();
        foreach (GameObject star in board.winStars) Img(star, "star aura");
        board.continueBtn = Btn("continueBtn", board.winBody, board.ContinueBtn, "Continue");
        board.winFooter = Obj("winFooter", board.winContainer, 0, -320, 800, 200);
        board.podiumFooter = Obj("podiumFooter", board.winFooter);
        board.FBConnectPrePlayBtn = Btn("FBConnectPrePlayBtn", board.winFooter, board.FBBtn, "Connect");
        board.bigShinyStar = Prefab("bigShinyStar");
        Img(board.bigShinyStar, "big star full");
        // The big shiny star prefab carries a ShinyStar whose shine field points at its own child
        // named shine.
        ShinyStar shiny = board.bigShinyStar.AddComponent<ShinyStar>();
        shiny.shine = Obj("shine", board.bigShinyStar).GetComponent<RectTransform>();
        Img(shiny.shine.gameObject, "shine");

        // pauseContainer starts inactive, so its buttons cannot be clicked until it is shown.
        board.pauseContainer = Obj("pauseContainer", canvas, active: false);
        board.pauseBG = Background("pauseBG", board.pauseContainer);
        board.pauseBody = Obj("pauseBody", board.pauseContainer, 0, 0, 600, 600);
        pause.pauseTitle = Txt("pauseTitle", board.pauseBody, "");
        pause.soundSprite = Sprite("sound on");
        pause.noSoundSprite = Sprite("sound off");
        pause.musicSprite = Sprite("music on");
        pause.noMusicSprite = Sprite("music off");
        // The pause menu gets the Image components of these two buttons next to the on and off
        // sprites set just above.
        pause.soundImg = Btn("soundBtn", board.pauseBody, pause.ToggleSound, null).GetComponent<Image>();
        pause.musicImg = Btn("musicBtn", board.pauseBody, pause.ToggleMusic, null).GetComponent<Image>();
        Btn("resumeBtn", board.pauseBody, board.ClosePauseMenu, "Resume");
        Btn("menuBtn", board.pauseBody, board.ReturnToMenu, "Map");
        board.loadingScreen = Obj("loadingScreen", canvas, 0, 0, 800, ScreenHeight);

        // The bubbles root starts inactive, and all of BubbleManager's children hang under it.
        GameObject bubbles = Obj("bubbles", canvas, active: false);
        BubbleManager bubble = Obj("BubbleManager", bubbles).AddComponent<BubbleManager>();
        // bubble1 to bubble3 are 20, 40 and 60 units square.
        for (int i = 1; i <= 3; i++) Img(Obj("bubble" + i, bubble.gameObject, w: 20 * i, h: 20 * i), "bubble");
        GameObject bigBubble = Obj("bigBubble", bubble.gameObject, w: 400, h: 200);
        Img(bigBubble, "bubble");
        bigBubble.AddComponent<CanvasGroup>();
        Txt("text", bigBubble, "");
        Txt("touch", bigBubble, "");
        bubble.gm = gm;
        bubble.canvas = canvas.GetComponent<Canvas>();
        bubble.bubbleClip = new AudioClip("bubble");
        bubble.BubbleCurve = Curve(0, 0, 1, 1);
        bubble.BubbleShake = Curve(0, 0, 0.3f, 0.2f, 0.6f, -0.1f, 1, 0);
        bubble.BubbleMoving = Curve(0, 0, 0.25f, 1, 0.75f, -1, 1, 0);

        DictionaryManager words = Obj("DictionaryManager", canvas, 0, -400, 700, 300).AddComponent<DictionaryManager>();
        words.Viewport = Obj("Viewport", words.gameObject, 0, 0, 700, 300);
        words.MoveTrack = Obj("MoveTrack", words.Viewport);
        words.WordList = Obj("WordList", words.Viewport);
        // Hidden takes the Text's GameObject, not the Text component.
        words.Hidden = Txt("Hidden", words.gameObject, "").gameObject;
        words.ListBG = Obj("ListBG", words.gameObject);
        words.Valid = Sprite("valid");
        words.hiddenWordPrefab = Prefab("hiddenWordPrefab");
        words.hiddenWordPrefab.AddComponent<CanvasGroup>();
        Img(Obj("mark", words.hiddenWordPrefab), "unknown");
        Txt("word", words.hiddenWordPrefab, "");

        SpinShineWheel wheel = Obj("SpinShineWheel", canvas, 0, 0, 200, 200).AddComponent<SpinShineWheel>();
        wheel.rectShine = Obj("shine", wheel.gameObject).GetComponent<RectTransform>();
        Img(wheel.rectShine.gameObject, "wheel shine");
        // The ten colours run from (0, 1, 0.5) to (1, 0, 0.5). Colour i has red i/9 and green 1 -
        // i/9, so colour 3 is about (0.33, 0.67, 0.5).
        wheel.colors = Enumerable.Range(0, 10).Select(i => new Color(i / 9f, 1 - i / 9f, 0.5f)).ToArray();
        wheel.jump = Curve(0, 0, 0.5f, 1, 1, 0);
        wheel.squeeze = Curve(0, 1, 0.5f, 0.8f, 1, 1);

        // This emitter gets a bare particle prefab, not the ParticleUI emitter that the other
        // scripts receive.
        Obj("ParticleEmitterCustom", canvas).AddComponent<ParticleEmitterCustom>().particlePrefab = Particle();
    }

    static GameObject Canvas(string name)
    {
        // Every canvas is 800 wide and ScreenHeight tall, centred on its origin.
        GameObject canvas = Obj(name, null, 0, 0, 800, ScreenHeight);
        canvas.AddComponent<Canvas>();
        return canvas;
    }

    static GameObject Obj(string name, GameObject parent, float x = 0, float y = 0, float w = 100, float h = 100, bool active = true)
    {
        GameObject go = new GameObject(name);
        // A null parent passes null to SetParent, which leaves the object at the root.
        go.transform.SetParent(parent?.transform);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        // With the defaults, an object sits at the origin and is 100 by 100.
        rect.sizeDelta = new Vector2(w, h);
        // Activity is set last, after parenting. active false deactivates only this object, but
        // the walk in Host skips its children too.
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// The prefab is first built as an ordinary root object. What Engine.Prefab returns is what the
    /// scripts receive as the prefab.
    /// </summary>
    static GameObject Prefab(string name) => Engine.Prefab(Obj(name, null));

    static Sprite Sprite(string name)
    {
        // A sprite is created once per name and then reused, so every "button" is the same Sprite
        // and send can look it up by name.
        if (!sprites.ContainsKey(name)) sprites[name] = new Sprite(name);
        return sprites[name];
    }

    static Image Img(GameObject go, string sprite)
    {
        Image image = go.AddComponent<Image>();
        // A null name leaves the Image without a sprite, and Describe then shows no brackets.
        if (sprite != null) image.sprite = Sprite(sprite);
        return image;
    }

    /// <summary>A full-screen shade whose alpha the panels fade.</summary>
    static GameObject Background(string name, GameObject parent)
    {
        GameObject bg = Obj(name, parent, 0, 0, 800, ScreenHeight);
        // The shade starts as fully transparent black, so it is invisible until its alpha is
        // raised.
        Img(bg, null).color = new Color(0, 0, 0, 0);
        return bg;
    }

    static Text Txt(string name, GameObject parent, string text)
    {
        Text t = Obj(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    static GameObject Btn(string name, GameObject parent, UnityAction onClick, string label)
    {
        GameObject go = Obj(name, parent);
        // Every button gets an Image with the "button" sprite. A null label adds no Text child,
        // while an empty label adds an empty one.
        Img(go, "button");
        Button button = go.AddComponent<Button>();
        // Without a handler the button has no listener, so clicking it only runs a frame.
        if (onClick != null) button.onClick.AddListener(onClick);
        if (label != null) Txt("label", go, label);
        return go;
    }

    /// <summary>Keys as time, value pairs.</summary>
    static AnimationCurve Curve(params float[] pairs)
        => new AnimationCurve(Enumerable.Range(0, pairs.Length / 2).Select(i => new Keyframe(pairs[2 * i], pairs[2 * i + 1])).ToArray());

    /// <summary>A particle: its root turns, its first child moves and scales, the core inside varies.</summary>
    static GameObject Particle()
    {
        GameObject particle = Prefab("particle");
        // The sprite child is 1 by 1. The core is nested inside it, so it follows that child's
        // moves and scaling.
        GameObject sprite = Obj("sprite", particle, w: 1, h: 1);
        Img(sprite, "particle");
        Img(Obj("core", sprite, w: 1, h: 1), "particle core");
        return particle;
    }

    static GameObject ParticlePrefab()
    {
        GameObject emitter = Prefab("particlePrefab");
        ParticleUI particles = emitter.AddComponent<ParticleUI>();
        // Each ParticleUI gets its own particle prefab, built fresh by Particle.
        particles.particlePrefab = Particle();
        particles.golden = new Color(1, 0.8f, 0.2f);
        particles.white = Color.white;
        particles.fireworksColor = new[] { new Color(1, 0.3f, 0.3f), new Color(0.3f, 1, 0.3f), new Color(0.3f, 0.5f, 1) };
        return emitter;
    }

    static GameObject TopMessagePrefab()
    {
        GameObject message = Prefab("topMessagePrefab");
        Img(message, "top message");
        Txt("text", message, "");
        return message;
    }

    static GameObject FriendStatPrefab()
    {
        GameObject stat = Prefab("friendStatPrefab");
        // The size is set on the prefab root before its Image, name and score children are added.
        stat.GetComponent<RectTransform>().sizeDelta = new Vector2(120, 100);
        Img(stat, null);
        Txt("name", stat, "");
        Txt("score", stat, "");
        return stat;
    }

    /// <summary>
    /// The returned value is the GoogleAnalyticsV4 component on the prefab root, not the
    /// GameObject.
    /// </summary>
    static GoogleAnalyticsV4 AnalyticsPrefab() => Prefab("googleAnalyticsPrefab").AddComponent<GoogleAnalyticsV4>();
}
