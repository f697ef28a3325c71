// Stand-in of Valheim, written from the mod's calls: characters, the player, their AI, hits and the things that take damage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDestructible { void Damage(HitData hit); }

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        /// <summary>What hurts a creature or a building: everything but the chop and pickaxe damage, which are for trees and rocks.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }
    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_ranged;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() => ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_attacker) is GameObject go ? go.GetComponent<Character>() : null;
}

internal static class Net
{
    /// <summary>A networked object goes through the scene, with its ZDO; any other object plainly.</summary>
    public static void Destroy(GameObject go)
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }
    /// <summary>Health lowered by a hit's share; at zero the object is destroyed.</summary>
    public static void Take(MonoBehaviour target, ref float health, float damage)
    {
        if (damage <= 0f || health <= 0f) return;
        health -= damage;
        if (health <= 0f) Destroy(target.gameObject);
    }
    public static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform c in t)
            if (FindDeep(c, name) is Transform found) return found;
        return null;
    }
}

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_flying;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_crouchSpeed = 1f;
    public float m_jumpForce = 8f;
    public Animator m_animator;
    protected GameObject m_visual;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected bool m_run, m_crouch;
    private Transform m_eye;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private Vector3 m_velocity, m_airVelocity;
    private bool m_onGround, m_teleporting;
    private Rigidbody m_groundBody;
    private Transform m_platform;
    private Vector3 m_platformPoint, m_platformLocal;
    private float m_localHealth = float.NaN;
    private float m_attackEnd;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        m_visual = transform.Find("Visual")?.gameObject;
        m_eye = Net.FindDeep(transform, "EyePos");
        m_lookDir = transform.forward;
        if (m_flying && m_body != null) m_body.useGravity = false;
    }
    protected virtual void OnEnable() => s_characters.Add(this);
    protected virtual void OnDisable() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => m_name;

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : float.IsNaN(m_localHealth) ? m_health : m_localHealth;
    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        else m_localHealth = health;
    }
    public bool IsDead() => GetHealth() <= 0f;
    protected virtual bool InGodMode() => false;

    /// <summary>Health down by the hit's damage; at none left the character dies and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead() || InGodMode()) return;
        // The hit's total comes off health as it is. Valheim first applies the character's damage
        // modifiers, armor and blocking, and its hits also stagger and push; none of that happens
        // here.
        float damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0f) return;
        foreach (var ai in GetComponents<BaseAI>()) if (ai.m_aggravatable) ai.SetAggravated(true);
        SetHealth(GetHealth() - damage);
        if (IsDead()) OnDeath();
    }
    protected virtual void OnDeath() => Net.Destroy(gameObject);

    public Vector3 GetCenterPoint() { var c = GetComponent<Collider>(); return c != null ? c.bounds.center : transform.position + Vector3.up; }
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.7f;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : m_velocity;
    public bool IsOnGround() => m_onGround;
    public virtual bool IsAttached() => false;
    public virtual void AttachStop() { }
    public bool IsTeleporting() => m_teleporting;
    public bool IsPlayer() => this is Player;
    public virtual bool IsEncumbered() => false;
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    public virtual Ship GetStandingOnShip() => m_onGround && m_groundBody != null ? m_groundBody.GetComponent<Ship>() : null;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_velocity = m_airVelocity = Vector3.zero;
        m_platform = null;
        SetLookDir(rot * Vector3.forward);
        m_teleporting = true;
        return true;
    }

    public virtual Vector3 GetLookDir() => m_lookDir;
    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void Jump()
    {
        if (!m_onGround) return;
        if (m_body != null) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, m_jumpForce, m_body.linearVelocity.z);
        else m_velocity.y = m_jumpForce;
        m_onGround = false;
    }

    /// <summary>Whether the target's centre is within 3 m of this body.</summary>
    internal bool InReach(Character target)
    {
        var p = target.GetCenterPoint();
        var body = GetComponent<Collider>();
        return Vector3.Distance(body != null ? body.ClosestPoint(p) : GetCenterPoint(), p) < 3f;
    }

    protected virtual HitData.DamageTypes GetAttackDamage() => new HitData.DamageTypes { m_blunt = 5f };

    /// <summary>A swing: the target, or what stands in reach in front, takes the attack's damage.</summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || Time.time < m_attackEnd) return false;
        // Swings are spaced by a fixed 0.8 s, and the hit lands at once. In Valheim the weapon's
        // attack runs with its own animation, timing and stamina cost.
        m_attackEnd = Time.time + 0.8f;
        var origin = GetCenterPoint();
        IDestructible victim = target != null && target != this && InReach(target) ? target : null;
        victim ??= Physics.OverlapSphere(origin + transform.forward * 1.2f, 1.2f)
            .Where(c => !c.transform.IsChildOf(transform))
            .Select(c => c.GetComponentInParent<IDestructible>()).FirstOrDefault(d => d != null);
        if (victim == null) return true;
        var hit = new HitData { m_damage = GetAttackDamage(), m_point = origin + transform.forward, m_dir = transform.forward, m_pushForce = 10f };
        hit.SetAttacker(this);
        victim.Damage(hit);
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool skipIfAlreadyShown = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, skipIfAlreadyShown);
    }

    /// <summary>The highest ground under the feet: the terrain, or a collider at most a step above them.</summary>
    private float GroundBelow(Vector3 p, out Collider collider)
    {
        collider = null;
        float h = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : WorldGenerator.HeightFunc(p.x, p.z);
        foreach (var hit in Physics.RaycastAll(p + Vector3.up * 0.7f, Vector3.down, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.collider != Physics.Ground && !hit.collider.transform.IsChildOf(transform) && hit.point.y > h)
            {
                h = hit.point.y;
                collider = hit.collider;
            }
        return h;
    }

    /// <summary>Walks along the move direction, faces the look direction, stands on the ground (what it stands on carries it along),
    /// and falls keeping the speed it had when it left the ground.</summary>
    protected virtual void FixedUpdate()
    {
        m_teleporting = false;
        var platform = m_platform;
        m_platform = null;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() || IsDead() || IsAttached()) return;
        if (m_body != null && m_body.isKinematic) return;
        float dt = Time.fixedDeltaTime;
        var platformVelocity = Vector3.zero;
        if (platform != null)
        {
            var moved = platform.TransformPoint(m_platformLocal) - m_platformPoint;
            transform.position += moved;
            platformVelocity = moved / dt;
        }
        var look = GetLookDir();
        look.y = 0f;
        if (look.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(look.normalized);
        var move = m_moveDir;
        if (!m_flying) move.y = 0f;
        if (move.sqrMagnitude > 1f) move.Normalize();
        var hv = move * (m_crouch ? m_crouchSpeed : m_run ? m_runSpeed : m_walkSpeed);
        var v = GetVelocity();
        if (m_flying) v = hv;
        else
        {
            float ground = GroundBelow(transform.position, out var groundCollider);
            m_onGround = v.y <= 0.01f && transform.position.y <= ground + 0.3f;
            m_groundBody = m_onGround && groundCollider != null ? groundCollider.attachedRigidbody : null;
            if (m_onGround)
            {
                transform.position = new Vector3(transform.position.x, ground, transform.position.z);
                v = hv;
                m_airVelocity = hv + platformVelocity;
                if (groundCollider != null) m_platform = groundCollider.transform;
            }
            else
            {
                if (m_body == null || !m_body.useGravity) v.y += Physics.gravity.y * dt;
                v = new Vector3(m_airVelocity.x, v.y, m_airVelocity.z);
            }
        }
        if (m_platform != null)
        {
            m_platformPoint = transform.position;
            m_platformLocal = m_platform.InverseTransformPoint(m_platformPoint);
        }
        if (m_animator != null) m_animator.SetFloat("forward", hv.magnitude);
        if (m_body != null) m_body.linearVelocity = v;
        else
        {
            m_velocity = v;
            transform.position += v * dt;
        }
    }
}

