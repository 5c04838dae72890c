// The start: does the Unity player's part on the engine stand-in. It sets the screen, the
// application and where PlayerPrefs are kept, points the game at the server stand-in, registers the
// two scenes and loads "CoreMenu"; then it reads commands, one a line, and prints what each changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Facebook;
using SimpleJSON;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Every line the commands print goes through this writer. It starts as the console, but
    /// because it is a public field another TextWriter can be assigned to capture the output.
    /// </summary>
    public static TextWriter Out = Console.Out;

    public static void Main(string[] args)
    {
        // The using block disposes the server when the command loop ends, either on quit or at end
        // of input.
        using (GameServer server = new GameServer())
        {
            // FB and the server are both loaded from the same parsed file, and both loads come
            // before Start builds the first scene.
            JSONNode data = JSON.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin-data.json")));
            FB.Load(data);
            server.Load(data);
            // The first command-line argument, when given, names the PlayerPrefs file; otherwise
            // playerprefs.json is used.
            PlayerPrefs.UseFile(args.Length > 0 ? args[0] : "playerprefs.json");
            Start(server);
            Out.WriteLine("game's server stand-in at " + server.Url);
            string line;
            // Reading stops at end of input or when Run returns false for quit.
            while ((line = Console.ReadLine()) != null && Run(line)) { }
        }
    }

    /// <summary>Sets the screen and the application, points the game at the server and loads "CoreMenu".</summary>
    public static void Start(GameServer server)
    {
        // At 1080 by 1920, Scenes.ScreenHeight works out to 800*1920/1080 ≈ 1422 units for the
        // 800-wide canvases.
        Screen.width = 1080;
        Screen.height = 1920;
        Application.version = "1.0";
        Application.productName = "Word search";
        Application.identifier = "local.wordsearch";
        CoreConst.API_SERVER = server.Url;
        // Register fills SceneManager.scenes with the builders, so it has to run before LoadScene
        // asks for "CoreMenu" by name.
        Scenes.Register();
        SceneManager.LoadScene("CoreMenu");
        Engine.Frame();
    }

    /// <summary>Runs one command; false on quit.</summary>
    public static bool Run(string line)
    {
        List<string> words = Words(line);
        // A blank line does nothing. quit is tested before any snapshot is taken, so it prints no
        // diff.
        if (words.Count == 0) return true;
        if (words[0] == "quit") return false;
        // show only prints the tree and takes no snapshot, so it produces no + or - lines.
        if (words[0] == "show")
        {
            Show();
            return true;
        }
        List<string> before = Snapshot();
        try
        {
            switch (words[0])
            {
                // A missing argument makes words[1] throw ArgumentOutOfRangeException. That is an
                // ArgumentException, so it is caught below and printed like a bad number.
                case "wait": Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "click": Click(words[1]); break;
                case "drag": Drag(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                // Words are split on whitespace, so runs of spaces collapse. For example, type
                // InputMsg hello   world sets the text to "hello world". Quote the text to keep
                // its spaces.
                case "type": Find<InputField>(words[1], true).GetComponent<InputField>().text = string.Join(" ", words.Skip(2)); break;
                case "send": Send(words[1], words[2], words.Skip(3).ToArray()); break;
                default: Out.WriteLine("unknown command " + words[0] + "; commands: wait, click, drag, type, send, show, quit"); return true;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
        {
            // Only these three exception kinds are printed, and the loop goes on. No diff is
            // printed for a failed command. Any other exception escapes Run.
            Out.WriteLine(e.Message);
            return true;
        }
        List<string> after = Snapshot();
        // After a scene load only the new scene is listed, not all that the old one held.
        if (after[0] == before[0]) foreach (string gone in Without(before, after)) Out.WriteLine("- " + gone);
        // Added lines are printed even after a scene change, so a load lists the whole new scene.
        foreach (string added in Without(after, before)) Out.WriteLine("+ " + added);
        return true;
    }

    /// <summary>Words split at spaces; double quotes keep spaces in a word.</summary>
    static List<string> Words(string line)
    {
        List<string> words = new List<string>();
        StringBuilder word = null;
        bool quoted = false;
        foreach (char c in line)
        {
            // A quote toggles quoting and always starts a word. So "" yields an empty word, and an
            // unclosed quote runs to the end of the line. For example, send a "x y" gives three
            // words.
            if (c == '"')
            {
                quoted = !quoted;
                word = word ?? new StringBuilder();
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (word != null) words.Add(word.ToString());
                word = null;
            }
            else (word = word ?? new StringBuilder()).Append(c);
        }
        if (word != null) words.Add(word.ToString());
        return words;
    }

    /// <summary>Every object in the scene and those kept across scenes, depth-first.</summary>
    static IEnumerable<GameObject> All(bool activeOnly)
    {
        // Roots are reversed before they are pushed, so the first root pops first. Children are
        // pushed last to first for the same reason, which gives a pre-order walk in hierarchy
        // order.
        Stack<Transform> stack = new Stack<Transform>(Engine.Roots.Reverse().Select(g => g.transform));
        while (stack.Count > 0)
        {
            Transform t = stack.Pop();
            // An inactive object is skipped with its whole subtree, because its children are never
            // pushed.
            if (activeOnly && !t.gameObject.activeSelf) continue;
            yield return t.gameObject;
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
        }
    }

    /// <summary>By its name, or by its text for a button; an active one first.</summary>
    static GameObject Find<T>(string name, bool activeOnly)
    {
        // A button matches by its object name or by the first Text in it or its children. So
        // "Play" finds playBtn through its label child.
        Func<GameObject, bool> fits = g => g.GetComponent<T>() != null
            && (g.name == name || typeof(T) == typeof(Button) && g.GetComponentInChildren<Text>()?.text == name);
        // Active objects are searched first. Only when activeOnly is false does the search fall
        // back to every object, including those under inactive parents.
        GameObject found = All(true).FirstOrDefault(fits) ?? (activeOnly ? null : All(false).FirstOrDefault(fits));
        if (found == null) throw new ArgumentException("no " + (activeOnly ? "active " : "") + typeof(T).Name + " named " + name);
        return found;
    }

    static void Click(string name)
    {
        Button button = Find<Button>(name, true).GetComponent<Button>();
        // An exception from a handler is passed to Engine.Report instead of ending the loop, and
        // the frame still runs afterwards.
        try { button.onClick.Invoke(); }
        catch (Exception e) { Engine.Report(e.ToString()); }
        Engine.Frame();
    }

    /// <summary>Presses the mouse mid-screen, moves it by dy pixels over ten frames, releases it still moving, and lets the map coast.</summary>
    static void Drag(float dy)
    {
        // mapsContainer is looked up only to print its y before and after. The drag itself is sent
        // through Input at the screen centre.
        GameObject maps = All(true).FirstOrDefault(g => g.name == "mapsContainer");
        float y = maps == null ? 0 : maps.GetComponent<RectTransform>().anchoredPosition.y;
        Vector2 from = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // Eleven samples, i = 0 to 10, move the pointer by dy*i/10. With dy = 500 the steps are 50
        // pixels, ending at +500, and the release happens at +550.
        for (int i = 0; i <= 10; i++)
        {
            Input.SetMouse(true, from + new Vector2(0, dy * i / 10));
            Engine.Frame();
        }
        Input.SetMouse(false, from + new Vector2(0, dy * 1.1f));
        // After the release, one second of frames runs before the new position is read.
        Engine.Run(1);
        if (maps != null)
        {
            Out.WriteLine("mapsContainer y " + y.ToString("0", CultureInfo.InvariantCulture) + " -> "
                + maps.GetComponent<RectTransform>().anchoredPosition.y.ToString("0", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Calls a public method of a script on the object, as another script or a UI event would.</summary>
    static void Send(string name, string method, string[] args)
    {
        // Unlike click and type, send may reach inactive objects.
        GameObject go = Find<MonoBehaviour>(name, false);
        foreach (MonoBehaviour script in go.GetComponents<MonoBehaviour>())
        {
            // Scripts are tried in component order, and within each script the methods are tried
            // in GetMethods order. The first public method with this name is used if every
            // parameter beyond the given arguments is optional.
            MethodInfo m = script.GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length >= args.Length
                && x.GetParameters().Skip(args.Length).All(p => p.IsOptional));
            if (m == null) continue;
            ParameterInfo[] ps = m.GetParameters();
            // Given arguments are converted to their parameter types. Parameters left out take
            // their declared default values.
            object[] values = ps.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            object result;
            try { result = m.Invoke(script, values); }
            catch (TargetInvocationException e)
            {
                // An exception thrown inside the method arrives wrapped in
                // TargetInvocationException. Its inner exception is reported, and no frame is run.
                Engine.Report(e.InnerException.ToString());
                return;
            }
            // An IEnumerator result is started as a coroutine on the same script instead of being
            // printed. Any other non-void result is printed.
            if (result is IEnumerator routine) script.StartCoroutine(routine);
            else if (m.ReturnType != typeof(void)) Out.WriteLine("returned " + result);
            Engine.Frame();
            return;
        }
        // This is reached only when no script on the object has a fitting method. Run catches the
        // exception and prints its message.
        throw new ArgumentException("no script on " + name + " has a public method " + method + " taking " + args.Length + " arguments");
    }

    static object Convert(string arg, Type type)
    {
        // A Sprite argument names one of Scenes.sprites. Lists and arrays are comma-separated, so
        // "a,b" gives two items. Everything else goes through ChangeType with the invariant
        // culture, so decimals use a dot.
        if (type == typeof(Sprite)) return Scenes.sprites.TryGetValue(arg, out Sprite s) ? s : throw new ArgumentException("no sprite named " + arg);
        if (type == typeof(List<string>)) return arg.Split(',').ToList();
        if (type == typeof(string[])) return arg.Split(',');
        return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }

    static string Describe(GameObject go)
    {
        // The name comes first, then the text in quotes if it is not empty, then the sprite name
        // in brackets. For example, playBtn gives playBtn [button], and its child gives label
        // "Play".
        StringBuilder sb = new StringBuilder(go.name);
        Text text = go.GetComponent<Text>();
        if (text != null && text.text != "") sb.Append(" \"").Append(text.text).Append('"');
        Image image = go.GetComponent<Image>();
        if (image != null && image.sprite != null) sb.Append(" [").Append(image.sprite.name).Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Each ancestor's description is joined with /. A change of text or sprite in any ancestor
    /// therefore changes the line of every descendant.
    /// </summary>
    static string PathOf(GameObject go) => go.transform.parent == null ? Describe(go) : PathOf(go.transform.parent.gameObject) + "/" + Describe(go);

    /// <summary>What a command may change: the scene, the active objects but particles, and what the stand-ins received.</summary>
    static List<string> Snapshot()
    {
        // The scene comes first because Run compares element 0 to tell whether the scene changed.
        List<string> lines = new List<string> { "scene " + SceneManager.activeScene };
        // Any path containing "particle" is dropped. This hides particle objects, everything under
        // them and anything whose sprite name contains the word.
        lines.AddRange(All(true).Select(PathOf).Where(path => !path.Contains("particle")));
        lines.AddRange(Records());
        return lines;
    }

    static IEnumerable<string> Without(List<string> a, List<string> b)
    {
        // This is a multiset difference: each line of b cancels one equal line of a. Going from
        // one identical sibling to two therefore prints a single + line.
        List<string> rest = new List<string>(b);
        foreach (string line in a)
        {
            if (!rest.Remove(line)) yield return line;
        }
    }

    static IEnumerable<string> Records()
    {
        // A new entry in any of these five logs shows up as a + line, because it is in the after
        // snapshot but not in the before one.
        return Firebase.Analytics.FirebaseAnalytics.logged.Select(e => "firebase: " + e)
            .Concat(GoogleAnalyticsV4.logged.Select(e => "analytics: " + e))
            .Concat(AdManager.requested.Select(e => "ads: " + e))
            .Concat(AudioSource.played.Select(e => "audio: " + e))
            .Concat(FB.invites.Select(e => "facebook: " + e));
    }

    static void Show()
    {
        Out.WriteLine("scene " + SceneManager.activeScene + " at " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s");
        foreach (GameObject go in All(true))
        {
            int depth = 0;
            // Each ancestor adds two spaces of indent ahead of the description and the anchored
            // position.
            for (Transform t = go.transform.parent; t != null; t = t.parent) depth++;
            Out.WriteLine(new string(' ', 2 * depth) + Describe(go) + " " + go.GetComponent<RectTransform>().anchoredPosition);
        }
        foreach (string record in Records()) Out.WriteLine(record);
    }
}
