/*
 * Builds and drives a layered mushroom-cloud particle effect under one root transform, turning the
 * FxLayer list from FxSpec.Build into Unity particle systems and adding shock-ring, condensation
 * and kicked-up dust effects of its own. The constructor creates and starts every system, applies
 * the t = 0 values and emits the first ring particles. After that, Update advances the clock once
 * per frame and re-applies each layer's time curves: cap height and scale, emission rate, radius,
 * lifetimes, and every 0.2 s the colours and tints. Update also fires each layer's one-time burst,
 * the delayed condensation shell and the dust thrown up where the caller's shock radius lies.
 * Destroy releases the material copies the layers own.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace NukeStrike
{
    // Unity implementation of the smoke-cloud; the data and curves live in FxSpec.
    internal class FxCloud
    {
        /// <summary>
        /// Runtime state for one FxLayer: its particle systems, one per FxLayer.Systems, and the
        /// material copies made for it.
        /// </summary>
        private class Layer
        {
            public FxLayer Spec;
            /// <summary>
            /// Set the first time Apply reaches BurstAt, so each layer bursts at most once.
            /// </summary>
            public bool Burst;
            public readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
            /// <summary>
            /// Holds only the copies made in the constructor, never shared ParticleFx materials, so
            /// tinting and Destroy touch nothing outside this cloud.
            /// </summary>
            public readonly List<Material> Mats = new List<Material>();
        }

        // Never crash for a missing optional particle feature: log, disable it, continue.
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Runs an optional particle setting, returning true if it succeeded. Failed is static, so
        /// once a feature throws it is skipped for every later cloud without retrying, and a
        /// warning is logged only that first time.
        /// </summary>
        private static bool Opt(string what, Action a)
        {
            if (Failed.Contains(what)) return false;
            try { a(); return true; }
            catch (Exception e)
            {
                Failed.Add(what);
                MelonLogger.Warning("[NukeStrike] Particle feature '" + what + "' unavailable: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A group of plain particle systems used for the ring, shell and dust effects, which are
        /// not FxLayer layers and follow no time curves.
        /// </summary>
        private class Shock
        {
            public readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
            public void Each(Action<ParticleSystem> a)
            {
                foreach (ParticleSystem s in Systems) if (s != null) a(s);
            }
            public void Emit(int total)
            {
                // Splits the total evenly with integer division and at least one each. For
                // example, 850 across 2 systems emits 425 from each.
                int n = Math.Max(1, total / Systems.Count);
                Each(ps => ps.Emit(n));
            }
        }

        private readonly List<Layer> _layers = new List<Layer>();
        private readonly float _r;
        /// <summary>
        /// Starts true and becomes false if any cap-riding layer cannot set shape.scale; Apply then
        /// squashes those systems' transforms on Y by FxSpec.CapFlatten instead.
        /// </summary>
        private readonly bool _shapeFlattens;
        /// <summary>
        /// _t is seconds since creation; _nextColor is the time when Apply next re-evaluates
        /// colours and tints.
        /// </summary>
        private float _t, _nextColor;
        private readonly Shock _shell, _front, _frontDust, _kick;
        private readonly float _shockSpeed, _shockMax;
        private readonly System.Random _rng;
        /// <summary>
        /// Carries the fractional part of the kick-up particle count from one frame to the next.
        /// </summary>
        private float _kickAcc;
        private bool _shellDone;

        public FxCloud(Transform root, float r, float shockSpeed, float shockMax, int seed)
        {
            _r = r;
            _shockSpeed = shockSpeed;
            _shockMax = shockMax;
            _rng = new System.Random(seed);
            _shapeFlattens = true;

            foreach (FxLayer l in FxSpec.Build(r))
            {
                Layer layer = new Layer { Spec = l };
                for (int i = 0; i < l.Systems; i++)
                {
                    // Offsets the material variant, so layers using the same material kind can
                    // pick different smoke or flame variants.
                    int variant = i + l.VariantOffset;

                    Material mat;
                    if (l.Mat == FxMat.Glow) mat = ParticleFx.GlowMat;
                    else if (l.Mat == FxMat.Flame) mat = ParticleFx.Flame(variant);
                    else mat = ParticleFx.Smoke(variant);

                    // Per-layer render queue / tint needs its own material instance.
                    if (l.Tint != null || mat.renderQueue != l.Queue)
                    {
                        // A tint or a render queue other than the material's own would change a
                        // shared material, so this layer works on its own copy. A Tint function
                        // therefore always gets a copy, even when the queue already matches.
                        Material own = new Material(mat);
                        own.name = mat.name + "_" + l.Name;
                        mat = own;
                        mat.renderQueue = l.Queue;
                        layer.Mats.Add(mat);
                    }

                    ParticleSystem ps = ParticleFx.Make(l.Name + i, root, mat, l.MaxEach, l.Stretch, l.LengthScale);
                    if (!Setup(ps, l)) _shapeFlattens = false; // this runtime can't set shape.scale
                    layer.Systems.Add(ps);
                }
                _layers.Add(layer);
            }

            // Systems are started before Apply, so the first Apply already sets rates and
            // positions, and any layer with BurstAt at 0 emits its burst on playing systems.
            foreach (Layer layer in _layers)
                foreach (ParticleSystem ps in layer.Systems) ps.Play();
            Apply(0f, true); // initial values, no burst yet

            // Lifetime of a ring particle moving at constant shockSpeed until it reaches shockMax.
            // For example, shockMax 600 and shockSpeed 300 give 2 s.
            float shockLife = shockMax / shockSpeed;

            // Condensation shell: a fast sphere of smoke puffs, emitted once in Update shortly
            // after detonation.
            _shell = NewShock("condensation", root, ParticleFx.Smoke, 2, 400, false, ps => {
                var sMain = ps.main;
                sMain.startLifetime = ParticleFx.C(1.1f, 1.6f);
                sMain.startSize = ParticleFx.C(r * 0.45f, r * 0.8f);
                sMain.startSpeed = ParticleFx.C(r * 3.2f, r * 3.6f);
                sMain.startRotation = ParticleFx.C(-0.4f, 0.4f);
                var shp = ps.shape;
                shp.shapeType = ParticleSystemShapeType.Sphere;
                shp.radius = r * 0.6f;
                shp.radiusThickness = 0f;
                ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = ParticleFx.Grad(new float[] { 0f, 1f, 1f, 1f, 0f, 0.12f, 0.97f, 0.97f, 1f, 0.6f, 0.5f, 0.95f, 0.95f, 0.97f, 0.35f, 1f, 0.95f, 0.95f, 0.95f, 0f });
                var szc = ps.sizeOverLifetime;
                szc.enabled = true;
                szc.size = ParticleFx.Curve(1f, new float[] { 0f, 0.6f, 1f, 2f });
            });
            // Bright ring on the ground plane: a thin circle rotated flat that throws particles
            // outward, raised r * 0.25 above the root.
            _front = NewShock("shockfront", root, v => ParticleFx.GlowAlphaMat, 1, 700, false, ps => {
                var sMain = ps.main;
                sMain.startLifetime = ParticleFx.C(shockLife);
                sMain.startSize = ParticleFx.C(r * 0.6f, r * 0.95f);
                sMain.startSpeed = ParticleFx.C(shockSpeed); // per-particle constant speed keeps the clean ring edge
                var shp = ps.shape;
                shp.shapeType = ParticleSystemShapeType.Circle;
                shp.radius = 0.5f;
                shp.radiusThickness = 0f;
                ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                ps.transform.localPosition = Vector3.up * (r * 0.25f);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = ParticleFx.Grad(new float[] { 0f, 1f, 0.95f, 0.85f, 1f, 0.75f, 0.92f, 0.95f, 1f, 0.85f, 1f, 0.9f, 0.95f, 1f, 0f });
                var szc = ps.sizeOverLifetime;
                szc.enabled = true;
                szc.size = ParticleFx.Curve(1f, new float[] { 0f, 0.6f, 1f, 1.8f });
            });
            // Dust ring that travels with the shock front at 95–100 % of its speed, sitting
            // slightly lower than the bright ring.
            _frontDust = NewShock("shockdust", root, v => ParticleFx.Smoke(v), 2, 450, false, ps => {
                var sMain = ps.main;
                sMain.startLifetime = ParticleFx.C(shockLife);
                sMain.startSize = ParticleFx.C(r * 0.7f, r * 1.2f);
                sMain.startSpeed = ParticleFx.C(shockSpeed * 0.95f, shockSpeed);
                sMain.startRotation = ParticleFx.C(-0.3f, 0.3f);
                var shp = ps.shape;
                shp.shapeType = ParticleSystemShapeType.Circle;
                shp.radius = 0.5f;
                shp.radiusThickness = 0f;
                ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                ps.transform.localPosition = Vector3.up * (r * 0.15f);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = ParticleFx.Grad(new float[] { 0f, 0.9f, 0.8f, 0.68f, 0f, 0.04f, 0.8f, 0.72f, 0.62f, 1f, 0.85f, 0.68f, 0.62f, 0.55f, 0.85f, 1f, 0.6f, 0.56f, 0.5f, 0f });
                var szc = ps.sizeOverLifetime;
                szc.enabled = true;
                szc.size = ParticleFx.Curve(1f, new float[] { 0f, 0.5f, 1f, 1.8f });
            });
            // Only colour, size and turbulence are set here, because KickUpDust gives each
            // particle its position, velocity, size, lifetime and colour.
            _kick = NewShock("kickup", root, v => ParticleFx.Smoke(v + 1), 2, 900, false, ps => {
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = ParticleFx.Grad(new float[] { 0f, 1f, 1f, 1f, 0f, 0.06f, 1f, 1f, 1f, 0.8f, 0.6f, 1f, 1f, 1f, 0.5f, 1f, 1f, 1f, 1f, 0f });
                var szc = ps.sizeOverLifetime;
                szc.enabled = true;
                szc.size = ParticleFx.Curve(1f, new float[] { 0f, 0.5f, 1f, 1.7f });
                ParticleFx.Turbulence(ps, r * 0.06f, 0.3f);
            });

            foreach (Shock sh in new[] { _shell, _front, _frontDust, _kick })
                sh.Each(ps => ps.Play());
            // Both rings are emitted once at creation; their constant speed and shockLife then
            // carry them out to shockMax.
            _front.Emit(650);
            _frontDust.Emit(850);
        }

        private static Shock NewShock(string name, Transform root, Func<int, Material> mat, int variants, int maxEach, bool stretch, Action<ParticleSystem> setup)
        {
            Shock s = new Shock();
            for (int i = 0; i < variants; i++)
            {
                ParticleSystem ps = ParticleFx.Make(name + i, root, mat(i), maxEach, stretch, 1.5f);
                setup(ps);
                s.Systems.Add(ps);
            }
            return s;
        }

        private void KickUpDust(float dt, float shockRadius)
        {
            // Dust rises only while the caller's shock radius lies between 0.8 r and shockMax.
            if (shockRadius >= _shockMax || shockRadius < _r * 0.8f) return;
            // Emission rate is 4 particles per second per unit of radius, clamped to 80–320. For
            // example, radius 50 gives 200/s; at dt 0.016 that is 3.2, so 3 particles are emitted
            // and 0.2 is kept.
            _kickAcc += dt * Mathf.Clamp(shockRadius * 4f, 80f, 320f);
            int n = (int)_kickAcc;
            if (n <= 0) return;
            _kickAcc -= n;
            // The root's world position, reached as the parent of the first kick system.
            Vector3 center = _kick.Systems[0].transform.parent.position;
            // decel goes from near 1 close to the centre down to 0 at shockMax, so later dust
            // rises more slowly and is smaller.
            float decel = 1f - shockRadius / _shockMax;
            for (int i = 0; i < n; i++)
            {
                float a = (float)(_rng.NextDouble() * Mathf.PI * 2.0);
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Spawns in a band at 92–100 % of the shock radius, 0.3 above the root.
                Vector3 pos = center + dir * (shockRadius * (0.92f + 0.08f * (float)_rng.NextDouble())) + Vector3.up * 0.3f;
                Vector3 vel = dir * (_shockSpeed * 0.04f) + Vector3.up * (_r * (0.08f + 0.18f * (float)_rng.NextDouble()) * (0.4f + decel));
                float size = _r * (0.5f + 0.6f * (float)_rng.NextDouble()) * (0.7f + 0.7f * decel);
                float life = 5f + 5f * (float)_rng.NextDouble();
                // g is 150–199, so red is 165–214 and blue 130–179; a warm grey stays within byte
                // range.
                byte g = (byte)(150 + _rng.Next(50));
                Color32 col = new Color32((byte)(g + 15), g, (byte)(g - 20), 255);
                // Spreads the particles round-robin over the kick systems.
                _kick.Systems[i % _kick.Systems.Count].Emit(pos, vel, size, life, col);
            }
        }

        private static bool Setup(ParticleSystem ps, FxLayer s)
        {
            bool shapeScaleOk = true;
            var main = ps.main;
            main.startLifetime = ParticleFx.C(s.LifeMin, s.LifeMax);
            main.startSize = ParticleFx.C(s.SizeMin, s.SizeMax);
            main.startSpeed = ParticleFx.C(s.SpeedMin, s.SpeedMax);
            main.startRotation = ParticleFx.C(s.RotMin, s.RotMax);
            // A gravity of 0 leaves the system's own modifier unchanged.
            if (s.Gravity != 0f) main.gravityModifier = ParticleFx.C(s.Gravity);

            var shape = ps.shape;
            switch (s.Shape)
            {
                case FxShape.Sphere: shape.shapeType = ParticleSystemShapeType.Sphere; break;
                case FxShape.HemisphereUp: shape.shapeType = ParticleSystemShapeType.Hemisphere; break;
                case FxShape.ConeUp: shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = s.ConeAngle; break;
                case FxShape.Ring: shape.shapeType = ParticleSystemShapeType.Circle; break;
            }
            // Every shape except the sphere is tilted -90° about X, so cones and hemispheres open
            // upward and the circle lies in the horizontal plane.
            if (s.Shape != FxShape.Sphere) ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            if (s.Thickness < 1f) Opt("radius thickness", () => { var thick = ps.shape; thick.radiusThickness = s.Thickness; }); // 0 = from the surface, 1 = volume

            if (s.RidesCap)
            {
                // cloud rides with the cap; features this runtime lacks are skipped, and without shape scale
                // Apply flattens the transform instead.
                Opt("local simulation space", () => { var sim = ps.main; sim.simulationSpace = ParticleSystemSimulationSpace.Local; });
                Opt("hierarchy scaling", () => { var scaling = ps.main; scaling.scalingMode = ParticleSystemScalingMode.Hierarchy; });
                // The result is false only when this shape-scale setting fails or was skipped; the
                // constructor turns that into transform flattening in Apply.
                shapeScaleOk = Opt("shape scale", () => { var scaled = ps.shape; scaled.scale = new Vector3(1f, FxSpec.CapFlatten, 1f); });
            }

            if (s.OverLife != null)
            {
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = ParticleFx.Grad(s.OverLife);
            }
            if (s.SizeCurve != null)
            {
                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                sz.size = ParticleFx.Curve(1f, s.SizeCurve);
            }
            if (s.Spin > 0f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = ParticleFx.C(-s.Spin, s.Spin);
            }
            if (s.Noise > 0f) ParticleFx.Turbulence(ps, s.Noise, s.NoiseFreq);
            return shapeScaleOk;
        }

        // Re-evaluate every timeline, called every frame
        private void Apply(float t, bool colors)
        {
            // Cap-riding layers share one height and one scale. For example, at t = 0 CapScale is
            // 0.3, so without shape scale cloudScale is (0.3, 0.225, 0.3).
            float capY = FxSpec.CapY(_r, t);
            float scale = FxSpec.CapScale(t);
            Vector3 cloudScale = new Vector3(scale, _shapeFlattens ? scale : scale * FxSpec.CapFlatten, scale);
            foreach (Layer layer in _layers)
            {
                FxLayer l = layer.Spec;
                // Layers that ride the cap follow CapY; other layers use their Height curve, or 0
                // without one.
                Vector3 pos = new Vector3(0f, l.RidesCap ? capY : (l.Height != null ? l.Height(t) : 0f), 0f);
                // Without a Radius curve the shape radius is 0.01, which is also the lower limit.
                float radius = Mathf.Max(0.01f, l.Radius != null ? l.Radius(t) : 0.01f);
                // The layer's total rate is divided among its systems; a null Rate stops emission.
                float rate = l.Rate != null ? l.Rate(t) / layer.Systems.Count : 0f;
                float lifeMin = l.LifeMin, lifeMax = l.LifeMax;
                // MaxLife lowers both lifetime bounds, and lifeMin to at most 85 % of the cap. For
                // the stem at t = 0, MaxLife returns 0.5, giving lifetimes of 0.425–0.5 s instead
                // of 6–9 s.
                if (l.MaxLife != null)
                {
                    float cap = Mathf.Max(0.3f, l.MaxLife(t)); // >=0.3 so rate*life never collapses to zero
                    lifeMin = Mathf.Min(lifeMin, cap * 0.85f);
                    lifeMax = Mathf.Min(lifeMax, cap);
                }
                // Start colours are evaluated only on colour frames; at other times the last
                // colours set stay in place.
                float[] column = colors && l.StartColors != null ? l.StartColors(t) : null;
                foreach (ParticleSystem ps in layer.Systems)
                {
                    if (ps == null) continue;
                    ps.transform.localPosition = pos;
                    if (l.RidesCap) ps.transform.localScale = cloudScale;
                    var shape = ps.shape;
                    shape.radius = radius;
                    var emission = ps.emission;
                    emission.rateOverTime = ParticleFx.C(rate);
                    var main = ps.main;
                    if (l.MaxLife != null) main.startLifetime = ParticleFx.C(lifeMin, lifeMax);
                    if (column != null) main.startColor = ParticleFx.RandomColors(column);
                }
                // The tint alpha defaults to 1 when the function returns only RGB.
                if (colors && l.Tint != null)
                {
                    float[] tint = l.Tint(t);
                    Color c = new Color(tint[0], tint[1], tint[2], tint.Length > 3 ? tint[3] : 1f);
                    foreach (Material m in layer.Mats) ParticleFx.Tint(m, c);
                }
                if (!layer.Burst && l.BurstAt >= 0f && t >= l.BurstAt)
                {
                    layer.Burst = true;
                    // Integer split, at least one per system. For example, the cap's 210 over 4
                    // systems gives 52 each, 208 in total.
                    int each = Math.Max(1, l.Burst / layer.Systems.Count);
                    foreach (ParticleSystem ps in layer.Systems)
                        if (ps != null) ps.Emit(each);
                }
            }
        }

        public void Update(float dt, float shockRadius)
        {
            _t += dt;
            // Colours and tints are re-evaluated at most every 0.2 s, measured from the last
            // refresh.
            bool updateColor = _t >= _nextColor;
            if (updateColor) _nextColor = _t + 0.2f;
            Apply(_t, updateColor);
            // The condensation shell fires once, on the first update after 0.12 s, at 350 per
            // system.
            if (_t > 0.12f && !_shellDone) { _shellDone = true; _shell.Emit(700); }
            KickUpDust(dt, shockRadius);
        }

        // Which shader each layer's first particle system renders with ("NO MATERIAL" if it has none).
        public string DescribeShaders()
        {
            List<string> parts = new List<string>();
            foreach (Layer layer in _layers)
            {
                ParticleSystem ps = layer.Systems.Count > 0 ? layer.Systems[0] : null;
                // Reads the shared material actually assigned to the renderer; "NULL" marks a
                // material that has no shader.
                Material m = ps != null ? ps.GetComponent<ParticleSystemRenderer>().sharedMaterial : null;
                parts.Add(layer.Spec.Name + "=" + (m == null ? "NO MATERIAL" : m.shader == null ? "NULL" : m.shader.name));
            }
            return string.Join(", ", parts);
        }

        public void Destroy()
        {
            // Only material copies are destroyed. After _layers is cleared, Apply and
            // DescribeShaders have no layers left to work on.
            foreach (Layer layer in _layers)
                foreach (Material m in layer.Mats)
                    if (m != null) UnityEngine.Object.Destroy(m);
            _layers.Clear();
        }
    }
}
