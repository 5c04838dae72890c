/*
 * Runs the level-map menu scene. It builds a vertically scrolling map from blocks of 15 level
 * buttons, shows the pre-level, dialog and settings panels, and loads the "Board" scene. Start
 * takes one of two paths. On first launch it loads the save, builds the map and loads Board after
 * a progress bar. Otherwise it rebuilds the map around CoreStaticData._level and either walks the
 * avatar to a newly won level or scrolls to the current one. Update turns drags and inertia into
 * currentY; each change of currentY is followed by AdjustVisibleBlock and InstantiateOnOverlay,
 * which create and destroy map and cloud blocks around the view. The shared flags movingAnimation,
 * isOnMap and canMoveMap keep input and overlapping panel animations apart.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;

/// <summary>
/// Awake reads mapsContainer, prePlayContainer, dialogContainer and settingsContainer directly, so
/// those references must be assigned before the scene starts.
/// </summary>
public class CoreMenuManager : MonoBehaviour
{
	/// <summary>
	/// Level shown in the pre-level panel. BuildPreLevel copies it into
	/// CoreStaticData._chosen_level, which BuildTargetPreLevel reads back.
	/// </summary>
	int chosen_level = 0;

	public GameObject mapCanvas;
	public GameObject mapsContainer;
	public GameObject menuCanvas;
	public GameObject topMenu;
	public Image coinTopMenu;
	/// <summary>
	/// Vertical offset added to every block position. It starts at 0 and nothing in this class
	/// changes it.
	/// </summary>
	float heightBottomMenu = 0;
	RectTransform mapsRect;
	public GameObject MapPrefab;
	public GameObject LevelBtnsPrefab;
	public GameObject PlayerPrefab;
	public Sprite level_done_sprite;
	public Sprite level_locked_sprite;
	public Sprite level_active_sprite;
	public Sprite level_doable_sprite;
	public Sprite level_notdone_sprite;
	public GameObject prePlayContainer;
	public GameObject prePlayBG;
	public GameObject prePlayBody;
	public GameObject prePlayFooter;
	public Text prePlaySize;
	public Text prePlayScore;
	public Image[] prePlayStars;
	public GameObject playBtn;
	public Text LevelTitle;
	public Sprite bigStarFull;
	public Sprite bigStarEmpty;
	public Sprite smallStarEmpty;
	public GameObject starLevelPrefab;
	public GameObject prePlayTargetContainer;
	public GameObject targetElementPrefab;
	public GameObject friendStatPrefab;
	public GameObject podiumFooter;
	public GameObject FBConnectPrePlayBtn;
	public GameObject dialogContainer;
	public GameObject dialogBG;
	public GameObject dialogBody;
	public GameObject dialogCharacter;
	public Text dialogText;
	bool dialogVisible = false;
	/// <summary>
	/// Map blocks keyed by block index, where levels 1-15 are block 0. levelBtnsList holds each
	/// block's button container under the same key, and the two dictionaries are filled and emptied
	/// together.
	/// </summary>
	Dictionary<int, GameObject> maps = new Dictionary<int, GameObject>();
	Dictionary<int, GameObject> levelBtnsList = new Dictionary<int, GameObject>();
	GameObject player;
	public Sprite defaultUserSprite;
	/// <summary>
	/// movingMap turns true once a press has travelled more than 15 pixels. canMoveMap is cleared
	/// only while MoveToNextLevel runs, which stops dragging during the walk animation.
	/// </summary>
	bool movingMap = false;
	bool canMoveMap = true;
	Vector2 initialTouchPosition = Vector2.zero;
	Vector2 touchLastPosition = Vector2.zero;
	/// <summary>
	/// Y offset of the maps container, clamped to [maxY, 0]; more negative values bring higher
	/// blocks into view. The cloud overlay is placed at twice this value for a parallax effect.
	/// </summary>
	float currentY = 0;
	float initialY = 0;
	float maxY = 0;
	/// <summary>
	/// Index of the block that holds the last level, e.g. 100 levels give (100-1)/15 = 6.
	/// </summary>
	int max_block_id = 0;
	public AnimationCurve MoveWithBounce;
	public AnimationCurve LeaveWithBounce;
	public AnimationCurve SmoothStartAndEnd;
	public AnimationCurve SmashMove;
	public AnimationCurve BouncePlayerAC;
	public AnimationCurve Shake;
	/// <summary>
	/// lastSpeed is the last drag delta in UI units per frame. freeSliding lets Update keep adding
	/// it to currentY after release, so the map coasts.
	/// </summary>
	float lastSpeed = 0;
	bool freeSliding = true;
	/// <summary>
	/// When set, the next input frame is treated as a fresh press. This stops a touch already under
	/// way (e.g. when a fullscreen panel closes) from jumping the map.
	/// </summary>
	[HideInInspector]
	public bool touchException = false;
	[HideInInspector]
	public float screenHeight;
	[HideInInspector]
	public float screenRatio = 0;
	[HideInInspector]
	public bool movingAnimation = false;
	[HideInInspector]
	public bool isOnMap = true;
	/// <summary>
	/// Number of blocks kept built above and below the visible ones.
	/// </summary>
	int lineOfBlockSight = 3;

	public Sprite[] characterDialogSprites;
	public GameObject overlayContainer;
	public GameObject cloudPrefab;

	public GameObject settingsContainer;
	public GameObject settingsBG;
	public GameObject settingsBody;
	public GameObject settingsBtn;
	public GameObject settingsFBBtn;

	public GameObject topMessagePrefab;
	GameObject fullscreenOpened;

	public GameObject particlePrefab;
	GameObject particleEmitterCurrentLevel;
	/// <summary>
	/// Block index whose GameObject currently parents the current-level particle emitter.
	/// AdjustVisibleBlock uses it to rescue the emitter before that block is destroyed.
	/// </summary>
	int particleEmitterCurrentBlock;

	public CoreMainSettings mainSettings;
	public GoogleAnalyticsV4 googleAnalyticsPrefab;
	GoogleAnalyticsV4 ga;

	public GameObject LoadingScreen;
	public GameObject LaunchGameContainer;
	public GameObject progressBar;

	/// <summary>
	/// Cloud overlay blocks keyed by overlay index, each 1200 units tall.
	/// </summary>
	Dictionary<int, GameObject> overlayBlocks = new Dictionary<int, GameObject>();

	List<string> instantiated_FB_friends = new List<string>();

	/// <summary>
	/// Screen pixels per UI unit, used to convert touch movement into map movement.
	/// </summary>
	float ratioScreenUI = 0f;
	public GameObject arrowPrefab;

	bool isTutorial = false;

	public CoreMessage msgManager;

	private void Awake()
	{
		mapsRect = mapsContainer.GetComponent<RectTransform>();
		// The UI is treated as 800 units wide, so screenHeight is the visible height in UI units.
		// At 1080x1920: ratio 0.5625, screenHeight ≈ 1422.2, ratioScreenUI = 1920 / 1422.2 ≈ 1.35.
		screenRatio = (float)Screen.width / Screen.height;
		screenHeight = 800 / screenRatio;
		ratioScreenUI = Screen.height / screenHeight;

		prePlayContainer.SetActive(false);
		dialogContainer.SetActive(false);
		settingsContainer.SetActive(false);
	}

	private void Start()
	{
		// gameHasStarted is false only on the first entry in a run; the loading cover is shown
		// just for that path.
		LaunchGameContainer.SetActive(!CoreStaticData.gameHasStarted);
		if (!CoreStaticData.gameHasStarted)
		{
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
			StartCoroutine(CheckSaveGamesFromServer());
		}
		else
		{
			// Returning from a level: the map is rebuilt around the level now reached.
			chosen_level = CoreStaticData._level;
			// A win on a level already done gains no level: the usual return path, no walk.
			if (CoreStaticData.previousLevelWasAlreadyDone)
			{
				CoreStaticData.just_won = false;
				CoreStaticData.previousLevelWasAlreadyDone = false;
			}
			BuildPreLevel();

			if (CoreMusicManager.instance != null)
			{
				CoreMusicManager.instance.PlayMusic();
			}

			// Blocks must exist before the overlay and sibling reorder, and
			// InstantiateInitialBlocks also places the player through InstantiateLevelBlock.
			InstantiateInitialBlocks();
			InstantiateOnOverlay();
			ReorderBlockMaps();

			msgManager.Initiate();
			// Right after a win the avatar, built on the level won, walks to the new level.
			if (CoreStaticData.just_won)
			{
				StartCoroutine(MoveToNextLevel());
				CoreStaticData.just_won = false;
			}
			else if (CoreStaticData.gameHasStarted)
			{
				// Without a win the map just scrolls over 2 seconds to centre the current level.
				StartCoroutine(MoveMapToLevel(CoreStaticData._level, 2, false));
			}
		}
		CoreStaticData.gameHasStarted = true;

		Firebase.Analytics.FirebaseAnalytics.LogEvent(Firebase.Analytics.FirebaseAnalytics.EventLogin);

		if (AdManager.instance != null)
		{
			AdManager.instance.RequestRewardBasedVideo();
		}
	}

	bool rankingLoaded = false;
	bool showNexLevelAfterRanking = false;
	bool wait = false;
	private void Update()
	{
		if (isOnMap && !isTutorial)
		{
			// Mouse button and touch input share one path; the phase string mimics TouchPhase so
			// the logic below handles both the same way.
			if (canMoveMap && (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0) || Input.touchCount > 0))
			{
				Vector2 touchPosition = Vector2.zero;
				Vector2 touchDeltaPosition = Vector2.zero;
				string phase = "Moved";

				if (Input.touchCount > 0)
				{
					Touch touch = Input.touches[0];
					touchPosition = touch.position;
					if (touch.phase == TouchPhase.Began)
					{
						phase = "Began";
					}
					if (touch.phase == TouchPhase.Ended)
					{
						phase = "Ended";
					}
					// The delta is measured against the previous frame's position, so it gives
					// per-frame speed for the inertia below.
					touchDeltaPosition = touchPosition - touchLastPosition;
					touchLastPosition = touchPosition;
				}
				else
				{
					touchPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
					touchDeltaPosition = touchPosition - touchLastPosition;
					touchLastPosition = touchPosition;

					if (Input.GetMouseButtonUp(0))
					{
						phase = "Ended";
					}
					// Checked after the release test, so a press and a release in the same frame
					// count as Began.
					if (Input.GetMouseButtonDown(0))
					{
						phase = "Began";
					}
				}

				// A new press restarts the drag from the current offset and cancels any coasting.
				if (phase == "Began" || touchException)
				{
					initialTouchPosition = touchPosition;
					lastSpeed = 0;
					initialY = currentY;
					freeSliding = false;
					touchException = false;
				}
				// The 15-pixel dead zone lets taps reach level buttons without scrolling the map.
				if (!movingMap && Vector2.Distance(touchPosition, initialTouchPosition) > 15f)
				{
					movingMap = true;
					freeSliding = true;
				}
				if (movingMap)
				{
					lastSpeed = touchDeltaPosition.y / ratioScreenUI;
					// The offset follows the finger's total travel since the press, not the summed
					// deltas. Example: initialY -500, finger moved up 270 pixels at ratio 1.35,
					// giving -500 - 200 = -700.
					currentY = initialY - (initialTouchPosition.y - touchPosition.y) / ratioScreenUI;
					if (currentY > 0)
					{
						currentY = 0;
					}
					else if (currentY < maxY)
					{
						currentY = maxY;
					}
					mapsRect.anchoredPosition = new Vector2(0, currentY);

					overlayContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, currentY * 2);

					AdjustVisibleBlock();
					InstantiateOnOverlay();

				}
			}
			else
			{
				// Reached once input stops; freeSliding, set when the drag began, now lets the map
				// coast.
				if (movingMap)
				{
					movingMap = false;
				}
			}

			if (!movingMap && freeSliding)
			{
				// Speed decays by a factor of about 10·deltaTime each frame and coasting ends
				// below 1 unit per frame or at either limit.
				lastSpeed = Mathf.Lerp(lastSpeed, 0, 10 * Time.deltaTime);
				if (Mathf.Abs(lastSpeed) < 1f)
				{
					freeSliding = false;
				}
				else
				{
					currentY += lastSpeed;
					if (currentY > 0)
					{
						currentY = 0;
						freeSliding = false;
					}
					else if (currentY < maxY)
					{
						currentY = maxY;
						freeSliding = false;
					}
					mapsRect.anchoredPosition = new Vector2(0, currentY);

					overlayContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, currentY * 2);

					AdjustVisibleBlock();
					InstantiateOnOverlay();
				}
			}
		}
	}

	IEnumerator CheckSaveGamesFromServer()
	{
		float T = 0;
		RectTransform rectProgress = progressBar.GetComponent<RectTransform>();
		float progressBarWidth = rectProgress.sizeDelta.x;
		// The bar grows from its current width to a full width of 375 units.
		float leftBarWidth = 375 - progressBarWidth;

		// The save is loaded before anything is built, because block sprites and the player
		// position depend on CoreStaticData._level.
		CoreSaveManager.Load();

		InstantiateInitialBlocks();
		InstantiateOnOverlay();
		ReorderBlockMaps();
		chosen_level = CoreStaticData._level;
		BuildPreLevel();

		T += Time.deltaTime;
		// The growth rate is fixed here, so the bar reaches 375 at about 1.5 seconds. Example:
		// start width 75 gives 300 / 1.5 = 200 units per second. The clamp covers the last frame
		// overshooting.
		float timeLeftToWait = 1.5f - T;
		while(T < 1.5f)
        {
			T += Time.deltaTime;
			yield return null;

            progressBarWidth += (leftBarWidth / timeLeftToWait) * Time.deltaTime;
            
            if (progressBarWidth > 375)
            {
                progressBarWidth = 375;
            }

            rectProgress.sizeDelta = new Vector2(progressBarWidth, rectProgress.sizeDelta.y);
        }
		

		// The first launch goes straight to the board scene after the progress bar.
		SceneManager.LoadScene("Board");

	}

	void InstantiateInitialBlocks()
	{
		max_block_id = Mathf.FloorToInt((CoreStaticData._totalLevel - 1) / 15);
		// The scroll limit lets the top of the last 2048-unit block reach 70% of the screen
		// height. Example: 100 levels, screenHeight 1422.2: maxY = -(11400 + 2048 - 995.6) =
		// -12452.4.
		maxY = -(1900 * max_block_id + 2048 - screenHeight * 0.7f);
		// Integer division already truncates, so for levels from 1 this is the block of the
		// current level: level 37 gives 36/15 = 2, relative_level 7.
		int level_block_id = Mathf.CeilToInt((CoreStaticData._level - 1) / 15);
		int relative_level = CoreStaticData._level - (15 * level_block_id);

		//Instantiate particle emitter
		particleEmitterCurrentLevel = Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, mapsContainer.transform);
		// The emitter is created hidden and under mapsContainer; InstantiatePlayer activates it
		// and moves it under the current level's block.
		RectTransform rectParticleEmitterCurrentLevel = particleEmitterCurrentLevel.GetComponent<RectTransform>();
		rectParticleEmitterCurrentLevel.anchorMax = new Vector2(0.5f, 0);
		rectParticleEmitterCurrentLevel.anchorMin = new Vector2(0.5f, 0);
		rectParticleEmitterCurrentLevel.pivot = new Vector2(0.5f, 0);
		particleEmitterCurrentLevel.GetComponent<ParticleUI>().PrepareConstantEmitter(30, 2);
		particleEmitterCurrentBlock = level_block_id;
		particleEmitterCurrentLevel.SetActive(false);

		// InstantiateLevelBlock ignores indices out of range, so near either end fewer than seven
		// blocks get built.
		for (int i = -lineOfBlockSight; i <= lineOfBlockSight; i++)
		{
			InstantiateLevelBlock(level_block_id + i);
		}

		// The distance from the map bottom to the current level's button, minus half a screen, is
		// the offset that centres the button. It is then negated and raised by 400 so the button
		// sits lower on screen. This needs the block built by the loop above and a button child at
		// relative_level - 1.
		currentY = heightBottomMenu
			+ 1900 * level_block_id
			+ Mathf.Abs(levelBtnsList[level_block_id].transform.GetChild(relative_level - 1).GetComponent<RectTransform>().anchoredPosition.y)
			- screenHeight * 0.5f;
		currentY = -currentY;
		currentY += 400;

		// Clamping keeps low levels from scrolling below the map start and high levels from
		// passing maxY.
		if (currentY > 0)
		{
			currentY = 0;
		}
		if (currentY < maxY)
		{
			currentY = maxY;
		}

		mapsRect.anchoredPosition = new Vector2(0, currentY);

		overlayContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, currentY * 2);
		AdjustVisibleBlock();
	}

	void InstantiateOnOverlay()
	{
		float overlayBlockHeight = 1200;
		float midBlockY = overlayBlockHeight * 0.5f;
		// The overlay moves twice as far as the map, so the scroll distance is doubled before
		// adding the screen height. Example: currentY -3000, screenHeight 1422.2: 7422.2 / 1200
		// rounds up to 7, so blocks 4, 5 and 6 are wanted.
		float currentlyMovedY = Mathf.Abs(currentY * 2) + screenHeight;
		int currentVisibleBlock = Mathf.CeilToInt(currentlyMovedY / overlayBlockHeight);

		// Up to three overlay blocks below the top visible one are kept, never below index 0.
		int i_start = currentVisibleBlock - 3;
		if (i_start < 0) i_start = 0;
		for (int i = i_start; i < currentVisibleBlock; i++)
		{
			//Instantiate blocks
			if (overlayBlocks.ContainsKey(i))
			{
				// Existing blocks are kept, so the method can run every frame at little cost.
				continue;
			}

			GameObject overlayBlockInit = Instantiate(cloudPrefab, overlayContainer.transform);
			overlayBlockInit.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, midBlockY + overlayBlockHeight * i);
			overlayBlockInit.GetComponent<RectTransform>().localScale = new Vector2(1, 1);
			// The second cloud is anchored at the bottom-left corner, mirrored with scale x -1 and
			// shifted right by its own width so its mirrored image stays in view. It sits one full
			// block height up, at the top of block i.
			GameObject overlayBlockEnd = Instantiate(cloudPrefab, overlayContainer.transform);
			RectTransform rectOverlayBlockEnd = overlayBlockEnd.GetComponent<RectTransform>();
			rectOverlayBlockEnd.anchorMax = Vector2.zero;
			rectOverlayBlockEnd.anchorMin = Vector2.zero;
			rectOverlayBlockEnd.pivot = Vector2.zero;
			rectOverlayBlockEnd.localScale = new Vector2(-1, 1);
			rectOverlayBlockEnd.anchoredPosition = new Vector2(rectOverlayBlockEnd.sizeDelta.x, midBlockY * 2 + overlayBlockHeight * i);

			// SetParent keeps the world position by default, so the clouds stay in place and are
			// destroyed with their partner.
			overlayBlockEnd.transform.SetParent(overlayBlockInit.transform);

			overlayBlocks.Add(i, overlayBlockInit);
		}

		//Delete unnecessary blocks
		if (overlayBlocks.ContainsKey(i_start - 1))
		{
			// Only the neighbours one step outside each end of the window are removed per call.
			Destroy(overlayBlocks[i_start - 1]);
			overlayBlocks.Remove(i_start - 1);
		}
		if (overlayBlocks.ContainsKey(currentVisibleBlock + 1))
		{
			Destroy(overlayBlocks[currentVisibleBlock + 1]);
			overlayBlocks.Remove(currentVisibleBlock + 1);
		}

	}

	void AdjustVisibleBlock()
	{
		// current_block is the 1900-unit block at the top edge of the screen, and posY is how far
		// that edge has entered it.
		int current_block = Mathf.FloorToInt((Mathf.Abs(currentY) + screenHeight) / 1900);

		//Primer, si queda visible lo d'adalt, el instanciem
		float posY = Mathf.Abs(currentY) + screenHeight - (1900f * current_block);
		if (current_block > 0)
		{
			float positionBlockY = heightBottomMenu + 1900 * (current_block);
			if (posY < 800)
			{
				// The top block is lowered while it is entering, by 400 at posY 0 down to 0 at
				// posY 800. Example: posY 200 gives 400 - 100 = 300 units down.
				positionBlockY -= 400f - (posY * 0.5f);
			}
			// A missing top block also builds the next three above it, then restores the draw
			// order.
			if (!maps.ContainsKey(current_block))
			{
				for (int i = 0; i <= lineOfBlockSight; i++)
				{
					InstantiateLevelBlock(current_block + i);
				}
				ReorderBlockMaps();
			}
			maps[current_block].GetComponent<RectTransform>().anchoredPosition = new Vector2(0, positionBlockY);
		}

		// bottom_block lies one screen height below the bottom edge, so blocks under the view are
		// rebuilt before they come back into sight.
		int bottom_block = Mathf.FloorToInt((Mathf.Abs(currentY) - screenHeight) / 1900);
		if (bottom_block >= 0)
		{
			if (!maps.ContainsKey(bottom_block))
			{
				for (int i = -lineOfBlockSight; i <= 0; i++)
				{
					InstantiateLevelBlock(bottom_block + i);
				}
				ReorderBlockMaps();
			}
		}

		// The emitter is detached back to mapsContainer and switched off before its block is
		// destroyed below, otherwise Destroy would remove it with the block.
		if(particleEmitterCurrentBlock == current_block + 1 + lineOfBlockSight 
			|| particleEmitterCurrentBlock == bottom_block - 1 - lineOfBlockSight)
        {
			particleEmitterCurrentLevel.SetActive(false);
			particleEmitterCurrentLevel.transform.SetParent(mapsContainer.transform);
			particleEmitterCurrentLevel.GetComponent<ParticleUI>().isActive = false;
		}

		//Borrem els que es poden borrar
		if (maps.ContainsKey(current_block + 1 + lineOfBlockSight))
		{
			// Blocks just beyond the kept range on either side are destroyed together with their
			// button containers.
			Destroy(maps[current_block + 1 + lineOfBlockSight]);
			maps.Remove(current_block + 1 + lineOfBlockSight);
			Destroy(levelBtnsList[current_block + 1 + lineOfBlockSight]);
			levelBtnsList.Remove(current_block + 1 + lineOfBlockSight);
		}
		if (maps.ContainsKey(bottom_block - 1 - lineOfBlockSight))
		{
			Destroy(maps[bottom_block - 1 - lineOfBlockSight]);
			maps.Remove(bottom_block - 1 - lineOfBlockSight);
			Destroy(levelBtnsList[bottom_block - 1 - lineOfBlockSight]);
			levelBtnsList.Remove(bottom_block - 1 - lineOfBlockSight);
		}
	}

	/// <summary>
	/// Puts the player's avatar 50 units above the current level's button, or the level won right
	/// after a win. Called while that level's block is being built.
	/// </summary>
	void InstantiatePlayer()
	{
		// After a win CoreStaticData._level already points at the new level, so the avatar starts
		// on the level just won, ready for MoveToNextLevel. Example: level 16 gives block 1,
		// relative_level 1, child index 0.
		int level = CoreStaticData.just_won ? CoreStaticData._level - 1 : CoreStaticData._level;
		int block_id = Mathf.FloorToInt((level - 1) / 15f);
		int relative_level = level - (15 * block_id);

		// maps and levelBtnsList already hold this block because InstantiateLevelBlock adds both
		// before it loops over the buttons.
		player = Instantiate(PlayerPrefab, Vector3.zero, Quaternion.identity, maps[block_id].transform);

		Vector2 buttonPosition = levelBtnsList[block_id].transform.GetChild(relative_level - 1).GetComponent<RectTransform>().anchoredPosition;
		RectTransform rectPlayer = player.GetComponent<RectTransform>();
		rectPlayer.anchoredPosition = buttonPosition + new Vector2(0, 50);

		// After a win the bounce starts only when MoveToNextLevel finishes, so it does not fight
		// the walk.
		if (!CoreStaticData.just_won)
		{
			StartCoroutine(BounceMainPlayer(rectPlayer));
		}

		//Assign emitter
		if (!particleEmitterCurrentLevel.activeInHierarchy)
		{
			// Parented as the block's first sibling, the emitter renders behind the level buttons,
			// 20 units under the current button.
			particleEmitterCurrentLevel.SetActive(true);
			particleEmitterCurrentLevel.transform.SetParent(maps[block_id].transform);
			particleEmitterCurrentLevel.transform.SetAsFirstSibling();
			RectTransform rectParticle = particleEmitterCurrentLevel.GetComponent<RectTransform>();
			rectParticle.anchoredPosition = buttonPosition - new Vector2(0, 20);
			StartCoroutine(particleEmitterCurrentLevel.GetComponent<ParticleUI>().ConstantEmitter(30, 2));
		}
		
		if(CoreFBManager.instance.FB_profile_pic != null)
        {
			// Index 1 of the prefab's Image components holds the profile picture; the same index
			// is used wherever the avatar picture changes.
			player.GetComponentsInChildren<Image>()[1].sprite = CoreFBManager.instance.FB_profile_pic;
        }
		else
        {
			player.GetComponentsInChildren<Image>()[1].sprite = defaultUserSprite;
		}
		player.AddComponent<Button>();
		// The lambda reads CoreStaticData._level when clicked, so tapping the avatar opens
		// whatever level is current at that moment.
		player.GetComponent<Button>().onClick.AddListener(() =>
		{
			LoadLevelBtn(CoreStaticData._level);
		});
	}

	#region FB

	public void FBBtnSettings()
    {
		// Both friend buttons do nothing when no CoreFBManager exists in the scene.
		if(CoreFBManager.instance == null)
        {
			return;
        }
		if (CoreFBManager.instance.FBconnected)
		{
			LogOutFB();
		}
		else
		{
			ConnectWithFB();
		}
	}

	public void FBBtnPreLevel()
	{
		if (CoreFBManager.instance == null)
		{
			return;
		}
		if (CoreFBManager.instance.FBconnected)
		{
			CoreFBManager.instance.FBAppInvite();
		}
		else
		{
			ConnectWithFB();
		}
	}

	void LogOutFB()
    {
		if (CoreFBManager.instance == null)
		{
			return;
		}
		CoreFBManager.instance.LogOutFB();
        if (player != null)
        {
			// player is null if the current level's block was never built, hence the check.
			player.GetComponentsInChildren<Image>()[1].sprite = defaultUserSprite;
		}
        settingsFBBtn.GetComponentInChildren<Text>().text = "Connect";
		StartCoroutine(DisplayTopMessage("Successfully disconnected"));
	}

	void InstantiateFriend(string friend_id)
	{
		// Friends without a loaded picture are skipped; WaitForFBConnection calls this again once
		// friend data has loaded.
		if (!CoreFBManager.instance.FB_friends_pics.ContainsKey(friend_id))
		{
			return;
		}

		int level = CoreFBManager.instance.FB_friends_levels[friend_id];
		int block_id = Mathf.FloorToInt((level - 1) / 15f);
		int relative_level = level - (15 * block_id);

		// A friend on a block that is not built is skipped here and placed later, when
		// InstantiateLevelBlock builds that block.
		if (!maps.ContainsKey(block_id))
		{
			return;
		}

		GameObject friend = Instantiate(PlayerPrefab, Vector3.zero, Quaternion.identity, maps[block_id].transform);

		Vector2 buttonPosition = levelBtnsList[block_id].transform.GetChild(relative_level - 1).GetComponent<RectTransform>().anchoredPosition;
		friend.GetComponent<RectTransform>().anchoredPosition = buttonPosition + new Vector2(0, 50);
		friend.GetComponentsInChildren<Image>()[1].sprite = CoreFBManager.instance.FB_friends_pics[friend_id];
		// The third Image of the avatar prefab is tinted cyan to set friends apart from the
		// player.
		friend.GetComponentsInChildren<Image>()[2].color = new Color(0, 1, 1, 1);

		if (CoreFBManager.instance.FB_friends_current_avatar.ContainsKey(friend_id))
        {
			// The registry keeps only the newest avatar object for each friend id.
			CoreFBManager.instance.FB_friends_current_avatar[friend_id] = friend;
        }
        else
        {
			CoreFBManager.instance.FB_friends_current_avatar.Add(friend_id, friend);
		}
	}

    #endregion

	IEnumerator BounceMainPlayer(RectTransform rect)
	{
		float t = 0;
		float s = 1.5f;
		float jump = 20;
		Vector2 initPos = rect.anchoredPosition;
		// Loops until the avatar is destroyed; Unity's overloaded null check turns true after
		// destruction. The curve is sampled over a 1.5-second cycle and scaled to a 20-unit jump.
		while (rect != null)
		{
			t += Time.deltaTime;
			rect.anchoredPosition = new Vector2(initPos.x, initPos.y + BouncePlayerAC.Evaluate(t / s) * jump);
			yield return null;
			if (t > s)
			{
				t = 0;
			}
		}
	}

	void InstantiateLevelBlock(int block_id)
	{
		// Blocks may go one past max_block_id, so the map shows a locked block above the last
		// level.
		if (block_id < 0 || block_id > max_block_id + 1 || maps.ContainsKey(block_id))
		{
			return;
		}

		// Both dictionaries are filled before the button loop, because InstantiatePlayer and
		// InstantiateFriend look the block up in them.
		GameObject block = Instantiate(MapPrefab, Vector3.zero, Quaternion.identity, mapsContainer.transform);
		GameObject blockLevelBtns = Instantiate(LevelBtnsPrefab, Vector3.zero, Quaternion.identity, block.transform);
		maps.Add(block_id, block);

		levelBtnsList.Add(block_id, blockLevelBtns);

		RectTransform rect = block.GetComponent<RectTransform>();
		// Blocks are spaced 1900 units apart but are 2048 tall, so neighbours overlap;
		// ReorderBlockMaps decides which one covers.
		float anchorY = heightBottomMenu;
		if (block_id > 0)
			anchorY += 1900 * block_id;
		rect.anchoredPosition = new Vector2(0, anchorY);
		rect.sizeDelta = new Vector2(0, 2048);
		blockLevelBtns.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 20);

		int i = 1;
		// Saved history is a JSON object keyed by level number; an empty object stands in when
		// nothing is stored.
		JSONNode jsonHistory = JSON.Parse("{}");
		if (PlayerPrefs.HasKey("corehistory"))
			jsonHistory = JSON.Parse(PlayerPrefs.GetString("corehistory"));
		// Buttons are numbered in child order, so the nth child of block b is level b·15 + n.
		foreach (Transform child in blockLevelBtns.transform)
		{
			int level_value = block_id * 15 + i;
			GameObject child_go = child.gameObject;
			//Image path
			Sprite spriteLevel = level_active_sprite;
			// Levels above the current one are locked and lose their number, earlier ones show as
			// done, and the current one shows as active.
			if (level_value > CoreStaticData._level)
			{
				spriteLevel = level_locked_sprite;
			}
			else if (level_value < CoreStaticData._level)
			{
				spriteLevel = level_done_sprite;
			}
			child_go.GetComponent<Image>().sprite = spriteLevel;
			//Text
			if (level_value > CoreStaticData._level)
			{
				Destroy(child_go.GetComponentInChildren<Text>().gameObject);
			}
			else
			{
				child_go.GetComponentInChildren<Text>().text = level_value.ToString();
			}

			//Endpoints
			child_go.GetComponent<Button>().onClick.AddListener(() =>
			{
				// level_value is declared inside the loop body, so each listener captures its own
				// level.
				LoadLevelBtn(level_value);
			});

			if (level_value < CoreStaticData._level)
			{
				//AddHistroy
				int res = 0;
				// Element 0 of a level's history entry is its star count; 0 or missing adds no
				// stars.
				if (jsonHistory[level_value.ToString()][0] != null && jsonHistory[level_value.ToString()][0].AsInt != 0)
				{
					res = jsonHistory[level_value.ToString()][0].AsInt;
					// One star sits centred; two stars sit at ±25 and tilt ±15°; three or more add
					// a centred star and two smaller ones at ±35 tilted ±20°.
					RectTransform star = InstantiateStarLevel(child_go.transform);
					if (res == 2)
					{
						star.anchoredPosition = new Vector2(-25, 37);
						star.sizeDelta = new Vector2(38, 38);
						star.localEulerAngles = new Vector3(0, 0, 15);
					}
					else
					{
						star.anchoredPosition = new Vector2(0, 43);
					}
					if (res > 1)
					{
						star = InstantiateStarLevel(child_go.transform);
						if (res == 2)
						{
							star.anchoredPosition = new Vector2(25, 37);
							star.sizeDelta = new Vector2(38, 38);
							star.localEulerAngles = new Vector3(0, 0, -15);
						}
						else
						{
							star.anchoredPosition = new Vector2(-35, 30);
							star.sizeDelta = new Vector2(35, 35);
							star.localEulerAngles = new Vector3(0, 0, 20);
							star = InstantiateStarLevel(child_go.transform);
							star.anchoredPosition = new Vector2(35, 30);
							star.sizeDelta = new Vector2(35, 35);
							star.localEulerAngles = new Vector3(0, 0, -20);
						}
					}
				}
			}

			// Same rule as InstantiatePlayer: the avatar goes on the level just won after a win,
			// otherwise on the current level.
			if ((!CoreStaticData.just_won && level_value == CoreStaticData._level) || (CoreStaticData.just_won && level_value == CoreStaticData._level - 1))
			{
				InstantiatePlayer();
			}

			//FB stuff
			if (CoreFBManager.instance != null)
			{
				if (CoreFBManager.instance.FBconnected)
				{
					// Friends are placed while the block is built, so any friend whose level is on
					// this block appears with it.
					foreach(KeyValuePair<string, int> friend in CoreFBManager.instance.FB_friends_levels)
                    {
                        if(friend.Value == level_value)
                        {
							InstantiateFriend(friend.Key);
                        }
                    }
				}
			}

			i++;
		}
	}

	RectTransform InstantiateStarLevel(Transform trans, bool full = true)
	{
		GameObject star = Instantiate(starLevelPrefab, Vector3.zero, Quaternion.identity, trans);
		if (!full)
		{
			star.GetComponent<Image>().sprite = smallStarEmpty;
			star.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.5f);
		}
		RectTransform rectStar = star.GetComponent<RectTransform>();
		rectStar.localScale = Vector2.one;
		return rectStar;
	}

	void ReorderBlockMaps()
	{
		int count = maps.Count;
		if (count == 0)
		{
			return;
		}
		// Sorting by descending key and then moving each block to last sibling in that order
		// leaves block 0 last. Lower blocks therefore draw over the overlapping bottom edge of the
		// block above.
		maps = maps.OrderByDescending(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
		foreach (KeyValuePair<int, GameObject> map in maps)
		{
			maps[map.Key].transform.SetAsLastSibling();
		}
	}

	public void LoadLevelBtn(int level)
	{
		// Taps that end a drag or land during a panel animation do not open a level.
		if (movingMap || movingAnimation)
		{
			return;
		}
		// Locked levels cannot be opened.
		if (level > CoreStaticData._level)
			return;

		isOnMap = false;
		// The panel is rebuilt only when another level is picked, which keeps the footer from
		// being rebuilt again.
		if (chosen_level != level)
		{
			chosen_level = level;
			BuildPreLevel();
		}

		StartCoroutine(ShowPreLevel());
	}

	void BuildTargetPreLevel(int score)
	{
		//Target
		int block_id = Mathf.FloorToInt((CoreStaticData._chosen_level - 1) / 15f) + 1;
		// Level data is split into one JSON asset per 15 levels and indexed from 1. Example: level
		// 37 gives 2 + 1 = 3.
		JSONNode jsonGame = JSON.Parse(CoreStaticData.CoreGameJSON_levels[block_id].text);
		string current_level = CoreStaticData._chosen_level.ToString();
		//If no target, do not instantiate
		if(jsonGame[current_level]["tg"] == null)
        {
			return;
        }
		prePlayTargetContainer.GetComponentsInChildren<Text>()[0].text = "Size:";
		// The first target entry's second value is a cell count shown as a square side. Example:
		// 64 gives "8x8".
		int size = jsonGame[current_level]["tg"][0][1].AsInt;
		string sizeText = Mathf.RoundToInt(Mathf.Sqrt(size)).ToString();
		prePlaySize.text = (sizeText + "x" + sizeText);
		prePlayScore.text = score.ToString();
	}
	void BuildPreLevel()
	{
		// The board scene reads _chosen_level to know which level to play.
		CoreStaticData._chosen_level = chosen_level;

		LevelTitle.text = "Level " + chosen_level;
		int[] starsAndPoints = CoreSaveManager.GetStarsAndPointsFromLevel(chosen_level);
		// starsAndPoints[0] is the star count and [1] the points; stars beyond the count show
		// empty.
		for (int i = 0; i < 3; i++)
		{
			if (i < starsAndPoints[0])
			{
				prePlayStars[i].sprite = bigStarFull;
			}
			else
			{
				prePlayStars[i].sprite = bigStarEmpty;
			}
		}
		BuildTargetPreLevel(starsAndPoints[1]);
		BuildSocialFooter();
	}

	void BuildSocialFooter()
    {
		// Destroy takes effect at the end of the frame, so old panels still exist while the new
		// ones are added.
		foreach(Transform child in podiumFooter.transform)
        {
			Destroy(child.gameObject);
        }
		if (CoreFBManager.Instance != null && CoreFBManager.Instance.FBconnected)
		{
			FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Invite";
			// The podium lists only friends whose current level is past the chosen one and whose
			// saved history in "json_friends" has an entry for it.
			if (PlayerPrefs.HasKey("json_friends") && CoreFBManager.Instance.FB_friends_levels.Count > 0)
			{
				JSONNode jsonFriends = JSON.Parse(PlayerPrefs.GetString("json_friends"));

				int friendsCount = jsonFriends.Count;
				List<string> fb_ids = new List<string>(CoreFBManager.Instance.FB_friends_levels.Keys);
				Dictionary<string, int> tempFbFriends = new Dictionary<string, int>();

				foreach (string fb_id in fb_ids)
				{
					int currentLevel = CoreFBManager.Instance.FB_friends_levels[fb_id];
					if (currentLevel > chosen_level)
					{
						for (int i = 0; i < friendsCount; i++)
						{
							if (fb_id == jsonFriends[i]["id"].Value)
							{
								if (jsonFriends[i]["h"] != null)
								{
									if (jsonFriends[i]["h"][chosen_level.ToString()] != null)
									{
										// Element 1 of a friend's history entry for the level is
										// used as their points.
										tempFbFriends.Add(fb_id, jsonFriends[i]["h"][chosen_level.ToString()][1].AsInt);
									}
								}
								break;
							}
						}
					}
				}
				if (tempFbFriends.Count > 0)
				{
					float initPos = 0f;
					// Panels are laid out in order of points, highest first.
					tempFbFriends = tempFbFriends.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
					foreach (KeyValuePair<string, int> friend in tempFbFriends)
					{
						string friend_id = friend.Key;
						int friend_points = friend.Value;
						GameObject friendPanel = Instantiate(friendStatPrefab, Vector2.zero, Quaternion.identity, podiumFooter.transform);
						RectTransform rectFriend = friendPanel.GetComponent<RectTransform>();
						rectFriend.anchoredPosition = new Vector2(initPos, 0);
						if (CoreFBManager.Instance.FB_friends_pics.ContainsKey(friend_id))
						{
							friendPanel.GetComponentInChildren<Image>().sprite = CoreFBManager.Instance.FB_friends_pics[friend_id];
						}
						if (CoreFBManager.Instance.FB_friends_names.ContainsKey(friend_id))
						{
							friendPanel.GetComponentsInChildren<Text>()[0].text = CoreFBManager.Instance.FB_friends_names[friend_id];
						}
						friendPanel.GetComponentsInChildren<Text>()[1].text = friend_points.ToString();
						// Panels sit side by side; the summed width becomes the podium width.
						initPos += rectFriend.sizeDelta.x;
					}
					podiumFooter.GetComponent<RectTransform>().sizeDelta = new Vector2(initPos, 100);
				}
			}
		} else
        {
			FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Connect";
		}
    }

	IEnumerator ShowPreLevel()
	{
		// movingAnimation stays true for 1.4 seconds, blocking LoadLevelBtn and ClosePreLevel
		// until the panel is settled.
		movingAnimation = true;
		yield return new WaitForSeconds(.4f);
		PlaySound("open");
		prePlayContainer.SetActive(true);
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(prePlayBG, true, .6f, .7f));
		// The body starts 800 units to the right, one UI width, and slides in.
		prePlayBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, 140);
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(prePlayBody, new Vector2(0, 140), MoveWithBounce, .4f));
		playBtn.GetComponent<RectTransform>().localScale = Vector3.zero;
		prePlayFooter.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -screenHeight * 0.5f - 200);
		yield return new WaitForSeconds(.3f);
		// The footer slides up only for levels above 1; for level 1 it stays below the screen.
		if(chosen_level > 1)
        {
			StartCoroutine(CoreStaticMove.MoveObjectFromAToB(prePlayFooter, new Vector2(0, -330), MoveWithBounce, .4f));
		}
		StartCoroutine(CoreStaticMove.ChangeObjectScale(playBtn, 1f, MoveWithBounce, .3f));
		yield return new WaitForSeconds(.7f);
		movingAnimation = false;
	}
	public void StartLevel()
	{
		PlaySound("start");
		StartCoroutine(LoadScene());
	}

	IEnumerator LoadScene()
	{
		// The loading screen fades in over 0.5 seconds while the music fades over 0.4, then the
		// board scene loads.
		CanvasGroup cg = LoadingScreen.GetComponent<CanvasGroup>();
		cg.alpha = 0;
		LoadingScreen.SetActive(true);
		float t = 0;
		float s = .5f;

		if (CoreMusicManager.instance != null)
		{
			StartCoroutine(CoreMusicManager.instance.FadeOut(s * 0.8f));
		}

		while (t < s)
		{
			t += Time.deltaTime;
			cg.alpha = t / s;
			yield return null;
		}
		cg.alpha = 1;
		SceneManager.LoadScene("Board");
	}

	public void ClosePreLevel()
	{
		// Closing is ignored while the panel is still opening.
		if (movingAnimation)
		{
			return;
		}
		PlaySound("close");
		StartCoroutine(HidePreLevel());
	}

	IEnumerator HidePreLevel()
	{
		movingAnimation = true;
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(prePlayBG, false, 0, .7f));
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(prePlayBody, new Vector2(-800, 140), LeaveWithBounce, .4f));
		// The footer leaves to the same below-screen spot ShowPreLevel starts it from.
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(prePlayFooter, new Vector2(0, -screenHeight * 0.5f - 200), LeaveWithBounce, .4f));
		yield return new WaitForSeconds(.7f);
		prePlayContainer.SetActive(false);
		movingAnimation = false;
		// Map input is restored only after the panel is fully hidden.
		isOnMap = true;
	}

	void SwitchCanvasParent(GameObject target, GameObject container)
	{
		target.transform.SetParent(container.transform);
		RectTransform targetRect = target.GetComponent<RectTransform>();
		float oldScale = targetRect.localScale.x;
		float oldX = targetRect.anchoredPosition.x;
		float oldY = targetRect.anchoredPosition.y;
		// The anchored position is divided by the old uniform scale before the scale is reset to
		// 1. Example: scale 2 at (100, 50) becomes (50, 25).
		targetRect.anchoredPosition = new Vector2(oldX / oldScale, oldY / oldScale);
		targetRect.localScale = Vector2.one;
	}



	IEnumerator ShowDialog(string message, float height, Sprite character = null)
	{
		// Waits for any running animation or open dialog, so dialogs queue up instead of
		// overlapping.
		while (movingAnimation || dialogVisible)
		{
			yield return new WaitForEndOfFrame();
		}
		isOnMap = false;
		dialogText.text = message;
		if (character != null)
		{
			dialogCharacter.GetComponent<Image>().sprite = character;
		}
		dialogVisible = true;
		movingAnimation = true;
		dialogContainer.SetActive(true);
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(dialogBG, true, .6f, .7f));
		// height is the y at which the dialog body rests.
		dialogBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, height);
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(dialogBody, new Vector2(0, height), MoveWithBounce, .4f));
		yield return new WaitForSeconds(.7f);
		movingAnimation = false;
	}

	public void CloseDialog()
	{
		PlaySound("close");
		StartCoroutine(HideDialog());
	}

	IEnumerator HideDialog()
	{
		// A close tapped during the opening animation waits for it to finish instead of being
		// dropped.
		while (movingAnimation)
		{
			yield return new WaitForEndOfFrame();
		}
		movingAnimation = true;
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(dialogBG, false, 0, .7f));
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(dialogBody, new Vector2(-800, dialogBody.GetComponent<RectTransform>().anchoredPosition.y), LeaveWithBounce, .4f));
		yield return new WaitForSeconds(.7f);
		dialogContainer.SetActive(false);
		movingAnimation = false;
		dialogVisible = false;
		isOnMap = true;
	}

	public void OpenSettings()
	{
		// The label is refreshed on each opening because the connection state can change while the
		// panel is closed.
		if (movingAnimation)
		{
			return;
		}

		PlaySound("open");

		if (CoreFBManager.instance != null && CoreFBManager.instance.FBconnected)
		{
			settingsFBBtn.GetComponentInChildren<Text>().text = "Disconnect";
		}
		else
		{
			settingsFBBtn.GetComponentInChildren<Text>().text = "Connect";
		}

		isOnMap = false;
		StartCoroutine(ShowSettings());
	}

	public void CloseSettings()
	{
		PlaySound("close");
		StartCoroutine(HideSettings());
	}

	IEnumerator ShowSettings()
	{
		movingAnimation = true;
		settingsContainer.SetActive(true);
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(settingsBG, true, .6f, .7f));
		settingsBody.GetComponent<RectTransform>().anchoredPosition = new Vector2(800, 0);
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(settingsBody, new Vector2(0, 0), MoveWithBounce, .4f));
		yield return new WaitForSeconds(.7f);
		movingAnimation = false;
	}

	IEnumerator HideSettings()
	{
		while (movingAnimation)
		{
			yield return new WaitForEndOfFrame();
		}
		movingAnimation = true;
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(settingsBG, false, 0, .7f));
		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(settingsBody, new Vector2(-800, 0), LeaveWithBounce, .4f));
		yield return new WaitForSeconds(.7f);
		settingsContainer.SetActive(false);
		movingAnimation = false;
		isOnMap = true;
	}

	//Move Stuff

	IEnumerator MoveMapToLevel(int level, float second, bool openPrePlay = false)
	{
		movingAnimation = true;
		// The destination uses CoreStaticData._level; the level argument only picks which
		// pre-level panel opens at the end.
		int block_id = Mathf.FloorToInt((CoreStaticData._level - 1) / 15f);
		int relative_level = CoreStaticData._level - (15 * block_id);

		float destinyY = heightBottomMenu
			+ 1900 * block_id
			+ Mathf.Abs(levelBtnsList[block_id].transform.GetChild(relative_level - 1).GetComponent<RectTransform>().anchoredPosition.y)
			- screenHeight * 0.5f;
		// The speed is set so currentY ends at -destinyY. Example: currentY -1000, destinyY 2500,
		// 2 s: (1000 - 2500)/2 = -750 per second, which reaches -2500. Hitting either limit stops
		// the move early.
		float yPerSecond = (Mathf.Abs(currentY) - destinyY) / second;
		float t = 0;
		while (t <= second)
		{
			t += Time.deltaTime;
			currentY += yPerSecond * Time.deltaTime;
			if (currentY > 0)
			{
				currentY = 0;
				break;
			}
			else if (currentY < maxY)
			{
				currentY = maxY;
				break;
			}
			mapsRect.anchoredPosition = new Vector2(0, currentY);

			overlayContainer.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, currentY * 2);

			AdjustVisibleBlock();
			InstantiateOnOverlay();

			yield return null;
		}
		movingAnimation = false;

		// The map stays as it is; only the pre-level panel opens.
		if (openPrePlay)
		{
			LoadLevelBtn(level);
		}
	}

	IEnumerator MinimizeObject(GameObject target, float seconds, float delay)
	{
		yield return new WaitForSeconds(delay);
		RectTransform rect = target.GetComponent<RectTransform>();
		float size = rect.localScale.x;
		float t = 0;
		while (t <= seconds)
		{
			// Scale drops linearly by one unit per `seconds` from its current value, then snaps to
			// zero at the end.
			size -= (Time.deltaTime / seconds);
			rect.localScale = new Vector2(size, size);
			t += Time.deltaTime;
			yield return null;
		}
		rect.localScale = new Vector2(0, 0);
	}

	IEnumerator MoveToNextLevel(bool showNextLevelPreplay = true)
	{
		// Dragging is blocked so it cannot fight the 2-second scroll.
		canMoveMap = false;
		// CoreStaticData._level is already the new level here, while the avatar stands on the
		// previous one.
		int block_id = Mathf.FloorToInt((CoreStaticData._level - 1) / 15f);
		int relative_level = CoreStaticData._level - (15 * block_id);
		Transform blockTrans = levelBtnsList[block_id].transform;
		RectTransform rectNewBtn = blockTrans.GetChild(relative_level - 1).GetComponent<RectTransform>();
		Vector2 newBtnPosition = rectNewBtn.anchoredPosition;
		Vector2 goToPoint = newBtnPosition + new Vector2(0, 50);
		// A first level of a block lies in the next block, 1900 units above the avatar's current
		// parent, so the target is raised by that much in the old block's coordinates.
		if (relative_level == 1)
		{
			goToPoint += new Vector2(0, 1900);
		}

		StartCoroutine(CoreStaticMove.MoveObjectFromAToB(player, goToPoint, SmoothStartAndEnd, 2f));
		StartCoroutine(MoveMapToLevel(CoreStaticData._level, 2, false));
		StartCoroutine(SmashNewLevel(rectNewBtn, blockTrans));
		// After the 2-second walk it waits one more frame and then until MoveMapToLevel clears
		// movingAnimation.
		yield return new WaitForSeconds(2f);
		yield return null;
		while (movingAnimation)
		{
			yield return null;
		}
		if (relative_level == 1)
		{
			// The avatar moves to the new block's hierarchy, keeping its world position, so it is
			// destroyed with that block later.
			player.transform.SetParent(maps[block_id].transform);
		}
		if (particleEmitterCurrentLevel != null)
		{
			// The emitter follows to 20 units under the new button, drawn behind it, and its block
			// index is updated for AdjustVisibleBlock.
			particleEmitterCurrentLevel.transform.SetParent(maps[block_id].transform);
			particleEmitterCurrentLevel.transform.SetAsFirstSibling();
			particleEmitterCurrentLevel.GetComponent<RectTransform>().anchoredPosition = newBtnPosition - new Vector2(0, 20);
			particleEmitterCurrentBlock = block_id;
		}
		if (player != null)
		{
			StartCoroutine(BounceMainPlayer(player.GetComponent<RectTransform>()));
		}
		if (showNextLevelPreplay)
		{
			// After a win the pre-level panel of the new level opens by default.
			LoadLevelBtn(CoreStaticData._level);
		}
		canMoveMap = true;
	}

	IEnumerator SmashNewLevel(RectTransform rect, Transform trans)
	{
		bool particled = false;
		float s = 1.5f;
		rect.localScale = new Vector2(s, s);
		float t = 0;
		float seconds = 1f;
		while (t < seconds)
		{
			t += Time.deltaTime;
			// Scale shrinks from 1.5 by half the curve value, reaching 1 when the curve ends at 1.
			s = (1.5f) - (SmashMove.Evaluate(t / seconds) * 0.5f);
			rect.localScale = new Vector2(s, s);
			// The burst fires once, at 90% of the animation, at the button's position in its
			// block.
			if (t > seconds * 0.9f && !particled) //Main particle
			{
				particled = true;
				GameObject particleInstance = Instantiate(particlePrefab, Vector3.zero, Quaternion.identity, trans);
				RectTransform particleRect = particleInstance.GetComponent<RectTransform>();
				particleRect.anchorMax = new Vector2(0.5f, 0);
				particleRect.anchorMin = new Vector2(0.5f, 0);
				particleRect.pivot = new Vector2(0.5f, 0.5f);
				particleRect.anchoredPosition = rect.anchoredPosition;
				particleInstance.GetComponent<ParticleUI>().StarsBurstEmitter(4, 30);
			}
			yield return null;
		}
	}

	IEnumerator DisplayTopMessage(string text)
	{
		PlaySound("open");
		GameObject message = Instantiate(topMessagePrefab, menuCanvas.transform);
		message.GetComponentInChildren<Text>().text = text;
		RectTransform rect = message.GetComponent<RectTransform>();
		rect.localScale = Vector2.one;
		float speed = 5;
		float originY = 150;
		float y = originY;
		float targetY = 20;
		// Lerp only approaches its target, so each loop ends near it: inside 5% of 20 on the way
		// in and of 150 on the way out.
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
		// Each call makes and destroys its own message, so messages can overlap.
		Destroy(message);
	}

	void OpenFullScreen(GameObject fullscreen)
	{
		isOnMap = false;
		// isOnMap false stops map scrolling while the fullscreen view is open.
		touchException = true;
		fullscreenOpened = fullscreen;
		fullscreenOpened.SetActive(true);
	}
	public void CloseFullScreen()
	{
		// Does nothing when no fullscreen view was opened.
		if (fullscreenOpened == null)
		{
			return;
		}
		else
		{
			isOnMap = true;
			fullscreenOpened.SetActive(false);
		}
	}

	void ConnectWithFB()
	{
		// LoginWithFB starts the connection; the coroutine polls the manager's flags until it
		// ends.
		CoreFBManager.instance.LoginWithFB();
		StartCoroutine(WaitForFBConnection());
	}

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
		settingsFBBtn.GetComponentInChildren<Text>().text = "Disconnect";
		FBConnectPrePlayBtn.GetComponentInChildren<Text>().text = "Invite";
		// The avatar picture is updated only once the profile picture has arrived.
		while (CoreFBManager.instance.FB_profile_pic == null)
		{
			yield return null;
		}
		if (player != null)
		{
			player.GetComponentsInChildren<Image>()[1].sprite = CoreFBManager.instance.FB_profile_pic;
		}

        // Friends are placed only after friend data has loaded; those on unbuilt blocks are
        // skipped until the block is built.
        while (!CoreFBManager.instance.friends_data_loaded)
        {
            yield return null;
        }

		foreach (KeyValuePair<string, int> friendIdLevel in CoreFBManager.instance.FB_friends_levels)
		{
			InstantiateFriend(friendIdLevel.Key);
		}

		// An open pre-level panel gets its podium rebuilt with the new friend data.
		if (prePlayContainer.activeSelf)
        {
			BuildSocialFooter();
        }
	}

	public void GA(string page, string action = "", string label = "", int value = 0)
	{
		// Reuses an existing analytics instance; otherwise it fills the prefab with app details
		// before creating one.
		ga = GoogleAnalyticsV4.getInstance();
		if (ga == null)
		{
			googleAnalyticsPrefab.bundleVersion = Application.version;
			googleAnalyticsPrefab.productName = Application.productName;
			googleAnalyticsPrefab.bundleIdentifier = Application.identifier;
			ga = Instantiate(googleAnalyticsPrefab, Vector3.zero, Quaternion.identity);
		}
		// An empty action logs a screen view; any other value logs an event.
		if (action == string.Empty)
		{
			ga.LogScreen(page);
		}
		else
		{
			ga.LogEvent(page, action, label, value);
		}
	}

	public void PlaySound(string sound)
	{
		// Sounds are skipped when no sound manager exists.
		if (CoreSoundManager.instance == null)
			return;

		CoreSoundManager.instance.PlaySound(sound);
	}
}
