/*
 * Builds the host's scene through Program.BuildScene, calls IRDSSkidmarks' mark and particle
 * methods directly, then reads back the mesh and the particles the emitters recorded. Scene resets
 * the global Time before each test, and both the mesh and the particles are read only after the
 * calls they check. Each particle test also checks that the other kind of emitter stayed empty, so
 * that exactly one path ran.
 */
using System.Linq;
using UnityEngine;
using Xunit;

//One class, since Time is global and its tests must not run in parallel.
public class SkidmarksTests
{
    private static readonly Vector3 up = Vector3.up;

    private static (IRDSSkidmarks skidmarks, IRDSWheel wheel) Scene(bool useLegacy = true)
    {
        // Starting at 10 keeps values such as Time.time - 5 positive, and timeScale is reset in
        // case an earlier test paused the game.
        Time.time = 10;
        Time.timeScale = 1;
        return Program.BuildScene(useLegacy);
    }

    private static ParticleEmitter Emitter(IRDSSkidmarks skidmarks, string name)
    {
        return skidmarks.transform.GetComponentsInChildren<ParticleEmitter>().Single(e => e.name == name);
    }

    private static int QuadCount(Mesh mesh)
    {
        // Same check as the host's listing: a quad counts when its fifth triangle index is not 0.
        return Enumerable.Range(0, mesh.triangles.Length / 6).Count(q => mesh.triangles[q * 6 + 4] != 0);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Compared to 3 decimal places, since the positions come from float arithmetic.
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }

    [Fact]
    public void StrokeQuadsLieAcrossTheTravelAboveTheGround()
    {
        var (s, _) = Scene();
        // Width 0.4 puts the corners 0.2 to each side of the travel along z; the expected height
        // is 0.02 above the ground.
        var last = s.AddSkidMark(new Vector3(0, 0, 0), up, 0.5f, -1, 0.4f);
        last = s.AddSkidMark(new Vector3(0, 0, 1), up, 3, last, 0.4f);
        last = s.AddSkidMark(new Vector3(0, 0, 2), up, 0.25f, last, 0.4f);
        s.gameObject.SendMessage("LateUpdate");

        var mesh = s.mesh;
        // Three points give two quads, z 0 to 1 and z 1 to 2; vertices 4 to 7 are the second.
        // Intensity 3 is expected to show as alpha 1, and 0.25 as 0.25.
        Assert.Equal(2, QuadCount(mesh));
        AssertNear(new Vector3(-0.2f, 0.02f, 1), mesh.vertices[4]);
        AssertNear(new Vector3(0.2f, 0.02f, 1), mesh.vertices[5]);
        AssertNear(new Vector3(-0.2f, 0.02f, 2), mesh.vertices[6]);
        AssertNear(new Vector3(0.2f, 0.02f, 2), mesh.vertices[7]);
        Assert.Equal(1, mesh.colors[4].a);
        Assert.Equal(0.25f, mesh.colors[6].a);
    }

    [Fact]
    public void NegativeIntensityEndsTheStroke()
    {
        var (s, _) = Scene();
        var last = s.AddSkidMark(new Vector3(0, 0, 0), up, 1, -1, 0.3f);
        last = s.AddSkidMark(new Vector3(0, 0, 1), up, 1, last, 0.3f);
        last = s.AddSkidMark(new Vector3(0, 0, 2), up, -1, last, 0.3f);
        // A negative intensity is expected to return -1, so the next call starts a new stroke
        // instead of bridging z 2 to 5.
        Assert.Equal(-1, last);
        last = s.AddSkidMark(new Vector3(0, 0, 5), up, 1, last, 0.3f);
        last = s.AddSkidMark(new Vector3(0, 0, 6), up, 1, last, 0.3f);
        s.gameObject.SendMessage("LateUpdate");

        Assert.Equal(2, QuadCount(s.mesh));
        Assert.All(s.mesh.vertices.Skip(4).Take(4), v => Assert.InRange(v.z, 5, 6));
    }

