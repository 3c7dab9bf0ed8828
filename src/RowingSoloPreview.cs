/*
 * Runs a single-player, cosmetic-only rowing preview. F8 on an eligible seat builds a local
 * RowingRhythm. From then on, each frame ticks the beat audio, samples the rhythm into a beat and
 * phase, and hands RowingVisual a stroke message. Eligibility is rechecked each frame, and losing
 * it calls Stop, which clears the visual and the audio. The high execution order runs this Update
 * before RowingVisual's, whose validity needs a stroke started in the same frame.
 */
using UnityEngine;

namespace BetterRowing;

[DefaultExecutionOrder(10000)]
public sealed class RowingSoloPreview : MonoBehaviour
{
    // Cosmetic-only ownership. It never calls RowingShip action methods,
    // writes real rhythm or reward state, uses RPCs, or touches progression.
    static RowingSoloPreview? _instance;
    Player? _player;
    RowingShip? _rowing;
    bool _running;
    /// <summary>
    /// Last rhythm beat seen; -1 makes the first sampled beat count as new.
    /// </summary>
    long _lastBeat = -1;
    int _seat;
    readonly RowingBeatAudio _audio = new();
    /// <summary>
    /// +1 is forward and -1 is back-row; the value is latched once per beat.
    /// </summary>
    int _direction = 1;
    RowingRhythm _rhythm = default;
    void Awake() => _instance = this;

    internal static void StopForTest()
    {
        if (_instance) _instance.Stop();
    }

    internal static bool IsPlaying(Player player, RowingShip rowing) =>
        _instance && _instance._running && _instance._player == player && _instance._rowing == rowing &&
        _instance.Eligible(player, rowing);

    /// <summary>
    /// Feeds live game state into RowingPreviewRules.Allowed: the preview setting, single-player
    /// with no peers, ownership of the boat view, seated on this boat, speed at Stop, and whether
    /// the helm has a valid user. Missing or invalid components return false first.
    /// </summary>
    bool Eligible(Player player, RowingShip? rowing)
    {
        if (!Plugin.Instance || !player || !rowing || !ZNet.instance || player.IsDead()) return false;
        var ship = rowing.GetComponent<Ship>(); var view = rowing.GetComponent<ZNetView>();
        if (!ship || !view || !view.IsValid()) return false;
        return RowingPreviewRules.Allowed(
            Plugin.Instance.SoloPreview.Value, ZNet.IsSinglePlayer && ZNet.instance.GetConnectedPeers().Count == 0,
            view.IsOwner(), RowingInput.FindSeatShip(player) == ship && rowing.Seated(player, rowing.SeatIndex(player)),
            ship.GetSpeedSetting() == Ship.Speed.Stop,
            ship.m_shipControlls && ship.m_shipControlls.HaveValidUser());
    }

    void Update()
    {
        var local = Player.m_localPlayer;
        if (_running)
        {
            // Seat changes, lost focus, blocked input or leaving the water also end a running
            // preview. This check runs before the key check, so a stopped preview can be restarted
            // in the same frame.
            if (!Eligible(_player!, _rowing) || _rowing!.SeatIndex(_player!) != _seat ||
                !Application.isFocused || !_player!.TakeInput() || !_rowing.InWater) Stop();
        }
        if (!Plugin.Instance || !Plugin.Instance.SoloPreview.Value || !local ||
            !Application.isFocused || !local.TakeInput()) return;
        if (Input.GetKeyDown(KeyCode.F8))
        {
            // _rowing is non-null only while running, so F8 acts as a toggle.
            if (_rowing)
            {
                Stop();
                local.Message(MessageHud.MessageType.Center, "Rowing preview off");
                return;
            }
            var boat = RowingInput.FindSeatShip(local);
            var rowing = boat ? boat.GetComponent<RowingShip>() : null;
            if (!Eligible(local, rowing) || !rowing!.InWater)
            {
                local.Message(MessageHud.MessageType.Center,
                    "Rowing preview: sit in a passenger seat with the sail raised, helm empty and boat afloat. Single-player only.");
                return;
            }
            _player = local; _rowing = rowing; _seat = rowing.SeatIndex(local); _lastBeat = -1; _running = true;
            // Revision is microseconds of visual time plus one, so it stays positive even at time
            // zero. The first beat lands 0.7 s after activation, and Perfect is clamped so it
            // never exceeds Window.
            _rhythm = new RowingRhythm
            {
                Owner = 1L, Revision = (long)(RowingShip.LocalVisualTime * 1000000d) + 1L,
                Epoch = RowingShip.LocalVisualTime + 0.7d, Period = Plugin.Instance.Period.Value,
                Window = Plugin.Instance.Window.Value,
                Perfect = Mathf.Min(Plugin.Instance.Perfect.Value, Plugin.Instance.Window.Value)
            };
            local.Message(MessageHud.MessageType.Center,
                "Rowing preview on - automatic strokes. Hold Ctrl to back-row; F8 or stand up to stop.");
        }
        if (!_rowing) return;
        var time = RowingShip.LocalVisualTime;
        // Square root of the clamped SFX volume, so 0.25 gives 0.5; without an AudioMan the factor
        // is 1.
        float sfx = AudioMan.instance ? Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume())) : 1f;
        _audio.Tick(_rhythm, time, AudioSettings.dspTime,
            Plugin.Instance.BeatSound.Value && !Application.isBatchMode,
            Plugin.Instance.BeatVolume.Value * sfx);
        // Audio ticks every frame above, but no stroke is issued while Sample reports no beat.
        if (!RowingPreviewRules.Sample(_rhythm, time, out long beat, out float phase)) return;
        if (beat != _lastBeat)
        {
            _lastBeat = beat;
            // Ctrl is read only when the beat changes, so a stroke keeps its direction until the
            // next beat.
            _direction = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? -1 : 1;
        }
        var anchor = _rowing.VisualAttachPoint(_seat);
        // Revision advances with the beat, so each beat is a distinct message. Started is Issued
        // plus the wire lead. Side comes from RowingMath.Side applied to the seat anchor's
        // boat-local x.
        var message = new RowingVisualMessage
        {
            Owner = 1L, Revision = _rhythm.Revision + beat, Player = _player!.GetPlayerID(), Direction = _direction,
            Side = RowingMath.Side(_rowing.transform.InverseTransformPoint(anchor.position).x),
            Issued = _rhythm.At(beat), Started = _rhythm.At(beat) + RowingVisualWire.LeadSeconds, Duration = _rhythm.Period
        };
        RowingVisual.StartStroke(_player, _rowing, _seat, message, phase);
    }

    void Stop()
    {
        // The visual is stopped only while both references survive; the fields are reset either
        // way.
        if (_player && _rowing) RowingVisual.Stop(_player, _rowing);
        _running = false; _player = null; _rowing = null; _audio.Stop(); _lastBeat = -1;
    }
    /// <summary>
    /// Disabling stops and releases the beat audio; destroy does the same and also clears the
    /// static instance.
    /// </summary>
    void OnDisable() { Stop(); _audio.Dispose(); }
    void OnDestroy()
    {
        Stop(); _audio.Dispose(); if (_instance == this) _instance = null;
    }
}