public class Humanoid : Character
{
    public GameObject[] m_randomShield = new GameObject[0];
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>On its first spawn it gets one of its random shields, equipped.</summary>
    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool("defaultItems")) return;
        m_nview.GetZDO().Set("defaultItems", true);
        var choices = m_randomShield.Where(p => p != null && p.GetComponent<ItemDrop>() != null).ToArray();
        if (choices.Length == 0) return;
        var prefab = choices[UnityEngine.Random.Range(0, choices.Length)];
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item)) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    protected override HitData.DamageTypes GetAttackDamage() => m_rightItem != null ? m_rightItem.m_shared.m_damages : base.GetAttackDamage();

    private static bool TwoHanded(ItemDrop.ItemData i) => i != null && i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (TwoHanded(item) || TwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                if (TwoHanded(item) || TwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null &&
        (m_rightItem == item || m_leftItem == item || m_helmetItem == item || m_chestItem == item || m_legItem == item || m_shoulderItem == item || m_utilityItem == item);

    /// <summary>An item used from the inventory: equipped, or put away when it already is.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    private static string PrefabOf(ItemDrop.ItemData i) => i != null && i.m_dropPrefab != null ? i.m_dropPrefab.name : "";
    private void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(PrefabOf(m_rightItem));
        m_visEquipment.SetLeftItem(PrefabOf(m_leftItem));
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 50f;
    public float m_maxCarryWeight = 300f;
    private Quaternion m_lookYaw = Quaternion.identity;
    private float m_lookPitch;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;
    private Piece m_selectedPiece;
    private int m_placeRotation;
    private bool m_godMode, m_ghostMode, m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private ShipControlls m_shipControl;
    private GameObject m_hovering;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("playerID") == 0L)
            m_nview.GetZDO().Set("playerID", ZDOMan.GetSessionID());
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID") : 0L;
    public GameObject GetHoverObject() => m_hovering;

    public override Vector3 GetLookDir() => m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        var e = Quaternion.LookRotation(dir).eulerAngles;
        m_lookYaw = Quaternion.Euler(0f, e.y, 0f);
        m_lookPitch = Mathf.DeltaAngle(0f, e.x);
    }

    /// <summary>The debug flight: no gravity, Jump and Crouch go up and down.</summary>
    public bool ToggleDebugFly()
    {
        m_flying = !m_flying;
        if (m_body != null) m_body.useGravity = !m_flying;
        return m_flying;
    }

    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    protected override bool InGodMode() => m_godMode;
    public override bool IsEncumbered() => GetInventory().GetTotalWeight() > m_maxCarryWeight;

    public void StartEmote(string emote, bool oneshot = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("emote", emote);
        zdo.Set("emote_oneshot", oneshot);
        zdo.Set("emoteID", zdo.GetInt("emoteID") + 1);
    }

    // ---------------------------------------------------------------- attaching and ships ---

    public void AttachStart(Transform attachPoint, Vector3 detachOffset, ShipControlls shipControl = null)
    {
        if (m_attached) AttachStop();
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_shipControl = shipControl;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }
    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_shipControl != null;
    public Ship GetControlledShip() => m_attached && m_shipControl != null ? m_shipControl.m_ship : null;
    public override Ship GetStandingOnShip() => GetControlledShip() ?? base.GetStandingOnShip();
    public override void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
        var controls = m_shipControl;
        m_shipControl = null;
        if (controls != null) controls.OnUseStop(this);
    }
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        AttachStop();
        return base.TeleportTo(pos, rot, distantTeleport);
    }

    protected override void FixedUpdate()
    {
        if (m_attached && m_attachPoint == null) AttachStop();
        if (m_attached)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
        }
        base.FixedUpdate();
    }

    // ---------------------------------------------------------------- controls ---

    /// <summary>The local player's buttons, each frame: moving, the helm, using, the hotbar and building.</summary>
    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        foreach (var item in GetInventory().GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        float up = m_flying ? (ZInput.GetButton("Jump") ? 1f : 0f) - (ZInput.GetButton("Crouch") ? 1f : 0f) : 0f;
        var input = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), up,
            (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        var ship = GetControlledShip();
        var movedir = (ship != null ? ship.transform.rotation : m_lookYaw) * Vector3.ClampMagnitude(input, 1f);
        bool placing = InPlaceMode();
        SetControls(movedir, !placing && ZInput.GetButtonDown("Attack"), !placing && ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"),
            ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
        UpdateHover();
        if (ZInput.GetButtonDown("Use") && IsAttached()) AttachStop();
        else if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        for (int i = 1; i <= 8; i++)
        {
            if (!ZInput.GetButtonDown("Hotbar" + i) || GetInventory().GetItemAt(i - 1, 0) is not ItemDrop.ItemData item) continue;
            var target = m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
            if (target == null || !target.UseItem(this, item)) UseItem(GetInventory(), item, false);
        }
        if (placing)
        {
            UpdatePlacementGhost(false);
            if (ZInput.GetButtonDown("Attack")) PlacePiece();
            if (ZInput.GetButtonDown("Remove")) RemovePiece();
        }
        else if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
    }

    /// <summary>What the eye looks at within reach.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        foreach (var hit in Physics.RaycastAll(GetEyePoint(), GetLookDir(), m_maxInteractDistance).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            m_hovering = hit.collider.gameObject;
            break;
        }
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsAttachedToShip())
        {
            m_shipControl.ApplyControlls(movedir);
            if (jump) AttachStop();
            return;
        }
        if (m_attached && (jump || movedir.sqrMagnitude > 0.01f)) AttachStop();
        SetMoveDir(movedir);
        m_run = run || autoRun;
        m_crouch = crouch;
        if (jump) Jump();
        if (dodge && m_body != null && IsOnGround())
            m_body.linearVelocity += (movedir.sqrMagnitude > 0.01f ? movedir.normalized : -transform.forward) * 6f;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public override bool StartAttack(Character target, bool secondaryAttack) => !InPlaceMode() && !IsAttached() && base.StartAttack(target, secondaryAttack);

    // ---------------------------------------------------------------- building ---

    public bool InPlaceMode() => GetRightItem() is ItemDrop.ItemData tool && tool.m_shared.m_buildPieces != null;

    /// <summary>Chooses a piece of the equipped tool's table, as the build menu does.</summary>
    public bool SetSelectedPiece(Piece piece)
    {
        var table = GetRightItem()?.m_shared.m_buildPieces;
        if (piece == null || table == null || !table.m_pieces.Contains(piece.gameObject) || ObjectDB.instance == null || !ObjectDB.instance.BuildPieces().Contains(piece)
            || !HaveRequirements(piece, RequirementMode.IsKnown)) return false;
        m_selectedPiece = piece;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
            return piece.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        return mode == RequirementMode.CanAlmostBuild ||
               piece.m_resources.All(r => r.m_resItem == null || GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    /// <summary>A ray from the eye along the look, up to the placing distance; with water, the sea's surface stops it too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Vector3 eye = GetEyePoint(), dir = GetLookDir();
        foreach (var hit in Physics.RaycastAll(eye, dir, m_maxPlaceDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponentInParent<Heightmap>();
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (water && point.y < sea && dir.y < 0f)
            {
                point = eye + dir * ((sea - eye.y) / dir.y);
                normal = Vector3.up;
                piece = null;
                heightmap = null;
            }
            return true;
        }
        return false;
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>The selected piece's ghost where the ray meets something, and whether it may be built there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_selectedPiece == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_selectedPiece.gameObject.name) SetupPlacementGhost();
        if (!PieceRayTest(out var point, out _, out _, out var heightmap, out _, m_selectedPiece.m_waterPiece))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotation * 22.5f, 0f));
        var p = m_selectedPiece;
        var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Heightmap.Biome.None;
        var station = p.m_craftingStation;
        m_placementStatus =
            p.m_onlyInBiome != Heightmap.Biome.None && (p.m_onlyInBiome & biome) == 0 ? PlacementStatus.WrongBiome
            : p.m_noInWater && ZoneSystem.instance != null && point.y < ZoneSystem.instance.m_waterLevel ? PlacementStatus.Invalid
            : p.m_groundOnly && heightmap == null ? PlacementStatus.Invalid
            : station != null && CraftingStation.HaveBuildStationInRange(station.m_name, point) == null ? PlacementStatus.ExtensionMissingStation
            : !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(m_selectedPiece.gameObject);
            m_placementGhost.SetActive(true);
        }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = m_selectedPiece.gameObject.name;
        foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (var b in m_placementGhost.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(b);
    }

    /// <summary>Takes down the piece looked at, when the piece may be removed and no ward keeps the player out.</summary>
    private void RemovePiece()
    {
        if (PieceRayTest(out _, out _, out var piece, out _, out _, false) && piece != null && piece.m_canBeRemoved
            && PrivateArea.CheckAccess(piece.transform.position)) Net.Destroy(piece.gameObject);
    }

    /// <summary>Builds the selected piece where its ghost stands, paying its resources.</summary>
    private bool PlacePiece()
    {
        var piece = m_selectedPiece;
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        if (m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        foreach (var r in piece.m_resources.Where(r => r.m_resItem != null))
            GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        var t = m_placementGhost.transform;
        var go = Instantiate(piece.gameObject, t.position, t.rotation);
        go.GetComponent<Piece>()?.SetCreator(GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        piece.m_placeEffect?.Create(t.position, t.rotation, go.transform);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 20f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public bool m_aggravatable;
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_aggravated;
    private Vector3 m_spawnPoint, m_randomMoveTarget;
    private float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = transform.position;
    }
    private void OnDisable() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }
    public void SetAggravated(bool aggravated) => m_aggravated = aggravated;

    protected virtual bool UpdateAI(float dt)
    {
        RandomMovement(dt);
        return true;
    }

    /// <summary>Wanders to a random spot within its range of where it spawned, a new one every few seconds.</summary>
    protected void RandomMovement(float dt)
    {
        if ((m_randomMoveTimer -= dt) <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            var r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(m_randomMoveTarget, 0.5f);
    }

    /// <summary>Walks towards a point, or flies straight at it; true once within the stop distance.</summary>
    protected bool MoveTo(Vector3 target, float stopDistance)
    {
        var d = target - transform.position;
        if (!m_character.m_flying) d.y = 0f;
        if (d.magnitude <= stopDistance)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        m_character.SetMoveDir(d.normalized);
        m_character.SetLookDir(d.normalized);
        return false;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_attackPlayerObjects = true;
    public bool m_enableHuntPlayer;
    public bool m_sleeping;

    /// <summary>Sleeps until a player comes within its alert range; hunts and hits a player it sees (hostile kinds, or any it angered),
    /// a flyer flying its body's centre at the player's and hitting once he is in reach; otherwise wanders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        var me = transform.position;
        // Only players are ever targets here, picked by distance alone, with no line-of-sight
        // check. Valheim's MonsterAI also attacks other characters of hostile factions and must
        // see or hear its target first.
        var player = Character.GetAllCharacters().OfType<Player>().Where(p => !p.IsDead() && !p.InGhostMode())
            .OrderBy(p => Vector3.Distance(p.transform.position, me)).FirstOrDefault();
        float dist = player != null ? Vector3.Distance(player.transform.position, me) : float.MaxValue;
        if (m_sleeping)
        {
            if (dist > m_alertRange)
            {
                m_character.SetMoveDir(Vector3.zero);
                return true;
            }
            m_sleeping = false;
        }
        var f = m_character.m_faction;
        bool hostile = m_aggravated || f != Character.Faction.Players && f != Character.Faction.AnimalsVeg && f != Character.Faction.Dverger;
        if (player != null && hostile && (dist <= Mathf.Max(m_viewRange, m_hearRange) || m_enableHuntPlayer))
        {
            var at = m_character.m_flying ? player.GetCenterPoint() - m_character.GetCenterPoint() + me : player.transform.position;
            if (MoveTo(at, 1.5f) || m_character.m_flying && m_character.InReach(player)) m_character.StartAttack(player, false);
            return true;
        }
        RandomMovement(dt);
        return true;
    }
}

public class CharacterDrop : MonoBehaviour { }
public class NpcTalk : MonoBehaviour { }
public class StaticTarget : MonoBehaviour { }

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Pickaxes = 12 }
}

