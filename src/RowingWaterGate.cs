/*
 * Decides whether an object counts as in the water by comparing its centre height with the water
 * height, offset and disable level. It stays wet for up to 1.2 s after its last dip while it
 * remains within 0.15 above the line. Timestamps must run forward; a backward step or invalid
 * input resets the hold.
 */
namespace BetterRowing
{
    // The small allowance and hold absorb boundary jitter at the water line.
    public sealed class RowingWaterGate
    {
        public const double GraceSeconds = 1.2;
        public const float MaximumClearance = 0.15f;

        /// <summary>
        /// Negative infinity means the object has never been wet.
        /// </summary>
        private double _lastWet = double.NegativeInfinity;
        private double _lastSample = double.NegativeInfinity;

        public void Reset()
        {
            _lastWet = _lastSample = double.NegativeInfinity;
        }

        public bool Sample(double now, float centreHeight, float waterHeight,
            float waterOffset, float disableLevel)
        {
            if (!RowingMath.Finite(now) || now < 0 || !RowingMath.Finite(centreHeight)
                || !RowingMath.Finite(waterHeight) || waterHeight < -9990f
                || !RowingMath.Finite(waterOffset) || !RowingMath.Finite(disableLevel))
            {
                Reset();
                return false;
            }
            if (now < _lastSample)
            {
                Reset();
            }
            _lastSample = now;
            var depth = centreHeight - (double)waterHeight - waterOffset - disableLevel;
            if (depth <= 0)
            {
                _lastWet = now;
                return true;
            }
            // Depth 0.1 sampled 0.5 s after the last dip stays wet; depth 0.2, or the same depth
            // 1.3 s later, fails.
            if (depth <= MaximumClearance && now - _lastWet <= GraceSeconds)
            {
                return true;
            }
            // Clearing the hold means the object must dip again before the grace applies.
            _lastWet = double.NegativeInfinity;
            return false;
        }
    }
}
