/*
 * Unit tests that pin down the mod's pure rules and small state machines with hand-picked numbers:
 * fixed-step ballistics, mapping a screen point into a camera rect, the rope state machine (shot
 * tokens, reload, telling a tap from a hold), settings migrations and clamps, rope physics
 * helpers, one-shot assists, the rope path bending round colliders, and how a bound input is read.
 * Most tests call static functions directly. The RopeState and RopeAssist tests drive a single
 * instance through a timed sequence of calls. xUnit builds a new test-class instance for every
 * test, so each sequence starts from a fresh object.
 */
using System;
using BepInEx.Configuration;
using CysaNo;
using UnityEngine;
using Xunit;
using static CysaNo.RopePhysics;
using static CysaNo.RopeRules;
using static CysaNo.RopeMode;
using static CysaNo.AssistKind;

/// <summary>
/// Checks Ballistics.Drop and Ballistics.Solve against Replay, an independent step-by-step
/// integration of the same scheme.
/// </summary>
public class BallisticsRulesTests
{
    // Each step adds -g*s to the velocity, then moves; the leftover moves at the next velocity.
    static double Replay(double v, double g, double s, double t)
    {
        // Example: t .05 and s .02 give n = 2 whole steps, leaving .01 for the partial step.
        double p = 0; int n = (int)Math.Floor(t / s);
        for (int i = 0; i < n; i++) { v -= g * s; p += v * s; }
        // The partial step uses the velocity the next whole step would have, so the fraction is
        // integrated the same way a full step is.
        return p + (v - g * s) * (t - n * s);
    }

    [Fact]
    public void DropIsTheFixedStepSum()
    {
        // Traced with v 0, g 10, s .02, t .05: step one gives v -.2 and p -.004, step two gives v
        // -.4 and p -.012, and the leftover .01 at -.6 adds -.006, so p is -.018. Drop returns
        // that distance as a positive .018.
        Assert.Equal(.018, Ballistics.Drop(10, .02, .05), 9);
        // At 1.01 s the duration is 50.5 steps, so this row also exercises the partial step with
        // real gravity.
        Assert.Equal(-Replay(0, 9.81, .02, 1.01), Ballistics.Drop(9.81, .02, 1.01), 9);
    }

    [Fact]
    public void SolveGivesTheLowArcAtFullSpeedOntoTheTarget()
    {
        // Offset (3, 2, 12), speed 40, gravity 5, step .02 and a lifetime of 20. Solve must
        // succeed and return the launch velocity.
        Assert.True(Ballistics.Solve(3, 2, 12, 40, 5, .02f, 20, out var vx, out var vy, out var vz));
        // z has no gravity in Replay, so flight time is forward distance over forward speed.
        // Keeping t within 0..1 s rules out the slow high arc.
        double t = 12 / (double)vz;
        Assert.InRange(t, 0, 1);
        // The solution has to use the full launch speed, not just any speed that happens to hit.
        Assert.Equal(40, Math.Sqrt(vx * vx + vy * vy + vz * vz), 2);
        // x is replayed with zero gravity and y with gravity 5. Both must land on the requested
        // offset at time t.
        Assert.Equal(3, Replay(vx, 0, .02, t), 3);
        Assert.Equal(2, Replay(vy, 5, .02, t), 3);
    }

    [Theory]
    [InlineData(0, 100, 40, .02f, 1)]
    [InlineData(0, 10, -40, .02f, 1)]
    [InlineData(0, 10, 40, 0, 1)]
    [InlineData(0, 10, 40, .02f, -1)]
    [InlineData(.005f, 0, 40, .02f, 1)]
    public void SolveRefusesOutOfReachBadInputOrNoOffset(float x, float z, float speed, float step, float life)
    {
        // Rows in order: 100 m is beyond 40 m/s times a 1 s lifetime, then a negative speed, a
        // zero step, a negative lifetime, and a near-zero offset.
        Assert.False(Ballistics.Solve(x, 0, z, speed, 5, step, life, out var vx, out var vy, out var vz));
        // A refused solve must also zero all three out velocities, so callers never read
        // leftovers.
        Assert.Equal((0f, 0f, 0f), (vx, vy, vz));
    }
}

