/*
 * Pure rules for when strokes count and how strong they are; no state is held.
 */
namespace BetterRowing;

public static class RowingStrokeRules
{
    const int Pulled = 2, Missed = 3;

    /// <summary>
    /// Without a captain, raised sails enable rowing; with one, a forward or reverse speed setting
    /// does. Occupancy and upright are always required, and a cosmetic preview always disables
    /// rowing.
    /// </summary>
    public static bool Active(bool forwardSetting, bool sailsRaised, bool captain, bool occupied, bool upright,
        bool cosmeticPreview = false, bool reverseSetting = false) =>
        occupied && upright && !cosmeticPreview &&
        (!captain ? sailsRaised : forwardSetting || reverseSetting);

    /// <summary>
    /// Signs multiply: captain direction -2 with backRow gives -1 * -1 = 1.
    /// </summary>
    public static int Direction(int captainDirection, bool backRow) =>
        (captainDirection < 0 ? -1 : 1) * (backRow ? -1 : 1);

    public static bool TryAttempt(RowingRhythm rhythm, long revision, double sent, double now,
        int mode, long lastRhythm, long lastBeat, out long beat, out float quality)
    {
        beat = -1; quality = 0f;
        if (mode != Pulled && mode != Missed) return false;
        if (!rhythm.Valid || revision != rhythm.Revision || !rhythm.Fresh(now, sent) || !rhythm.CanSubmit(sent))
            return false;
        beat = rhythm.Beat(sent);
        // Within one revision, a beat at or before the last accepted one is rejected, so each beat
        // scores once.
        if (lastRhythm == revision && beat <= lastBeat) return false;
        quality = rhythm.Quality(sent);
        // Missed mode only succeeds when the attempt scores no quality.
        return mode != Missed || quality <= 0f;
    }

    public static float Power(float crewPower, float skill, float quality, float pulse,
        int coordinated, int direction) =>
        crewPower * RowingMath.SkillPower(skill) * quality * pulse * (4f / 3f) *
        RowingMath.TeamBonus(coordinated) * direction;

    /// <summary>
    /// Yaw opposes the side: side 1, power 2 and yawPower 0.5 give -1.
    /// </summary>
    public static float Yaw(int side, float power, float yawPower) => -side * power * yawPower;
}
