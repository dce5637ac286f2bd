/*
 * Runs the local player's grappling hook as a rope you can climb, lower and swing on. Each frame,
 * Tick reads input and advances the shared RopeState, and AfterCamera launches a queued shot.
 * Callbacks around the projectile's flight, hit and GrapplingPoint activation decide whether the
 * spawned anchor is adopted or discarded. Once attached, PhysicsTick pins the anchor to its
 * support collider, measures the rope through RopePath, and changes the player's Rigidbody
 * velocity for climbing, paying out, assists and tension. Release and Cleanup tear the session
 * down. The aim-pose and IK code points the weapon and arms at the reticle, and Draw shows a
 * status label.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace CysaNo
{
    internal sealed class GrappleSession {
        /// <summary>
        /// Describes one collision of the tracked projectile. Token ties it to the shot generation.
        /// Accepted is set by BeforeActivate and Activated by AfterActivate. PreviousLocal and
        /// Candidate let RollbackActivation restore the global grappler and destroy an anchor that
        /// was never committed.
        /// </summary>
        internal sealed class Impact {
            internal Collider Support;
            internal long Token; internal bool Accepted, Activated;
            internal Vector3 Position, Normal;
            internal GrapplingPoint PreviousLocal, Candidate;
        }
        /// <summary>
        /// Holds the contact point and normal taken in BeginHit, so BeginImpact can use the exact
        /// surface contact rather than the projectile's transform.
        /// </summary>
        internal sealed class Hit { internal Projectile Projectile; internal Vector3 Position, Normal; }
        internal readonly RopeState State = new RopeState();
        /// <summary>
        /// CurrentImpact and currentHit behave as a stack: each Begin call returns the previous
        /// record and the matching End call restores it. deferredDestroy keeps a missed projectile
        /// alive until EndHit unwinds to no active hit.
        /// </summary>
        internal Impact CurrentImpact; private Hit currentHit; private Projectile deferredDestroy;
        /// <summary>
        /// Harmony AccessTools resolves these private fields once, and they are then read or
        /// written by reflection.
        /// </summary>
        private static readonly FieldInfo pointCharacter = AccessTools.Field(typeof(GrapplingPoint), "m_character");
        private static readonly FieldInfo pointEffect = AccessTools.Field(typeof(GrapplingPoint), "m_se");
        private static readonly FieldInfo pointSound = AccessTools.Field(typeof(GrapplingPoint), "m_instanceSound");
        private static readonly FieldInfo leftItemVisual = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        /// <summary>
        /// Conflict set to true disables the session wherever Controls or ValidPlayer is checked.
        /// </summary>
        private readonly Plugin plugin; private Settings C => plugin.Options; internal bool Conflict;
        private readonly RopeAssist departureAssist = new RopeAssist();
        private Player player; private ItemDrop.ItemData equipped; private GrapplingPoint point;
        private SE_Stats attachedEffect; private Collider support; private Vector3 supportOffset;
        /// <summary>
        /// shotRange and shotRopeMaximum freeze the aimed or unaimed limits computed at launch, so
        /// later flight and impact checks use them. anchorRange takes shotRopeMaximum on attach.
        /// nativeDrain keeps the player's grapple stamina drain so Release can restore it after
        /// attaching sets it to zero.
        /// </summary>
        private Projectile flight; private long flightToken; private float shotRange, shotRopeMaximum, anchorRange, ropeLength, nativeDrain;
        /// <summary>
        /// Starting at -100 keeps the 1.2 s departure window in PhysicsTick closed until the player
        /// actually touches ground or jumps.
        /// </summary>
        private float lastGroundedAt = -100f, lastJumpAt = -100f;
        /// <summary>
        /// The *Held flags store last frame's buttons for rising-edge detection. armed stays false
        /// until every bound input is released, so a press that is still held when the hook is
        /// equipped does nothing.
        /// </summary>
        private float shotDeadline; private bool fireQueued, fireHeld, releaseHeld, ropeHeld, aimHeld, armed;
        private readonly RopePath ropePath = new RopePath();
        /// <summary>
        /// attachmentDistance is the straight distance at the moment of attaching and can serve as
        /// the step reference. descentGoal is the rope length a stepped descent pays out to.
        /// </summary>
        private float attachmentDistance, descentGoal;
        /// <summary>
        /// Mirrors State.DescentRequests, so each increment of that counter produces exactly one
        /// step target.
        /// </summary>
        private long handledDescentRequest;
        /// <summary>
        /// savedAimBool keeps the animator's "blocking" value from before aiming took it over.
        /// aimWeight ramps between 0 and 1 and drives the IK weights.
        /// </summary>
        private bool ownsAimPose, savedAimBool; private Animator aimAnimator; private float aimWeight;
        private Animator ikAnimator; private Transform aimWeaponVisual; private Quaternion savedWeaponRotation;
        /// <summary>
        /// Relative rotations between the weapon, its barrel and both wrists, captured once per
        /// weapon visual by CalibrateAimVisual.
        /// </summary>
        private Quaternion weaponToBarrel, wristToWeapon, rightWristToWeapon; private bool aimCalibrated;
        /// <summary>
        /// cleaning blocks re-entrant Cleanup calls. reloadLogged starts true so no "reload ready"
        /// trace appears before the first shot.
        /// </summary>
        private bool cleaning, reloadLogged = true;
        private Vector3 shotOrigin, previousPlayerPosition;
        private RopeMode previousMode;
        private int mask;
        /// <summary>
        /// True only while aim is held after arming and the player still passes ValidPlayer.
        /// </summary>
        internal bool Aiming => aimHeld && armed && ValidPlayer();
        /// <summary>
        /// Builds a single layer mask that is shared by the aim planning, rope path, sweeps and
        /// ledge raycasts.
        /// </summary>
        internal GrappleSession(Plugin plugin) { this.plugin = plugin; mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" }); }
        internal bool IsPlayer(Player p) { return player && p == player && LocalAuthority(p); }
        /// <summary>
        /// Authority means the player is the local player and owns a valid network view.
        /// </summary>
        private static bool LocalAuthority(Player p) { var z = p.GetComponent<ZNetView>(); return p == Player.m_localPlayer && z && z.IsValid() && z.IsOwner(); }
        internal bool Controls(Player p) { return C.Enabled.Value && !Conflict && LocalAuthority(p) && Hook(p.GetCurrentWeapon()); }
        /// <summary>
        /// Recognises the hook by its drop prefab name and requires a projectile whose spawn-on-hit
        /// prefab has a GrapplingPoint. Any missing link makes the null-conditional chain return
        /// false.
        /// </summary>
        private static bool Hook(ItemDrop.ItemData item) { return item?.m_dropPrefab && item.m_dropPrefab.name == "GrapplingHook" && item.m_shared.m_attack.m_attackProjectile && item.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>()?.m_spawnOnHit?.GetComponent<GrapplingPoint>(); }
        internal bool Owns(GrapplingPoint p) { return point && p == point && player && LocalAuthority(player); }
        /// <summary>
        /// Without a point, the null view makes this false.
        /// </summary>
        private bool AnchorAuthority() { var z = point ? point.GetComponent<ZNetView>() : null; return z && z.IsValid() && z.IsOwner(); }
        /// <summary>
        /// Besides the life-state checks, the current weapon must be the same item instance
        /// captured on equip and must still be in the inventory, so swapping to an identical hook
        /// counts as invalid.
        /// </summary>
        private bool ValidPlayer() { return player && LocalAuthority(player) && !player.IsDead() && !player.IsTeleporting() && !player.InIntro() && !player.IsDebugFlying() && C.Enabled.Value && !Conflict && Hook(player.GetCurrentWeapon()) && player.GetCurrentWeapon() == equipped && player.GetInventory().ContainsItem(equipped); }
        /// <summary>
        /// Calls PlayerController's private TakeInput(false) and InInventoryEtc by reflection on
        /// every call. Input is refused with no HUD or controller, during the input delay, in
        /// inventory-like screens, or while the radial menu is open.
        /// </summary>
        private bool InputAllowed() { if (!player || !Hud.instance) return false; var c = player.GetComponent<PlayerController>(); if (!c || PlayerController.HasInputDelay)
                return false; var take = (bool)AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(c, new object[] { false }); var etc = (bool)AccessTools.Method(typeof(PlayerController), "InInventoryEtc").Invoke(c, null); return take && !etc && !Hud.InRadial(); }
        internal void Tick()
        {
            var p = Player.m_localPlayer; var w = p ? p.GetCurrentWeapon() : null;
            // Cleanup runs only when a session was held, so idle frames without the hook do
            // nothing.
            if (!p || !Controls(p) || p.IsDead() || p.IsTeleporting() || p.InIntro() || p.IsDebugFlying())
            { if (player != null) Cleanup("player unavailable / unequipped"); return; }
            // A different player or a different weapon item ends the old session, captures the
            // native stamina drain and disarms. This forces the all-released check again.
            if (player != p || equipped != w)
            {
                Cleanup("equipment changed"); player = p; equipped = w; nativeDrain = p.m_grapplingStaminaDrain;
                previousPlayerPosition = p.transform.position;
                armed = false; plugin.Trace("equipped vanilla GrapplingHook");
            }
            if (!ValidPlayer()) { Cleanup("invalid player state"); return; }
            // A move of more than 15 m between ticks while attached or in flight ends the session,
            // because the rope geometry would no longer match. Example: standing at (0,0,0), then
            // at (20,0,0) → distance 20 > 15 → cleanup.
            if (Vector3.Distance(previousPlayerPosition, player.transform.position) > 15f && (State.Attached || State.Pending))
            {
                Cleanup("position discontinuity"); return;
            }
            previousPlayerPosition = player.transform.position;
            if (State.Attached && (!point || !support || !support.enabled || !support.gameObject.activeInHierarchy)) { Cleanup("anchor support disappeared"); return; }
            // A pending shot whose projectile is gone or whose deadline has passed is closed as a
            // miss, so the state cannot stay pending forever.
            if (State.Pending && (!flight || Time.time >= shotDeadline))
                FinishMiss("flight expired");
            if (!reloadLogged && Time.time >= State.ReadyAt) { reloadLogged = true; plugin.Trace("reload ready (flight may still be pending)"); }
            // Each binding is read through Settings.Held using the configured action and key,
            // together with a named game button.
            bool fire = Settings.Held(C.FireAction, C.FireKey, "Attack"), release = Settings.Held(C.ReleaseAction, C.ReleaseKey, "SecondaryAttack");
            bool rope = Settings.Held(C.RopeAction, C.RopeKey, "Use"), jump = ClimbHeld();
            bool aim = Settings.Held(C.AimAction, C.AimKey, "Block");
            // While input is blocked, queued fire is dropped, an attached rope is suspended with
            // release, and the session disarms. The held flags still update, so a press made
            // inside a menu is not seen as a new edge afterwards.
            if (!InputAllowed()) { fireQueued = false; if (State.Attached) Suspend(true); armed = false; aimHeld = false; fireHeld = fire; releaseHeld = release; ropeHeld = rope; return; }
            // Arming happens only on a frame with nothing held, jump included. The held states are
            // recorded so that the first armed frame cannot see a stale rising edge.
            if (!armed) { armed = !fire && !release && !rope && !aim && !jump; fireHeld = fire; releaseHeld = release; ropeHeld = rope; aimHeld = false; return; }
            aimHeld = aim;
            // Only rising edges count: fire pressed now but not on the previous frame.
            var fireCommand = RopeRules.Command(fire && !fireHeld, release && !releaseHeld);
            // Release cancels any queued shot and detaches both an attached rope and a shot in
            // flight. Fire only queues, because the launch happens in AfterCamera.
            if (fireCommand == GrappleCommand.Release) { fireQueued = false; if (State.Attached || State.Pending) Release("manual detach"); }
            else if (fireCommand == GrappleCommand.Fire) fireQueued = true;
            // previous is taken before State.Input so the mode transitions below can be detected.
            ropeHeld = rope; var previous = State.Mode;
            State.Input(rope, Time.time, C.Threshold.Value, jump);
            // Entering press identification from any mode except Descending resets the step goal
            // to the present rope length, so the next step counts from where the rope is now.
            if (State.Mode == RopeMode.IdentifyingPress && previous != State.Mode && previous != RopeMode.Descending) descentGoal = ropeLength;
            if (State.ContinuousDescent) descentGoal = anchorRange;
            // Each new descent request computes one step target, and only while an anchor exists.
            if (State.DescentRequests != handledDescentRequest && point)
            {
                handledDescentRequest = State.DescentRequests;
                var current = CurrentDistance();
                // "MaximumRopeLength" uses anchorRange and "CurrentDistance" uses the measured
                // path length. Any other setting value falls back to attachmentDistance.
                var reference = C.StepReference.Value == "MaximumRopeLength" ? anchorRange : C.StepReference.Value == "CurrentDistance" ? current : attachmentDistance;
                descentGoal = RopeRules.StepTarget(ropeLength, descentGoal, reference, C.StepFraction.Value, anchorRange);
                plugin.Trace($"rappel step target={descentGoal:F2} reference={reference:F2} fraction={C.StepFraction.Value:F2}");
            }
            // Entering Suspended resets the goal so an unfinished step does not carry over.
            if (State.Mode == RopeMode.Suspended && previous != State.Mode) descentGoal = ropeLength;
            // Stored after the edge tests so the next frame compares against this frame's buttons.
            fireHeld = fire; releaseHeld = release;
            if (previousMode != State.Mode) { plugin.Trace("rope state " + State.Mode); previousMode = State.Mode; }
        }
        /// <summary>
        /// Consumes a shot queued by Tick once, re-checking arming, validity and input so the shot
        /// is not launched if any of them changed in between.
        /// </summary>
        internal void AfterCamera()
        {
            if (!fireQueued) return; fireQueued = false;
            if (armed && ValidPlayer() && InputAllowed()) Launch();
        }
        /// <summary>
        /// True only while attached with the rope binding held and the physical Use button down.
        /// </summary>
        internal bool ConsumesUse(Player p) { return IsPlayer(p) && Controls(p) && State.Attached && InputAllowed() && Settings.Held(C.RopeAction, C.RopeKey, "Use") && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")); }
        /// <summary>
        /// Records the jump time for the departure window in PhysicsTick and suspends the rope with
        /// both flags set.
        /// </summary>
        internal void NativeJump(Player p) { if (!IsPlayer(p) || !State.Attached) return; lastJumpAt = Time.time; State.Suspend(true, true); }
        private bool ClimbHeld() { return C.JumpHoldClimbs.Value && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")); }
        /// <summary>
        /// The origin starts at the attack's origin joint if one is found, otherwise at the player,
        /// and is offset along the player's up, forward and right axes by the attack height, range
        /// and offset. The direction follows the aim, tilted by the launch angle about the
        /// horizontal axis perpendicular to it.
        /// </summary>
        private void SpawnPoint(Attack attack, out Vector3 origin, out Vector3 direction)
        {
            var source = player.transform; if (!string.IsNullOrEmpty(attack.m_attackOriginJoint)) { var j = Utils.FindChild(player.GetVisual().transform, attack.m_attackOriginJoint); if (j) source = j; }
            var t = player.transform; origin = source.position + t.up * attack.m_attackHeight + t.forward * attack.m_attackRange + t.right * attack.m_attackOffset;
            direction = player.GetAimDir(origin).normalized; if (attack.m_launchAngle != 0f) direction = Quaternion.AngleAxis(attack.m_launchAngle, Vector3.Cross(Vector3.up, direction)) * direction;
        }
        /// <summary>
        /// Flight range is velocity × ttl, or unlimited when ttl ≤ 0, capped by the anchor's
        /// maximum rope length. Example: velocity 40 and ttl 2 give 80; with maxLength 50 the range
        /// is 50.
        /// </summary>
        private float NativeRange(Attack attack, Projectile prefab) { float time = prefab.m_ttl > 0f ? attack.m_projectileVel * prefab.m_ttl : float.MaxValue; return Mathf.Min(prefab.m_spawnOnHit.GetComponent<GrapplingPoint>().m_maxLength, time); }
        private void Launch()
        {
            // Any active action, attachment, reload or pending shot blocks a new shot. Transfers
            // are allowed while attached because State.Attached is not checked here.
            if (!ValidPlayer() || State.Pending || Time.time < State.ReadyAt || player.InAttack() || player.InDodge() || player.InMinorAction() || player.IsAttached()) return;
            if (player.IsStaggering() || player.IsKnockedBack() || !player.CanMove() || (equipped.m_shared.m_useDurability && equipped.m_durability <= 0f)) return;
            // Flashes the empty stamina bar and gives up before any state changes.
            if (!player.HaveStamina(C.ShotCost.Value)) { Hud.instance?.StaminaBarEmptyFlash(); return; }
            var attack = equipped.m_shared.m_attack; var prefab = attack.m_attackProjectile.GetComponent<Projectile>();
            SpawnPoint(attack, out var origin, out _);
            // Aiming extends the lifetime by the bonus. Example: bonus 0.5 and ttl 2 give 3.
            float ttl = prefab.m_ttl * (aimHeld ? 1f + C.Bonus.Value : 1f);
            float range = RopeRules.Range(NativeRange(attack, prefab), C.Bonus.Value, aimHeld);
            float ropeMaximum = RopeRules.Range(prefab.m_spawnOnHit.GetComponent<GrapplingPoint>().m_maxLength, C.Bonus.Value, aimHeld);
            // Plan supplies the launch velocity. Its return value and the planned distance are not
            // used here.
            GrappleAim.Plan(player, origin, prefab, attack.m_projectileVel, ttl, range, ropeMaximum, mask, out Vector3 velocity, out float distance); Vector3 direction = velocity.normalized;
            // BeginShot hands out the generation token that every later callback checks. If it
            // refuses, nothing is spawned.
            if (!State.BeginShot(Time.time, C.Reload.Value, out flightToken)) return;
            // The deadline is the lifetime (at least 0.1 s) plus 0.2 s of grace. Example: ttl 3 →
            // now + 3.2.
            shotOrigin = origin; shotRange = range; shotRopeMaximum = ropeMaximum; shotDeadline = Time.time + Mathf.Max(ttl, .1f) + .2f; reloadLogged = false;
            // Any exception while spawning or setting up is caught below. The shot is then closed
            // as a miss so the state does not stay pending.
            try
            {
                var instance = UnityEngine.Object.Instantiate(attack.m_attackProjectile, origin, Quaternion.LookRotation(direction)); flight = instance.GetComponent<Projectile>(); flight.m_ttl = ttl;
                // The hit data is assembled from the equipped item's damage, tier, force and
                // skill, with the player as attacker.
                HitData hit = new HitData(); hit.m_damage.Add(equipped.GetDamage(), 1); hit.m_toolTier = (short)equipped.m_shared.m_toolTier; hit.m_pushForce = equipped.m_shared.m_attackForce * attack.m_forceMultiplier; hit.m_backstabBonus = equipped.m_shared.m_backstabBonus; hit.m_blockable = equipped.m_shared.m_blockable; hit.m_dodgeable = equipped.m_shared.m_dodgeable; hit.m_skill = equipped.m_shared.m_skillType; hit.m_hitType = HitData.HitType.PlayerHit; hit.SetAttacker(player);
                flight.Setup(player, velocity, attack.m_attackHitNoise, hit, equipped, null);
                player.UseStamina(C.ShotCost.Value);
                // Durability is lowered by the scaled drain and clamped at zero.
                if (equipped.m_shared.m_useDurability) equipped.m_durability = Mathf.Max(0f, equipped.m_durability - equipped.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
                equipped.m_shared.m_triggerEffect.Create(origin, Quaternion.LookRotation(direction), null, 1f, -1, player.GetZDOID());
                attack.m_triggerEffect.Create(origin, Quaternion.LookRotation(direction), null, 1f, -1, player.GetZDOID());
                plugin.Trace($"shot token={flightToken} transfer={State.Attached} aimed={aimHeld} range={shotRange:F2} ttl={ttl:F2}; reload start; readyAt={State.ReadyAt:F3}");
            }
            catch (Exception error) { plugin.Warn("Shot aborted: " + error); FinishMiss("launch exception"); }
        }
        /// <summary>
        /// Projectiles other than the tracked flight pass through unchanged. The tracked one is
        /// ended as a miss once it strays past the straight-line range from its origin, outlives
        /// its deadline, or the token no longer matches the pending generation.
        /// </summary>
        internal bool CheckFlight(Projectile projectile)
        {
            if (projectile != flight) return true;
            if (!ValidPlayer() || !State.Pending || flightToken != State.Generation || Vector3.Distance(shotOrigin, projectile.transform.position) > shotRange || Time.time >= shotDeadline) { FinishMiss("flight invalid / beyond range"); return false; }
            return true;
        }
        /// <summary>
        /// Other projectiles are allowed. For the tracked one, the hit point from BeginHit is
        /// preferred over the projectile's own position.
        /// </summary>
        internal bool BeginImpact(Projectile projectile, GameObject go, Collider collider)
        {
            if (projectile != flight) return true;
            Vector3 pos = currentHit != null && currentHit.Projectile == projectile ? currentHit.Position : projectile.transform.position;
            // Characters, GrapplingBlocker parents, disabled or inactive objects, and anything the
            // anchor's CanAttach refuses are rejected.
            bool valid = collider && go && collider.enabled && go.activeInHierarchy && !collider.GetComponentInParent<Character>() && !collider.GetComponentInParent<GrapplingBlocker>() && projectile.m_spawnOnHit.GetComponent<GrapplingPoint>().CanAttach(go);
            // RopeRules.ValidImpact combines token, pending state, player validity and the
            // distances from the shot origin and from the player against shotRange and
            // shotRopeMaximum.
            valid = RopeRules.ValidImpact(flightToken, State.Generation, State.Pending, ValidPlayer(), valid, valid, Vector3.Distance(shotOrigin, pos), player ? Vector3.Distance(player.transform.position, pos) : float.MaxValue, shotRange, shotRopeMaximum);
            // During a transfer the existing anchor must still be intact and owned, otherwise the
            // new impact is rejected.
            if (State.Attached && (!point || !AnchorAuthority() || !support || !support.enabled || !support.gameObject.activeInHierarchy)) valid = false;
            if (!valid) { FinishMiss("impact rejected"); return false; }
            // The normal falls back to straight up when no hit record exists.
            CurrentImpact = new Impact { Support = collider, Token = flightToken, Position = pos, Normal = currentHit?.Normal ?? Vector3.up };
            return true;
        }
        /// <summary>
        /// If a new impact opened inside this call was never activated, it is rolled back and
        /// closed as a miss before the outer record is restored.
        /// </summary>
        internal void EndImpact(Impact previous) { if (!ReferenceEquals(CurrentImpact, previous) && CurrentImpact != null && !CurrentImpact.Activated) { RollbackActivation(); FinishMiss("no native anchor committed"); } CurrentImpact = previous; }
        /// <summary>
        /// Only the tracked projectile gets a new record. The previous one is returned so EndHit
        /// can restore it.
        /// </summary>
        internal Hit BeginHit(Projectile projectile, Vector3 hitPoint, Vector3 normal)
        {
            var previous = currentHit;
            if (projectile == flight) currentHit = new Hit { Projectile = projectile, Position = hitPoint, Normal = normal };
            return previous;
        }
        /// <summary>
        /// After a successful attach, flight is null, so a committed hit does not match here and is
        /// not counted as a miss. The deferred projectile is destroyed only when the outermost hit
        /// unwinds.
        /// </summary>
        internal void EndHit(Hit previous) { if (!ReferenceEquals(currentHit, previous) && currentHit != null && currentHit.Projectile == flight && (bool)AccessTools.Field(typeof(Projectile), "m_didHit").GetValue(flight)) FinishMiss("impact without valid anchor"); currentHit = previous; if (currentHit == null && deferredDestroy) { DestroyNetwork(deferredDestroy.gameObject); deferredDestroy = null; } }
        /// <summary>
        /// Other characters, or calls made outside an impact, pass through. A second activation for
        /// the same impact, a stale token or an invalid player destroys the candidate and refuses
        /// it.
        /// </summary>
        internal bool BeforeActivate(GrapplingPoint next, Character character)
        {
            if (character != player || CurrentImpact == null) return true;
            if (CurrentImpact.Accepted || CurrentImpact.Token != State.Generation || !State.Pending || !ValidPlayer()) { DestroyNetwork(next.gameObject); return false; }
            // The global local grappler is cleared for the duration of activation and kept so
            // RollbackActivation can restore it.
            CurrentImpact.PreviousLocal = GrapplingPoint.m_localGrappler; CurrentImpact.Candidate = next; GrapplingPoint.m_localGrappler = null;
            // The anchor sits 0.025 m off the surface along the hit normal and is limited to the
            // rope maximum of this shot.
            next.transform.position = CurrentImpact.Position + CurrentImpact.Normal.normalized * .025f; next.Method = GrapplingPoint.GrapplingMethod.grapple; next.m_FOVTarget = 0f; next.m_maxLength = shotRopeMaximum; next.m_secondary = true;
            CurrentImpact.Accepted = true; return true;
        }
        /// <summary>
        /// Continues only if native activation bound this point to the local player.
        /// </summary>
        internal void AfterActivate(GrapplingPoint next, Character character)
        {
            if (character != player || CurrentImpact == null || !CurrentImpact.Accepted || !next || pointCharacter.GetValue(next) as Character != player) return;
            if (!AnchorOwned(next)) { RollbackActivation(); return; }
            Collider candidateSupport = CurrentImpact.Support; if (!candidateSupport || !candidateSupport.enabled || !candidateSupport.gameObject.activeInHierarchy) { RollbackActivation(); return; }
            // The offset is stored in the support's local space, so the anchor follows a moving or
            // rotating support.
            SE_Stats effect = pointEffect.GetValue(next) as SE_Stats; Vector3 relative = candidateSupport.transform.InverseTransformPoint(next.transform.position);
            // State.Complete must accept the token. A rejection undoes the activation and keeps
            // the old anchor.
            if (!State.Complete(CurrentImpact.Token, true, ropeHeld, ClimbHeld())) { RollbackActivation(); return; }
            // Ground attachment is reported only for a first anchor, not for a transfer.
            GrapplingPoint old = point; bool wasOnGround = !old && player.IsOnGround();
            point = next; attachedEffect = effect; support = candidateSupport; supportOffset = relative; anchorRange = shotRopeMaximum; CurrentImpact.Activated = true;
            ropePath.Clear();
            // A transfer replaces the previous anchor, so it is destroyed once the new one is
            // committed.
            if (old && old != next) DestroyNetwork(old.gameObject);
            // Native rotation, grapple animations and the anchor's looping sound are switched off.
            next.m_rotateCharacter = false; next.m_secondary = true; player.GetZAnim().SetBool("grappling", false); player.GetZAnim().SetBool("repell", false); if (pointSound.GetValue(next) is GameObject pointAudio) { UnityEngine.Object.Destroy(pointAudio); pointSound.SetValue(next, null); }
            // The rope starts no longer than min(anchorRange, path length). Example: range 30 with
            // a path of 12.4 gives 12.4. The handled request counter is synced so an old request
            // cannot trigger a step.
            player.m_grapplingStaminaDrain = 0f; InitializeRopeLength(); attachmentDistance = Vector3.Distance(player.transform.position, next.transform.position); descentGoal = CurrentDistance(); handledDescentRequest = State.DescentRequests;
            if (wasOnGround) departureAssist.GroundAttachment();
            // Clearing flight stops later callbacks from treating the projectile as pending.
            flight = null; plugin.Trace($"attached token={CurrentImpact.Token} length={ropeLength:F2} maximum={anchorRange:F2}");
        }
        private static bool AnchorOwned(GrapplingPoint p) { var z = p.GetComponent<ZNetView>(); return z && z.IsValid() && z.IsOwner(); }
        /// <summary>
        /// Does nothing when there is no impact or it was already committed. Otherwise it restores
        /// the previous grappler and destroys the candidate.
        /// </summary>
        private void RollbackActivation()
        {
            if (CurrentImpact == null || CurrentImpact.Activated) return;
            if (CurrentImpact.Accepted)
            {
                GrapplingPoint.m_localGrappler = CurrentImpact.PreviousLocal;
                if (CurrentImpact.Candidate)
                {
                    var effect = pointEffect.GetValue(CurrentImpact.Candidate) as SE_Stats;
                    // Removes the candidate's status effect unless it is the same one the current
                    // anchor applies.
                    if (effect && effect != attachedEffect && player) player.GetSEMan().RemoveStatusEffect(effect.NameHash(), false);
                    DestroyNetwork(CurrentImpact.Candidate.gameObject);
                }
                // m_grappling stays at 0.2 while the old anchor is still attached, otherwise it is
                // zeroed.
                if (player) { player.m_grappling = State.Attached ? .2f : 0f; player.GetZAnim().SetBool("grappling", false); player.GetZAnim().SetBool("repell", false); }
            }
        }
        /// <summary>
        /// Unrelated errors are returned unchanged. For the current candidate, the activation is
        /// rolled back, recorded as a miss, and null is returned in place of the exception.
        /// </summary>
        internal Exception ActivationFailed(GrapplingPoint candidate, Exception error)
        {
            if (error == null || CurrentImpact == null || CurrentImpact.Candidate != candidate || CurrentImpact.Activated) return error;
            plugin.Warn("Anchor activation failed; previous anchor retained: " + error);
            RollbackActivation(); FinishMiss("activation failed"); return null;
        }
        /// <summary>
        /// Moves the anchor back onto its support each update, keeps m_grappling at 0.2 and
        /// refreshes the rope path. Any invalid piece ends the session.
        /// </summary>
        internal void UpdatePoint(GrapplingPoint p)
        {
            if (!ValidPlayer() || !AnchorAuthority() || !support || !support.enabled || !support.gameObject.activeInHierarchy) { Cleanup("point lifecycle invalid"); return; }
            p.transform.position = support.transform.TransformPoint(supportOffset); player.m_grappling = .2f;
            ropePath.Update(player.GetCenterPoint(), p.transform.position, support, player, mask, out _);
        }
        internal void UpdateRopeVisual()
        {
            if (!State.Attached || !point || !player || !ValidPlayer() || !AnchorAuthority() || !support) return;
            var line = point.GetComponent<LineRenderer>(); if (!line || !line.enabled) return;
            // The rope end sits at the anchor position plus its projectile attach offset rotated
            // into world space.
            Vector3 end = point.transform.position + point.transform.rotation * point.m_attachOffsetProjectile;
            ropePath.Draw(line, end, RopeOutlet(point));
        }
        /// <summary>
        /// Prefers the left-hand item visual, then the point's attach transform, and finally the
        /// player's center.
        /// </summary>
        private Vector3 RopeOutlet(GrapplingPoint p)
        {
            var equipment = player.GetVisEquipment(); var left = equipment ? leftItemVisual.GetValue(equipment) as GameObject : null;
            if (left) return left.transform.TransformPoint(p.m_attachOffsetHand);
            if (p.m_attachPoint) return p.m_attachPoint.position + p.m_attachPoint.rotation * p.m_attachOffsetHand;
            return player.GetCenterPoint();
        }
        private void InitializeRopeLength() { if (!player || !point) return; ropeLength = Mathf.Min(anchorRange, CurrentDistance()); }
        /// <summary>
        /// Returns the rope path length around obstacles, and refreshes the path as a side effect.
        /// It is 0 when player, point or support is missing.
        /// </summary>
        private float CurrentDistance()
        {
            if (!player || !point || !support) return 0f;
            return ropePath.Update(player.GetCenterPoint(), point.transform.position, support, player, mask, out _);
        }
        private void Suspend(bool release = false) { State.Suspend(release); }
        /// <summary>
        /// Runs in the physics step. Invalid lifecycle state ends the session before any force is
        /// applied.
        /// </summary>
        internal void PhysicsTick(float dt)
        {
            if (!State.Attached || !point || !player) return;
            if (!ValidPlayer() || !AnchorAuthority() || !support || !support.enabled || !support.gameObject.activeInHierarchy) { Cleanup("physics lifecycle invalid"); return; }
            // A non-positive step is skipped after the validity checks, so no division-like
            // scaling sees zero.
            if (dt <= 0f) return;
            point.transform.position = support.transform.TransformPoint(supportOffset);
            // distance is the full path length. currentDistance is the straight segment to the
            // pivot, and their difference is the path beyond the pivot.
            float distance = ropePath.Update(player.GetCenterPoint(), point.transform.position, support, player, mask, out Vector3 pivot);
            Vector3 radial = pivot - player.GetCenterPoint();
            float currentDistance = radial.magnitude;
            Vector3 ropeDirection = radial.normalized;
            var body = player.GetComponent<Rigidbody>();
            // A kinematic body takes no forces, so the rest of the tick is skipped.
            if (!body || body.isKinematic) return;
            Vector3 velocity = body.linearVelocity;
            bool liftSupported = player.IsOnGround();
            if (liftSupported) lastGroundedAt = Time.time;
            // Assists may start within 1.2 s of last touching ground or jumping.
            bool departureWindow = liftSupported || Time.time - lastGroundedAt < 1.2f || Time.time - lastJumpAt < 1.2f;
            bool controlled = InputAllowed() && armed && !player.InDodge() && !player.IsStaggering() && !player.IsKnockedBack() && !player.IsEncumbered() && player.CanMove() && player.HaveStamina(C.ClimbCost.Value * dt);
            // An active climb needs slack beyond the stop distance plus 0.5 m and a rope pointing
            // upward, with direction y > 0.15.
            bool active = controlled && currentDistance > C.Stop.Value + .5f && ropeDirection.y > .15f;
            var assistKind = departureAssist.Sample(Time.time, ClimbHeld(), State.Mode == RopeMode.Ascending, departureWindow, active);
            switch (assistKind)
            {
                case AssistKind.None:
                    break;
                default:
                {
                    float speed = assistKind == AssistKind.GroundStart ? C.GroundAssist.Value : C.JumpAssist.Value;
                    Vector3 assist = ropeDirection * RopePhysics.AssistSpeed(Vector3.Dot(velocity, ropeDirection), speed);
                    // On the ground the assist lifts through ForceJump, with an upward component
                    // of at least min(speed, 3.5 − vy). Example: speed 4 and vy 0 give 3.5. A
                    // sweep over one step plus 0.1 m must be clear first. In the air the assist is
                    // added directly as a velocity change.
                    if (liftSupported && speed > 0f && assist.sqrMagnitude > .000001f)
                    {
                        assist.y = Mathf.Max(assist.y, Mathf.Min(speed, Mathf.Max(0f, 3.5f - velocity.y)));
                        var destination = assist * dt + .1f * assist.normalized;
                        if (assist.sqrMagnitude > 0f && !body.SweepTest(assist.normalized, out _, destination.magnitude, QueryTriggerInteraction.Ignore))
                        {
                            velocity = velocity + assist;
                            player.ForceJump(velocity, false);
                        }
                    }
                    else if (speed > 0f) { body.AddForce(assist, ForceMode.VelocityChange); velocity += assist; }
                    break;
                }
            }
            // Resets the recorded peak air altitude to the current height on every attached tick.
            AccessTools.Field(typeof(Character), "m_maxAirAltitude").SetValue(player, player.transform.position.y);
            if (State.Mode == RopeMode.Ascending)
            {
                // allowed is the path beyond the pivot plus the stop distance, which limits how
                // far ReelIn may shorten the rope.
                float cost = C.ClimbCost.Value * dt; float allowed = Mathf.Max(0f, distance - currentDistance) + C.Stop.Value;
                // Example: climb 5, dt 0.02 and 3 m above the stop give min(0.2, 3) = 0.2 m of
                // sweep.
                float movement = Mathf.Min(C.Climb.Value * dt + .1f, Mathf.Max(0f, currentDistance - C.Stop.Value));
                RaycastHit obstruction = default;
                // A hit against the player's own colliders does not count as an obstruction.
                bool blocked = movement > 0f && body.SweepTest(ropeDirection, out obstruction, movement, QueryTriggerInteraction.Ignore) && obstruction.collider.GetComponentInParent<Player>() != player;
                // Evaluated as (no assist && controlled && ledge cleared) || at stop distance ||
                // out of stamina. Any of these suspends. A ledge is tried only when no assist
                // fired and the player is in control.
                if (assistKind == AssistKind.None && controlled && TryClearLedge(body, pivot, currentDistance, ref velocity) || currentDistance <= C.Stop.Value || !player.HaveStamina(cost)) Suspend(ropeHeld);
                else
                {
                    if (blocked)
                    {
                        // When blocked, the player slides along the obstacle only if that slide
                        // leads upward, at a speed capped at 6.
                        Vector3 slide = Vector3.ProjectOnPlane(ropeDirection, obstruction.normal).normalized;
                        if (slide.y > .1f) { float assistSpeed = RopePhysics.ChaseSpeed(Vector3.Dot(velocity, slide), Mathf.Min(6f, C.Climb.Value), C.PullAcceleration.Value, dt); body.AddForce(slide * assistSpeed, ForceMode.VelocityChange); velocity += slide * assistSpeed; }
                    }
                    else
                    {
                        // The rope is never kept longer than the path before reeling in.
                        ropeLength = Mathf.Min(ropeLength, distance);
                        float remaining = RopePhysics.ReelIn(ropeLength, distance, Vector3.Dot(velocity, ropeDirection), C.Climb.Value, C.PullAcceleration.Value, allowed, dt);
                        ropeLength = Mathf.Min(ropeLength, remaining);
                    }
                    player.UseStamina(cost);
                }
            }
            else if (State.Mode == RopeMode.Descending)
            {
                float cost = C.DescendCost.Value * dt;
                float destination = State.ContinuousDescent ? anchorRange : descentGoal;
                // Descent stops on the ground, within 5 mm of the goal, or when stamina runs out.
                if (player.IsOnGround() || ropeLength >= destination - .005f || !player.HaveStamina(cost)) Suspend(ropeHeld);
                else { ropeLength = RopeRules.Payout(ropeLength, destination, C.Descend.Value, dt); player.UseStamina(cost); }
            }
            // Predicts this step's velocity with gravity and splits it into the part toward the
            // pivot and the squared tangential speed.
            Vector3 acceleration = velocity + Physics.gravity * dt; float acceleratedTowardPivot = -Vector3.Dot(acceleration, ropeDirection); float acceleratedTangent = Mathf.Max(0f, acceleration.sqrMagnitude - acceleratedTowardPivot * acceleratedTowardPivot);
            // currentRope is the rope left for the straight segment, at least 0.05. Example: rope
            // 10, path 12, segment 8 → beyond 4 → currentRope 6.
            float effective = Mathf.Max(0f, distance - currentDistance), currentRope = Mathf.Max(.05f, ropeLength - effective);
            float stiffness = State.Mode == RopeMode.Ascending ? C.PullAcceleration.Value : C.Acceleration.Value;
            float tension = RopePhysics.Tension(currentDistance, currentRope, acceleratedTowardPivot, acceleratedTangent, dt, stiffness);
            // Tension acts only as a positive velocity change toward the pivot, so the rope pulls
            // but never pushes.
            if (tension > 0f && currentDistance > .0001f) body.AddForce(ropeDirection * tension, ForceMode.VelocityChange);
            // Damping applies only while suspended and taut within 2 cm, and removes part of the
            // swing velocity.
            if (C.Damping.Value > 0f && State.Mode == RopeMode.Suspended && currentDistance >= currentRope - .02f) { Vector3 tangent = velocity - ropeDirection * Vector3.Dot(velocity, ropeDirection); body.AddForce(-tangent * C.Damping.Value, ForceMode.Acceleration); }
            // With regeneration disabled, the private regen timer is held at 1 on every tick.
            if (!C.Regen.Value) AccessTools.Field(typeof(Player), "m_staminaRegenTimer").SetValue(player, 1f);
        }
        /// <summary>
        /// Attempted only with ledge assist enabled, climb held, stamina for the shot cost, and
        /// within stop + 1 m of the pivot.
        /// </summary>
        private bool TryClearLedge(Rigidbody body, Vector3 pivot, float distance, ref Vector3 velocity)
        {
            if (!C.LedgeAssist.Value || distance > C.Stop.Value + 1f || !ClimbHeld() || !player.HaveStamina(C.ShotCost.Value)) return false;
            // Needs a horizontal direction toward the pivot. A pivot almost straight overhead
            // (under 0.1 m) aborts.
            Vector3 horizontal = Vector3.ProjectOnPlane(pivot - player.transform.position, Vector3.up); if (horizontal.sqrMagnitude < .01f) return false;
            Vector3 direction = horizontal.normalized; float height = player.GetHeight(), radius = player.GetRadius();
            // Casts down from radius + 0.25 m past the pivot, starting height + 0.5 m above it,
            // for height + 1 m, nearest hit first.
            foreach (var hit in Physics.RaycastAll(pivot + direction * (radius + .25f) + Vector3.up * (height + .5f), Vector3.down, height + 1f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Character>()) continue;
                // The first non-character hit decides. A surface steeper than 60° (normal y < 0.5)
                // aborts.
                if (hit.normal.y < .5f) return false;
                float rise = hit.point.y - player.transform.position.y;
                float impulseY = RopePhysics.LedgeLift(rise, Physics.gravity.y);
                // No lift is needed or possible, or the space above the player is blocked.
                if (impulseY <= 0f || body.SweepTest(Vector3.up, out _, rise + .15f, QueryTriggerInteraction.Ignore)) return false;
                Vector3 center = hit.point + Vector3.up * .08f; Vector3 top = center + Vector3.up * radius; Vector3 bottom = center + Vector3.up * Mathf.Max(radius, height - radius);
                // The player's capsule must fit at the landing spot, ignoring only the player's
                // own colliders.
                if (Physics.OverlapCapsule(top, bottom, radius * .95f, mask, QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<Player>() != player)) return false;
                Vector3 requested = center - player.transform.position;
                // Air time is lift / g, at least 0.15 s, and horizontal speed covers the gap in
                // that time, up to 6. Example: lift 5, g 9.81 → 0.51 s; 2 m → 3.9 m/s.
                float airTime = Mathf.Max(.15f, impulseY / Mathf.Max(.1f, -Physics.gravity.y));
                float horizontalSpeed = Mathf.Min(6f, Vector3.ProjectOnPlane(requested, Vector3.up).magnitude / airTime);
                if (!departureAssist.TryLedge(Time.time)) return false;
                // Each component is raised only up to its target, never lowered.
                velocity += Vector3.up * Mathf.Max(0f, impulseY - velocity.y) + direction * Mathf.Max(0f, horizontalSpeed - Vector3.Dot(velocity, direction));
                player.UseStamina(C.ShotCost.Value); player.ForceJump(velocity, false);
                plugin.Trace($"ledge clearance rise={rise:F2} lift={impulseY:F2}; anchor retained"); return true;
            }
            return false;
        }
        /// <summary>
        /// aimWeight moves fully between 0 and 1 in 0.16 s. The original blocking bool is saved
        /// once before being overridden.
        /// </summary>
        internal void UpdateAimPose()
        {
            bool target = Aiming && player && !player.InAttack() && !player.InDodge() && !player.InMinorAction() && !player.IsStaggering();
            aimWeight = Mathf.MoveTowards(aimWeight, target ? 1f : 0f, Time.deltaTime / .16f);
            if (!target) { RestoreAimPose(); return; }
            if (!aimAnimator) aimAnimator = player.GetComponentInChildren<Animator>();
            if (!aimAnimator || !aimAnimator.isHuman) return;
            if (!ownsAimPose) { savedAimBool = aimAnimator.GetBool("blocking"); ownsAimPose = true; }
            player.GetZAnim().SetBool("blocking", true); CalibrateAimVisual(); AlignAimVisual();
        }
        /// <summary>
        /// Builds a frame that looks along the aim with an upright up vector, then rolls it by
        /// AimRoll. A near-vertical aim falls back to the player's right.
        /// </summary>
        private Quaternion AimFrame(Vector3 direction)
        {
            Vector3 right = Vector3.Cross(Vector3.up, direction).normalized; if (right.sqrMagnitude < .01f) right = player.transform.right;
            Vector3 up = Vector3.Cross(direction, right).normalized; return Quaternion.LookRotation(direction, up) * Quaternion.AngleAxis(C.AimRoll.Value, Vector3.forward);
        }
        private void AlignAimVisual()
        {
            if (!Aiming || !aimCalibrated || !aimWeaponVisual) return;
            // Rotates the weapon so its barrel, rather than its root, faces along the reticle ray.
            aimWeaponVisual.rotation = AimFrame(GrappleAim.ReticleRay(player).direction) * Quaternion.Inverse(weaponToBarrel);
        }
        private bool CalibrateAimVisual()
        {
            var equipment = player.GetVisEquipment(); var weapon = equipment ? leftItemVisual.GetValue(equipment) as GameObject : null;
            if (!weapon) return false;
            // A new weapon visual first gets the old one's local rotation restored, and its own
            // rotation saved before calibrating.
            if (aimWeaponVisual != weapon.transform) { if (aimWeaponVisual) aimWeaponVisual.localRotation = savedWeaponRotation; aimWeaponVisual = weapon.transform; savedWeaponRotation = aimWeaponVisual.localRotation; aimCalibrated = false; }
            if (aimCalibrated) return true;
            var loadedBarrel = aimWeaponVisual.Find("Loaded"); var animator = player.GetComponentInChildren<Animator>();
            if (!loadedBarrel || !animator || !animator.isHuman) return false;
            Transform wrist = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            Transform rightWrist = animator.GetBoneTransform(HumanBodyBones.RightHand);
            if (!wrist || !rightWrist) return false;
            // These offsets are taken from the current pose and reused until the weapon visual
            // changes.
            weaponToBarrel = Quaternion.Inverse(aimWeaponVisual.rotation) * loadedBarrel.rotation;
            wristToWeapon = Quaternion.Inverse(wrist.rotation) * aimWeaponVisual.rotation;
            rightWristToWeapon = Quaternion.Inverse(rightWrist.rotation) * aimWeaponVisual.rotation;
            aimCalibrated = true; return true;
        }
        /// <summary>
        /// Runs only for the humanoid base layer. An animator that this session drove earlier has
        /// its hand IK weights zeroed once aiming ends.
        /// </summary>
        internal void ApplyAimIK(CharacterAnimEvent animation, int layer)
        {
            Animator animator = animation.GetComponent<Animator>();
            if (layer != 0 || !animator || !animator.isHuman) return;
            bool local = Aiming && player && ValidPlayer() && animation.GetComponentInParent<Player>() == player;
            if (ikAnimator == animator && (aimWeight <= 0f || !local))
            {
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 0f); animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f); animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f); animator.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f); ikAnimator = null;
            }
            if (!local || aimWeight <= 0f) return;
            Transform shoulder = animator.GetBoneTransform(HumanBodyBones.RightUpperArm), leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand), rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            if (!shoulder || !leftHand || !rightHand) return;
            ikAnimator = animator;
            Vector3 direction = GrappleAim.ReticleRay(player).direction, side = Vector3.Cross(Vector3.up, direction).normalized;
            if (side.sqrMagnitude < .01f) side = player.transform.right;
            Vector3 up = Vector3.Cross(direction, side).normalized;
            if (!CalibrateAimVisual()) return;
            Quaternion frame = AimFrame(direction) * Quaternion.Inverse(weaponToBarrel), rotation = frame * Quaternion.Inverse(wristToWeapon);
            // A chest point slightly below and inward from the right upper arm anchors both hand
            // targets.
            Vector3 torso = shoulder.position - up * .06f - side * .04f;
            animator.SetIKPositionWeight(AvatarIKGoal.RightHand, aimWeight); animator.SetIKRotationWeight(AvatarIKGoal.RightHand, aimWeight);
            // The right hand sits 0.22 m and the left 0.55 m along the aim, so the hook appears
            // held in both hands.
            animator.SetIKPosition(AvatarIKGoal.RightHand, torso + direction * .22f); animator.SetIKRotation(AvatarIKGoal.RightHand, frame * Quaternion.Inverse(rightWristToWeapon));
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, aimWeight); animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, aimWeight);
            animator.SetIKPosition(AvatarIKGoal.LeftHand, torso + direction * .55f - side * .12f - up * .06f); animator.SetIKRotation(AvatarIKGoal.LeftHand, rotation);
            animator.SetLookAtWeight(aimWeight, .25f, .8f, 0f, .6f); animator.SetLookAtPosition(torso + direction * 20f);
        }
        /// <summary>
        /// Restores the weapon rotation. The blocking bool goes back to its saved value if still in
        /// control, otherwise it follows the player's actual blocking state.
        /// </summary>
        private void RestoreAimPose()
        {
            if (aimWeaponVisual) aimWeaponVisual.localRotation = savedWeaponRotation;
            aimWeaponVisual = null; aimCalibrated = false;
            if (ownsAimPose && player && LocalAuthority(player)) player.GetZAnim().SetBool("blocking", Controls(player) ? savedAimBool : player.IsBlocking());
            ownsAimPose = false; aimAnimator = null;
        }
        /// <summary>
        /// The projectile is destroyed later if this runs inside a hit callback, otherwise at once.
        /// </summary>
        private void FinishMiss(string reason)
        {
            State.Complete(flightToken, false, ropeHeld);
            if (flight) { if (currentHit != null) deferredDestroy = flight; else DestroyNetwork(flight.gameObject); }
            flight = null; plugin.Trace(reason + "; previous anchor preserved");
        }
        /// <summary>
        /// Fields are cleared before Break, so a PointBroken callback for the old point finds no
        /// match and returns. old is re-checked because Break may have destroyed it.
        /// </summary>
        private void BreakPoint() { var old = point; point = null; support = null; ropePath.Clear(); RemoveAttachedEffect(); if (old) { old.Break(true); if (old) DestroyNetwork(old.gameObject); if (GrapplingPoint.m_localGrappler == old) GrapplingPoint.m_localGrappler = null; } }
        private void RemoveAttachedEffect() { if (attachedEffect && player) player.GetSEMan().RemoveStatusEffect(attachedEffect.NameHash(), false); attachedEffect = null; }
        internal void PointBroken(GrapplingPoint p)
        {
            if (p != point) return; RemoveAttachedEffect(); if (GrapplingPoint.m_localGrappler == p) GrapplingPoint.m_localGrappler = null; point = null; support = null; Release("native point broken");
        }
        /// <summary>
        /// A native break goes ahead unless this session owns the point and it is fully valid.
        /// </summary>
        internal bool AllowNativeBreak(GrapplingPoint p) { return !Owns(p) || !(ValidPlayer() && AnchorAuthority() && support && support.enabled && support.gameObject.activeInHierarchy); }
        /// <summary>
        /// Clears the queued shot, state, assist, flight and anchor, then restores the native
        /// stamina drain.
        /// </summary>
        private void Release(string reason) { fireQueued = false; State.Detach(); departureAssist.Clear();
            if (flight) { if (currentHit != null) deferredDestroy = flight; else DestroyNetwork(flight.gameObject); } flight = null; BreakPoint(); if (player) { player.m_grapplingStaminaDrain = nativeDrain; player.m_grappling = 0f; } plugin.Trace("released: " + reason); }
        /// <summary>
        /// The cleaning flag stops nested Cleanup calls from Release, and finally resets it even if
        /// teardown throws.
        /// </summary>
        internal void Cleanup(string reason)
        {
            if (cleaning) return; cleaning = true;
            try { RestoreAimPose(); aimWeight = 0f; fireQueued = false; Release(reason); player = null; equipped = null; armed = false; aimHeld = false; CurrentImpact = null; }
            finally { cleaning = false; }
        }
        /// <summary>
        /// Uses the network destroy when this client owns a valid view, otherwise a local Destroy.
        /// </summary>
        private static void DestroyNetwork(GameObject obj) { if (!obj) return; var z = obj.GetComponent<ZNetView>(); if (ZNetScene.instance && z && z.IsValid() && z.IsOwner()) ZNetScene.instance.Destroy(obj); else UnityEngine.Object.Destroy(obj); }
        /// <summary>
        /// A fixed Language setting decides. "Auto" asks Localization by reflection and compares
        /// case-insensitively.
        /// </summary>
        private bool French { get { if (C.Language.Value != "Auto") return C.Language.Value == "French"; var m = AccessTools.Method(typeof(Localization), "GetSelectedLanguage"); return m != null && string.Equals(m.Invoke(Localization.instance, null) as string, "French", StringComparison.OrdinalIgnoreCase); } }
        private string Text(string english, string french) { return French ? french : english; }
        /// <summary>
        /// When aiming, the label shows the planned distance in green, and an invalid plan draws
        /// nothing. Otherwise it shows the mode, attach, flight or reload state.
        /// </summary>
        internal void Draw()
        {
            if (!player || !ValidPlayer() || !InputAllowed() || !armed) return;
            if (!RopeRules.ShowStatus(aimHeld, State.Attached, State.Pending, Time.time < State.ReadyAt)) return;
            GUIStyle s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, wordWrap = true };
            string status = State.Mode == RopeMode.Ascending ? Text("Ascending", "Montée") : State.Mode == RopeMode.Descending ? Text("Descending", "Descente") : State.Attached ? Text("Attached", "Accroché") : State.Pending ? Text("In flight", "En vol") : Text("Reloading", "Recharge");
            if (State.Pending && State.Attached) status += Text(" · Transfer in flight", " · Transfert en vol");
            if (aimHeld) {
                Attack attack = equipped.m_shared.m_attack; Projectile prefab = attack.m_attackProjectile.GetComponent<Projectile>(); SpawnPoint(attack, out var origin, out _);
                float range = RopeRules.Range(NativeRange(attack, prefab), C.Bonus.Value, true), rope = RopeRules.Range(prefab.m_spawnOnHit.GetComponent<GrapplingPoint>().m_maxLength, C.Bonus.Value, true);
                bool valid = GrappleAim.Plan(player, origin, prefab, attack.m_projectileVel, prefab.m_ttl * (1f + C.Bonus.Value), range, rope, mask, out _, out float target);
                s.normal.textColor = valid ? Color.green : Color.red; status = valid ? $"{target:F1} m" : status; if (!valid) return;
            }
            GUI.Label(new Rect(Screen.width / 2f - 260f, Screen.height / 2f + 35f, 520f, 55f), status, s);
        }
    }
}
