namespace CysaNo
{
    /// <summary>
    /// Pure ownership lifetime of one anchored rope.
    /// </summary>
    public sealed class RopeState
    {
        bool pressed, climbPressed, climbActive, climbNeedsRelease;
        double pressedAt, climbPressedAt;

        public RopeMode Mode { get; private set; } = RopeMode.Free;
        public bool Attached { get { return Mode != RopeMode.Free; } }
        public bool Pending { get; private set; }
        public long Generation { get; private set; }
        /// <summary>Earliest time when another shot may be fired.</summary>
        public double ReadyAt { get; private set; }
        /// <summary>The jump key may survive the launch. It cannot descend
        /// until an actual release occurs.</summary>
        public bool NeedsRelease { get; private set; }
        /// <summary>Counts presses released before the threshold; holding the
        /// key past the threshold is never a descent request.</summary>
        public long DescentRequests { get; private set; }
        public ShotMode Shot(double now)
        {
            if (Pending) return ShotMode.Flying;
            return now < ReadyAt ? ShotMode.Reloading : ShotMode.Ready;
        }
        /// <summary>True once the same held key has met the descent threshold. The
        /// client may lengthen the rope continuously until release.</summary>
        public bool ContinuousDescent { get; private set; }

        public bool BeginShot(double now, double reload, out long token)
        {
            token = Generation;
            if (Pending || now < ReadyAt) return false;
            // Each shot gets a new token; any older token is stale from then on.
            token = ++Generation;
            Pending = true;
            // Reload is at least 0.05 s, so ReadyAt always moves forward.
            ReadyAt = now + System.Math.Max(0.05, reload);
            return true;
        }

        public bool Complete(long token, bool success, bool ropeHeld, bool climbHeld = false)
        {
            // Stale or duplicate completions are ignored, including any that arrive after a
            // Detach.
            if (!Pending || token != Generation) return false;
            Pending = false;
            if (success) Attach(ropeHeld, climbHeld);
            return true;
        }

        public void Attach(bool ropeHeld, bool climbHeld = false)
        {
            Mode = RopeMode.Suspended;
            // A key still held from the shot must be released before it can trigger descent.
            pressed = false; NeedsRelease = ropeHeld;
            DescentRequests = 0; ContinuousDescent = false;
            climbPressed = climbActive = false; climbNeedsRelease = climbHeld;
        }

        public void Detach()
        {
            // Bumping Generation cancels any shot in flight, so its later Complete fails.
            ++Generation; Pending = false; Mode = RopeMode.Free;
            pressed = NeedsRelease = false; DescentRequests = 0; ContinuousDescent = false;
            climbPressed = climbActive = climbNeedsRelease = false;
        }

        /// <summary>Stamina/manual interruptions end descent without freeing
        /// the already-anchored line. A press in progress must be released
        /// before it counts again.</summary>
        public void Suspend(bool requireRelease = false, bool preserveClimbPress = false)
        {
            if (!Attached) return;
            Mode = RopeMode.Suspended; ContinuousDescent = false;
            // A press in progress turns into a required release, so it is not read as a new tap.
            NeedsRelease = NeedsRelease || requireRelease || pressed;
            pressed = false;
            if (!preserveClimbPress)
            {
                climbNeedsRelease = climbNeedsRelease || climbPressed || climbActive;
                climbPressed = climbActive = false;
            }
        }

        /// <param name="held">the descent key; holding it for the threshold enters descent, and a keyup before then requests one descent.</param>
        /// <param name="climbHeld">the climb key; holding it for the threshold enters ascent.</param>
        public void Input(bool held, double now, double threshold, bool climbHeld = false)
        {
            if (!Attached) return;
            bool wasClimbing = climbActive;
            if (climbNeedsRelease)
            {
                if (!climbHeld) climbNeedsRelease = false;
                climbPressed = climbActive = false;
            }
            else
            {
                if (climbHeld && !climbPressed) { climbPressed = true; climbPressedAt = now; }
                // Climbing becomes active only after the climb key has been held for the
                // threshold.
                climbActive = climbHeld && climbPressed && now - climbPressedAt >= threshold;
                if (!climbHeld) climbPressed = false;
            }

            if (NeedsRelease)
            {
                if (!held) NeedsRelease = false;
            }
            else
            {
                if (held && !pressed) { pressed = true; pressedAt = now; Mode = RopeMode.IdentifyingPress; }
                if (held && pressed && now - pressedAt >= threshold) Mode = RopeMode.Descending;
                if (!held && pressed)
                {
                    // A short tap is one descent request, unless climbing was active this call or
                    // the last.
                    if (now - pressedAt < threshold && !climbActive && !wasClimbing) { ++DescentRequests; Mode = RopeMode.Descending; }
                    else Mode = RopeMode.Suspended;
                    pressed = false;
                }
            }
            bool continuous = pressed && now - pressedAt >= threshold;
            ContinuousDescent = continuous && !climbActive;
            // Holding climb and descent together cancels out to Suspended.
            if (climbActive && continuous) Mode = RopeMode.Suspended;
            else if (climbActive) Mode = RopeMode.Ascending;
            else if (continuous) Mode = RopeMode.Descending;
            else if (wasClimbing) Mode = RopeMode.Suspended;
        }
    }
}
