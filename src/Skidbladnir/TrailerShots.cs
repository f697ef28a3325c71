using System;
using System.Collections;
using UnityEngine;

namespace Skidbladnir
{
    // What StoryShots calls and no file held: declared here, written by the trailer issue.
    internal partial class AutoTest : MonoBehaviour
    {
        private float _boltT;                                                              // the trailer issue
        private IEnumerator HelmSetup(Player player) { yield break; }                      // the trailer issue
        private IEnumerator GammeltrollSetup(Player player, Action<float, float> cue) { yield break; } // the trailer issue
        private Cam SailCam(float k, Player player) => new Cam();                          // the trailer issue
        private Func<float, float, Cam> FollowShot(Player player) => (k, e) => new Cam();  // the trailer issue
        private Cam StormCam(float k, float e) => new Cam();                               // the trailer issue
        private Cam Jump(float at, Cam cam) => cam;                                        // the trailer issue
        private void StormEach(float k, float e, float[] strikes, float[] power) { }       // the trailer issue
        private void Cue(string mark) { }                                                  // the trailer issue
        private void Hook(int ballista, float from, float to, float k, Vector3 dir) { }    // the trailer issue
        private void RestPlayer(Player player, bool rest) { }                              // the trailer issue
        private Character PlantDistress() => null;                                         // the trailer issue
        private string OwnerOf(ZeppelinFlight zep) => "";                                  // the trailer issue
    }

    internal class AvatarPuppet                                                            // the trailer issue
    {
        public static AvatarPuppet Instance = new AvatarPuppet();
        public GameObject body;
    }

    internal static class AvatarControl                                                    // the trailer issue
    {
        public static float StrideMetres;
    }
}
