using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// The bombing run: a harnessed Gjall drops toxin ticks. A player asks for a drop; the ship's
/// owner checks the harness and the cooldown, stamps the cooldown and broadcasts the drop, and
/// every client plays the lightning and lets the ticks fall. Each tick bursts where it lands.
/// </summary>
internal class ZeppelinBombing : MonoBehaviour
{
    private const string RpcRequest = "skid_bomb_req";
    private const string RpcDrop = "skid_bomb";
    /// <summary>Per-Gjall: server time after which a new drop may start.</summary>
    private const string KeyCooldown = "skid_bomb_t";

    /// <summary>
    /// Static, so these totals count across every ship on this client.
    /// </summary>
    internal static int DropsDone, BurstsDone, HitsDone;

    private ZNetView _nview;
    private ZeppelinFlight _flight;
    private static GameObject _tickTemplate, _digPrefab;
    private static bool _digLooked;
    private static Material _arcMaterial;

    // Candidate effect prefabs, first one found is used.
    private static readonly string[] ShockFx = { "fx_chainlightning_hit", "fx_lightningweapon_hit", "fx_lightningstaffprojectile_hit", "fx_Lightning" };
    private static readonly string[] ShockSfx = { "sfx_weapons_lightning_impact", "sfx_StaffLightning_fire" };
    private static readonly string[] DropSfx = { "sfx_gjall_attack_tick_drop", "sfx_gjall_tick_drop" };
    private static readonly string[] BurstFx = { "fx_fireball_staff_explosion", "fx_dynamite_explosion", "fx_siegebomb_explosion" };
    private static readonly string[] BurstSfx = { "sfx_bombdynamite_explosion", "sfx_bombsiege_explosion" };

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _flight = GetComponent<ZeppelinFlight>();
        // Without a ZDO nothing is registered, and requests or drops sent to this ship find no
        // handler here.
        if (_nview == null || _nview.GetZDO() == null)
            return;
        _nview.Register<int>(RpcRequest, RPC_Request);
        _nview.Register<int, int>(RpcDrop, RPC_Drop);
    }

    /// <summary>Ballista child names are fixed: the first two port, the next two starboard.</summary>
    public static int SideOf(string ballistaName)
    {
        int i = Array.IndexOf(ZeppelinPrefab.BallistaNames, ballistaName);
        // Indices 0 and 1 give 0 (port), 2 and 3 give 1 (starboard); unknown names give -1.
        return i < 0 ? -1 : i / 2;
    }

    public float CooldownLeft(int side)
    {
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            return 0f;
        // One key per side, e.g. "skid_bomb_t0" and "skid_bomb_t1", holding an absolute server
        // time.
        float until = _nview.GetZDO().GetFloat(KeyCooldown + side, 0f);
        // Server time is shared by all clients, so every player sees the same countdown; it never
        // goes below zero.
        return Mathf.Max(0f, until - (float)ZNet.instance.GetTimeSeconds());
    }

    public bool Harnessed(int side)
    {
        return _nview != null && _nview.IsValid()
            && _nview.GetZDO().GetBool(side == 0 ? "skid_gjall_p" : "skid_gjall_s", false);
    }

    /// <summary>Asks the ship's owner for a drop on one side. False, with the refusal or the
    /// remaining cooldown shown to the asking player.</summary>
    public bool Request(int side, Player player)
    {
        if (_nview == null || !_nview.IsValid() || side < 0)
            return false;
        if (!Harnessed(side))
        {
            player?.Message(MessageHud.MessageType.Center, Loc.L("$skid_bomb_nogjall"), 0, null);
            return false;
        }
        // These local checks only spare a round trip; the owner checks again before dropping.
        float left = CooldownLeft(side);
        if (left > 0f)
        {
            player?.Message(MessageHud.MessageType.Center,
                string.Format(Loc.L("$skid_bomb_cooldown"), Mathf.CeilToInt(left)), 0, null);
            return false;
        }
        _nview.InvokeRPC(RpcRequest, side);
        // True means the request was sent, not that a drop will follow.
        return true;
    }

    private void RPC_Request(long sender, int side)
    {
        // The owner checks again because the harness or cooldown may have changed after the asker
        // checked, or another request got in first.
        if (!_nview.IsOwner() || !Harnessed(side) || CooldownLeft(side) > 0f)
            return;
        // The cooldown is stamped before the drop is announced to everybody.
        _nview.GetZDO().Set(KeyCooldown + side, (float)ZNet.instance.GetTimeSeconds()
            + SkidbladnirPlugin.BombCooldown.Value);
        // Stamping first means a second request handled before the drop arrives already sees the
        // cooldown. One seed goes to every client, so all place and spin the ticks and sparks from
        // the same random sequence.
        _nview.InvokeRPC(ZNetView.Everybody, RpcDrop, side, UnityEngine.Random.Range(1, int.MaxValue));
    }

    private void RPC_Drop(long sender, int side, int seed)
    {
        Transform gjall = transform.Find(side == 0 ? "SkidGjall_Port" : "SkidGjall_Starboard");
        if (gjall == null || !gjall.gameObject.activeInHierarchy)
            return;                                    // harness removed since the owner checked
        // Counted on each client that plays the drop, not only on the owner.
        DropsDone++;
        var model = ModelBounds(gjall);
        Fx.Play(ShockSfx, model.center, Quaternion.identity);
        StartCoroutine(Flinch(gjall));
        StartCoroutine(Sparks(gjall, seed));
        StartCoroutine(DropTicks(gjall, seed));
    }

    /// <summary>The combined bounds of the model's enabled mesh and skinned mesh renderers.</summary>
    private static Bounds ModelBounds(Transform t)
    {
        List<Renderer> rs = t.GetComponentsInChildren<Renderer>()
            .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToList();
        // With no visible renderers, a 1 m box at the transform's position stands in.
        if (rs.Count == 0)
            return new Bounds(t.position, Vector3.one);
        Bounds b = rs[0].bounds;
        foreach (Renderer r in rs)
            b.Encapsulate(r.bounds);
        return b;
    }

    /// <summary>A box around the Hip bone (or the model's centre), smaller than the full model.</summary>
    private static Bounds Body(Transform gjall, Bounds model)
    {
        Transform hip = ZeppelinPrefab.FindDeep(gjall, "Hip");
        // E.g. a 4 × 3 × 5 model gives a 2.4 × 0.99 × 3 box.
        return new Bounds(hip != null ? hip.position : model.center,
            new Vector3(model.size.x * 0.6f, model.size.y * 0.33f, model.size.z * 0.6f));
    }

    /// <summary>A short, fading shiver of scale and rotation around the model's own pose.</summary>
    private static IEnumerator Flinch(Transform model)
    {
        Vector3 scale0 = model.localScale;
        Quaternion rot0 = model.localRotation;
        for (float t = 0f; t < 0.6f; t += Time.deltaTime)
        {
            if (model == null)
                yield break;
            // The envelope falls linearly from 1 to 0 over 0.6 s, so the shiver fades out; scale
            // grows at most 8%.
            float env = 1f - t / 0.6f;
            model.localScale = scale0 * (1f + 0.08f * env * Mathf.Abs(Mathf.Sin(t * 40f)));
            model.localRotation = rot0 * Quaternion.Euler(
                4f * env * Mathf.Sin(t * 53f), 6f * env * Mathf.Sin(t * 37f), 3f * env * Mathf.Sin(t * 61f));
            yield return null;
        }
        // The saved pose is restored exactly, so no jitter is left behind.
        if (model != null)
        {
            model.localScale = scale0;
            model.localRotation = rot0;
        }
    }

    /// <summary>The lightning around the Gjall: a flickering point light, shock effects and
    /// zigzag arcs between points around its body, for 1.5 s.</summary>
    private static IEnumerator Sparks(Transform gjall, int seed)
    {
        // XOR so the sparks draw a different sequence from DropTicks, which uses the bare seed.
        System.Random rng = new System.Random(seed ^ 0x5a5a);
        var lightGo = new GameObject("SkidToxinLight");
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.6f, 0.85f, 1f);
        light.range = 18f;
        light.shadows = LightShadows.None;
        var arcs = new List<LineRenderer>();
        try
        {
            float next = 0f;
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                if (gjall == null)
                    yield break;
                // Recomputed every frame so the light and arcs follow the moving Gjall.
                Bounds b = Body(gjall, ModelBounds(gjall));
                b.extents *= 1.4f;
                lightGo.transform.position = b.center;
                // Half the frames are dim (0.5); the rest range from 2.5 to 5.5.
                light.intensity = rng.NextDouble() < 0.5 ? 0.5f : 2.5f + 3f * (float)rng.NextDouble();
                // All arcs are hidden each frame, so an arc shows only in the frame it is redrawn.
                foreach (LineRenderer l in arcs)
                    if (l != null)
                        l.enabled = false;
                if (t >= next)
                {
                    // A full snap every 0.12 s: one shock effect and three arcs.
                    next = t + 0.12f;
                    Fx.Play(ShockFx, OnBounds(b, rng), Quaternion.identity);
                    for (int i = 0; i < 3; i++)
                        Arc(arcs, i, OnBounds(b, rng), OnBounds(b, rng), rng);
                }
                else if (rng.NextDouble() < 0.35)  // flicker between snaps
                    Arc(arcs, 0, OnBounds(b, rng), OnBounds(b, rng), rng);
                yield return null;
            }
        }
        finally
        {
            // Also runs after the yield break when the Gjall is gone.
            UnityEngine.Object.Destroy(lightGo);
            foreach (LineRenderer l in arcs)
                if (l != null)
                    UnityEngine.Object.Destroy(l.gameObject);
        }
    }

    private static Vector3 OnBounds(Bounds b, System.Random rng)
    {
        Vector3 n = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1),
            (float)(rng.NextDouble() * 2 - 1));
        // A near-zero direction would not normalise, so straight up is used instead.
        if (n.sqrMagnitude < 0.01f)
            n = Vector3.up;
        n.Normalize();
        // Lands on an ellipsoid with semi-axes of 85% of the extents.
        return b.center + Vector3.Scale(n, b.extents * 0.85f);
    }

    /// <summary>One zigzag arc of ten points, kept in a pool and redrawn on demand.</summary>
    private static void Arc(List<LineRenderer> arcs, int i, Vector3 a, Vector3 c, System.Random rng)
    {
        // The pool grows on demand, up to index i.
        while (arcs.Count <= i)
        {
            var l = new GameObject("SkidToxinArc").AddComponent<LineRenderer>();
            l.useWorldSpace = true;
            l.positionCount = 10;
            l.widthMultiplier = 0.09f;
            l.numCapVertices = 2;
            l.material = ArcMaterial();
            l.startColor = l.endColor = new Color(0.75f, 0.92f, 1f, 1f);
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            arcs.Add(l);
        }
        LineRenderer lr = arcs[i];
        float span = Vector3.Distance(a, c);
        for (int k = 0; k < lr.positionCount; k++)
        {
            float u = k / (float)(lr.positionCount - 1);
            // Fixed endpoints; the inner points jitter in proportion to the arc's length.
            Vector3 jitter = k == 0 || k == lr.positionCount - 1 ? Vector3.zero
                : new Vector3((float)(rng.NextDouble() - 0.5), (float)(rng.NextDouble() - 0.5),
                    (float)(rng.NextDouble() - 0.5)) * span * 0.18f;
            lr.SetPosition(k, Vector3.Lerp(a, c, u) + jitter);
        }
        lr.enabled = true;
    }

    /// <summary>The first unlit shader that resolves, else a tinted copy of the rope
    /// template's material.</summary>
    private static Material ArcMaterial()
    {
        if (_arcMaterial != null)
            return _arcMaterial;
        string[] tryOrder = { "Sprites/Default", "Legacy Shaders/Particles/Additive",
            "Particles/Standard Unlit", "Unlit/Color" };
        foreach (string shader in tryOrder)
        {
            Shader s = Shader.Find(shader);
            if (s == null)
                continue;
            _arcMaterial = new Material(s) { color = new Color(0.75f, 0.92f, 1f, 1f) };
            if (_arcMaterial.HasProperty("_EmissionColor"))
                _arcMaterial.SetColor("_EmissionColor", new Color(0.75f, 0.92f, 1f) * 4f);
            SkidbladnirPlugin.Log.LogInfo("Toxin arcs drawn with shader " + shader);
            return _arcMaterial;
        }
        LineRenderer template = ZeppelinPrefab.RopeTemplate;
        // With no rope template the result is null and is not cached, so the shader search runs
        // again on the next call.
        _arcMaterial = template == null ? null
            : new Material(template.sharedMaterial){color = new Color(0.75f, 0.92f, 1f, 1f)};
        SkidbladnirPlugin.Log.LogInfo("Toxin arcs drawn with the rope material (no unlit shader found)");
        return _arcMaterial;
    }

    /// <summary>Drops the ticks one by one below the Gjall's body: each is a tick model (or a
    /// sphere) with its own collider and rigidbody, inheriting the ship's velocity.</summary>
    private IEnumerator DropTicks(Transform gjall, int seed)
    {
        System.Random rng = new System.Random(seed);
        // At least one tick, even when the setting is zero or negative.
        int n = Mathf.Max(1, SkidbladnirPlugin.BombTicks.Value);
        GameObject template = TickTemplate();
        // Falling ticks never collide with the ship that drops them.
        Collider[] shipColliders = GetComponentsInChildren<Collider>(true);
        Rigidbody ship = GetComponent<Rigidbody>();
        for (int i = 0; i < n; i++)
        {
            if (gjall == null)
                yield break;
            Bounds body = Body(gjall, ModelBounds(gjall));
            // Sideways offset is within ±half the body extents; the height is BombBelly below the
            // body centre, scaled by the Gjall's world scale.
            Vector3 pos = body.center + new Vector3((float)(rng.NextDouble() - 0.5) * body.extents.x,
                -SkidbladnirPlugin.BombBelly.Value * gjall.lossyScale.y, (float)(rng.NextDouble() - 0.5) * body.extents.z);
            Fx.Play(DropSfx, pos, Quaternion.identity);
            GameObject shot = template != null
                ? UnityEngine.Object.Instantiate(template, pos, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f))
                : GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shot.name = "SkidToxinTick";
            // Needed for the sphere fallback, which is created at the origin.
            shot.transform.position = pos;
            shot.SetActive(true);
            shot.layer = LayerMask.NameToLayer("item");
            // Only the 0.35 m sphere added below collides.
            foreach (Collider old in shot.GetComponentsInChildren<Collider>())
                UnityEngine.Object.Destroy(old);
            SphereCollider col = shot.AddComponent<SphereCollider>();
            col.radius = 0.35f;
            foreach (Collider sc in shipColliders)
                if (sc != null)
                    Physics.IgnoreCollision(col, sc);
            Rigidbody rb = shot.AddComponent<Rigidbody>();
            rb.mass = 5f;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Starts with the ship's velocity plus 2 m/s downward and up to ±1 m/s sideways.
            rb.linearVelocity = (ship != null ? ship.linearVelocity : Vector3.zero)
                + new Vector3((float)(rng.NextDouble() - 0.5) * 2f, -2f, (float)(rng.NextDouble() - 0.5) * 2f);
            rb.angularVelocity = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble()) * 4f;
            shot.AddComponent<TickBomb>().Ship = this;
            // Ticks fall 0.35 s apart; 5 ticks take 1.4 s.
            yield return new WaitForSeconds(0.35f);
        }
    }

    /// <summary>A stripped Tick model with its animators disabled; null (plain spheres) when
    /// the prefab is missing.</summary>
    private static GameObject TickTemplate()
    {
        // A missing prefab is not cached, so the lookup and warning repeat on each drop.
        if (_tickTemplate != null || ZNetScene.instance == null)
            return _tickTemplate;
        GameObject src = ZNetScene.instance.GetPrefab("Tick");
        if (src == null)
        {
            SkidbladnirPlugin.Log.LogWarning("Tick prefab not found; toxin bombs are plain spheres");
            return null;
        }
        _tickTemplate = Prefabs.Clone(src, "SkidToxinTickModel");
        ZeppelinPrefab.StripToModel(_tickTemplate);
        foreach (Animator a in _tickTemplate.GetComponentsInChildren<Animator>(true))
            a.enabled = false;
        return _tickTemplate;
    }

    /// <summary>The bomb lands: every client plays the burst effects; the ship's owner damages
    /// what is within the radius and leaves a dig mark on the terrain below.</summary>
    internal void Burst(Vector3 pos)
    {
        BurstsDone++;
        Fx.Play(BurstFx, pos, Quaternion.identity);
        Fx.Play(BurstSfx, pos, Quaternion.identity);
        // Effects play everywhere, but damage runs only on the owner, so each hit is applied once.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            return;
        float r = SkidbladnirPlugin.BombRadius.Value;
        Ship ship = GetComponent<Ship>();
        // A target with several colliders in range is damaged only once.
        HashSet<IDestructible> hit = new HashSet<IDestructible>();
        int n = 0;
        foreach (Collider c in Physics.OverlapSphere(pos, r))  // default Everything mask
        {
            if (c == null || c.transform.IsChildOf(transform))
                continue;
            IDestructible d = c.GetComponentInParent<IDestructible>();
            if (d == null || hit.Contains(d))
                continue;
            var comp = d as Component;
            // Building pieces (WearNTear) and objects carrying IvaldiNpc are never damaged.
            if (comp == null || comp.transform.IsChildOf(transform) || d is WearNTear
                || comp.GetComponent<IvaldiNpc>() != null)
                continue;
            if (d is Player pl && (pl.GetStandingOnShip() == ship || pl.IsAttachedToShip()))
                continue;    // never hurt the flier's own crew
            hit.Add(d);
            Vector3 closest = c.ClosestPoint(pos);
            var hd = new HitData
            {
                m_point = closest,
                m_dir = (closest - pos).sqrMagnitude > 0.001f ? (closest - pos).normalized : Vector3.down,
                m_hitCollider = c,
                m_toolTier = 10,
                m_pushForce = 30f,
                m_ranged = true
            };
            hd.m_damage.m_fire = SkidbladnirPlugin.BombFire.Value;
            hd.m_damage.m_pickaxe = SkidbladnirPlugin.BombPickaxe.Value;
            // Chop damage is half the pickaxe value, e.g. 40 pickaxe gives 20 chop.
            hd.m_damage.m_chop = SkidbladnirPlugin.BombPickaxe.Value * 0.5f;
            d.Damage(hd);
            n++;
        }
        // Dig mark on terrain close below the burst.
        GameObject dig = DigPrefab();
        // The ray starts 1 m above the burst and is 3 m long, so terrain up to 2 m below gets dug.
        if (dig != null && Physics.Raycast(pos + Vector3.up, Vector3.down, out RaycastHit gh,
            3f, UnityEngine.LayerMask.GetMask("terrain")))
            UnityEngine.Object.Instantiate(dig, gh.point, Quaternion.identity);
        HitsDone += n;
        SkidbladnirPlugin.Log.LogInfo("Toxin tick burst at " + pos + ": " + n + " things hit");
    }

    /// <summary>The terrain-hit prefab of the first pickaxe found, looked up once.</summary>
    private static GameObject DigPrefab()
    {
        // A failed search is not repeated, but a call made before ObjectDB exists does not count
        // as one.
        if (_digLooked || ObjectDB.instance == null)
            return _digPrefab;
        _digLooked = true;
        // Listed in order of preference; the first with a terrain-hit prefab wins.
        foreach (string name in new[] { "PickaxeBlackMetal", "PickaxeIron", "PickaxeBronze", "PickaxeAntler" })
        {
            GameObject o = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()
                ?.m_itemData?.m_shared?.m_spawnOnHitTerrain;
            if (o != null)
            {
                _digPrefab = o;
                SkidbladnirPlugin.Log.LogInfo("Toxin ticks dig like " + name + " (" + o.name + ")");
                break;
            }
        }
        return _digPrefab;
    }
}
