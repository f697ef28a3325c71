using UnityEngine;

namespace Skidbladnir
{
    // A ballista on the zeppelin: the turret's model without its own AI. It shows loaded or
    // empty, and turns its body and neck to what it aims at (Override, else Target), easing
    // back to its rest pose when there is nothing.
    internal class BallistaMount : MonoBehaviour
    {
        private const float TurnRate = 90f;   // degrees a second, as a turret turns
        private const float MaxPitch = 60f;

        public Vector3 Pivot;
        public Transform Body, Neck;
        public Quaternion BaseBody = Quaternion.identity, BaseNeck = Quaternion.identity;
        public GameObject Armed, Unarmed;
        public Transform Target, Override;

        public void ShowArmed(bool armed)
        {
            if (Armed != null) Armed.SetActive(armed);
            if (Unarmed != null) Unarmed.SetActive(!armed);
        }

        private void LateUpdate()
        {
            Transform aim = Override != null ? Override : Target;
            float step = TurnRate * Time.deltaTime;
            if (Body != null)
            {
                Quaternion want = BaseBody;
                if (aim != null && Body.parent != null)
                {
                    // yaw about the parent's up, from the rest pose's heading
                    Vector3 to = Body.parent.InverseTransformDirection(aim.position - Body.position);
                    Vector3 rest = BaseBody * Vector3.forward;
                    to.y = 0f;
                    rest.y = 0f;
                    if (to.sqrMagnitude > 1e-6f && rest.sqrMagnitude > 1e-6f)
                        want = Quaternion.AngleAxis(Vector3.SignedAngle(rest, to, Vector3.up), Vector3.up) * BaseBody;
                }
                Body.localRotation = Quaternion.RotateTowards(Body.localRotation, want, step);
            }
            if (Neck != null)
            {
                Quaternion want = BaseNeck;
                if (aim != null && Neck.parent != null)
                {
                    // pitch about the neck's own right, from the rest pose's elevation
                    Vector3 to = Neck.parent.InverseTransformDirection(aim.position - Neck.position);
                    float pitch = Elevation(BaseNeck * Vector3.forward) - Elevation(to);
                    want = Quaternion.AngleAxis(Mathf.Clamp(pitch, -MaxPitch, MaxPitch), BaseNeck * Vector3.right) * BaseNeck;
                }
                Neck.localRotation = Quaternion.RotateTowards(Neck.localRotation, want, step);
            }
        }

        private static float Elevation(Vector3 d) =>
            Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
    }
}
