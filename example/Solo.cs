// The `solo` start: a closed single-player world, the local player seated on a stopped boat with
// an empty helm, and a key script for the solo preview (F8) and the solo rowing test (F9).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BetterRowing;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Runs the `solo` scenario: a timed key script drives one local rower, and a status line is
/// printed every 1.2 s.
/// </summary>
static class Solo
{
    const float Step = 1f / 60f;

    /// <summary>Reads a private field of the plug-in's object, for printing only.</summary>
    static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    public static void Run(string[] args)
    {
        string boat = Program.Option(args, "--boat", "VikingShip");
        var steps = Program.Option(args, "--keys", "1:F8,4:ctrl,6:F8,7:F9,8:shift@0,10:shift@0.05,12:F9,13:stand")
            .Split(',').Select(s => s.Split(':', 2)).Select(s => (time: double.Parse(s[0], CultureInfo.InvariantCulture), key: s[1])).OrderBy(s => s.time).ToList();
        Engine.Reset();
        Prefabs.World();
        // Set before the plug-in loads, so the world is single-player from the start.
        ZNet.IsSinglePlayer = true;
        Plugin plugin = Program.LoadPlugin();
        Console.WriteLine(string.Join(", ", plugin.Config.Entries.Where(e => e.Section == "Development").Select(e => $"{e.Key} = {e.BoxedValue}")));
        Skills.SkillType rowing = SkillManager.Instance.Registered.First(s => s.Value.Name == "Rowing").Key;
        Ship ship = Prefabs.Ship(boat, Vector3.zero);
        ZNetView view = ship.GetComponent<ZNetView>();
        Chair seat = ship.GetComponentsInChildren<Chair>(true)[0];
        Player player = Player.m_localPlayer = Prefabs.Player(1, "Rower", ZNet.LocalPeer, Vector3.zero);
        player.Sit(seat);
        Console.WriteLine($"{boat}: seated on {seat.name}, speed {ship.GetSpeedSetting()}, helm empty, single-player");
        int messages = 0, hits = 0; double nextStatus = 1; float lastXp = 0;
        // Runs one frame, prints any new player messages, and every 1.2 s (from t=1) prints the
        // status and resets the per-interval drum hits and XP.
        void Frame()
        {
            Engine.Frame(Step);
            hits += Program.NewDrumHits();
            foreach (var (_, text) in player.Messages.Skip(messages)) Console.WriteLine($"  t={Engine.Clock:0.00} message: \"{text}\"");
            messages = player.Messages.Count;
            if (Engine.Clock < nextStatus) return;
            nextStatus += 1.2;
            Behaviour preview = plugin.GetComponent<RowingSoloPreview>(), test = plugin.GetComponent<RowingSoloTest>();
            RowingVisual visual = player.GetComponent<RowingVisual>();
            var oars = ship.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "BetterRowing_OriginalOar").ToList();
            float xp = player.Raised.TryGetValue(rowing, out float paid) ? paid : 0;
            Console.WriteLine($"t={Engine.Clock:0.00} preview {(Field<bool>(preview, "_running") ? "on" : "off")}, test {(Field<bool>(test, "_running") ? "on" : "off")}, " +
                $"oars shown {oars.Count(o => o.gameObject.activeSelf)}" + (visual && oars.Count > 0 ? $" (phase {Field<float>(visual, "_phase"):0.00}, direction {Field<int>(visual, "_direction")})" : "") +
                $", drum hits {hits}, speed {ship.GetSpeed():0.00} m/s, stamina {player.GetStamina():0.0}, XP {xp - lastXp:0.###}");
            lastXp = xp; hits = 0;
        }
        foreach (var (time, key) in steps)
        {
            double at = time;
            if (key.StartsWith("shift@"))
            {
                while (Engine.Clock + Step <= time + 1e-6) Frame();
                // For shift@offset, runs up to the scripted time and then aims the press at the
                // first beat whose time plus offset is not yet past. With epoch 0, period 2, clock
                // 8.0 and offset 0.05, ceil(3.975) = 4 gives 8.05. Max keeps the beat at 0 or
                // above.
                RowingRhythm.TryDecode(view.GetZDO().GetByteArray("betterrowing_rhythm"), out RowingRhythm rhythm);
                double offset = double.Parse(key.Substring(6), CultureInfo.InvariantCulture);
                long beat = (long)Math.Ceiling((Engine.Clock - offset - rhythm.Epoch) / rhythm.Period);
                at = rhythm.At(Math.Max(0, beat)) + offset;
            }
            while (Engine.Clock + Step <= at - Step + 1e-6) Frame();
            // Prints the time of the frame that will see the key.
            Console.WriteLine($"  t={Engine.Clock + Step:0.00} key: {key}");
            switch (key.Split('@')[0])
            {
                case "F8": Input.Press(KeyCode.F8); break;
                case "F9": Input.Press(KeyCode.F9); break;
                case "shift": Input.Press(KeyCode.LeftShift); break;
                // Control toggles and stays held across steps. It is not released below.
                case "ctrl": if (Input.GetKey(KeyCode.LeftControl)) Input.Release(KeyCode.LeftControl); else Input.Press(KeyCode.LeftControl); break;
                case "stand": player.Stand(); break;
                case "sit": player.Sit(seat); break;
                // The helmsman joins on the local peer.
                case "helm": Prefabs.Player(2, "Helmsman", ZNet.LocalPeer, Vector3.zero).TakeHelm(ship); break;
                case "slow": ship.SetSpeedSetting(Ship.Speed.Slow); break;
                case "stop": ship.SetSpeedSetting(Ship.Speed.Stop); break;
                case "blur": Application.isFocused = false; break;
                case "focus": Application.isFocused = true; break;
                case "peer": ZNet.instance.Peers.Add(new ZNetPeer { m_uid = 2 }); break;
            }
            Frame();
            // F8, F9 and Shift are held for that one frame only.
            Input.Release(KeyCode.F8); Input.Release(KeyCode.F9); Input.Release(KeyCode.LeftShift);
        }
        // Two more seconds of frames let the last actions finish before the plug-in is unloaded.
        for (double end = Engine.Clock + 2; Engine.Clock < end;) Frame();
        UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Frame();
    }
}
