/*
 * Integration tests for firing the hook in a simulated scene: launch cost and reload, misses,
 * aimed range, stamina shortage, anchor placement, transfers and manual release. Fire aims and
 * then taps Attack, adding any other buttons given. Attach loads with diagnostics on, waits a
 * frame so fire counts as a fresh press, fires at pitch 15 and waits until the anchor point
 * exists. Assertions read the HUD text, counts of scene objects, player fields and the diagnostic
 * log.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ShotTests : Harness
{
    /// <summary>
    /// The static current anchor point. A destroyed point tests false.
    /// </summary>
    GrapplingPoint Anchor => GrapplingPoint.m_localGrappler;

    void Fire(float yaw, float pitch, params string[] also)
    {
        Look(yaw, pitch);
        Run(.04f, also.Append("Attack").ToArray());
    }

    void Attach()
    {
        Load("[General]", "Diagnostics = true");
        Run(.1f);
        Fire(0f, 15f);
        Run(1.2f);
        Assert.True(Anchor);
    }

    [Fact]
    public void FireLaunchesOnceCostsStaminaAndDurabilityAndReloadsFromLaunch()
    {
        Load();
        Run(.1f);
        Look(0f, 15f);
        Run(.04f, "Attack");
        // Right after launch: HUD reads In flight, there is one projectile, stamina is 95 and
        // durability is 99.
        Assert.Equal(("In flight", 1, 95f, 99f), (Hud, Count<Projectile>(), W.Player.m_stamina, W.Hook.m_durability));
        Assert.False(W.Player.IsWeaponLoaded());
        Run(.5f, "Attack");
        // After the hit, the projectile is gone and one point remains. Holding Attack costs no
        // further stamina.
        Assert.Equal(("Attached", 1, 95f), (Hud, Count<Projectile>() + Count<GrapplingPoint>(), W.Player.m_stamina));
        Assert.False(W.Player.IsWeaponLoaded());
        Run(.5f);
        Assert.True(W.Player.IsWeaponLoaded());
        // The reload completes on its own and never queues one on the game's side.
        Assert.Equal(0, W.Player.m_reloadsQueued);
    }

    [Fact]
    public void AMissReadsReloadingUntilTheReloadEnds()
    {
        Load();
        Run(.1f);
        Fire(90f, 30f);
        Run(.8f);
        Assert.Equal("Reloading", Hud);
        Run(.3f);
        // Once reloading ends, nothing is drawn on screen.
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void AnAimedShotReachesFartherThanAnUnaimedOne()
    {
        Load();
        W.Player.TeleportTo(new Vector3(0f, 0f, -18f), Quaternion.identity, false);
        Run(.1f);
        Fire(0f, 10f);
        Run(1.5f);
        Assert.False(Anchor);
        // Block (aiming) is held beforehand, so the aimed shot gets the longer range.
        Run(.1f, "Block");
        Fire(0f, 10f, "Block");
        Run(1.5f, "Block");
        Assert.True(Anchor);
    }

    [Fact]
    public void WithoutStaminaThereIsNoShotAndTheBarFlashes()
    {
        Load();
        W.Player.m_stamina = 4f;
        Run(.1f);
        Fire(0f, 15f);
        // No projectile is launched, and the stamina bar flashes once instead.
        Assert.Equal((0, 1), (Count<Projectile>(), Hud_Flashes()));
    }

    int Hud_Flashes() => global::Hud.instance.m_staminaFlashes;

    [Fact]
    public void AnAnchorIsPlacedOffTheSurfaceAndCommitted()
    {
        Attach();
        // The anchor sits .025 in front of the surface at z 15.
        Assert.Equal(15f - .025f, Anchor.transform.position.z, 4);
        Assert.Contains($"attached token=2 length={Vector3.Distance(new Vector3(0f, .9f, 0f), Anchor.transform.position):F2} maximum=30.00", Log.ToString());
        // The game's own grappling drain, character rotation and child objects are all off.
        Assert.Equal((0f, false, 0), (W.Player.m_grapplingStaminaDrain, Anchor.m_rotateCharacter, Anchor.transform.childCount));
        Assert.False(W.Animator.GetBool("grappling"));
        Assert.Equal("Attached", Hud);
    }

    [Theory]
    [InlineData(-36.9f, -3f, 40f, "impact rejected")]               // the box with the GrapplingBlocker
    [InlineData(36.9f, -3f, 40f, "impact rejected")]                // the other character
    [InlineData(0f, 30f, 40f, "flight invalid / beyond range")]     // the cliff top, 31 m away
    [InlineData(90f, 30f, 20f, "flight expired")]                   // the sky at 20 m/s, short of 20 m
    public void AMissLeavesNoAnchorPointOrProjectile(float yaw, float pitch, float speed, string reason)
    {
        Load("[General]", "Diagnostics = true");
        // The projectile speed is lowered for the sky row, so the flight runs out of lifetime.
        W.Hook.m_shared.m_attack.m_projectileVel = speed;
        Run(.1f);
        Fire(yaw, pitch);
        Run(1.5f);
        Assert.Equal((false, 0, 0), (Session.State.Attached, Count<GrapplingPoint>(), Count<Projectile>()));
        Assert.Contains(reason + "; previous anchor preserved", Log.ToString());
    }

    [Fact]
    public void ATransferMovesTheRopeAndAMissedOneKeepsTheOldAnchor()
    {
        Attach();
        var first = Anchor;
        Fire(20f, 20f);
        // While attached, a second shot shows as a transfer.
        Assert.Equal("Attached · Transfer in flight", Hud);
        Run(.6f);
        Assert.True(Anchor && Anchor != first);
        // A successful transfer destroys the old point, leaving a single one.
        Assert.False(first);
        Assert.Equal(1, Count<GrapplingPoint>());
        var second = Anchor;
        // Waits out the reload before the shot that misses.
        Run(1f);
        Fire(180f, 30f);
        Run(1.5f);
        Assert.True(second && Anchor == second);
    }

    [Fact]
    public void ReleaseBreaksThePointCancelsTheFlightAndRestoresNativeValues()
    {
        Attach();
        Fire(20f, 20f);
        Run(.1f, "SecondaryAttack");
        // Release also cancels the transfer in flight and clears the pending shot.
        Assert.Equal((0, 0, false), (Count<GrapplingPoint>(), Count<Projectile>(), Session.State.Pending));
        Assert.Equal((5f, 0f), (W.Player.m_grapplingStaminaDrain, W.Player.m_grappling));
        Assert.Contains("released: manual detach", Log.ToString());
        Run(.1f);
        Run(.1f, "SecondaryAttack");
        // Pressing release again while not attached logs nothing more.
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("manual detach"));
    }
}
