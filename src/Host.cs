// The start: does Unity's part for scene "main" and no more. It builds the scene, wakes App, runs
// frames and passes typed touches and clicks to App, printing what the screen shows after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// wait turns its seconds into frames of this length.
    /// </summary>
    public const float Step = 1 / 60f;

    static readonly string[] screens = {
        "tapText", "titleLogo", "scoreGroup", "novelScreen", "fukidashi", "stage2", "stage3", "filter", "hikari",
        "gameOverView", "gameOverMovieBtn", "adBtn", "gachaScreen", "gachaChara", "gachaBakuhatsu",
        "charaSelectScreen", "kaenaiDialog", "urikireDialog", "debugMenuBtn", "debugMenu" };

    static readonly Dictionary<string, string> parents = new Dictionary<string, string> {
        ["fukidashi"] = "novelScreen", ["stage2"] = "novelScreen", ["stage3"] = "novelScreen",
        ["gachaChara"] = "gachaScreen", ["gachaBakuhatsu"] = "gachaScreen", ["gameOverMovieBtn"] = "gameOverView" };

    /// <summary>
    /// Make leaves these inactive; every other object it makes starts active.
    /// </summary>
    static readonly string[] hidden = { "filter", "charaSelectScreen", "kaenaiDialog", "urikireDialog", "gachaBakuhatsu" };

    /// <summary>
    /// Reads one command per line until input ends, skipping blank lines; the program's arguments
    /// become App's switches, and OnApplicationQuit goes out at the end.
    /// </summary>
    static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Load(args);
        Console.Write(Screen());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) { continue; }
            Console.WriteLine("> " + line.Trim());
            Run(line.Trim());
            Console.Write(Screen());
        }
        Engine.Send("OnApplicationQuit");
    }

    /// <summary>Registers scene "main" with App's switches named in switches on, and loads it.</summary>
    public static App Load(params string[] switches)
    {
        // Building runs inside the scene callback because LoadScene first clears the engine;
        // anything built before the load would be dropped.
        SceneManager.scenes["main"] = () =>
        {
            Build(switches);
            // Awake comes only after Build has filled every field, so App's Awake finds its
            // references set.
            Engine.Send("Awake");
        };
        SceneManager.LoadScene("main");
        return App.instance;
    }

    /// <summary>
    /// Besides the fixed objects, fills every public instance field declared on App, choosing the
    /// value by the field's type.
    /// </summary>
    static void Build(string[] switches)
    {
        var host = new GameObject("App");
        for (int i = 0; i < 3; ++i) { host.AddComponent<AudioSource>(); } // sound effects, music, voice
        var app = host.AddComponent<App>();
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("debugMenu").SetActive(false); // the panel that the debug button opens
        // Only its length is used: it sizes every Sprite[] field.
        var names = (string[])typeof(App).GetField("charaNames", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        foreach (var field in typeof(App).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            var type = field.FieldType;
            object value;
            // A bool is on only when its name is one of the switches; a Transform[] gets three new
            // floors at y -3, 0 and 6.57.
            if (type == typeof(bool)) { value = switches.Contains(field.Name); }
            else if (type == typeof(Sprite[])) { value = Sprites("", names.Length); }
            else if (type == typeof(Transform[])) { value = new[] { -3f, 0f, 6.57f }.Select(y => Place(Make(app, "floor", typeof(Transform)), y)).ToArray(); }
            else if (!type.IsSubclassOf(typeof(Component)) && type != typeof(GameObject))
            {
                value = Activator.CreateInstance(type); // blank placeholder art and sound
                ((UnityEngine.Object)value).name = field.Name;
            }
            else { value = Make(app, field.Name, type); }
            field.SetValue(app, value);
        }

        // The character stands on floors[0]; floors[1] is within a jump; floors[2] and the coin wait above.
        Place(app.chara, -3f + .47f);
        Place(app.coin, 6.57f);
        Place(app.hikari.transform, 10.5f);
        app.upToge.sizeDelta = new Vector2(0, 100);
    }

    /// <summary>
    /// Adds the parts App uses on an object of that name, parents and activates it, and returns the
    /// object or the component that the field's type names.
    /// </summary>
    static object Make(App app, string name, Type type)
    {
        var o = new GameObject(name);
        switch (name)
        {
            case "chara": case "coin": case "floor":
                o.AddComponent<SpriteRenderer>();
                break;
            case "scoreGroup":
                o.AddComponent<CanvasGroup>();
                break;
            case "upToge": case "gachaMachine": case "gachaMoji": case "gachaChara":
                o.AddComponent<Image>();
                break;
            case "gachaBakuhatsu":
                o.AddComponent<Image>();
                // Frames bakuhatsu0 to bakuhatsu7; reaching the last one calls App.OnBakuhatsuEnd.
                var animator = o.AddComponent<SpriteAnimator>();
                animator.sprites = Sprites("bakuhatsu", 8);
                animator.onEnd.AddListener(app.OnBakuhatsuEnd);
                break;
            case "fukidashi":
                // Screen reads speech from the Text child of each active object named fukidashi in
                // any letter case.
                Child(o, "Text", typeof(Text));
                break;
            case "stage2": case "stage3":
                Child(o, "Chara", typeof(Image));
                // Screen's case-insensitive search finds this Fukidashi holder too.
                Child(Child(o, "Fukidashi", null), "Text", typeof(Text));
                break;
            case "charaSelectColPrefab":
                o.AddComponent<Button>();
                Child(o, "Text", typeof(Text));
                Child(o, "Image", typeof(Image));
                break;
        }
        // The parent is looked up among the objects made so far, so it must be built before its
        // child.
        if (parents.TryGetValue(name, out var parent)) { o.transform.SetParent(Find(parent).transform); }
        o.SetActive(!hidden.Contains(name));
        if (type == typeof(GameObject)) { return o; }
        // Every object already has a RectTransform, which Transform fields get; other component
        // types are added when missing.
        return o.GetComponent(type) ?? o.AddComponent(type);
    }

    static GameObject Child(GameObject parent, string name, Type type)
    {
        var child = new GameObject(name);
        if (type != null) { child.AddComponent(type); }
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>
    /// Sprites("", 3) gives blank sprites named 0, 1 and 2.
    /// </summary>
    static Sprite[] Sprites(string prefix, int count) => Enumerable.Range(0, count).Select(i => new Sprite { name = prefix + i }).ToArray();

    /// <summary>
    /// Returns the transform so floors can be placed inside Select.
    /// </summary>
    static Transform Place(object t, float y)
    {
        var transform = (Transform)t;
        transform.localPosition = new Vector3(0, y, 0);
        return transform;
    }

    /// <summary>
    /// First object with that exact name, active or not; null if none.
    /// </summary>
    static GameObject Find(string name) => Engine.objects.Find(o => o.name == name);

    /// <summary>Runs one command: "wait S", "pick N", or a public method of App with its argument.</summary>
    public static void Run(string line)
    {
        var words = line.Split(new[] { ' ' }, 2);
        var arg = words.Length > 1 ? words[1] : null;
        if (words[0] == "wait")
        {
            // wait 0.5 runs Math.Round(0.5 × 60) = 30 frames; a wait under half a frame runs none.
            for (int n = (int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / Step); n > 0; --n) { Engine.Frame(Step); }
            return;
        }
        if (words[0] == "pick")
        {
            var index = int.Parse(arg);
            // pick 5 clicks the Button of child 5 % 2 = 1 in row 5 / 2 = 2 of charaSelectContent.
            App.instance.charaSelectContent.GetChild(index / 2).GetChild(index % 2).GetComponent<Button>().onClick.Invoke();
            return;
        }
        var method = typeof(App).GetMethod(words[0]);
        if (method == null)
        {
            Console.WriteLine("no such command: " + words[0]);
            return;
        }
        // Without an argument each parameter takes its default; otherwise every parameter gets the
        // argument, as an object name for a GameObject and converted for other types, so "7"
        // becomes 7 for an int.
        method.Invoke(App.instance, method.GetParameters().Select(p => arg == null ? p.DefaultValue
            : p.ParameterType == typeof(GameObject) ? Find(arg)
            : Convert.ChangeType(arg, p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
    }

    /// <summary>How visible it is: its own alpha times its parents' (a screen's CanvasGroup dims its children).</summary>
    static float Alpha(GameObject o) => (o.GetComponent<CanvasGroup>()?.alpha ?? o.GetComponent<Graphic>()?.color.a ?? o.GetComponent<SpriteRenderer>()?.color.a ?? 1)
        * (o.transform.parent == null ? 1 : Alpha(o.transform.parent.gameObject));

    /// <summary>What the screen shows, and what was played or shown since the last call.</summary>
    public static string Screen()
    {
        var app = App.instance;
        // Listed when active in the hierarchy with a combined alpha above zero; under 0.995 the
        // alpha is appended, as in filter(0.50).
        var shown = from name in screens
                    let o = Find(name)
                    let alpha = Alpha(o)
                    where o.activeInHierarchy && alpha > 0
                    select alpha < .995f ? $"{name}({alpha:0.00})" : name;
        // Line breaks become spaces, empty texts are dropped and the rest are joined with " / ".
        var talk = Engine.objects.Where(o => o.activeInHierarchy && o.name.ToLower() == "fukidashi")
            .Select(o => o.transform.Find("Text").GetComponent<Text>().text.Replace("\n", " ")).Where(t => t.Length > 0);
        // Printed in order: chara, the three floors, then coin.
        var ys = new[] { app.chara }.Concat(app.floors).Concat(new[] { app.coin }).Select(t => t.localPosition.y.ToString("0.00"));
        var text = $"score {app.scoreLabel.text} | coins {app.coinLabel.text} | best {app.bestScoreLabel.text}"
            + $" | game over {app.gameOverViewScoreLabel.text} | name {app.charaNameText.text} | talk {string.Join(" / ", talk)}\n"
            + $"shown: {string.Join(" ", shown)}\n"
            + $"bg {app.bg.sprite.name} | chara {app.chara.GetComponent<SpriteRenderer>().sprite.name} | audio {app.audioIconImage.sprite.name}"
            + $" | y: chara, floors, coin {string.Join(" ", ys)}\n";
        // Clearing after each print keeps log entries from showing twice.
        if (Engine.log.Count > 0) { text += "played: " + string.Join(", ", Engine.log) + "\n"; }
        Engine.log.Clear();
        return text;
    }
}
