/*
 * Integration tests that load a config, advance the simulated game with Run (seconds, plus any
 * buttons held) and then check the player, the rope session, the HUD line and the log. Attach is
 * the shared setup. It turns on diagnostics, turns the ground departure boost off, waits, aims,
 * taps fire and waits for the hit. The tests cover passing or swallowing game inputs, cleanup when
 * the rope is lost, suspending on menus, the status-line language, and diagnostic logging.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SessionTests : Harness
{
    void Attach(params string[] config)
    {
        // Extra config lines go after the defaults, so a test can add its own sections or override
        // a setting.
        Load(new[] { "[General]", "Diagnostics = true", "[Rope]", "GroundDepartureBoost = 0" }.Concat(config).ToArray());
        // Firing needs a frame with fire released first, because a button already held when the
        // hook is equipped is ignored.
        Run(.1f);
        Look(0f, 15f);
        Run(.04f, "Attack");
        Run(.5f);
        Assert.True(Session.State.Attached);
    }

    /// <summary>
    /// True if any of attack, secondary attack or block reached the game's player.
    /// </summary>
    bool Inputs() => W.Player.m_attackInput || W.Player.m_secondaryAttackInput || W.Player.IsBlocking();

    [Fact]
    public void TheGameInputsAreTakenOnlyWithTheHookInHandAndEnabled()
    {
        Load();
        Run(.2f, "Attack", "SecondaryAttack", "Block");
        // With the hook in the left hand and the mod enabled, all three inputs are swallowed.
        Assert.False(Inputs());
        W.Player.m_leftItem = null;
        Run(.1f, "Attack", "SecondaryAttack", "Block");
        Assert.True(Inputs());
        W.Player.m_leftItem = W.Hook;
        Options.Enabled.Value = false;
        Run(.1f, "Attack", "SecondaryAttack", "Block");
        Assert.True(Inputs());
        // The final pass-through run queued exactly one reload on the game's side.
        Assert.Equal(1, W.Player.m_reloadsQueued);
    }

    [Fact]
    public void AButtonHeldWhenTheHookIsEquippedDoesNothingUntilReleased()
    {
        Load();
        Run(.5f, "Attack");
        // Half a second of Attack held from load launches nothing.
        Assert.Equal(0, Count<Projectile>());
        Run(.1f);
        Run(.04f, "Attack");
        Assert.Equal(1, Count<Projectile>());
    }

    [Fact]
    public void TheRopeKeyTakesUseOnlyWhileAttachedAndANativeJumpNeedsItReleased()
    {
        Load();
        Run(.1f);
        Run(.1f, "Use");
        Assert.True(W.Player.m_interactions > 0);
        Engine.Reset();
        Attach();
        int interactions = W.Player.m_interactions;
        // While attached, Use is taken by the rope and no longer reaches the game's interactions.
        Run(.1f, "Use");
        // Pressing Jump while Use is held leaves the mode Suspended.
        Run(.04f, "Use", "Jump");
        Run(.5f, "Use");
        Assert.Equal((interactions, CysaNo.RopeMode.Suspended), (W.Player.m_interactions, Session.State.Mode));
        Run(.1f);
        Run(.1f, "Use");
        // Only after Use is released does a new press start IdentifyingPress.
        Assert.Equal(CysaNo.RopeMode.IdentifyingPress, Session.State.Mode);
    }

    [Theory]
    [InlineData("FireOverride = F", "Attack", false)]
    [InlineData("FireOverride = F", "F", true)]
    [InlineData("FireOverride = None", "JoyAttack", true)]
    [InlineData("FireAction = Use", "JoyAttack", false)]
    public void AnOverrideKeyReplacesTheActionAndJoyCountsUnderTheDefaultName(string setting, string button, bool fires)
    {
        Load("[Controls]", setting);
        Run(.1f);
        // The single .04 s press, after an idle frame, either fires or does nothing.
        Run(.04f, button);
        Assert.Equal(fires ? 1 : 0, Count<Projectile>());
    }

    [Theory]
    [InlineData("teleport", "teleport started")]
    [InlineData("die", "death")]
    [InlineData("destroy", "player destroyed / disconnected")]
    [InlineData("unequip", "physics lifecycle invalid")]
    [InlineData("switch", "physics lifecycle invalid")]
    [InlineData("disable", "physics lifecycle invalid")]
    [InlineData("jump", "position discontinuity")]
    [InlineData("support", "physics lifecycle invalid")]
    public void CleanUpReleasesTheRopeDropsTheFlightAndRestoresTheGame(string action, string reason)
    {
        Attach();
        // A second shot is left in flight, so the cleanup must also remove that projectile.
        Look(20f, 20f);
        Run(.04f, "Attack");
        var player = W.Player;
        // Only log text written after this point is searched, so earlier lines cannot match.
        int before = Log.ToString().Length;
        switch (action)
        {
            case "teleport": player.TeleportTo(Vector3.zero, Quaternion.identity, false); break;
            case "die": player.OnDeath(); break;
            case "destroy": Object.Destroy(player.gameObject); break;
            case "unequip": player.m_leftItem = null; break;
            // Equips a fresh item built from the hook's prefab and shared data, which counts as a
            // different item from the one holding the rope.
            case "switch": player.GetInventory().m_inventory.Add(player.m_leftItem = new ItemDrop.ItemData { m_dropPrefab = W.Hook.m_dropPrefab, m_shared = W.Hook.m_shared }); break;
            case "disable": Options.Enabled.Value = false; break;
            // A 16 m jump in position is treated as a discontinuity, not as movement.
            case "jump": player.transform.position += Vector3.up * 16f; break;
            case "support": W.Cliff.GetComponent<BoxCollider>().enabled = false; break;
        }
        Run(.1f);
        Assert.Equal((false, 0, 0), (Session.State.Attached, Count<GrapplingPoint>(), Count<Projectile>()));
        // The first "released: " line after the mark must end with the expected reason.
        Assert.EndsWith("released: " + reason, Log.ToString().Substring(before).Split('\n').First(l => l.Contains("released: ")).TrimEnd());
        // A destroyed player tests false, so the restored stamina drain of 5 is only checked when
        // the player survives.
        if (player) Assert.Equal(5f, player.m_grapplingStaminaDrain);
    }

    [Fact]
    public void AnOpenMenuSuspendsTheRopeAndDisarmsUntilEverythingIsReleased()
    {
        Attach();
        Run(.5f, "Jump");
        Assert.Equal(CysaNo.RopeMode.Ascending, Session.State.Mode);
        W.Controller.m_menuOpen = true;
        // An open menu suspends the climb and empties the HUD line.
        Run(.1f, "Jump");
        Assert.Equal((CysaNo.RopeMode.Suspended, ""), (Session.State.Mode, Hud));
        W.Controller.m_menuOpen = false;
        Run(.5f, "Jump");
        // Closing the menu with Jump still held does not resume the climb.
        Assert.Equal((CysaNo.RopeMode.Suspended, ""), (Session.State.Mode, Hud));
        Run(.1f);
        Run(.5f, "Jump");
        // A release followed by a new hold is needed before climbing works again.
        Assert.Equal(CysaNo.RopeMode.Ascending, Session.State.Mode);
    }

    [Theory]
    [InlineData("French", "English", "Accroché")]
    [InlineData("Auto", "French", "Accroché")]
    [InlineData("Auto", "German", "Attached")]
    public void TheStatusLineSpeaksTheChosenOrTheGamesLanguage(string setting, string game, string text)
    {
        Localization.instance.m_language = game;
        Attach("[General]", "Language = " + setting);
        // The game language is set back before reading, yet the French row still shows French, so
        // the text follows the language in effect at setup.
        Localization.instance.m_language = "English";
        Assert.Equal(text, Hud);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DiagnosticsLogTimestampedShotReloadAttachmentAndRopeLinesOnlyWhenOn(bool on)
    {
        Attach("[General]", "Diagnostics = " + on.ToString().ToLowerInvariant());
        Run(1f);
        var lines = Log.ToString().Split('\n');
        foreach (var what in new[] { "shot token=", "reload ready", "attached token=", "rope state Suspended" })
            Assert.Equal(on, lines.Any(l => l.StartsWith("[Info: CysaNo TEST] t=") && l.Contains(what)));
    }
}
