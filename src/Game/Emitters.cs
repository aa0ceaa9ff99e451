/*
 * Each call refills the list of points that wear the ground near the local player. These are the
 * player, a mount ridden through a saddle, and the wheels (or the centre) of carts attached to
 * either of them. Each emitter carries a flat travel direction, a half-width in cells and a Valid
 * flag that decides whether it paints this frame. Whether a cart point is on terrain is decided by
 * a short downward raycast that must hit a Heightmap collider.
 */
using System.Collections.Generic;
using Footpath.Core;
using UnityEngine;

namespace Footpath.Game
{
    // A point that wears the ground where it moves.
    internal readonly struct Emitter
    {
        public readonly int Id;
        public readonly Vector3 Pos;
        public readonly Vector3 Dir;     // travel direction on the terrain plane
        public readonly int HalfWidth;   // extra cells either side
        public readonly bool Valid;      // may paint this frame
        // Set for cart wheels and carts.
        public readonly bool Wheel;

        public Emitter(int id, Vector3 pos, Vector3 dir, int halfWidth, bool valid, bool wheel = false)
        { Id = id; Pos = pos; Dir = dir; HalfWidth = halfWidth; Valid = valid; Wheel = wheel; }
    }

    internal static class Emitters
    {
        // The probe starts a little above the wheel and reaches below it.
        const float WheelRayUp = 0.30f;
        const float WheelRayLength = 1.80f;

        public static void Collect(Player local, List<Emitter> output)
        {
            output.Clear();

            // The player is always added, so its Id stays present. It is just marked invalid while
            // dead, attached, flying, teleporting, swimming or off the heightmap.
            bool localValid = !local.IsDead() && !local.IsAttached() && !local.IsDebugFlying()
                && !local.IsTeleporting() && !local.IsSwimming() && local.IsOnHeightmap();
            // A half-width of 1 adds one cell on each side of the player's cell.
            output.Add(new Emitter(local.GetInstanceID(), local.transform.position, Direction(local), 1, localValid));

            var saddle = local.GetDoodadController() as Sadle;
            // The cast to object compares the reference itself, bypassing Unity's overloaded null
            // check for the saddle.
            Character riding = (object)saddle != null ? saddle.GetCharacter() : null;
            if (riding != null)
            {
                bool ridingValid = !riding.IsDead() && !riding.IsSwimming() && riding.IsOnHeightmap()
                    && !local.IsTeleporting();
                output.Add(new Emitter(riding.GetInstanceID(), riding.transform.position, Direction(riding),
                    Bundling.MountHalfWidth(riding.GetRadius()), ridingValid));
            }

            foreach (var vagon in Vagon.m_instances)
            {
                // Skips carts that are attached to neither the player nor the mount.
                if (vagon == null || (!vagon.IsAttached(local) && (riding == null || !vagon.IsAttached(riding)))) continue;
                // Only the client that owns the cart's network object marks its points valid.
                bool owner = vagon.m_nview != null && vagon.m_nview.IsValid() && vagon.m_nview.IsOwner()
                    && !local.IsTeleporting();
                // Every wheel uses the cart's forward axis as its direction.
                Vector3 heading = vagon.transform.forward;
                // A cart without wheels paints from its centre.
                if (vagon.m_wheels == null || vagon.m_wheels.Length == 0)
                    output.Add(new Emitter(vagon.GetInstanceID(), vagon.transform.position, heading, 0,
                        owner && OnTerrain(vagon.transform.position), true));
                else
                    foreach (var wheel in vagon.m_wheels)
                        if (wheel != null) output.Add(new Emitter(wheel.GetInstanceID(), wheel.position,
                            heading, 0, owner && OnTerrain(wheel.position), true));
            }
        }

        internal static bool OnTerrain(Vector3 pos) => TerrainHit(pos, out _);
        internal static bool TerrainHit(Vector3 pos, out RaycastHit hit)
        {
            hit = new RaycastHit();
            if (ZoneSystem.instance == null) return false;
            // The ray starts 0.30 above the point and is 1.80 long, so it reaches 1.50 below it.
            // Hits on anything other than a Heightmap do not count.
            return Physics.Raycast(pos + Vector3.up * WheelRayUp, Vector3.down, out hit,
                    WheelRayLength, ZoneSystem.instance.m_solidRayMask)
                && hit.collider.GetComponent<Heightmap>() != null;
        }

        private static Vector3 Direction(Character c)
        {
            Vector3 v = c.GetVelocity();
            v.y = 0f;
            // A squared speed over 0.01 (0.1 per second) uses the velocity. Otherwise it falls
            // back to the facing direction, and to world forward if the facing is vertical.
            if (v.sqrMagnitude > 0.01f) return v.normalized;
            Vector3 f = c.transform.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }
    }
}
