/*
 * Declares the shared rowing value types: a water height source queried per oar index, a
 * world-space oar pose, and per-crew row and bonus records.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
namespace BetterRowing {
  public interface IRowingWater { float Height(Vector3 point,int oar); }
  public struct RowingWorldOar { public Vector3 position; public Quaternion rotation; }
  public struct RowingCrewRow { public long Player; public long Beat; public int Seat,Side,Direction,PerfectChain; public string Name; public float Quality,Offset; }
  public struct RowingCrewBonus { public long Beat; public int Count; public double At; }
}
