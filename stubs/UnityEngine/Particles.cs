// A plain stand-in for Unity's engine, written for this project from what its code calls; not Unity's code.
// Legacy particles (ParticleEmitter, ParticleAnimator) and Shuriken (ParticleSystem): each Emit records the
// particle it was given, so that what was thrown can be read back. Nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Particle
    {
        public Vector3 position;
        public Vector3 velocity;
        public float size;
        public float energy; //The legacy energy, or the Shuriken lifetime.
        public Color32 color;
    }

    public class ParticleEmitter : Component
    {
        public float minEmission;
        public float maxEmission;
        public float minEnergy;
        public float maxEnergy;
        public float minSize;
        public float maxSize;
        public float angularVelocity;
        public float rndAngularVelocity;
        public Vector3 localVelocity;
        public Vector3 worldVelocity;
        public readonly List<Particle> particles = new List<Particle>();

        public int particleCount { get { return particles.Count; } }

        public void Emit(Vector3 pos, Vector3 velocity, float size, float energy, Color color)
        {
            particles.Add(new Particle { position = pos, velocity = velocity, size = size, energy = energy, color = color });
        }

        public void Emit(Vector3 pos, Vector3 velocity, float size, float energy, Color color, float rotation, float angularVelocity)
        {
            // Rotation and angularVelocity are dropped here, whereas Unity gives the particle
            // both.
            Emit(pos, velocity, size, energy, color);
        }
    }

    public class ParticleAnimator : Component
    {
        public Vector3 rndForce;
    }

    public class ParticleSystem : Component
    {
        public float emissionRate;
        public Color startColor = Color.white;
        public readonly List<Particle> particles = new List<Particle>();

        public int particleCount { get { return particles.Count; } }

        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color)
        {
            particles.Add(new Particle { position = position, velocity = velocity, size = size, energy = lifetime, color = color });
        }
    }
}
