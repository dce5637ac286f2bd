/*
 * Tests of the rope once attached: Attach fires at a chosen pitch and requires an attachment, and
 * Hang leaves the player at rest against the cliff face on a just-taut rope. They check rappel
 * taps and held descent, the climb with its stamina cost, suspension, swinging and damping, the
 * rope bending around the pillar, the departure, jump-climb and ledge assists, and stamina
 * regeneration. The rope length is read from the session's private field, so the tests depend on
 * that field's name and type.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RopeTests : Harness
{
    Vector3 Anchor => GrapplingPoint.m_localGrappler.transform.position;
    float Distance => Vector3.Distance(Anchor, W.Player.GetCenterPoint());
    float RopeLength => (float)typeof(CysaNo.GrappleSession).GetField("ropeLength", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Session);
    float Y => W.Player.transform.position.y;

    void Attach(float pitch, params string[] config)
    {
        // Diagnostics is always on so tests can match log lines; the caller's settings are added
        // after it.
        Load(new[] { "[General]", "Diagnostics = true" }.Concat(config).ToArray());
        Run(.1f);
        Look(0f, pitch);
        Run(.04f, "Attack");
        Run(.5f);
        Assert.True(Session.State.Attached);
    }

    /// <summary>Climbs the cliff face to the anchor, then hangs at rest against the face, the rope
    /// just taut.</summary>
    void Hang(params string[] config)
    {
        Attach(15f, config);
        Run(1.5f, "Jump");
        Run(.1f);
        // The offset (0, -sqrt(L² - 0.375²), -0.375) has length L, so the centre sits exactly one
        // rope length from the anchor, 0.375 m out from the face; for L = 10 the drop is about
        // 9.993.
        var center = Anchor + new Vector3(0f, -Mathf.Sqrt(RopeLength * RopeLength - .375f * .375f), -.375f);
        // The feet are set 0.9 m below the chosen centre point.
        W.Player.transform.position = center - Vector3.up * .9f;
        Body.linearVelocity = Vector3.zero;
        Run(.5f);
    }

    static void Near(float expected, float actual) => Assert.InRange(actual, expected - .05f, expected + .05f);

    [Fact]
    public void ARappelTapLowersTheHangingPlayerByAStepAndTapsStack()
    {
        Hang("[Rope]", "DescentSpeed = 0.25", "DescentStepFraction = 0.03");
        // Each step is 0.03 of the distance from the world origin to the anchor; for an anchor 16
        // m away, that is 0.48 m.
        float y = Y, step = .03f * Vector3.Distance(Vector3.zero, Anchor);
        Run(.1f, "Use");
        Run(4f);
        Near(y - step, Y);
        Run(.1f, "Use");
        Run(.1f);
        Run(.1f, "Use");
        Run(7f);
        // Two more taps, 0.1 s apart, each add a full step, for three steps in all.
        Near(y - 3 * step, Y);
        Assert.Equal("Attached", Hud);
    }

    [Fact]
    public void HeldUsePaysOutAtDescentSpeedUntilReleaseThenToTheGround()
    {
        Hang("[Rope]", "DescentSpeed = 1", "[Stamina]", "DescentPerSecond = 10", "RegenerateWhileSuspended = false");
        float y = Y, stamina = W.Player.m_stamina = 50f;
        Run(.75f, "Use");
        Assert.Equal("Descending", Hud);
        Assert.InRange(W.Player.m_stamina, stamina - 5.5f, stamina - 4f);
        Run(1f);
        Near(y - .5f, Y);
        Run(6f, "Use");
        // Held long enough, the payout lowers the player to the ground, within 0.05 m of y = 0,
        // and leaves the rope suspended.
        Assert.InRange(Y, 0f, .05f);
        Assert.Equal(CysaNo.RopeMode.Suspended, Session.State.Mode);
    }

    [Fact]
    public void HeldJumpClimbsAndSlidesUpTheFaceToTheStopDistanceUsingStamina()
    {
        Attach(15f, "[Rope]", "GroundDepartureBoost = 0");
        Run(.5f, "Jump");
        Assert.Equal("Ascending", Hud);
        Run(1f, "Jump");
        Assert.InRange(Distance, 0f, 1.6f);
        // The player stops 0.4 m short of the face at z = 15.
        Assert.Equal(14.6f, W.Player.transform.position.z, 2);
        Assert.Equal(CysaNo.RopeMode.Suspended, Session.State.Mode);
        Assert.InRange(W.Player.m_stamina, 80f, 94f);
    }

    [Fact]
    public void JumpAndUseHeldTogetherSuspend()
    {
        Attach(15f);
        float length = RopeLength;
        Run(.5f, "Jump", "Use");
        // Holding both inputs leaves the rope length unchanged.
        Assert.Equal((CysaNo.RopeMode.Suspended, length), (Session.State.Mode, RopeLength));
    }

    [Fact]
    public void RunningOutOfStaminaSuspendsTheClimbWithoutDetaching()
    {
        Attach(15f);
        W.Player.m_stamina = .05f;
        float length = RopeLength;
        Run(.5f, "Jump");
        Assert.Equal((CysaNo.RopeMode.Suspended, true, length), (Session.State.Mode, Session.State.Attached, RopeLength));
    }

    [Theory]
    [InlineData(0f, 8.7f, 9.5f)]
    [InlineData(1f, 5.5f, 8.5f)]
    public void HangingFromTheBeamThePlayerSwingsWithinTheRopeAndDampingSlowsIt(float damping, float least, float most)
    {
        Attach(50f, "[Rope]", "GroundDepartureBoost = 0", "SwingDamping = " + damping);
        Run(.6f, "Jump");
        Run(.1f);
        // Let go at rest, 60 degrees out from under the anchor.
        W.Player.transform.position = Anchor + RopeLength * new Vector3(0f, -.5f, -.866f) - Vector3.up * .9f;
        Body.linearVelocity = Vector3.zero;
        float far = 0f, longest = 0f;
        // 125 steps of 0.02 s cover 2.5 s of swing.
        for (int i = 0; i < 125; i++)
        {
            Run(.02f);
            far = Mathf.Max(far, W.Player.transform.position.z);
            longest = Mathf.Max(longest, Distance);
        }
        // Without damping the swing reaches z = 8.7 to 9.5; with damping at 1 it reaches only 5.5
        // to 8.5.
        Assert.InRange(far, least, most);
        // The rope may never stretch more than 0.1 m past its length.
        Assert.InRange(longest, 0f, RopeLength + .1f);
    }

    [Fact]
    public void ThePillarBendsTheRopeWhichCountsThroughTheBendUntilTheLineIsClear()
    {
        Attach(15f, "[Rope]", "GroundDepartureBoost = 0", "DescentStepReference = CurrentDistance");
        // A kinematic body is skipped by the physics step, so the player stays still while the
        // pillar moves.
        Body.isKinematic = true;
        W.Pillar.transform.position = new Vector3(0f, 2.5f, 7.5f);
        Run(.1f);
        var line = GrapplingPoint.m_localGrappler.GetComponent<LineRenderer>();
        // A bent rope has three points: the anchor, the bend and the weapon.
        Assert.Equal((3, Anchor, W.WeaponVisual.transform.position), (line.positionCount, line.GetPosition(0), line.GetPosition(2)));
        Assert.Equal(7f - .08f, line.GetPosition(1).z, 3);
        // The bend rides on the pillar: raised 2 m, it lengthens the path past the straight line.
        W.Pillar.transform.position = new Vector3(0f, 4.5f, 7.5f);
        // The line has not been updated since the pillar moved, so the expected bend is the old
        // point raised by 2 m.
        var bend = line.GetPosition(1) + Vector3.up * 2f;
        float path = Vector3.Distance(W.Player.GetCenterPoint(), bend) + Vector3.Distance(bend, Anchor);
        Assert.True(path > Distance + .4f);
        Run(.1f, "Use");
        Run(.02f);
        // With CurrentDistance as the reference, the logged value is the path through the bend, to
        // two decimals.
        Assert.Contains($"reference={path:F2}", Log.ToString());
        W.Pillar.transform.position = new Vector3(4f, 2.5f, 11.5f);
        Run(.1f);
        // Once the pillar is moved off the line, the rope goes back to two points.
        Assert.Equal(2, line.positionCount);
    }

    [Theory]
    [InlineData(5f, true)]
    [InlineData(0f, false)]
    public void TheFirstAnchorFromTheGroundGivesOneDepartureBoost(float boost, bool moves)
    {
        Attach(15f, "[Rope]", "GroundDepartureBoost = " + boost);
        // With a boost of 5, the player is carried past z = 0.5 within the half second after
        // attaching.
        Assert.Equal(moves, W.Player.transform.position.z > .5f);
    }

    [Theory]
    [InlineData(5f, 10f)]
    [InlineData(0f, 5f)]
    public void AClimbStartedJustAfterAGroundJumpGetsOneJumpClimbBoost(float boost, float least)
    {
        Attach(15f, "[Rope]", "GroundDepartureBoost = 0", "JumpClimbBoost = " + boost);
        // Past the assists' cooldown from the attachment.
        Run(1f);
        Run(.4f, "Jump");
        // The forward velocity must be 10 to 12 m/s with the boost of 5, or 5 to 7 m/s without it.
        Assert.InRange(Body.linearVelocity.z, least, least + 2f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NearTheTopAHeldClimbGivesOneLedgeJumpAndKeepsTheAnchor(bool assist)
    {
        Load("[General]", "Diagnostics = true", "[Rope]", "LedgeAssist = " + assist.ToString().ToLowerInvariant());
        // From the beam's top, the hook takes the face just under the cliff's edge.
        W.Player.TeleportTo(new Vector3(0f, 9f, 5f), Quaternion.identity, false);
        Run(.1f);
        Look(0f, -3f);
        Run(.04f, "Attack");
        Run(1f);
        // The anchor must land between y = 9.5 and 10.1, just under the edge.
        Assert.InRange(Anchor.y, 9.5f, 10.1f);
        Run(2f, "Jump");
        Assert.True(Session.State.Attached);
        // Exactly one log line ending in anchor retained is expected with the assist on, and none
        // with it off.
        Assert.Equal(assist ? 1 : 0, Log.ToString().Split('\n').Count(l => l.Contains("ledge clearance") && l.EndsWith("anchor retained")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StaminaComesBackWhileAttachedOnlyWhenRegenerationIsOn(bool regenerate)
    {
        Attach(15f, "[Stamina]", "RegenerateWhileSuspended = " + regenerate.ToString().ToLowerInvariant());
        W.Player.m_stamina = 50f;
        Run(3f);
        // After 3 s, stamina is above 50 only when regeneration is on.
        Assert.Equal(regenerate, W.Player.m_stamina > 50f);
    }
}
