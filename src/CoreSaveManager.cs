/*
 * Static helpers that keep player progress as JSON in PlayerPrefs. "coresave" holds the reached
 * level, the star total and [name, amount] bonus pairs, and "corehistory" maps level numbers, as
 * strings, to [stars, points, hints] arrays. Load copies the save into CoreStaticData at startup.
 * SaveLevel and AddRemoveBonus change both CoreStaticData and the saved strings, and
 * GetStarsAndPointsFromLevel reads one level back. Each method parses the whole string, edits it
 * and writes it all back.
 */
using UnityEngine;
using SimpleJSON;

public class CoreSaveManager : MonoBehaviour {

	/// <summary>
	/// Defaults for a first run; its bonus list is empty, so the merge in Load adds no entries.
	/// </summary>
	public static string init_coresave = "{\"level\":\"0\",\"stars\":\"0\",\"coins\":\"0\",\"rank\":\"1\",\"lives\":\"5\",\"xp\":\"0\",\"session\":\"0\",\"dsession\":\"0\",\"T\":\"0\",\"bonus\":[],\"lastseen\":\"0\"}";

	public static void Load()
	{
		JSONNode json_coresave = JSON.Parse(init_coresave);
		if (PlayerPrefs.HasKey("coresave"))
		{
			json_coresave = JSON.Parse(PlayerPrefs.GetString("coresave"));
		}
		else
		{
			PlayerPrefs.SetString("update", json_coresave.ToString());
		}

		// The save stores the last completed level, and _level is the one after it, capped at
		// _totalLevel. Example: a stored 4 gives 5.
		CoreStaticData._level = json_coresave["level"].AsInt + 1;
		if (CoreStaticData._level > CoreStaticData._totalLevel)
		{
			CoreStaticData._level = CoreStaticData._totalLevel;
		}

		JSONNode json_history = JSON.Parse("{}");
		if (PlayerPrefs.HasKey("corehistory"))
		{
			json_history = JSON.Parse(PlayerPrefs.GetString("corehistory"));
		}

		int new_stars = 0;
		// Stars are recounted from the history when the total is missing, and once while the
		// "star_bugfix" key is absent. Example: history {"0":[3,...],"1":[2,...]} with _level 5
		// gives 5.
		if (json_coresave["stars"] == null || (!PlayerPrefs.HasKey("star_bugfix")))
		{
			if (PlayerPrefs.HasKey("corehistory"))
			{
				for (int level = 0; level < CoreStaticData._level; level++)
				{
					if(json_history[level.ToString()] != null)
					{
						new_stars += json_history[level.ToString()][0].AsInt;
					}
				}
			}
			json_coresave["stars"].AsInt = new_stars;
			if (!PlayerPrefs.HasKey("star_bugfix"))
			{
				PlayerPrefs.SetString("star_bugfix", "1");
			}
		}
		CoreStaticData._stars = json_coresave["stars"].AsInt;

		JSONNode json_base = JSON.Parse(init_coresave);
		// A missing bonus list takes the default one; otherwise each default bonus name not found
		// in the save is appended with its default pair.
		if (json_coresave["bonus"] == null)
		{
			json_coresave["bonus"] = json_base["bonus"];
		}
		else
		{
			int json_base_count = json_base["bonus"].Count;
			int json_coresave_count = json_coresave["bonus"].Count;

			for (int i = 0; i < json_base_count; i++)
			{
				string bonus = json_base["bonus"][i][0].Value;
				bool bonus_exists = false;
				for (int j = 0; j < json_coresave_count; j++)
				{
					if(json_coresave["bonus"][j][0].Value == bonus)
					{
						bonus_exists = true;
						break;
					}
				}
				if (!bonus_exists)
				{
					json_coresave["bonus"][-1] = json_base["bonus"][i];
				}
			}
		}
		PlayerPrefs.SetString("coresave", json_coresave.ToString());


		// Rebuilt from [name, amount] pairs; a name stored twice would make Dictionary.Add throw.
		CoreStaticData.Bonus.Clear();
		int count = json_coresave["bonus"].Count;
		for (int i = 0; i < count; i++)
		{
			CoreStaticData.Bonus.Add(json_coresave["bonus"][i][0].Value, json_coresave["bonus"][i][1].AsInt);
		}

		// The presence of a key turns the option off; its absence means on.
		if (PlayerPrefs.HasKey("nosound"))
		{
			CoreStaticData.hasSound = false;
		}
		else
		{
			CoreStaticData.hasSound = true;
		}

		if (PlayerPrefs.HasKey("nomusic"))
		{
			CoreStaticData.hasMusic = false;
		}
		else
		{
			CoreStaticData.hasMusic = true;
		}

		if (PlayerPrefs.HasKey("nonotifications"))
		{
			CoreStaticData.hasNotifications = false;
		}
		else
		{
			CoreStaticData.hasNotifications = true;
		}
	}