public class ReticleRulesTests
{
    [Theory]
    [InlineData(1344, 594, 1920, 1080, .25f, .5f, .5f, .25f, .9f, .2f)]
    [InlineData(.25f, .75f, 1, 1, 0, 0, 1, 1, .25f, .75f)]
    public void MapsIntoTheCameraRect(float sx, float sy, float w, float h, float rx, float ry, float rw, float rh, float ex, float ey)
    {
        // Row one: 1344/1920 = .7 and 594/1080 = .55. Then (.7 - .25)/.5 = .9 and (.55 - .5)/.25 =
        // .2.
        Assert.True(ReticleProjection.TryViewport(sx, sy, w, h, rx, ry, rw, rh, out var x, out var y));
        // Rounding to 4 places absorbs float error in the division.
        Assert.Equal((ex, ey), (MathF.Round(x, 4), MathF.Round(y, 4)));
    }

    [Theory]
    [InlineData(-1920, 1080, 1, 1)]
    [InlineData(1920, -1, 1, 1)]
    [InlineData(1920, 1080, -1, 1)]
    [InlineData(1920, 1080, 1, -1)]
    [InlineData(1920, float.NaN, 1, 1)]
    [InlineData(float.Epsilon, 1080, 1, 1)]
    public void RefusesNonPositiveSizeOrNonFiniteResult(float w, float h, float rw, float rh)
        => Assert.False(ReticleProjection.TryViewport(960, 540, w, h, 0, 0, rw, rh, out _, out _));
}

public class RopeStateRulesTests
{
    /// <summary>
    /// The state under test. Each test begins from a new RopeState because xUnit creates a fresh
    /// class instance per test.
    /// </summary>
    readonly RopeState s = new RopeState();
    /// <summary>
    /// Every input sample passes .25 as the hold threshold that separates a tap from a hold.
    /// </summary>
    void In(bool held, double now, bool climb = false) => s.Input(held, now, .25, climb);
    void Is(RopeMode mode) => Assert.Equal(mode, s.Mode);

    [Fact]
    public void StaleOrDuplicateCompletionsAreIgnored()
    {
        // BeginShot hands out a token. A completion is accepted only for the current in-flight
        // token, and only once.
        Assert.True(s.BeginShot(0, 0, out var first));
        // A second shot is refused while the first is still pending, even with a zero reload.
        Assert.False(s.BeginShot(1, 0, out _));
        Assert.False(s.Complete(first + 1, true, false));
        // A miss (false) is still a valid completion and ends the flight.
        Assert.True(s.Complete(first, false, false));
        Assert.False(s.Complete(first, true, false));
        Assert.True(s.BeginShot(1, 0, out var second));
        // After a new shot starts, the old token stays stale even though it once was current.
        Assert.False(s.Complete(first, true, false));
        Assert.False(s.Attached);
        // Only the live token's hit attaches, and a fresh attachment rests in Suspended.
        Assert.True(s.Complete(second, true, false));
        Is(Suspended);
    }

    [Fact]
    public void ReloadIsAtLeast50MsAndFlightBlocksOnItsOwn()
    {
        // A reload of .01 is raised to the .05 floor, so ReadyAt is 10.05.
        s.BeginShot(10, .01, out var token);
        // Shot(20) is far past ReadyAt yet still reads Flying, because a pending flight blocks
        // firing on its own.
        Assert.Equal((10.05, ShotMode.Flying), (s.ReadyAt, s.Shot(20)));
        s.Complete(token, false, false);
        // 10.04 is just short of ReadyAt and 10.05 reaches it, so readiness is inclusive.
        Assert.Equal((ShotMode.Reloading, ShotMode.Ready), (s.Shot(10.04), s.Shot(10.05)));
        Assert.False(s.BeginShot(10.04, 1, out _));
        Assert.True(s.BeginShot(10.05, 1, out _));
        // A 1 s reload counted from the 10.05 launch gives 11.05.
        Assert.Equal(11.05, s.ReadyAt, 9);
    }

