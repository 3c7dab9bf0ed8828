// Plain stand-in for the game's smaller parts (Chair, Floating, WaterVolume, Utils, Hud, Minimap,
// AudioMan, MessageHud, Game, Skills), not the real thing.
using UnityEngine;
using UnityEngine.UI;

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class WaterVolume : MonoBehaviour { }

public class Floating : MonoBehaviour
{
    /// <summary>Host-side: the sea's level (NaN: no water anywhere) and its gentle waves' height.</summary>
    public static float SeaLevel = 30f, WaveHeight = 0.15f;
    /// <summary>
    /// The ref argument is never read or written here, and the level is two sine waves over the
    /// simulated clock, where the game looks up the water volume at the point.
    /// </summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (float.IsNaN(SeaLevel)) return -10000f;
        float t = (float)Engine.Clock;
        return SeaLevel + WaveHeight * (Mathf.Sin(p.x * 0.21f + t * 0.9f) * 0.6f + Mathf.Sin(p.z * 0.17f - t * 0.7f) * 0.4f);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    /// <summary>Host-side: the player hid the HUD.</summary>
    public static bool UserHidden;
    public static bool IsUserHidden() => UserHidden;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None = 0, Small = 1, Large = 2 }
    public static Minimap instance { get; private set; }
    public GameObject m_smallRoot;
    public RawImage m_mapImageSmall;
    public RectTransform m_windMarker;
    public MapMode m_mode = MapMode.Small;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    /// <summary>Host-side: the game's SFX volume setting.</summary>
    public static float SfxVolume = 1f;
    public static float GetSFXVolume() => SfxVolume;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Game : MonoBehaviour
{
    public static float m_staminaRate = 1f;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0 }
}
