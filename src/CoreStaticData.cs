using System.Collections.Generic;
using UnityEngine;
using Firebase.Analytics;

public class CoreStaticData : MonoBehaviour {
	public static bool gameHasStarted = false;


	public static bool just_won = false;


	/// <summary>
	/// Set elsewhere; Load caps _level by it, so it must be set before Load runs.
	/// </summary>
	public static int _totalLevel; 			/* Number of total levels in the game */
	public static int _chosen_level;
	public static int _level; 				/* Highest level reached by the player */
	public static int _stars;
	/// <summary>
	/// The player's id in the requests to the game's server.
	/// </summary>
	public static string _userName = "player";


	/* GAME JSON */
	public static string CoreGameJSON = "{}";
	public static Dictionary<int, TextAsset> CoreGameJSON_levels = new Dictionary<int, TextAsset>();

	/// <summary>
	/// Bonus name to count, loaded from the "bonus" pairs of the core save.
	/// </summary>
	public static Dictionary<string, int> Bonus = new Dictionary<string, int>();


	/* Popups */
	public static string init_json_msg = @"[{""from"":""loop"",""msg"":""Hi! Welcome to Word Search Hero. Any questions? Drop us a message! :) Enjoy!""}]";


	/* Banner */
	public static bool bannerIsShown = false;


	/* Options */
	public static bool hasNotifications;
	public static bool hasSound;
	public static bool hasMusic;


	/* Stars */
	public static int starsOfThisLevel = 0;
	public static bool previousLevelWasAlreadyDone = false;
	/// <summary>
	/// Hint indices used on the current level; SaveLevel swaps it to the next level's after saving.
	/// </summary>
	public static int[] hints_already_used;
}
