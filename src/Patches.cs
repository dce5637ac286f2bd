/*
 * Harmony hooks on the game's Player, Character, Projectile, GrapplingPoint, animation and camera
 * methods, each forwarding to the GrappleSession reached through Plugin.Instance. A prefix that
 * returns false skips the game's own method, and one that returns true lets it run. Combat and
 * reload input is suppressed while the session controls the player. Projectile flight and impacts
 * are routed through the session, and teleport, death and player destruction each call Cleanup.
 * The impact and hit hooks pass session state from prefix to Finalizer through __state, so the
 * matching End call runs even when the game method throws.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaNo
{
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class ControlsPatch
    {
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // When the session does not control this player, the game's input arguments pass
            // through unchanged.
            if (!Plugin.Instance.Session.Controls(__instance)) return;
            // The ref flags below only change this call's inputs, so the blocking state already
            // stored on the character is cleared separately through reflection.
            AccessTools.Field(typeof(Character), "m_blocking").SetValue(__instance, false);
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }

    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class ReloadPatch
    {
        /// <summary>
        /// Returning false skips the game's reload queue while the session controls the player.
        /// </summary>
        static bool Prefix(Player __instance) { return !Plugin.Instance.Session.Controls(__instance); }
    }

    [HarmonyPatch(typeof(Player), "IsWeaponLoaded")]
    internal static class LoadedPatch
    {
        static bool Prefix(Player __instance, ref bool __result)
        {
            var session = Plugin.Instance.Session;
            if (!session.Controls(__instance)) return true;
            // Under session control the weapon counts as loaded only in ShotMode.Ready, so a shot
            // in flight or reloading reports unloaded.
            __result = session.State.Shot(Time.time) == ShotMode.Ready;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
    internal static class AimRotationPatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // The postfix only forces true and never turns the game's own true into false.
            if (Plugin.Instance.Session.IsPlayer(__instance) && Plugin.Instance.Session.Aiming) __result = true;
        }
    }

    [HarmonyPatch(typeof(GrapplingPoint), "Update")]
    internal static class PointUpdatePatch
    {
        static bool Prefix(GrapplingPoint __instance)
        {
            var session = Plugin.Instance.Session;
            // Points the session does not own keep the game's Update, while owned points are
            // updated only by the session.
            if (!session.Owns(__instance)) return true;
            session.UpdatePoint(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class MotionPatch
    {
        static void Postfix(Character __instance, float dt)
        {
            // Runs after the game's motion step, for the local player only, so the rope physics
            // tick uses the same dt as that step.
            if (__instance == Player.m_localPlayer) Plugin.Instance.Session.PhysicsTick(dt);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
    internal static class StatsPatch
    {
        static void Prefix(Player __instance)
        {
            var session = Plugin.Instance.Session;
            // Pins m_staminaRegenTimer to 1 before every stats update while attached, unless the
            // Regen option is on.
            if (session.IsPlayer(__instance) && session.State.Attached && !Plugin.Instance.Options.Regen.Value)
                AccessTools.Field(typeof(Player), "m_staminaRegenTimer").SetValue(__instance, 1f);
        }
    }

    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class ProjectileTickPatch
    {
        /// <summary>
        /// CheckFlight's result decides whether the game's FixedUpdate runs for this projectile.
        /// </summary>
        static bool Prefix(Projectile __instance) { return Plugin.Instance.Session.CheckFlight(__instance); }
    }

    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    internal static class ImpactPatch
    {
        static bool Prefix(Projectile __instance, GameObject go, Collider collider, out GrappleSession.Impact __state)
        {
            // The prior CurrentImpact is saved before BeginImpact, so EndImpact receives the value
            // from before this call.
            __state = Plugin.Instance.Session.CurrentImpact;
            return Plugin.Instance.Session.BeginImpact(__instance, go, collider);
        }

        static Exception Finalizer(Exception __exception, GrappleSession.Impact __state)
        {
            Plugin.Instance.Session.EndImpact(__state);
            // Returning __exception unchanged lets any SpawnOnHit error propagate after EndImpact
            // has run.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class HitPatch
    {
        static void Prefix(Projectile __instance, Vector3 hitPoint, Vector3 normal, out GrappleSession.Hit __state)
        {
            __state = Plugin.Instance.Session.BeginHit(__instance, hitPoint, normal);
        }

        static Exception Finalizer(Exception __exception, GrappleSession.Hit __state)
        {
            Plugin.Instance.Session.EndHit(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
    internal static class ActivatePatch
    {
        static bool Prefix(GrapplingPoint __instance, Character character) { return Plugin.Instance.Session.BeforeActivate(__instance, character); }

        static void Postfix(GrapplingPoint __instance, Character character) { Plugin.Instance.Session.AfterActivate(__instance, character); }

        /// <summary>
        /// Harmony rethrows whatever the Finalizer returns, so ActivationFailed can pass on,
        /// replace or, by returning null, suppress the error.
        /// </summary>
        static Exception Finalizer(GrapplingPoint __instance, Exception __exception) { return Plugin.Instance.Session.ActivationFailed(__instance, __exception); }
    }

    [HarmonyPatch(typeof(GrapplingPoint), "Break")]
    internal static class BreakPatch
    {
        /// <summary>
        /// One value both decides whether the game's Break runs and, through __state, whether the
        /// postfix reports the point as broken.
        /// </summary>
        static bool Prefix(GrapplingPoint __instance, out bool __state) { return __state = Plugin.Instance.Session.AllowNativeBreak(__instance); }

        static void Postfix(GrapplingPoint __instance, bool __state)
        {
            if (__state) Plugin.Instance.Session.PointBroken(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorIK")]
    internal static class AimIKPatch
    {
        /// <summary>
        /// Running after the game's IK callback lets the session's aim pose override it for that
        /// layer.
        /// </summary>
        static void Postfix(CharacterAnimEvent __instance, int layerIndex) { Plugin.Instance.Session.ApplyAimIK(__instance, layerIndex); }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class CameraShotPatch
    {
        static void Postfix() { Plugin.Instance.Session.AfterCamera(); }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class RopeUsePatch
    {
        static bool Prefix(Player __instance) { return !Plugin.Instance.Session.ConsumesUse(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnJump")]
    internal static class NativeJumpPatch
    {
        static void Postfix(Player __instance) { Plugin.Instance.Session.NativeJump(__instance); }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class TeleportPatch
    {
        static void Prefix(Player __instance)
        {
            // Cleanup runs in the prefix, before the game starts moving the player.
            if (Plugin.Instance.Session.IsPlayer(__instance)) Plugin.Instance.Session.Cleanup("teleport started");
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        static void Prefix(Player __instance)
        {
            if (Plugin.Instance.Session.IsPlayer(__instance)) Plugin.Instance.Session.Cleanup("death");
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class PlayerDestroyPatch
    {
        static void Prefix(Player __instance)
        {
            if (Plugin.Instance.Session.IsPlayer(__instance)) Plugin.Instance.Session.Cleanup("player destroyed / disconnected");
        }
    }
}
