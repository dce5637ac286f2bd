using System;

namespace CysaNo
{
    public static class RopeRules
    {
        public const float DefaultDescentSpeed = 6f;
        /// <summary>
        /// Only revision 0 values left at the old default of 3 are moved; a user's other choices
        /// are kept.
        /// </summary>
        public static float MigrateDescentSpeed(float value, int revision) { return revision < 1 && value == 3f ? DefaultDescentSpeed : value; }
        /// <summary>
        /// Runs without a revision check, so any value of exactly 2.5 becomes 5.
        /// </summary>
        public static float MigrateAssist(float value) { return value == 2.5f ? 5f : value; }
        /// <summary>Revision zero defaulted to 90; the new default is 0.</summary>
        public static float MigrateAimRoll(float value, int revision) { return revision < 1 && value == 90f ? 0f : value; }
        public static string MigrateBinding(string previous, bool customKey)
        {
            // An old Jump binding becomes Use only when no custom key was set.
            return previous == "Jump" && !customKey ? "Use" : previous;
        }
        /// <summary>Stale rope status must not remain after aiming ends.</summary>
        public static bool ShowStatus(bool aiming, bool attached, bool pending, bool reloading)
        { return aiming || attached || pending || reloading; }
        public static GrappleCommand Command(bool fireEdge, bool releaseEdge)
        { return releaseEdge ? GrappleCommand.Release : fireEdge ? GrappleCommand.Fire : GrappleCommand.None; }
        /// <summary>Queued keypresses jointly accumulate and clamp at the end.</summary>
        public static float StepTarget(float current, float queued, float reference, float fraction, float maximum)
        {
            // Starts from the larger of current and queued, so repeated presses stack before the
            // maximum clamp.
            return Math.Min(maximum, Math.Max(current, queued) + Math.Max(0f, reference) * Math.Max(0f, fraction));
        }
        /// <summary>Deterministic payout integration, clamped at the maximum.</summary>
        public static float Payout(float current, float maximum, float speed, float dt)
        {
            return Math.Min(maximum, current + speed * dt);
        }

        /// <summary>Native range, extended by the bonus fraction while aimed.</summary>
        public static float Range(float nativeRange, float bonus, bool aimed)
        {
            // E.g. native 40, bonus 0.25, aimed: 50.
            return nativeRange * (aimed ? 1f + bonus : 1f);
        }

        /// <summary>The impact belongs to the pending shot, everything involved is
        /// valid, and it lies within both weapon range and rope maximum.</summary>
        public static bool ValidImpact(long expected, long actual, bool pending, bool playerValid, bool supportValid, bool lineClear, float fromLaunch, float fromPlayer, float range, float ropeMaximum)
        {
            // fromLaunch is checked against weapon range and fromPlayer against rope maximum; both
            // must pass.
            return expected == actual && pending && playerValid && supportValid && lineClear && fromLaunch <= range && fromPlayer <= ropeMaximum;
        }
    }
    /// <summary>
    /// Shot state cycles Ready to Flying to Reloading; reload and flight block firing
    /// independently.
    /// </summary>
    public enum ShotMode { Ready, Flying, Reloading }
    /// <summary>
    /// IdentifyingPress covers the hold-threshold window before a press becomes a step or a held
    /// move.
    /// </summary>
    public enum RopeMode { Free, Suspended, IdentifyingPress, Ascending, Descending }
    public enum AssistKind { None, GroundStart, JumpClimb }
    public enum GrappleCommand { None, Fire, Release }
}
