using UnityEngine;

/// <summary>
/// The board's game state that the bubbles read, and their sounds.
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set by CoreBoard.Win; no bubble is shown once it is set.
    /// </summary>
    [HideInInspector]
    public bool winOK = false;

    public AudioSource effects;

    public void PlaySound(AudioClip clip, float volume)
    {
        if (!CoreStaticData.hasSound)
        {
            return;
        }
        effects.PlayOneShot(clip, volume);
    }
}
