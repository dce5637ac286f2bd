// Stand-in for the game's items, attacks, hit data, effects, inventory and status effects: the
// fields the plug-in reads and writes, with plain behaviour.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public DamageTypes GetDamage() => m_shared.m_damages;
    }

    public class SharedData
    {
        public Attack m_attack = new Attack();
        public DamageTypes m_damages;
        public bool m_useDurability = true, m_blockable, m_dodgeable;
        public float m_useDurabilityDrain = 1f, m_attackForce, m_backstabBonus;
        public int m_toolTier, m_skillType;
        public EffectList m_triggerEffect = new EffectList();
    }
}

public class Attack
{
    public GameObject m_attackProjectile;
    public string m_attackOriginJoint = "";
    public float m_attackHeight, m_attackRange, m_attackOffset, m_launchAngle, m_projectileVel, m_attackHitNoise, m_forceMultiplier = 1f;
    public EffectList m_triggerEffect = new EffectList();
}

public struct DamageTypes
{
    public float m_pierce;
    public void Add(DamageTypes other, int multiplier) { m_pierce += other.m_pierce * multiplier; }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit }
    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus;
    public bool m_blockable, m_dodgeable;
    public int m_skill;
    public HitType m_hitType;
    public Character m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
}

/// <summary>Effects are sound and particles, which the stand-in does not have: nothing spawns.</summary>
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) => new GameObject[0];
}

public class Inventory
{
    /// <summary>Stand-in only: what the inventory holds.</summary>
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public class StatusEffect : Object
{
    public int NameHash() => name.GetHashCode();
}

public class SE_Stats : StatusEffect { }

public class SEMan
{
    /// <summary>Stand-in only: the effects on the character.</summary>
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public bool RemoveStatusEffect(int nameHash, bool quiet) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash) > 0;
}