	public static string cache_h = string.Empty; // unentrypted history
	public static string cache_s = string.Empty; // unentrypted core save

	/// <summary>
	/// Below 15 this returns oldLevel + 1, and a multiple of 15 returns oldLevel + 15. Any other
	/// value rounds up to the next multiple of 15 and adds 15 more when that block's 15 levels hold
	/// 45 stars or more. Example: 20 rounds to 30, the stars of levels 16 to 30 are summed, and the
	/// result is 45 if that sum is at least 45.
	/// </summary>
	private static int UpdateAdjustment(int oldLevel, JSONNode json_history)
	{
		int Adjustment = 0;
		bool Even = false;
		if (oldLevel < 15)
		{
			Adjustment = oldLevel + 1;
		}
		else if (oldLevel > 14)
		{
			if (oldLevel % 15 == 0)
			{
				Adjustment = oldLevel + 15;
				Even = false;
			}
			else
			{
				Adjustment = Mathf.CeilToInt(oldLevel / 15.0f) * 15;
				Even = true;
			}
		}

		if (Even)
		{
			int[] range = new int[] { Adjustment - 15, Adjustment + 1 };
			int totalStars = 0;
			for (int j = range[0] + 1; j < range[1]; j++)
			{
				if(json_history[j.ToString()][0].AsInt > 0)
				{
					totalStars += json_history[j.ToString()][0].AsInt;
				}
			}
			if (totalStars >= 45)
			{
				Adjustment = Adjustment + 15;
			}
		}
		return Adjustment;
	}

	public static int[] GetStarsAndPointsFromLevel(int level)
	{
		// Returns [stars, points], both 0 when there is no history or no entry for the level. It
		// also resets hints_already_used to [0] before reading the level's comma-separated hints.
		// Example: "2,5" gives [2, 5].
		int[] datas = new int[2];
		datas[0] = 0;
		datas[1] = 0;
		CoreStaticData.hints_already_used = new int[1];
		CoreStaticData.hints_already_used[0] = 0;

		JSONNode json_history = JSON.Parse("{}");

		if (!PlayerPrefs.HasKey("corehistory"))
		{
			return datas;
		}

		json_history = JSON.Parse(PlayerPrefs.GetString("corehistory"));
		if(json_history[level.ToString()] == null)
		{
			return datas;
		}

		datas[0] = json_history[level.ToString()][0].AsInt;
		datas[1] = json_history[level.ToString()][1].AsInt;
		if (json_history[level.ToString()][2] != null)
		{
			string[] the_hints = json_history[level.ToString()][2].Value.Split(',');
			int the_hints_count = the_hints.Length;
			CoreStaticData.hints_already_used = new int[the_hints_count];
			for (int i = 0; i < the_hints_count; i++)
			{
				CoreStaticData.hints_already_used[i] = int.Parse(the_hints[i]);
			}
		}
		return datas;
	}

