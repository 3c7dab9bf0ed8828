/*
 * Draws animated oars for a seated player, optionally with a body rowing layer and water effects.
 * Callers push a stroke each frame through StartStroke. Update checks Valid, resets when the rig
 * changes, finds an animation profile and creates oars. LateUpdate, after animation, poses the
 * oars either from wave adaptation or relative to the hips. Any exception clears state and sets
 * _failed, which holds until the rig or the boat, seat or side changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterRowing;

[DefaultExecutionOrder(30000)]
public sealed class RowingVisual : MonoBehaviour
{
    Player? _player;
    RowingShip? _rowing;
    Ship? _ship;
    int _seat, _side, _direction, _sampledFrame = -1, _model;
    long _revision, _playerId;
    float _duration, _phase, _weight;
    bool _failed, _ready;
    GameObject? _oarA, _oarB;
    Animator? _animator;
    Avatar? _avatar;
    RuntimeAnimatorController? _controller;
    Transform? _hips;
    RowingAnimationProfile? _profile;
    HumanoidRowingLayer? _layer;
    RowingWaveAdapter? _waves;
    readonly LiveWater _water = new();
    RowingWaterEffects? _effects;

    /// <summary>
    /// Caches one water volume per oar: index 0 uses the first cache, any other index the second.
    /// </summary>
    sealed class LiveWater : IRowingWater
    {
        WaterVolume? _first, _second;
        public float Height(Vector3 point, int oar) =>
            oar == 0 ? Floating.GetWaterLevel(point, ref _first) : Floating.GetWaterLevel(point, ref _second);
        public void Reset() => _first = _second = null;
    }

    internal static void StartStroke(Player player, RowingShip rowing, int seat, RowingVisualMessage message, float phase)
    {
        if (Application.isBatchMode || !Plugin.Instance || !Plugin.Instance.AnimatedOars.Value || !player) return;
        var view = player.GetComponent<RowingVisual>();
        if (!view) view = player.gameObject.AddComponent<RowingVisual>();
        // Changing boat, seat or side discards the oars, the effects and the failure latch;
        // otherwise only the stroke fields are refreshed.
        if (view._rowing != rowing || view._seat != seat || view._side != message.Side)
        {
            view.Clear(); view._effects?.Dispose(); view._effects = null; view._failed = false;
        }
        view._player = player; view._rowing = rowing; view._ship = rowing.GetComponent<Ship>();
        view._seat = seat; view._side = message.Side; view._direction = message.Direction; view._revision = message.Revision;
        view._playerId = message.Player; view._duration = message.Duration;
        // Stamping the frame makes Valid true for this frame only, so the visual ends on the next
        // Update once a caller stops pushing strokes.
        view._phase = phase; view._sampledFrame = Time.frameCount;
    }

    internal static void Stop(Player player, RowingShip? source = null)
    {
        var view = player ? player.GetComponent<RowingVisual>() : null;
        // When a source is given, only a view on that boat is stopped.
        if (view && (!source || view._rowing == source)) { view._sampledFrame = -1; view.Clear(); }
    }

    internal static void StopAll()
    {
        foreach (var view in FindObjectsByType<RowingVisual>(FindObjectsSortMode.None))
        {
            view._sampledFrame = -1; view.Clear(); view._effects?.Dispose(); view._effects = null;
        }
    }

    /// <summary>
    /// Also fails once phase reaches 1, for a non-positive duration, or for the helm user. The boat
    /// must be actively rowing, or the preview must be playing for this player and boat.
    /// </summary>
    bool Valid => Plugin.Instance && Plugin.Instance.AnimatedOars.Value && _player && _rowing && _ship &&
        !_player.IsDead() && _sampledFrame == Time.frameCount && _phase < 1f && _duration > 0f &&
        (_rowing.Active || RowingSoloPreview.IsPlaying(_player, _rowing)) &&
        _rowing.InWater && _ship.IsPlayerInBoat(_player) &&
        _ship.m_shipControlls.GetUser() != _player.GetPlayerID() && _rowing.Seated(_player, _seat);

    void Update()
    {
        _waves?.Restore();
        _ready = false;
        if (!Valid) { Clear(); return; }
        try
        {
            var animator = _player!.GetComponentInChildren<Animator>(); int model = _player.GetPlayerModel();
            // A new animator, avatar, controller or player model resets everything, including the
            // failure latch.
            if (animator != _animator || (animator && (animator.avatar != _avatar || animator.runtimeAnimatorController != _controller)) || model != _model)
            {
                Clear(); _failed = false; _animator = animator;
                _avatar = animator ? animator.avatar : null;
                _controller = animator ? animator.runtimeAnimatorController : null; _model = model;
            }
            if (_failed) return;
            if (!_animator || !_animator.isHuman || !_avatar || !_avatar.isValid || !_animator.playableGraph.IsValid()) return;
            _hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            if (_profile == null)
            {
                // The profile key is the ship prefab name, the seat path below the ship, and the
                // body type, with model 1 giving fem.
                var path = Path(_rowing!.VisualAttachPoint(_seat), _ship!.transform);
                var prefab = Utils.GetPrefabName(_ship.gameObject);
                _profile = RowingAnimationAssets.Find(prefab, path, model == 1 ? "fem" : "male");
                // A missing profile, or one for the other side, throws so the catch below logs it
                // and latches failure.
                if (_profile == null || _profile.side != _side)
                    throw new System.InvalidOperationException($"No validated crew animation for {prefab}/{path}. Boost mechanics remain available.");
            }
            if (!OarPorts.Ensure(_ship!)) { _failed = true; Clear(); return; }
            // Weight comes from elapsed stroke time, phase times duration, over a window from 0 to
            // duration.
            _weight = RowingBlend.Weight(_phase * _duration, 0d, _duration);
            if (Plugin.Instance.AnimateBody.Value)
            {
                if (_layer == null || !_layer.IsAlive) { _layer?.Dispose(); _layer = new HumanoidRowingLayer(_animator, _profile); }
                _layer.Sample(_phase, _direction < 0, _weight);
            }
            else { _layer?.Dispose(); _layer = null; }
            // Side 0 gets two oars, at -1 and 1; side -1 or 1 gets a single oar on that side.
            if (!_oarA) _oarA = OarAsset.Create(_ship!.transform, _profile.boat, _profile.seat, _side == 0 ? -1 : _side);
            if (_side == 0 && !_oarB) _oarB = OarAsset.Create(_ship!.transform, _profile.boat, _profile.seat, 1);
            _ready = true;
        }
        catch (System.Exception exception)
        {
            Clear();
            _failed = true;
            Plugin.Instance.WarnVisual("Crew rowing visuals unavailable: " + exception.Message);
        }
    }

    void LateUpdate()
    {
        // Hides the oars and stops the effects whenever Update did not complete setup this frame.
        if (!_ready || !Valid || _profile == null) { Visible(false); _effects?.Stop(); return; }
        try
        {
            var frame = _profile.Oars(_phase, _direction < 0);
            if (Plugin.Instance.AdaptToWaves.Value)
            {
                _waves ??= new RowingWaveAdapter(_animator!, _ship!.transform, _profile, RowingAnimationAssets.Ports(_profile.boat));
                _waves.Apply(frame, _phase, _weight, _water, Time.deltaTime, Plugin.Instance.AnimateBody.Value);
                PlaceWorld(_oarA!, _waves.First);
                if (_oarB) PlaceWorld(_oarB, _waves.Second);
            }
            else
            {
                _waves?.Dispose();
                _waves = null;
                Place(_oarA!, frame.position, frame.rotation);
                if (_oarB) Place(_oarB, frame.secondPosition, frame.secondRotation);
            }
            // Oars show only above weight 0.05, and the same threshold sets the effects' active
            // flag.
            Visible(_weight > 0.05f);
            if (_effects == null && (Plugin.Instance.WaterEffects.Value || Plugin.Instance.RowingSounds.Value)) _effects = new RowingWaterEffects();
            _effects?.Sample(_ship!.transform, _oarA!.transform, _oarB ? _oarB.transform : null, _water, _revision,
                _phase, Time.deltaTime, _weight > .05f,
                Plugin.Instance.WaterEffects.Value, Plugin.Instance.RowingSounds.Value,
                Plugin.Instance.RowingVolume.Value * Mathf.Sqrt(AudioMan.GetSFXVolume()),
                null, _revision, _playerId, _duration);
        }
        catch (System.Exception exception)
        {
            Clear();
            _failed = true;
            Plugin.Instance.WarnVisual("Crew wave adaptation unavailable: " + exception.Message);
        }
    }

    void PlaceWorld(GameObject oar, RowingWorldOar pose)
    {
        oar.transform.SetPositionAndRotation(pose.position, pose.rotation);
        // X is stretched so the blade meets the profile's reach; for example, reach 3 with a blade
        // reach of 2 gives scale 1.5.
        oar.transform.localScale = new Vector3(_profile!.reach / OarAsset.BladeReach, 1f, 1f);
    }

    void Place(GameObject oar, Vector3 position, Quaternion rotation)
    {
        // Profile oar poses are expressed in hips space.
        oar.transform.SetPositionAndRotation(_hips!.TransformPoint(position), _hips.rotation * rotation);
        oar.transform.localScale = new Vector3(_profile!.reach / OarAsset.BladeReach, 1f, 1f);
    }
    /// <summary>
    /// Collects names from point up to root, with root excluded, then joins them top-down:
    /// root/interactive/seat yields interactive/seat.
    /// </summary>
    static string Path(Transform point, Transform root)
    {
        var names = new List<string>();
        for (var current = point; current && current != root; current = current.parent) names.Add(current.name);
        names.Reverse(); return string.Join("/", names);
    }
    void Visible(bool visible) { if (_oarA) _oarA.SetActive(visible); if (_oarB) _oarB.SetActive(visible); }
    /// <summary>
    /// Effects are only stopped here; they are disposed on disable, on destroy, or on a boat, seat
    /// or side change.
    /// </summary>
    void Clear()
    {
        _ready = false;
        _waves?.Dispose();
        _waves = null; _water.Reset(); _layer?.Dispose(); _layer = null; _profile = null;
        _effects?.Stop();
        if (_oarA) Destroy(_oarA); if (_oarB) Destroy(_oarB); _oarA = _oarB = null;
    }
    void OnDisable() { Clear(); _effects?.Dispose(); _effects = null; }
    void OnDestroy() { Clear(); _effects?.Dispose(); _effects = null; }
}
