/*
 * Tests of grapple aiming, each built on Harness: Load starts a session from optional settings
 * lines, the player is placed and the view turned with Look, and Run advances time, with input
 * names passed to some calls. They check the distance read-out that GUI.Label records in
 * GUI.Drawn, the arc GrappleAim.Plan solves when nothing is hit, the order of fallbacks for the
 * reticle ray, the player turning with the camera, and the weapon pose and roll while Block is
 * held.
 */
using System.Linq;
using CysaNo;
using UnityEngine;
using Xunit;

public class AimTests : Harness
{
    /// <summary>
    /// The tests read GUI.Drawn right after this, so the last Run they see is the one with Block
    /// passed.
    /// </summary>
    void Aim(float x, float z, float yaw, float pitch)
    {
        W.Player.TeleportTo(new Vector3(x, 0f, z), Quaternion.identity, false);
        Look(yaw, pitch);
        Run(.1f);
        Run(.2f, "Block");
    }

    [Fact]
    public void AimReadOutIsTheDistanceToTheAimedPointOnTheCliff()
    {
        Load();
        // The camera sits 3 m behind the eye (1.6 m): at pitch 15 the ray meets the face (z 15) at
        // y 5.7 from the origin, 16.0 m from the feet, and at y 4.3 from z 5, 10.9 m away.
        Aim(0f, 0f, 0f, 15f);
        // Single() also requires that this label is the only one recorded.
        Assert.Equal(("16.0 m", Color.green), GUI.Drawn.Single());
        Aim(0f, 5f, 0f, 15f);
        Assert.Equal("10.9 m", Hud);
    }

    [Theory]
    [InlineData(0f, 0f, 90f, 30f)]      // the sky
    [InlineData(0f, 0f, -36.9f, -3f)]   // the box with the GrapplingBlocker
    [InlineData(0f, 0f, 36.9f, -3f)]    // the other character
    [InlineData(0f, -26f, 0f, 10f)]     // the cliff, 41 m away: beyond 30 m times 1.3
    public void NothingIsDrawnForAnAimThatCannotAttach(float x, float z, float yaw, float pitch)
    {
        Load();
        Aim(x, z, yaw, pitch);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void WithNoHitPlanStillSolvesAnArcTowardThreeQuartersOfTheRange()
    {
        Load();
        Look(90f, 30f);
        Run(.1f);
        var projectile = W.Hook.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();
        var origin = W.Player.transform.position + Vector3.up * 1.4f;
        // Plan returns false when nothing is hit, but it still writes the velocity that the loop
        // below follows.
        Assert.False(GrappleAim.Plan(W.Player, origin, projectile, 40f, 1f, 30f, 30f, -1, out var velocity, out _));
        var ray = GrappleAim.ReticleRay(W.Player);
        // The target lies on the reticle ray, 22.5 m (three quarters of 30) beyond the point where
        // the origin projects onto the ray.
        var target = ray.GetPoint(Vector3.Dot(origin - ray.origin, ray.direction) + 22.5f);
        Vector3 position = origin, v = velocity, nearest = origin;
        // The loop steps 50 times at 0.02 s, so it covers 1 s and pulls velocity down by 5 per
        // second squared; nearest is updated in the increment, so the position after the last step
        // is also compared.
        for (int i = 0; i < 50; i++, nearest = Vector3.Distance(position, target) < Vector3.Distance(nearest, target) ? position : nearest)
        {
            v += Vector3.down * (5f * .02f);
            position += v * .02f;
        }
        Assert.InRange(Vector3.Distance(nearest, target), 0f, .5f);
        // A target 22.4 to 22.6 m from the origin means the origin lies within about 2.1 m of the
        // ray, since the square root of 22.6² minus 22.5² is about 2.1.
        Assert.InRange(Vector3.Distance(origin, target), 22.4f, 22.6f);
    }

    [Fact]
    public void CrosshairRayFollowsTheCrosshairThenTheViewportCentreThenTheEye()
    {
        Load();
        Run(.1f);
        var camera = Utils.GetMainCamera();
        W.Crosshair.transform.position = new Vector3(1440f, 270f, 0f);
        // The crosshair's pixel position is turned into a viewport point.
        Assert.Equal(new Vector3(.75f, .25f, 0f), GrappleAim.ReticleViewport(camera));
        var through = GrappleAim.ReticleRay(W.Player);
        Assert.Equal(camera.ViewportPointToRay(new Vector3(.75f, .25f, 0f)).direction, through.direction);
        // The older, screen-point version of the ray agrees.
        Assert.Equal(through.direction, ScreenGrappleAim.ReticleRay(W.Player).direction);
        // With the crosshair hidden, the viewport centre is used.
        W.Crosshair.gameObject.SetActive(false);
        Assert.Equal(new Vector3(.5f, .5f, 0f), GrappleAim.ReticleViewport(camera));
        // With no camera left, the ray starts at the eye and points along world forward.
        Object.Destroy(camera.gameObject);
        var eye = GrappleAim.ReticleRay(W.Player);
        Assert.Equal((W.Player.GetEyePoint(), Vector3.forward), (eye.origin, eye.direction));
    }

    [Fact]
    public void WhileAimingThePlayerTurnsWithTheCamera()
    {
        Load();
        Run(.1f);
        Assert.False(W.Player.AlwaysRotateCamera());
        Run(.1f, "Block");
        Assert.True(W.Player.AlwaysRotateCamera());
        Run(.1f);
        Assert.False(W.Player.AlwaysRotateCamera());
    }

    [Fact]
    public void AimPosePointsTheBarrelAlongTheRayAndIsUndoneWhenAimEnds()
    {
        Load();
        Look(20f, 10f);
        Run(.1f);
        // The rotation is saved before aiming so the test can check that the pose is undone
        // exactly.
        var saved = W.WeaponVisual.transform.localRotation;
        Run(.3f, "Block");
        Assert.True(W.Animator.GetBool("blocking"));
        var barrel = W.WeaponVisual.transform.Find("Loaded");
        // A dot product within 1e-4 of 1 between two unit directions means the barrel is parallel
        // to the ray.
        Assert.InRange(Vector3.Dot(barrel.rotation * Vector3.forward, GrappleAim.ReticleRay(W.Player).direction), .9999f, 1.0001f);
        Assert.Equal((1f, 1f), W.Animator.IKWeights[AvatarIKGoal.LeftHand]);
        Assert.Equal((1f, 1f), W.Animator.IKWeights[AvatarIKGoal.RightHand]);
        Assert.Equal(1f, W.Animator.LookAtWeight);
        Run(.1f);
        Assert.Equal(saved, W.WeaponVisual.transform.localRotation);
        Assert.False(W.Animator.GetBool("blocking"));
        Assert.Equal((0f, 0f), W.Animator.IKWeights[AvatarIKGoal.LeftHand]);
    }

    [Fact]
    public void WeaponRollTurnsTheVisualAboutTheBarrel()
    {
        // A calibration revision of 1 keeps the 45-degree roll; PluginTests shows that revision 0
        // resets the roll to 0.
        Load("[Aim]", "WeaponRollDegrees = 45", "CalibrationRevision = 1");
        Run(.1f);
        Run(.3f, "Block");
        var barrel = W.WeaponVisual.transform.Find("Loaded");
        Assert.InRange(Vector3.Dot(barrel.rotation * Vector3.up, Quaternion.AngleAxis(45f, Vector3.forward) * Vector3.up), .9999f, 1.0001f);
    }
}
