/*
 * Binds each grappling-control setting to a BepInEx config file and exposes the resulting entries
 * as readonly fields. The constructor binds entries by section, using Number for range-limited
 * floats and Key for optional shortcut overrides that default to no key. Hidden integer revision
 * entries gate one-time migrations: when a stored revision is below 1, the related value is
 * rewritten through RopeRules and the revision is set to 1, so that migration does not repeat for
 * the same config file. Held combines a shortcut override with a game-action lookup to report
 * whether a control is currently held.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CysaNo
{
    internal sealed class Settings
    {
        /// <summary>
        /// Every entry field is assigned exactly once in the constructor; readers use the entry's
        /// Value, which reflects later edits made through the config system.
        /// </summary>
        internal readonly ConfigEntry<bool> Enabled, Diagnostics, Regen, JumpHoldClimbs, LedgeAssist;
        internal readonly ConfigEntry<float> Reload, Bonus, Threshold, Climb, Descend, Stop, ShotCost, ClimbCost, DescendCost, Acceleration, PullAcceleration, Damping, StepFraction, AimRoll, GroundAssist, JumpAssist;
        internal readonly ConfigEntry<string> FireAction, AimAction, RopeAction, ReleaseAction, Language, StepReference;
        internal readonly ConfigEntry<KeyboardShortcut> FireKey, AimKey, RopeKey, ReleaseKey;

        /// <summary>
        /// Binding order matters here: each migration block reads and rewrites entries bound above
        /// it, so AimRoll, GroundAssist, JumpAssist, Descend and RopeKey must be bound before their
        /// revision checks.
        /// </summary>
        internal Settings(ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true, "Enable local grappling controls. Disabling releases the rope and cancels pending shots.");
            Diagnostics = c.Bind("General", "Diagnostics", false, "Log shot, reload, attachment and rope state timestamps; also list Harmony owners on relevant methods.");
            // The acceptable value list restricts Language to Auto, English or French.
            Language = c.Bind("General", "Language", "Auto", new ConfigDescription(
                "HUD language: Auto uses the game language; English is the fallback.",
                new AcceptableValueList<string>("Auto", "English", "French")));
            Reload = Number(c, "Shot", "ReloadSeconds", 1f, 0.05f, 1f, "Full reload measured from launch, in seconds. Flight blocks another shot independently.");
            Bonus = Number(c, "Shot", "AimedRangeBonus", 0.30f, 0f, 1f, "Additional fraction of native maximum rope range, frozen at launch (0.30 = +30%).");
            AimRoll = Number(c, "Aim", "WeaponRollDegrees", 0f, -180f, 180f, "Roll around the model barrel axis. Zero keeps the native crossbow limbs horizontal; custom offsets are optional.");
            // The revision defaults to 0, so a config file without this key, including a newly
            // created one, passes through the migration below once.
            var aimRevision = c.Bind("Aim", "CalibrationRevision", 0, "Internal revision for the corrected fixed-frame aiming calibration.");
            // The migrated roll is written back into the AimRoll entry before the revision is
            // raised, so a later run sees revision 1 and leaves any custom roll untouched.
            if (aimRevision.Value < 1) { AimRoll.Value = RopeRules.MigrateAimRoll(AimRoll.Value, aimRevision.Value); aimRevision.Value = 1; }
            GroundAssist = Number(c, "Rope", "GroundDepartureBoost", 5f, 0f, 8f, "One bounded departure boost toward an elevated first anchor from the ground, in m/s. Zero disables; never repeated on transfers.");
            JumpAssist = Number(c, "Rope", "JumpClimbBoost", 5f, 0f, 8f, "One bounded inward boost when a Space hold starts climbing shortly after a ground jump, in m/s. Requires release and has a cooldown; zero disables.");
            var assistRevision = c.Bind("Rope", "AssistRevision", 0, "Internal revision for stronger departure defaults.");
            // Both assist boosts go through the same MigrateAssist rule under one shared revision
            // key.
            if (assistRevision.Value < 1) { GroundAssist.Value = RopeRules.MigrateAssist(GroundAssist.Value); JumpAssist.Value = RopeRules.MigrateAssist(JumpAssist.Value); assistRevision.Value = 1; }
            PullAcceleration = Number(c, "Rope", "PullAcceleration", 50f, 15f, 100f, "Maximum inward acceleration during held ascent. Passive tension still uses Acceleration; no gravity cancellation.");
            LedgeAssist = c.Bind("Rope", "LedgeAssist", true, "During held ascent near a reachable ledge, give one collision-checked jump impulse to clear its top. Requires headroom, stamina and Space release before another attempt.");
            Threshold = Number(c, "Rope", "HoldThresholdSeconds", 0.25f, 0.1f, 1f, "Short E requests a rappel step; hold E to pay out rope, hold Jump to reel in. Release stops the winch, not gravity. Seconds.");
            StepFraction = Number(c, "Rope", "DescentStepFraction", 0.20f, 0.01f, 1f, "Additional rope length for each short rope-control press (default E), as a fraction of DescentStepReference (0.20 = 20%).");
            StepReference = c.Bind("Rope", "DescentStepReference", "AttachmentDistance",
                new ConfigDescription("Distance used for rappel steps: distance at attachment (fixed per anchor), maximum rope length, or current player-anchor distance at each press.",
                new AcceptableValueList<string>("AttachmentDistance", "MaximumRopeLength", "CurrentDistance")));
            Climb = Number(c, "Rope", "ClimbSpeed", 20f, 1f, 40f, "Maximum ascent speed in m/s; native primary hook speed is 20. Acceleration and collisions remain active.");
            // The upper bound equals the default, so the payout speed can be lowered to 0.25 m/s
            // but never set above RopeRules.DefaultDescentSpeed.
            Descend = Number(c, "Rope", "DescentSpeed", RopeRules.DefaultDescentSpeed, 0.25f, RopeRules.DefaultDescentSpeed, "Rope payout speed in m/s for held E or a rappel step. Gravity produces the movement; release holds the current rope length.");
            var descentRevision = c.Bind("Rope", "DescentSpeedRevision", 0, "Internal revision for the faster default rope payout; custom speeds are preserved.");
            // The stored revision is passed along with the current speed, and the revision is
            // raised only after the migrated value has been assigned.
            if (descentRevision.Value < 1) { Descend.Value = RopeRules.MigrateDescentSpeed(Descend.Value, descentRevision.Value); descentRevision.Value = 1; }
            Stop = Number(c, "Rope", "StopDistance", 1.5f, 0.75f, 4f, "Minimum player-origin distance from the anchor in metres; body sweep may stop sooner.");
            Acceleration = Number(c, "Rope", "Acceleration", 35f, 15f, 100f, "Maximum inward rope-constraint acceleration in m/s squared. No height hold, teleporting or gravity cancellation.");
            Damping = Number(c, "Rope", "SwingDamping", 0f, 0f, 10f, "Optional tangential swing damping per second while the rope is taut and the winch idle. Zero preserves momentum. Legacy SuspensionDamping is unused.");
            ShotCost = Number(c, "Stamina", "ShotCost", 5f, 0f, 100f, "Stamina consumed once for each launched shot, including transfers.");
            ClimbCost = Number(c, "Stamina", "ClimbPerSecond", 5f, 0f, 50f, "Stamina per second while ascending; insufficient stamina suspends without detaching.");
            DescendCost = Number(c, "Stamina", "DescentPerSecond", 0f, 0f, 50f, "Optional stamina per second of descent; zero permits descent when exhausted.");
            Regen = c.Bind("Stamina", "RegenerateWhileSuspended", true, "Allow ordinary vanilla stamina regeneration while suspended. False pauses regeneration while attached. Stationary suspension has no stamina drain.");
            FireAction = c.Bind("Controls", "FireAction", "Attack", "Game action for firing, including a new anchor shot while attached. Never detaches on its own. Default left mouse; JoyAttack also accepted with this default.");
            AimAction = c.Bind("Controls", "AimAction", "Block", "Game action for held aim; default right mouse. JoyBlock is also accepted with this default.");
            RopeAction = c.Bind("Controls", "RopeAction", "Use", "Game action for tap rappel step / held descent while attached; default E. Jump holds to ascend. Use interacts normally when not attached.");
            JumpHoldClimbs = c.Bind("Controls", "JumpHoldClimbs", true, "Also hold the native Jump action (default Space) to climb while attached after HoldThresholdSeconds. A short press keeps native jumping and never requests rappel.");
            ReleaseAction = c.Bind("Controls", "ReleaseAction", "SecondaryAttack", "Game action to release the anchor and cancel any shot in flight; default middle mouse. JoySecondaryAttack also accepted with this default.");
            FireKey = Key(c, "FireOverride");
            AimKey = Key(c, "AimOverride");
            RopeKey = Key(c, "RopeOverride");
            ReleaseKey = Key(c, "ReleaseOverride");
            var bindingRevision = c.Bind("Controls", "BindingRevision", 0,
                "Internal revision for migrating the previous default Jump rope binding once. Custom shortcuts are preserved.");
            if (bindingRevision.Value < 1)
            {
                // The second argument is true when a keyboard or mouse override is set for the
                // rope control, letting MigrateBinding see whether the game action is actually in
                // use.
                RopeAction.Value = RopeRules.MigrateBinding(RopeAction.Value, RopeKey.Value.MainKey != KeyCode.None);
                bindingRevision.Value = 1;
            }
        }

        /// <summary>
        /// A KeyCode.None main key means the override is unset, which makes Held fall back to the
        /// named game action.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Key(ConfigFile c, string name) => c.Bind("Controls", name,
            new KeyboardShortcut(KeyCode.None),
            "Optional keyboard/mouse shortcut replacing the corresponding game action. None follows the remappable game action.");

        /// <summary>
        /// The AcceptableValueRange makes BepInEx clamp values into min through max; for example,
        /// ReloadSeconds set to 2 in the file is read back as 1, and 0.01 becomes 0.05.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile c, string section, string key, float value, float min, float max, string help)
            => c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Returns whether the control is held this frame; defaultName is the action's factory
        /// default, used to decide whether the joystick variant also counts.
        /// </summary>
        internal static bool Held(ConfigEntry<string> action, ConfigEntry<KeyboardShortcut> key, string defaultName)
        {
            // An explicit Unity key/mouse-button override replaces the game binding.
            if (key.Value.MainKey != KeyCode.None)
                return key.Value.IsPressed();
            // The joystick fallback applies only while the configured action still equals the
            // default: with FireAction "Attack" and defaultName "Attack", both Attack and
            // JoyAttack count, but after remapping FireAction to another action only that action's
            // button is checked.
            return ZInput.GetButton(action.Value) ||
                (action.Value == defaultName && ZInput.GetButton("Joy" + defaultName));
        }
    }
}
