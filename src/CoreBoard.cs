/*
 * Runs one board level's screen flow: on load it reads the saved stars and score for the chosen
 * level from PlayerPrefs, counts play time while the game is not paused, and on a win saves the
 * result and animates a results panel with a counting score, star effects and a strip of friends'
 * scores. Dialog, pause and win panels slide in from the right and out to the left, and the shared
 * movingAnimation flag makes each show or hide coroutine wait until the previous slide has
 * finished. Continuing after a win moves CoreStaticData._chosen_level on by one and reloads the
 * Board scene. Analytics screens and events, sounds and social login are routed through singleton
 * managers, each checked for presence first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using SimpleJSON;
using UnityEngine.SceneManagement;

/// <summary>
/// MonoBehaviour on the canvas that drives the board's UI. Its panels are assigned in the
/// inspector, and it reads and writes level state through CoreStaticData and PlayerPrefs.
/// </summary>
public class CoreBoard : MonoBehaviour
{
    private int score;
    /// <summary>
    /// Width divided by height, used only to get screenHeight.
    /// </summary>
    private float screenRatio;
    /// <summary>
    /// Screen height in a space 800 units wide, so footers can be placed just below the visible
    /// area.
    /// </summary>
    private float screenHeight;
    private GameObject coreCanvas;
    public GameObject dialogCharacter;
    public GameObject dialogContainer;
    public GameObject dialogBody;
    public GameObject dialogBG;
    public Text dialogText;
    /// <summary>
    /// True while a panel is sliding. Show and hide coroutines poll this flag so one slide never
    /// overlaps another.
    /// </summary>
    [HideInInspector] public bool movingAnimation;
    private bool dialogVisible;
    public AnimationCurve MoveWithBounce;
    public AnimationCurve LeaveWithBounce;
    public AnimationCurve PopBounce;
    public AnimationCurve StarWinSmash;
    public GameManager gm;
    public GameObject winContainer;
    public GameObject winBody;
    public GameObject winFooter;
    public GameObject winBG;
    public GameObject continueBtn;
    /// <summary>
    /// Chosen level padded to three digits for analytics labels, set in Awake.
    /// </summary>
    public string gaLevel = string.Empty;
    public Text winTitle;
    public Text winScore;
    public Text winPreviousScore;
    public GameObject[] winStars;
    public GameObject bigShinyStar;
    public GameObject podiumFooter;
    public GameObject FBConnectPrePlayBtn;
    public GameObject friendStatPrefab;
    public SpinRays rays;

    public GameObject loadingScreen;
    private bool FBconnected;
    /// <summary>
    /// Seconds of unpaused play. Win rounds it into the final time.
    /// </summary>
    private float timer;

    public bool gamePaused;
    public GameObject pauseContainer;
    public GameObject pauseBG;
    public GameObject pauseBody;
    public GameObject quitContainer;
    public GameObject quitBG;
    public GameObject quitBody;
    public GameObject heartLoseContainer;

    public GameObject particlePrefab;
    public GameObject topMessagePrefab;
    public GoogleAnalyticsV4 googleAnalyticsPrefab;
    private GoogleAnalyticsV4 ga;
    public GameObject arrowPrefab;
    private GameObject duplicate;
    private bool endFeature;

    public RectTransform maskQuarterLevel;
    public RectTransform maskQuarterStar;
    public RectTransform maskDiplomaQuarter;
    public RectTransform maskDiplomaStar;
    public RectTransform maskEducationDiploma;
    public RectTransform maskEducationStar;
    public Text textQuarterLevel;
    public Text textQuarterStar;
    public Text textDiplomaQuarter;
    public Text textDiplomaStar;
    public Text textEducationDiploma;
    public Text textEducationStar;
    public Text quarterTitle;
    public Text diplomaTitle;
    public GameObject endOfSemesterContainer;
    public GameObject endOfSemesterBG;
    public GameObject endOfSemesterBody;
    public GameObject newQuarterBody;
    public GameObject graduationBody;
    public GameObject rankingBody;
    public GameObject endOfSemesterRays;
    public GameObject starQuarter;
    public GameObject LevelStars;
    private bool showStarReward;
    private int starsCurrentLevel;

    /// <summary>
    /// Score read from the saved history for this level. It stays 0 when there is no history.
    /// </summary>
    private int previousScore;
    public bool levelAlreadyDone;
    public bool quarterAlreadyDone;

    private void Awake()
    {
        // Top messages are created as children of this object.
        coreCanvas = gameObject;

        dialogContainer.SetActive(false);
        winContainer.SetActive(false);

        loadingScreen.SetActive(false);

        winScore.gameObject.SetActive(false);
        winPreviousScore.gameObject.SetActive(false);

        // A reference width of 800 is divided by the aspect ratio. For example, 1080x1920 gives a
        // ratio of 0.5625 and a screenHeight of about 1422.
        screenRatio = (float)Screen.width / Screen.height;
        screenHeight = 800 / screenRatio;

        // Pads to three digits: level 7 becomes "007", 42 becomes "042", and 150 stays "150".
        if (CoreStaticData._chosen_level < 10)
        {
            gaLevel = "00" + CoreStaticData._chosen_level.ToString();
        }
        else if (CoreStaticData._chosen_level < 100)
        {
            gaLevel = "0" + CoreStaticData._chosen_level.ToString();
        }
        else
        {
            gaLevel = CoreStaticData._chosen_level.ToString();
        }

        // Must run before Start and before any win, because it sets previousScore and
        // levelAlreadyDone.
        CheckStarLevel();
    }

    private void Start()
    {
        // With no action argument, GA logs a screen view, such as "Level 007".
        GA("Level " + gaLevel);

        if (AdManager.instance != null)
        {
            AdManager.instance.RequestRewardBasedVideo();
        }
    }

    private void Update()
    {
        // The timer stops during pause and after a win, since Win sets gamePaused.
        if (!gamePaused)
        {
            timer += Time.deltaTime;
        }
    }

    /// <summary>
    /// The saved history maps each level number to an array where index 0 holds stars and index 1
    /// holds score. For example, {"12":[3,4500]} for level 12 gives 3 stars, levelAlreadyDone true
    /// and previousScore 4500. A level saved with 0 stars does not count as done.
    /// </summary>
    private void CheckStarLevel()
    {
        starsCurrentLevel = 0;

        JSONNode json = JSON.Parse("{}");

        if (PlayerPrefs.HasKey("corehistory"))
        {
            json = JSON.Parse(PlayerPrefs.GetString("corehistory"));

            if (json[CoreStaticData._chosen_level.ToString()] != null)
            {
                if (json[CoreStaticData._chosen_level.ToString()][0].AsInt > 0)
                {
                    starsCurrentLevel = json[CoreStaticData._chosen_level.ToString()][0].AsInt;
                    levelAlreadyDone = true;
                }
            }
            previousScore = json[CoreStaticData._chosen_level.ToString()][1].AsInt;
        }

        // Publishes the star count for other code to read. It is 0 when no history exists.
        CoreStaticData.starsOfThisLevel = starsCurrentLevel;
    }

    public JSONNode LoadLevel()
    {
        // Each group of 15 levels shares one levels file. Levels 1 to 15 map to difficulty 1, and
        // level 16 maps to 2. The division is by 15f, so (16 - 1) / 15f = 1 gives floor 1, plus 1
        // gives 2.
        int difficulty = Mathf.FloorToInt((CoreStaticData._chosen_level - 1) / 15f) + 1;
        JSONNode levels = JSON.Parse(CoreStaticData.CoreGameJSON_levels[difficulty].text);

        // Returns the node stored under the level number as a string key.
        return levels[CoreStaticData._chosen_level.ToString()];
    }


    /// <summary>
    /// Waits while a slide is running or another dialog is open, so only one dialog shows at a
    /// time. The dialog slides in from x 800 to 0. The 0.7 s wait covers the background fade before
    /// the flag is released.
    /// </summary>
    public IEnumerator ShowDialog(string message, Sprite character)
    {
        while (movingAnimation || dialogVisible)
        {
            yield return new WaitForEndOfFrame();
        }

        PlaySound("open");
        dialogText.text = message;
        dialogCharacter.GetComponent<Image>().sprite = character;
        dialogVisible = true;
        movingAnimation = true;

        dialogContainer.SetActive(true);
        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(dialogBG, true, 0.6f, 0.7f));

        dialogBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, 100);
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(dialogBody, new Vector2(0, 100), MoveWithBounce, 0.4f));
        
        yield return new WaitForSeconds(0.7f);
        movingAnimation = false;
    }

    /// <summary>
    /// Plays the close sound at once, while the slide-out may still wait for a running animation.
    /// </summary>
    public void CloseDialog()
    {
        PlaySound("close");
        StartCoroutine(HideDialog());
    }

    /// <summary>
    /// Slides the dialog out to x -800. After 0.7 s it deactivates the container and clears
    /// dialogVisible, which lets a queued ShowDialog go ahead.
    /// </summary>
    IEnumerator HideDialog()
    {
        while (movingAnimation)
        {
            yield return new WaitForEndOfFrame();
        }

        movingAnimation = true;

        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(dialogBG, false, 0, 0.7f));

        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(dialogBody, new Vector2(-800, 100), LeaveWithBounce, 0.4f));

        yield return new WaitForSeconds(0.7f);
        dialogContainer.SetActive(false);
        movingAnimation = false;
        dialogVisible = false;
    }

    /// <summary>
    /// Clears the shared animation flag after the same 0.7 s used by the panel slides.
    /// </summary>
    IEnumerator SetMovingAnimationFalse()
    {
        yield return new WaitForSeconds(0.7f);
        movingAnimation = false;
    }


    /// <summary>
    /// Fills the social footer, freezes the timer, saves the level, then starts the delayed win
    /// panel. A milestone message is stored only when the played level equals CoreStaticData._level
    /// and is a positive multiple of 15. Level 30 qualifies, but level 31 and a replay of a lower
    /// level do not.
    /// </summary>
    public void Win(int points, int stars)
    {
        BuildSocialFooter();

        gamePaused = true;
        gm.winOK = true;

        // Rounds to the nearest second, so 83.6 s becomes 84.
        int final_time = Mathf.RoundToInt(timer);

        if (CoreStaticData._chosen_level > 0 && CoreStaticData._level == CoreStaticData._chosen_level && CoreStaticData._chosen_level % 15 == 0)
        {
            if (CoreStaticData._chosen_level == 15)
            {
                SendLocalMsg("Well done for completing the first 15 levels! Let's make it a bit more difficult this time :)");
            }
            else if (CoreStaticData._chosen_level == 30)
            {
                SendLocalMsg("Congratulations, 30 levels done!");
            }
            else if (CoreStaticData._chosen_level == 45)
            {
                SendLocalMsg("Wow, 45 levels already! Not that many people manage to go this far :)");
            }
            else if (CoreStaticData._chosen_level == 60)
            {
                SendLocalMsg("You are definitely very good at this game! Congratulations on reaching the 60th level!");
            }
            else if (CoreStaticData._chosen_level == 75)
            {
                SendLocalMsg("Most people have given up at this level, but you did it! Level 75, well done!");
            }
            else if (CoreStaticData._chosen_level == 90)
            {
                SendLocalMsg("Stunning, 90 levels! You deserve the title of Master of this game! :)");
            }
            else if (CoreStaticData._chosen_level == 105)
            {
                SendLocalMsg("Now it's seriously impressive. 105 levels, nice! :D");
            }
            else if (CoreStaticData._chosen_level == 120)
            {
                SendLocalMsg("You never stop amazing us. Congrats on reaching the 120th level!");
            }
            else if (CoreStaticData._chosen_level == 135)
            {
                SendLocalMsg("Unstoppable, let's see how you deal with the next 15 levels!");
            }
            else if (CoreStaticData._chosen_level == 150)
            {
                SendLocalMsg("Level 150! Congratulations! :D");
            }
            else if (CoreStaticData._chosen_level == 165)
            {
                SendLocalMsg("Ok, we are not sure there are enough words in the dictionnary to continue challenging you! Splendid!");
            }
            else if (CoreStaticData._chosen_level == 180)
            {
                SendLocalMsg("Hello again, and a big round of applause to you. Wow!");
            }
            else if (CoreStaticData._chosen_level == 195)
            {
                SendLocalMsg("Almost 200, that's very impressive!");
            }
            else if (CoreStaticData._chosen_level == 210)
            {
                SendLocalMsg("Another fantastic milestone! 15 new levels for you, congratulations!");
            }
            else if (CoreStaticData._chosen_level == 225)
            {
                SendLocalMsg("Only a few dozen users make it this far, serioulsy. 225 levels done!! :)");
            }
        }


        score = points;
        winTitle.text = "Level " + CoreStaticData._chosen_level;

        // Saved before the panel animates, so the new result is stored even if the scene changes
        // during the animation.
        CoreSaveManager.SaveLevel(CoreStaticData._chosen_level, score, stars);

        StartCoroutine(WinCoroutine(points, stars, final_time));
    }


    /// <summary>
    /// Appends a message to the list stored under "msg". The list starts from
    /// CoreStaticData.init_json_msg when nothing is saved. It also sets the "notification" flag to
    /// 1.
    /// </summary>
    void SendLocalMsg(string msg)
    {
        JSONNode json = JSON.Parse(CoreStaticData.init_json_msg);
        if (PlayerPrefs.HasKey("msg"))
        {
            json = JSON.Parse(PlayerPrefs.GetString("msg"));
        }

        // In SimpleJSON, assigning through index -1 appends a new entry. json.Count - 1 then
        // points at that same entry, so the text goes into the entry that was just added.
        json[-1]["from"] = "loop";
        json[json.Count - 1]["msg"] = msg;

        PlayerPrefs.SetString("msg", json.ToString());

        PlayerPrefs.SetInt("notification", 1);
    }

    /// <summary>
    /// Rebuilds the footer from scratch each time it is called, so calling it again (for example
    /// after a late login) does not duplicate entries.
    /// </summary>
    void BuildSocialFooter()
    {
        foreach (Transform child in podiumFooter.transform)
        {
            Destroy(child.gameObject);
        }

        if (CoreFBManager.Instance != null && CoreFBManager.Instance.FBconnected)
        {
            FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Invite";

            // A friend is listed only if their level is above the level being played and their
            // saved history has an entry for it. The score shown is index 1 of that entry.
            if (PlayerPrefs.HasKey("json_friends") && CoreFBManager.Instance.FB_friends_levels.Count > 0)
            {
                JSONNode friends = JSON.Parse(PlayerPrefs.GetString("json_friends"));
                int numfriends = friends.Count;
                // The ids are dictionary keys, so they are unique and scores.Add cannot meet a
                // duplicate key.
                List<string> ids = new List<string>(CoreFBManager.Instance.FB_friends_levels.Keys);
                Dictionary<string, int> scores = new Dictionary<string,int>();
                foreach (string id in ids)
                {
                    int friendLevel = CoreFBManager.Instance.FB_friends_levels[id];
                    if (friendLevel > CoreStaticData._chosen_level)
                    {
                        for (int i = 0; i < numfriends; i++)
                        {
                            // The search stops at the first friend record with a matching id,
                            // whether or not it has history for this level.
                            if (id == friends[i]["id"].Value)
                            {
                                if (friends[i]["h"] != null && friends[i]["h"][CoreStaticData._chosen_level.ToString()] != null)
                                {
                                    scores.Add(id, friends[i]["h"][CoreStaticData._chosen_level.ToString()][1].AsInt);
                                }
                                break;
                            }
                        }
                    }
                }


                if (scores.Count > 0)
                {
                    float offset = 0f;
                    // Highest score first. The results are rebuilt into a new dictionary whose
                    // enumeration order is used for layout.
                    scores = scores.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);

                    foreach (KeyValuePair<string, int> entry in scores)
                    {
                        string id = entry.Key;
                        int score = entry.Value;

                        GameObject go = Instantiate(friendStatPrefab, Vector2.zero, Quaternion.identity, podiumFooter.transform);
                        RectTransform go_rect = go.GetComponent<RectTransform>();
                        // Entries are laid out left to right. Each one starts where the previous
                        // prefab's width ended.
                        go_rect.anchoredPosition = new Vector2(offset, 0);

                        if (CoreFBManager.Instance.FB_friends_pics.ContainsKey(id))
                        {
                            go.GetComponentInChildren<Image>().sprite = CoreFBManager.Instance.FB_friends_pics[id];
                        }

                        if (CoreFBManager.Instance.FB_friends_names.ContainsKey(id))
                        {
                            // The first Text child holds the name and the second holds the score.
                            // A missing name or picture leaves the prefab's default.
                            go.GetComponentsInChildren<Text>()[0].text = CoreFBManager.Instance.FB_friends_names[id];
                        }

                        go.GetComponentsInChildren<Text>()[1].text = score.ToString();
                        offset += go_rect.sizeDelta.x;
                    }

                    // The footer width is set to the total width of all entries.
                    podiumFooter.GetComponent<RectTransform>().sizeDelta = new Vector2(offset, 100);
                }
            }
        }
        else
        {
            FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Connect";
        }
    }


    /// <summary>
    /// Does nothing if there is no social manager. When already connected it sends an invite,
    /// otherwise it starts a login.
    /// </summary>
    public void FBBtn()
    {
        if (CoreFBManager.instance == null)
        {
            return;
        }

        PlaySound("start");

        if (CoreFBManager.instance.FBconnected)
        {
            CoreFBManager.instance.FBAppInvite();
        }
        else
        {
            ConnectWithFB();
        }
    }

    void ConnectWithFB()
    {
        CoreFBManager.instance.LoginWithFB();
        StartCoroutine(WaitForFBConnection());
    }

    /// <summary>
    /// Polls every frame until the login attempt ends. On error it shows a message and stops. On
    /// success it relabels the button and waits, for as long as it takes, for friends data before
    /// filling the footer.
    /// </summary>
    IEnumerator WaitForFBConnection()
    {
        while (CoreFBManager.instance.connectingToFB)
        {
            yield return null;
        }

        if (CoreFBManager.instance.errorconnecting)
        {
            StartCoroutine(DisplayTopMessage("Error connecting..."));
            yield break;
        }

        StartCoroutine(DisplayTopMessage("Connected with Facebook!"));
        FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Invite";

        while (!CoreFBManager.instance.friends_data_loaded)
        {
            yield return null;
        }

        BuildSocialFooter();
    }

    /// <summary>
    /// Slides a banner down from y 150 toward 20 by lerping by speed times deltaTime each frame,
    /// which moves about 8% of the remaining distance per frame at 60 fps. It stops once y is
    /// within 21, holds for 2 s, then returns until y reaches 142.5 and destroys the banner.
    /// </summary>
    IEnumerator DisplayTopMessage(string text)
    {
        PlaySound("open");
        GameObject message = Instantiate(topMessagePrefab, coreCanvas.transform);
        message.GetComponentInChildren<Text>().text = text;
        RectTransform rect = message.GetComponent<RectTransform>();
        rect.localScale = Vector2.one;

        float speed = 5f;
        float originY = 150f;
        float y = originY;
        float targetY = 20f;

        while (y > targetY * 1.05f)
        {
            y = Mathf.Lerp(y, targetY, speed * Time.deltaTime);
            rect.anchoredPosition = new Vector2(0, y);
            yield return null;
        }

        yield return new WaitForSeconds(2f);

        while (y < originY * 0.95f)
        {
            y = Mathf.Lerp(y, originY, speed * Time.deltaTime);
            rect.anchoredPosition = new Vector2(0, y);
            yield return null;
        }

        Destroy(message);
    }

    /// <summary>
    /// Counts up at score / 2 per second, so any positive score takes about 2 s. The loop can
    /// overshoot, so the text is set to the exact score at the end. A score of 0 skips the loop.
    /// </summary>
    IEnumerator DisplayScore()
    {
        float speed = 2f;
        float amount = 0;
        while (amount < score)
        {
            amount += score / speed * Time.deltaTime;
            winScore.text = Mathf.FloorToInt(amount).ToString();
            yield return null;
        }

        winScore.text = score.ToString();
    }

    /// <summary>
    /// Animates one earned star at a time. stars must be at most winStars.Length. Each star takes
    /// 0.5 s before the next one starts, and the aura fade runs in parallel.
    /// </summary>
    IEnumerator DisplayStars(int stars)
    {
        for (int i = 0; i < stars; i++)
        {
            bool particled = false;
            // Clones the slot's own image as an aura inside the slot, to be expanded and faded
            // after the smash.
            GameObject starAura = Instantiate(winStars[i], winStars[i].transform);
            starAura.transform.localPosition = Vector2.zero;
            starAura.transform.localRotation = Quaternion.identity;

            GameObject star = Instantiate(bigShinyStar, winStars[i].transform);
            RectTransform rect = star.GetComponent<RectTransform>();

            rect.localScale = Vector2.one;
            rect.anchoredPosition = Vector2.zero;
            rect.localRotation = Quaternion.identity;

            // The shiny delay falls for later stars: 2 s, 1.7 s, then 1.4 s for i = 0, 1, 2.
            star.GetComponent<ShinyStar>().delay = 2f - i * 0.3f;
            StartCoroutine(FadeIn(0.2f, star.GetComponent<Image>()));

            float size = 200f;
            rect.sizeDelta = new Vector2(size, size);

            float t = 0f;
            float seconds = 0.5f;

            while (t < seconds)
            {
                t += Time.deltaTime;
                // The star shrinks from 200 by the curve value times 60. A curve that ends at 1
                // leaves the star at 140.
                size = 200f - StarWinSmash.Evaluate(t / seconds) * 60f;
                rect.sizeDelta = new Vector2(size, size);
                // The particle burst fires once, at 80% of the smash (0.4 s).
                if (t > seconds * 0.8f && !particled)
                {
                    particled = true;
                    GameObject particles = Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, winStars[i].transform);
                    particles.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                    particles.GetComponent<ParticleUI>().StarsBurstEmitter(3, 30);
                }
                yield return null;
            }

            rect = starAura.GetComponent<RectTransform>();
            // Centers the aura's anchors and pivot so that its scale grows from the middle of the
            // star.
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);


            StartCoroutine(StarAuraExpand(0.5f, starAura.GetComponent<Image>()));

        }
    }

    /// <summary>
    /// Drives the CanvasGroup alpha from 1 down to 0 over 0.3 s, hiding LevelStars. It sets exactly
    /// 0 at the end because the last step can stop short.
    /// </summary>
    IEnumerator LevelStarsFadeIn()
    {
        float t = 0;
        float delay = 0.3f;

        while (t < delay)
        {
            LevelStars.GetComponent<CanvasGroup>().alpha = 1 - t / delay;
            t += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        LevelStars.GetComponent<CanvasGroup>().alpha = 0;
    }

    /// <summary>
    /// Scale is 2 minus the curve value at the reversed time, so a curve running from 0 to 1 grows
    /// the aura from 1 to 2 while alpha falls linearly to 0. The aura object is destroyed
    /// afterwards.
    /// </summary>
    IEnumerator StarAuraExpand(float seconds, Image img)
    {
        float t = 0;
        float alpha = 1;
        float size = 1;

        Color c = img.color;
        RectTransform rect = img.GetComponent<RectTransform>();

        while (t < seconds)
        {
            t += Time.deltaTime;

            alpha = 1 - t / seconds;
            size = 1 - StarWinSmash.Evaluate(1 - t / seconds) + 1;

            c.a = alpha;
            img.color = c;
            rect.localScale = new Vector2(size, size);
            yield return null;
        }

        Destroy(img.gameObject);
    }

    /// <summary>
    /// Alpha follows the smash curve over the given seconds. It is forced to 1 at the end so the
    /// image is never left partly faded.
    /// </summary>
    IEnumerator FadeIn(float seconds, Image img)
    {
        float t = 0;
        float alpha = 0;

        Color c = img.color;
        c.a = alpha;

        img.color = c;

        while (t < seconds)
        {
            t += Time.deltaTime;
            alpha = StarWinSmash.Evaluate(t / seconds);
            c.a = alpha;
            img.color = c;
            yield return null;
        }

        c.a = 1;
        img.color = c;
    }


    /// <summary>
    /// Particles are parented to this canvas, and the coroutine runs on this component.
    /// </summary>
    void FireWorks()
    {
        GameObject particles = Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, transform);
        StartCoroutine(particles.GetComponent<ParticleUI>().BurstEmitter(2, 30, 4f));
    }

    /// <summary>
    /// Timeline: after 0.8 s the panel slides in and the footer rises from below the screen. 0.5 s
    /// later the win is logged. After another 0.3 s the score, the stars and the continue button
    /// start together.
    /// </summary>
    IEnumerator WinCoroutine(int points, int stars, int final_time = 0)
    {
        yield return new WaitForSeconds(0.8f);
        winContainer.SetActive(true);

        winBG.GetComponent<Image>().color = new Color(0, 0, 0, 0);
        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(winBG, true, 0.6f, 0.4f));

        winBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, 130);
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(winBody, new Vector2(0, 130), MoveWithBounce, 0.4f));

        // Scaling the button to zero keeps it hidden until the final scale pop.
        continueBtn.GetComponent<RectTransform>().localScale = Vector3.zero;
        // Places the footer 200 units below the bottom edge. With a screenHeight of 1422 this is y
        // -911.
        winFooter.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -screenHeight * 0.5f - 200f);
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(winFooter, new Vector2(0, -320), MoveWithBounce, 0.4f));
        winPreviousScore.gameObject.SetActive(true);
        winPreviousScore.text = previousScore.ToString();
       
        winScore.gameObject.SetActive(true);

        yield return new WaitForSeconds(0.5f);

        GA("board", "Level " + gaLevel, "win");

        StartCoroutine(LevelStarsFadeIn());

        yield return new WaitForSeconds(0.3f);

        StartCoroutine(DisplayScore());
        StartCoroutine(DisplayStars(stars));

        StartCoroutine(CoreStaticMove.ChangeObjectScale(continueBtn, 1f, MoveWithBounce, 0.3f));
    }


    /// <summary>
    /// Sets gamePaused first, so the timer stops before the menu is built and shown.
    /// </summary>
    public void PauseGame()
    {
        PlaySound("open");
        gamePaused = true;
        GA("board", "Pause", "Show");
        GetComponent<CorePauseMenu>().BuildTargetPauseMenu();
        StartCoroutine(DisplayPauseMenu());
    }

    IEnumerator DisplayPauseMenu()
    {
        // Waits one frame, so the panel appears only after BuildTargetPauseMenu has run in the
        // previous frame.
        yield return null;

        movingAnimation = true;
        pauseContainer.SetActive(true);
        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(pauseBG, true, 0.6f, 0.7f));

        pauseBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, 0);
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(pauseBody, new Vector2(0, 0), MoveWithBounce, 0.4f));

        yield return new WaitForSeconds(0.7f);
        movingAnimation = false;
    }

    public void ClosePauseMenu()
    {
        PlaySound("close");
        StartCoroutine(HidePauseMenu());
    }

    /// <summary>
    /// Waits for any running slide, then slides the menu out to x -800. The game is unpaused only
    /// after the 0.7 s hide, so the timer stays stopped during the animation.
    /// </summary>
    IEnumerator HidePauseMenu(bool resumeGame = true)
    {
        while (movingAnimation)
        {
            yield return new WaitForEndOfFrame();
        }

        movingAnimation = true;

        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(pauseBG, false, 0, 0.7f));

        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(pauseBody, new Vector2(-800, 0), LeaveWithBounce, 0.4f));

        yield return new WaitForSeconds(0.7f);
        pauseContainer.SetActive(false);
        movingAnimation = false;

        if (resumeGame)
        {
            gamePaused = false;
        }
    }

    public void ReturnToMenu()
    {
        SceneManager.LoadScene("CoreMenu");
    }

    /// <summary>
    /// Flags in CoreStaticData carry the win and the level's earlier done state into the next scene
    /// load.
    /// </summary>
    public void ContinueBtn()
    {
        PlaySound("start");

        CoreStaticData.just_won = true;

        CoreStaticData.previousLevelWasAlreadyDone = levelAlreadyDone;

        StartCoroutine(CloseWinContainer(true));
    }

    /// <summary>
    /// Lowers the volume linearly over 0.7 s. For example, a start volume of 0.8 is 0.4 at 0.35 s.
    /// </summary>
    IEnumerator FadeSound(AudioSource source)
    {
        float t = 0f;
        float total = 0.7f;
        float init_volume = source.volume;

        while (t < total)
        {
            t += Time.deltaTime;
            source.volume = (total - t) / total * init_volume;
            yield return null;
        }
    }

    /// <summary>
    /// The goToHome path increments the chosen level before loading Board, so the reloaded scene
    /// starts the next level.
    /// </summary>
    private IEnumerator CloseWinContainer(bool goToHome)
    {
        while (movingAnimation)
        {
            yield return new WaitForEndOfFrame();
        }

        StartCoroutine(CoreStaticMove.ChangeObjectOpacity(winBG, false, 0, 0.7f));

        movingAnimation = true;
        
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(winBody, new Vector2(-800, 130), LeaveWithBounce, 0.4f));
        // Sends the footer back to the same off-screen position it rose from.
        StartCoroutine(CoreStaticMove.MoveObjectFromAToB(winFooter, new Vector2(0, -screenHeight * 0.5f - 200f), LeaveWithBounce, 0.4f));
        

        yield return new WaitForSeconds(0.7f);
        movingAnimation = false;
        if (goToHome)
        {
            CoreStaticData._chosen_level++;
            SceneManager.LoadScene("Board");
        }
    }

    /// <summary>
    /// Reuses the existing analytics instance when there is one. Otherwise it fills the prefab with
    /// app version, name and identifier before instantiating it, so the new instance starts with
    /// that metadata.
    /// </summary>
    public void GA(string page, string action = "", string label = "", int value = 0)
    {
        ga = GoogleAnalyticsV4.getInstance();

        if (ga == null)
        {
            googleAnalyticsPrefab.bundleVersion = Application.version;
            googleAnalyticsPrefab.productName = Application.productName;
            googleAnalyticsPrefab.bundleIdentifier = Application.identifier;
            ga = Instantiate(googleAnalyticsPrefab, Vector3.zero, Quaternion.identity);
        }

        // An empty action means a screen view. Any other action logs an event with the category,
        // label and value.
        if (action == string.Empty)
        {
            ga.LogScreen(page); 
        }
        else
        {
            ga.LogEvent(page, action, label, value);
        }
    }

    /// <summary>
    /// Does nothing when no sound manager exists, so the board also runs without one.
    /// </summary>
    public void PlaySound(string sound)
    {
        if (CoreSoundManager.instance == null)
        {
            return;
        }

        CoreSoundManager.instance.PlaySound(sound);
    }
}
