// Stand-in for the ad service: it records the ads it is asked to load and never shows one.
using System.Collections.Generic;
using UnityEngine;

public class AdManager : MonoBehaviour
{
    public static AdManager instance;
    public static readonly List<string> requested = new List<string>();

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void RequestRewardBasedVideo() => requested.Add("rewarded video");
}
