/*
 * computes camera placements and scripted cues for a run of trailer shots, plus a few predicates
 * that report how far the tower build has got. each shot reads live positions of the player, the
 * tower anchor, the ship, the elder, the flyover or the troll, and substitutes a derived point
 * when one is missing, so a shot still frames something. it returns a Cam made from an eye point,
 * a look target, a field of view and a flag. progress u is usually eased through Smooth before
 * distances or angles are lerped. a horizontal direction is flattened with TrailerVec.Flat, and
 * Cross(up, dir) gives the side vector, which points to the right of dir.
 */
using System;
using UnityEngine;

namespace Skidbladnir
{
    // ── shared sailing state ────────────────────────────────
    internal partial class AutoTest : MonoBehaviour
    {
        #region trailer shots

        // the ship the anchor carries, if there is an anchor at all
        ZeppelinFlight Ship()
        {
            return Anchor != null ? Anchor.Zeppelin : null;
        }

        // the elder over the ship, or over the mooring while the ship is not up
        Cam ElderOverShip(float deck, Func<Vector3> moor)
        {
            // the ternary binds looser than the addition, so the 8 units of lift apply only to the
            // fallback: with no elder, the elder point sits 8 above the ship, or above the mooring
            // when there is no ship
            Vector3 elder = _elder != null ? _elder.transform.position : (Anchor.Zeppelin != null ? Anchor.Zeppelin.transform.position : moor()) + Vector3.up * 8f;
            // the deck height is added only when falling back to the mooring; a live ship is used
            // where it is
            Vector3 ship = Anchor.Zeppelin != null ? Anchor.Zeppelin.transform.position : moor() + Vector3.up * deck;
            Vector3 toElder = elder - ship;
            toElder.y = 0f;
            // with no elder the point sits straight above the ship or mooring, so the flat offset
            // is zero and the storm bearing is used instead of normalising a near-zero vector
            toElder = toElder.sqrMagnitude > 0.1f ? toElder.normalized : Bearing(_stormBearing);
            Vector3 side = Vector3.Cross(Vector3.up, toElder);
            // the eye sits 4 out toward the elder, 14 to the side and 2 up from the ship; it looks
            // a quarter of the way from the elder back toward the ship
            return new Cam(ship + toElder * 4f + side * 14f + Vector3.up * 2f, Vector3.Lerp(elder, ship, 0.25f) + Vector3.up * 2f, 48f, false);
        }

        // ── the beast fight ──

        // the nearest creature's chest, or a point ahead of the player when none is near
        Vector3 BeastTarget(Player player)
        {
            Character beast = Nearest(player);
            if (beast == null)
                return player.transform.position + _walkDir * 6f + Vector3.up;
            // aim at chest height rather than the creature's feet
            return beast.transform.position + Vector3.up * 1.2f;
        }

        Cam BeastApproachShot(Player player, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 side = Vector3.Cross(Vector3.up, _walkDir);
            // the camera pulls in from 3.2 to 2.1 behind the player, 0.75 to the right, and looks
            // 9 ahead so the beast ahead stays in frame
            return new Cam(pos - _walkDir * Mathf.Lerp(3.2f, 2.1f, Smooth(u)) + side * 0.75f + Vector3.up * 0.45f, pos + _walkDir * 9f + Vector3.up * 2.2f, 48f, true);
        }

        Cam BeastStrikeShot(Player player)
        {
            Vector3 pos = player.transform.position;
            Vector3 target = BeastTarget(player);
            Vector3 dir = TrailerVec.Flat(target - pos);
            // an over-the-shoulder view: 1.7 behind along the flattened line to the target, 0.7
            // right and 1.85 up
            return new Cam(pos - dir * 1.7f + Vector3.Cross(Vector3.up, dir) * 0.7f + Vector3.up * 1.85f, target, 52f, true);
        }

