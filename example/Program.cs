// The host's part: builds the objects a scene would hold, runs the frames as the engine does, and makes the
// calls that the game's wheel makes, from one line of standard input a frame: surface x y z intensity slip.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // Invariant culture makes float.Parse read "0.5" with a dot on any machine, and makes the
        // printed alphas use a dot too.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Legacy emitters are the default and the "--shuriken" argument switches to particle
        // systems, hence the negation of BuildScene's useLegacy flag.
        var (skidmarks, wheel) = BuildScene(!args.Contains("--shuriken"));
        // -1 stands for "no earlier section"; each AddSkidMark call returns the value to pass on
        // the next frame, so a stroke is chained through this variable.
        var last = -1;
        var lasSmoke = Vector3.zero;
        // A negative time marks that no particles have been thrown yet; after the first throw it
        // holds the time of the latest one.
        var lastEmitTime = -1f;
        // Null until the first accepted line, so that line's travel comes out as zero.
        Vector3? lastPos = null;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 6)
            {
                // A line with fewer than six words is skipped whole: game time does not advance
                // and no mark is added.
                continue;
            }
            // Each accepted line is one frame of 0.1 seconds of game time.
            Time.time += 0.1f;
            var pos = new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
            var intensity = float.Parse(words[4]);
            wheel.slipVelo = float.Parse(words[5]);
            var travel = pos - (lastPos ?? pos);
            lastPos = pos;
            // The wheel is turned only when it moved, because setting a zero forward would
            // normalize to a zero facing.
            if (travel.magnitude > 0)
            {
                wheel.transform.forward = travel;
            }

            // Every frame adds a mark 0.3 wide, whatever the surface; the surface word only picks
            // the particles below.
            last = skidmarks.AddSkidMark(pos, Vector3.up, intensity, last, 0.3f);
            if (intensity > 0)
            {
                // On the first throw there is no earlier one, so this frame's position and time
                // stand in as the previous throw.
                if (lastEmitTime < 0)
                {
                    lasSmoke = pos;
                    lastEmitTime = Time.time;
                }
                // Travel is per 0.1 s frame, so times 10 gives units per second: moving 1 along z
                // in a frame gives a velocity of (0, 0, 10).
                lasSmoke = Throw(skidmarks, wheel, words[0], pos, travel * 10, intensity, lasSmoke, lastEmitTime);
                // The time is stored after the call, so the call sees the time of the previous
                // throw, while the position comes back from the call itself.
                lastEmitTime = Time.time;
            }
            // The mesh is rebuilt after the frame's marks are added, in the same order the engine
            // runs Update and LateUpdate.
            skidmarks.gameObject.SendMessage("LateUpdate");
        }

        var mesh = skidmarks.mesh;
        // Each quad takes six triangle indices and four vertices; a quad whose fifth index is 0 is
        // taken as unused and ends the listing, the same check the tests' QuadCount makes.
        for (var q = 0; q * 6 < mesh.triangles.Length && mesh.triangles[q * 6 + 4] != 0; q++)
        {
            var v = q * 4;
            // Vertices v and v+1 form one end of the quad and v+2 and v+3 the other, so the two
            // alphas printed are one from each end.
            Console.WriteLine($"quad {mesh.vertices[v]} {mesh.vertices[v + 1]} {mesh.vertices[v + 2]} {mesh.vertices[v + 3]} alpha {mesh.colors[v].a:0.##} {mesh.colors[v + 2].a:0.##}");
        }
        // Both kinds are listed because the same scene holds legacy emitters and particle systems,
        // and only one kind gets particles per material.
        foreach (var emitter in skidmarks.transform.GetComponentsInChildren<ParticleEmitter>())
        {
            Print("emitter " + emitter.name, emitter.particles);
        }
        foreach (var system in skidmarks.transform.GetComponentsInChildren<ParticleSystem>())
        {
            Print("system " + system.name, system.particles);
        }
    }

    //The objects a scene would hold: the skidmarks with their child emitters, the surfaces' particles and a wheel.
    public static (IRDSSkidmarks skidmarks, IRDSWheel wheel) BuildScene(bool useLegacy)
    {
        // The emitters and systems are children of this object, which is what lets Program and the
        // tests find them with GetComponentsInChildren.
        var root = new GameObject("Skidmarks");
        root.AddComponent<MeshFilter>();
        var skidmarks = root.AddComponent<IRDSSkidmarks>();
        Emitter(root, "SkidSmoke", 5, 0.5f, 1, Vector3.zero).gameObject.AddComponent<ParticleAnimator>();
        Emitter(root, "GrassCuts", 10, 0.05f, 0.5f, new Vector3(0, 1, 0));
        Emitter(root, "SkidPowder", 10, 0.3f, 1, new Vector3(0, 0.2f, 0));
        skidmarks.trackPhysicMaterial = Material(root, "TrackSmoke", useLegacy, 15, 25);
        skidmarks.grassPhysicMaterial = Material(root, "GrassShuriken", useLegacy, 0.05f, 0.1f);
        // Grass particles are given a green start colour; a test compares a thrown cut's green
        // byte with it.
        skidmarks.grassPhysicMaterial.newParticlesEmitters[0].shuriken.startColor = new Color(0.2f, 0.6f, 0.1f, 1);
        skidmarks.sandPhysicMaterial = Material(root, "SandShuriken", useLegacy, 0.5f, 1.5f);
        var mud = Material(root, "MudParticles", useLegacy, 0.5f, 1.5f);
        // Mud's legacy emitter hangs under its particle system's object, so the mud material can
        // throw through either kind depending on useLegacy.
        mud.newParticlesEmitters[0].emitter = Emitter(mud.newParticlesEmitters[0].shuriken.gameObject, "MudEmitter", 20, 0.3f, 1, new Vector3(0, 0.5f, -0.5f));
        mud.newParticlesEmitters[0].wheelSpeed = true;
        // Mud is entry 0, which a surface word of "0" selects in Throw.
        skidmarks.physicsMaterials = new List<IRDSSkidmarks.IRDSPhysicsMaterials> { mud };
        var wheel = new GameObject("Wheel").AddComponent<IRDSWheel>();
        // Start is sent only after every field is set, so it runs with the finished scene.
        root.SendMessage("Start");
        return (skidmarks, wheel);
    }

    /// <summary>
    /// "track", "grass" and "sand" pick the matching call; any other word is parsed as an index
    /// into physicsMaterials, so a word that is not a number throws FormatException. The last
    /// argument is true when the material does not use legacy particles.
    /// </summary>
    private static Vector3 Throw(IRDSSkidmarks skidmarks, IRDSWheel wheel, string surface, Vector3 pos, Vector3 velocity, float intensity, Vector3 lasSmoke, float lastEmitTime)
    {
        switch (surface)
        {
            case "track":
                return skidmarks.addSmoke(pos, Vector3.up, intensity, velocity, wheel.slipVelo, lasSmoke, lastEmitTime, 0.35f, wheel.slipVelo > 0, !skidmarks.trackPhysicMaterial.newParticlesEmitters[0].useLegacy);
            case "grass":
                return skidmarks.addGrass(pos, Vector3.up, intensity, velocity, wheel.transform, lasSmoke, lastEmitTime, !skidmarks.grassPhysicMaterial.newParticlesEmitters[0].useLegacy);
            case "sand":
                return skidmarks.addPowder(pos, Vector3.up, intensity, velocity, wheel.transform, lasSmoke, lastEmitTime, !skidmarks.sandPhysicMaterial.newParticlesEmitters[0].useLegacy);
            default:
                var index = int.Parse(surface);
                return skidmarks.addParticle(pos, Vector3.up, intensity, velocity, wheel, lasSmoke, lastEmitTime, index, 0, !skidmarks.physicsMaterials[index].newParticlesEmitters[0].useLegacy);
        }
    }

    /// <summary>
    /// The maximums are twice the minimums: size 0.5 gives a range of 0.5 to 1.
    /// </summary>
    private static ParticleEmitter Emitter(GameObject parent, string name, float emission, float size, float energy, Vector3 localVelocity)
    {
        var emitter = AddChild<ParticleEmitter>(parent, name);
        emitter.minEmission = emission;
        emitter.maxEmission = emission * 2;
        emitter.minSize = size;
        emitter.maxSize = size * 2;
        emitter.minEnergy = energy;
        emitter.maxEnergy = energy * 2;
        emitter.angularVelocity = 45;
        emitter.rndAngularVelocity = 90;
        emitter.localVelocity = localVelocity;
        return emitter;
    }

    private static IRDSSkidmarks.IRDSPhysicsMaterials Material(GameObject parent, string name, bool useLegacy, float minSize, float maxSize)
    {
        var particles = new IRDSSkidmarks.IRDSNewParticles { useLegacy = useLegacy, minSizeMaxSmoke = minSize, maxSizeMaxSmoke = maxSize };
        particles.shuriken = AddChild<ParticleSystem>(parent, name);
        particles.shuriken.emissionRate = 30;
        // The braces add the particles to the list the new material already holds, rather than
        // assigning a new list.
        return new IRDSSkidmarks.IRDSPhysicsMaterials { physicsMaterials = new PhysicMaterial(), newParticlesEmitters = { particles } };
    }

    private static T AddChild<T>(GameObject parent, string name) where T : Component, new()
    {
        var child = new GameObject(name);
        // Parenting the child is what makes it reachable through the parent's
        // GetComponentsInChildren.
        child.transform.parent = parent.transform;
        return child.AddComponent<T>();
    }

    private static void Print(string name, List<Particle> particles)
    {
        // An emitter that threw nothing prints only its name and 0.
        Console.WriteLine(particles.Count == 0 ? name + " 0" : $"{name} {particles.Count} {particles[0].position} {particles[particles.Count - 1].position}");
    }
}
