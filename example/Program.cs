// The start: plays the host's part (the game and BepInEx) around the plug-in, and prints what the
// plug-in did. Usage: dotnet run --project example -- load
//                    dotnet run --project example -- helm [--boat NAME] [--back] [--seconds N] [--no-shift] [--vanilla] [--skill LEVEL] [--stamina N] [--drum]
//                    dotnet run --project example -- crew [--boat NAME] [--seat N] [--taps OFFSETS] [--ctrl] [--helm slow|back] [--remote OFFSETS] [--handover BEAT] [--hud] [--drum] [--large-map] [--visuals] [--oars-off BEAT]
//                    dotnet run --project example -- solo [--boat NAME] [--keys SCRIPT]
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterRowing;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Dispatches on the first argument. It also holds the option parsing and GUI/audio readers that
/// Crew and Solo reuse.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // With no arguments the command is empty, which prints the usage and returns 2.
        string command = args.Length > 0 ? args[0] : "";
        switch (command)
        {
            case "load": Load(); return 0;
            case "helm": Helm(args); return 0;
            case "crew": Crew.Run(args); return 0;
            case "solo": Solo.Run(args); return 0;
            default:
                Console.WriteLine("usage: dotnet run --project example -- load | helm [--boat NAME] [--back] [--seconds N] [--no-shift] [--vanilla] [--skill LEVEL] [--stamina N] [--drum]"
                    + " | crew [--boat NAME] [--seat N] [--taps OFFSETS] [--ctrl] [--helm slow|back] [--remote OFFSETS] [--handover BEAT]");
                return 2;
        }
    }

    /// <summary>Loads the plug-in as BepInEx's chainloader does: a manager object and AddComponent.</summary>
    internal static Plugin LoadPlugin()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        // Adding the component to a fresh object is the whole load.
        return manager.AddComponent<Plugin>();
    }

    static void Load()
    {
        Engine.Reset();
        Prefabs.World();
        Plugin plugin = LoadPlugin();
        Console.WriteLine("\nSettings (" + plugin.Config.ConfigFilePath + "):");
        foreach (ConfigEntryBase entry in plugin.Config.Entries)
            Console.WriteLine($"  [{entry.Section}] {entry.Key} = {Convert.ToString(entry.BoxedValue, System.Globalization.CultureInfo.InvariantCulture)}");
        Console.WriteLine(plugin.Config.Entries.Count + " settings");
        foreach (var skill in SkillManager.Instance.Registered)
            Console.WriteLine($"Skill {(int)skill.Key}: {skill.Value.Name}, icon {skill.Value.Icon.texture.width}x{skill.Value.Icon.texture.height}, increase step {skill.Value.IncreaseStep}");
        PrintPatches();
        PrintComponents(plugin.gameObject);

        Console.WriteLine("\nSpawning boats:");
        ZNet.Outbox.Clear();
        int x = 0;
        // Spawns each listed boat 40 m further along x, starting at 40. A Karve with an invalid
        // view comes last, to show what the plug-in adds to a ship without a valid view.
        foreach (string boat in Prefabs.Boats) Prefabs.Ship(boat, new Vector3(x += 40, 0, 0));
        Prefabs.Ship("Karve", new Vector3(x += 40, 0, 0), validView: false);
        // Half a second of frames gives the plug-in time to set up and publish on each ship.
        Engine.Run(0.5);
        foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            ZNetView view = ship.GetComponent<ZNetView>();
            Console.WriteLine($"{ship.name}: view valid {view.IsValid()}, RowingShip {(bool)ship.GetComponent<RowingShip>()}, OarPorts {(bool)ship.GetComponent<OarPorts>()}");
            // Ships whose view is invalid have no ZDO, so only their components are printed.
            if (!view.IsValid()) continue;
            ZDO zdo = view.GetZDO();
            Console.WriteLine("  published: " + string.Join(", ", new[] { "period", "window", "perfect", "helmDrain", "strokeCost" }.Select(k => k + " " + zdo.GetFloat("betterrowing_" + k))) + ", protocol " + zdo.GetInt("betterrowing_protocol"));
            if (RowingRhythm.TryDecode(zdo.GetByteArray("betterrowing_rhythm"), out RowingRhythm r))
                Console.WriteLine($"  rhythm: owner {r.Owner}, revision {r.Revision}, epoch {r.Epoch:F3}, period {r.Period}, window {r.Window}, perfect {r.Perfect}");
            // Counts the calls from this ship's view that were sent to everybody, grouped by
            // method.
            Console.WriteLine("  RPCs to everybody: " + string.Join(", ", ZNet.Outbox.Where(c => c.View == view && c.Target == ZNetView.Everybody).GroupBy(c => c.Method).Select(g => g.Key + " x" + g.Count())));
        }

        Console.WriteLine("\nUnloading:");
        GameObject manager = plugin.gameObject;
        UnityEngine.Object.Destroy(manager);
        // The frame after Destroy completes the unload. Casting the manager to bool then shows
        // whether the object still exists.
        Engine.Frame();
        Console.WriteLine("Plug-in object alive: " + (bool)manager + ", components left: " + manager.Components().Length);
        // Patches are listed again after unloading to show which are still in place.
        PrintPatches();
    }

    /// <summary>The feedback text RowingInput drew this frame (drawn with the skin's own label style), if any.</summary>
    internal static GUIRecord Feedback() => GUI.Records.FirstOrDefault(r => r.Style == GUI.skin.label);

    /// <summary>
    /// The last ScheduledStart counted for each source, so that each new schedule counts once.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<AudioSource, double> Scheduled = new();

    /// <summary>Main drum hits the plug-in's beat audio scheduled since the last call (pickups aside).</summary>
    internal static int NewDrumHits()
    {
        int hits = 0;
        // Counts a source when its clip name contains "drum", it has a schedule, and that start
        // differs from the last one counted. A source counts on its first sighting.
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            if (source.clip && source.clip.name.Contains("drum") && !double.IsNaN(source.ScheduledStart) && (!Scheduled.TryGetValue(source, out double last) || last != source.ScheduledStart))
            { Scheduled[source] = source.ScheduledStart; hits++; }
        return hits;
    }

    internal static string Option(string[] args, string name, string fallback)
    {
        int i = Array.IndexOf(args, name);
        // Returns the argument after the flag. The fallback is used when the flag is absent or is
        // the last argument: "--seat 2" gives "2", but a trailing "--seat" gives the fallback.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    /// <summary>
    /// The fallback is formatted and parsed with the invariant culture, so it comes back as the
    /// same number.
    /// </summary>
    internal static float Number(string[] args, string name, float fallback) => float.Parse(Option(args, name, fallback.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One player at the helm of a fresh boat, paddling, holding Shift unless told not to.</summary>
    static void Helm(string[] args)
    {
        string boat = Option(args, "--boat", "VikingShip");
        bool vanilla = args.Contains("--vanilla"), shift = !args.Contains("--no-shift");
        Engine.Reset();
        Prefabs.World();
        // --vanilla runs the game part without the plug-in, for comparison.
        Plugin plugin = vanilla ? null : LoadPlugin();
        Ship ship = Prefabs.Ship(boat, Vector3.zero);
        Player player = Player.m_localPlayer = Prefabs.Player(1, "Captain", ZNet.LocalPeer, Vector3.zero);
        // Stamina starts full unless --stamina is given.
        player.m_stamina = Number(args, "--stamina", player.m_maxStamina);
        // The skill the plug-in registered, read from Jotunn's registry as the game would.
        Skills.SkillType rowing = vanilla ? Skills.SkillType.None : SkillManager.Instance.Registered.First(s => s.Value.Name == "Rowing").Key;
        if (!vanilla) player.SetSkillLevel(rowing, Number(args, "--skill", 0));
        player.TakeHelm(ship);
        ship.SetSpeedSetting(args.Contains("--back") ? Ship.Speed.Back : Ship.Speed.Slow);
        if (shift) Input.Press(KeyCode.LeftShift);
        Console.WriteLine($"{boat}, {ship.GetSpeedSetting()}, {(shift ? "holding Shift" : "no Shift")}{(vanilla ? ", without the plug-in" : "")}");
        // Spent adds up only the drops in stamina, so regeneration does not cancel it: 100 → 97 →
        // 98 → 95 counts as 6.
        float start = player.GetStamina(), top = 0, spent = 0, last = start;
        string feedback = "";
        int hits = 0;
        // Runs after every frame of the Engine.Run calls below, keeping the top speed, the stamina
        // spent, any feedback change and the drum hits.
        Engine.FrameEnded += () =>
        {
            top = Math.Max(top, Math.Abs(ship.GetSpeed()));
            spent += Math.Max(0, last - player.GetStamina()); last = player.GetStamina();
            string text = Feedback()?.Text;
            if (text != null && text != feedback) Console.WriteLine($"  feedback: \"{text}\"");
            feedback = text ?? "";
            if (args.Contains("--drum")) hits += NewDrumHits();
        };
        // Runs whole seconds and prints one status line after each.
        int seconds = (int)Number(args, "--seconds", 20);
        for (int s = 1; s <= seconds; s++)
        {
            Engine.Run(1);
            float xp = !vanilla && player.Raised.TryGetValue(rowing, out float paid) ? paid : 0;
            Console.WriteLine($"t={s,3}s speed {ship.GetSpeed(),6:F2} m/s  stamina {player.GetStamina(),6:F1}" + (vanilla ? "" : $"  skill {player.GetSkillLevel(rowing),5:F1}  XP paid {xp,6:F2}"));
        }
        Console.WriteLine($"Top speed {top:F2} m/s; stamina spent {spent:F1}");
        if (args.Contains("--drum")) Console.WriteLine($"Drum hits scheduled: {hits}" + (hits == 0 ? " (the helmsman hears the drum only while another player rows)" : ""));
        // Only destroys the plug-in when it was loaded.
        if (plugin) UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Frame();
    }

    static void PrintPatches()
    {
        // Keeps only the patched methods with a patch owned by the plug-in's Harmony id.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true).ToList();
        Console.WriteLine("Harmony patches under " + Plugin.Guid + ": " + (patched.Count == 0 ? "none" : string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name))));
    }

    static void PrintComponents(GameObject go) =>
        Console.WriteLine("Components on " + go.name + ": " + string.Join(", ", go.Components().Select(c => c.GetType().Name)));

    /// <summary>
    /// Includes inactive children and leaves out Transforms.
    /// </summary>
    static Component[] Components(this GameObject go) => go.GetComponentsInChildren<Component>(true).Where(c => c is not Transform).ToArray();
}