        // full speed until just after the blow lands, a slow beat, then back to speed
        static float BeastKillTimeScale(float from, float t)
        {
            // e.g. with from = 10: full speed up to t = 14.15, then 0.3 until 14.9
            if (t < from + 4f + 0.15f) return 1f;
            if (t < from + 4.9f) return 0.3f;
            // the ramp lasts 0.6, so t = 15.2 gives 0.65 and t = 15.5 gives 1; Mathf.Lerp clamps,
            // so it holds at 1 after that
            return Mathf.Lerp(0.3f, 1f, (t - from - 4.9f) / 0.6f);
        }

        Cam BeastKillShot(Player player, Character victim, float u)
        {
            Vector3 pos = player.transform.position;
            // the orbit runs from -70 to 40 degrees with a radius of 3.6
            return OrbitVictim(pos, victim, TrailerVec.Flat(BeastTarget(player) - pos), -70f, 40f, 3.6f, 0.5f, u);
        }

        Cam BeastSideShot(Player player, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 target = BeastTarget(player);
            Vector3 mid = Vector3.Lerp(pos, target, 0.5f);
            Vector3 dir = TrailerVec.Flat(target - pos);
            // a wide side view of the midpoint that closes in from 8 to 6.5 as u runs
            return new Cam(mid + Vector3.Cross(Vector3.up, dir) * Mathf.Lerp(8f, 6.5f, u) + Vector3.up * 0.7f, mid + Vector3.up * 1.2f, 44f, true);
        }

        // ── cues shared by the fights ──

        void FaceNearestAndCue(Player player, Action<float, float> cue, float u, float t)
        {
            Face(player, Nearest(player));
            cue(u, t);
        }

        void FaceVictimAndCue(Player player, ref Character victim, Action<float, float> cue, float u, float t)
        {
            // victim is passed by ref, so the first creature found is kept for later calls instead
            // of switching targets each frame
            if (victim == null)
                victim = Nearest(player);
            Face(player, victim);
            cue(u, t);
        }

        // swings around the midpoint between the player and the victim
        Cam OrbitVictim(Vector3 pos, Character victim, Vector3 dir, float fromDeg, float toDeg, float radius, float lift, float u)
        {
            // the pivot is 45 percent of the way toward the victim, or the player alone when there
            // is no victim
            Vector3 mid = (victim != null ? Vector3.Lerp(pos, victim.transform.position, 0.45f) : pos) + Vector3.up * 1.2f;
            float angle = Mathf.Lerp(fromDeg, toDeg, Smooth(u)) * Mathf.Deg2Rad;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // at 0 degrees the camera is straight to the right of the pivot; negative angles move
            // it forward past the victim (-70 gives about 0.34 right and 0.94 forward), positive
            // angles move it behind the player (40 gives 0.77 right and 0.64 back)
            return new Cam(mid + (side * Mathf.Cos(angle) - dir * Mathf.Sin(angle)) * radius + Vector3.up * lift, mid, 46f, true);
        }

        // ── the mist sea and the ridge ──

        void FlyoverPass(float u)
        {
            if (_flyover == null) return;
            // follows the last camera position when CamPos has one, otherwise the anchor
            Vector3 from = CamPos ?? Anchor.transform.position;
            Vector3 side = Vector3.Cross(Vector3.up, Bearing(_towerBearing));
            // the ship slides 140 units across the tower bearing, from -70 to 70 along the side
            // vector, 26 up and 6 back
            _flyover.transform.position = from - Bearing(_towerBearing) * 6f + Vector3.up * 26f + side * Mathf.Lerp(-70f, 70f, u);
            // it faces along the side vector, the same way it is moving
            _flyover.transform.rotation = Quaternion.LookRotation(side);
        }

        Cam MistSeaShot(float u)
        {
            float s = Smooth(u);
            Vector3 at = Anchor.transform.position;
            // a distant view from out along the tower bearing that eases in from 118 to 100 while
            // rising from 40 to 44, looking at a point 38 above the anchor
            return new Cam(at + Bearing(_towerBearing) * Mathf.Lerp(118f, 100f, s) + Vector3.up * Mathf.Lerp(40f, 44f, s), at + Vector3.up * 38f, 34f, false);
        }

