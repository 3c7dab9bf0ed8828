// The start: plays the host's part (the game and BepInEx) around the plug-in, and prints what the
// plug-in did. Usage: dotnet run --project example -- load
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterRowing;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0] : "";
        switch (command)
        {
            case "load": Load(); return 0;
            default:
                Console.WriteLine("usage: dotnet run --project example -- load");
                return 2;
        }
    }

    /// <summary>Loads the plug-in as BepInEx's chainloader does: a manager object and AddComponent.</summary>
    internal static Plugin LoadPlugin()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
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
        foreach (string boat in Prefabs.Boats) Prefabs.Ship(boat, new Vector3(x += 40, 0, 0));
        Prefabs.Ship("Karve", new Vector3(x += 40, 0, 0), validView: false);
        Engine.Run(0.5);
        foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            ZNetView view = ship.GetComponent<ZNetView>();
            Console.WriteLine($"{ship.name}: view valid {view.IsValid()}, RowingShip {(bool)ship.GetComponent<RowingShip>()}, OarPorts {(bool)ship.GetComponent<OarPorts>()}");
            if (!view.IsValid()) continue;
            ZDO zdo = view.GetZDO();
            Console.WriteLine("  published: " + string.Join(", ", new[] { "period", "window", "perfect", "helmDrain", "strokeCost" }.Select(k => k + " " + zdo.GetFloat("betterrowing_" + k))) + ", protocol " + zdo.GetInt("betterrowing_protocol"));
            if (RowingRhythm.TryDecode(zdo.GetByteArray("betterrowing_rhythm"), out RowingRhythm r))
                Console.WriteLine($"  rhythm: owner {r.Owner}, revision {r.Revision}, epoch {r.Epoch:F3}, period {r.Period}, window {r.Window}, perfect {r.Perfect}");
            Console.WriteLine("  RPCs to everybody: " + string.Join(", ", ZNet.Outbox.Where(c => c.View == view && c.Target == ZNetView.Everybody).GroupBy(c => c.Method).Select(g => g.Key + " x" + g.Count())));
        }

        Console.WriteLine("\nUnloading:");
        GameObject manager = plugin.gameObject;
        UnityEngine.Object.Destroy(manager);
        Engine.Frame();
        Console.WriteLine("Plug-in object alive: " + (bool)manager + ", components left: " + manager.Components().Length);
        PrintPatches();
    }

    static void PrintPatches()
    {
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true).ToList();
        Console.WriteLine("Harmony patches under " + Plugin.Guid + ": " + (patched.Count == 0 ? "none" : string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name))));
    }

    static void PrintComponents(GameObject go) =>
        Console.WriteLine("Components on " + go.name + ": " + string.Join(", ", go.Components().Select(c => c.GetType().Name)));

    static Component[] Components(this GameObject go) => go.GetComponentsInChildren<Component>(true).Where(c => c is not Transform).ToArray();
}
