/*
 * Turns the local player's keyboard input into rowing actions each frame and shows the matching
 * on-screen feedback. Update works out whether the player steers a ship or sits on a rowing seat,
 * resets its state whenever the boat, player or role changes, and ticks the beat audio. It then
 * either charges stamina for a held helm boost or grades at most one stroke per beat and sends it
 * to the boat. Feedback text lives in static fields, so any caller can post a one-second message,
 * which OnGUI draws below the screen centre before placing the crew panel under the minimap.
 */
using UnityEngine;

namespace BetterRowing;

public sealed class RowingInput : MonoBehaviour
{
    /// <summary>
    /// Beat index of the last stroke attempt on the current rhythm revision; MinValue means no
    /// attempt yet.
    /// </summary>
    private long _lastAttempt = long.MinValue;
    private static string _feedback = "";
    private static Color _feedbackColor = Color.white;
    private static float _feedbackUntil;

    internal static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    private static bool ShiftPressed => Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift);
    private static bool ControlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    /// <summary>
    /// Returns the ship whose rowing seat the player occupies. It returns null when the player is
    /// not attached, is steering a ship, or sits somewhere other than a rowing seat. When the ship
    /// has no RowingShip, the lifted comparison is false.
    /// </summary>
    internal static Ship FindSeatShip(Player player)
    {
        if (!player || !player.IsAttached() || player.GetControlledShip()) return null;
        Transform attach = player.GetAttachPoint();
        if (!attach) return null;
        Ship candidate = attach.GetComponentInParent<Ship>();
        return candidate && candidate.GetComponent<RowingShip>()?.SeatIndex(player) >= 0 ? candidate : null;
    }
    internal static void Feedback(string text, Color color)
    {
        _feedback = text;
        _feedbackColor = color;
        // Uses unscaled time, so slowing or pausing game time does not stretch the one-second
        // display.
        _feedbackUntil = Time.unscaledTime + 1f;
        RowingSoloTest.Feedback(text, color);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        Ship controlled = player ? player.GetControlledShip() : null;
        bool helm = controlled;
        if (!controlled) controlled = FindSeatShip(player);
        RowingShip boat = controlled ? controlled.GetComponent<RowingShip>() : null;
        // On any change of boat, player or helm role, the previous player is signed off the
        // previous ship with a 0 message. The beat, rhythm, heartbeat and exhaustion state then
        // start fresh for the new pairing.
        if (boat != _ship || player != _player || helm != _helm)
        {
            StopHelm();
            _beatAudio.Stop();
            if (_ship && _player) _ship.Send(_player, 0);
            _ship = boat; _player = player; _helm = helm;
            _lastAttempt = long.MinValue;
            _lastRhythm = 0; _nextHeartbeat = 0; _exhausted = false;
            _feedbackUntil = 0;
        }
        // Any failed condition silences the beat and ends a boost. The helmsman needs HelmActive,
        // while a rower needs Active.
        if (!Plugin.Instance || !boat || !player || player.IsDead() || !boat.Ready ||
            (helm ? !boat.HelmActive : !boat.Active) || !Application.isFocused || !Hud.instance ||
            !player.TakeInput() || !boat.InWater)
        {
            StopHelm();
            _beatAudio.Stop();
            return;
        }

        Plugin plugin = Plugin.Instance;
        // The beat volume follows the square root of the game's SFX volume. For example, SFX at 25
        // percent plays the beat at half the configured level.
        float sfxRatio = AudioMan.instance ? Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume())) : 1f;
        double rhythmNow = boat.RhythmTime;
        _beatAudio.Tick(boat.Rhythm, rhythmNow, AudioSettings.dspTime,
            boat.Active && boat.RhythmReady && plugin.BeatSound.Value && !Application.isBatchMode &&
            RowingCrewRules.HearBeat(helm, player.GetPlayerID(), boat.CrewFrame, boat.Rhythm, rhythmNow),
            plugin.BeatVolume.Value * sfxRatio);

        float skill = player.GetSkillFactor(Plugin.RowingSkill);
        if (helm)
        {
            if (!ShiftHeld) { StopHelm(); return; }
            // After the player runs out of stamina, the helm stays locked until stamina recovers
            // to 15 or 15 percent of the maximum, whichever is lower.
            if (_exhausted && player.GetStamina() < Mathf.Min(15, player.GetMaxStamina() * .15f)) return;
            // HelmDrain is charged at a rate per second of frame time, with the frame capped at
            // .35 s so that a long hitch cannot drain a large lump.
            float cost = RowingMath.Cost(boat.HelmDrain, skill) * Mathf.Min(Time.deltaTime, .35f);
            if (!player.HaveStamina(cost * Game.m_staminaRate))
            {
                StopHelm(); _exhausted = true;
                Feedback("Out of stamina - recover to row again", new Color(1, .50f, .40f));
                return;
            }
            _exhausted = false;
            player.UseStamina(cost);
            _boosting = true;
            // While boosting, the 1 message is resent at most every .15 s rather than every frame.
            if (RowingShip.Now >= _nextHeartbeat)
            {
                boat.Send(player, 1, skill);
                _nextHeartbeat = RowingShip.Now + .15;
            }
            return;
        }

        // A stroke is either a fresh Shift press or a Control press while Shift is held.
        // ControlHeld is sent along with the stroke.
        bool controlPressed = ShiftHeld && (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl));
        if (!ShiftPressed && !controlPressed) return;

        if (!boat.RhythmReady || !boat.Rhythm.CanSubmit(rhythmNow))
        {
            Feedback("Syncing rowing beat - wait for the cue", Color.white);
            return;
        }
        // When the rhythm revision changes, the last-attempt guard is cleared so beats of the new
        // rhythm are not blocked.
        if (_lastRhythm != boat.Rhythm.Revision) { _lastRhythm = boat.Rhythm.Revision; _lastAttempt = long.MinValue; }
        long cycle = boat.Rhythm.Beat(rhythmNow);
        // A second press in the same beat is refused without any stamina cost.
        if (cycle <= _lastAttempt)
        {
            Feedback("One stroke per beat", new Color(.8f, .8f, .8f));
            return;
        }

        // The beat is used up before grading, so a miss, a stamina shortfall or a missing seat
        // also counts as the attempt.
        _lastAttempt = cycle;
        float quality = boat.Rhythm.Quality(rhythmNow);
        float stamina = RowingMath.Cost(boat.StrokeCost, skill);
        if (quality <= 0)
        {
            // A miss costs a quarter of the stroke's stamina, but only if the player has it. The
            // miss is sent to the seat either way.
            if (player.HaveStamina(stamina * .25f * Game.m_staminaRate)) player.UseStamina(stamina * .25f);
            int missSeat = boat.SeatIndex(player);
            if (missSeat >= 0) boat.Send(player, 3, skill, missSeat, ControlHeld, rhythmNow);
            Feedback("Miss", RowingCrewHud.MissColor);
            return;
        }

        // A hit needs the full stroke cost. When stamina is short, the hit is dropped without
        // sending anything.
        if (!player.HaveStamina(stamina * Game.m_staminaRate))
        {
            Feedback("Not enough stamina", new Color(1, .50f, .40f));
            return;
        }
        int seat = boat.SeatIndex(player);
        if (seat < 0) return;
        player.UseStamina(stamina);
        boat.Send(player, 2, skill, seat, ControlHeld, rhythmNow);
    }
    /// <summary>
    /// Sends the 0 message only when a boost was running, so repeated calls while idle send
    /// nothing.
    /// </summary>
    private void StopHelm()
    {
        if (_boosting && _ship && _player) _ship.Send(_player, 0);
        _boosting = false;
    }

    private bool _helm;
    private bool _boosting;
    private bool _exhausted;
    private double _nextHeartbeat;
    private long _lastRhythm;
    private RowingShip _ship;
    private Player _player;
    private readonly RowingBeatAudio _beatAudio = new RowingBeatAudio();
    private readonly RowingCrewHud _crewHud = new RowingCrewHud();
    /// <summary>
    /// Reused corner buffer, so MinimapBounds allocates no array on each GUI pass.
    /// </summary>
    private readonly Vector3[] _mapCorners = new Vector3[4];

    /// <summary>
    /// Releases the beat audio and the drum texture when the component is disabled or destroyed.
    /// </summary>
    private void OnDisable()
    {
        StopHelm();
        _beatAudio.Dispose();
        _crewHud.Dispose();
    }

    private Rect MinimapBounds(float scale, float width)
    {
        // Anchor the HUD from the live screen corners of the small minimap.
        Minimap map = Minimap.instance;
        if (!map || !map.m_smallRoot || !map.m_smallRoot.activeInHierarchy || !map.m_mapImageSmall)
            return new Rect(width - 12, 2, 0, 0);

        RectTransform rect = map.m_mapImageSmall.rectTransform;
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases convert with a null camera, while other render modes use the canvas
        // camera.
        Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        rect.GetWorldCorners(_mapCorners);
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (Vector3 world in _mapCorners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, world);
            // Screen points have y pointing up and are in raw pixels. So y is flipped and both
            // coordinates are divided by scale to match the scaled GUI matrix.
            float x = screen.x / scale, y = (Screen.height - screen.y) / scale;
            left = Mathf.Min(left, x); right = Mathf.Max(right, x);
            top = Mathf.Min(top, y); bottom = Mathf.Max(bottom, y);
        }
        if (map.m_windMarker && map.m_windMarker.gameObject.activeInHierarchy)
        {
            // Include the engine's wind widget in the same single bottom bound.
            map.m_windMarker.GetWorldCorners(_mapCorners);
            foreach (Vector3 world in _mapCorners)
                bottom = Mathf.Max(bottom, (Screen.height - RectTransformUtility.WorldToScreenPoint(camera, world).y) / scale);
        }
        return Rect.MinMaxRect(left, top, right, bottom);
    }

    private void OnGUI()
    {
        if (!Plugin.Instance || !Plugin.Instance.ShowHud.Value || !_ship || !_player || _player.IsDead() ||
            !Hud.instance || Hud.IsUserHidden() || !Application.isFocused || !_player.TakeInput()) return;
        // Nothing is drawn while the large map is open.
        if (Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large) return;
        // The stroke feedback shows below the screen centre, with or without the crew panel.
        if (Time.unscaledTime < _feedbackUntil)
        {
            Color savedColor = GUI.color;
            GUI.color = _feedbackColor;
            // This label is drawn before the scale matrix is set, so it is placed in raw screen
            // pixels.
            GUI.Label(new Rect(Screen.width / 2f - 150, Screen.height * .62f, 300, 30), _feedback, GUI.skin.label);
            GUI.color = savedColor;
        }
        int players = _ship.CrewFrame?.Rows.Length ?? 0;
        bool solo = RowingSoloTest.IsActive(_ship); bool helm = _ship.HelmsmanSeated;
        if (!Plugin.Instance.ShowCrewHud.Value ||
            !RowingCrewRules.ShowCoordination(_ship.CrewFrame, _ship.Rhythm, _ship.RhythmTime)) return;

        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        // The GUI is scaled to a 1080-line canvas. At 2560×1440 the scale is 1.33 and the layout
        // works in 1920×1080 units; the scale is clamped between .65 and 2.
        float scale = Mathf.Clamp(Screen.height / 1080f, .65f, 2f);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
        float width = Screen.width / scale, height = Screen.height / scale;
        Rect rect = RowingCrewHud.Layout(MinimapBounds(scale, width), width, height, players);
        // The panel counts as active only when the ship is ready, rowing is active and the boat is
        // in water.
        _crewHud.Draw(rect, _ship.CrewFrame, _ship.Rhythm, _ship.RhythmTime,
            _player.GetPlayerID(), _ship.Ready && _ship.Active && _ship.InWater, solo, helm);
        GUI.color = oldColor;
        GUI.matrix = oldMatrix;
    }
}
