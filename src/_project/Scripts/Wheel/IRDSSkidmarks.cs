/*
 * Builds one dynamic mesh of tire skidmarks, and emits tire smoke, grass, powder and per-material
 * particles at wheel contact points. Callers add one section per contact through AddSkidMark and
 * pass back the index it last returned, so that consecutive sections join into a strip. Sections
 * live in a fixed ring of maxMarks slots, and LateUpdate rebuilds the whole mesh only in frames
 * where a mark was added. The particle methods share one scheme: they count how many particles are
 * due between the caller's last emit time and now, cap that count, and spread the particles along
 * the segment from the previous emit position to the current one. Each returns the current
 * position, which the caller keeps as the next previous position. Start must run first, since it
 * allocates the buffers and finds the legacy emitters by child name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IRDSSkidmarks : MonoBehaviour
{
    /// <summary>
    /// One particle setup for a surface, either a legacy emitter or a Shuriken system, chosen by
    /// the isShuriken argument of addParticle, plus flags and ranges that shape each emitted
    /// particle.
    /// </summary>
    [Serializable]
    public class IRDSNewParticles
    {
        public ParticleEmitter emitter;
        public ParticleSystem shuriken;
        public ParticleSystem shurikenTire;
        /// <summary>
        /// When wheelSpeed is also set, addParticle uses the energy divisors 25 and 30 instead of
        /// 15 and 10.
        /// </summary>
        public bool wheelSpin = false;
        /// <summary>
        /// When set, addParticle derives energy and size from the wheel's slip speed instead of
        /// using the fixed ranges below.
        /// </summary>
        public bool wheelSpeed = false;
        public Vector3 lastPos = Vector3.zero;
        public bool useLegacy = true;

        /// <summary>
        /// On the Shuriken path these four are the default size and energy ranges; when wheelSpeed
        /// is set, on both paths they become caps for the slip-driven values.
        /// </summary>
        public float minSizeMaxSmoke = 15;
        public float maxSizeMaxSmoke = 25;
        public float minEnergyMaxSmoke = 1;
        public float maxEnergyMaxSmoke = 4;
    }

    /// <summary>
    /// Groups the particle setups used on one kind of ground; in this class only
    /// newParticlesEmitters is read, by index 0 for the track, grass and sand groups and by the
    /// given indexes in addParticle.
    /// </summary>
    [Serializable]
    public class IRDSPhysicsMaterials
    {
        public PhysicMaterial physicsMaterials;
        public List<IRDSNewParticles> newParticlesEmitters = new List<IRDSNewParticles>();
        public float rollingResistCoef = 0.006f;
        public float noMaterialFriction = 1;
        public float bumpFactor = 0;
        public float sinkFactor = 0;

        public bool useGrassParticles = false;

        public bool useSandParticles = false;
        public bool useTrackParticles = false;
    }

    private class MarkSection //Used to hold section information for drawing skidmarks.
    {
        /// <summary>
        /// Becomes the vertex alpha of this section's edge, so 0 draws an invisible end and 1 draws
        /// a full mark.
        /// </summary>
        public float intensity;
        /// <summary>
        /// Index, as returned by AddSkidMark, of the section this one continues, or -1 when it
        /// starts a new stroke; it counts all marks ever added, not ring slots.
        /// </summary>
        public int lastIndex;
        /// <summary>
        /// Contact point lifted by groundOffset along the normal.
        /// </summary>
        public Vector3 pos = Vector3.zero;
        public Vector3 normal = Vector3.zero;
        public Vector4 tangent = Vector4.zero;
        /// <summary>
        /// Left and right edge points, half the mark width on either side of pos; they become the
        /// quad corners.
        /// </summary>
        public Vector3 posl = Vector3.zero;
        public Vector3 posr = Vector3.zero;
    }

    /// <summary>
    /// Read in Start to size the ring and the mesh buffers (4 vertices and 6 indices per mark) and
    /// used as the modulus for slots, so it must stay above zero and must not change after Start.
    /// </summary>
    public int maxMarks = 1024; //The maximum number of skidmarks.
    public float groundOffset = 0.02f; //How high above the ground should skidmarks be placed?
    public float minDistance = 0.1f; //The minimum distance a wheel must travel before leaving another skidmark

    private int indexShift;
    /// <summary>
    /// Counts every section ever added and is never wrapped; the slot is numMarks % maxMarks, so
    /// with 1024 slots the mark with index 1029 lands in slot 5 and replaces index 5.
    /// </summary>
    private int numMarks; //The number of skidmarks currently in the mesh
    private MarkSection[] skidmarks; //The array of skidmark sections
    /// <summary>
    /// Set by AddSkidMark and cleared by LateUpdate, so the mesh is rebuilt at most once per frame
    /// and only after a change.
    /// </summary>
    private bool updated; //Has the mesh been updated by the script?
    /// <summary>
    /// Legacy emitters found in Start by child name; skidSmoke is also read on the Shuriken path of
    /// addSmoke.
    /// </summary>
    private ParticleEmitter skidSmoke;
    private ParticleAnimator skidSmokeAnimator;
    private ParticleEmitter skidPowder;
    private ParticleAnimator skidPowderAnimator;
    private ParticleEmitter grassCuts;
    /// <summary>
    /// Mesh of the MeshFilter on this object; the arrays below are its reusable buffers, cleared
    /// and assigned in full on every rebuild.
    /// </summary>
    public Mesh mesh;
    public Vector3[] vertices;
    public Vector3[] normals;
    public Vector4[] tangents;
    public Color[] colors;
    public Vector2[] uvs;
    public int[] triangles;
    [SerializeField]
    public List<IRDSPhysicsMaterials> physicsMaterials;

    /// <summary>
    /// Caps on the smoke energy and size derived from slip speed, used by both paths of addSmoke.
    /// </summary>
    public float minSizeMaxSmoke = 15;
    public float maxSizeMaxSmoke = 25;
    public float minEnergyMaxSmoke = 1;
    public float maxEnergyMaxSmoke = 4;
    /// <summary>
    /// The Shuriken path of addSmoke, addGrass and addPowder reads element 0 of the track, grass
    /// and sand lists respectively, so each list needs at least one entry with shuriken set.
    /// </summary>
    public IRDSPhysicsMaterials trackPhysicMaterial;
    public IRDSPhysicsMaterials grassPhysicMaterial;
    public IRDSPhysicsMaterials sandPhysicMaterial;
    public IRDSPhysicsMaterials grassSandPhysicMaterial;
    public IRDSPhysicsMaterials defaulNoPhysicMaterial;

    /// <summary>
    /// Allocates the ring and the mesh buffers and looks up the legacy emitters, so it must run
    /// before any mark or particle call.
    /// </summary>
    private void Start()
    {
        //Initialize the mesh
        vertices = new Vector3[maxMarks * 4];
        normals = new Vector3[maxMarks * 4];
        tangents = new Vector4[maxMarks * 4];
        colors = new Color[maxMarks * 4];
        uvs = new Vector2[maxMarks * 4];
        triangles = new int[maxMarks * 6];
        // The mesh is taken from a MeshFilter on this same object, which must therefore exist.
        mesh = ((MeshFilter)GetComponent(typeof(MeshFilter))).mesh;

        //Initialize the skidmarks array
        skidmarks = new MarkSection[maxMarks];
        for (int i = 0; i < maxMarks; i++)
        {
            skidmarks[i] = new MarkSection();
        }

        if (((MeshFilter)GetComponent(typeof(MeshFilter))).mesh == null)
        {
            ((MeshFilter)GetComponent(typeof(MeshFilter))).mesh = new Mesh();
        }
        skidSmokeAnimator = new ParticleAnimator();
        // When several children match a name, the last one returned wins.
        var animators = transform.GetComponentsInChildren<ParticleAnimator>();
        foreach (var a in animators)
        {
            // Matching is by substring of the object name, so renaming these children breaks the
            // lookup and leaves the emitter fields null.
            if (a.name.Contains("SkidSmoke"))
            {
                skidSmokeAnimator = a;
            }
        }

        var emitters = transform.GetComponentsInChildren<ParticleEmitter>();
        foreach (var e in emitters)
        {
            if (e.name.Contains("SkidSmoke"))
            {
                skidSmoke = e;
            }
            if (e.name.Contains("GrassCuts"))
            {
                grassCuts = e;
            }
            if (e.name.Contains("SkidPowder"))
            {
                skidPowder = e;
            }
        }
    }

    /// <summary>
    /// Stores one strip section and returns its running index, or returns -1 when intensity is
    /// negative, in which case nothing is stored. Callers pass the previous return value as
    /// lastIndex to extend the current stroke, or pass -1 to start one; feeding back a -1 return
    /// therefore starts a fresh stroke on the next call.
    /// </summary>
    public int AddSkidMark(Vector3 pos, Vector3 normal, float intensity, int lastIndex, float markWidth)
    {
        //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes

        if (intensity > 1)
        {
            intensity = 1.0f;
        }
        if (intensity < 0)
        {
            return -1;
        }

        // The ring slot is reused once maxMarks further sections exist; LateUpdate skips links
        // that point into slots already reused.
        var curSection = skidmarks[numMarks % maxMarks];
        curSection.pos = pos + normal * groundOffset;
        curSection.normal = normal;
        curSection.intensity = intensity;
        curSection.lastIndex = lastIndex;

        if (lastIndex != -1)
        {
            var lastSection = skidmarks[lastIndex % maxMarks];
            // The edge direction is perpendicular to both the travel direction and the surface
            // normal. For example, travel along +z on flat ground (normal +y) gives
            // Cross((0,0,1),(0,1,0)) = (-1,0,0), so posl lies half a width toward -x. If the two
            // positions coincide, the cross is zero and both edges collapse onto pos.
            var dir = curSection.pos - lastSection.pos;
            var cross = Vector3.Cross(dir, normal).normalized;
            curSection.posl = curSection.pos + cross * markWidth * 0.5f;
            curSection.posr = curSection.pos - cross * markWidth * 0.5f;
            // w = 1 gives the bitangent sign of the Unity tangent.
            curSection.tangent = new Vector4(cross.x, cross.y, cross.z, 1);


            // A stroke's first section had no predecessor to take a direction from, so it is given
            // the new section's tangent and edge points here; those edges are placed around the
            // current position.
            if (lastSection.lastIndex == -1)
            {
                lastSection.tangent = curSection.tangent;
                lastSection.posl = curSection.pos + cross * markWidth * 0.5f;
                lastSection.posr = curSection.pos - cross * markWidth * 0.5f;
            }
        }

        numMarks++;
        updated = true;
        // The returned value is the pre-increment count, which is the index just written.
        return (numMarks - 1);
    }

    /// <summary>
    /// Emits tire smoke between the previous smoke position lasSmoke and pos, through the legacy
    /// skidSmoke emitter or the first Shuriken system of trackPhysicMaterial. Only pos is returned;
    /// changes made here to lasSmoke and lastEmitTime stay local, so the caller must keep its own
    /// emit time.
    /// </summary>
    public Vector3 addSmoke(Vector3 pos, Vector3 normal, float intensity, Vector3 wheelVelo, float slipVelo, Vector3 lasSmoke, float lastEmitTime, float radius, bool wheelspin, bool isShuriken)
    {
        if (!isShuriken)
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1)
            {
                intensity = 1;
            }

            // When the wheel has barely moved since the last smoke point, emission restarts from
            // here: the segment collapses to a point and lastEmitTime becomes now, which the check
            // below turns into a fixed minimum burst.
            if (Vector3.Distance(lasSmoke, pos) < 0.1f)
            {
                lasSmoke = pos;
                lastEmitTime = Time.time;
            }

            // Rate per second, picked at random within the emitter's range, scaled by intensity
            // and doubled.
            var emittnum = UnityEngine.Random.Range(skidSmoke.minEmission, skidSmoke.maxEmission) * intensity * 2;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            // The number of particles due is the count of whole rate steps crossed between the two
            // times; for example, rate 20, last emit at 1.00 s and now 1.05 s give Ceil(21) -
            // Ceil(20) = 1.
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);

            // Caps a long gap at one maxEmission's worth; the reset burst set next comes after
            // this cap and so is not capped.
            emitted = emitted > skidSmoke.maxEmission ? (int)Mathf.Ceil(skidSmoke.maxEmission) : emitted; //throttle
            if (lastEmitTime == Time.time)
            {
                emitted = (int)Mathf.Ceil(skidSmoke.minEmission);
            }

            for (var i = 0; i < emitted; i++)
            {
                // Spreads the particles evenly along the segment, from 0 for the first particle
                // toward 1.
                var offset = emitted == 0 ? i : (float)i / emitted;
                // Slip speed drives spin, upward force, lifetime and size. For example, slip 20
                // without wheelspin and with the default caps gives energy min(1.33, 1) = 1 to
                // min(2, 4) = 2 and size 10 to 20, emitted at 10/30 to 20/30.
                var angularvel = Mathf.Abs(slipVelo);
                skidSmoke.angularVelocity = angularvel;
                skidSmoke.rndAngularVelocity = angularvel;
                if (wheelspin)
                {
                    // Wheelspin pushes smoke up fifteen times harder than sliding does (1.5
                    // against 0.1 per unit of slip) and uses larger divisors, so it gives less
                    // energy per unit of slip.
                    skidSmokeAnimator.rndForce = Vector3.up * angularvel * 1.5f;
                    skidSmoke.minEnergy = Mathf.Min(angularvel / 25f, minEnergyMaxSmoke); //angularVel activate force up
                    skidSmoke.maxEnergy = Mathf.Min(Mathf.Max(skidSmoke.minEnergy, angularvel / 30), maxEnergyMaxSmoke);
                }
                else
                {
                    skidSmokeAnimator.rndForce = Vector3.up * angularvel * 0.1f;
                    skidSmoke.minEnergy = Mathf.Min(angularvel / 15, minEnergyMaxSmoke); //min angularVel
                    skidSmoke.maxEnergy = Mathf.Min(angularvel / 10, maxEnergyMaxSmoke);
                }

                skidSmoke.minSize = Mathf.Min(angularvel / 2, minSizeMaxSmoke);
                skidSmoke.maxSize = Mathf.Min(Mathf.Max(angularvel, skidSmoke.minSize), maxSizeMaxSmoke);

                // The values set above are settings of the shared emitter and persist after this
                // call; each particle picks its own size and energy at random from them.
                skidSmoke.Emit(Vector3.Lerp(lasSmoke, pos, offset), wheelVelo * 0.2f, UnityEngine.Random.Range(skidSmoke.minSize / 30f, skidSmoke.maxSize / 30f), UnityEngine.Random.Range(skidSmoke.minEnergy, skidSmoke.maxEnergy), Color.white);
            }
        }
        else
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1) intensity = 1;

            if (Vector3.Distance(lasSmoke, pos) < 0.1f)
            {
                lasSmoke = pos;
                lastEmitTime = Time.time;
            }

            // The rate comes straight from the Shuriken system's emission rate and is not scaled
            // by intensity.
            var emittnum = trackPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);

            // Here the reset burst is set before the cap, so the Shuriken rate caps it; it still
            // reads the legacy skidSmoke emitter, which must therefore exist.
            if (lastEmitTime == Time.time)
            {
                emitted = (int)Mathf.Ceil(skidSmoke.minEmission);
            }

            emitted = emitted > trackPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate ? (int)Mathf.Ceil(trackPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                var angularvel = Mathf.Abs(slipVelo);
                float minE = 0;
                float maxE = 0;
                float minSize = 0;
                float maxSize = 0;
                if (wheelspin)
                {
                    minE = Mathf.Min(angularvel / 25f, minEnergyMaxSmoke);
                    maxE = Mathf.Min(angularvel / 30, maxEnergyMaxSmoke);
                }
                else
                {
                    minE = Mathf.Min(angularvel / 15, minEnergyMaxSmoke); //min angularVel
                    maxE = Mathf.Min(angularvel / 10, maxEnergyMaxSmoke);
                }
                // Speed scales size up from a factor of 1 at 10 units/s or less; for example, 30
                // units/s triples both size limits.
                var velMagnitude = Mathf.Clamp(wheelVelo.magnitude / 10, 1f, float.MaxValue);
                minSize = Mathf.Min(angularvel / 2, minSizeMaxSmoke) * velMagnitude;
                maxSize = Mathf.Min(angularvel, maxSizeMaxSmoke) * velMagnitude;
                var color = (Color32)Color.white;
                // Alpha 50 of 255 makes track smoke semi-transparent.
                color.a = 50;

                var offset = emitted == 0 ? 0f : (float)i / emitted;
                trackPhysicMaterial.newParticlesEmitters[0].shuriken.Emit(Vector3.Lerp(lasSmoke, pos, offset), wheelVelo * 0.2f, UnityEngine.Random.Range(minSize / 30, maxSize / 30), UnityEngine.Random.Range(minE, maxE), color);
            }
        }

        return pos;
    }

    /// <summary>
    /// Emits grass cuttings along the segment from lasSmoke to pos, through grassPhysicMaterial's
    /// first Shuriken system or the legacy grassCuts emitter; like addSmoke, it returns pos and
    /// keeps its time updates local.
    /// </summary>
    public Vector3 addGrass(Vector3 pos, Vector3 normal, float intensity, Vector3 wheelVelo, Transform wheel, Vector3 lasSmoke, float lastEmitTime, bool isShuriken)
    {
        if (isShuriken)
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1)
            {
                intensity = 1;
            }

            if (Vector3.Distance(lasSmoke, pos) < 0.1f)
            {
                lastEmitTime = Time.time;
                lasSmoke = pos;
            }

            // After more than a second without emitting, the count restarts from now instead of
            // releasing a burst for the whole gap.
            if (Time.time - lastEmitTime > 1)
            {
                lastEmitTime = Time.time;
            }
            var emittnum = grassPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate * intensity;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);
            // At least one particle is due per call, unless the cap below comes out as zero.
            if (emitted == 0)
            {
                emitted = 1;
            }

            emitted = emitted > grassPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate ? (int)Mathf.Ceil(grassPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                // Size and energy come straight from the entry's ranges; on this path intensity
                // only scales the rate.
                float minE = grassPhysicMaterial.newParticlesEmitters[0].minEnergyMaxSmoke;
                float maxE = grassPhysicMaterial.newParticlesEmitters[0].maxEnergyMaxSmoke;
                float minS = grassPhysicMaterial.newParticlesEmitters[0].minSizeMaxSmoke;
                float maxS = grassPhysicMaterial.newParticlesEmitters[0].maxSizeMaxSmoke;

                var offset = (float)i / emitted;
                if (float.IsNaN(offset))
                {
                    offset = 0;
                }
                grassPhysicMaterial.newParticlesEmitters[0].shuriken.Emit(Vector3.Lerp(lasSmoke, pos, offset), wheelVelo * 0.2f, UnityEngine.Random.Range(minS, maxS), UnityEngine.Random.Range(minE, maxE), grassPhysicMaterial.newParticlesEmitters[0].shuriken.startColor);
            }
        }
        else
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1)
            {
                intensity = 1;
            }

            if (Vector3.Distance(lasSmoke, pos) < 0.1f)
            {
                lasSmoke = pos;
                lastEmitTime = Time.time;
            }

            // Intensity scales the random rate; the count is then raised to at least one and
            // capped at maxEmission.
            var emittnum = UnityEngine.Random.Range(grassCuts.minEmission, grassCuts.maxEmission) * intensity;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);
            if (emitted == 0)
            {
                emitted = 1;
            }

            emitted = emitted > grassCuts.maxEmission ? (int)Mathf.Ceil(grassCuts.maxEmission) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                var offset = emitted == 0 ? i : (float)i / emitted;
                // The emitter's localVelocity is passed unrotated as the start velocity, and
                // rotation and spin are picked in ranges symmetric around zero.
                grassCuts.Emit(Vector3.Lerp(lasSmoke, pos, offset), grassCuts.localVelocity, UnityEngine.Random.Range(grassCuts.minSize, grassCuts.maxSize), UnityEngine.Random.Range(grassCuts.minEnergy, grassCuts.maxEnergy), Color.white, UnityEngine.Random.Range(-grassCuts.rndAngularVelocity, grassCuts.rndAngularVelocity), UnityEngine.Random.Range(-grassCuts.angularVelocity, grassCuts.angularVelocity));
            }
        }

        return pos;
    }

    /// <summary>
    /// Emits sand or powder along the segment from lasSmoke to pos, through sandPhysicMaterial's
    /// first Shuriken system or the legacy skidPowder emitter, and returns pos.
    /// </summary>
    public Vector3 addPowder(Vector3 pos, Vector3 normal, float intensity, Vector3 wheelVelo, Transform wheel, Vector3 lasSmoke, float lastEmitTime, bool isShuriken)
    {
        if (isShuriken)
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1)
            {
                intensity = 1;
            }

            // Unlike in the other methods, a collapsed segment here does not reset the emit time;
            // only a gap of more than one second does.
            if (Vector3.Distance(lasSmoke, pos) < 0.1f) lasSmoke = pos;
            if (Time.time - lastEmitTime > 1) lastEmitTime = Time.time;

            // The rate is not scaled by intensity on this path; intensity scales particle size
            // instead.
            var emittnum = sandPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);
            if (emitted == 0) emitted = 1;

            emitted = emitted > sandPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate ? (int)Mathf.Ceil(sandPhysicMaterial.newParticlesEmitters[0].shuriken.emissionRate) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                var energy = UnityEngine.Random.Range(sandPhysicMaterial.newParticlesEmitters[0].minEnergyMaxSmoke, sandPhysicMaterial.newParticlesEmitters[0].maxEnergyMaxSmoke);
                var size = UnityEngine.Random.Range(sandPhysicMaterial.newParticlesEmitters[0].minSizeMaxSmoke, sandPhysicMaterial.newParticlesEmitters[0].maxSizeMaxSmoke) * intensity;
                var offset = (float)i / emitted;
                if (float.IsNaN(offset)) offset = 0;
                sandPhysicMaterial.newParticlesEmitters[0].shuriken.Emit(Vector3.Lerp(lasSmoke, pos, offset), wheelVelo * 0.2f, size, energy, sandPhysicMaterial.newParticlesEmitters[0].shuriken.startColor);
                lastEmitTime = Time.time;
            }
        }
        else
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1) intensity = 1;

            // The emitter's local velocity is turned into world space by the wheel's rotation;
            // each particle then adds a small part of the wheel's horizontal velocity and a lift
            // of 0.02.
            Vector3 emitterVelo = wheel.transform.TransformDirection(skidPowder.localVelocity) + skidPowder.worldVelocity;

            if (Vector3.Distance(lasSmoke, pos) < 0.1f)
            {
                lasSmoke = pos;
                lastEmitTime = Time.time;
            }

            var emittnum = UnityEngine.Random.Range(skidPowder.minEmission, skidPowder.maxEmission) * intensity * 2;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);
            if (emitted == 0) emitted = 1;

            emitted = emitted > skidPowder.maxEmission ? (int)Mathf.Ceil(skidPowder.maxEmission) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                var offset = emitted == 0 ? i : (float)i / emitted;
                skidPowder.Emit(Vector3.Lerp(lasSmoke, pos, offset), emitterVelo + new Vector3(wheelVelo.x * 0.001f, 0.02f, wheelVelo.z * 0.001f), UnityEngine.Random.Range(skidPowder.minSize, skidPowder.maxSize) * intensity, UnityEngine.Random.Range(skidPowder.minEnergy, skidPowder.maxEnergy), Color.white, UnityEngine.Random.Range(-skidPowder.rndAngularVelocity, skidPowder.rndAngularVelocity), UnityEngine.Random.Range(-skidPowder.angularVelocity, skidPowder.angularVelocity));
            }
        }

        return pos;
    }

    /// <summary>
    /// Emits the setup at newParticlesEmitters[particleIndex] of physicsMaterials[materialIndex]
    /// along the segment from lasSmoke to pos; both indexes must be in range. Returns pos.
    /// </summary>
    public Vector3 addParticle(Vector3 pos, Vector3 normal, float intensity, Vector3 wheelVelo, IRDSWheel wheel, Vector3 lasSmoke, float lastEmitTime, int materialIndex, int particleIndex, bool isShuriken)
    {
        if (!isShuriken)
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1) intensity = 1;

            Vector3 emitterVelo = wheel.transform.TransformDirection(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.localVelocity) + physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.worldVelocity;

            // Here the segment restarts when the wheel has moved more than one unit since the last
            // point, so particles are not strung across a long jump; the other methods instead
            // reset on a move of less than 0.1.
            if (Vector3.Distance(lasSmoke, pos) > 1)
            {
                lasSmoke = pos;
                lastEmitTime = Time.time;
            }

            var emittnum = UnityEngine.Random.Range(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minEmission, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEmission) * intensity * 2;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            // There is no minimum count and no reset burst on this path: if no whole rate step has
            // passed, nothing is emitted.
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);

            emitted = emitted > physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEmission ? (int)Mathf.Ceil(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEmission) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {

                var offset = emitted == 0 ? i : (float)i / emitted;
                // With wheelSpeed set, the shared emitter's spin, energy and size are rewritten
                // from the wheel's slip speed before each particle; otherwise the emitter's own
                // settings are used.
                if (physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].wheelSpeed)
                {
                    var angularvel = Mathf.Abs(wheel.slipVelo);
                    physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.angularVelocity = angularvel;
                    physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.rndAngularVelocity = angularvel;
                    if (physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].wheelSpin)
                    {
                        physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minEnergy = Mathf.Min(angularvel / 25f, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minEnergyMaxSmoke);
                        physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEnergy = Mathf.Min(angularvel / 30, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxEnergyMaxSmoke);
                    }
                    else
                    {
                        physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minEnergy = Mathf.Min(angularvel / 15, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minEnergyMaxSmoke);
                        physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEnergy = Mathf.Min(angularvel / 10, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxEnergyMaxSmoke);
                    }

                    physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minSize = Mathf.Min(angularvel / 2, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minSizeMaxSmoke);
                    physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxSize = Mathf.Min(angularvel, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxSizeMaxSmoke);
                }
                // Read after the optional rewrite, so each particle's spin range follows the
                // current slip.
                var rndAngularVelocity = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.rndAngularVelocity;
                var angularVelocity = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.angularVelocity;

                physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.Emit(Vector3.Lerp(lasSmoke, pos, offset), emitterVelo + new Vector3(wheelVelo.x * 0.001f, 0.02f, wheelVelo.z * 0.001f), UnityEngine.Random.Range(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minSize, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxSize) * intensity, UnityEngine.Random.Range(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.minEnergy, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].emitter.maxEnergy), Color.white, UnityEngine.Random.Range(-rndAngularVelocity, rndAngularVelocity), UnityEngine.Random.Range(-angularVelocity, angularVelocity));
            }
        }
        else
        {
            //Intensity 0-1, used for fading in/out and for measuring the length of the skidmark strokes
            if (intensity > 1) intensity = 1;

            if (Vector3.Distance(lasSmoke, pos) > 1)
            {
                lastEmitTime = Time.time;
                lasSmoke = pos;
            }

            var emittnum = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].shuriken.emissionRate;
            var dueAtLastEmit = lastEmitTime * emittnum;
            var dueNow = Time.time * emittnum;
            var emitted = (int)Mathf.Ceil(dueNow) - (int)Mathf.Ceil(dueAtLastEmit);

            emitted = emitted > physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].shuriken.emissionRate ? (int)Mathf.Ceil(physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].shuriken.emissionRate) : emitted; //throttle

            for (var i = 0; i < emitted; i++)
            {
                // The defaults are the entry's fixed ranges; with wheelSpeed set, slip and speed
                // replace them. For example, slip 10 and speed 20 with the default caps give size
                // min(5, 15) * 2 = 10 to min(10, 25) * 2 = 20, emitted at a third to two thirds.
                float minE = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minEnergyMaxSmoke;
                float maxE = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxEnergyMaxSmoke;
                float minS = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minSizeMaxSmoke;
                float maxS = physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxSizeMaxSmoke;
                if (physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].wheelSpeed)
                {
                    var angularvel = Mathf.Abs(wheel.slipVelo);
                    if (physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].wheelSpin)
                    {
                        minE = Mathf.Min(angularvel / 25f, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minEnergyMaxSmoke);
                        maxE = Mathf.Min(angularvel / 30, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxEnergyMaxSmoke);
                    }
                    else
                    {
                        minE = Mathf.Min(angularvel / 15, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minEnergyMaxSmoke);
                        maxE = Mathf.Min(angularvel / 10, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxEnergyMaxSmoke);
                    }
                    var velMagnitude = Mathf.Clamp(wheelVelo.magnitude / 10, 1f, float.MaxValue);
                    minS = Mathf.Min(angularvel / 2, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].minSizeMaxSmoke) * velMagnitude;
                    maxS = Mathf.Min(angularvel, physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].maxSizeMaxSmoke) * velMagnitude;
                }
                var offset = (float)i / emitted;

                if (float.IsNaN(offset))
                {
                    offset = 0;
                }
                physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].shuriken.Emit(Vector3.Lerp(lasSmoke, pos, offset), wheelVelo * 0.2f, UnityEngine.Random.Range(minS / 30, maxS / 30), UnityEngine.Random.Range(minE, maxE), physicsMaterials[materialIndex].newParticlesEmitters[particleIndex].shuriken.startColor);
            }
        }
        return pos;
    }

    /// <summary>
    /// Rebuilds the skidmark mesh from the ring once per frame after new marks, one quad per
    /// section that links to a predecessor still stored; nothing happens while the game is paused.
    /// </summary>
    private void LateUpdate()
    {
        if (Time.timeScale == 0) return;
        //Regenerate the mesh.
        if (!updated) return;
        updated = false;
        mesh.Clear();

        var totalmarks = 0;
        for (var i = 0; i < numMarks && i < maxMarks; i++)
        {
            if (skidmarks[i].lastIndex != -1 && skidmarks[i].lastIndex > numMarks - maxMarks) totalmarks++;
        }
        // The buffers are cleared so that entries past the last quad hold zero indices and form
        // only zero-area triangles.
        Array.Clear(vertices, 0, vertices.Length);
        Array.Clear(normals, 0, normals.Length);
        Array.Clear(tangents, 0, tangents.Length);
        Array.Clear(colors, 0, colors.Length);
        Array.Clear(uvs, 0, uvs.Length);
        Array.Clear(triangles, 0, triangles.Length);

        totalmarks = 0;
        // Walks ring slots in order rather than by age, so quads are packed in slot order.
        for (var i = 0; i < numMarks && i < maxMarks; i++)
        {
            // A link counts only when the predecessor index exceeds numMarks - maxMarks, meaning
            // its slot has not been reused; for example, with 1030 marks and 1024 slots it must be
            // above 6.
            if (skidmarks[i].lastIndex != -1 && skidmarks[i].lastIndex > numMarks - maxMarks)
            {
                var curSection = skidmarks[i];
                var lastSection = skidmarks[curSection.lastIndex % maxMarks];

                // Quad corners are the previous section's left and right edges, then this
                // section's.
                vertices[(totalmarks * 4)] = lastSection.posl;
                vertices[(totalmarks * 4) + 1] = lastSection.posr;
                vertices[(totalmarks * 4) + 2] = curSection.posl;
                vertices[(totalmarks * 4) + 3] = curSection.posr;
                normals[(totalmarks * 4)] = lastSection.normal;
                normals[(totalmarks * 4) + 1] = lastSection.normal;
                normals[(totalmarks * 4) + 2] = curSection.normal;
                normals[(totalmarks * 4) + 3] = curSection.normal;
                tangents[(totalmarks * 4)] = lastSection.tangent;
                tangents[(totalmarks * 4) + 1] = lastSection.tangent;
                tangents[(totalmarks * 4) + 2] = curSection.tangent;
                tangents[(totalmarks * 4) + 3] = curSection.tangent;
                // Black with alpha taken from intensity, so marks fade in and out along the stroke
                // by vertex alpha.
                colors[(totalmarks * 4)] = new Color(0, 0, 0, lastSection.intensity);
                colors[(totalmarks * 4) + 1] = new Color(0, 0, 0, lastSection.intensity);
                colors[(totalmarks * 4) + 2] = new Color(0, 0, 0, curSection.intensity);
                colors[(totalmarks * 4) + 3] = new Color(0, 0, 0, curSection.intensity);
                // U runs across the mark and V along it, 0 at the previous section and 1 at this
                // one.
                uvs[(totalmarks * 4)] = new Vector2(0, 0);
                uvs[(totalmarks * 4) + 1] = new Vector2(1, 0);
                uvs[(totalmarks * 4) + 2] = new Vector2(0, 1);
                uvs[(totalmarks * 4) + 3] = new Vector2(1, 1);

                var m = totalmarks * 4;
                // Two triangles, (m, m+2, m+1) and (m+2, m+3, m+1); the index order sets which
                // face is the front.
                triangles[(totalmarks * 6) + 0] = (m) + 0;
                triangles[(totalmarks * 6) + 2] = (m) + 1;
                triangles[(totalmarks * 6) + 1] = (m) + 2;
                triangles[(totalmarks * 6) + 3] = (m) + 2;
                triangles[(totalmarks * 6) + 5] = (m) + 1;
                triangles[(totalmarks * 6) + 4] = (m) + 3;
                totalmarks++;
            }
        }

        //Assign the local vertices array into the vertices array of the Mesh.
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.tangents = tangents;
        mesh.triangles = triangles;
        mesh.colors = colors;
        mesh.uv = uvs;
    }
}
