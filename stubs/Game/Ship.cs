// Plain stand-in for the game's Ship and ShipControlls, not the real thing: speed settings, a hull
// kept afloat, water drag, and vanilla paddling that reads m_backwardForce once each way.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipControlls : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_helm";
    public long m_user;
    public long GetUser() => HaveValidUser() ? m_user : 0L;
    public bool HaveValidUser()
    {
        if (m_user == 0) return false;
        Ship ship = GetComponentInParent<Ship>();
        foreach (Player p in ship.m_players) if (p && p.GetPlayerID() == m_user && !p.IsDead()) return true;
        return false;
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop = 0, Back = 1, Slow = 2, Half = 3, Full = 4 }
    public float m_backwardForce = 0.5f;
    public float m_sailForce = 1.2f;
    public float m_waterLevelOffset = 0.2f;
    public float m_disableLevel = -0.5f;
    public float m_forwardDrag = 0.05f, m_forwardDragSquared = 0.02f, m_sideDrag = 2f, m_angularDrag = 1.5f;
    public List<Player> m_players = new List<Player>();
    public ShipControlls m_shipControlls;
    Speed m_speed;
    Rigidbody m_body;
    WaterVolume m_water;

    void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    public Speed GetSpeedSetting() => m_speed;
    /// <summary>Host-side, as the helm's controls: sets the speed.</summary>
    public void SetSpeedSetting(Speed speed) => m_speed = speed;
    public float GetSpeed() => Vector3.Dot(m_body.velocity, transform.forward);
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        Vector3 centre = m_body.worldCenterOfMass;
        float water = Floating.GetWaterLevel(centre, ref m_water);
        Vector3 velocity = m_body.velocity;
        Vector3 forward = transform.forward;
        if (water > -9990f)
        {
            // Buoyancy: a damped spring holds the centre of mass 0.2 m under the level where the
            // hull counts as in the water (water + m_waterLevelOffset + m_disableLevel).
            float depth = water + m_waterLevelOffset + m_disableLevel - 0.2f - centre.y;
            velocity.y += (depth * 8f - velocity.y * 4f) * fixedDeltaTime;
            // Drag along the hull and much more across it (the keel).
            float along = Vector3.Dot(velocity, forward);
            Vector3 side = Vector3.ProjectOnPlane(velocity - forward * along, Vector3.up);
            along -= (m_forwardDrag * along + m_forwardDragSquared * along * Mathf.Abs(along)) * fixedDeltaTime;
            side -= side * Mathf.Min(1f, m_sideDrag * fixedDeltaTime);
            velocity = new Vector3(0, velocity.y, 0) + Vector3.ProjectOnPlane(forward, Vector3.up).normalized * along + side;
            m_body.angularVelocity -= m_body.angularVelocity * Mathf.Min(1f, m_angularDrag * fixedDeltaTime);
        }
        else velocity.y -= 9.81f * fixedDeltaTime;
        m_body.velocity = velocity;
        if (water <= -9990f) return;
        // Vanilla paddling: Slow pushes forward, Back pushes backward.
        if (m_speed == Speed.Slow)
        {
            float force = m_backwardForce;
            m_body.AddForce(forward * (force * m_body.mass), ForceMode.Force);
        }
        else if (m_speed == Speed.Back)
        {
            float back = m_backwardForce;
            m_body.AddForce(forward * (-back * m_body.mass), ForceMode.Force);
        }
        else if (m_speed == Speed.Half || m_speed == Speed.Full)
            m_body.AddForce(forward * (m_sailForce * (m_speed == Speed.Full ? 2f : 1f) * m_body.mass), ForceMode.Force);
    }
}
