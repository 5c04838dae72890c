using System.Collections;
using UnityEngine;

/// <summary>
/// Plays the map music through the AudioSource beside it. The first instance is kept across scenes;
/// the copy that a later load of the map brings removes itself.
/// </summary>
public class CoreMusicManager : MonoBehaviour {

	public static CoreMusicManager instance;

	AudioSource music;
	float volume;

	private void Awake()
	{
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);
		music = GetComponent<AudioSource>();
		volume = music.volume;
	}

	public void PlayMusic()
	{
		// The "nomusic" option keeps it silent.
		if (!CoreStaticData.hasMusic || music.isPlaying)
		{
			return;
		}
		music.volume = volume;
		music.Play();
	}

	public void StopMusic()
	{
		music.Stop();
	}

	/// <summary>
	/// Lowers the volume to 0 over seconds, then stops and restores the volume for the next play.
	/// </summary>
	public IEnumerator FadeOut(float seconds)
	{
		float t = 0;
		while (t < seconds)
		{
			t += Time.deltaTime;
			music.volume = volume * Mathf.Clamp01(1 - t / seconds);
			yield return null;
		}
		StopMusic();
		music.volume = volume;
	}
}
