// Stand-in of Valheim, written from the mod's calls: ships and their helm, and the other things that stand in the world (turrets, wards, portals).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A plain boat: it floats at the sea's level and goes along its forward at the speed set at the helm, turned by its rudder.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public bool m_hasSail = true;
    public float m_backwardSpeed = 1.5f, m_slowSpeed = 2f, m_halfSpeed = 4f, m_fullSpeed = 7f;
    public float m_acceleration = 1f;
    public float m_turnRate = 20f;
    public float m_rudderSpeed = 1f;
    private Speed m_speed;
    private float m_rudder;
    private float m_rudderValue;
    private List<Player> m_players = new List<Player>();
    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register("Forward", RPC_Forward);
        m_nview.Register("Backward", RPC_Backward);
        m_nview.Register<float>("Rudder", RPC_Rudder);
    }

    public void Forward() { if (m_nview != null) m_nview.InvokeRPC("Forward"); }
    public void Backward() { if (m_nview != null) m_nview.InvokeRPC("Backward"); }
    public void SetRudder(float rudder) { if (m_nview != null) m_nview.InvokeRPC("Rudder", rudder); }
    public Speed GetSpeedSetting() => m_speed;

    private void RPC_Forward(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_speed = m_speed switch { Speed.Back => Speed.Stop, Speed.Stop => Speed.Slow, Speed.Slow => Speed.Half, _ => Speed.Full };
    }
    private void RPC_Backward(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_speed = m_speed switch { Speed.Full => Speed.Half, Speed.Half => Speed.Slow, Speed.Slow => Speed.Stop, _ => Speed.Back };
    }
    private void RPC_Rudder(long sender, float value) => m_rudder = Mathf.Clamp(value, -1f, 1f);

    private void FixedUpdate()
    {
        m_players = Character.GetAllCharacters().OfType<Player>().Where(p => p.GetStandingOnShip() == this).ToList();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool haveControllingPlayer = HaveControllingPlayer();
        UpdateControlls(fixedDeltaTime);
        UpdateRudder(fixedDeltaTime, haveControllingPlayer);
        if (!m_nview.IsOwner() || m_body == null || m_body.isKinematic) return;
        // The speed of each setting is a fixed number here, with no wind or sail. In Valheim the
        // sailing speeds depend on the wind.
        float target = m_speed switch { Speed.Back => -m_backwardSpeed, Speed.Slow => m_slowSpeed, Speed.Half => m_halfSpeed, Speed.Full => m_fullSpeed, _ => 0f };
        var forward = transform.forward;
        forward.y = 0f;
        forward.Normalize();
        var v = m_body.linearVelocity;
        var horizontal = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), forward * target, m_acceleration * fixedDeltaTime);
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        m_body.linearVelocity = new Vector3(horizontal.x, (sea - transform.position.y) * 2f, horizontal.z);
        float speedFactor = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(horizontal.magnitude / m_fullSpeed));
        m_body.angularVelocity = Vector3.zero;
        m_body.MoveRotation(Quaternion.Euler(0f, transform.eulerAngles.y + m_rudderValue * m_turnRate * speedFactor * fixedDeltaTime, 0f));
    }

    /// <summary>The owner keeps the helm's settings in the ship's ZDO; the others read them from it.</summary>
    private void UpdateControlls(float dt)
    {
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.Set("forward", (int)m_speed);
            zdo.Set("rudder", m_rudderValue);
        }
        else
        {
            m_speed = (Speed)zdo.GetInt("forward");
            m_rudderValue = zdo.GetFloat("rudder");
        }
    }

    /// <summary>The rudder turns towards the helm's setting while someone steers, back to the middle when nobody does.</summary>
    private void UpdateRudder(float dt, bool haveControllingPlayer)
    {
        if (!m_nview.IsOwner()) return;
        if (!haveControllingPlayer) m_rudder = 0f;
        m_rudderValue = Mathf.MoveTowards(m_rudderValue, m_rudder, m_rudderSpeed * dt);
    }

    private bool HaveControllingPlayer() => m_players.Count > 0 && m_shipControlls != null && m_shipControlls.HaveValidUser();
}

/// <summary>The helm: a player who uses it stands at its attach point and steers the ship until he lets go.</summary>
public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$piece_ship_controls";
    public Ship m_ship;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public float m_maxUseRange = 10f;
    private Player m_user;
    private float m_lastForward;

    private void Awake() { if (m_ship == null) m_ship = GetComponentInParent<Ship>(); }

    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);
    public bool HaveValidUser() => m_user != null && !m_user.IsDead() && m_user.GetControlledShip() == m_ship;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character is not Player player || m_ship == null) return false;
        if (HaveValidUser()) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        m_user = player;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, m_detachOffset, this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStop(Player player)
    {
        if (m_user == player) m_user = null;
    }

    /// <summary>The steering player's movement: forward and back step the speed when pushed, sideways sets the rudder.</summary>
    public void ApplyControlls(Vector3 moveDir)
    {
        if (m_ship == null) return;
        var local = m_ship.transform.InverseTransformDirection(moveDir);
        float forward = Mathf.Abs(local.z) > 0.5f ? Mathf.Sign(local.z) : 0f;
        if (forward > 0f && m_lastForward <= 0f) m_ship.Forward();
        if (forward < 0f && m_lastForward >= 0f) m_ship.Backward();
        m_lastForward = forward;
        m_ship.SetRudder(Mathf.Clamp(local.x, -1f, 1f));
    }
}

public class ShipConstructor : MonoBehaviour
{
    public GameObject m_shipPrefab;
}

public class Turret : MonoBehaviour
{
    public Transform m_turretBody;
    public Transform m_turretNeck;
    public Transform m_eye;
    public GameObject m_turretBodyArmed;
    public GameObject m_turretBodyUnarmed;
    public EffectList m_shootEffect = new EffectList();
}

/// <summary>Keeps a line renderer's points on its attachments.</summary>
public class LineAttach : MonoBehaviour
{
    public List<Transform> m_attachments = new List<Transform>();
    private void LateUpdate()
    {
        var line = GetComponent<LineRenderer>();
        if (line == null) return;
        line.positionCount = m_attachments.Count;
        for (int i = 0; i < m_attachments.Count; i++)
            if (m_attachments[i] != null)
                line.SetPosition(i, line.useWorldSpace ? m_attachments[i].position : transform.InverseTransformPoint(m_attachments[i].position));
    }
}

public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
}

/// <summary>
/// These have empty bodies here; in Valheim each has its own behaviour, such as the demister
/// clearing mist around it.
/// </summary>
public class RuneStone : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class LodFadeInOut : MonoBehaviour { }

/// <summary>A ward: nobody but its builder may build or take within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private void OnEnable() => s_allAreas.Add(this);
    private void OnDisable() => s_allAreas.Remove(this);

    private bool IsLocalOwner()
    {
        var piece = GetComponent<Piece>();
        return piece == null || Player.m_localPlayer != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
        => !s_allAreas.Any(a => a != null && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.IsLocalOwner());
}