        // stand still for the first beats, then walk
        void RidgeWalk(float t)
        {
            // a null WalkDir holds the player in place until t passes 5.5
            WalkDir = t > 5.5f ? _walkDir : (Vector3?)null;
        }

        Cam RidgeShot(Player player, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 side = Vector3.Cross(Vector3.up, _walkDir);
            // the camera trails the player, but the look target is 30 above the anchor, so the
            // tower fills the frame instead of the player
            return new Cam(pos - _walkDir * Mathf.Lerp(3.2f, 3.6f, u) + side * 0.9f + Vector3.up * 1.9f, Anchor.transform.position + Vector3.up * 30f, 40f, true);
        }

        // ── the tower ──

        Cam StairShot(Player player)
        {
            Vector3 turret = Anchor.World(TowerPrefab.TurretCentre);
            Vector3 pos = player.transform.position;
            Vector3 outward = pos - turret;
            outward.y = 0f;
            outward = TrailerVec.Flat(outward);
            // turns the outward direction 70 degrees about the vertical against the spiral's sign,
            // so the camera leads the player around the stair; a zero SpiralDelta counts as
            // positive because Mathf.Sign returns 1 for zero
            Vector3 ahead = Quaternion.Euler(0f, -Mathf.Sign(TowerPrefab.SpiralDelta) * 70f, 0f) * outward;
            // the camera sits 1.6 from the turret centre at the player's height less 0.6, looking
            // up at the player's head
            return new Cam(turret + ahead * 1.6f + Vector3.up * (pos.y - turret.y - 0.6f), pos + Vector3.up * 1.6f, 62f, true);
        }

        void TurnIvaldiCue(Player player, float u)
        {
            // doubling u finishes the turn halfway through the shot, e.g. u = 0.25 gives 0.5
            // before easing, and anything from u = 0.5 on gives 1
            TurnIvaldi(player, Smooth(Mathf.Clamp01(u * 2f)));
        }

        Cam EmptyDeckShot(float deck, float u)
        {
            float s = Smooth(u);
            Vector3 moor = Anchor.World(TowerAnchor.MoorLocal) + Vector3.up * 1f;
            Vector3 start = Anchor.World(new Vector3(-6f, deck + 3.2f, -16f));
            // the eye travels 45 percent of the way from the start point toward the mooring, while
            // the look target moves from Ivaldi's home up to 80 percent of the way toward the
            // mooring
            return new Cam(Vector3.Lerp(start, Vector3.Lerp(start, moor, 0.45f), s), Vector3.Lerp(Anchor.World(TowerPrefab.IvaldiHome) + Vector3.up * 1.3f, moor, s * 0.8f), 46f, true);
        }

        Cam FocusShot(Player player)
        {
            Vector3 pos = player.transform.position;
            // without a focus transform, a point one walk step ahead stands in
            Vector3 focus = _focus != null ? _focus.position : pos + _walkDir;
            Vector3 dir = TrailerVec.Flat(focus - pos);
            return new Cam(pos - dir * 2.6f + Vector3.Cross(Vector3.up, dir) * 2.2f + Vector3.up * 1.6f, Vector3.Lerp(pos, focus, 0.5f) + Vector3.up * 0.6f, 44f, true);
        }

        // ── the seekers ──

        void ReleaseCrouchAndSeek(Player player)
        {
            CrouchHold = false;
            // the crouch is released before the seekers spawn
            SpawnSeekers(player);
        }

        void SeekerCue(Player player, Action<float, float> cue, float u, float t)
        {
            // the cue runs first; only after t passes 18.75 does the player turn to the nearest
            // seeker
            cue(u, t);
            Character seeker = Nearest(player);
            if (seeker != null && t > 18.75f)
                Face(player, seeker);
        }

