using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    // The trailer's per-frame helpers that StoryShots calls and no other autotest file holds.
    internal partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Seconds of scaled game time in the charred shot, reset and advanced there.
        /// </summary>
        private float _boltT;

        // the reel's clock: the time of the frame being rendered
        private float ReelTime => _framesSaved / (float)Fps;

        // a jump cut in: the camera brought in along its line of sight to 1/at of its distance
        private Cam Jump(float at, Cam cam)
        {
            // With at = 1.42, a camera 10 m from its target ends up 7.04 m away. With at = 1 it is
            // unchanged.
            cam.Pos = cam.LookAt + (cam.Pos - cam.LookAt) / at;
            return cam;
        }

        // the storm's lightning by the reel's clock, and the farewell flyover once the troll stands
        private void StormEach(float k, float e, float[] strikes, float[] power)
        {
            LightningGlow(strikes, power, e);
            FarewellPass(k);
        }

        // a time mark for the soundtrack, at the reel's time
        private void Cue(string mark)
        {
            Note($"{mark} at {ReelTime:F2} s");
        }

        // swings a ballista round from its rest heading to dir (in the ship's frame) between the reel's times from and to
        private void Hook(int ballista, float from, float to, float k, Vector3 dir)
        {
            Transform b = BallistaAt(ballista);
            if (b == null) return;
            // Progress comes from ReelTime, not k: the ballista is held at rest before from and at
            // dir after to.
            float u = Mathf.Clamp01((ReelTime - from) / (to - from));
            b.localRotation = Quaternion.Slerp(Quaternion.identity, Quaternion.LookRotation(dir), Smooth(u));
        }

        // a resting player stands where the shot puts him; else he walks on along the shot's way
        private void RestPlayer(Player player, bool rest)
        {
            // Resting clears WalkDir and zeroes the body's velocity, while walking restores
            // _walkDir.
            WalkDir = rest ? (Vector3?)null : _walkDir;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (rest && body != null) body.linearVelocity = Vector3.zero;
        }

        // a dvergr in distress, worn down to a fifth of his health, three metres ahead of the player
        private Character PlantDistress()
        {
            Player p = Player.m_localPlayer;
            Vector3 ahead = TrailerVec.Flat(_walkDir);
            GameObject go = p != null ? Spawn("Dverger", p.transform.position + ahead * 3f, Quaternion.LookRotation(-ahead)) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            // This sets one fifth of max health, so a max of 100 gives 20.
            if (c != null) c.SetHealth(c.GetMaxHealth() * 0.2f);
            Note($"in distress: {(c != null ? c.name : "none")}");
            return c;
        }

        // who owns the ship's ZDO: this game ("local"), else a connected peer by name, else the session id
        private string OwnerOf(ZeppelinFlight zep)
        {
            ZDO zdo = zep != null ? zep.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo == null) return "none";
            long owner = zdo.GetOwner();
            // The owner is matched against this session's id.
            if (owner == ZDOMan.GetSessionID()) return "local";
            // When no peer has that uid, the raw owner id is shown.
            return ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == owner)?.m_playerName ?? owner.ToString();
        }
    }

    // the local player's body as the shots pose it: his visual
    internal class AvatarPuppet
    {
        public static AvatarPuppet Instance = new AvatarPuppet();
        /// <summary>
        /// m_visual is read through Traverse and is null without a local player.
        /// </summary>
        public GameObject body => Player.m_localPlayer != null ? Traverse.Create(Player.m_localPlayer).Field("m_visual").GetValue<GameObject>() : null;
    }

    // the stride the shots give a walking body, in metres; 0 stands it still
    internal static class AvatarControl
    {
        public static float StrideMetres;
    }
}
