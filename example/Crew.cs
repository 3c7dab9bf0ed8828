// The `crew` start: the local player rows from a crew seat on the shared beat, optionally with a
// helmsman and a remote rower (other peers), and a hand-over of the ship to another peer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BetterRowing;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Runs the `crew` scenario as a set of static helpers. Run seats the players and then, for each
/// beat, runs the engine frame by frame to the taps and remote strokes. After each beat it prints
/// the graded rows. Tick is the single place where a frame advances, and the printing helpers read
/// their state from fields shared between frames. Run resets the flags and caches used by Drum and
/// Visuals before the first frame.
/// </summary>
static class Crew
{
    /// <summary>
    /// One 60 Hz frame, about 0.0167 s. Tick advances the engine by this much, and RunUntil counts
    /// in these steps.
    /// </summary>
    const float Step = 1f / 60f;
    /// <summary>
    /// Peer ids used in the scenario. WrongPeer sends a stroke for player 3's seat that does not
    /// come from player 3's own peer.
    /// </summary>
    const long HelmPeer = 2, RemotePeer = 3, WrongPeer = 99, NewOwner = 9;
    static Ship _ship;
    static ZNetView _view;
    static Player _local;
    static Skills.SkillType _rowing;
    static string _feedback;
    /// <summary>
    /// The last crouch/dodge pair that was printed. It is null until the first Tick, so the first
    /// frame always prints it.
    /// </summary>
    static (bool, bool)? _controls;
    /// <summary>
    /// _seen is the index of the first ZNet.Outbox entry that PrintRpcs has not yet printed.
    /// _clockSeen is the first entry that Tick has not yet checked for clock requests.
    /// </summary>
    static int _seen, _clockSeen;
    static bool _playingOwner, _hud, _drum, _visuals;
    /// <summary>
    /// The hull mesh as it was before any frames ran. Visuals compares the current mesh with it to
    /// tell whether the ports were cut in.
    /// </summary>
    static Mesh _hullMesh;
    static bool _portsShown;
    /// <summary>
    /// Pending engine-clock times at which Visuals prints a rower's stroke. Sample adds them, and
    /// each one is removed once it has been printed.
    /// </summary>
    static readonly List<(double time, float phase, Player rower)> _samples = new List<(double, float, Player)>();
    /// <summary>
    /// The last isPlaying value seen for each blade sound, so that a sound is reported when it
    /// starts and not on every frame.
    /// </summary>
    static readonly Dictionary<AudioSource, bool> _playing = new Dictionary<AudioSource, bool>();
    /// <summary>
    /// Counts only main drum hits. Drum leaves pickup clips out of this count.
    /// </summary>
    static int _hits;
    /// <summary>
    /// The last ScheduledStart seen for each AudioSource. Drum and Visuals both use it, so a source
    /// is reported once for each new schedule.
    /// </summary>
    static readonly Dictionary<AudioSource, double> _scheduled = new Dictionary<AudioSource, double>();

