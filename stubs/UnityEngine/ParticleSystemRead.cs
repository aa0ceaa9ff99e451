// Stand-in for UnityEngine (the engine): ParticleSystem.GetParticles, reading the particles the
// system holds into an array, as a host inspects what a system shows.
namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public int GetParticles(Particle[] particles)
        {
            Touch();
            int count = Mathf.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, count);
            return count;
        }
    }
}
