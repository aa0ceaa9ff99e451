/*
 * Works out how a grass blade is drawn from stored wear. FreshShare turns a blade's age into a
 * weight from 1 down toward 0. DisplayAngle and BlendHeading use that weight to move from the
 * stored resting angle and heading toward full tilt and the walk direction. FallShare,
 * LateralShare and SpringStep shape the fall under a foot, and AgeForShare and NextWriteAge invert
 * FreshShare so a caller can tell when the drawn angle will next change. MarkLayout decides from
 * neighbouring wear whether a cell draws as a line, an area or nothing, using WearModel.Hash01 so
 * every verdict depends only on position.
 */
using System;

namespace Footpath.Core
{
    public static class GrassMath
    {
        /// <summary>
        /// FreshShare decays as exp(-3·age/RecoverySec), so after 90 s only about e^-3, roughly
        /// 0.05, of the walked tilt remains.
        /// </summary>
        public const float RecoverySec = 90f;
        public const float ApproachDegPerSec = 14f;
        public const float WriteStepDeg = 1f;
        public const float ShrinkSec = 1.5f;
        public const float SquashMax = 0.70f;
        public const float OutwardMaxDeg = 60f;
        public const float MinGradient = 0.05f;
        public const float FallFullAheadM = 0.25f;
        public const float FallAheadMinShare = 0.25f;
        public const float FallOmega = 12f;
        public const float FallDamping = 0.6f;
        public const float FallRestDeg = 0.5f;
        public const float FallRestDegPerSec = 3f;
        public const float FallMaxDeg = 80f;
        public const float FallMaxStep = 1f / 60f;
        public const float FlatCoreM = 0.30f;
        public const float FallEdgeShare = 0.15f;

        // How much of the drawn angle was earned by walking: 1 at age zero, 0 once spent; exponential, so the
        // window is asymptotic and never crosses zero.
        public static float FreshShare(float ageSec)
        {
            if (float.IsPositiveInfinity(ageSec)) return 0f;
            if (ageSec <= 0f) return 1f;
            // Example: age 30 s gives exp(-1), about 0.37.
            return (float)Math.Exp(-3.0 * ageSec / RecoverySec);
        }

        // The angle the grass is drawn at, in degrees: the stored angle interpolated toward the full tilt by
        // fresh.
        public static float DisplayAngle(float persistentDeg, float fresh)
        {
            // Example: a stored angle of 10 with fresh 0.5 gives 10 + 60·0.5 = 40 degrees.
            return persistentDeg + (WearModel.TiltMaxDeg - persistentDeg) * Clamp01(fresh);
        }

        // One persisted angle may change by at most maxStep per call; a large change is spread over several
        // calls.
        public static float Approach(float current, float target, float maxStep)
        {
            var d = target - current;
            // Returns the target exactly once it is within one step, so repeated calls settle on
            // it instead of overshooting back and forth.
            if (Math.Abs(d) <= maxStep) return target;
            return current + Math.Sign(d) * maxStep;
        }

        // Turns hashDeg toward walkDeg along the shorter arc, by fresh.
        public static float BlendHeading(float hashDeg, float walkDeg, float fresh)
        {
            // Wraps the difference into [-180, 180). Example: hash 350 and walk 10 give (-340 %
            // 360 + 540) % 360 - 180 = 20, so the blade turns +20 through north rather than -340
            // the long way.
            var d = ((walkDeg - hashDeg) % 360f + 540f) % 360f - 180f;
            var h = hashDeg + d * Clamp01(fresh);
            // C# % keeps the sign of the dividend, so adding 360 and taking % again maps negative
            // and over-range headings into [0, 360).
            return ((h % 360f) + 360f) % 360f;
        }

        /// <summary>
        /// Each helper hashes a differently offset point, so the values at one position are
        /// independent. The ranges are a heading in [0, 360), an angle factor in [0.8, 1.0) and a
        /// heading offset in [-20, 20) degrees.
        /// </summary>
        public static float HashHeading(float x, float z) => WearModel.Hash01(x + 0.37f, z - 0.61f) * 360f;
        public static float AngleJitter(float x, float z) => 0.8f + 0.2f * WearModel.Hash01(x - 0.13f, z + 0.29f);
        public static float HeadingJitter(float x, float z) => (WearModel.Hash01(x + 0.71f, z + 0.17f) * 2f - 1f) * 20f;

        // Outward swing for a point at signed lateral distance <paramref name="lateral"/> from the walk line,
        // relative to the walk heading.
        public static float OutwardHeading(float walkDeg, float lateral, float radius)
        {
            // The lateral distance, clamped to the footprint, maps linearly onto ±OutwardMaxDeg.
            // Example: lateral 0.5 with radius 1 gives walk + 30. A near-zero radius gives no
            // swing.
            var t = radius > 1e-4f ? Clamp(lateral / radius, -1f, 1f) : 0f;
            var h = walkDeg + t * OutwardMaxDeg;
            return ((h % 360f) + 360f) % 360f;
        }

