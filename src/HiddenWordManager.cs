using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

/// <summary>
/// Keeps the indices of the hidden words found, per level, in PlayerPrefs "hiddenwords" as
/// {"LEVEL":[index, ...]}; the level is CoreStaticData._chosen_level.
/// </summary>
public static class HiddenWordManager
{
    public static int[] LoadFromJSON(string[] words)
    {
        JSONNode found = JSON.Parse(PlayerPrefs.GetString("hiddenwords", "{}"))[CoreStaticData._chosen_level.ToString()];
        List<int> indices = new List<int>();
        for (int i = 0; i < found.Count; i++)
        {
            // An index past the level's words belongs to other words.
            if (found[i].AsInt < words.Length)
            {
                indices.Add(found[i].AsInt);
            }
        }
        return indices.ToArray();
    }

    public static void SaveToJSON(int index)
    {
        JSONNode json = JSON.Parse(PlayerPrefs.GetString("hiddenwords", "{}"));
        json[CoreStaticData._chosen_level.ToString()][-1].AsInt = index;
        PlayerPrefs.SetString("hiddenwords", json.ToString());
    }
}
