using UnityEngine;

/// <summary>
/// Plays the interface sounds, found by clip name ("open", "close", "start"), through the
/// AudioSource beside it. Kept across scenes like the music manager.
/// </summary>
public class CoreSoundManager : MonoBehaviour {

	public static CoreSoundManager instance;

	public AudioClip[] sounds;
	AudioSource source;

	private void Awake()
	{
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);
		source = GetComponent<AudioSource>();
	}

	public void PlaySound(string sound)
	{
		// The "nosound" option keeps it silent.
		if (!CoreStaticData.hasSound)
		{
			return;
		}
		foreach (AudioClip clip in sounds)
		{
			if (clip.name == sound)
			{
				source.PlayOneShot(clip);
				return;
			}
		}
	}
}
