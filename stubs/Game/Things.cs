// Stand-in for the game Valheim's items and world things (item drops, pickables, pieces, plants,
// rocks, trees, the damage they take), so the mod runs here. Plain rules written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_maxYAngle = 45f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackRayWidth;
    public string m_attackOriginJoint = "";
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    private Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;

    /// <summary>The plain, blunt, slash and pierce damage, each after its modifier.</summary>
    internal float Physical(DamageModifiers m) =>
        m_damage.m_damage + m_damage.m_blunt * Scale(m.m_blunt) + m_damage.m_slash * Scale(m.m_slash) + m_damage.m_pierce * Scale(m.m_pierce);

    internal static float Scale(DamageModifier m) => m switch
    {
        DamageModifier.Immune or DamageModifier.Ignore => 0f,
        DamageModifier.Resistant => 0.5f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        _ => 1f,
    };

    /// <summary>A tool's part of the damage: nothing below the thing's tier.</summary>
    internal float Tool(float amount, DamageModifier m, int minTier) => m_toolTier >= minTier ? amount * Scale(m) : 0f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>An item that is part of a built piece, like one on a stand.</summary>
    public bool IsPiece() => GetComponent<Piece>() != null;

    internal override void Cloned() => m_itemData = m_itemData.Clone();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Tool or ItemType.Torch;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    private bool m_picked;
    private double m_pickedAt;

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked;

    /// <summary>The item goes into the pack; one that never grows back goes away.</summary>
    public bool Interact(Humanoid character)
    {
        // The picked item goes straight into the pack here, and only when it fits, whereas the
        // game's Pickable drops the item on the ground beside the plant.
        if (m_picked || !character.GetInventory().CanAddItem(m_itemPrefab, m_amount)) return false;
        var item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = m_amount;
        character.GetInventory().AddItem(item);
        m_picked = true;
        m_pickedAt = Time.timeAsDouble;
        if (m_respawnTimeMinutes <= 0) Destroy(gameObject);
        return true;
    }

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0 && Time.timeAsDouble - m_pickedAt >= m_respawnTimeMinutes * 60)
            m_picked = false;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public float m_extraPlacementDistance;
    public bool m_cultivatedGroundOnly;
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 0.5f;
    }

    public Settings m_settings = new Settings();
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    /// <summary>No other plant and nothing solid within the grow radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGrowSpace()
    {
        var hits = new Collider[32];
        var at = transform.position;
        var n = Physics.OverlapCapsuleNonAlloc(at, at, m_growRadius, hits,
            LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid"));
        var solid = LayerMask.GetMask("Default", "static_solid", "piece");
        return !hits.Take(n).Any(c => !c.isTrigger && !c.transform.IsChildOf(transform)
            && (c.GetComponentInParent<Plant>() != null || (solid & 1 << c.gameObject.layer) != 0));
    }
}

public class Destructible : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        var d = hit.m_damage;
        m_health -= hit.Physical(m_damages) + hit.Tool(d.m_chop, m_damages.m_chop, m_minToolTier)
                    + hit.Tool(d.m_pickaxe, m_damages.m_pickaxe, m_minToolTier);
        if (m_health <= 0) Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 40f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;

    /// <summary>Only a pickaxe of the rock's tier or better wears it down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.Tool(hit.m_damage.m_pickaxe, m_damageModifiers.m_pickaxe, m_minToolTier);
        if (m_health <= 0) Destroy(gameObject);
    }
}

/// <summary>A big rock that breaks part by part: its parts are child colliders, each with this health.</summary>
public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 30f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    private Dictionary<Collider, float> m_partHealth;

    /// <summary>Wears down the part the hit landed on; a part at 0 is switched off, and the rock goes with its last part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        var parts = GetComponentsInChildren<Collider>();
        if (parts.Length == 0) return;
        var part = parts.MinBy(c => Vector3.Distance(c.ClosestPoint(hit.m_point), hit.m_point));
        m_partHealth ??= new Dictionary<Collider, float>();
        var health = m_partHealth[part] = m_partHealth.GetValueOrDefault(part, m_health)
            - hit.Tool(hit.m_damage.m_pickaxe, m_damageModifiers.m_pickaxe, m_minToolTier);
        if (health > 0) return;
        part.gameObject.SetActive(false);
        if (parts.Length == 1) Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;

    /// <summary>Only chopping fells it.</summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.Tool(hit.m_damage.m_chop, m_damageModifiers.m_chop, m_minToolTier);
        if (m_health <= 0) Destroy(gameObject);
    }
}

public class Projectile : MonoBehaviour
{
    /// <summary>The thing a collider belongs to: the nearest parent that takes damage, else the root.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        for (var t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<Character>() != null || t.GetComponent<Destructible>() != null || t.GetComponent<MineRock>() != null
                || t.GetComponent<MineRock5>() != null || t.GetComponent<TreeBase>() != null)
                return t.gameObject;
        return collider.transform.root.gameObject;
    }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// <summary>"Beech1(Clone)" is "Beech1".</summary>
    public static string GetPrefabName(GameObject go)
    {
        var at = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return at >= 0 ? go.name.Substring(0, at) : go.name;
    }

    /// <summary>
    /// The searchType argument is passed down but never changes the order, so the search here is
    /// always depth-first: a child's whole subtree is searched before its next sibling. In the
    /// game, BreadthFirst checks all children of one level before going deeper.
    /// </summary>
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var deeper = FindChild(child, name, searchType);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