    /// <summary>
    /// Formats a signed offset with two decimals: 0.05 gives "+0.05" and -0.15 gives "-0.15". Zero
    /// falls in the first section and prints "+0.00".
    /// </summary>
    static string F(double v) => v.ToString("+0.00;-0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Decodes the rhythm again from the ship's ZDO on every call, so after a hand-over it returns
    /// the new owner's revision.
    /// </summary>
    static RowingRhythm Rhythm() { RowingRhythm.TryDecode(_view.GetZDO().GetByteArray("betterrowing_rhythm"), out RowingRhythm r); return r; }

    /// <summary>
    /// Decodes the latest crew frame from the ZDO. Run checks the result for null and compares its
    /// rhythm revision before using the rows.
    /// </summary>
    static RowingCrewFrame Frame() { RowingCrewWire.TryDecode(_view.GetZDO().GetByteArray("betterrowing_crew"), out RowingCrewFrame f); return f; }

    /// <summary>
    /// The Rowing XP recorded as raised on the local player so far, or 0 before any. Run takes the
    /// difference across a beat to find what that beat paid.
    /// </summary>
    static float Xp() => _local.Raised.TryGetValue(_rowing, out float xp) ? xp : 0;

    /// <summary>One engine frame, with the game's controller asking to crouch and dodge, and what the plug-in let through.</summary>
    static void Tick()
    {
        // Sends no movement but sets the two flags that ask to crouch and dodge. The
        // LastCrouch/LastDodge values read after the frame then show what the plug-in passed
        // through.
        _local.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, true);
        // The clock requests below are answered after this frame has run, so any request sent
        // during the frame gets its reply in the same Tick.
        Engine.Frame(Step);
        // Playing the new owner after a hand-over: every clock request is answered at once.
        for (; _playingOwner && _clockSeen < ZNet.Outbox.Count; _clockSeen++)
            if (ZNet.Outbox[_clockSeen] is { Method: "BetterRowing_ClockRequest_v2", Target: NewOwner } request)
                _view.Deliver(NewOwner, "BetterRowing_ClockReply_v2", request.Args[0], Engine.Clock);
        var controls = (_local.LastCrouch, _local.LastDodge);
        // Printed only when the pair changes from the previous frame.
        if (_controls != controls) Console.WriteLine($"  controls: crouch {(controls.Item1 ? "allowed" : "refused")}, dodge {(controls.Item2 ? "allowed" : "refused")}");
        _controls = controls;
        GUIRecord shown = Program.Feedback();
        // Printed only when the text differs from the last frame's text. With --hud the line also
        // shows the label colour as hex RGB.
        if (shown != null && shown.Text != _feedback) Console.WriteLine($"  feedback: \"{shown.Text}\"" + (_hud ? $" #{ColorUtility.ToHtmlStringRGB(shown.Color)}" : ""));
        _feedback = shown?.Text;
        if (_drum) Drum();
        if (_visuals) Visuals();
    }

