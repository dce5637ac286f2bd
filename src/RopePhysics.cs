using System;

namespace CysaNo
{
    public static class RopePhysics
    {
        /// <summary>An assist may add inward velocity, but total inward speed
        /// does not exceed the 8 m/s cap.</summary>
        public static float AssistSpeed(float inwardSpeed, float amount)
        {
            // E.g. inward 6, amount 5: adds 2, reaching 8 m/s; at or above 8 it adds nothing.
            return Math.Min(Math.Max(0f, amount), Math.Max(0f, 8f - inwardSpeed));
        }

        /// <summary>Frame-rate-independent increase toward the desired inward
        /// closing speed, never overshooting the target.</summary>
        public static float ChaseSpeed(float current, float target, float acceleration, float dt)
        {
            // E.g. accel 20, dt 0.02: at most 0.4 per step, never past target; 0 if already at or
            // above it.
            return Math.Min(Math.Max(0f, acceleration) * Math.Max(0f, dt), Math.Max(0f, target - current));
        }

        /// <summary>Small bounded vertical rise above a grounded rope endpoint.</summary>
        public static float LedgeLift(float rise, float gravity)
        {
            // Rises of 0.3 m or less, or above 2.5 m, get no lift.
            if (rise <= .3f || rise > 2.5f) return 0f;
            // v = sqrt(2g(h+0.3)); e.g. g 9.81, rise 1 gives about 5.05 m/s. Results above 8 give
            // 0 instead of being clamped.
            var speed = (float)Math.Sqrt(2 * Math.Abs(gravity) * (rise + .3f));
            return speed <= 8 ? speed : 0f;
        }

        /// <summary>A tensile outward impulse enough to correct this frame's
        /// outward motion against an elastic maximum length. The tangential
        /// length is subtracted before finding the elastic distance, so a
        /// side-to-side swing does not stretch the rope; inward pulling and
        /// tangential spinning therefore remain unaffected.</summary>
        public static float Tension(float distance, float length, float predictedOutward, float predictedTangentSquared, float dt, float acceleration)
        {
            if (dt <= 0f || distance < .0001f || length <= 0f) return 0f;
            double tangential = Math.Max(0f, predictedTangentSquared) * dt * dt;
            // Outward speed the rope allows this frame: e.g. length 10, no tangent, distance 9.9,
            // dt 0.02 gives 5 m/s.
            double elasticDistance = (Math.Sqrt(Math.Max(0, (double)length * length - tangential)) - distance) / dt;
            // The correction is capped at acceleration*dt per frame and is never negative.
            return (float)Math.Min(Math.Max(0f, acceleration) * dt, Math.Max(0, predictedOutward - elasticDistance));
        }

        /// <summary>While the rope is taut, reeling in is limited by the current
        /// inward speed plus acceleration; once slack, the full reel speed
        /// applies. The stopping distance is a floor.</summary>
        public static float ReelIn(float length, float distance, float inwardSpeed, float speed, float acceleration, float stop, float dt)
        {
            // Taut means within 0.05 m of full length.
            float step = distance >= length - .05f ? Math.Min(speed, Math.Max(0f, inwardSpeed) + acceleration * dt) : speed;
            // Length never falls below the stop distance.
            return Math.Max(stop, length - Math.Max(0f, step) * dt);
        }
    }
}