/// <summary>What a character shows in its hands: the model of the equipped item, made in the hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    private string m_rightItem = "";
    private string m_leftItem = "";
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;

    public void SetRightItem(string name)
    {
        if (name == m_rightItem && (name == "" || m_rightItemInstance != null)) return;
        m_rightItem = name;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = AttachItem(name, m_rightHand);
    }
    public void SetLeftItem(string name)
    {
        if (name == m_leftItem && (name == "" || m_leftItemInstance != null)) return;
        m_leftItem = name;
        if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
        m_leftItemInstance = AttachItem(name, m_leftHand);
    }

    /// <summary>The item's "attach" model (or the whole prefab), in the hand, with nothing networked or falling.</summary>
    private GameObject AttachItem(string name, Transform hand)
    {
        var prefab = name != "" && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        var model = prefab.transform.Find("attach")?.gameObject ?? prefab;
        GameObject go;
        ZNetView.m_forceDisableInit = true;
        try { go = Instantiate(model, hand != null ? hand : transform, false); }
        finally { ZNetView.m_forceDisableInit = false; }
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.SetActive(true);
        foreach (var body in go.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
        return go;
    }
}

/// <summary>Rocks, trees, logs and other things that break: health down by the share of a hit that works on them.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    public void Damage(HitData hit)
    {
        // Nothing drops and nothing is spawned when this is destroyed, and no damage modifiers are
        // applied. Valheim's Destructible can drop items or spawn an object on destruction.
        if (hit.m_toolTier >= m_minToolTier) Net.Take(this, ref m_health, hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
    }
}
public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) Net.Take(this, ref m_health, hit.m_damage.m_pickaxe); }
}
public class MineRock5 : MonoBehaviour, IDestructible
{
    /// <summary>
    /// The whole rock has one health pool here. In Valheim a MineRock5 keeps separate health for
    /// each of its hit areas and breaks them one at a time.
    /// </summary>
    public float m_health = 2f;
    public int m_minToolTier;
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) Net.Take(this, ref m_health, hit.m_damage.m_pickaxe); }
}
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public int m_minToolTier;
    /// <summary>
    /// At zero health the tree is simply destroyed. In Valheim a felled tree leaves its stump and
    /// spawns its log.
    /// </summary>
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) Net.Take(this, ref m_health, hit.m_damage.m_chop); }
}
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    /// <summary>
    /// In Valheim a broken log splits into smaller logs or drops wood. Here it only disappears.
    /// </summary>
    public void Damage(HitData hit) { if (hit.m_toolTier >= m_minToolTier) Net.Take(this, ref m_health, hit.m_damage.m_chop); }
}