        Cam SeekerShot(Player player)
        {
            Character seeker = Nearest(player);
            Vector3 pos = player.transform.position;
            // the target is the seeker's upper body, or 5 ahead of the player when none is near
            Vector3 target = seeker != null ? seeker.transform.position + Vector3.up : pos + _walkDir * 5f;
            Vector3 dir = TrailerVec.Flat(target - pos);
            return new Cam(pos - dir * 1.8f + Vector3.Cross(Vector3.up, dir) * 0.75f + Vector3.up * 1.8f, target, 54f, true);
        }

        void ReleaseBlockAndStrike(Player player)
        {
            // the block is dropped before the attack starts
            BlockHold = false;
            player.StartAttack(null, false);
        }

        Cam SeekerKillShot(Player player, Character victim, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 dir = TrailerVec.Flat((victim != null ? victim.transform.position : pos + _walkDir) - pos);
            // a wider swing than the beast kill, from -80 to 30 degrees with a radius of 3.4
            return OrbitVictim(pos, victim, dir, -80f, 30f, 3.4f, 0.4f, u);
        }

        // ── hooks, plates and the reveal ──

        Cam HooksShot(Player player, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 focus = _focus != null ? _focus.position : pos + _walkDir;
            Vector3 dir = TrailerVec.Flat(focus - pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // the eye rises from 0.7 to 1.3 beside the focus while the look target pans from the
            // focus up to the player's head
            return new Cam(focus - dir * 0.4f + side * 1.3f + Vector3.up * Mathf.Lerp(0.7f, 1.3f, Smooth(u)), Vector3.Lerp(focus + Vector3.up * 0.4f, pos + Vector3.up * 1.5f, Smooth(u)), 40f, true);
        }

        Cam IvaldiTalkShot(Player player)
        {
            IvaldiNpc smith = Ivaldi();
            Vector3 pos = player.transform.position;
            Vector3 at = smith != null ? smith.transform.position : pos;
            Vector3 dir = TrailerVec.Flat(at - pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // a side-on two-shot: 3.4 off the midpoint between player and smith, looking at that
            // midpoint
            return new Cam(Vector3.Lerp(pos, at, 0.5f) + side * 3.4f + Vector3.up * 0.6f, Vector3.Lerp(pos, at, 0.5f) + Vector3.up * 0.6f, 44f, true);
        }

        Cam ShipRevealShot(Player player, float deck, float u)
        {
            ZeppelinFlight zep = Ship();
            Vector3 pos = player.transform.position;
            // with no ship, a point 5 above the deck height over the anchor stands in
            Vector3 ship = zep != null ? zep.transform.position + Vector3.up * 5f : Anchor.transform.position + Vector3.up * (deck + 5f);
            Vector3 dir = TrailerVec.Flat(ship - pos);
            // a low angle, only 0.35 up, that moves from 3.4 to 2.6 behind the player while
            // looking up at the ship
            return new Cam(pos - dir * Mathf.Lerp(3.4f, 2.6f, Smooth(u)) + Vector3.Cross(Vector3.up, dir) * 1.2f + Vector3.up * 0.35f, ship, 56f, true);
        }

        // ── sailing and the ash ──

        Cam SailShot(Player player)
        {
            Transform boat = _sea != null ? _sea.transform : player.transform;
            // the eye sits 16 behind along the sea heading, 6 to the side and 7 up, and looks 40
            // ahead of the boat, or of the player when there is no boat
            return new Cam(boat.position - _seaDir * 16f + Vector3.Cross(Vector3.up, _seaDir) * 6f + Vector3.up * 7f, boat.position + _seaDir * 40f + Vector3.up * 4f, 50f, false);
        }

        Cam AshStrideShot(Player player, float u)
        {
            Vector3 pos = player.transform.position;
            Vector3 side = Vector3.Cross(Vector3.up, _walkDir);
            // the camera keeps 2 ahead of the player and off to the side, closing from 5.5 to 4.8,
            // so it sees the stride from the flank
            return new Cam(pos + _walkDir * 2f + side * Mathf.Lerp(5.5f, 4.8f, u) + Vector3.up * 0.7f, pos + Vector3.up * 1.4f, 46f, true);
        }

        Cam CharredShot(Player player)
        {
            Character foe = Nearest(player);
            Vector3 pos = player.transform.position;
            Vector3 at = foe != null ? foe.transform.position : pos + _walkDir * 4f;
            Vector3 mid = Vector3.Lerp(pos, at, 0.5f);
            Vector3 dir = TrailerVec.Flat(at - pos);
            // a wide side view 7.5 off the midpoint and 1.5 back, so player and foe share the
            // frame
            return new Cam(mid + Vector3.Cross(Vector3.up, dir) * 7.5f - dir * 1.5f + Vector3.up * 1.3f, mid + Vector3.up * 1.2f, 44f, true);
        }

        Cam SulfurShot(Player player)
        {
            Vector3 pos = player.transform.position;
            Vector3 focus = _focus != null ? _focus.position + Vector3.up * 0.5f : pos + _walkDir * 2f;
            Vector3 dir = TrailerVec.Flat(focus - pos);
            // the look target sits 35 percent of the way from the focus toward the player's chest
            return new Cam(focus - dir * 0.6f + Vector3.Cross(Vector3.up, dir) * 1.8f + Vector3.up * 0.7f, Vector3.Lerp(focus, pos + Vector3.up * 1.2f, 0.35f), 44f, true);
        }

        Cam BoltsShot(Player player)
        {
            IvaldiNpc smith = Ivaldi();
            // smith chest height, or the player when no smith is found
            Vector3 at = smith != null ? smith.transform.position + Vector3.up * 1.2f : player.transform.position;
            Vector3 focus = _focus != null ? _focus.position : at;
            Vector3 dir = TrailerVec.Flat(focus - at);
            // with no focus the focus equals the smith point, so dir is flattened from a zero
            // vector
            return new Cam(Vector3.Lerp(at, focus, 0.5f) + Vector3.Cross(Vector3.up, dir) * 3f + Vector3.up * 1f, Vector3.Lerp(at, focus, 0.5f), 42f, true);
        }

        // ── the ballistas and the elder ──

        Cam BallistaShot(float deck)
        {
            Transform ballista = BallistaAt(0);
            // ballista 0 when there is one, otherwise the deck height above the anchor
            Vector3 at = ballista != null ? ballista.position : Anchor.transform.position + Vector3.up * deck;
            ZeppelinFlight zep = Ship();
            // the ballista aims off the ship's left side; world forward stands in when there is no
            // ship
            Vector3 aim = zep != null ? -zep.transform.right : Vector3.forward;
            return new Cam(at - aim * 2.2f + (zep != null ? zep.transform.forward : Vector3.right) * 1.6f + Vector3.up * 0.4f, at + aim * 20f + Vector3.up * 2f, 50f, true);
        }

        void RiseElder(float deck, float u)
        {
            Vector3 at = Anchor.transform.position + Bearing(_elderBearing) * 34f;
            // the elder is held 34 out along its bearing and rises eased from 6 below the deck to
            // 10 above it, while drifting sideways linearly from -10 to 4
            MoveElder(at + Vector3.up * Mathf.Lerp(deck - 6f, deck + 10f, Smooth(u)) + Vector3.Cross(Vector3.up, Bearing(_elderBearing)) * Mathf.Lerp(-10f, 4f, u), Anchor.transform.position);
        }

        Cam ElderRiseShot(Player player, float deck, float u)
        {
            // the eye sits 34 on the opposite side of the anchor from the elder, 6 above the deck
            // and 12 to the side, so the elder is seen across the tower
            Vector3 eye = Anchor.transform.position - Bearing(_elderBearing) * 34f + Vector3.up * (deck + 6f) + Vector3.Cross(Vector3.up, Bearing(_elderBearing)) * 12f;
            Vector3 elder = _elder != null ? _elder.transform.position : Anchor.transform.position + Bearing(_elderBearing) * 34f + Vector3.up * deck;
            // the view tightens from 42 to 38 while looking mostly at the elder, a quarter of the
            // way toward the player
            return new Cam(eye, Vector3.Lerp(elder, player.transform.position + Vector3.up, 0.25f), Mathf.Lerp(42f, 38f, u), false);
        }

        Cam FireShot(Player player)
        {
            Transform ballista = BallistaAt(2);
            Vector3 at = ballista != null ? ballista.position : player.transform.position;
            Vector3 elder = _elder != null ? _elder.transform.position : at + Vector3.up * 10f;
            Vector3 dir = TrailerVec.Flat(elder - at);
            // from ballista 2 the look target sits 60 percent of the way toward the elder, or
            // toward a point 10 above the ballista
            return new Cam(at - dir * 3.2f + Vector3.Cross(Vector3.up, dir) * 1.2f + Vector3.up * 1.4f, Vector3.Lerp(at, elder, 0.6f), 50f, false);
        }

        Cam ShipChaseShot(float u)
        {
            ZeppelinFlight zep = Ship();
            if (zep == null)
                return new Cam(Anchor.transform.position + Vector3.up * 60f, Anchor.transform.position, 45f, false);
            Vector3 at = zep.transform.position + Vector3.up * 8f;
            // a chase view 34 behind and 12 to the right of the ship, drifting from 2 below to 2
            // above
            return new Cam(at - zep.transform.forward * 34f + zep.transform.right * 12f + Vector3.up * Mathf.Lerp(-2f, 2f, u), at, 48f, false);
        }

        // ── the storm ──

        // each strike flares and fades, with a softer second pulse after it
        void LightningGlow(float[] strikes, float[] power, float t)
        {
            float glow = 0f;
            for (int i = 0; i < strikes.Length; i++)
            {
                // strike times are seconds on the same clock as t; power must have at least as
                // many entries as strikes
                float since = t - strikes[i];
                if (since >= 0f)
                    glow += power[i] * (Mathf.Exp(-since / 0.09f) + 0.6f * (since > 0.13f ? Mathf.Exp(-(since - 0.13f) / 0.14f) : 0f));
            }
            if (t > 51.2f && t < 51.35f)
                glow += 0.6f;
            if (_flash != null)
                _flash.intensity = glow;
        }

        Vector3 StormShip(float deck)
        {
            // the storm shots share this point: 5 above the ship, or 8 above the deck over the
            // anchor when there is no ship
            if (Ship() == null)
                return Anchor.transform.position + Vector3.up * (deck + 8f);
            return Ship().transform.position + Vector3.up * 5f;
        }

        Vector3 StormAhead()
        {
            if (Ship() == null)
                return Vector3.forward;
            // the ship's heading flattened; world forward stands in when there is no ship
            return TrailerVec.Flat(Ship().transform.forward);
        }

        Vector3 StormSide()
        {
            return Vector3.Cross(Vector3.up, StormAhead());
        }

        Cam StormFrontShot(float deck, float u)
        {
            // the eye is 46 ahead of the ship, 22 to the side and 2 below it, and the view
            // tightens from 38 to 34
            return new Cam(StormShip(deck) + StormAhead() * 46f + StormSide() * 22f - Vector3.up * 2f, StormShip(deck), Mathf.Lerp(38f, 34f, u), false);
        }

        Cam StormBowShot(float deck)
        {
            return new Cam(StormShip(deck) + StormAhead() * 40f + StormSide() * 18f + Vector3.up * 1f, StormShip(deck) + Vector3.up * 3f, 40f, false);
        }

        Cam StormUnderShot(float deck, float u)
        {
            // the camera is 26 below the ship and moves from 18 ahead to 6 behind, looking up at a
            // point 6 above the hull
            return new Cam(StormShip(deck) - Vector3.up * 26f + StormAhead() * Mathf.Lerp(18f, -6f, u) + StormSide() * 4f, StormShip(deck) + Vector3.up * 6f, 50f, false);
        }

        Cam SweepShot(Player player)
        {
            Vector3 pos = player.transform.position;
            // the camera is ahead of the player along the ship's heading and looks back at them
            return new Cam(pos + StormAhead() * 2.6f + StormSide() * 0.9f + Vector3.up * 1.6f, pos + Vector3.up * 1.4f, 50f, true);
        }

        Cam StormBroadsideShot(float deck, float u)
        {
            // subtracting the lerp moves the eye from 6 ahead to 6 behind while holding 30 out to
            // the side
            return new Cam(StormShip(deck) + StormSide() * 30f - StormAhead() * Mathf.Lerp(-6f, 6f, u) + Vector3.up * 2f, StormShip(deck), 44f, false);
        }

        // ── the farewell ──

        void RequestBombing(Player player)
        {
            // the bombing component is taken from the flyover, and nothing is requested when
            // either one is missing
            ZeppelinBombing bombing = _flyover != null ? _flyover.GetComponent<ZeppelinBombing>() : null;
            if (bombing != null)
            {
                // requests are made for indexes 0 and then 1, both aimed at the player
                bombing.Request(0, player);
                bombing.Request(1, player);
            }
        }

        void FarewellPass(float u)
        {
            // both the flyover and the troll are needed; without either the pass is skipped
            if (_flyover == null || _troll == null) return;
            Vector3 at = _troll.transform.position;
            // the flyover travels from 45 before the troll to 25 past it along the flight
            // direction, 22 up
            _flyover.transform.position = at + _flyDir * Mathf.Lerp(-45f, 25f, u) + Vector3.up * 22f;
            _flyover.transform.rotation = Quaternion.LookRotation(_flyDir);
        }

        Cam FarewellShot(Player player, float u)
        {
            Vector3 at = _troll != null ? _troll.transform.position : player.transform.position;
            Vector3 side = Vector3.Cross(Vector3.up, _flyDir);
            // the look target drops from 9 to 4 above the troll as the ship goes by
            return new Cam(at - _flyDir * 14f + side * 6f + Vector3.up * 1.2f, at + Vector3.up * Mathf.Lerp(9f, 4f, Smooth(u)) + _flyDir * 3f, 52f, false);
        }

        #endregion

        #region build checks

        static bool TowerReady(TowerAnchor anchor)
        {
            // the tower must be built, and at least one IvaldiNpc must exist in the scene
            return anchor.Built && UnityEngine.Object.FindObjectsOfType<IvaldiNpc>().Length != 0;
        }

        static bool HasZeppelin(TowerAnchor anchor)
        {
            return anchor.Zeppelin != null;
        }

        static bool Spent(Inventory inv, Items.Need n)
        {
            // true once none of that need's item is left in the inventory
            return inv.CountItems(n.Name, -1, true) == 0;
        }

        static bool TreeInFootprint(TowerAnchor anchor, TreeBase tree)
        {
            return InFootprint(anchor, tree.transform.position);
        }

        static bool Levelled(TowerAnchor anchor)
        {
            return !anchor.Leveling;
        }

        // ground height at a local point, measured from the anchor
        static float GroundAbove(TowerAnchor anchor, Vector3 local)
        {
            // world ground height minus the anchor's height, so a negative value means the ground
            // is below the anchor
            return ZoneSystem.instance.GetGroundHeight(anchor.World(local)) - anchor.transform.position.y;
        }

        static string RampGround(TowerAnchor anchor, Vector3 tcen, int i)
        {
            // samples the ground i steps past RampEnd along the door direction from tcen, e.g.
            // RampEnd 3 and i 2 sample at 5 times DoorDir; the result is formatted to one decimal
            return string.Format("{0:F1}", GroundAbove(anchor, tcen + TowerPrefab.DoorDir * (anchor.RampEnd + i)));
        }

        #endregion
    }
}
