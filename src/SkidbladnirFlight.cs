/*
 * Flies the ship as an airship by driving its Rigidbody directly. Update, twice a second, shows
 * the harnessed gjall and rope models from the ZDO flags and sets ballista visibility from the
 * linked tower's hooks and toxin. FlightStep, called from outside with a time step, turns the
 * Ship's speed setting, its rudder and the networked lift input into target velocities, reached at
 * fixed accelerations. Until both harness flags are set, speed, rudder and lift give no motion,
 * and a stored mooring point pulls the hull to it instead. ClampVertical holds a clearance above
 * ground or sea and a ceiling above sea level.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    /// <summary>
    /// Steers the floating Ship as an airship. The helm's speed steps command an airspeed and the
    /// rudder a turn; a lift input commands a vertical rate. Until both harnesses are filled the
    /// hull holds to its mooring.
    /// </summary>
    internal class ZeppelinFlight : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys: the two filled flags written by ZeppelinCapture, then the mooring position and
        /// euler rotation; a zero mooring position means no mooring.
        /// </summary>
        public const string KeyGjallPort = "skid_gjall_p";
        public const string KeyGjallStarboard = "skid_gjall_s";
        public const string KeyMoorPos = "skid_moor_pos";
        public const string KeyMoorRot = "skid_moor_rot";

        private const string RpcLift = "skid_lift";
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<ZeppelinFlight> Instances = new List<ZeppelinFlight>();

        // Ship's non-public fields, reached through Harmony.
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedRef =
            AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
        private static readonly AccessTools.FieldRef<Ship, float> RudderRef =
            AccessTools.FieldRefAccess<Ship, float>("m_rudderValue");
        /// <summary>
        /// Null or empty is taken to mean nobody is aboard.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, List<Player>> PlayersRef =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");

        /// <summary>
        /// Rates, in units per second per second, at which the body's velocity moves toward the
        /// target.
        /// </summary>
        private const float HorizontalAccel = 2.5f;
        private const float VerticalAccel = 3f;
        /// <summary>
        /// Roll in degrees at full rudder and full speed.
        /// </summary>
        private const float BankAngle = 6f;

        private Ship _ship;
        private Rigidbody _body;
        private ZNetView _nview;
        private GameObject _gjallPort, _gjallStarboard, _ropesPort, _ropesStarboard;

        public Vector3 HullCenter;
        public Vector3 HullExtents;
        public float DeckY;

        // Vertical control: the lift input in [-1, 1] and the last value sent.
        private float _lift, _sentLift, _sendLiftTime;

        /// <summary>
        /// Re-read from the transform at the start of each FlightStep, then advanced by the turn.
        /// </summary>
        private float _yaw;
        private float _bank;
        public float RollAngle => _bank;
        private float _visualTick;
        /// <summary>
        /// Cached on first use and including inactive children, because Show deactivates mounts and
        /// later passes must still find them.
        /// </summary>
        private BallistaMount[] _mounts;

        public Ship Ship => _ship;

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            _body = GetComponent<Rigidbody>();
            _nview = GetComponent<ZNetView>();
            _gjallPort = transform.Find("SkidGjall_Port")?.gameObject;
            _gjallStarboard = transform.Find("SkidGjall_Starboard")?.gameObject;
            _ropesPort = transform.Find("SkidRopes_Port")?.gameObject;
            _ropesStarboard = transform.Find("SkidRopes_Starboard")?.gameObject;

            if (_body != null)
            {
                // Gravity is off here and again on each FlightStep, so only this script moves the
                // hull vertically.
                _body.useGravity = false;
            }
            _yaw = transform.eulerAngles.y;

            // The lift RPC is registered only when the view has a ZDO.
            if (_nview != null && _nview.GetZDO() != null)
            {
                _nview.Register<float>(RpcLift, RPC_Lift);
            }
            Instances.Add(this);
        }

        private void OnDestroy() => Instances.Remove(this);

        /// <summary>True when both gjall harnesses are filled. Flight is gated on this.</summary>
        public bool Operational
        {
            get
            {
                var zdo = _nview != null ? _nview.GetZDO() : null;
                return zdo != null && zdo.GetBool(KeyGjallPort) && zdo.GetBool(KeyGjallStarboard);
            }
        }

        private void Update()
        {
            _visualTick -= Time.deltaTime;
            if (_visualTick > 0f)
            {
                return;
            }
            // Visuals are refreshed every half second at most.
            _visualTick = 0.5f;
            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            Show(_gjallPort, zdo.GetBool(KeyGjallPort));
            Show(_ropesPort, zdo.GetBool(KeyGjallPort));
            Show(_gjallStarboard, zdo.GetBool(KeyGjallStarboard));
            Show(_ropesStarboard, zdo.GetBool(KeyGjallStarboard));

            // Before either gjall is harnessed and once a mooring is set, the ballistas show only
            // while the tower has enough hooks, and show armed only when it has the toxin.
            bool hooksOk = true, toxinOk = true;
            if (!(zdo.GetBool(KeyGjallPort) || zdo.GetBool(KeyGjallStarboard)) &&
                zdo.GetVec3(KeyMoorPos, Vector3.zero) != Vector3.zero)
            {
                TowerAnchor tower = TowerAnchor.ForResident(zdo, transform.position);
                if (tower != null && tower.Zdo != null)
                {
                    hooksOk = tower.Hooks >= TowerAnchor.HooksNeeded;
                    toxinOk = tower.Toxin;
                }
            }
            if (_mounts == null)
            {
                // Found once, then reused.
                _mounts = GetComponentsInChildren<BallistaMount>(true);
            }
            foreach (BallistaMount m in _mounts)
            {
                if (m == null)
                {
                    continue;
                }
                Show(m.gameObject, hooksOk);
                m.ShowArmed(toxinOk);
            }
        }

        private static void Show(GameObject go, bool on)
        {
            if (go != null && go.activeSelf != on)
            {
                go.SetActive(on);
            }
        }

        /// <summary>Lift input, clamped to [-1, 1]; sent when it changes or at least once a second.</summary>
        public void SetLiftInput(float lift)
        {
            lift = Mathf.Clamp(lift, -1f, 1f);
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            // Sent on a change or, while callers keep calling, resent after more than a second as
            // a refresh.
            if (!Mathf.Approximately(lift, _sentLift) || Time.time - _sendLiftTime > 1f)
            {
                _sentLift = lift;
                _sendLiftTime = Time.time;
                _nview.InvokeRPC(RpcLift, lift);
            }
        }

        private void RPC_Lift(long sender, float lift)
        {
            // Clamped again on receipt rather than trusting the sender's range.
            _lift = Mathf.Clamp(lift, -1f, 1f);
        }

        /// <summary>Airspeed under power, drift while adrift, mast while moored.</summary>
        public void FlightStep(float dt)
        {
            if (_body == null)
            {
                return;
            }
            _body.useGravity = false;
            // Resets the Ship's own helm fields, so an empty ship doesn't keep flying on the last
            // order.
            if (PlayersRef(_ship) == null || PlayersRef(_ship).Count == 0)
            {
                // Nobody aboard: stop, centre the rudder and drop the lift.
                SpeedRef(_ship) = Ship.Speed.Stop;
                RudderRef(_ship) = 0f;
                _lift = 0f;
            }
            bool flying = Operational;
            // HoldMooring returns false without a mooring point; an unharnessed, unmoored ship
            // then falls through with zero targets and coasts to a stop.
            if (!flying && HoldMooring())
            {
                return;
            }

            _yaw = transform.eulerAngles.y;
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;

            float target = 0f;
            if (flying)
            {
                // Stop, and any speed not listed, leave the target at 0.
                switch (SpeedRef(_ship))
                {
                    case Ship.Speed.Slow: target = SkidbladnirPlugin.SpeedSlow.Value; break;
                    case Ship.Speed.Half: target = SkidbladnirPlugin.SpeedHalf.Value; break;
                    case Ship.Speed.Full: target = SkidbladnirPlugin.SpeedFull.Value; break;
                    case Ship.Speed.Back: target = -SkidbladnirPlugin.SpeedBack.Value; break;
                }
            }
            // A following wind helps; a head wind slows.
            if (target > 0f)
            {
                // Only forward thrust is scaled; reversing ignores wind. With WindInfluence 0.2 at
                // full intensity, a tailwind gives ×1.2 and a headwind ×0.8.
                target *= WindFactor(fwd);
            }

            Vector3 vel = fwd * target;
            vel.y = flying ? _lift * SkidbladnirPlugin.ClimbSpeed.Value : 0f;
            vel.y = ClampVertical(vel.y);

            Vector3 v = _body.linearVelocity;
            // Horizontal and vertical are approached separately: going from 0 to 10 m/s at 2.5
            // takes 4 seconds.
            Vector3 horizontal = Vector3.MoveTowards(
                new Vector3(v.x, 0f, v.z),
                new Vector3(vel.x, 0f, vel.z),
                HorizontalAccel * dt);
            float vertical = Mathf.MoveTowards(v.y, vel.y, VerticalAccel * dt);
            _body.linearVelocity = new Vector3(horizontal.x, vertical, horizontal.z);

            // Turning scales with speed, at half rate when standing still.
            float rudder = flying ? RudderRef(_ship) : 0f;
            // With SpeedFull 10 at 5 m/s, speedFactor is 0.5 and the turn multiplier is Lerp(0.5,
            // 1, 0.5) = 0.75; the Max(1, …) keeps the divisor at 1 or above.
            float speedFactor = Mathf.Clamp01(horizontal.magnitude / Mathf.Max(1f, SkidbladnirPlugin.SpeedFull.Value));
            float turn = rudder * SkidbladnirPlugin.TurnRate.Value * Mathf.Lerp(0.5f, 1f, speedFactor);
            _yaw += turn * dt;

            // Bank into the turn.
            _bank = Mathf.MoveTowards(_bank, -rudder * BankAngle * speedFactor, 4f * dt);

            // Spin is zeroed and rotation is set directly, so collisions don't leave the hull
            // turning.
            _body.angularVelocity = Vector3.zero;
            _body.MoveRotation(Quaternion.Euler(0f, _yaw, _bank));
        }

        /// <summary>
        /// Pulls with a gain of 2, capped at 3 m/s: 1 unit off gives 2 m/s, 5 units off gives 10,
        /// which is capped to 3. It turns at 10° per second of fixed time, and setting _yaw to the
        /// mooring heading keeps the hull from snapping round when flight begins.
        /// </summary>
        private bool HoldMooring()
        {
            // While moored, pull toward the mooring point and turn toward its rotation.
            var zdo = _nview.GetZDO();
            Vector3 anchor = zdo.GetVec3(KeyMoorPos, Vector3.zero);
            if (anchor == Vector3.zero)
            {
                return false;
            }
            Quaternion anchorRot = Quaternion.Euler(zdo.GetVec3(KeyMoorRot, Vector3.zero));
            Vector3 pull = (anchor - _body.position) * 2f;
            _body.linearVelocity = Vector3.ClampMagnitude(pull, 3f);
            _body.angularVelocity = Vector3.zero;
            _body.MoveRotation(Quaternion.RotateTowards(_body.rotation, anchorRot, 10f * Time.fixedDeltaTime));
            _yaw = anchorRot.eulerAngles.y;
            return true;
        }

        private static float WindFactor(Vector3 fwd)
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return 1f;
            }
            Vector3 wind = env.GetWindDir();
            // Wind intensity from 0 to 1 is mapped to a weight of 0.5 to 1, so even calm air
            // counts for half.
            float intensity = Mathf.Lerp(0.5f, 1f, env.GetWindIntensity());
            float dot = Vector3.Dot(wind, fwd);
            return 1f + SkidbladnirPlugin.WindInfluence.Value * intensity * dot;
        }

        private float ClampVertical(float vy)
        {
            Vector3 pos = _body.worldCenterOfMass;
            float floor = GroundOrSea(pos) + SkidbladnirPlugin.MinClearance.Value;
            // The keel is taken as 2 units below the centre of mass.
            float keel = pos.y - 2f;
            if (keel < floor)
            {
                // Below the floor, the hull climbs at least min(2, gap): 0.5 under gives at least
                // 0.5 m/s up, 5 under gives 2.
                vy = Mathf.Max(vy, Mathf.Min(2f, floor - keel));
            }
            else if (keel < floor + 1f && vy < 0f)
            {
                // Within 1 unit above the floor, descent is stopped but climbing is allowed.
                vy = 0f;
            }

            // The ceiling is counted from the sea.
            float altitude = pos.y - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            if (altitude > SkidbladnirPlugin.MaxAltitude.Value)
            {
                // Above the ceiling the hull is pushed down at 0.5 m/s or faster; within 1 unit
                // below it, climbing is stopped.
                vy = Mathf.Min(vy, -0.5f);
            }
            else if (altitude > SkidbladnirPlugin.MaxAltitude.Value - 1f && vy > 0f)
            {
                vy = 0f;
            }
            return vy;
        }

        /// <summary>
        /// The higher of sea level and ground height, so open water counts as the floor; 30 is used
        /// when no ZoneSystem exists.
        /// </summary>
        private static float GroundOrSea(Vector3 p)
        {
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : sea;
            return Mathf.Max(sea, ground);
        }

        public static ZeppelinFlight ForShip(Ship ship) => ship != null ? ship.GetComponent<ZeppelinFlight>() : null;
    }
}
