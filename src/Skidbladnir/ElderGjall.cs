using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    // A flyer that can be marked captured; the flag lives in its ZDO.
    internal class ElderGjall : MonoBehaviour
    {
        // every live flyer
        internal static readonly List<ElderGjall> Instances = new List<ElderGjall>();
        /// <summary>
        /// Saved in the ZDO under this key; renaming it stops flags already saved from being read.
        /// </summary>
        public const string KeyCaptured = "skid_captured";

        private ZNetView _nview;
        public Character Character { get; private set; }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            Instances.Add(this);
        }

        /// <summary>
        /// Keeps Instances limited to live components.
        /// </summary>
        private void OnDestroy() => Instances.Remove(this);

        /// <summary>
        /// Returns false, without throwing, while the view is missing or invalid.
        /// </summary>
        public bool Captured => _nview != null && _nview.IsValid() &&
                                _nview.GetZDO().GetBool(KeyCaptured, false);

        public bool Alive => Character != null && !Character.IsDead() &&
                             _nview != null && _nview.IsValid();

        // Takes ownership first, so this client's write to the ZDO is the one that counts.
        public void MarkCaptured()
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(KeyCaptured, true);
        }

        // An elder's hits land harder by [Elder Gjall] DamageMultiplier.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Stronger
        {
            private static void Prefix(HitData hit)
            {
                // Modify scales every damage type, so a multiplier of 1 leaves the hit unchanged
                // and 2 doubles it.
                if (hit.GetAttacker()?.GetComponent<ElderGjall>() != null) hit.m_damage.Modify(SkidbladnirPlugin.ElderDamage.Value);
            }
        }
    }
}
