// Stand-in for the game's characters (Character, Humanoid, Player), its player controller and
// its input: plain state with the defaults of a healthy, idle, local player, and behaviour only
// where a job needs it. Methods that the plug-in patches are kept out of inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    /// <summary>Stand-in only: the game's buttons held now.</summary>
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static bool GetButton(string name) => Held.Contains(name);
}

public struct ZDOID { }

public class Character : MonoBehaviour
{
    /// <summary>Stand-in only: where the host has the character look.</summary>
    public Vector3 m_lookDir = Vector3.forward;
    public GameObject m_visual;
    protected bool m_blocking, m_dead;
    float m_maxAirAltitude;
    bool m_groundContact;
    protected Rigidbody m_body;

    protected virtual void Awake() { m_body = GetComponent<Rigidbody>(); }

    protected virtual void FixedUpdate() { UpdateMotion(Time.fixedDeltaTime); }

    /// <summary>Tracks ground contact (ground within 0.05 m below) and the peak height of the fall;
    /// on the ground, with no move input in the stand-in, the character stops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMotion(float dt)
    {
        m_groundContact = m_body && m_body.SweepTest(Vector3.down, out _, .05f, QueryTriggerInteraction.Ignore);
        if (m_groundContact) m_body.linearVelocity = new Vector3(0f, m_body.linearVelocity.y, 0f);
        float y = transform.position.y;
        m_maxAirAltitude = m_groundContact ? y : Mathf.Max(m_maxAirAltitude, y);
    }

    public bool IsOnGround() => m_groundContact;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => false;
    public bool InIntro() => false;
    public bool IsDebugFlying() => false;
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool InMinorAction() => false;
    public bool IsAttached() => false;
    public bool IsStaggering() => false;
    public bool IsKnockedBack() => false;
    public bool CanMove() => true;
    public bool IsEncumbered() => false;
    public bool IsBlocking() => m_blocking;
    public virtual bool HaveStamina(float amount) => true;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetHeight() / 2f;
    public float GetHeight() => 1.8f;
    public float GetRadius() => .4f;
    public ZDOID GetZDOID() => default;
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public SEMan GetSEMan() => m_seman;
    readonly SEMan m_seman = new SEMan();

    public void ForceJump(Vector3 velocity, bool resetMotion)
    {
        if (m_body) m_body.linearVelocity = velocity;
    }
}

public class Humanoid : Character
{
    /// <summary>Stand-in only: the item in hand, which the host equips.</summary>
    public ItemDrop.ItemData m_leftItem;
    readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() => m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => GetComponentInChildren<VisEquipment>();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f, m_maxStamina = 100f;
    public float m_grapplingStaminaDrain = 5f, m_grappling;
    float m_staminaRegenTimer;
    /// <summary>Stand-in only: what the game did with the input and the weapon.</summary>
    public bool m_attackInput, m_secondaryAttackInput, m_weaponLoaded;
    public int m_reloadsQueued, m_interactions;

    protected override void Awake() { base.Awake(); m_localPlayer = this; }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateStats(Time.fixedDeltaTime);
    }

    void Update()
    {
        if (GetCurrentWeapon() != null && !IsWeaponLoaded()) QueueReloadAction();
        if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) Interact(null, false, false);
    }

    /// <summary>After the regen timer runs out, stamina comes back at 6 a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * dt);
    }

    public override bool HaveStamina(float amount) => m_stamina >= amount;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_attackInput = attack; m_secondaryAttackInput = secondaryAttack; m_blocking = block;
        if (jump && IsOnGround() && m_body)
        {
            m_body.linearVelocity += Vector3.up * 6f;
            OnJump();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnJump() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void QueueReloadAction() { m_reloadsQueued++; m_weaponLoaded = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWeaponLoaded() => m_weaponLoaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) { m_interactions++; return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos; transform.rotation = rot;
        if (m_body) m_body.linearVelocity = Vector3.zero;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { m_dead = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

/// <summary>Hands the held buttons to the player each fixed step while input is taken; the jump
/// counts on the step it is pressed.</summary>
public class PlayerController : MonoBehaviour
{
    public static bool HasInputDelay => false;
    /// <summary>Stand-in only: a menu is open and the game takes no input.</summary>
    public bool m_menuOpen;
    bool m_jumpWasHeld;

    bool TakeInput(bool look) => !m_menuOpen;
    bool InInventoryEtc() => false;

    void FixedUpdate()
    {
        bool jump = ZInput.GetButton("Jump"), jumpPressed = jump && !m_jumpWasHeld;
        m_jumpWasHeld = jump;
        if (!TakeInput(false)) return;
        bool attack = ZInput.GetButton("Attack"), secondary = ZInput.GetButton("SecondaryAttack"), block = ZInput.GetButton("Block");
        GetComponent<Player>().SetControls(Vector3.zero, attack, attack, secondary, secondary, block, block, jumpPressed, false, false, false, false);
    }
}
