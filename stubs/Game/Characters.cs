// Stand-in for the game Valheim's characters (Character, Humanoid, Player, its controller, the
// monsters' AI), so the mod runs here. Plain mechanics written from what the mod calls: walking at a
// walk or run speed, a jump, stamina, an inventory, equipping, a swing that hits what it reaches,
// picking things up and placing pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 25f;
    public HitData.DamageModifiers m_damageModifiers;

    /// <summary>Health gone; a dead monster is destroyed at the end of the frame.</summary>
    public bool IsDead() => m_health <= 0f;

    public Vector3 GetCenterPoint()
    {
        var colliders = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
        return colliders.Count > 0 ? colliders[0].bounds.center : transform.position + Vector3.up;
    }

    /// <summary>The weapon's damage, less the chop and pickaxe parts a body doesn't take.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        var d = hit.m_damage;
        // In the game, a hit passes through the character's network object, blocking and armour
        // before it reaches health. In this stub, the sum comes straight off m_health in one step.
        m_health -= hit.Physical(m_damageModifiers) + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        if (IsDead() && !(this is Player)) Destroy(gameObject);
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float amount) { }
    public virtual bool InAttack() => false;
    public bool InDodge() => false;
}

public class Humanoid : Character
{
    private const float AttackSeconds = 0.6f;
    private const float HitMoment = 0.3f;