        // The direction a blade leans toward once it has settled: uphill. Below half of MinGradient the blade
        // keeps its hashed heading; above that the uphill direction is blended in as the gradient grows.
        public static float PersistentHeading(float hashDeg, float gx, float gz)
        {
            var mag = (float)Math.Sqrt(gx * gx + gz * gz);
            var share = Clamp01((mag - 0.5f * MinGradient) / MinGradient);
            if (share <= 0f) return hashDeg;
            // The heading points along (-gx, -gz), measured in degrees with 0 along +z and 90
            // along +x.
            var uphill = (float)(Math.Atan2(-gx, -gz) * 180.0 / Math.PI);
            uphill = ((uphill % 360f) + 360f) % 360f;
            return share >= 1f ? uphill : BlendHeading(hashDeg, uphill, share * share * (3f - 2f * share));
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

        // How much of the directional fall this cell may commit to, by its distance ahead in the walk
        // direction.
        public static float FallShare(float ahead, float radius)
        {
            // A cell within 0.25 m ahead, or a footprint no larger than that, takes the full fall.
            if (ahead <= FallFullAheadM || radius <= FallFullAheadM) return 1f;   // no gate available
            var t = Clamp01((ahead - FallFullAheadM) /
                (radius - FallFullAheadM));
            // Smoothstep from 1 down to FallAheadMinShare. Example: radius 1.25 and ahead 0.75
            // give t 0.5 and share 1 - 0.75·0.5 = 0.625.
            return 1f + (FallAheadMinShare - 1f) * (t * t * (3f - 2f * t));
        }

        // How much of the fall a blade takes by its distance from the walk line: all of it inside the flat
        // core, FallEdgeShare at the footprint's edge.
        public static float LateralShare(float lateral, float radius)
        {
            var a = Math.Abs(lateral);
            if (a <= FlatCoreM || radius <= FlatCoreM) return 1f;
            // Example: radius 1.3 and lateral ±0.8 give t 0.5 and share 1 - 0.85·0.5 = 0.575.
            var t = Clamp01((a - FlatCoreM) / (radius - FlatCoreM));
            return 1f + (FallEdgeShare - 1f) * (t * t * (3f - 2f * t));
        }

        /// <summary>
        /// w00 sits at fx = fz = 0 and w11 at fx = fz = 1. fx and fz are meant to lie in [0, 1];
        /// values outside that range extrapolate.
        /// </summary>
        public static float Bilinear(float w00, float w10, float w01, float w11, float fx, float fz)
        {
            var a = w00 + (w10 - w00) * fx;
            var b = w01 + (w11 - w01) * fx;
            return a + (b - a) * fz;
        }

        // A per-position spring frequency, so neighbouring grass does not swing in step.
        public static float FallOmegaAt(float x, float z)
        {
            var h = WearModel.Hash01(x - 0.53f, z + 0.41f);
            // The result ranges over [9, 15) rad/s around FallOmega 12.
            return FallOmega * (0.75f + 0.5f * h);
        }

        // Damped spring, semi-implicit Euler.
        public static void SpringStep(ref float x, ref float v, float target, float omega, float dt)
        {
            // The acceleration is ω²(target − x) − 2ζωv with ζ = FallDamping 0.6, which is
            // under-damped, so a blade overshoots a little before it settles. The velocity is
            // updated before the position, so the position uses the new velocity.
            var acc = omega * omega * (target - x) - 2f * FallDamping * omega * v;
            v += acc * dt;
            x += v * dt;
        }

        // Age at which FreshShare has fallen to <paramref name="share"/>.
        public static float AgeForShare(float share)
        {
            if (share >= 1f) return 0f;
            if (share <= 0f) return float.PositiveInfinity;
            // Inverts share = exp(-3·age/R). Example: share 0.5 gives 30·ln 2, about 20.8 s.
            return -RecoverySec / 3f * (float)Math.Log(share);
        }
        /// <summary>
        /// Returns the absolute age at which the lift above the stored angle, (70 −
        /// persistent)·fresh, has shrunk by WriteStepDeg. Example: persistent 10 and fresh 0.5 give
        /// a lift of 30, a target share of 29/60, and an age of about 21.8 s. It returns infinity
        /// when the stored angle is already 70 or more, or when the lift is 1 degree or less.
        /// </summary>
        public static float NextWriteAge(float persistentDeg, float fresh)
        {
            var towardTarget = WearModel.TiltMaxDeg - persistentDeg;
            var apparent = towardTarget * Clamp01(fresh);
            if (towardTarget <= 0f || apparent - WriteStepDeg <= 0f) return float.PositiveInfinity;
            return -RecoverySec / 3f * (float)Math.Log((apparent - WriteStepDeg) / towardTarget);
        }

        // Blades lay over from the base: the scale drops by up to SquashMax as the tilt reaches 70 degrees.
        public static float SquashScale(float tiltDeg) => 1f - SquashMax * Clamp01(tiltDeg / WearModel.TiltMaxDeg);

        static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }

