namespace CysaNo
{
    /// <summary>
    /// Turns a ground attachment or a fresh ascending climb hold into a single
    /// assist, limited by a cooldown.
    /// </summary>
    public sealed class RopeAssist
    {
        bool groundPending, holdConsumed, ledgeConsumed; double readyAt, ledgeReadyAt;

        /// <summary>
        /// Consumed by the next Sample call whether or not an assist is granted.
        /// </summary>
        public void GroundAttachment() => groundPending = true;

        /// <summary>holdConsumed begins false for a newly pressed hold and stays
        /// true until release; sustained ascent therefore produces one assist.</summary>
        public AssistKind Sample(double now, bool climbHeld, bool ascending, bool recentGround, bool eligible)
        {
            // Releasing climb rearms both the hold assist and the ledge assist.
            if (!climbHeld) holdConsumed = ledgeConsumed = false;
            var ground = groundPending; groundPending = false;
            var hold = climbHeld && ascending && !holdConsumed; if (hold) holdConsumed = true;
            // A hold assist without a recent ground contact is refused, so mid-air climbing alone
            // gives no boost.
            var roughOnly = !ground && hold && !recentGround;
            if (!eligible || now < readyAt || !ground && !hold || roughOnly) return AssistKind.None;
            // 0.8 s cooldown between assists; e.g. granted at t=10 means none before t=10.8.
            readyAt = now + .8; if (climbHeld) holdConsumed = true;
            return ground ? AssistKind.GroundStart : AssistKind.JumpClimb;
        }

        /// <summary>True once per climb hold, at most once per second.</summary>
        public bool TryLedge(double now)
        {
            if (ledgeConsumed || now < ledgeReadyAt) return false;
            ledgeConsumed = true; ledgeReadyAt = now + 1; return true;
        }

        public void Clear() { groundPending = holdConsumed = ledgeConsumed = false; }
    }
}