/// <summary>A thing that grows and is picked: into the picker's inventory, and it is gone.</summary>
public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Picking always destroys the object here. In Valheim a pickable with a respawn time stays
        // in place as picked and grows back.
        if (hold || m_itemPrefab == null || user.GetInventory().AddItem(m_itemPrefab.name, m_amount, 1, 0, 0L, "") == null) return false;
        Net.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A built piece's health: hits lower it, and a piece that touches nothing wears away.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    private ZNetView m_nview;
    private float m_maxHealth;
    private float m_wearTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_maxHealth = m_health;
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_allInstances.Remove(this);

    private void Update()
    {
        if ((m_wearTimer += Time.deltaTime) < 5f) return;
        m_wearTimer = 0f;
        UpdateWear();
    }

    /// <summary>Touching another solid thing or the ground holds a piece up.</summary>
    private bool HaveSupport()
    {
        // Support here only means touching the ground or another solid thing. Valheim's WearNTear
        // passes a support value down from the ground through connected pieces, with each material
        // losing some per step.
        var own = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        if (own.Length == 0) return true;
        var b = own[0].bounds;
        foreach (var c in own) b.Encapsulate(c.bounds);
        b.Expand(0.2f);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(b.center) >= b.min.y) return true;
        return Physics.OverlapSphere(b.center, b.extents.magnitude, Physics.AllLayers, QueryTriggerInteraction.Ignore)
            .Any(c => !c.transform.IsChildOf(transform) && c.bounds.Intersects(b));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_noSupportWear || HaveSupport()) return;
        Net.Take(this, ref m_health, m_maxHealth * 0.1f);
    }

    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        // The piece's damage modifiers, which Valheim applies to hits on built pieces, are skipped
        // here.
        Net.Take(this, ref m_health, hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
    }
}
