/*
 * Signs the player in through FB and keeps the result in flags and dictionaries keyed by friend
 * id. LoginWithFB clears the error flag and sets connectingToFB until OnLogin is called back. On
 * success OnLogin fills the picture, name and level dictionaries and writes each friend's id and
 * history to the PlayerPrefs key "json_friends". LogOutFB undoes all of this, destroying the
 * avatar objects as well.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using Facebook;

/// <summary>
/// Facebook sign-in: the player's picture and the friends' names, pictures, levels and per-level
/// history (PlayerPrefs "json_friends", [{"id":ID,"h":{"LEVEL":[stars,score]}}]). The first instance
/// is kept across scenes.
/// </summary>
public class CoreFBManager : MonoBehaviour {

	public static CoreFBManager instance;
	public static CoreFBManager Instance { get { return instance; } }

	[HideInInspector] public bool FBconnected = false;
	[HideInInspector] public bool connectingToFB = false;
	[HideInInspector] public bool errorconnecting = false;
	[HideInInspector] public bool friends_data_loaded = false;
	[HideInInspector] public Sprite FB_profile_pic;
	public Dictionary<string, Sprite> FB_friends_pics = new Dictionary<string, Sprite>();
	public Dictionary<string, string> FB_friends_names = new Dictionary<string, string>();
	public Dictionary<string, int> FB_friends_levels = new Dictionary<string, int>();
	public Dictionary<string, GameObject> FB_friends_current_avatar = new Dictionary<string, GameObject>();

	private void Awake()
	{
		// A second instance destroys its own object. Only the first one survives a later load of a
		// scene that holds another copy.
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);
	}

	public void LoginWithFB()
	{
		connectingToFB = true;
		errorconnecting = false;
		FB.LogIn(OnLogin);
	}

	void OnLogin(bool signedIn)
	{
		connectingToFB = false;
		// A failed sign-in leaves FBconnected and the dictionaries as they were and only raises
		// errorconnecting.
		if (!signedIn)
		{
			errorconnecting = true;
			return;
		}
		FBconnected = true;
		FB_profile_pic = FB.Picture(FB.userId);

		JSONNode json_friends = JSON.Parse("[]");
		foreach (FBFriend friend in FB.friends)
		{
			FB_friends_names[friend.id] = friend.name;
			FB_friends_pics[friend.id] = FB.Picture(friend.id);
			FB_friends_levels[friend.id] = friend.level;
			// With SimpleJSON, index -1 on an array appends a new element, and the next line
			// writes "h" into that last element. Two friends therefore give
			// [{"id":A,"h":...},{"id":B,"h":...}].
			json_friends[-1]["id"] = friend.id;
			json_friends[json_friends.Count - 1]["h"] = friend.history;
		}
		// Entries for friends missing from this sign-in are overwritten only if the id reappears;
		// otherwise they stay in the dictionaries.
		PlayerPrefs.SetString("json_friends", json_friends.ToString());
		friends_data_loaded = true;
	}

	public void LogOutFB()
	{
		FB.LogOut();
		FBconnected = false;
		friends_data_loaded = false;
		FB_profile_pic = null;
		// The avatar objects are destroyed before their dictionary is cleared, so no GameObject is
		// left behind without an entry.
		foreach (GameObject avatar in FB_friends_current_avatar.Values)
		{
			Destroy(avatar);
		}
		FB_friends_current_avatar.Clear();
		FB_friends_pics.Clear();
		FB_friends_names.Clear();
		FB_friends_levels.Clear();
		PlayerPrefs.DeleteKey("json_friends");
	}

	public void FBAppInvite()
	{
		FB.AppInvite();
	}
}