    protected Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_attackItem;
    private float m_attackStart = -1000f;
    private bool m_attackDone = true;

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is never read, and every equipable item goes into the one right-hand
        // slot. The game chooses the slot from the item's type.
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item) || InAttack()) return false;
        m_rightItem = item;
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && ReferenceEquals(m_rightItem, item);
    public override bool InAttack() => Time.time < m_attackStart + AttackSeconds;

    /// <summary>Refused while a swing runs or without the stamina for it; otherwise the swing starts.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var attack = m_rightItem?.m_shared.m_attack;
        // target and secondaryAttack are never read, so every swing here is the item's primary
        // attack. In the game, secondaryAttack selects the secondary attack.
        if (attack == null || InAttack() || !HaveStamina(attack.m_attackStamina)) return false;
        UseStamina(attack.m_attackStamina);
        m_attackItem = m_rightItem;
        m_attackStart = Time.time;
        m_attackDone = false;
        return true;
    }

    /// <summary>How far the head is tilted down, in degrees; a swing follows it within its limit.</summary>
    protected virtual float AimPitch => 0f;

    /// <summary>At the swing's hit moment, everything its rays reach first is damaged once.</summary>
    protected void UpdateAttack()
    {
        if (m_attackDone || Time.time < m_attackStart + HitMoment) return;
        m_attackDone = true;
        var item = m_attackItem;
        var attack = item.m_shared.m_attack;
        var body = transform;
        var facing = body.forward;
        var pitched = Quaternion.AngleAxis(AimPitch, body.right) * facing;
        var dir = Vector3.RotateTowards(facing, new Vector3(facing.x, pitched.y, facing.z).normalized,
            Mathf.Deg2Rad * attack.m_maxYAngle, 10f);
        var joint = string.IsNullOrEmpty(attack.m_attackOriginJoint) || !(this is Player p) ? null
            : Utils.FindChild(p.GetVisual().transform, attack.m_attackOriginJoint);
        var origin = (joint != null ? joint : body).position + Vector3.up * attack.m_attackHeight + body.right * attack.m_attackOffset;
        var local = body.InverseTransformDirection(dir);
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character");
        var struck = new Dictionary<GameObject, Vector3>();   // each thing reached, and where a ray first landed on it
        for (var a = -attack.m_attackAngle / 2; a <= attack.m_attackAngle / 2; a += 4f)
        {
            var turn = attack.m_attackType == Attack.AttackType.Vertical ? Quaternion.Euler(a, 0, 0)
                : attack.m_attackType == Attack.AttackType.Horizontal ? Quaternion.Euler(0, -a, 0) : Quaternion.identity;
            var ray = body.TransformDirection(turn * local);
            var hits = attack.m_attackRayWidth <= 0
                ? Physics.RaycastAll(origin, ray, attack.m_attackRange, mask, QueryTriggerInteraction.Ignore)
                : Physics.SphereCastAll(origin, attack.m_attackRayWidth, ray, Math.Max(0, attack.m_attackRange - attack.m_attackRayWidth), mask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                if (hit.collider.transform.IsChildOf(body)) continue;
                var point = hit.point == Vector3.zero ? hit.collider.ClosestPoint(origin) : hit.point;
                if (attack.m_attackAngle < 180f && Vector3.Dot(point - origin, dir) <= 0f) continue;
                var target = Projectile.FindHitObject(hit.collider);
                struck.TryAdd(target, point);
                break;
            }
        }
        foreach (var (target, point) in struck)
        {
            var hit = new HitData { m_damage = item.GetDamage(), m_toolTier = item.m_shared.m_toolTier, m_dir = dir, m_point = point };
            hit.SetAttacker(this);
            var character = target.GetComponent<Character>();
            if (character != null && character != this) character.Damage(hit);
            target.GetComponent<Destructible>()?.Damage(hit);
            target.GetComponent<MineRock>()?.Damage(hit);
            target.GetComponent<MineRock5>()?.Damage(hit);
            target.GetComponent<TreeBase>()?.Damage(hit);
        }
    }

    protected ItemDrop.ItemData RightItem => m_rightItem;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NeedCultivated, NoneAvailable, BuildZone, PrivateZone, MoreSpace }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private const float Gravity = 20f;
    private const float JumpSpeed = 6f;
    private const float StaminaRegen = 10f;

    public static Player m_localPlayer;

    public Transform m_eye;
    public GameObject m_visual;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_maxStamina = 100f;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 5f;
    public float m_placeDelay = 0.4f;

    // States the host sets.
    public bool m_sitting, m_inBed, m_riding, m_attached, m_attachedToShip, m_inCutscene, m_teleporting;

    private float m_stamina = 100f;
    private float m_staminaUsedAt = -1000f;
    private Vector3 m_lookDir = Vector3.forward;
    private float m_lookPitch;
    private Vector3 m_moveDir;
    private bool m_run, m_jump;
    private float m_fall;

    private int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private int m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "Water");
    private float m_placePressedTime = -1000f;
    private float m_lastToolUseTime = -1000f;
    private bool m_noPlacementCost;
    private GameObject m_placementGhost;
    private Piece m_selectedPiece;
    private PlacementStatus m_placementStatus = PlacementStatus.NoneAvailable;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public GameObject GetVisual() => m_visual;

    public bool IsSitting() => m_sitting;
    public bool InBed() => m_inBed;
    public bool IsRiding() => m_riding;
    public bool IsAttached() => m_attached || m_attachedToShip;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position) > Ground(transform.position);

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public override void UseStamina(float amount)
    {
        m_stamina = Math.Max(0, m_stamina - amount);
        m_staminaUsedAt = Time.time;
    }

    protected override float AimPitch => m_lookPitch;

    /// <summary>Turns the look; the head's pitch follows the direction's height.</summary>
    public void SetLookDir(Vector3 dir)
    {
        var n = dir.normalized;
        if (new Vector3(n.x, 0, n.z).sqrMagnitude > 1e-6f) m_lookDir = new Vector3(n.x, 0, n.z).normalized;
        m_lookPitch = -(float)Math.Asin(Mathf.Clamp(n.y, -1, 1)) * Mathf.Rad2Deg;
    }

    public void FaceLookDirection() => transform.rotation = Quaternion.LookRotation(m_lookDir);

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only movedir, run and jump are kept, and jump is held until the next physics step uses
        // it. The attack, block, crouch, auto-run and dodge flags are dropped, though the game's
        // player acts on them.
        m_moveDir = movedir;
        m_run = run;
        m_jump |= jump;
    }

    private static float Ground(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;

    private void FixedUpdate()
    {
        // The game moves a character through a physics rigidbody. In this stub, the transform is
        // stepped directly: gravity comes from the fixed constant, and the body is snapped to the
        // ZoneSystem ground height, or to 0 when there is no ZoneSystem.
        var dt = Time.fixedDeltaTime;
        UpdateAttack();
        if (Time.time - m_staminaUsedAt > 1f)
            m_stamina = Math.Min(m_maxStamina, m_stamina + StaminaRegen * dt);

        var pos = transform.position;
        var onGround = pos.y <= Ground(pos) + 0.01f;
        if (m_moveDir.sqrMagnitude > 1e-4f)
        {
            FaceLookDirection();
            var step = transform.rotation * m_moveDir.normalized * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
            // Into something solid, the body slides along it.
            foreach (var next in new[] { pos + new Vector3(step.x, 0, step.z), pos + new Vector3(step.x, 0, 0), pos + new Vector3(0, 0, step.z) })
                if (!Blocked(next))
                {
                    pos = next;
                    break;
                }
        }
        if (m_jump && onGround) m_fall = JumpSpeed;
        m_jump = false;
        m_fall -= Gravity * dt;
        pos.y += m_fall * dt;
        var ground = Ground(pos);
        if (pos.y <= ground)
        {
            pos.y = ground;
            m_fall = 0;
        }
        transform.position = pos;
    }

    /// <summary>A solid thing where the body would stand; anything lower than a step is walked over.</summary>
    private bool Blocked(Vector3 at)
    {
        var hits = new Collider[16];
        var n = Physics.OverlapCapsuleNonAlloc(at + Vector3.up * 0.6f, at + Vector3.up * 1.5f, 0.3f, hits,
            LayerMask.GetMask("Default", "static_solid", "piece", "vehicle"));
        return hits.Take(n).Any(c => !c.isTrigger && !c.transform.IsChildOf(transform));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt)
    {
        var pickable = go.GetComponentInParent<Pickable>();
        if (pickable != null)
        {
            pickable.Interact(this);
            return;
        }
        var drop = go.GetComponentInParent<ItemDrop>();
        if (drop != null && m_inventory.CanAddItem(drop.m_itemData))
        {
            m_inventory.AddItem(drop.m_itemData.Clone());
            Destroy(drop.gameObject);
        }
    }

    // ---- building --------------------------------------------------------------------------

    private PieceTable Table => RightItem?.m_shared.m_buildPieces;

    public bool InPlaceMode() => Table != null;
    public bool IsPieceAvailable(Piece piece) => Table != null && Table.m_pieces.Contains(piece.gameObject);
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public bool SetSelectedPiece(Piece piece)
    {
        if (!IsPieceAvailable(piece)) return false;
        if (m_selectedPiece != piece) DropGhost();
        m_selectedPiece = piece;
        return true;
    }

    private void DropGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
    }

    /// <summary>The point the eye looks at within placing reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        var look = Quaternion.AngleAxis(m_lookPitch, transform.right) * m_lookDir;
        if (!Physics.Raycast(m_eye.position, look, out var hit, m_maxPlaceDistance, water ? m_placeWaterRayMask : m_placeRayMask))
            return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    /// <summary>The ghost follows the aim; a recent press places the piece once the tool is ready again.</summary>
    private void Update()
    {
        var selected = m_selectedPiece != null && IsPieceAvailable(m_selectedPiece) ? m_selectedPiece : null;
        if (selected == null)
        {
            DropGhost();
            m_placementStatus = PlacementStatus.NoneAvailable;
            return;
        }
        if (m_placementGhost == null)
        {
            m_placementGhost = Instantiate(selected.gameObject);
            foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        if (PieceRayTest(out var point, out _, out _, out var heightmap, out _, false))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = point;
            var op = selected.GetComponent<TerrainOp>();
            m_placementStatus = op != null && heightmap == null ? PlacementStatus.Invalid
                : selected.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point)) ? PlacementStatus.NeedCultivated
                : PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoneAvailable;
        }

        if (Time.time - m_placePressedTime > 0.1f || Time.time - m_lastToolUseTime <= m_placeDelay) return;
        m_placePressedTime = -1000f;
        var stamina = RightItem.m_shared.m_attack?.m_attackStamina ?? 0f;
        if (m_placementStatus != PlacementStatus.Valid || !HaveStamina(stamina)
            || !m_noPlacementCost && !HaveRequirements(selected, RequirementMode.CanBuild))
            return;
        var terrain = selected.GetComponent<TerrainOp>();
        if (terrain != null) heightmap.Paint(point, terrain.m_settings);
        else Instantiate(selected.gameObject, point, Quaternion.LookRotation(m_lookDir));
        if (!m_noPlacementCost)
            foreach (var r in selected.m_resources.Where(r => r.m_resItem != null))
                m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        UseStamina(stamina);
        m_lastToolUseTime = Time.time;
    }
}

