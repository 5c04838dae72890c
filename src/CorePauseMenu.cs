/*
 * Drives the pause menu's music and sound toggles. The on/off state lives in the CoreStaticData
 * flags, while PlayerPrefs keeps a "nomusic" or "nosound" key only while that channel is off, so a
 * stored key means muted. Each toggle flips its flag, updates the key and swaps the button sprite
 * to match. The music toggle also stops or starts the CoreMusicManager instance when one exists.
 */
using UnityEngine;
using UnityEngine.UI;

public class CorePauseMenu : MonoBehaviour
{
    public Sprite musicSprite;
    public Sprite noMusicSprite;
    public Sprite soundSprite;
    public Sprite noSoundSprite;

    public Image musicImg;
    public Image soundImg;

    public Text pauseTitle;

    /// <summary>
    /// BuildTargetPauseMenu sets the sprites and level title only once, and later calls return at
    /// once; the toggles keep the sprites in step themselves.
    /// </summary>
    bool targetBuilt = false;

    void SetMusicToggle()
    {
        if (CoreStaticData.hasMusic)
        {
            musicImg.sprite = musicSprite;
        }
        else
        {
            musicImg.sprite = noMusicSprite;
        }
    }

    void SetSoundToggle()
    {
        if (CoreStaticData.hasSound)
        {
            soundImg.sprite = soundSprite;
        }
        else
        {
            soundImg.sprite = noSoundSprite;
        }
    }

    public void ToggleSound()
    {
        if (CoreStaticData.hasSound)
        {
            PlayerPrefs.SetInt("nosound", 1);
            CoreStaticData.hasSound = false;
            SetSoundToggle();
        }
        else
        {
            CoreStaticData.hasSound = true;
            if (PlayerPrefs.HasKey("nosound")) PlayerPrefs.DeleteKey("nosound");
            SetSoundToggle();
        }
    }

    public void ToggleMusic()
    {
        if (CoreStaticData.hasMusic)
        {
            PlayerPrefs.SetInt("nomusic", 1);
            CoreStaticData.hasMusic = false;
            SetMusicToggle();
            if (CoreMusicManager.instance != null) CoreMusicManager.instance.StopMusic();
        }
        else
        {
            CoreStaticData.hasMusic = true;
            if (PlayerPrefs.HasKey("nomusic")) PlayerPrefs.DeleteKey("nomusic");
            SetMusicToggle();
            if (CoreMusicManager.instance != null) CoreMusicManager.instance.PlayMusic();
        }
    }
    public void BuildTargetPauseMenu()
    {
        if (targetBuilt) return;

        SetMusicToggle();
        SetSoundToggle();

        targetBuilt = true;

        pauseTitle.text = ("Level " + CoreStaticData._chosen_level);
    }
}