    [Fact]
    public void DetachCancelsAShotInFlight()
    {
        s.BeginShot(0, 1, out var token);
        s.Detach();
        // Detach drops the pending shot, so its later completion cannot attach.
        Assert.False(s.Complete(token, true, false));
        Assert.Equal((false, Free), (s.Pending, s.Mode));
    }

    [Theory]
    [InlineData(.1, 1, Descending)]
    [InlineData(.3, 0, Suspended)]
    public void TapRequestsOneDescentHoldDescendsUntilRelease(double releaseAt, long requests, RopeMode after)
    {
        s.Attach(false);
        // A press first enters IdentifyingPress, since a tap and a hold look the same until the
        // .25 s threshold passes.
        In(true, 0);
        Assert.Equal((IdentifyingPress, false), (s.Mode, s.ContinuousDescent));
        In(true, .1);
        // For the hold row, a sample at .25 switches to continuous descent before the release.
        if (releaseAt > .25) { In(true, .25); Assert.Equal((Descending, true), (s.Mode, s.ContinuousDescent)); }
        In(false, releaseAt);
        // Tap row: released at .1 gives one descent request, and the mode stays Descending. Hold
        // row: released at .3 gives no request and returns to Suspended.
        Assert.Equal((requests, after, false), (s.DescentRequests, s.Mode, s.ContinuousDescent));
    }

    [Fact]
    public void ClimbStartsAtTheThresholdAndStopsOnRelease()
    {
        s.Attach(false);
        // The climb key held to .24 is still below the .25 threshold.
        In(false, 0, true); In(false, .24, true);
        Is(Suspended);
        In(false, .25, true);
        Is(Ascending);
        // Dropping the climb flag stops the ascent right away.
        In(false, .3);
        Is(Suspended);
    }

    [Fact]
    public void BothKeysCancelOutAndATapWhileClimbingIsNone()
    {
        s.Attach(false);
        // Holding both keys past the threshold cancels them out: no climb and no continuous
        // descent.
        In(true, 0, true); In(true, .25, true);
        Assert.Equal((Suspended, false), (s.Mode, s.ContinuousDescent));
        In(false, .3, true);
        // Both are released at .5, ending the combined press.
        In(true, .4, true); In(false, .5);
        // Climb is held from .6 to .9. The descend tap at .7 comes during that climb and is not
        // counted as a request, while the climb still reaches Ascending.
        In(false, .6, true); In(true, .7, true); In(false, .9, true);
        Assert.Equal((0L, Ascending), (s.DescentRequests, s.Mode));
    }

    [Fact]
    public void KeysHeldThroughAttachMustBeReleasedFirst()
    {
        // The second argument tells Attach that keys were already down, which sets NeedsRelease.
        s.Attach(true, true);
        // While NeedsRelease is set, even a full second of both keys stays Suspended.
        In(true, 0, true); In(true, .5, true); In(true, 1, true);
        Assert.Equal((Suspended, true), (s.Mode, s.NeedsRelease));
        // Releasing every key clears the block. After that, a .3 s hold of either key works
        // normally.
        In(false, 1.1);
        In(true, 1.2); In(true, 1.5);
        Is(Descending);
        In(false, 1.6, true); In(false, 1.9, true);
        Is(Ascending);
    }

    [Fact]
    public void SuspendMakesAPressInProgressNeedARelease()
    {
        // Suspend(true) on a Free rope does nothing, neither suspending nor demanding a release.
        s.Suspend(true);
        Assert.Equal((Free, false), (s.Mode, s.NeedsRelease));
        s.Attach(false);
        In(true, 0);
        s.Suspend();
        // Suspending mid-press turns the press into one that must be released, rather than letting
        // it finish.
        Assert.Equal((Suspended, true), (s.Mode, s.NeedsRelease));
        In(false, .1);
        // That release only clears NeedsRelease. It does not count as a tap.
        Assert.Equal((0L, Suspended, false), (s.DescentRequests, s.Mode, s.NeedsRelease));
        s.Suspend(true);
        // With the rope attached, Suspend(true) sets NeedsRelease even when no key is down.
        Assert.True(s.NeedsRelease);
    }
}