/// <summary>The human's keys, turned into the player's controls every physics step.</summary>
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        var player = GetComponent<Player>();
        if (player == null) return;
        // The game's controller reads the player's mapped buttons and the attack and look inputs.
        // Here only W, A, S, D, Space and Left Shift are read, as raw keys, and no look or attack
        // reaches the player.
        var move = new Vector3((ZInput.GetKey(KeyCode.D) ? 1 : 0) - (ZInput.GetKey(KeyCode.A) ? 1 : 0), 0,
            (ZInput.GetKey(KeyCode.W) ? 1 : 0) - (ZInput.GetKey(KeyCode.S) ? 1 : 0));
        player.SetControls(move, false, false, false, false, false, false, ZInput.GetKey(KeyCode.Space), false,
            ZInput.GetKey(KeyCode.LeftShift), false, false);
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public static List<BaseAI> GetAllInstances() => s_instances;

    /// <summary>Different factions are enemies; animals are nobody's.</summary>
    public static bool IsEnemy(Character a, Character b) =>
        a.m_faction != b.m_faction && a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg;

    protected virtual void Awake() => s_instances.Add(this);
    protected virtual void OnDestroy() => s_instances.Remove(this);
}

public class MonsterAI : BaseAI
{
    public bool m_alerted;
    public Character m_targetCreature;
    public float m_viewRange = 6f;
    public float m_speed = 3f;

