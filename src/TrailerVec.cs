using UnityEngine;

namespace Skidbladnir
{
    internal static class TrailerVec
    {
        public static Vector3 Flat(this Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        // a yaw-only rotation looking along the flattened vector
        public static Quaternion FlatRotation(this Vector3 v) => Quaternion.LookRotation(Flat(v));
    }
}
