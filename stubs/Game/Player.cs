// Plain stand-in for the game's Player, not the real thing: id, name, model, stamina with
// regeneration, skills, sitting on chairs and taking a ship's helm, messages and controls.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "Player";
    public int m_modelIndex;
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public bool m_dead;
    public bool m_takeInput = true;
    float _lastStaminaUse = float.NegativeInfinity;
    Transform _attachPoint;
    Ship _attachedShip, _controlledShip;
    Chair _chair;
    readonly Dictionary<Skills.SkillType, (float level, float accumulator)> _skills = new Dictionary<Skills.SkillType, (float, float)>();
    /// <summary>Host-side: every Message shown to this player.</summary>
    public readonly List<(MessageHud.MessageType type, string text)> Messages = new List<(MessageHud.MessageType, string)>();
    /// <summary>Host-side: what the last SetControls let through.</summary>
    public bool LastCrouch, LastDodge;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public int GetPlayerModel() => m_modelIndex;
    public bool IsDead() => m_dead;
    public bool TakeInput() => m_takeInput;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float v)
    {
        if (v <= 0) return;
        m_stamina = Mathf.Max(0, m_stamina - v * Game.m_staminaRate); _lastStaminaUse = Time.time;
    }
    void Update()
    {
        if (Time.time - _lastStaminaUse >= m_staminaRegenDelay) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        if (_attachPoint) transform.SetPositionAndRotation(_attachPoint.position, _attachPoint.rotation);
    }
    void LateUpdate() { if (_attachPoint) transform.SetPositionAndRotation(_attachPoint.position, _attachPoint.rotation); }

    public float GetSkillLevel(Skills.SkillType skill) => _skills.TryGetValue(skill, out var s) ? s.level : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    /// <summary>Host-side: sets a skill level.</summary>
    public void SetSkillLevel(Skills.SkillType skill, float level) => _skills[skill] = (Mathf.Clamp(level, 0, 100), 0);
    /// <summary>Host-side: all raises paid so far, per skill.</summary>
    public readonly Dictionary<Skills.SkillType, float> Raised = new Dictionary<Skills.SkillType, float>();
    /// <summary>Accumulates value × IncreaseStep; a level needs (level + 1) points.</summary>
    public void RaiseSkill(Skills.SkillType skill, float value)
    {
        Raised[skill] = (Raised.TryGetValue(skill, out float paid) ? paid : 0) + value;
        float step = SkillManager.Instance.Registered.TryGetValue(skill, out var config) ? config.IncreaseStep : 1f;
        var (level, accumulator) = _skills.TryGetValue(skill, out var s) ? s : (0f, 0f);
        accumulator += value * step;
        while (level < 100 && accumulator >= level + 1) { accumulator -= level + 1; level++; }
        _skills[skill] = (level, accumulator);
    }

    public void Message(MessageHud.MessageType type, string msg) => Messages.Add((type, msg));

    /// <summary>The game's controller calls this each frame; the host plays that part.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        LastCrouch = crouch; LastDodge = dodge;
    }

    public bool IsAttached() => _attachPoint;
    public Transform GetAttachPoint() => _attachPoint;
    public Ship GetControlledShip() => _controlledShip;

    /// <summary>Host-side, as the game's chair interaction: sits on the chair.</summary>
    public void Sit(Chair chair)
    {
        Stand();
        _chair = chair; _attachPoint = chair.m_attachPoint;
        GetComponentInChildren<Animator>()?.SetBool(chair.m_attachAnimation, true);
        Board(chair.GetComponentInParent<Ship>());
    }
    /// <summary>Host-side, as the game's helm interaction: takes the ship's helm.</summary>
    public void TakeHelm(Ship ship)
    {
        Stand();
        _controlledShip = ship; _attachPoint = ship.m_shipControlls.m_attachPoint;
        ship.m_shipControlls.m_user = m_playerID;
        GetComponentInChildren<Animator>()?.SetBool(ship.m_shipControlls.m_attachAnimation, true);
        Board(ship);
    }
    /// <summary>Host-side: leaves a chair or the helm.</summary>
    public void Stand()
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (_chair && animator) animator.SetBool(_chair.m_attachAnimation, false);
        if (_controlledShip)
        {
            if (_controlledShip.m_shipControlls.m_user == m_playerID) _controlledShip.m_shipControlls.m_user = 0;
            if (animator) animator.SetBool(_controlledShip.m_shipControlls.m_attachAnimation, false);
        }
        if (_attachedShip) _attachedShip.m_players.Remove(this);
        _chair = null; _controlledShip = null; _attachedShip = null; _attachPoint = null;
    }
    void Board(Ship ship)
    {
        _attachedShip = ship;
        if (ship && !ship.m_players.Contains(this)) ship.m_players.Add(this);
        transform.SetPositionAndRotation(_attachPoint.position, _attachPoint.rotation);
    }
}