    /// <summary>Alerted, it comes at the player it sees, up to arm's length.</summary>
    private void FixedUpdate()
    {
        var player = Player.m_localPlayer;
        var me = GetComponent<Character>();
        if (!m_alerted || player == null || me == null || me.IsDead()) return;
        var to = player.transform.position - transform.position;
        to.y = 0;
        if (to.magnitude > m_viewRange) return;
        m_targetCreature = player;
        if (to.magnitude > 1.3f)
            transform.position += to.normalized * Math.Min(m_speed * Time.fixedDeltaTime, to.magnitude - 1.3f);
    }

    public bool IsAlerted() => m_alerted;
    public Character GetTargetCreature() => m_targetCreature;
}

public class Inventory
{
    public int m_width = 8;
    public int m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        return Room(data.m_shared) >= (stack < 0 ? data.m_stack : stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item.m_shared) >= (stack < 0 ? item.m_stack : stack);

    /// <summary>How many more fit: the room left on its stacks and in the empty slots.</summary>
    private int Room(ItemDrop.ItemData.SharedData shared) =>
        m_inventory.Where(i => i.m_shared.m_name == shared.m_name).Sum(i => Math.Max(0, shared.m_maxStackSize - i.m_stack))
        + (m_width * m_height - m_inventory.Count) * shared.m_maxStackSize;

    /// <summary>Onto its stacks first, then into empty slots; false when it doesn't all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            var moved = Math.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            var taken = Math.Min(amount, stack.m_stack);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack == 0) m_inventory.Remove(stack);
        }
    }
}
