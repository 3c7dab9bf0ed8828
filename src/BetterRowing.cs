/*
 * Registers the rowing mod with BepInEx and Jotunn and hooks it into the game's ship and player
 * code. Awake binds every setting, draws a small oar icon in code, registers the Rowing skill,
 * applies all Harmony patches in the assembly and adds the input and solo-mode components to the
 * plugin object. OnDestroy undoes these steps and releases the static caches. The patches attach a
 * RowingShip and oar ports to each valid ship, route vanilla paddle force through
 * RowingShip.NativePaddle, call RowingShip.Tick after each physics step, and strip crouch and
 * dodge from a seated local player. RowingAnimationAssets loads and checks an embedded pose and
 * port manifest once and serves lookups from it.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace BetterRowing {
    /// <summary>
    /// EveryoneMustHaveMod with Patch strictness makes Jotunn's network check require the mod on
    /// every peer, with matching major, minor and patch versions.
    /// </summary>
    [BepInPlugin(Guid, "Better Rowing", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "lorlatia.valheim.betterrowing";
        public const string Version = "0.3.27";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; ShipAwakePatch tests it so no rowing components
        /// are added while the plugin is not loaded.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Skill type returned by Jotunn's SkillManager in Awake; it keeps its default value until
        /// then.
        /// </summary>
        internal static Skills.SkillType RowingSkill;
        internal ConfigEntry<float> Period;
        internal ConfigEntry<float> Window;
        internal ConfigEntry<float> Perfect;
        internal ConfigEntry<float> HelmDrain;
        internal ConfigEntry<float> StrokeCost;
        internal ConfigEntry<float> HelmPower;
        internal ConfigEntry<float> CrewPower;
        internal ConfigEntry<float> Yaw;
        internal ConfigEntry<float> SpeedCap;
        internal ConfigEntry<float> HudY;
        internal ConfigEntry<float> RaftSpeedCap;
        internal ConfigEntry<float> KarveSpeedCap;
        internal ConfigEntry<float> LongshipSpeedCap;
        internal ConfigEntry<float> DrakkarSpeedCap;
        internal ConfigEntry<bool> ShowHud, ShowCrewHud, AnimatedOars, AnimateBody, AdaptToWaves, WaterEffects;
        internal ConfigEntry<bool> RowingSounds;
        internal ConfigEntry<float> RowingVolume;
        internal ConfigEntry<bool> BeatSound;
        internal ConfigEntry<float> BeatVolume;
        internal ConfigEntry<bool> SoloPreview;
        internal ConfigEntry<bool> SoloTest;
        private Harmony _harmony;
        private Texture2D _iconTexture; private Sprite _icon;
        /// <summary>
        /// Wrappers that let other classes write to this plugin's BepInEx log, whose Logger
        /// property is only reachable from the plugin class.
        /// </summary>
        internal void LogNetwork(string message) { Logger.LogDebug(message); }
        internal void WarnVisual(string message) { Logger.LogWarning(message); }
        /// <summary>
        /// Binds a float under the Rowing section; the AcceptableValueRange makes BepInEx clamp
        /// stored values into min..max, so a BeatInterval of 5 in the file becomes 3.
        /// </summary>
        private ConfigEntry<float> Number(string key, float value, float min, float max, string description) { return Config.Bind("Rowing", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max))); }
        private void Awake() {
            Instance = this;
            // The drum pattern is prepared only when the game runs with graphics; batch mode skips
            // it.
            if (!Application.isBatchMode) RowingDrumPattern.WarmUp();
            Period = Number("BeatInterval", 1.2f, 0.8f, 3f, "Seconds between crew strokes. Ship owner publishes timing and stamina settings to everyone aboard.");
            Window = Number("HitWindow", 0.22f, 0.08f, 0.35f, "Allowed seconds before or after a beat.");
            Perfect = Number("PerfectWindow", 0.08f, 0.02f, 0.15f, "Perfect timing window in seconds, limited to HitWindow.");
            // Defaults come from RowingMath constants, so the bound value and the math start from
            // the same number.
            HelmDrain = Number("CaptainStaminaPerSecond", RowingMath.CaptainStaminaPerSecond, 1f, 30f, "Stamina per second of Shift rowing at skill zero. Skill 100 costs 40% less.");
            StrokeCost = Number("CrewStaminaPerStroke", RowingMath.CrewStaminaPerStroke, 1f, 60f, "Stamina per successful crew stroke at skill zero. Skill 100 costs 40% less; misses cost one quarter.");
            HelmPower = Number("CaptainExtraForce", 0.8f, 0.1f, 3f, "Extra thrust relative to vanilla rowing while holding Shift.");
            CrewPower = Number("CrewExtraForce", 0.65f, 0.1f, 2f, "Average thrust of each crew member relative to vanilla rowing.");
            Yaw = Number("SideTurningForce", 0.18f, 0f, 0.6f, "Yaw acceleration from each side's stroke. Port forward strokes turn starboard.");
            SpeedCap = Number("MaximumBoostedSpeed", 6f, 2f, 12f, "Fallback rowing-thrust cutoff for unrecognized boats in metres per second. Applies to native forward rowing and added thrust. Named boat limits override this; sailing and momentum are preserved.");
            RaftSpeedCap = Number("RaftMaximumBoostedSpeed", 2.5f, 1f, 12f, "Raft native-forward and added rowing-thrust cutoff in m/s. Tapers over the final 0.75 m/s; does not brake existing momentum.");
            KarveSpeedCap = Number("KarveMaximumBoostedSpeed", 3f, 1f, 12f, "Karve native-forward and added rowing-thrust cutoff in m/s, for captain and crew together.");
            LongshipSpeedCap = Number("LongshipMaximumBoostedSpeed", 4.5f, 1f, 12f, "Longship native-forward and added rowing-thrust cutoff in m/s. Extra crew and coordination help reach this; it is not a guaranteed speed.");
            DrakkarSpeedCap = Number("DrakkarMaximumBoostedSpeed", 4.8f, 1f, 12f, "Drakkar native-forward and added rowing-thrust cutoff in m/s, for captain and crew together.");
            ShowHud = Config.Bind("Display", "ShowHud", true, "Show the rowing rhythm HUD whenever at least one passenger is seated to row, with or without a helmsman.");
            ShowCrewHud = Config.Bind("Display", "ShowCrewHud", true, "Show seated crew timing grades and recent coordinated stroke bonuses with at least one rower. A helmsman is optional. Requires ShowHud.");
            AnimatedOars = Config.Bind("Display", "AnimatedOars", true, "Render crew oars, fitted visual oar ports and owner-confirmed stroke animation. Client cosmetic setting; hull physics is unchanged.");
            AnimateBody = Config.Bind("Display", "AnimateBody", true, "Humanoid upper-body rowing layer for supported crew seats. The captain keeps the native rudder pose. Disable for animation-mod compatibility.");
            AdaptToWaves = Config.Bind("Display", "AdaptToWaves", true, "Sample live water at each crew blade and adapt oar pitch and arm reach to boat rocking. Extreme motion is limited by the fitted ports and arm reach. Client cosmetic setting.");
            WaterEffects = Config.Bind("Display", "WaterEffects", true, "Crew blade entry spray, pull ripples and lift droplets at the live water surface. Client cosmetic setting.");
            RowingSounds = Config.Bind("Audio", "RowingSounds", true, "Spatial crew blade entry, submerged pull and lift sounds. Requires visible animated oars; respects game master/SFX volume.");
            RowingVolume = Config.Bind("Audio", "RowingVolume", 0.65f, new ConfigDescription("Crew water sound volume multiplier.", new AcceptableValueRange<float>(0f, 1f)));
            BeatSound = Config.Bind("Audio", "BeatSound", true, "Shared deep Norse-inspired drum cue while seated with sails raised and helm empty, or at forward/backward rowing speed with a captain. The captain hears it only while another player is seated to row. Independent of HUD/oars/water sounds; follows game master/SFX volume.");
            BeatVolume = Config.Bind("Audio", "BeatVolume", 0.9f, new ConfigDescription("Listening volume for the 2x-gain acoustic drum mix, with peak protection. Zero mutes only this client's cue.", new AcceptableValueRange<float>(0f, 1f)));
            HudY = Config.Bind("Display", "VerticalPosition", 0.76f, new ConfigDescription("Legacy setting; the compact rhythm HUD now follows the minimap.", new AcceptableValueRange<float>(0.2f, 0.9f)));
            SoloPreview = Config.Bind("Development", "EnableSoloPreview", false, "F8 toggles automatic seated rowing visuals in a closed single-player world. Hold Ctrl for back-rowing. No thrust, stamina use or XP. Ends when leaving the seat; disabled in multiplayer.");
            SoloTest = Config.Bind("Development", "EnableSoloRowingTest", false, "F9 enables manual seated rowing in closed single-player with the boat stopped and helm empty. Shift on the beat / Ctrl+Shift use real stamina and crew force without XP. No automatic captain thrust. Ends on dismount, helm use, speed change, menus/focus loss, ownership loss or multiplayer. Local testing only.");
            // Builds the skill icon pixel by pixel. A pixel is painted oar-coloured on the shaft,
            // a band up to 2 pixels from the x=y diagonal with x in 10..54, or on the blade, the
            // 9..27 square limited to within 8 pixels of that diagonal. For example (20,20) is
            // painted, while (30,10) is 20 off the diagonal and outside the square, so it stays
            // transparent.
            _iconTexture = new Texture2D(64,64,TextureFormat.RGBA32,false);
            for(int y=0;y<64;y++) for(int x=0;x<64;x++){
                bool shaft=Mathf.Abs(x-y)<=2&&x>9&&x<55;
                bool blade=x>8&&x<28&&y>8&&y<28&&Mathf.Abs(x-y)<9;
                _iconTexture.SetPixel(x,y,(shaft||blade)?new Color(.88f,.70f,.37f):Color.clear);
            }
            // Apply uploads the SetPixel changes to the GPU, without which the sprite would not
            // show them; the sprite pivot is the centre.
            _iconTexture.Apply(); _icon=Sprite.Create(_iconTexture,new Rect(0,0,64,64),new Vector2(.5f,.5f));
            // The returned SkillType is kept for other classes; the XP step per increase comes
            // from RowingProgression.
            RowingSkill = SkillManager.Instance.AddSkill(new SkillConfig { Identifier="lorlatia.valheim.betterrowing.rowing", Name="Rowing", Icon=_icon, IncreaseStep=RowingProgression.IncreaseStep, Description="Row faster and spend less stamina. Hold Shift at the helm while paddling forward or backward. Seated crew: tap Shift on the beat; Ctrl + Shift rows in the opposite direction. Chain Perfects for up to 1.5x rowing XP." });
            // The Harmony id is the plugin Guid, so UnpatchSelf removes only these patches.
            // CreateAndPatchAll applies every HarmonyPatch class in the assembly, including the
            // three below, and an exception from the transpiler stops Awake here. The components
            // sit on the plugin object so OnDestroy can find them.
            _harmony = Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Guid); gameObject.AddComponent<RowingInput>(); gameObject.AddComponent<RowingSoloPreview>(); gameObject.AddComponent<RowingSoloTest>(); Logger.LogInfo("Better Rowing " + Version + " loaded. Rowing skill: " + RowingSkill + ".");
        }
        private void OnDestroy() {
            // Destroy takes effect later in the frame, so each component is disabled first to stop
            // further updates in between.
            RowingInput input=GetComponent<RowingInput>(); if(input){input.enabled=false;UnityEngine.Object.Destroy(input);}
            RowingSoloPreview preview=GetComponent<RowingSoloPreview>();if(preview){preview.enabled=false;UnityEngine.Object.Destroy(preview);}
            RowingSoloTest test=GetComponent<RowingSoloTest>();if(test){test.enabled=false;UnityEngine.Object.Destroy(test);}
            // Null-conditional because Awake may have thrown before _harmony was assigned; patches
            // are removed before the visual, water, port and asset caches are released.
            _harmony?.UnpatchSelf(); RowingVisual.StopAll(); RowingWaterEffects.ReleaseAll(); OarPorts.StopAll(); OarPortWaterMask.Release(); RowingAnimationAssets.Release(); OarAsset.Release();
            // Instance is cleared last, which makes ShipAwakePatch skip any ship created
            // afterwards.
            if(_icon)UnityEngine.Object.Destroy(_icon); if(_iconTexture)UnityEngine.Object.Destroy(_iconTexture); Instance=null;
        }
    }
    /// <summary>
    /// Runs after each Ship.Awake; ships without a valid ZNetView are skipped. RowingShip is added
    /// only if missing, but OarPorts.Attach runs on every call that passes the check.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")] internal static class ShipAwakePatch { private static void Postfix(Ship __instance) { ZNetView view=__instance.GetComponent<ZNetView>(); if(Plugin.Instance&&view&&view.IsValid())
        { if(!__instance.GetComponent<RowingShip>())__instance.gameObject.AddComponent<RowingShip>();
            OarPorts.Attach(__instance); } } }
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")] internal static class ShipPhysicsPatch {
        /// <summary>
        /// After every instruction that loads the value of Ship.m_backwardForce, inserts a load of
        /// the ship (ldarg.0) and a call to NativePaddle, which takes the loaded force and the ship
        /// and leaves its replacement on the stack. Exactly two such loads, forward and back
        /// paddle, are expected; any other count throws, so patching fails instead of hooking the
        /// wrong places.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) { var target= AccessTools.Field(typeof(Ship),"m_backwardForce"); var hook=AccessTools.Method(typeof(ShipPhysicsPatch),nameof(NativePaddle)); var output=new System.Collections.Generic.List<CodeInstruction>(); int matches=0; foreach(var instruction in instructions) { output.Add(instruction); if(instruction.LoadsField(target,false)) { output.Add(new CodeInstruction(OpCodes.Ldarg_0)); output.Add(new CodeInstruction(OpCodes.Call,hook)); matches++; } } if(matches!=2) throw new InvalidOperationException("Native rowing layout changed: expected forward/back paddle loads, found "+matches); return output; }
        /// <summary>
        /// Ships without a RowingShip keep the vanilla force unchanged.
        /// </summary>
        private static float NativePaddle(float force, Ship ship) { RowingShip rowing=ship.GetComponent<RowingShip>(); return rowing==null ? force : rowing.NativePaddle(force); }
        /// <summary>
        /// Tick runs after the vanilla physics step with the same delta time.
        /// </summary>
        private static void Postfix(Ship __instance, float fixedDeltaTime){RowingShip rowing=__instance.GetComponent<RowingShip>();if(rowing!=null)rowing.Tick(fixedDeltaTime);}
    }
    [HarmonyPatch(typeof(Player),"SetControls")] internal static class SeatedControlsPatch {
        /// <summary>
        /// Only for the local player while RowingInput finds a seat ship: crouch is always cleared,
        /// and dodge is cleared only while RowingInput.ShiftHeld is true.
        /// </summary>
        private static void Prefix(Player __instance,ref bool crouch,ref bool dodge){ if(__instance==Player.m_localPlayer&&RowingInput.FindSeatShip(__instance)!=null){ crouch=false;if(RowingInput.ShiftHeld)dodge=false; } } }
    internal static class RowingAnimationAssets {
        /// <summary>
        /// Cached manifest; null means not loaded yet or released, and EnsureLoaded then reads it
        /// again.
        /// </summary>
        private static RowingAnimationManifest _manifest;
        /// <summary>
        /// Reads the embedded JSON once and validates it. It needs schema 1 and profile and port
        /// counts equal to RowingSeatSupport's. Each port needs an interactive/sit_ seat, side 1 or
        /// -1, positive size and finite cutSlope, and VikingShip_Ashlands ports also 0 &lt;
        /// cutSlope &lt;= 2 (&amp;&amp; binds tighter than ||). Each profile needs the boat's pose
        /// sample count in all four pose and oar arrays, only spine bones outside head and neck,
        /// and one rotation per bone per frame. On failure the cache is reset and the exception
        /// rethrown, so later calls read and fail again rather than use partial data.
        /// </summary>
        private static void EnsureLoaded() { if(_manifest!=null)return; using(var stream=typeof(RowingAnimationAssets).Assembly.GetManifestResourceStream("BetterRowing.animations.json")) _manifest=RowingJson.Read<RowingAnimationManifest>(stream); try { if(_manifest.schema!=1||(_manifest.profiles?.Length!=RowingSeatSupport.ProfileCount)||(_manifest.ports?.Length!=RowingSeatSupport.PortCount))throw new System.IO.InvalidDataException("Unsupported rowing pose/port manifest: schema="+_manifest.schema+", profiles="+(_manifest.profiles?.Length??0)+", ports="+(_manifest.ports?.Length??0)+"."); foreach(var port in _manifest.ports){if(!port.seat.StartsWith("interactive/sit_",StringComparison.Ordinal)||Math.Abs(port.side)!=1||port.size.x<=0||port.size.y<=0||port.size.z<=0||!RowingMath.Finite(port.cutSlope)||port.boat=="VikingShip_Ashlands"&&(port.cutSlope<=0||port.cutSlope>2))throw new System.IO.InvalidDataException("Invalid crew oar port.");} foreach(var p in _manifest.profiles){int samples=RowingSeatSupport.PoseSamples(p.boat);if(!p.seat.StartsWith("interactive/sit_",StringComparison.Ordinal)||p.bones.Length==0||p.forwardPoses.Length!=samples||p.reversePoses.Length!=samples||p.forwardOars.Length!=samples||p.reverseOars.Length!=samples) throw new System.IO.InvalidDataException("Invalid crew pose profile."); foreach(var bone in p.bones)if(!bone.Contains("/Spine")||bone.Contains("/Head")||bone.Contains("/Neck")) throw new System.IO.InvalidDataException("Rowing poses must affect only the upper body.");foreach(var frames in new[]{p.forwardPoses,p.reversePoses})foreach(var frame in frames)if(frame.rotations.Length!=p.bones.Length) throw new System.IO.InvalidDataException("Incomplete rowing bone frame.");} } catch { _manifest=null; throw; } }
        /// <summary>
        /// Linear search on exact boat, seat and body names; the first match wins, and null means
        /// no pose for that combination.
        /// </summary>
        internal static RowingAnimationProfile Find(string boat,string seat,string body){EnsureLoaded();foreach(var profile in _manifest.profiles)if(profile.boat==boat&&profile.seat==seat&&profile.body==body)return profile;return null;}
        internal static void Release(){_manifest=null;}
        /// <summary>
        /// Returns a new array of the boat's ports in manifest order, empty for an unknown boat;
        /// OarPortVisuals.Show throws on an empty layout.
        /// </summary>
        internal static RowingPortData[] Ports(string boat){EnsureLoaded();var values=new System.Collections.Generic.List<RowingPortData>();foreach(var port in _manifest.ports)if(port.boat==boat)values.Add(port);return values.ToArray();}
    }
    /// <summary>
    /// Defaults are schema 1 and empty arrays; EnsureLoaded rejects a manifest whose array lengths
    /// differ from RowingSeatSupport's counts.
    /// </summary>
    [Serializable] public sealed class RowingAnimationManifest { public int schema=1; public string editor="6000.0.75f1"; public RowingAnimationProfile[] profiles=Array.Empty<RowingAnimationProfile>(); public RowingPortData[] ports=Array.Empty<RowingPortData>(); }
}