    [Fact]
    public void PausedGameLeavesTheMeshAsItWas()
    {
        var (s, _) = Scene();
        var last = s.AddSkidMark(new Vector3(0, 0, 0), up, 1, -1, 0.3f);
        s.AddSkidMark(new Vector3(0, 0, 1), up, 1, last, 0.3f);
        Time.timeScale = 0;
        s.gameObject.SendMessage("LateUpdate");
        // With timeScale 0, LateUpdate is expected to leave the mesh empty; the queued section
        // shows up once time runs again.
        Assert.Empty(s.mesh.vertices);

        Time.timeScale = 1;
        s.gameObject.SendMessage("LateUpdate");
        Assert.Equal(1, QuadCount(s.mesh));
    }

    [Fact]
    public void OldestSectionsDropOutPastMaxMarks()
    {
        var (s, _) = Scene();
        s.maxMarks = 4;
        // Start is sent again so that the lowered maxMarks takes effect.
        s.gameObject.SendMessage("Start");
        var last = -1;
        for (var i = 0; i < 6; i++)
        {
            last = s.AddSkidMark(new Vector3(0, 0, i), up, 1, last, 0.3f);
        }
        s.gameObject.SendMessage("LateUpdate");

        Assert.Equal(2, QuadCount(s.mesh));
        // Of six points, only the newest sections are expected to remain: two quads, all between z
        // 3 and 5.
        Assert.All(s.mesh.vertices.Take(8), v => Assert.InRange(v.z, 3, 5));
    }

    [Fact]
    public void LegacySmokeIsCappedBySizeAndSpreadAlongTheTravel()
    {
        var (s, _) = Scene();
        var smoke = Emitter(s, "SkidSmoke");
        var start = new Vector3(0, 0, 0);
        // The second call comes one second after the first and starts from its returned position,
        // so its particles are expected to spread between z 0 and z 2.
        var lasSmoke = s.addSmoke(start, up, 1, new Vector3(0, 0, 2), 100, start, Time.time, 0.35f, true, false);
        var lastEmitTime = Time.time;
        var first = smoke.particleCount;
        Time.time += 1;
        s.addSmoke(new Vector3(0, 0, 2), up, 1, new Vector3(0, 0, 2), 100, lasSmoke, lastEmitTime, 0.35f, true, false);

        var thrown = smoke.particles.Skip(first).ToList();
        Assert.True(thrown.Count > 1);
        Assert.All(thrown, p => Assert.InRange(p.position.z, 0, 2));
        Assert.Contains(thrown, p => p.position.z > 0);
        Assert.All(smoke.particles, p => Assert.InRange(p.size, s.minSizeMaxSmoke / 30, s.maxSizeMaxSmoke / 30));
        Assert.Equal(150, s.transform.GetComponentsInChildren<ParticleAnimator>().Single().rndForce.y, 3);
        Assert.Equal(0, s.trackPhysicMaterial.newParticlesEmitters[0].shuriken.particleCount);
    }

    [Fact]
    public void ShurikenSmokeIsHalfTransparentAndGrowsWithSpeed()
    {
        var (s, _) = Scene(false);
        var system = s.trackPhysicMaterial.newParticlesEmitters[0].shuriken;
        s.addSmoke(new Vector3(0, 0, 2), up, 1, new Vector3(0, 0, 20), 100, Vector3.zero, Time.time - 1, 0.35f, false, true);

        Assert.NotEmpty(system.particles);
        // The alpha byte 50 is out of 255.
        Assert.All(system.particles, p => Assert.Equal(50, p.color.a));
        Assert.All(system.particles, p => Assert.InRange(p.size, s.minSizeMaxSmoke * 2 / 30, s.maxSizeMaxSmoke * 2 / 30));
        Assert.Equal(0, Emitter(s, "SkidSmoke").particleCount);
    }

