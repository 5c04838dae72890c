// Stand-in for the Facebook sign-in service: a local account that signs in (it refuses only when a
// test's own call sets refuse), blank placeholder pictures, the friends and their progress that it
// holds as data (from the stand-ins' data file), and a record of the invites sent.
using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

namespace Facebook
{
    public class FBFriend
    {
        public string id;
        public string name;
        public int level;
        /// <summary>Per level played: [stars, score].</summary>
        public JSONNode history;
    }

    public static class FB
    {
        public static string userId = "";
        public static bool refuse;
        public static bool IsLoggedIn { get; private set; }
        public static readonly List<FBFriend> friends = new List<FBFriend>();
        public static readonly List<string> invites = new List<string>();

        public static void LogIn(Action<bool> done)
        {
            IsLoggedIn = !refuse;
            done(IsLoggedIn);
        }

        public static void LogOut() => IsLoggedIn = false;

        public static Sprite Picture(string id) => new Sprite("picture of " + id);

        public static void AppInvite() => invites.Add("invite from " + userId);

        public static void Load(JSONNode data)
        {
            userId = data["account"]["id"];
            friends.Clear();
            for (int i = 0; i < data["friends"].Count; i++)
            {
                JSONNode f = data["friends"][i];
                friends.Add(new FBFriend { id = f["id"], name = f["name"], level = f["level"].AsInt, history = f["h"] });
            }
        }
    }
}