    /// <summary>
    /// Treats two colours as equal when the absolute RGB differences add up to less than 0.01,
    /// ignoring alpha. For example, 0.003 on each channel gives 0.009, which counts as the same
    /// colour.
    /// </summary>
    static bool Same(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.01f;

    /// <summary>What the crew panel drew this frame, read from the GUI records.</summary>
    static void Hud(string when)
    {
        if (!_hud) return;
        // Label-style records are left out because they hold the feedback text that
        // Program.Feedback reads. Everything that remains is taken to be the crew panel.
        var records = GUI.Records.Where(r => r.Style != GUI.skin.label).ToList();
        if (records.Count == 0) { Console.WriteLine($"  HUD ({when}): nothing drawn"); return; }
        // The first remaining record is reported as the panel's rectangle.
        Console.WriteLine($"  HUD ({when}): panel {records[0].Rect}");
        foreach (GUIRecord label in records.Where(r => r.Text != null)) Console.WriteLine($"    \"{label.Text}\" #{ColorUtility.ToHtmlStringRGB(label.Color)}");
        // A timing band is a textured record of the given colour that is 6 px tall.
        GUIRecord Band(Color c) => records.FirstOrDefault(r => r.Texture != null && Same(r.Color, c) && Mathf.Abs(r.Rect.height - 6) < 0.1f);
        GUIRecord good = Band(RowingCrewHud.GoodColor), perfect = Band(RowingCrewHud.PerfectColor);
        // The marker is a white textured record that is 2 px wide and 10 px tall.
        GUIRecord marker = records.FirstOrDefault(r => r.Texture != null && Same(r.Color, Color.white) && Mathf.Abs(r.Rect.width - 2) < 0.1f && Mathf.Abs(r.Rect.height - 10) < 0.1f);
        if (good != null && marker != null)
        {
            // The marker is 2 px wide, so x + 1 is its centre. For example, a good band at x 100
            // with width 80 has its centre at 140, and a marker at x 149 gives +10, on the right.
            float centre = good.Rect.x + good.Rect.width / 2, at = marker.Rect.x + 1 - centre;
            Console.WriteLine($"    meter: marker {at:+0.0;-0.0;0.0} px from centre ({(at < 0 ? "left" : "right")}), good band ±{good.Rect.width / 2:0.0} px, perfect band ±{perfect.Rect.width / 2:0.0} px");
        }
        GUIRecord drum = records.FirstOrDefault(r => r.Texture?.name == "BetterRowing_HudDrum");
        // Reports half of how far the drum icon's width exceeds 48 px. A width of 60 prints 6.00.
        if (drum != null) Console.WriteLine($"    drum strike {(drum.Rect.width - 48) / 2:0.00}");
    }

    /// <summary>Every drum hit the plug-in's beat audio scheduled on the DSP clock since the last frame.</summary>
    static void Drum()
    {
        // The beat sources are found by object name on every frame, so sources created later are
        // picked up too.
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.gameObject.name == "Better Rowing shared beat"))
        {
            double start = source.ScheduledStart;
            // Skips a source with no schedule (NaN) and one whose start was already reported. The
            // && binds before the ||.
            if (double.IsNaN(start) || _scheduled.TryGetValue(source, out double last) && last == start) continue;
            _scheduled[source] = start;
            RowingRhythm rhythm = Rhythm();
            bool pickup = source.clip.name.Contains("pickups");
            // A pickup clip starts ahead of its beat by PickupLead. Adding the lead back gives the
            // beat it leads into.
            long beat = pickup ? rhythm.Beat(start + RowingDrumPattern.PickupLead(rhythm.Period, rhythm.Window)) : rhythm.Beat(start);
            if (!pickup) _hits++;
            Console.WriteLine($"  drum: \"{source.clip.name}\" scheduled at DSP {start:0.000} ({start - AudioSettings.dspTime:0.000} s ahead) for beat {beat} at {rhythm.At(beat):0.000}, volume {source.volume:0.00}");
        }
    }

    static Transform Find(Transform t, string name) => t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    /// <summary>Ports, oars, the bone layer, water effects and blade sounds, read from the objects the plug-in made.</summary>
    static void Visuals()
    {
        MeshFilter hull = Find(_ship.transform, "hull").GetComponent<MeshFilter>();
        MeshRenderer mask = Find(_ship.transform, "watermask").GetComponent<MeshRenderer>();
        // The plug-in counts as having cut ports whenever the hull's shared mesh is no longer the
        // one recorded at the start.
        bool cut = hull.sharedMesh != _hullMesh;
        // Reported once the hull, the frames and the mask all agree, and only when that changes.
        bool settled = cut == (bool)Find(_ship.transform, "BetterRowing_OarPorts") && cut == (mask.sharedMaterial.name == "BetterRowing_PortWaterMask");
        // Prints only when the settled state differs from the last one printed, so each install or
        // removal appears once.
        if (settled && cut != _portsShown)
        {
            _portsShown = cut;
            Console.WriteLine(cut
                ? $"  ports installed: hull mesh \"{hull.sharedMesh.name}\" {_hullMesh.triangles.Length / 3} -> {hull.sharedMesh.triangles.Length / 3} triangles, " +
                  $"{Find(_ship.transform, "BetterRowing_OarPorts").childCount} port frame beams, water mask material \"{mask.sharedMaterial.name}\" with _PortCount {mask.sharedMaterial.Get("_PortCount")}"
                : $"  ports removed: original hull mesh \"{hull.sharedMesh.name}\" ({hull.sharedMesh.triangles.Length / 3} triangles) and water mask material \"{mask.sharedMaterial.name}\" are back");
        }
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.gameObject.name.StartsWith("Blade ")))
        {
            // A source that has not been seen before counts as not playing.
            bool playing = source.isPlaying, was = _playing.TryGetValue(source, out bool p) && p;
            double start = source.ScheduledStart;
            // Reports a sound when it starts. A "contact" source is also reported when it is
            // playing and its scheduled start has changed, which catches a sound that was
            // rescheduled without stopping.
            if (playing && (!was || source.name.EndsWith("contact") && _scheduled.TryGetValue(source, out double last) && last != start))
                Console.WriteLine($"  sound: {source.gameObject.name}: \"{source.clip.name}\" at volume {source.volume:0.00}");
            _playing[source] = playing; _scheduled[source] = start;
        }
        // Takes the samples that are due, with 1e-6 of tolerance for the clock's rounding. ToList
        // lets the loop remove them from _samples while it runs.
        foreach (var sample in _samples.Where(x => Engine.Clock >= x.time - 1e-6).ToList())
        {
            _samples.Remove(sample);
            // Oars within 1.5 m of the rower are counted as that rower's oars.
            var oars = _ship.GetComponentsInChildren<MeshFilter>(true).Where(f => f.gameObject.name == "BetterRowing_OriginalOar"
                && Vector3.Distance(f.transform.position, sample.rower.transform.position) < 1.5f).ToList();
            Console.WriteLine($"  phase {sample.phase:0.00} of {sample.rower.GetPlayerName()}'s stroke: {oars.Count} oar(s)" + (oars.Count == 0 ? "" :
                $" (mesh \"{oars[0].sharedMesh.name}\", materials {string.Join(", ", oars[0].GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name))})"));
            foreach (MeshFilter oar in oars)
            {
                // The point 4 units along the oar's local x axis is reported as the blade tip.
                Vector3 tip = oar.transform.TransformPoint(new Vector3(4f, 0, 0));
                WaterVolume volume = null;
                Console.WriteLine($"    oar {(oar.gameObject.activeSelf ? "shown" : "hidden")}, blade tip {tip}, {tip.y - Floating.GetWaterLevel(tip, ref volume):+0.00;-0.00} m above water");
            }
            RowingWaterEffectsWorld world = RowingWaterEffectsWorld.Current;
            if (world) Console.WriteLine($"    water effects: {world.ActiveRings} rings (splash and ripples), {world.ActiveDrops} droplets");
            // The mid-stroke sample is the only one that also prints the body pose. Comparing with
            // 0.5f exactly works because the phase comes straight from the literal array.
            if (sample.phase == 0.5f)
            {
                Transform spine = sample.rower.transform.Find("Visual/Armature/Hips/Spine");
                // The rest pose is taken as an 8-degree turn about the local x axis.
                Quaternion rest = Quaternion.AngleAxis(8f, Vector3.right), now = spine.localRotation;
                // The angle of the relative rotation is 2·asin of the length of its vector part.
                // For a 20-degree difference that length is sin 10° ≈ 0.174, which gives 20°. Min
                // stops rounding from pushing the value past asin's domain.
                float angle = 2f * Mathf.Asin(Mathf.Min(1f, (Quaternion.Inverse(rest) * now) is var d ? Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z) : 0)) * Mathf.Rad2Deg;
                Console.WriteLine($"    body: Spine local rotation {now}, {angle:0.0} deg from rest");
            }
        }
    }

    /// <summary>Samples the stroke the owner published for the rower's seat at phases 0, 0.25, 0.5, 0.75 and its end.</summary>
    static void Sample(Player rower, string seat)
    {
        // Returns unless visuals are on and the message published for this seat is a stroke start,
        // not a stop, belonging to this rower.
        if (!_visuals || !RowingVisualWire.TryDecode(_view.GetZDO().GetByteArray("betterrowing_visual2_" + seat), out RowingVisualMessage m) || m.IsStop || m.Player != rower.GetPlayerID()) return;
        // For example, Started 10 and Duration 2 queue the times 10, 10.5, 11, 11.5 and 12.
        foreach (float phase in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }) _samples.Add((m.Started + phase * m.Duration, phase, rower));
    }

    /// <summary>
    /// Ticks while the next frame would end at or before the given time. From clock 1.0 with time
    /// 1.05, it ticks three frames and stops at 1.05.
    /// </summary>
    static void RunUntil(double time) { while (Engine.Clock + Step <= time + 1e-6) Tick(); }

    static ZPackage Stroke(long player, int seat, bool reverse, double rhythmTime)
    {
        ZPackage p = new ZPackage();
        // The fields are written in the order the input RPC is read: player, a mode of 2, network
        // time, 0f, seat, reverse, the current rhythm revision and the intended rhythm time.
        p.Write(player); p.Write(2); p.Write(ZNet.instance.GetTimeSeconds()); p.Write(0f); p.Write(seat); p.Write(reverse); p.Write(Rhythm().Revision); p.Write(rhythmTime);
        return p;
    }

    static string Describe(ZRpcCall call)
    {
        string to = call.Target == ZNetView.Everybody ? "everybody" : "peer " + call.Target;
        // The first argument is treated as a package when it is one. Otherwise bytes stays null
        // and the decoders below get nothing to decode.
        byte[] bytes = call.Args.FirstOrDefault() is ZPackage z ? z.GetArray() : null;
        switch (call.Method)
        {
            // If decoding fails, the guard is false and the call falls through to the default
            // line.
            case "BetterRowing_Rhythm_v1" when RowingRhythm.TryDecode(bytes, out var r):
                return $"rhythm -> {to}: owner {r.Owner}, revision {r.Revision}, period {r.Period}";
            case "BetterRowing_Crew_v2" when RowingCrewWire.TryDecode(bytes, out var f):
                return $"crew frame -> {to}: revision {f.Revision}, active {f.Active}, rows [{string.Join("; ", f.Rows.Select(w => $"{w.Name} seat {w.Seat} beat {w.Beat} {RowingCrewRules.Grade(w)}"))}]";
            case "BetterRowing_Visual_v2" when RowingVisualWire.TryDecode(bytes, out var v):
                return $"visual -> {to}: " + (v.IsStop ? "stop " + v.Seat : $"player {v.Player} on {v.Seat}, side {v.Side}, direction {v.Direction}, {v.Duration:0.00} s");
            case "BetterRowing_Result_v1":
                // Result arguments are sent as plain values (the XP amount and the feedback), not
                // as a package.
                return $"result -> {to}: xp {(float)call.Args[0]:0.###}, feedback {call.Args[1]}";
            case "BetterRowing_Input_v2":
                ZPackage p = new ZPackage(bytes);
                return $"stroke -> {to}: player {p.ReadLong()}, mode {p.ReadInt()}";
            default:
                return $"{call.Method} -> {to}";
        }
    }

    static void PrintRpcs()
    {
        // Groups the new calls by the text up to the first colon, such as "rhythm -> everybody:",
        // and prints the count and the last call of each group. Default descriptions have no
        // colon, so IndexOf gives -1 and they all fall into one group with an empty key.
        foreach (var group in ZNet.Outbox.Skip(_seen).Select(Describe).GroupBy(d => d.Substring(0, d.IndexOf(':') + 1)))
            Console.WriteLine($"  sent {group.Count()}x {group.Last()}");
        _seen = ZNet.Outbox.Count;
    }

    /// <summary>
    /// Each comma-separated entry is one beat, and '+' separates several taps within it. "0+0.1,x"
    /// gives [["0","0.1"],["x"]]. A null list gives no beats.
    /// </summary>
    static List<string[]> Beats(string list) => list == null ? new List<string[]>() : list.Split(',').Select(b => b.Split('+')).ToList();

    public static void Run(string[] args)
    {
        string boat = Program.Option(args, "--boat", "VikingShip"), helm = Program.Option(args, "--helm", null);
        // --seat is 1-based and becomes a chair index. A handover of -1 means no hand-over
        // happens.
        int seat = int.Parse(Program.Option(args, "--seat", "1")) - 1, handover = int.Parse(Program.Option(args, "--handover", "-1"));
        List<string[]> taps = Beats(Program.Option(args, "--taps", "0,0.05,-0.15,0.4,x,0")), remote = Beats(Program.Option(args, "--remote", null));
        Engine.Reset(); ZNet.Outbox.Clear();
        Prefabs.World();
        Plugin plugin = Program.LoadPlugin();
        // Finds the skill type that was assigned at registration by looking it up by name.
        _rowing = SkillManager.Instance.Registered.First(s => s.Value.Name == "Rowing").Key;
        _ship = Prefabs.Ship(boat, Vector3.zero);
        _view = _ship.GetComponent<ZNetView>();
        Chair[] chairs = _ship.GetComponentsInChildren<Chair>(true);
        string Path(int i) => "interactive/" + chairs[i].name + "/attachpoint";
        _local = Player.m_localPlayer = Prefabs.Player(1, "Rower", ZNet.LocalPeer, Vector3.zero);
        _local.Sit(chairs[seat]);
        Console.WriteLine($"{boat}: you sit on {Path(seat)}");
        if (helm != null)
        {
            Prefabs.Player(2, "Helmsman", HelmPeer, Vector3.zero).TakeHelm(_ship);
            // "back" selects Back, and any other --helm value selects Slow.
            _ship.SetSpeedSetting(helm == "back" ? Ship.Speed.Back : Ship.Speed.Slow);
        }
        Console.WriteLine("Helm: " + (helm == null ? "empty, sails raised (Stop)" : $"peer {HelmPeer}, {_ship.GetSpeedSetting()}"));
        Player rower = null; int remoteSeat = -1;
        if (remote.Count > 0)
        {
            // The remote rower takes the first chair, other than the local one, that
            // RowingSeatSupport allows. First throws when no such chair exists.
            remoteSeat = Enumerable.Range(0, chairs.Length).First(i => i != seat && RowingSeatSupport.CrewSeatAllowed(boat, Path(i)));
            rower = Prefabs.Player(3, "Remote", RemotePeer, Vector3.zero);
            rower.Sit(chairs[remoteSeat]);
            Console.WriteLine($"Remote rower (peer {RemotePeer}) on {Path(remoteSeat)}");
        }
        // Left Control stays pressed for the whole run.
        if (args.Contains("--ctrl")) Input.Press(KeyCode.LeftControl);
        _hud = args.Contains("--hud"); _drum = args.Contains("--drum"); _visuals = args.Contains("--visuals"); _hits = 0; _scheduled.Clear();
        _samples.Clear(); _playing.Clear(); _portsShown = false;
        _hullMesh = Find(_ship.transform, "hull").GetComponent<MeshFilter>().sharedMesh;
        // -1 leaves AnimatedOars on for the whole run.
        int oarsOff = int.Parse(Program.Option(args, "--oars-off", "-1"));
        if (args.Contains("--large-map")) Minimap.instance.m_mode = Minimap.MapMode.Large;
        // A leading "early" entry taps once before any frame has run, that is, before the rhythm
        // is published. It is removed so that the beats start with the next entry.
        if (taps.FirstOrDefault()?[0] == "early")
        {
            taps.RemoveAt(0);
            Console.WriteLine("Tap before the rhythm is ready:");
            Tap();
        }
        // Half a second gives the plug-in time to publish the rhythm before the first beat is
        // picked.
        RunUntil(Engine.Clock + 0.5);
        PrintRpcs();
        // The stroke from the wrong peer is sent only once, at the first remote event.
        bool wrongPeerSent = false;
        for (int b = 0; b < Math.Max(taps.Count, remote.Count); b++)
        {
            // The hand-over happens before this beat's events. The new owner's rhythm is published
            // one beat later.
            if (b == handover) Handover();
            if (b == oarsOff)
            {
                ((BepInEx.Configuration.ConfigEntry<bool>)plugin.Config.Entries.First(e => e.Key == "AnimatedOars")).Value = false;
                Console.WriteLine("AnimatedOars turned off");
            }
            // The handover >= 0 check stops a handover of -1 from matching b == 0.
            if (b == handover + 1 && handover >= 0) PlayNewOwner();
            RowingRhythm rhythm = Rhythm();
            var events = new List<(double offset, bool local)>();
            // "x" entries are skipped, so an "x" beat has no tap from that side.
            if (b < taps.Count) events.AddRange(taps[b].Where(t => t != "x").Select(t => (double.Parse(t, CultureInfo.InvariantCulture), true)));
            if (b < remote.Count) events.AddRange(remote[b].Where(t => t != "x").Select(t => (double.Parse(t, CultureInfo.InvariantCulture), false)));
            events.Sort();
            // Starts from the first beat at or after the clock, then moves on while the earliest
            // event would land within two frames. With epoch 0 and period 2: at clock 3.9 the
            // first pick is beat 2 at 4.0, and an event at -0.15 would fall at 3.85, which is less
            // than 3.933, so beat 3 is used instead.
            long beat = (long)Math.Ceiling((Engine.Clock - rhythm.Epoch) / rhythm.Period);
            while (events.Count > 0 && rhythm.At(beat) + events[0].offset < Engine.Clock + 2 * Step) beat++;
            double at = rhythm.At(beat);
            Console.WriteLine($"Beat {beat} at {at:0.00} s (rhythm revision {rhythm.Revision}, owner {rhythm.Owner})");
            float xp = Xp();
            foreach (var (offset, local) in events)
            {
                // Runs to one frame before the event, because Tap and Deliver act in the frames
                // that follow.
                RunUntil(at + offset - Step);
                if (local)
                {
                    float stamina = _local.GetStamina();
                    Tap();
                    Console.WriteLine($"  you tap Shift at {F(offset)} s: stamina {stamina:0.0} -> {_local.GetStamina():0.0}");
                    Hud("at the tap");
                    Sample(_local, Path(seat));
                    continue;
                }
                // The remote player's last counted beat, or -1. It is compared after each delivery
                // to see whether the stroke was counted.
                ZDO zdo = _view.GetZDO(); long before = zdo.GetLong("betterrowing_lastBeat_3", -1);
                if (!wrongPeerSent)
                {
                    _view.Deliver(WrongPeer, "BetterRowing_Input_v2", Stroke(3, remoteSeat, false, at + offset));
                    wrongPeerSent = true;
                    Console.WriteLine($"  remote stroke from wrong peer {WrongPeer}: " + (zdo.GetLong("betterrowing_lastBeat_3", -1) == before ? "refused" : "accepted"));
                }
                // Only the view's owner delivers the remote stroke. After a hand-over nothing is
                // delivered, so the stroke prints "not counted".
                if (_view.IsOwner()) _view.Deliver(RemotePeer, "BetterRowing_Input_v2", Stroke(3, remoteSeat, false, at + offset));
                Console.WriteLine($"  remote rower strokes at {F(offset)} s: " + (zdo.GetLong("betterrowing_lastBeat_3", -1) != before ? "accepted" : "not counted"));
                Sample(rower, Path(remoteSeat));
            }
            RunUntil(at + rhythm.Period * 0.5);
            Hud("between beats");
            // Waits 0.7 periods before reading the frame. With visuals it waits 1.2 periods plus
            // 0.2 s, so that the sample times up to the stroke end have passed.
            RunUntil(at + rhythm.Period * (_visuals ? 1.2 : 0.7) + (_visuals ? 0.2 : 0));
            RowingCrewFrame frame = Frame();
            // Rows are printed only when the frame belongs to the current rhythm revision, and a
            // missing frame gives no rows. Player 1 is the local rower.
            foreach (RowingCrewRow row in frame?.Rhythm == rhythm.Revision ? frame.Rows : new RowingCrewRow[0])
                if (row.Beat == beat) Console.WriteLine($"  graded: {(row.Player == 1 ? "You" : row.Name)} {RowingCrewRules.GradeLabel(row, rhythm, Engine.Clock)} (offset {F(row.Offset)}, direction {row.Direction}, perfect chain {row.PerfectChain})");
            // A missing frame gives default bonuses. A default bonus has a Count of 0, which fails
            // the Count >= 2 test.
            foreach (RowingCrewBonus bonus in new[] { frame?.Forward ?? default, frame?.Back ?? default })
                if (bonus.Count >= 2 && bonus.Beat == beat) Console.WriteLine($"  team bonus: {bonus.Count} rowers together +{RowingCrewRules.BonusPercent(bonus.Count)}%");
            Console.WriteLine($"  XP paid {Xp() - xp:0.###}, speed {_ship.GetSpeed():0.00} m/s, yaw rate {_ship.GetComponent<Rigidbody>().angularVelocity.y * Mathf.Rad2Deg:+0.0;-0.0;0.0} deg/s");
            PrintRpcs();
        }
        if (_drum) Console.WriteLine($"Drum hits scheduled: {_hits}" + (_hits == 0 ? " (BeatSound off, or a helmsman with no other rower)" : ""));
        // Destroying the plug-in's object is followed by one more frame, in which the destroy
        // takes effect.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Engine.Frame();
    }

    /// <summary>
    /// A tap takes two frames: one with Shift held and one after releasing it.
    /// </summary>
    static void Tap()
    {
        Input.Press(KeyCode.LeftShift);
        Tick();
        Input.Release(KeyCode.LeftShift);
        Tick();
    }

    static void Handover()
    {
        // Moves ZDO ownership away from the local peer. The frames after this show how the local
        // client reacts.
        _view.GetZDO().SetOwner(NewOwner);
        Console.WriteLine($"Ownership handed to peer {NewOwner}");
        RunUntil(Engine.Clock + 0.2);
        PrintRpcs();
        Console.WriteLine("  the local client reset and waits for the new owner (Syncing)");
    }

    /// <summary>The host plays the new owner: it answers clock requests and publishes its rhythm.</summary>
    static void PlayNewOwner()
    {
        // Answers only the clock requests sent from now on.
        _playingOwner = true; _clockSeen = ZNet.Outbox.Count;
        RowingRhythm old = Rhythm();
        // The new rhythm keeps the period, window and perfect values, raises the revision by one
        // and starts its epoch one second ahead.
        byte[] bytes = new RowingRhythm { Owner = NewOwner, Revision = old.Revision + 1, Epoch = Engine.Clock + 1, Period = old.Period, Window = old.Window, Perfect = old.Perfect }.Encode();
        _view.GetZDO().Set("betterrowing_rhythm", bytes);
        // The same bytes are written to the ZDO and delivered as a rhythm RPC from NewOwner.
        _view.Deliver(NewOwner, "BetterRowing_Rhythm_v1", new ZPackage(bytes));
        Console.WriteLine($"Peer {NewOwner} (the new owner) answers clock requests and publishes rhythm revision {old.Revision + 1}");
        RunUntil(Engine.Clock + 0.2);
    }
}
