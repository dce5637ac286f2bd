/*
 * BepInEx entry point that creates the settings and the GrappleSession, applies every Harmony
 * patch in the assembly, and drives the session from Unity's Update, LateUpdate and OnGUI. The
 * static Instance is how the patch classes reach Options and Session. If patching fails, it
 * unpatches itself and turns the Enabled option off. Five seconds after a successful start, it
 * audits which other owners share the patched methods.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CysaNo
{
    /// <summary>
    /// The high execution order places this component's Update and LateUpdate after scripts with
    /// lower orders in each frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    [BepInPlugin(Id, "CysaNo TEST", "0.1.8")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "CysaNo";
        internal static Plugin Instance;
        internal Settings Options;
        internal GrappleSession Session;
        Harmony harmony;

        void Awake()
        {
            // Instance must be assigned before PatchAll, because the patches dereference
            // Plugin.Instance as soon as the game calls them.
            Instance = this;
            Options = new Settings(Config);
            Session = new GrappleSession(this);
            harmony = new Harmony(Id);
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch (System.Exception e)
            {
                // Removes any patches applied before the failure, so the game never runs with only
                // part of them.
                harmony.UnpatchSelf();
                Options.Enabled.Value = false;
                Logger.LogError("Grappling disabled: installed game API could not be patched. " + e);
                return;
            }
            Logger.LogInfo("CysaNo TEST 0.1.8; game " + Version.GetVersionString(false) + "; Unity " + Application.unityVersion);
            // Invoke finds the method by its name string, so renaming AuditPatches would quietly
            // stop the audit.
            Invoke("AuditPatches", 5f);
        }

        void Update() { Session.Tick(); }

        void LateUpdate() { Session.UpdateAimPose(); Session.UpdateRopeVisual(); }

        void OnGUI() { Session.Draw(); }

        void OnDestroy()
        {
            // Null-conditional calls cover an unload after Awake failed or returned early.
            Session?.Cleanup("plugin unloaded");
            harmony?.UnpatchSelf();
        }

        internal void Trace(string message)
        {
            if (Options.Diagnostics.Value) Logger.LogInfo(string.Format("t={0:F3} {1}", Time.time, message));
        }

        internal void Warn(string message) { Logger.LogWarning(message); }

        /// <summary>Reports other owners of the patched methods and disables
        /// the controls when another grappling or momentum plugin is loaded.</summary>
        void AuditPatches()
        {
            foreach (var method in Harmony.GetAllPatchedMethods().ToArray())
            {
                var type = method.DeclaringType;
                // Only GrapplingPoint methods, Player.SetControls, Player.UpdateStats and
                // Character.UpdateMotion are audited.
                bool audited = type == typeof(GrapplingPoint)
                    || type == typeof(Player) && (method.Name == "SetControls" || method.Name == "UpdateStats")
                    || type == typeof(Character) && method.Name == "UpdateMotion";
                if (!audited) continue;
                var others = Harmony.GetPatchInfo(method).Owners.Where(owner => owner != Id).ToArray();
                if (others.Length != 0) Warn("Other Harmony patches on " + type.Name + "." + method.Name + ": " + string.Join(", ", others));
                else Trace("patch audit " + type.Name + "." + method.Name + ": no other owners");
            }
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                var name = plugin.Metadata.Name + " " + plugin.Metadata.GUID;
                if (plugin.Metadata.GUID == Id) continue;
                // The search checks name and GUID together, case-insensitively; for example, a
                // GUID containing "Momentum" matches and sets Conflict.
                if (name.IndexOf("grappl", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("momentum", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Warn("Conflicting grappling plugin detected; grappling controls disabled: " + name);
                    Session.Conflict = true;
                }
            }
        }
    }
}