    // What a cell is drawn as, decided from its own wear and its neighbours'.
    public static class MarkLayout
    {
        /// <summary>
        /// These share one int space with the direction indices 0–3 that Classify returns.
        /// </summary>
        public const int None = -1;
        public const int Area = 4;
        /// <summary>Curvature below this is noise.</summary>
        public const float MinCurvature = 0.02f;

        /// <summary>
        /// Classify reports Area only when the steepest neighbour difference across the cell is
        /// below this value.
        /// </summary>
        public const float MaxAreaGradient = 0.05f;
        public const float AreaDensity = 0.35f;

        /// <summary>
        /// Present picks a per-position threshold between these two values, so the edge of a thin
        /// path frays rather than cutting off cleanly.
        /// </summary>
        public const float ThinFromW = 0.18f;
        public const float ThinToW = 0.24f;
        /// <summary>The earth colour shows from this wear on.</summary>
        public const float EarthFromW = 0.6f;
        public const float EarthFullW = 0.8f;

        /// <summary>Whether a mark is present at <paramref name="x"/>, <paramref name="z"/> at wear <paramref name="w"/>. Deterministic in the position, so the neighbour that resolves the same edge later reaches the same verdict.</summary>
        public static bool Present(float w, float x, float z)
        {
            var endurance = WearModel.Hash01(x + 0.59f, z - 0.37f);
            if (w < ThinFromW + (ThinToW - ThinFromW) * endurance) return false;

            var step = (w - EarthFromW) / (EarthFullW - EarthFromW);
            // Hash01 is always below 1, so at EarthFullW (step 1) no marks remain. At or below
            // EarthFromW every mark is present. Example: wear 0.7 gives step 0.5, so only
            // positions hashing to 0.5 or more keep a mark.
            return step <= 0f || WearModel.Hash01(x - 0.21f, z + 0.93f) >= step;
        }

        /// <summary>
        /// Four neighbour directions: +x, +z and the two diagonals. Classify reads each one both
        /// ways through plus and minus.
        /// </summary>
        public static readonly int[] DirX = { 1, 0, 1, 1 };
        public static readonly int[] DirZ = { 0, 1, 1, -1 };

        /// <summary>
        /// Classifies a cell from its own wear and the wear of one step in each
        /// direction, already read by the caller.
        /// </summary>
        public static int Classify(float w0, float[] plus, float[] minus)
        {
            var best = None;
            var least = -MinCurvature;
            var across = 0f;
            for (var d = 0; d < 4; d++)
            {
                // len is the squared step length, 1 along an axis and 2 on a diagonal. The
                // curvature is divided by it, and the gradient by twice its root, the distance
                // between the two neighbours.
                var len = d < 2 ? 1f : 2f;
                // Negative when the cell's wear exceeds the mean of its two neighbours. Example:
                // w0 0.5 with both neighbours at 0.2 gives -0.6, a ridge across that direction.
                var curvature = (plus[d] + minus[d] - 2f * w0) / len;
                across = Math.Max(across, Math.Abs(plus[d] - minus[d]) / (2f * (float)Math.Sqrt(len)));
                if (curvature < least) { least = curvature; best = d; }
            }

            if (best != None)
                return plus[best] <= w0 && minus[best] <= w0 ? best : None;

            // With no ridge, a flat enough cell draws as a filled area.
            return across < MaxAreaGradient ? Area : None;
        }

        /// <summary>
        /// Step index of the cell-local position along direction <paramref name="across"/>.
        /// </summary>
        public static int StepIndex(int across, float x, float z)
        {
            Along(across, out var ax, out var az);
            var len = across < 2 ? 1f : (float)Math.Sqrt(2.0);
            // Projects onto the unit vector along the line, then divides by the spacing of the
            // steps, √2 on diagonals. Rounding away from zero makes -0.5 go to -1, symmetric with
            // +0.5 going to 1.
            return (int)Math.Round((x * ax + z * az) / len, MidpointRounding.AwayFromZero);
        }

        public static void Along(int across, out float ax, out float az)
        {
            var dx = DirX[across];
            var dz = DirZ[across];
            var len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Rotates the direction a quarter turn and normalises it. Example: (1, 0) becomes (0,
            // 1) and (1, 1) becomes (-0.707, 0.707).
            ax = -dz / len;
            az = dx / len;
        }
    }
}
