/*
 * Tests of plugin start-up and shutdown: the settings file written on Load, the one-time migration
 * of old settings gated by revision keys, the clamping of values, the patch audit and the
 * detection of a conflicting plugin, and the removal of patches on unload. Settings are passed as
 * file lines to Load, then read back through Options or from ConfigFile.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PluginTests : Harness
{
    [Fact]
    public void LoadWritesEverySettingPatchesAndLogsTheVersion()
    {
        Load();
        var text = File.ReadAllText(ConfigFile);
        foreach (var key in new[] { "Enabled", "Diagnostics", "Language", "ReloadSeconds", "AimedRangeBonus", "WeaponRollDegrees", "ClimbSpeed", "DescentSpeed", "RopeOverride", "BindingRevision" })
            Assert.Contains("\n" + key + " = ", text);
        Assert.Contains("## HUD language: Auto uses the game language", text);
        Assert.Contains(typeof(Player).GetMethod("SetControls"), Harmony.GetAllPatchedMethods());
        Assert.Contains("[Info: CysaNo TEST] CysaNo TEST 0.1.8; game 0.0 (stand-in); Unity ", Log.ToString());
    }

    [Fact]
    public void OldSettingsAreMigratedOnceClampedAndSaved()
    {
        Load("[General]", "Language = Klingon", "[Aim]", "WeaponRollDegrees = 90", "CalibrationRevision = 0",
            "[Rope]", "GroundDepartureBoost = 2.5", "JumpClimbBoost = 2.5", "AssistRevision = 0", "DescentSpeed = 3", "DescentSpeedRevision = 0",
            "ClimbSpeed = 99", "DescentStepReference = Nowhere", "[Controls]", "RopeAction = Jump", "BindingRevision = 0");
        // Every revision is 0 here, so every migration runs: the roll of 90 becomes 0, the boosts
        // of 2.5 become 5, a descent speed of 3 becomes 6 and RopeAction Jump becomes Use.
        Assert.Equal((0f, 5f, 5f, 6f, "Use"), (Options.AimRoll.Value, Options.GroundAssist.Value, Options.JumpAssist.Value, Options.Descend.Value, Options.RopeAction.Value));
        // Out-of-range values fall back or are clamped: ClimbSpeed 99 gives 40, Language Klingon
        // gives Auto and StepReference Nowhere gives AttachmentDistance.
        Assert.Equal((40f, "Auto", "AttachmentDistance"), (Options.Climb.Value, Options.Language.Value, Options.StepReference.Value));
        var text = File.ReadAllText(ConfigFile);
        foreach (var saved in new[] { "CalibrationRevision = 1", "AssistRevision = 1", "DescentSpeedRevision = 1", "BindingRevision = 1", "WeaponRollDegrees = 0", "RopeAction = Use" })
            Assert.Contains(saved, text);
    }

    [Fact]
    public void MigrationsRunOnlyAtRevisionZeroAndKeepACustomRopeKey()
    {
        Load("[Aim]", "WeaponRollDegrees = 90", "CalibrationRevision = 1", "[Rope]", "DescentSpeed = 3", "DescentSpeedRevision = 1",
            "GroundDepartureBoost = 2.5", "AssistRevision = 1", "[Controls]", "RopeAction = Jump", "RopeOverride = LeftControl + E", "BindingRevision = 0");
        // With these revisions at 1 the old values stay; BindingRevision is 0, but a custom
        // RopeOverride keeps RopeAction at Jump.
        Assert.Equal((90f, 3f, 2.5f, "Jump"), (Options.AimRoll.Value, Options.Descend.Value, Options.GroundAssist.Value, Options.RopeAction.Value));
        Assert.Equal(KeyCode.E, Options.RopeKey.Value.MainKey);
    }

    [Fact]
    public void AChangedSettingIsReadOnTheNextLoad()
    {
        Load();
        Engine.Reset();
        // The text replacement relies on the first load having written ShotCost = 5.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("ShotCost = 5", "ShotCost = 12.5"));
        Load();
        Assert.Equal(12.5f, Options.ShotCost.Value);
    }

    [Fact]
    public void PatchAuditListsOwnersAndAConflictingPluginTurnsTheControlsOff()
    {
        // The other plugin is registered before Load, so it is present when the check runs.
        Chainloader.PluginInfos["other.hook"] = new PluginInfo { Metadata = new BepInPlugin("other.hook", "Better Grappling", "1.0") };
        Load("[General]", "Diagnostics = true");
        // The audit must not appear within 4.9 s but must appear by 5.1 s.
        Run(4.9f);
        Assert.DoesNotContain("patch audit", Log.ToString());
        Run(.2f);
        Assert.Contains("patch audit Player.SetControls: no other owners", Log.ToString());
        Assert.Contains("patch audit Character.UpdateMotion: no other owners", Log.ToString());
        Assert.Contains("Conflicting grappling plugin detected; grappling controls disabled: Better Grappling other.hook", Log.ToString());
        Run(.5f, "Attack");
        // With grappling controls off, the attack input reaches the player and no stamina is
        // spent.
        Assert.True(W.Player.m_attackInput);
        Assert.Equal(100f, W.Player.m_stamina);
        Assert.False(Session.Controls(W.Player));
    }

    [Fact]
    public void UnloadCleansUpAndRemovesThePatches()
    {
        Load("[General]", "Diagnostics = true");
        // Destroying the plugin's game object has to log the release and remove every patch under
        // the plugin's Id.
        Object.Destroy(Plugin.gameObject);
        Assert.Contains("released: plugin unloaded", Log.ToString());
        Assert.False(Harmony.HasAnyPatches(CysaNo.Plugin.Id));
    }
}