	public static void SaveLevel(int level, int points, int stars)
	{
		JSONNode json_history = JSON.Parse("{}");
		if (PlayerPrefs.HasKey("corehistory"))
		{
			json_history = JSON.Parse(PlayerPrefs.GetString("corehistory"));
		}

		/* First, check for better scores */
		if (json_history[level.ToString()] != null)
		{
			// Only a better result is kept; the star gain goes to _stars and to the saved total.
			// Example: 2 stored and 3 earned adds 1.
			if (stars > json_history[level.ToString()][0].AsInt)
			{
				CoreStaticData._stars += stars - json_history[level.ToString()][0].AsInt;
				json_history[level.ToString()][0].AsInt = stars;
			}

			if (points > json_history[level.ToString()][1].AsInt)
			{
				json_history[level.ToString()][1].AsInt = points;
			}

			/* stars, because we might add extra stars */
			JSONNode json_coresave = JSON.Parse(CoreSaveManager.init_coresave);
			if (PlayerPrefs.HasKey("coresave"))
			{
				json_coresave = JSON.Parse(PlayerPrefs.GetString("coresave"));
			}
			json_coresave["stars"].AsInt = CoreStaticData._stars;
			PlayerPrefs.SetString("coresave", json_coresave.ToString());
		}

		/* If the player add a level in his history but didn't started it yet */
		else
		{
			// A level with no history gets [stars, points] appended, and all its stars are
			// counted.
			json_history[level.ToString()][-1].AsInt = stars;
			json_history[level.ToString()][-1].AsInt = points;
			CoreStaticData._stars += stars;
		}

		// Joins the hints into a list such as "1,4", then sets it as element 2 or appends it.
		int the_hints_count = CoreStaticData.hints_already_used.Length;
		string the_hints = string.Empty;
		for (int i = 0; i < the_hints_count; i++)
		{
			if (the_hints != string.Empty)
			{
				the_hints += ",";
			}
			the_hints += CoreStaticData.hints_already_used[i];
		}

		if (json_history[level.ToString()][2] != null)
		{
			json_history[level.ToString()][2] = the_hints;
		}
		else
		{
			json_history[level.ToString()][-1] = the_hints;
		}

		/* Secondly, update hints */
		string next_level = (level + 1).ToString();
		// After saving, hints_already_used describes the next level: its stored list, or [0] when
		// it has no entry or no third element.
		if (json_history[next_level] != null)
		{
			if (json_history[next_level].Count >= 3)
			{
				string[] the_hints_next_level = json_history[next_level][2].Value.Split(',');
				int the_hints_next_level_count = the_hints_next_level.Length;
				CoreStaticData.hints_already_used = new int[the_hints_next_level_count];
				for (int i = 0; i < the_hints_next_level_count; i++)
				{
					CoreStaticData.hints_already_used[i] = int.Parse(the_hints_next_level[i]);
				}
			}
			else
			{
				CoreStaticData.hints_already_used = new int[1];
				CoreStaticData.hints_already_used[0] = 0;
			}
		}
		else
		{
			CoreStaticData.hints_already_used = new int[1];
			CoreStaticData.hints_already_used[0] = 0;
		}

		PlayerPrefs.SetString("corehistory", json_history.ToString());

		/* Thirdly, if it was a new map, update */
		if (level + 1 > CoreStaticData._level)
		{
			// Example: finishing level 6 with _level 6 sets _level to 7 and stores 6, which Load
			// turns back into 7.
			CoreStaticData._level = level + 1;
			if (CoreStaticData._level > CoreStaticData._totalLevel)
			{
				CoreStaticData._level = CoreStaticData._totalLevel;
			}

			JSONNode json_coresave = JSON.Parse(CoreSaveManager.init_coresave);
			if (PlayerPrefs.HasKey("coresave"))
			{
				json_coresave = JSON.Parse(PlayerPrefs.GetString("coresave"));
			}
			json_coresave["level"].AsInt = level;
			json_coresave["stars"].AsInt = CoreStaticData._stars;
			
			PlayerPrefs.SetString("coresave", json_coresave.ToString());
			
			// The caches are refreshed only when a new level is reached.
			cache_h = json_history.ToString();
			cache_s = json_coresave.ToString();
		}
	}

	public static void AddRemoveBonus(string bonus, int amount)
	{
		JSONNode json_coresave = JSON.Parse(CoreSaveManager.init_coresave);
		if (PlayerPrefs.HasKey("coresave"))
		{
			json_coresave = JSON.Parse(PlayerPrefs.GetString("coresave"));
		}

		// Both the dictionary and the saved pair are clamped at 0, so 3 plus -5 gives 0. An
		// unknown name leaves both unchanged, though the save is still rewritten.
		if(CoreStaticData.Bonus.ContainsKey(bonus))
		{
			CoreStaticData.Bonus[bonus] += amount;
			if(CoreStaticData.Bonus[bonus] < 0)
			{
				CoreStaticData.Bonus[bonus] = 0;
			}
		}

		int count = json_coresave["bonus"].Count;
		for(int i = 0; i < count; i++)
		{
			if(json_coresave["bonus"][i][0].Value == bonus)
			{
				int amountBonus = json_coresave["bonus"][i][1].AsInt;
				amountBonus += amount;
				if(amountBonus < 0)
				{
					amountBonus = 0;
				}
				json_coresave["bonus"][i][1].AsInt = amountBonus;
				break;
			}
		}
		PlayerPrefs.SetString("coresave", json_coresave.ToString());
	}
}
