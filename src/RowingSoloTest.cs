/*
 * Lets the local player run a solo rowing test on a stopped boat. F9 toggles it once
 * RowingSoloTestRules approves the seat; starting stops any cosmetic preview and calls
 * BeginSoloTest on the boat, and Stop calls EndSoloTest. IsActive is the shared gate used by
 * Feedback and other code, and it rechecks eligibility and the starting seat on every call. The
 * low execution order runs Update's checks before default-order scripts each frame.
 */
using UnityEngine;

namespace BetterRowing;

[DefaultExecutionOrder(-100)]
public sealed class RowingSoloTest : MonoBehaviour
{
    static RowingSoloTest? _instance;
    Player? _player;
    RowingShip? _rowing;
    bool _running;
    int _seat = -1;
    void Awake() => _instance = this;

    /// <summary>
    /// Requires the component to be enabled and the exact boat and seat captured at start; a seat
    /// change ends the test on the next Update.
    /// </summary>
    internal static bool IsActive(RowingShip? rowing) =>
        _instance && _instance.isActiveAndEnabled && _instance._running &&
        _instance._rowing == rowing && _instance.Eligible(_instance._player, rowing) &&
        rowing!.SeatIndex(_instance._player) == _instance._seat;

    bool Eligible(Player? player, RowingShip? rowing)
    {
        // Only the local player, on a boat that reports Ready, can qualify.
        if (!Plugin.Instance || !player || player != Player.m_localPlayer || !rowing ||
            !rowing.Ready || !ZNet.instance || player.IsDead()) return false;
        var ship = rowing.GetComponent<Ship>(); var view = rowing.GetComponent<ZNetView>();
        if (!ship || !ship.m_shipControlls || !view || !view.IsValid()) return false;
        // Upright means the hull's up vector has y above 0.25, a tilt of less than about 75.5
        // degrees. Focus and input permission are folded in too, so losing focus ends the test.
        return RowingSoloTestRules.Allowed(
            Plugin.Instance.SoloTest.Value,
            ZNet.IsSinglePlayer && ZNet.instance.GetConnectedPeers().Count == 0,
            view.IsOwner(), RowingInput.FindSeatShip(player) == ship && rowing.Seated(player, rowing.SeatIndex(player)),
            ship.GetSpeedSetting() == Ship.Speed.Stop, ship.m_shipControlls.HaveValidUser(),
            Application.isFocused && player.TakeInput(), rowing.InWater, ship.transform.up.y > 0.25f);
    }

    void Update()
    {
        // Losing eligibility stops the test with a message.
        if (_running && !IsActive(_rowing)) Stop(true);
        var player = Player.m_localPlayer;
        if (!Plugin.Instance || !player || !Application.isFocused || !player.TakeInput()) return;
        // F8 stops silently and works even with SoloTest off; F9 needs the setting and toggles
        // with a message.
        if (Input.GetKeyDown(KeyCode.F8) && _running) { Stop(false); return; }
        if (!Plugin.Instance.SoloTest.Value || !Input.GetKeyDown(KeyCode.F9)) return;
        if (_running) { Stop(true); return; }

        var boat = RowingInput.FindSeatShip(player);
        var rowing = boat ? boat.GetComponent<RowingShip>() : null;
        if (!Eligible(player, rowing))
        {
            player.Message(MessageHud.MessageType.Center,
                "Solo rowing test: stop the boat, leave the helm empty and sit in a passenger seat. Closed single-player only; boat must be afloat.");
            return;
        }
        // The preview is stopped first, so the two modes never drive a seat at the same time.
        RowingSoloPreview.StopForTest();
        _player = player; _rowing = rowing; _seat = rowing!.SeatIndex(player); _running = true;
        rowing.BeginSoloTest(player);
        player.Message(MessageHud.MessageType.Center,
            "Solo rowing test ON: tap Shift on the drum; Ctrl + Shift to back-row. Real stamina and movement, no XP. F9 or stand up to stop.");
    }

    internal static void Feedback(string text, Color color)
    {
        // Shown only while a test is active, wrapped in a rich-text colour tag built from the RGB
        // hex of color.
        if (_instance && IsActive(_instance._rowing))
            _instance._player!.Message(MessageHud.MessageType.Center,
                $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>");
    }

    void Stop(bool notify)
    {
        // References are copied and fields cleared before EndSoloTest, so IsActive already returns
        // false during that call.
        var rowing = _rowing; var player = _player; _running = false; _rowing = null; _player = null; _seat = -1;
        if (rowing) rowing.EndSoloTest(player);
        if (notify && player && !player.IsDead())
            player.Message(MessageHud.MessageType.Center, "Solo rowing test off");
    }
    void OnDisable() => Stop(false);
    void OnDestroy()
    {
        Stop(false); if (_instance == this) _instance = null;
    }
}

internal static class RowingSoloTestRules
{
    /// <summary>
    /// Every flag must be true except captain, which must be false, so any occupied helm blocks the
    /// test.
    /// </summary>
    public static bool Allowed(bool enabled, bool closedSinglePlayer, bool ownsBoat, bool seated,
        bool stopped, bool captain, bool inputAllowed, bool afloat, bool upright) =>
        enabled && closedSinglePlayer && ownsBoat && seated && stopped && !captain &&
        inputAllowed && afloat && upright;
}
