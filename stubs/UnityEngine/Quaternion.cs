// Stand-in for UnityEngine (the engine): the Quaternion members that lay decals on the ground,
// FromToRotation and eulerAngles (degrees in 0..360, for the engine's z, x, y order).
using System;

namespace UnityEngine
{
    public partial struct Quaternion
    {
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var from = fromDirection.normalized;
            var to = toDirection.normalized;
            float dot = Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f);
            var axis = Vector3.Cross(from, to);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (dot > 0f) return identity;
                // opposite directions: half a turn about any axis at right angles to them
                axis = Vector3.Cross(from, Mathf.Abs(from.x) < 0.9f ? Vector3.right : Vector3.up);
            }
            return AngleAxis((float)Math.Acos(dot) * Mathf.Rad2Deg, axis);
        }

        public Vector3 eulerAngles
        {
            get
            {
                // q = yaw(y) * pitch(x) * roll(z), read back from the rotation matrix. Pitched
                // straight up or down, yaw and roll turn about the same axis: roll is then 0.
                float r02 = 2f * (x * z + w * y), r22 = 1f - 2f * (x * x + y * y);
                float r10 = 2f * (x * y + w * z), r11 = 1f - 2f * (x * x + z * z);
                float r12 = 2f * (y * z - w * x);
                float cosX = Mathf.Sqrt(r10 * r10 + r11 * r11);
                float ex = Mathf.Atan2(-r12, cosX), ey, ez;
                if (cosX > 1e-4f)
                {
                    ey = Mathf.Atan2(r02, r22);
                    ez = Mathf.Atan2(r10, r11);
                }
                else
                {
                    float r00 = 1f - 2f * (y * y + z * z), r20 = 2f * (x * z - w * y);
                    ey = Mathf.Atan2(-r20, r00);
                    ez = 0f;
                }
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(float radians) => Mathf.Repeat(radians * Mathf.Rad2Deg, 360f);
    }
}
