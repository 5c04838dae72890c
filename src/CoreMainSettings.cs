using UnityEngine;
using SimpleJSON;

/// <summary>
/// Hands the level files to the game: file n (from 1) holds levels 15(n-1)+1 to 15n, keyed by level
/// number, each with its target "tg".
/// </summary>
public class CoreMainSettings : MonoBehaviour {

	public TextAsset[] levelFiles;

	private void Awake()
	{
		// Runs before CoreSaveManager.Load, which caps the level by the total.
		CoreStaticData._totalLevel = 0;
		for (int i = 0; i < levelFiles.Length; i++)
		{
			CoreStaticData.CoreGameJSON_levels[i + 1] = levelFiles[i];
			CoreStaticData._totalLevel += JSON.Parse(levelFiles[i].text).Count;
		}
	}
}
