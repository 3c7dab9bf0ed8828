/*
 * Keeps a boat's rowing rhythm, crew strokes, captain helm and oar animations in step across
 * peers, with the owner of the ship's network view acting as the authority. Crew and captain
 * clients call Send. The owner checks each input in Receive, records strokes and crew attempts,
 * and turns them into thrust and yaw in ApplyForces each Tick. The owner also writes rhythm, crew
 * and per-seat visual snapshots into the ship ZDO and broadcasts each one by RPC. Other peers take
 * those RPCs only from the current ZDO owner, re-read the ZDO snapshots every 0.1 seconds in
 * Update and animate seated sailors. SyncVisualOwner runs before almost every handler and wipes
 * all owner-scoped state whenever the ZDO owner changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterRowing
{
    /// <summary>Shared rhythm, crew strokes and captain helm.</summary>
    public sealed class RowingShip : MonoBehaviour
    {
        /// <summary>
        /// Last crew frame accepted by _crewState; it can be null before any frame has arrived,
        /// which UpdateCrew checks for.
        /// </summary>
        internal RowingCrewFrame CrewFrame => _crewState.Current;

        /// <summary>
        /// Drops every crew attempt, combo and bonus. It also sets _crewDirty and zeroes _nextCrew,
        /// so the next UpdateCrew call skips its 0.1 second throttle and publishes at once. It runs
        /// when a new rhythm is published, on an owner change and on disable, because beats from
        /// the old rhythm or owner no longer line up.
        /// </summary>
        void ResetCrewResults()
        {
            _crewAttempts.Clear();
            _forwardBonus = default(RowingCrewBonus);
            _backBonus = default(RowingCrewBonus);
            _perfectCombos.Clear();
            _crewDirty = true;
            _nextCrew = 0;
        }

        /// <summary>
        /// Combos are created lazily per player id. The stored row replaces any earlier attempt by
        /// that player, so each player has at most one row. The returned chain length feeds the
        /// crew reward, and it is computed even for a zero-quality attempt, because Receive records
        /// misses too.
        /// </summary>
        int RecordCrewAttempt(long player, int seat, long beat, float quality, float offset, int direction)
        {
            RowingPerfectCombo combo;
            if (!_perfectCombos.TryGetValue(player, out combo)) _perfectCombos[player] = combo = new RowingPerfectCombo();
            combo.Attempt(Rhythm.Revision, seat, beat, quality);
            _crewAttempts[player] = new RowingCrewRow
            {
                Player = player, Seat = seat, Beat = beat, Quality = quality, Offset = offset, Direction = direction,
                PerfectChain = combo.Count
            };
            _crewDirty = true;
            return combo.Count;
        }

        /// <summary>
        /// Only sets _crewDirty when the stored row actually had a nonzero chain, so repeated
        /// breaks for a player with no chain do not force a new crew broadcast.
        /// </summary>
        void BreakCrewCombo(long player)
        {
            _perfectCombos.Remove(player);
            RowingCrewRow row;
            if (_crewAttempts.TryGetValue(player, out row) && row.PerfectChain != 0)
            {
                row.PerfectChain = 0;
                _crewAttempts[player] = row;
                _crewDirty = true;
            }
        }

        /// <summary>
        /// Keeps one bonus per direction: the newest beat, or for the same beat the largest crew
        /// count. Example: with the stored Beat 10, Count 2, a call for beat 10 with count 3
        /// replaces it, beat 9 with count 5 is ignored, and beat 11 with count 2 replaces it. The
        /// count is capped at the wire row limit, and At is taken from the local clock.
        /// </summary>
        void RecordCrewBonus(long beat, int direction, int count)
        {
            RowingCrewBonus current = direction > 0 ? _forwardBonus : _backBonus;
            if (beat < current.Beat || (beat == current.Beat && count <= current.Count)) return;
            RowingCrewBonus bonus = new RowingCrewBonus { Beat = beat, Count = Math.Min(RowingCrewWire.MaxRows, count), At = LocalVisualTime };
            if (direction > 0) _forwardBonus = bonus;
            else _backBonus = bonus;
            _crewDirty = true;
        }

        /// <summary>
        /// Only the current ZDO owner may send crew frames. The owner state is synced before
        /// accepting, and the packet size is bounded before decoding is attempted.
        /// </summary>
        void ReceiveCrew(long sender, ZPackage packet)
        {
            if (!_view.IsValid() || sender != _view.GetZDO().GetOwner()) return;
            SyncVisualOwner();
            RowingCrewFrame frame;
            if (packet.Size() <= RowingCrewWire.MaxBytes && RowingCrewWire.TryDecode(packet.GetArray(), out frame)) _crewState.Accept(frame, sender);
        }

        /// <summary>
        /// The snapshot is compared by array reference, so decoding happens only when the ZDO hands
        /// back a different array object from the last one seen. The current visual owner is passed
        /// as the sender.
        /// </summary>
        void ReadCrewSnapshot()
        {
            byte[] snapshot = _view.GetZDO().GetByteArray("betterrowing_crew", null);
            if (snapshot == _crewSnapshot) return;
            _crewSnapshot = snapshot;
            RowingCrewFrame frame;
            if (RowingCrewWire.TryDecode(snapshot, out frame)) _crewState.Accept(frame, _visualOwner);
        }

        /// <summary>
        /// Owner-side crew publisher, run from Tick at most every 0.1 seconds and only while the
        /// rhythm is valid. It rebuilds the seated crew list, carries over each player's last
        /// attempt, and publishes a new frame when something changed, a result was marked dirty, or
        /// the heartbeat is due.
        /// </summary>
        void UpdateCrew(bool active)
        {
            double now = LocalVisualTime;
            if (now < _nextCrew || !Rhythm.Valid) return;
            _nextCrew = now + 0.1;
            // When rowing is inactive, results are wiped but rows are still built, so seated crew
            // still appear with empty attempts.
            if (!active)
            {
                _crewAttempts.Clear();
                _perfectCombos.Clear();
                _forwardBonus = default(RowingCrewBonus);
                _backBonus = default(RowingCrewBonus);
            }

            List<RowingCrewRow> rows = new List<RowingCrewRow>();
            HashSet<long> live = new HashSet<long>();
            HashSet<int> seats = new HashSet<int>();
            // The captain is the ship controls' current user, or 0 when the ship has no controls;
            // the captain is never listed as crew.
            long captain = _ship.m_shipControlls ? _ship.m_shipControlls.GetUser() : 0L;
            foreach (Player player in _ship.m_players)
            {
                if (player == null || player.IsDead() || captain == player.GetPlayerID()) continue;
                // Picks the nearest seat (by squared distance to its attach point) among those
                // where Seated accepts this player.
                int best = -1; float bestDistance = float.PositiveInfinity;
                for (int seat = 0; seat < _seats.Length; seat++)
                {
                    if (!Seated(player, seat)) continue;
                    float d = (player.transform.position - _seats[seat].m_attachPoint.position).sqrMagnitude;
                    if (d < bestDistance) { bestDistance = d; best = seat; }
                }
                if (best < 0) continue;
                long id = player.GetPlayerID();
                // The first player to claim a seat keeps it, in m_players order. The id is already
                // in live when the seat turns out to be taken, so that player's stored attempt is
                // not swept as gone below.
                if (!live.Add(id) || !seats.Add(best)) continue;
                RowingCrewRow row = new RowingCrewRow { Player = id, Seat = best, Beat = -1 };
                RowingCrewRow prior;
                // A row is carried over only while the player stays in the same seat. Otherwise
                // the attempt and combo are dropped and the row starts with Beat -1.
                if (_crewAttempts.TryGetValue(id, out prior) && prior.Seat == best) row = prior;
                else { _crewAttempts.Remove(id); BreakCrewCombo(id); }
                RowingPerfectCombo combo;
                if (_perfectCombos.TryGetValue(id, out combo))
                {
                    // Expiry can shorten a chain, which must reach peers even when the roster is
                    // unchanged.
                    if (combo.Expire(Rhythm, now)) _crewDirty = true;
                    row.PerfectChain = combo.Count;
                }
                else row.PerfectChain = 0;
                row.Name = RowingCrewRules.SafeName(player.GetPlayerName());
                // Side is taken from the sign of the seat's x in ship-local space, so port and
                // starboard follow the hull's orientation.
                row.Side = RowingMath.Side(transform.InverseTransformPoint(_seats[best].m_attachPoint.position).x);
                rows.Add(row);
                // Players past the row limit are not added to live, so the sweep below also
                // removes their attempts and combos.
                if (rows.Count == RowingCrewWire.MaxRows) break;
            }
            // Sorting by seat gives a stable order, so the index-by-index roster comparison below
            // reflects real changes.
            rows.Sort((a, b) => a.Seat.CompareTo(b.Seat));
            // Attempts are collected first because _crewAttempts cannot be modified while its keys
            // are being enumerated.
            List<long> gone = new List<long>();
            foreach (long player in _crewAttempts.Keys) if (!live.Contains(player)) gone.Add(player);
            foreach (long player in gone)
            {
                _crewAttempts.Remove(player);
                BreakCrewCombo(player);
            }
            RowingCrewFrame old = CrewFrame;
            // Roster changes are rhythm, active flag, row count or any row's player, seat or name;
            // quality and chain changes reach here through _crewDirty instead.
            bool changed = old == null || old.Rhythm != Rhythm.Revision || old.Active != active || old.Rows.Length != rows.Count;
            if (!changed) for (int i = 0; i < rows.Count; i++)
                    if (old.Rows[i].Player != rows[i].Player || old.Rows[i].Seat != rows[i].Seat || old.Rows[i].Name != rows[i].Name) { changed = true; break; }
            // The heartbeat republishes an unchanged frame: every second while active or crewed,
            // otherwise every 5 seconds.
            if (!_crewDirty && !changed && now < _crewHeartbeat) return;
            ZDO zdo = _view.GetZDO();
            RowingCrewFrame frame = new RowingCrewFrame
            {
                Owner = zdo.GetOwner(), Revision = Math.Max(zdo.GetLong("betterrowing_crewRevision", 0), _crewState.HighestRevision) + 1,
                Rhythm = Rhythm.Revision, Sent = now, Active = active, Rows = rows.ToArray(),
                Forward = _forwardBonus, Back = _backBonus
            };
            byte[] bytes = RowingCrewWire.Encode(frame);
            zdo.Set("betterrowing_crewRevision", frame.Revision);
            zdo.Set("betterrowing_crew", bytes);
            // Storing the array just written makes this instance's own ReadCrewSnapshot treat it
            // as already seen.
            _crewSnapshot = bytes;
            _crewState.Accept(frame, frame.Owner);
            _crewDirty = false;
            _crewHeartbeat = now + (active || rows.Count > 0 ? 1 : 5);
            // The frame is written to the ZDO for late or distant peers and also broadcast for
            // immediate delivery; ReceiveCrew on other peers only accepts it from the ZDO owner.
            _view.InvokeRPC(ZNetView.Everybody, CrewRpc, new ZPackage(bytes));
        }

        const string CrewRpc = "BetterRowing_Crew_v2";

        /// <summary>
        /// Crew frames accepted from the owner, either by RPC or by snapshot.
        /// </summary>
        readonly RowingCrewState _crewState = new RowingCrewState();
        /// <summary>
        /// Owner-side latest attempt row per player id.
        /// </summary>
        readonly Dictionary<long, RowingCrewRow> _crewAttempts = new Dictionary<long, RowingCrewRow>();
        readonly Dictionary<long, RowingPerfectCombo> _perfectCombos = new Dictionary<long, RowingPerfectCombo>();
        /// <summary>
        /// Best coordinated-crew bonus per rowing direction for the current rhythm; see
        /// RecordCrewBonus.
        /// </summary>
        RowingCrewBonus _forwardBonus, _backBonus;
        byte[] _crewSnapshot;
        /// <summary>
        /// _nextCrew throttles UpdateCrew and _crewHeartbeat is the deadline for resending an
        /// unchanged frame, both in local visual time.
        /// </summary>
        double _nextCrew, _crewHeartbeat;
        /// <summary>
        /// Starts true so the first UpdateCrew after creation publishes a frame.
        /// </summary>
        bool _crewDirty = true;
        /// <summary>
        /// RPC names registered in Awake and removed in OnDestroy; the input RPC name is internal,
        /// the rest private.
        /// </summary>
        internal const string InputRpc = "BetterRowing_Input_v2";
        const string ResultRpc = "BetterRowing_Result_v1";
        const string VisualRpc = "BetterRowing_Visual_v2";
        const string ClockRequestRpc = "BetterRowing_ClockRequest_v2";
        const string ClockReplyRpc = "BetterRowing_ClockReply_v2";
        const string RhythmRpc = "BetterRowing_Rhythm_v1";
        const string Prefix = "betterrowing_";

        /// <summary>
        /// One entry per crew seat allowed for visuals, keyed by attach path. Key is the seat's ZDO
        /// snapshot key, Published is the last message this instance issued as owner, Snapshot is
        /// the last ZDO array seen, and Rendered is the player currently being animated there.
        /// </summary>
        sealed class VisualSeat
        {
            public int Index;
            public string Path;
            public string Key;
            public RowingVisualTimeline Timeline;
            public RowingVisualMessage Published;
            public byte[] Snapshot;
            public Player Rendered;
        }

        /// <summary>
        /// An accepted crew stroke held by the owner until its thrust pulse ends; Started is in
        /// network time (Now), matching the clock ApplyForces reads.
        /// </summary>
        sealed class Stroke
        {
            public Player Player;
            public int Seat;
            public int Direction;
            public int Side;
            public long Beat;
            public long RhythmRevision;
            public float Skill;
            public float Quality;
            public float Period;
            public double Started;
        }

        Ship _ship;
        ZNetView _view;
        Rigidbody _body;
        /// <summary>
        /// Every Chair under the ship, inactive ones included. Seat indices throughout this class
        /// index into this array.
        /// </summary>
        Chair[] _seats;
        bool _wasOwner;
        double _nextSettings;
        WaterVolume _water;
        /// <summary>
        /// Gates the water test over time; it is reset whenever the body or ship is missing and on
        /// disable.
        /// </summary>
        readonly RowingWaterGate _waterGate = new RowingWaterGate();
        readonly Dictionary<long, Stroke> _strokes = new Dictionary<long, Stroke>();
        /// <summary>
        /// Network time of each captain's last accepted helm request, used for the 0.12 second rate
        /// limit and for paid seconds.
        /// </summary>
        readonly Dictionary<long, double> _lastRequest = new Dictionary<long, double>();
        /// <summary>
        /// Reused scratch list, so expired strokes are removed after the loop over _strokes instead
        /// of during it.
        /// </summary>
        readonly List<long> _expired = new List<long>();
        readonly Dictionary<string, VisualSeat> _visualSeats = new Dictionary<string, VisualSeat>(StringComparer.Ordinal);
        readonly RowingVisualClock _visualClock = new RowingVisualClock();
        /// <summary>
        /// Local time of the last clock reply sent to each peer; it limits replies to one every
        /// 0.25 seconds.
        /// </summary>
        readonly Dictionary<long, double> _clockRequests = new Dictionary<long, double>();
        /// <summary>
        /// Newest non-stop visual revision per player, so an older message on a seat the player has
        /// left is not rendered.
        /// </summary>
        readonly Dictionary<long, long> _playerVisualRevision = new Dictionary<long, long>();
        /// <summary>
        /// _captain, _helmSkill and _helmSent describe the last accepted helm input, and _helmUntil
        /// is the network time at which its thrust stops.
        /// </summary>
        long _captain;
        float _helmSkill;
        double _helmUntil, _helmSent;
        /// <summary>
        /// ZDO owner last observed by SyncVisualOwner; it is used as the sender for snapshot reads.
        /// </summary>
        long _visualOwner;
        readonly RowingRhythmState _rhythm = new RowingRhythmState();
        double _nextClockRequest;
        double _nextSnapshot;
        byte[] _rhythmSnapshot;

        internal RowingRhythm Rhythm => _rhythm.Current;

        /// <summary>
        /// Rhythm time is the owner's clock estimated from the local clock through the synced
        /// visual clock.
        /// </summary>
        internal double RhythmTime => _visualClock.Now(LocalVisualTime);

        /// <summary>
        /// True only when the rhythm was issued by the current ZDO owner and the visual clock has
        /// synced.
        /// </summary>
        internal bool RhythmReady => Ready && Rhythm.Valid && Rhythm.Owner == _view.GetZDO().GetOwner() && _visualClock.Ready;

        /// <summary>
        /// Per-machine clock used for rhythm, visuals and throttles, unlike Now, which is shared
        /// network time used for stroke physics and input freshness.
        /// </summary>
        internal static double LocalVisualTime => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Falls back to 0 when no network instance exists.
        /// </summary>
        internal static double Now
        {
            get { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0; }
        }

        /// <summary>
        /// Timing comes from the live rhythm when valid, otherwise from ZDO settings, then from the
        /// built-in defaults.
        /// </summary>
        internal float Period => Rhythm.Valid ? Rhythm.Period : Setting("period", 1.2f);
        internal float Window => Rhythm.Valid ? Rhythm.Window : Setting("window", 0.22f);
        internal float Perfect => Rhythm.Valid ? Rhythm.Perfect : Setting("perfect", 0.08f);
        internal float HelmDrain => Setting("helmDrain", RowingMath.CaptainStaminaPerSecond);
        internal float StrokeCost => Setting("strokeCost", RowingMath.CrewStaminaPerStroke);
        /// <summary>
        /// The protocol flag 2 is written by PublishSettings, so this turns true once an owner
        /// running this code has published.
        /// </summary>
        internal bool Ready => _view && _view.IsValid() && _view.GetZDO().GetInt("betterrowing_protocol", 0) == 2;

        internal bool Active
        {
            // Rowing needs a valid view, ship controls and RowingStrokeRules.Active's verdict on
            // speed setting, helmsman, passengers, the hull being upright (up.y above 0.25) and
            // solo preview.
            get { return _ship && _view && _view.IsValid() && _ship.m_shipControlls && RowingStrokeRules.Active(_ship.GetSpeedSetting() == Ship.Speed.Slow, _ship.GetSpeedSetting() == Ship.Speed.Stop || _ship.GetSpeedSetting() == Ship.Speed.Slow || _ship.GetSpeedSetting() == Ship.Speed.Back, _ship.m_shipControlls.HaveValidUser(), _ship.m_players.Count > 0, _ship.transform.up.y > 0.25f, RowingSoloPreview.IsPlaying(Player.m_localPlayer, this), _ship.GetSpeedSetting() == Ship.Speed.Back); }
        }

        internal int CaptainDirection
        {
            get
            {
                if (!_ship || !_ship.m_shipControlls) return 0;
                // Returns 0 without a ship or its controls; otherwise RowingMath derives the
                // direction from Slow/Back speed, a valid helmsman and an upright hull.
                return RowingMath.CaptainDirection(_ship.GetSpeedSetting() == Ship.Speed.Slow, _ship.GetSpeedSetting() == Ship.Speed.Back, _ship.m_shipControlls.HaveValidUser(), transform.up.y > 0.25f);
            }
        }

        internal bool HelmActive { get { return Ready && CaptainDirection != 0; } }

        internal bool HelmsmanSeated { get { return _ship && _ship.m_shipControlls && _ship.m_shipControlls.HaveValidUser(); } }

        internal bool InWater
        {
            get
            {
                if (!_body || !_ship) { _waterGate.Reset(); return false; }
                Vector3 point = _body.worldCenterOfMass;
                // Samples the water level under the body's centre of mass, with the ship's own
                // level offset and disable level.
                return _waterGate.Sample(LocalVisualTime, point.y,
                    Floating.GetWaterLevel(point, ref _water), _ship.m_waterLevelOffset, _ship.m_disableLevel);
            }
        }

        void OnDisable()
        {
            _waterGate.Reset();
            ResetCrewResults();
        }

        /// <summary>
        /// Settings are read from the ship ZDO under the "betterrowing_" prefix; the fallback is
        /// used when the view is invalid.
        /// </summary>
        float Setting(string name, float fallback)
        {
            return _view && _view.IsValid() ? _view.GetZDO().GetFloat(Prefix + name, fallback) : fallback;
        }

        void Awake()
        {
            _ship = GetComponent<Ship>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            // Includes inactive chairs, so seat indices stay fixed whichever chairs are enabled.
            _seats = GetComponentsInChildren<Chair>(true);
            _view.Register<ZPackage>(InputRpc, Receive);
            _view.Register<float, int>(ResultRpc, Result);
            _view.Register<ZPackage>(VisualRpc, ReceiveVisual);
            _view.Register<long>(ClockRequestRpc, ReceiveClockRequest);
            _view.Register<long, double>(ClockReplyRpc, ReceiveClockReply);
            _view.Register<ZPackage>(RhythmRpc, ReceiveRhythm);
            _view.Register<ZPackage>(CrewRpc, ReceiveCrew);
            // Only seats whose attach path lies under "interactive/" and that seat support allows
            // for this prefab get a visual slot, keyed by that ship-relative path.
            for (int i = 0; i < _seats.Length; i++)
            {
                if (!_seats[i] || !_seats[i].m_attachPoint) continue;
                string path = AttachPath(_seats[i].m_attachPoint, transform);
                if (path.StartsWith("interactive/", StringComparison.Ordinal) && RowingSeatSupport.CrewSeatAllowed(Utils.GetPrefabName(_ship.gameObject), path))
                    _visualSeats[path] = new VisualSeat { Index = i, Path = path, Key = "betterrowing_visual2_" + path, Timeline = new RowingVisualTimeline(path) };
            }
            // Stored so SyncOwner can detect an ownership change on the first Tick.
            _wasOwner = _view.IsOwner();
            if (_view.IsOwner()) PublishSettings();
        }

        void OnDestroy()
        {
            // The crew RPC is unregistered and rendered animations are stopped even when the view
            // is already gone; the other RPCs are only unregistered while the view still exists.
            if (_view) _view.Unregister(CrewRpc);
            foreach (VisualSeat slot in _visualSeats.Values) StopRendered(slot);
            if (!_view) return;
            _view.Unregister(InputRpc);
            _view.Unregister(ResultRpc);
            _view.Unregister(VisualRpc);
            _view.Unregister(ClockRequestRpc);
            _view.Unregister(ClockReplyRpc);
            _view.Unregister(RhythmRpc);
        }

        /// <summary>
        /// Owner only. It copies the plugin config into the ZDO so every peer reads the same
        /// timings and costs, then re-runs this every 2 seconds through Tick. Perfect is clamped to
        /// the window, so the perfect band never exceeds the hit window.
        /// </summary>
        void PublishSettings()
        {
            if (!Plugin.Instance || !_view.IsValid() || !_view.IsOwner()) return;
            Plugin p = Plugin.Instance;
            ZDO zdo = _view.GetZDO();
            zdo.Set("betterrowing_period", p.Period.Value);
            zdo.Set("betterrowing_window", p.Window.Value);
            zdo.Set("betterrowing_perfect", Mathf.Min(p.Perfect.Value, p.Window.Value));
            zdo.Set("betterrowing_helmDrain", p.HelmDrain.Value);
            zdo.Set("betterrowing_strokeCost", p.StrokeCost.Value);
            zdo.Set("betterrowing_protocol", 2);
            // Republishes the rhythm only if the config differs from the live one; see the early
            // return in PublishRhythm.
            PublishRhythm(false);
            _nextSettings = LocalVisualTime + 2;
        }

        /// <summary>
        /// Owner-only rhythm publisher. Without restart it returns when the live rhythm already
        /// belongs to this owner and matches the config exactly.
        /// </summary>
        void PublishRhythm(bool restart = false)
        {
            if (!Plugin.Instance || !_view.IsOwner()) return;
            Plugin p = Plugin.Instance;
            ZDO zdo = _view.GetZDO();
            long owner = zdo.GetOwner();
            float perfect = Mathf.Min(p.Perfect.Value, p.Window.Value);
            if (!restart && Rhythm.Valid && Rhythm.Owner == owner && Rhythm.Period == p.Period.Value && Rhythm.Window == p.Window.Value && Rhythm.Perfect == perfect) return;
            _rhythm.ObserveOwner(owner);
            RowingRhythm value = new RowingRhythm
            {
                Owner = owner, Revision = Math.Max(zdo.GetLong("betterrowing_rhythmRevision", 0), _rhythm.HighestRevision) + 1,
                Epoch = LocalVisualTime + 1, Period = p.Period.Value, Window = p.Window.Value, Perfect = perfect
            };
            byte[] bytes = value.Encode();
            zdo.Set("betterrowing_rhythmRevision", value.Revision);
            zdo.Set("betterrowing_rhythm", bytes);
            _rhythmSnapshot = bytes;
            _rhythm.Accept(value, owner);
            // A new rhythm invalidates every crew attempt and combo scored against the old beats.
            ResetCrewResults();
            _view.InvokeRPC(ZNetView.Everybody, RhythmRpc, new ZPackage(bytes));
        }

        void ReceiveRhythm(long sender, ZPackage packet)
        {
            if (!_view.IsValid() || sender != _view.GetZDO().GetOwner()) return;
            SyncVisualOwner();
            RowingRhythm value;
            // A rhythm packet must be exactly 40 bytes and come from the ZDO owner.
            if (packet.Size() == 40 && RowingRhythm.TryDecode(packet.GetArray(), out value)) _rhythm.Accept(value, sender);
        }

        internal int SeatIndex(Player player)
        {
            // Matches by attach point identity; -1 means not in a chair of this ship, or in one
            // not allowed for crew.
            Transform point = player.GetAttachPoint();
            if (!point) return -1;
            for (int i = 0; i < _seats.Length; i++) if (_seats[i] && _seats[i].m_attachPoint == point && CrewSeatAllowed(i)) return i;
            return -1;
        }

        internal string SideLabel(Player player)
        {
            int seat = SeatIndex(player);
            if (seat < 0) return "Crew";
            // Negative local x is port, zero is centre and positive is starboard, as
            // RowingMath.Side reports it.
            int side = RowingMath.Side(transform.InverseTransformPoint(_seats[seat].m_attachPoint.position).x);
            return side < 0 ? "Port / left" : side == 0 ? "Centre" : "Starboard / right";
        }

        internal Transform VisualAttachPoint(int seat)
        {
            // Returns null for out-of-range indices or destroyed chairs.
            return seat >= 0 && seat < _seats.Length && _seats[seat] ? _seats[seat].m_attachPoint : null;
        }

        /// <summary>
        /// A player counts as seated only within 1.5 metres of the allowed chair's attach point.
        /// The local player is checked by attach point, and remote players by the chair's attach
        /// animation flag on their animator.
        /// </summary>
        internal bool Seated(Player player, int seat)
        {
            if (!player || seat < 0 || seat >= _seats.Length || !_seats[seat] || !_seats[seat].m_attachPoint) return false;
            if (!CrewSeatAllowed(seat)) return false;
            Chair chair = _seats[seat];
            if (Vector3.Distance(player.transform.position, chair.m_attachPoint.position) > 1.5f) return false;
            if (player == Player.m_localPlayer) return player.GetAttachPoint() == chair.m_attachPoint;
            Animator animator = player.GetComponentInChildren<Animator>();
            return animator && animator.GetBool(chair.m_attachAnimation);
        }

        bool CrewSeatAllowed(int seat)
        {
            // Recomputes the attach path each call; see AttachPath.
            return RowingSeatSupport.CrewSeatAllowed(Utils.GetPrefabName(_ship.gameObject), AttachPath(_seats[seat].m_attachPoint, transform));
        }

        /// <summary>
        /// Client-side input. The field order must match the reads in Receive: player id, mode,
        /// network send time, skill, seat, reverse, rhythm revision, rhythm time. Receive uses mode
        /// 0 for stop, 1 for helm and 2 or 3 for strokes.
        /// </summary>
        internal void Send(Player player, int mode, float skill = 0, int seat = -1, bool reverse = false, double rhythmTime = double.NaN)
        {
            if (!_view || !_view.IsValid()) return;
            ZPackage package = new ZPackage();
            package.Write(player.GetPlayerID()); package.Write(mode); package.Write(Now); package.Write(skill); package.Write(seat); package.Write(reverse); package.Write(Rhythm.Revision); package.Write(rhythmTime);
            _view.InvokeRPC(InputRpc, package);
        }

        /// <summary>
        /// Owner-side input handler. Only the owner continues (SyncOwner returns false elsewhere).
        /// The flow is validate, identify the sailor, then handle stop, helm or stroke. Any read or
        /// processing exception drops the packet and logs only the exception type.
        /// </summary>
        void Receive(long sender, ZPackage packet)
        {
            if (!Plugin.Instance || !SyncOwner()) return;
            try
            {
                long player = packet.ReadLong(); int mode = packet.ReadInt(); double sent = packet.ReadDouble(); float skill = packet.ReadSingle(); int seat = packet.ReadInt(); bool reverse = packet.ReadBool();
                long revision = packet.ReadLong();
                double rhythmTime = packet.ReadDouble();
                double now = Now;
                // Skill and send time must be finite before any arithmetic.
                if (!RowingMath.Finite(skill) || !RowingVisualWire.Finite(sent)) return;
                // Strokes are checked against the current rhythm revision and rhythm-time
                // freshness, and other modes against network send time.
                if (mode == 2 || mode == 3)
                {
                    if (!Rhythm.Valid || revision != Rhythm.Revision || !Rhythm.Fresh(LocalVisualTime, rhythmTime)) return;
                }
                else if (!RowingMath.Fresh(now, sent)) return;
                // Find the live participant by Valheim peer using the ship's own
                // list, then prove that peer owns that exact crew representation.
                Player sailor = null;
                foreach (Player p in _ship.m_players) if (p && p.GetPlayerID() == player) { sailor = p; break; }
                if (!sailor || sailor.IsDead()) return;
                ZNetView sailorView = sailor.GetComponent<ZNetView>();
                if (!sailorView || !sailorView.IsValid() || sailorView.GetZDO().GetOwner() != sender) return;
                if (mode == 0)
                {
                    // A slightly older remote captaincy must not cancel a
                    // freshly accepted helm.
                    if (_captain == player && sent >= _helmSent) _helmUntil = 0;
                    // The stored tick value is the send time of the player's last accepted stroke;
                    // a stop older than it must not cancel that stroke.
                    long accepted = _view.GetZDO().GetLong("betterrowing_lastStrokeTicks_" + player, 0);
                    if (!RowingMath.StopCanCancel(sent, accepted)) return;
                    _strokes.Remove(player);
                    BreakCrewCombo(player);
                    CancelVisuals(player);
                    return;
                }
                bool helmInput = mode == 1;
                // Helm input needs HelmActive and crew input needs Active; both need the hull in
                // water.
                if (!(helmInput ? HelmActive : Active) || !InWater) return;
                skill = RowingMath.Clamp(skill, 0, 1);
                bool captain = _ship.m_shipControlls.GetUser() == player;
                if (helmInput && captain)
                {
                    // Repeated helm packets from the current captain are accepted only when they
                    // are a new heartbeat relative to the last accepted send time.
                    if (_captain == player && !RowingProgression.NewHeartbeat(sent, _helmSent)) return;
                    double previousRequest;
                    // Helm requests closer together than 0.12 seconds are ignored. PaidSeconds
                    // receives NaN when the player has no earlier request.
                    if (_lastRequest.TryGetValue(player, out previousRequest) && now - previousRequest < 0.12) return;
                    double paid = RowingProgression.PaidSeconds(now, _lastRequest.TryGetValue(player, out previousRequest) ? previousRequest : double.NaN);
                    // Each accepted helm request keeps captain thrust alive for 0.35 seconds of
                    // network time.
                    _lastRequest[player] = now; _captain = player; _helmSkill = skill; _helmUntil = now + 0.35; _helmSent = sent;
                    Reward(sender, RowingProgression.Captain(paid, _ship.GetSpeed()), 0);
                    return;
                }
                // Strokes come only from non-captain sailors seated in the named seat whose rhythm
                // time the rhythm can still accept.
                if (!(mode == 2 || mode == 3) || captain || !Seated(sailor, seat) || !Rhythm.CanSubmit(rhythmTime)) return;
                string lastKey = "betterrowing_lastStrokeTicks_" + player;
                ZDO hullZDO = _view.GetZDO();
                long attemptBeat;
                float quality;
                // The last rhythm revision and beat stored per player in the ZDO let TryAttempt
                // refuse a second attempt on the same beat.
                if (!RowingStrokeRules.TryAttempt(Rhythm, revision, rhythmTime, LocalVisualTime, mode,
                        hullZDO.GetLong(Prefix + "lastRhythm_" + player, 0), hullZDO.GetLong(Prefix + "lastBeat_" + player, -1),
                        out attemptBeat, out quality)) return;
                hullZDO.Set(Prefix + "lastRhythm_" + player, revision);
                hullZDO.Set(Prefix + "lastBeat_" + player, attemptBeat);
                int direction = RowingStrokeRules.Direction(CaptainDirection, reverse);
                // Misses are recorded too, so the crew frame shows them and the combo can react.
                int perfectChain = RecordCrewAttempt(player, seat, attemptBeat, quality, (float)Rhythm.Offset(rhythmTime), direction);
                // Zero-quality attempts get no thrust, visual or reward.
                if (quality <= 0) return;
                // Stored as 1e7 ticks per second of send time; for example 12.5 seconds becomes
                // 125000000, for the stop check above.
                hullZDO.Set(lastKey, (long)(sent * 1e7));
                _strokes[player] = new Stroke { Player = sailor, Seat = seat, Direction = direction, Side = RowingMath.Side(transform.InverseTransformPoint(_seats[seat].m_attachPoint.position).x), Beat = attemptBeat, RhythmRevision = revision, Period = Period, Skill = skill, Quality = quality, Started = now };
                // Clears any other seat still showing this player, so one sailor is never animated
                // on two seats.
                foreach (VisualSeat old in _visualSeats.Values)
                    if (old.Index != seat && old.Published.Player == player) PublishVisual(old, 0, 0, 0, 0);
                foreach (VisualSeat slot in _visualSeats.Values) if (slot.Index == seat) PublishVisual(slot, player, _strokes[player].Side, direction, Period);
                // Feedback 2 means perfect (quality 0.99 or more) and 1 means good.
                Reward(sender, RowingProgression.Crew(quality, _ship.GetSpeed(), RowingSoloTest.IsActive(this), perfectChain), quality >= 0.99f ? 2 : 1);
            }
            catch (Exception error) { Plugin.Instance.LogNetwork("Ignored rowing packet: " + error.GetType().Name); }
        }

        /// <summary>
        /// Sent only to the peer that submitted the input.
        /// </summary>
        void Reward(long sender, float xp, int feedback) { _view.InvokeRPC(sender, ResultRpc, xp, feedback); }

        void ReceiveVisual(long sender, ZPackage packet)
        {
            // Headless instances skip visuals; only packets from the ZDO owner that fit the size
            // bound are decoded.
            if (!_view.IsValid() || sender != _view.GetZDO().GetOwner() || Application.isBatchMode) return;
            try { SyncVisualOwner(); RowingVisualMessage message; if (packet.Size() <= RowingVisualWire.MaxBytes && RowingVisualWire.TryDecode(packet.GetArray(), out message)) AcceptVisual(message, sender); }
            catch (Exception error) { Plugin.Instance?.LogNetwork("Ignored rowing visual packet: " + error.GetType().Name); }
        }

        /// <summary>
        /// Joins transform names from the attach point up to, but not including, root. For example
        /// attach under seat1 under interactive gives "interactive/seat1/attach". If root is not an
        /// ancestor, the walk runs to the scene root.
        /// </summary>
        static string AttachPath(Transform point, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform current = point; current && current != root; current = current.parent) names.Add(current.name);
            names.Reverse();
            return string.Join("/", names);
        }

        void StopRendered(VisualSeat slot)
        {
            if (slot.Rendered) RowingVisual.Stop(slot.Rendered, this);
            slot.Rendered = null;
        }

        /// <summary>
        /// The seat's timeline decides whether the message is newer. When it is accepted, the
        /// current animation stops so Update restarts it from the new message. Only non-stop
        /// messages raise the player's newest revision.
        /// </summary>
        void AcceptVisual(RowingVisualMessage message, long sender)
        {
            VisualSeat slot;
            if (_visualSeats.TryGetValue(message.Seat, out slot) && slot.Timeline.Accept(message, sender, _visualOwner))
            {
                StopRendered(slot);
                if (!message.IsStop)
                {
                    long latest;
                    if (!_playerVisualRevision.TryGetValue(message.Player, out latest) || message.Revision > latest)
                        _playerVisualRevision[message.Player] = message.Revision;
                }
            }
        }

        void PublishVisual(VisualSeat slot, long player, int side, int direction, float duration)
        {
            if (!_view.IsOwner()) return;
            ZDO zdo = _view.GetZDO(); double now = LocalVisualTime;
            // The revision is the larger of the stored revision plus one and network time in 1e7
            // ticks. For example, stored 5 at 100 seconds gives 1000000000, so revisions track
            // time but still rise if time stalls.
            long revision = Math.Max(zdo.GetLong("betterrowing_visualRevision", 0) + 1, (long)(Now * 1e7));
            // Strokes start after the wire lead time, giving peers time to receive them; stop
            // messages (player 0) start immediately.
            RowingVisualMessage message = new RowingVisualMessage { Owner = zdo.GetOwner(), Revision = revision, Player = player, Seat = slot.Path, Side = side, Direction = direction, Issued = now, Started = now + (player == 0 ? 0 : RowingVisualWire.LeadSeconds), Duration = duration };
            byte[] bytes = RowingVisualWire.Encode(message);
            zdo.Set("betterrowing_visualRevision", revision); zdo.Set(slot.Key, bytes);
            // Recording the bytes lets this instance's own snapshot poll skip them.
            slot.Published = message; slot.Snapshot = bytes;
            AcceptVisual(message, message.Owner);
            _view.InvokeRPC(ZNetView.Everybody, VisualRpc, new ZPackage(bytes));
        }

        /// <summary>
        /// Player 0 cancels every seat; otherwise only seats last published for that player. Seats
        /// already stopped are left alone.
        /// </summary>
        void CancelVisuals(long player = 0)
        {
            foreach (VisualSeat slot in _visualSeats.Values)
                if (!slot.Published.IsStop && (player == 0 || slot.Published.Player == player)) PublishVisual(slot, 0, 0, 0, 0);
        }

        /// <summary>
        /// Called at the start of RPC handlers, Update and SyncOwner. On an owner change it drops
        /// all state tied to the old owner. Zeroed timers make the next Update request a clock sync
        /// and re-read snapshots at once, and a new owner immediately publishes stops on every seat
        /// and its rhythm.
        /// </summary>
        void SyncVisualOwner()
        {
            long owner = _view.GetZDO().GetOwner();
            if (owner == _visualOwner) return;
            _visualOwner = owner;
            _visualClock.SetOwner(owner, _view.IsOwner());
            _nextClockRequest = _nextSnapshot = 0; _clockRequests.Clear(); _playerVisualRevision.Clear();
            _rhythm.ObserveOwner(owner); _rhythmSnapshot = null;
            _crewState.ObserveOwner(owner); _crewSnapshot = null;
            ResetCrewResults();
            foreach (VisualSeat slot in _visualSeats.Values)
            {
                StopRendered(slot); slot.Timeline.ObserveOwner(owner); slot.Snapshot = null; slot.Published = default(RowingVisualMessage);
            }
            if (_view.IsOwner()) foreach (VisualSeat slot in _visualSeats.Values) PublishVisual(slot, 0, 0, 0, 0);
            if (_view.IsOwner()) PublishRhythm(false);
        }

        /// <summary>
        /// The owner answers a positive nonce with its local time, at most once per 0.25 seconds
        /// per peer.
        /// </summary>
        void ReceiveClockRequest(long sender, long nonce)
        {
            if (!_view.IsValid() || !_view.IsOwner() || nonce <= 0) return;
            double now = LocalVisualTime; double sent;
            if (_clockRequests.TryGetValue(sender, out sent) && now - sent < 0.25) return;
            _clockRequests[sender] = now;
            _view.InvokeRPC(sender, ClockReplyRpc, nonce, now);
        }

        void ReceiveClockReply(long sender, long nonce, double time)
        {
            if (!_view.IsValid() || sender != _view.GetZDO().GetOwner()) return;
            // Owner state is synced first, so a reply is matched against the clock of the current
            // owner.
            SyncVisualOwner(); _visualClock.Reply(sender, nonce, time, LocalVisualTime);
        }

        /// <summary>
        /// Returns the live, non-captain player with that id seated in that seat, or null.
        /// </summary>
        Player Crew(long id, int seat)
        {
            foreach (Player p in _ship.m_players)
                if (p && p.GetPlayerID() == id && !p.IsDead() && _ship.m_shipControlls.GetUser() != id && Seated(p, seat)) return p;
            return null;
        }

        /// <summary>
        /// Per frame. The owner cancels stroke visuals still in progress that no longer hold;
        /// headless instances stop there. Beyond 60 metres (3600 squared) from the listener
        /// everything is stopped and no syncing happens. Otherwise non-owners sync the clock every
        /// 2.1 seconds, snapshots are polled every 0.1 seconds, and each seat is animated from its
        /// timeline.
        /// </summary>
        void Update()
        {
            if (!_view || !_view.IsValid() || !Plugin.Instance) return;
            SyncVisualOwner(); double now = LocalVisualTime;
            // A published stroke is cancelled early when rowing stops, the hull leaves the water
            // or the sailor is no longer a seated crew member.
            if (_view.IsOwner()) foreach (VisualSeat slot in _visualSeats.Values)
                    if (!slot.Published.IsStop && now < slot.Published.Started + slot.Published.Duration && (!Active || !InWater || !Crew(slot.Published.Player, slot.Index))) PublishVisual(slot, 0, 0, 0, 0);
            if (Application.isBatchMode) return;
            Transform listener = Camera.main ? Camera.main.transform : (Player.m_localPlayer ? Player.m_localPlayer.transform : null);
            if (!listener || (listener.position - transform.position).sqrMagnitude > 3600f)
            { foreach (VisualSeat slot in _visualSeats.Values) StopRendered(slot); return; }
            if (!_view.IsOwner() && now >= _nextClockRequest)
            { long nonce = _visualClock.Request(now); _view.InvokeRPC(ClockRequestRpc, nonce); _nextClockRequest = now + 2.1; }
            if (now >= _nextSnapshot)
            {
                byte[] rhythmBytes = _view.GetZDO().GetByteArray("betterrowing_rhythm", null);
                if (rhythmBytes != _rhythmSnapshot)
                {
                    _rhythmSnapshot = rhythmBytes;
                    RowingRhythm rhythm;
                    if (RowingRhythm.TryDecode(rhythmBytes, out rhythm)) _rhythm.Accept(rhythm, _visualOwner);
                }
                ReadCrewSnapshot();
                foreach (VisualSeat slot in _visualSeats.Values)
                {
                    byte[] bytes = _view.GetZDO().GetByteArray(slot.Key, null);
                    if (bytes == slot.Snapshot) continue;
                    slot.Snapshot = bytes; RowingVisualMessage value;
                    if (RowingVisualWire.TryDecode(bytes, out value)) AcceptVisual(value, _visualOwner);
                }
                _nextSnapshot = now + 0.1;
            }
            // All seats are sampled at the same owner-clock time, so oars move together.
            double epoch = _visualClock.Now(now);
            foreach (VisualSeat slot in _visualSeats.Values)
            {
                float offset;
                if (!Plugin.Instance.AnimatedOars.Value || !Active || !InWater || !slot.Timeline.Sample(epoch, out offset)) { StopRendered(slot); continue; }
                RowingVisualMessage message = slot.Timeline.Current;
                Player sailor = Crew(message.Player, slot.Index);
                long latest;
                // A message older than the player's newest one belongs to a seat they have since
                // left.
                if (_playerVisualRevision.TryGetValue(message.Player, out latest) && message.Revision < latest) { StopRendered(slot); continue; }
                if (!sailor) { StopRendered(slot); continue; }
                // A different sailor in the seat stops the previous sailor's animation before the
                // new one starts.
                if (slot.Rendered && slot.Rendered != sailor) StopRendered(slot);
                slot.Rendered = sailor;
                RowingVisual.StartStroke(sailor, this, slot.Index, message, offset);
            }
        }

        void Result(long sender, float xp, int feedback)
        {
            // Results are honoured only from the ZDO owner and only while the local player is
            // alive and aboard.
            if (!_view.IsValid() || sender != _view.GetZDO().GetOwner()) return;
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !_ship.IsPlayerInBoat(player)) return;
            if (RowingProgression.ValidReward(xp)) player.RaiseSkill(Plugin.RowingSkill, xp);
            if (feedback > 0) RowingInput.Feedback(feedback == 2 ? "Perfect" : "Good", feedback == 2 ? RowingCrewHud.PerfectColor : RowingCrewHud.GoodColor);
        }

        /// <summary>
        /// Owner-side physics step. When neither crew nor helm is active, or the hull is out of
        /// water, helm and strokes are cleared and an inactive crew frame is still maintained. The
        /// condition reads as (not Active and not HelmActive) or not InWater.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!_view || !_view.IsValid() || !Plugin.Instance) return;
            if (!SyncOwner()) return;
            if (LocalVisualTime >= _nextSettings) PublishSettings();
            if (!Active && !HelmActive || !InWater) { _helmUntil = 0; _strokes.Clear(); UpdateCrew(false); return; }
            // Helm alone can drive the boat, so strokes are dropped while captain thrust
            // continues.
            if (!Active) _strokes.Clear();
            ApplyForces(dt);
            UpdateCrew(Active);
        }

        /// <summary>
        /// Restarting the rhythm also resets crew results through PublishRhythm.
        /// </summary>
        internal void BeginSoloTest(Player player)
        {
            if (!player || !_view || !_view.IsValid() || !SyncOwner()) return;
            _helmUntil = 0; _strokes.Clear(); CancelVisuals(); PublishRhythm(true);
        }

        internal void EndSoloTest(Player player)
        {
            // The local animation is stopped even on non-owners; the rest is owner only.
            if (player) RowingVisual.Stop(player, this);
            if (!_view || !_view.IsValid() || !_view.IsOwner()) return;
            _helmUntil = 0; _strokes.Clear(); CancelVisuals();
            if (Plugin.Instance) PublishRhythm(true);
            UpdateCrew(false);
        }

        /// <summary>
        /// Returns whether this instance owns the ship. On a change, helm, stroke and rate-limit
        /// state are dropped, and a new owner republishes settings.
        /// </summary>
        bool SyncOwner()
        {
            SyncVisualOwner();
            bool owner = _view.IsOwner();
            if (owner != _wasOwner)
            { _helmUntil = 0; _strokes.Clear(); _lastRequest.Clear(); _wasOwner = owner; if (owner) PublishSettings(); }
            return owner;
        }

        void ApplyForces(float dt)
        {
            Plugin p = Plugin.Instance; double now = Now; float thrust = 0; float yaw = 0;
            // Captain thrust applies only inside the 0.35 second helm window while the same
            // captain still holds the controls.
            if (HelmActive && now < _helmUntil && _ship.m_shipControlls.GetUser() == _captain)
                thrust += RowingMath.CaptainThrust(p.HelmPower.Value, _helmSkill, CaptainDirection);
            _expired.Clear();
            foreach (KeyValuePair<long, Stroke> item in _strokes)
            {
                Stroke s = item.Value;
                // Each stroke pulses over three quarters of its period; a zero envelope ends it.
                float envelope = RowingMath.Pulse(now - s.Started, s.Period * 0.75f);
                if (envelope == 0 || !s.Player || s.Player.IsDead() || !_ship.IsPlayerInBoat(s.Player) || !Seated(s.Player, s.Seat) || _ship.m_shipControlls.GetUser() == item.Key) { _expired.Add(item.Key); continue; }
                int coordinated = 0;
                // The inner loop runs over every stroke, s itself included, counting those
                // RowingCrewRules accepts as coordinated that still belong to a live, seated,
                // non-captain sailor.
                foreach (Stroke other in _strokes.Values)
                {
                    if (!RowingCrewRules.Coordinates(s.Beat, s.RhythmRevision, s.Direction, other.Beat, other.RhythmRevision, other.Direction, other.Quality, now - other.Started, other.Period * 0.75f)
                        || !other.Player || other.Player.IsDead() || !_ship.IsPlayerInBoat(other.Player) || _ship.m_shipControlls.GetUser() == other.Player.GetPlayerID() || !Seated(other.Player, other.Seat)) continue;
                    coordinated++;
                }
                float contribution = RowingStrokeRules.Power(p.CrewPower.Value, s.Skill, s.Quality, envelope, coordinated, s.Direction);
                // Two or more coordinated strokes on the current rhythm update the direction's
                // crew bonus.
                if (coordinated >= 2 && s.RhythmRevision == Rhythm.Revision) RecordCrewBonus(s.Beat, s.Direction, coordinated);
                thrust += contribution; yaw += RowingStrokeRules.Yaw(s.Side, contribution, p.Yaw.Value);
            }
            foreach (long id in _expired) _strokes.Remove(id);
            // Summed thrust is clamped to between -3 and 4, then tapered by SpeedTaper against the
            // current speed and the boat's cap.
            thrust = Mathf.Clamp(thrust, -3, 4); float forward = _ship.GetSpeed();
            float authority = RowingMath.SpeedTaper(thrust, forward, SpeedLimit);
            Vector3 direction = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // Force is applied along the hull's forward direction flattened onto the horizontal,
            // scaled by the ship's backward force, its mass and dt as an impulse. Yaw is clamped
            // to 0.7 either way.
            _body.AddForce(direction * (thrust * authority * _ship.m_backwardForce * _body.mass * dt), ForceMode.Impulse);
            _body.AddTorque(Vector3.up * Mathf.Clamp(yaw, -0.7f, 0.7f), ForceMode.Acceleration);
        }

        float SpeedLimit
        {
            get
            {
                Plugin p = Plugin.Instance;
                // The cap is chosen by prefab name from the per-boat config values, with the
                // general cap passed as well.
                return RowingMath.BoatSpeedLimit(Utils.GetPrefabName(_ship.gameObject), p.SpeedCap.Value, p.RaftSpeedCap.Value, p.KarveSpeedCap.Value, p.LongshipSpeedCap.Value, p.DrakkarSpeedCap.Value);
            }
        }

        /// <summary>
        /// Scales the game's own paddle force by NativeRowingTaper. Non-owners and ships not yet
        /// ready get the force unchanged.
        /// </summary>
        internal float NativePaddle(float force)
        {
            if (!Plugin.Instance || !Ready || !_view.IsOwner()) return force;
            return force * RowingMath.NativeRowingTaper(_ship.GetSpeedSetting() == Ship.Speed.Slow, _ship.GetSpeed(), SpeedLimit);
        }
    }
}
