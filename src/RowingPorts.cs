/*
 * Serializable data for rowing ports and animation profiles. RowingPortData describes a hull
 * opening as a box and, for one boat name, adds seven further boxes. RowingAnimationProfile
 * samples keyframe arrays of bone rotations and oar placements by a phase clamped to 0–1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterRowing
{
    [Serializable]
    public sealed class RowingPortData
    {
        public string boat, seat; public int side; public Vector3 position, size; public float cutSlope;
        public Bounds Bounds => new Bounds(position, size);
        /// <summary>Primary opening plus a static extension for Ashlands bows.</summary>
        public IEnumerable<Bounds> Cutters
        {
            get
            {
                // The primary box always comes first; the extra boxes are produced only for the
                // "VikingShip_Ashlands" boat.
                yield return Bounds; if (boat != "VikingShip_Ashlands") yield break;
                for (var i = 0; i < 7; i++)
                {
                    // bow runs 0.3 to 1.5 in steps of 0.2. Each box is offset by -side × bow along
                    // x and raised by bow × (cutSlope - 0.08), and grows taller and deeper as bow
                    // grows.
                    var bow = .3f + i * .2f;
                    yield return new Bounds(position + new Vector3(-side * bow, bow * (cutSlope - .08f), 0f),
                        new Vector3(.22f, size.y + bow * .22f, size.z + bow * .12f));
                }
            }
        }
    }
    [Serializable]
    public sealed class RowingAnimationProfile
    {
        /// <summary>Targeted local body bones. Forward and reverse strokes store their own per-bone rotations.</summary>
        public string[] bones = Array.Empty<string>();
        public RowingBoneFrame[] forwardPoses = Array.Empty<RowingBoneFrame>(), reversePoses = Array.Empty<RowingBoneFrame>();
        public RowingOarFrame[] forwardOars = Array.Empty<RowingOarFrame>(), reverseOars = Array.Empty<RowingOarFrame>();
        public string boat, seat, body; public int side; public float reach;
        public RowingOarFrame Oars(float phase, bool back)
        {
            // The phase maps across the frames; e.g. 5 frames at phase 0.6 gives exact 2.4,
            // blending frames 2 and 3 at 0.4. A single frame gives low = high = 0.
            var frames = back ? reverseOars : forwardOars; var exact = Mathf.Clamp01(phase) * (frames.Length - 1);
            var low = Mathf.FloorToInt(exact); var high = Mathf.Min(low + 1, frames.Length - 1);
            return RowingOarFrame.Lerp(frames[low], frames[high], exact - low);
        }
        public void Pose(float phase, bool back, Quaternion[] rotations)
        {
            var frames = back ? reversePoses : forwardPoses; var exact = Mathf.Clamp01(phase) * (frames.Length - 1);
            var low = Mathf.FloorToInt(exact); var high = Mathf.Min(low + 1, frames.Length - 1);
            // The length of rotations sets how many bones are written, so both keyframes need at
            // least that many entries.
            for (var i = 0; i < rotations.Length; i++) rotations[i] = Quaternion.Slerp(frames[low].rotations[i], frames[high].rotations[i], exact - low);
        }
    }
    /// <summary>Rotations in the order of the profile's bones array.</summary>
    [Serializable]
    public sealed class RowingBoneFrame { public Quaternion[] rotations; }
    [Serializable]
    public struct RowingOarFrame
    {
        public Vector3 position;
        public Vector3 secondPosition;
        public Quaternion rotation, secondRotation;
        public static RowingOarFrame Lerp(RowingOarFrame a, RowingOarFrame b, float t)
            => new RowingOarFrame
            {
                position = Vector3.Lerp(a.position, b.position, t),
                rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
                secondPosition = Vector3.Lerp(a.secondPosition, b.secondPosition, t),
                secondRotation = Quaternion.Slerp(a.secondRotation, b.secondRotation, t)
            };
    }
}