    [Fact]
    public void LegacyGrassThrowsACutEvenWhenNoTimeHasPassed()
    {
        var (s, wheel) = Scene();
        var cuts = Emitter(s, "GrassCuts");
        // The previous throw is given the current time, yet one cut is still expected. The wheel
        // keeps its starting facing of +z, so the cut's velocity equals the emitter's local
        // velocity.
        s.addGrass(new Vector3(0, 0, 1), up, 1, Vector3.zero, wheel.transform, Vector3.zero, Time.time, false);

        var cut = Assert.Single(cuts.particles);
        AssertNear(cuts.localVelocity, cut.velocity);
        Assert.Equal(0, s.grassPhysicMaterial.newParticlesEmitters[0].shuriken.particleCount);
    }

    [Fact]
    public void ShurikenGrassAfterASecondAwayThrowsOneCutInItsStartColor()
    {
        var (s, wheel) = Scene(false);
        var system = s.grassPhysicMaterial.newParticlesEmitters[0].shuriken;
        s.addGrass(new Vector3(0, 0, 1), up, 1, Vector3.zero, wheel.transform, Vector3.zero, Time.time - 5, true);

        var cut = Assert.Single(system.particles);
        // The start colour's green channel, 0.6, becomes the byte 153 when converted to Color32.
        Assert.Equal(((Color32)system.startColor).g, cut.color.g);
        Assert.Equal(0, Emitter(s, "GrassCuts").particleCount);
    }

    [Fact]
    public void LegacyPowderVelocityTurnsWithTheWheel()
    {
        var (s, wheel) = Scene();
        var powder = Emitter(s, "SkidPowder");
        powder.localVelocity = new Vector3(0, 0.5f, 1);
        wheel.transform.forward = new Vector3(1, 0, 0);
        // Facing +x gives ahead (1, 0, 0) and right Cross(up, ahead) = (0, 0, -1), so local (0,
        // 0.5, 1) turns into world (1, 0.5, 0); the test expects a y of 0.52.
        s.addPowder(new Vector3(0, 0, 1), up, 1, Vector3.zero, wheel.transform, Vector3.zero, Time.time - 1, false);

        Assert.NotEmpty(powder.particles);
        Assert.All(powder.particles, p => AssertNear(new Vector3(1, 0.52f, 0), p.velocity));
        Assert.Equal(0, s.sandPhysicMaterial.newParticlesEmitters[0].shuriken.particleCount);
    }

    [Fact]
    public void ShurikenPowderSizeFollowsTheIntensity()
    {
        var (s, wheel) = Scene(false);
        var sand = s.sandPhysicMaterial.newParticlesEmitters[0];
        s.addPowder(new Vector3(0, 0, 1), up, 0.5f, Vector3.zero, wheel.transform, Vector3.zero, Time.time - 0.5f, true);

        Assert.NotEmpty(sand.shuriken.particles);
        // Intensity 0.5 is expected to halve both ends of the material's size range.
        Assert.All(sand.shuriken.particles, p => Assert.InRange(p.size, sand.minSizeMaxSmoke * 0.5f, sand.maxSizeMaxSmoke * 0.5f));
        Assert.Equal(0, Emitter(s, "SkidPowder").particleCount);
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(false, 30f)]
    public void MaterialParticleSizesFollowTheWheelSlip(bool useLegacy, float sizeDivisor)
    {
        var (s, wheel) = Scene(useLegacy);
        var mud = s.physicsMaterials[0].newParticlesEmitters[0];
        wheel.slipVelo = -0.2f;
        s.addParticle(new Vector3(0, 0, 0.5f), up, 1, Vector3.zero, wheel, Vector3.zero, Time.time - 1, 0, 0, !useLegacy);

        var thrown = useLegacy ? mud.emitter.particles : mud.shuriken.particles;
        Assert.NotEmpty(thrown);
        Assert.Empty(useLegacy ? mud.shuriken.particles : mud.emitter.particles);
        // A slip of -0.2 is expected to give sizes from 0.1 to 0.2, divided by 30 for particle
        // systems and left as they are for legacy emitters.
        Assert.All(thrown, p => Assert.InRange(p.size, 0.1f / sizeDivisor, 0.2f / sizeDivisor));
    }
}