public class RopeRulesTests
{
    [Fact]
    public void MigrationsMoveOnlyOldDefaults()
    {
        // Only the old value 3 with a zero second argument moves to 6. Other values, or a second
        // argument of 1, are kept.
        Assert.Equal((6f, 3f, 4f), (MigrateDescentSpeed(3, 0), MigrateDescentSpeed(3, 1), MigrateDescentSpeed(4, 0)));
        // Only 2.5 is moved, to 5.
        Assert.Equal((5f, 3f), (MigrateAssist(2.5f), MigrateAssist(3)));
        // Only 90 with a zero second argument becomes 0.
        Assert.Equal((0f, 90f, 45f), (MigrateAimRoll(90, 0), MigrateAimRoll(90, 1), MigrateAimRoll(45, 0)));
        // Only "Jump" with false becomes "Use". Other bindings, or true, stay as they are.
        Assert.Equal(("Use", "Jump", "Attack"), (MigrateBinding("Jump", false), MigrateBinding("Jump", true), MigrateBinding("Attack", false)));
    }

    [Theory]
    [InlineData(10, 12, 10, .2f, 14)]
    [InlineData(10, 0, 10, .2f, 12)]
    [InlineData(10, 19, 10, .2f, 20)]
    [InlineData(10, 0, -10, .2f, 10)]
    [InlineData(10, 0, 10, -.2f, 10)]
    public void StepTargetStacksOnTheLargerThenClamps(float current, float queued, float reference, float fraction, float expected)
        => Assert.Equal(expected, StepTarget(current, queued, reference, fraction, 20), 4);

    [Fact]
    public void PayoutClampsAndAimingExtendsTheRange()
    {
        // Payout adds rate times dt (6*.02 = .12) and stops at the 30 maximum.
        Assert.Equal((10.12f, 30f), (Payout(10, 30, 6, .02f), Payout(29.99f, 30, 6, .02f)));
        // An aimed shot gets 40*(1 + .25) = 50. Unaimed keeps 40.
        Assert.Equal((50f, 40f), (Range(40, .25f, true), Range(40, .25f, false)));
    }

    // ok: token, pending, player, support, line clear; range 50, rope maximum 30.
    [Theory]
    [InlineData("11111", 50, 30, true)]
    [InlineData("01111", 40, 29, false)]
    [InlineData("10111", 40, 29, false)]
    [InlineData("11011", 40, 29, false)]
    [InlineData("11101", 40, 29, false)]
    [InlineData("11110", 40, 29, false)]
    [InlineData("11111", 50.1f, 29, false)]
    [InlineData("11111", 40, 30.1f, false)]
    public void ValidImpactNeedsEveryPartAndBothRanges(string ok, float launch, float fromPlayer, bool valid)
        => Assert.Equal(valid, ValidImpact(1, ok[0] - '0', ok[1] > '0', ok[2] > '0', ok[3] > '0', ok[4] > '0', launch, fromPlayer, 50, 30));
}

public class RopePhysicsRulesTests
{
    [Theory]
    [InlineData(6, 5, 2)]
    [InlineData(0, 5, 5)]
    [InlineData(9, 5, 0)]
    [InlineData(0, -1, 0)]
    public void AssistCapsInwardSpeedAtEight(float inward, float amount, float expected) => Assert.Equal(expected, AssistSpeed(inward, amount), 4);

    [Theory]
    [InlineData(0, .4f)]
    [InlineData(9.9f, .1f)]
    [InlineData(11, 0)]
    public void ChaseNeverOvershoots(float current, float expected) => Assert.Equal(expected, ChaseSpeed(current, 10, 20, .02f), 4);

