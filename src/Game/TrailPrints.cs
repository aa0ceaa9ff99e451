/*
 * Footprints as decal particles. Every footstep on trail ground leaves a live print that fades out
 * over FadeSec; TrailMarks builds its permanent prints with the same shape, size and colour and
 * leaves the cells of live prints out while they last. The particle systems carry no art of their
 * own: a plain material tinted by the particle colour.
 */
using System.Collections.Generic;
using Footpath.Core;
using Footpath.Integration;
using UnityEngine;

namespace Footpath.Game
{
    internal static class TrailPrints
    {
        /// <summary>
        /// A live print fades out over this time and is then gone, from the particles and from the
        /// records alike.
        /// </summary>
        public const float FadeSec = 30f;
        /// <summary>
        /// Length of a whole print, ball to heel, in metres.
        /// </summary>
        public const float SizeMin = 0.24f;
        public const float SizeMax = 0.3f;
        private const int MaxLive = 1000;

        // Dark earth, half see-through, so the ground shows through a print.
        public static readonly Color32 CurrentTint = new Color32(62, 46, 34, 150);

        /// <summary>
        /// Bumped on every new and every expired live print; TrailMarks rebuilds a zone when the
        /// value it was built with differs.
        /// </summary>
        public static int LiveVersion { get; private set; }

        /// <summary>
        /// One part of a print: its centre on the ground and its size as the particle takes it
        /// (x across, y along the step).
        /// </summary>
        public struct Part
        {
            public Vector3 position;
            public Vector3 size;
        }

        private static ParticleSystem _live;
        private static readonly List<(Cell Cell, float Time)> Prints = new List<(Cell, float)>();
        private static readonly Part[] Parts = new Part[2];

        public static void OnStep(FootStep step, int effectIndex, Vector3 point)
        {
            if (TrailConfig.Active == null || !TrailConfig.Active.Value) return;
            if (!TrailGround.Allows(point, checkPaint: false)) return;
            // the print lies on the collider the feet stand on, not on rocks or buildings
            if (!Emitters.TerrainHit(point, out var hit)) return;
            if (_live == null)
            {
                _live = CreateSystem("Footpath_Prints", MaxLive, out _);
                if (_live == null) return;
            }

            // FootStep sits on the character, so its forward is the way the body faces, which is
            // where the toes point even when walking backwards.
            float angle = SpinAlong(step.transform.forward);
            float spin = angle * Mathf.Deg2Rad;
            var down = new Vector3(-Mathf.Sin(spin), 0f, -Mathf.Cos(spin));
            float size = Mathf.Lerp(SizeMin, SizeMax, WearModel.Hash01(hit.point.x, hit.point.z));
            int count = StepParts(hit.point, hit.normal, down, size, Parts);
            var euler = DecalEuler(hit.normal, angle);
            // The lifetime is the fade: colour over lifetime takes the alpha to 0 as it runs out.
            // The slight push into the ground is the one TrailMarks gives its marks.
            for (int p = 0; p < count; p++)
                _live.Emit(new ParticleSystem.EmitParams
                {
                    position = Parts[p].position,
                    rotation3D = euler,
                    velocity = -hit.normal * 0.001f,
                    startSize3D = Parts[p].size,
                    startColor = CurrentTint,
                    startLifetime = FadeSec,
                }, 1);

            Prints.Add((Cell.FromWorld(hit.point.x, hit.point.z), Time.time));
            LiveVersion++;
        }

        /// <summary>
        /// The particles expire on their own; this drops the records of the same prints, so
        /// TrailMarks may draw in their cells again.
        /// </summary>
        public static void Tick(Vector3 camPos)
        {
            int removed = Prints.RemoveAll(print => Time.time - print.Time >= FadeSec);
            if (removed > 0) LiveVersion++;
        }

        public static bool HasLivePrintNear(Cell cell)
        {
            foreach (var print in Prints)
                if (Mathf.Abs(print.Cell.X - cell.X) <= 1 && Mathf.Abs(print.Cell.Z - cell.Z) <= 1) return true;
            return false;
        }

        /// <summary>
        /// Heading of a flat direction in degrees, 0 along +z and 90 along +x, as the grass
        /// measures headings.
        /// </summary>
        public static float SpinAlong(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Ball and heel of one print of length <paramref name="size"/>. <paramref name="down"/>
        /// points from the toes to the heel; it is laid onto the ground plane first, so on a slope
        /// both parts stay on the ground. Returns how many parts it wrote.
        /// </summary>
        public static int StepParts(Vector3 center, Vector3 normal, Vector3 down, float size, Part[] parts)
        {
            var along = (down - normal * Vector3.Dot(down, normal)).normalized;
            // The ball is wider and sits ahead of the centre, the heel narrower behind it; a
            // gap of about a tenth of the length stays between them.
            parts[0] = new Part
            {
                position = center - along * (0.2f * size),
                size = new Vector3(0.4f * size, 0.55f * size, 1f),
            };
            parts[1] = new Part
            {
                position = center + along * (0.3f * size),
                size = new Vector3(0.3f * size, 0.35f * size, 1f),
            };
            return 2;
        }

        /// <summary>
        /// The 3D rotation (Euler degrees) of a world-aligned particle quad lying on ground with
        /// <paramref name="normal"/>, its length turned to the heading <paramref name="angle"/>.
        /// </summary>
        public static Vector3 DecalEuler(Vector3 normal, float angle)
        {
            // Euler(90, angle, 0) lays the quad flat, its face up and its length along the
            // heading; the second turn tilts it from level ground onto the slope.
            var flat = Quaternion.Euler(90f, angle, 0f);
            return (Quaternion.FromToRotation(Vector3.up, normal) * flat).eulerAngles;
        }

        /// <summary>
        /// A system that only shows the particles handed to it: no emission, no shape, no speed,
        /// in world space, kept across scene loads. The live prints fade by colour over lifetime,
        /// which DisableOverLifetime turns off for the permanent marks.
        /// </summary>
        public static ParticleSystem CreateSystem(string name, int maxParticles, out ParticleSystemRenderer renderer)
        {
            renderer = null;
            // No art of its own: a plain material that takes the particle colour.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;

            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var system = go.AddComponent<ParticleSystem>();
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = maxParticles;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Without these the particles would ignore rotation3D and startSize3D.
            main.startRotation3D = true;
            main.startSize3D = true;
            var emission = system.emission;
            emission.enabled = false;

            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            colour.color = new ParticleSystem.MinMaxGradient(fade);

            renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.material = new Material(shader);

            // Looping with nothing to emit: it keeps playing, so whatever Emit hands it ages.
            system.Play();
            return system;
        }

        public static void DisableOverLifetime(ParticleSystem system)
        {
            var colour = system.colorOverLifetime;
            colour.enabled = false;
        }

        /// <summary>
        /// After SetParticles: playing shows them, pausing keeps them where they were put, so they
        /// neither age nor drift with their velocity until the next upload.
        /// </summary>
        public static void Settle(ParticleSystem system)
        {
            system.Play();
            system.Pause();
        }
    }
}