    [Theory]
    [InlineData(.3f, 9.81f, 0)]
    [InlineData(2.51f, 9.81f, 0)]
    [InlineData(1, 9.81f, 5.0504f)]
    [InlineData(2.5f, -9.81f, 7.4119f)]
    [InlineData(2, 20, 0)]
    public void LedgeLiftIsBounded(float rise, float gravity, float expected) => Assert.Equal(expected, LedgeLift(rise, gravity), 3);

    [Theory]
    [InlineData(6, 0, .02f, 100, 1)]
    [InlineData(6, 100, .02f, 100, 1.1f)]
    [InlineData(6, 0, .02f, 35, .7f)]
    [InlineData(4, 0, .02f, 100, 0)]
    [InlineData(6, 0, -.02f, 100, 0)]
    public void TensionCorrectsSpeedPastTheElasticLimit(float outward, float tangent2, float dt, float accel, float expected)
        => Assert.Equal(expected, Tension(9.9f, 10, outward, tangent2, dt, accel), 3);

    [Theory]
    [InlineData(10, 9.97f, 9.94f)]
    [InlineData(10, 9, 9.6f)]
    [InlineData(1.6f, 1, 1.5f)]
    public void ReelInIsLimitedWhileTautAndFloored(float length, float distance, float expected)
        => Assert.Equal(expected, ReelIn(length, distance, 2, 20, 50, 1.5f, .02f), 4);
}

public class RopeAssistRulesTests
{
    readonly RopeAssist a = new RopeAssist();
    /// <summary>
    /// An idle sample: nothing held, not ascending, not grounded, last argument true.
    /// </summary>
    AssistKind Idle(double now) => a.Sample(now, false, false, false, true);
    /// <summary>
    /// Flags a ground attachment and then takes an idle sample, which is where the assist is
    /// reported.
    /// </summary>
    AssistKind Ground(double now) { a.GroundAttachment(); return Idle(now); }
    AssistKind Hold(double now, bool ascending, bool ground) => a.Sample(now, true, ascending, ground, true);

    [Fact]
    public void GroundAttachmentIsConsumedOnceAndCoolsDown()
    {
        a.GroundAttachment();
        // With the last argument false, the pending ground attachment yields None. Idle(1) then
        // shows nothing is left over.
        Assert.Equal(None, a.Sample(0, false, false, false, false));
        Assert.Equal((None, GroundStart), (Idle(1), Ground(10)));
        // GroundStart has a .8 s cooldown: 10.79 is refused and 10.8 is allowed again.
        Assert.Equal((None, GroundStart), (Ground(10.79), Ground(10.8)));
    }

    [Fact]
    public void AnAscendingHoldGivesOneAssistOnlyAfterGround()
    {
        // A hold counts only if it is both ascending and grounded. The hold started at 0 is still
        // the same hold at 2, so it yields nothing.
        Assert.Equal((None, None, None), (Hold(0, false, true), Hold(1, true, false), Hold(2, true, true)));
        Idle(3);
        // After an idle sample ends that hold, a new grounded ascending hold gives one JumpClimb,
        // and continuing it gives no more.
        Assert.Equal((JumpClimb, None), (Hold(4, true, true), Hold(5, true, true)));
    }

    [Fact]
    public void LedgeOncePerHoldAndPerSecond()
    {
        Assert.True(a.TryLedge(0));
        // Same hold, so no second ledge assist even 5 s later.
        Assert.False(a.TryLedge(5));
        Idle(5);
        // An idle sample ended the hold, so a ledge assist is allowed again at 5.
        Assert.True(a.TryLedge(5));
        Idle(5.5);
        // A new hold at 5.5 is still within a second of the last ledge, so it is refused.
        Assert.False(a.TryLedge(5.5));
    }
}

public class RopePathRulesTests : Harness
{
    readonly RopePath path = new RopePath();
    /// <summary>
    /// The anchor and the start share y 1 and x 0, so the straight rope runs along z.
    /// </summary>
    readonly Vector3 anchor = Z(20), start = Z(0);
    Player self;
    Collider support;

    /// <summary>
    /// The box is width wide on x, 10 tall and 1 deep on z, centred at z.
    /// </summary>
    static Collider Box(float z, float width)
    {
        var go = new GameObject("box"); go.transform.position = Z(z);
        var box = go.AddComponent<BoxCollider>(); box.size = new Vector3(width, 10, 1); return box;
    }

    static Vector3 Z(float z) => new Vector3(0, 1, z);
    static void Near(Vector3 a, Vector3 b) => Assert.True(Vector3.Distance(a, b) < 1e-3f);

    /// <summary>
    /// Every update measures from the given point to the fixed anchor, using the stored support and
    /// player.
    /// </summary>
    float Update(Vector3 from, out Vector3 pivot) => path.Update(from, anchor, support, self, -1, out pivot);

    // The anchor on a wall face at z 20; a pillar 6 wide at z 9.5..10.5.
    Collider Build()
    {
        Engine.Reset();
        self = new GameObject("self").AddComponent<Player>();
        // Depth 1 centred at 20.5 puts the support's front face exactly at the anchor's z of 20.
        support = Box(20.5f, 10);
        return Box(10, 6);
    }

    [Fact]
    public void AnObstacleAddsABendAndTheLengthRunsThroughIt()
    {
        Build();
        // The length from z 0 to 20 is still 20, and the bend sits just in front of the pillar's
        // near face at 9.5.
        Assert.Equal(20f, Update(start, out var bend), 3);
        Near(Z(9.42f), bend);
        var from = new Vector3(2.5f, 1, 0);
        // At x 2.5 the player is still behind the pillar (half width 3), so the length is the sum
        // of the two legs through the bend.
        Assert.Equal(Vector3.Distance(from, bend) + Vector3.Distance(bend, anchor), Update(from, out var pivot), 3);
        Near(bend, pivot);
    }

    [Fact]
    public void ABendUnwrapsOnceTheAnchorIsInSight()
    {
        Build();
        Update(start, out _);
        var from = new Vector3(8, 1, 0);
        // From x 8 the line to the anchor crosses z 9.5 at x 8*(1 - 9.5/20) = 4.2, clear of the
        // pillar, so the bend is dropped.
        Assert.Equal(Vector3.Distance(from, anchor), Update(from, out var pivot), 3);
        Near(anchor, pivot);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BendsOnADisabledColliderAreDropped(bool inactive)
    {
        var pillar = Build();
        // A second pillar whose near face is at 14.5 sits behind the first.
        Box(15, 6);
        Update(start, out var nearest);
        Near(Z(9.42f), nearest);
        if (inactive) pillar.gameObject.SetActive(false); else pillar.enabled = false;
        Update(start, out var pivot);
        // Both switching off the collider and deactivating its GameObject drop that bend, and the
        // path falls back to the pillar at z 15.
        Near(Z(14.42f), pivot);
    }
}

public class SettingsRulesTests : Harness
{
    [Theory]
    [InlineData("Attack", "E", "E", true)]
    [InlineData("Attack", "E", "Attack", false)]
    [InlineData("Attack", "None", "Attack", true)]
    [InlineData("Attack", "None", "JoyAttack", true)]
    [InlineData("Fire", "None", "JoyAttack", false)]
    [InlineData("Fire", "None", "JoyFire", false)]
    public void HeldReadsKeyElseActionAndJoyOnlyByDefault(string action, string key, string held, bool expected)
    {
        var c = new BepInEx.Configuration.ConfigFile(ConfigFile, true);
        var k = c.Bind("C", "K", new KeyboardShortcut(Enum.Parse<KeyCode>(key)), "k");
        // Held keyboard keys and named game buttons are faked through two separate held sets.
        if (Enum.TryParse<KeyCode>(held, out var code)) UnityEngine.Input.Held.Add(code); else ZInput.Held.Add(held);
        // The last argument is the default action name that the joystick alias is tied to.
        Assert.Equal(expected, Settings.Held(c.Bind("C", "A", action, "a"), k, "Attack"));
    }
}
