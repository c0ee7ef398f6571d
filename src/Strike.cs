/*
 * Runs one air strike as a timed sequence driven by repeated Update calls. A four-engine bomber
 * built from primitives flies toward the target along the given direction and drops a bomb at a
 * fixed time. The bomb follows a ballistic arc onto the target, and on arrival an Explosion takes
 * over. Plane and bomb positions are computed in closed form from the single elapsed-time field
 * _t, so they land where intended whatever the frame rate. Update reports whether the strike still
 * needs ticking, Destroy tears everything down early, and the constructor adds an optional beacon,
 * aim laser and sounds.
 */
using UnityEngine;

namespace NukeStrike
{
    internal class Strike
    {
        /// <summary>
        /// Flight altitude in metres, ground speed, and seconds from spawn to release; together
        /// with G these fix the whole timeline.
        /// </summary>
        private const float Altitude = 110f;
        private const float Speed   = 75f;
        private const float LeadIn  = 4.5f;
        private const float G       = 9.81f;

        /// <summary>
        /// _target and _dir come from StrikeInfo; _start is the spawn point, placed so the plane
        /// passes over _releasePos exactly at t = LeadIn.
        /// </summary>
        private readonly Vector3 _target, _dir, _start;
        private readonly float _radius;
        private readonly StrikeInfo _info;
        private readonly bool _local;
        /// <summary>
        /// Seconds since the strike began; every phase is scheduled against it.
        /// </summary>
        private float _t;

        private GameObject _plane, _bomb, _beacon, _laser;
        private Transform[] _props;
        private Material _beaconMat, _strobeMat;
        private bool _released, _detonated;
        private Vector3 _releasePos;
        private Explosion _explosion;

        /// <summary>
        /// Time for a drop from Altitude with no initial vertical speed: sqrt(2 * 110 / 9.81) is
        /// about 4.74 s.
        /// </summary>
        public static float FallTime =>
            Mathf.Sqrt(2f * Altitude / G);

        /// <summary>
        /// Seconds from spawn to detonation, about 4.5 + 4.74 = 9.24 s.
        /// </summary>
        public static float TimeToImpact =>
            LeadIn + FallTime;

        public Strike(StrikeInfo info, Vector3? aimOrigin = null, bool? affectWorld = null)
        {
            _info = info;
            // An explicit affectWorld wins; otherwise the strike counts as local exactly when an
            // aim origin is passed.
            _local = affectWorld ?? aimOrigin.HasValue;
            (_target, _dir) = (info.Target, info.Dir);

            _radius = info.Radius;

            // Horizontal distance the bomb covers while falling, 75 * 4.74 is about 355 m. The
            // plane starts a further 75 * 4.5 = 337.5 m back, about 693 m from the target. These
            // figures hold when _dir is a horizontal unit vector.
            float fallDist = Speed * FallTime;
            _start = _target - _dir * (fallDist + Speed * LeadIn) + Vector3.up * Altitude;
            _releasePos = _target - _dir * fallDist + Vector3.up * Altitude;

            // Instant strikes jump to one millisecond before detonation, so the first Update
            // releases and detonates in the same tick.
            if (info.Instant)
                _t = LeadIn + FallTime - 0.001f;

            if (aimOrigin.HasValue)
                BuildLaser(aimOrigin.Value);

            // Crate-visual strikes get no beacon, plane, bomb or boom warm-up; only the laser and
            // the later Explosion remain.
            if (info.CrateVisuals)
                return;

            BuildBeacon();

            // Builds and caches the boom clip for this sound style now rather than at detonation;
            // any exception is swallowed so the plane is still built.
            try
            {
                Synth.BoomFor(info.Sound);
            }
            catch {}

            BuildPlane();
        }

        /// <summary>
        /// Advances the timeline by dt and returns true while the strike still needs updates:
        /// before detonation, while the explosion reports alive, or until the plane is removed 25 s
        /// after detonation.
        /// </summary>
        public bool Update(float dt)
        {
            _t += dt;

            float releaseTime = LeadIn;
            float detTime     = LeadIn + FallTime;

            // The aim laser is only a brief flash, removed after 0.6 s.
            if (_laser && _t > 0.6f)
            {
                Visuals.DestroyWithMaterials(_laser);
                _laser = null;
            }

            if (_beacon)
            {
                // p swings between 0 and 1 with a period of about 0.63 s, so the beacon's emission
                // pulses between 2x and 8x its red colour.
                float p = 0.5f + 0.5f * Mathf.Sin(_t * 10f);
                Visuals.SetGlow(_beaconMat, new Color(0.3f, 0f, 0f), new Color(1f, 0.05f, 0.02f) * (2f + 6f * p));
            }

            UpdatePlane(dt, releaseTime);

            // Release happens once; the bomb leaves the plane's hierarchy, and from then on its
            // position comes from the free-fall formula below.
            if (!_released && _t >= releaseTime)
            {
                _released = true;
                if (_bomb)
                {
                    _bomb.transform.SetParent(null, true);
                    Synth.Source(_bomb, Synth.Whistle, 1.0f, 15f, 600f, false, 0.6f).Play();
                }
            }

            if (_released && !_detonated && _bomb)
            {
                // Closed-form projectile motion from _releasePos: after fall seconds the bomb has
                // moved Speed * fall along _dir and dropped 0.5 * G * fall squared. At fall =
                // FallTime that is about 355 m and 110 m, putting it on _target. vv is the
                // matching velocity, and the nose is eased toward it at a rate of dt * 2.
                float fall = _t - releaseTime;
                Vector3 vv = _dir * Speed + Vector3.down * (G * fall);
                _bomb.transform.position = _releasePos
                                           + _dir * (Speed * fall)
                                           + Vector3.down * (0.5f * G * fall * fall);
                _bomb.transform.rotation = Quaternion.Slerp(
                    _bomb.transform.rotation,
                    Quaternion.LookRotation(vv.normalized, Vector3.up),
                    dt * 2f);
            }

            // Detonation fires once at LeadIn + FallTime whether or not a bomb exists, so
            // crate-visual and instant strikes still explode.
            if (!_detonated && _t >= detTime)
            {
                _detonated = true;
                if (_bomb)   { Visuals.DestroyWithMaterials(_bomb);   _bomb = null; }
                if (_beacon) { Visuals.DestroyWithMaterials(_beacon); _beacon = null; }

                // The player is pushed only if the preference allows it and the strike is either
                // non-remote or a remote one flagged to push players; hurting others also requires
                // a local strike.
                bool pushMe = NukeStrikeMod.PrefPushMe.Value && (!_info.Remote || _info.PushPlayers);
                _explosion = new Explosion(_target, _radius, _info.Seed, _info.Sound,
                                           _info.Push, _info.Kill, !_info.CrateVisuals, _local,
                                           _info.HurtOthers && _local, _info.SkipOwnHurt, pushMe);
            }

            bool expAlive = _explosion != null && _explosion.Update(dt);

            // The plane keeps flying away for 25 s after the blast before it is removed.
            if (_plane && _t > detTime + 25f)
            {
                Visuals.DestroyWithMaterials(_plane);
                _plane = null;
            }

            return !_detonated || expAlive || _plane != null;
        }

        /// <summary>
        /// Places the bomber on its straight run from _start. After release, with le above zero, it
        /// climbs 0.6 * le squared and drifts 0.35 * le squared to the right of _dir, since
        /// Cross(up, dir) points right. vel is the time derivative of that path, so the nose
        /// follows the curve. Bank grows 8 degrees per second up to 30 at le = 3.75 s; at le = 2 s
        /// the plane is 2.4 m higher, 1.4 m aside and banked 16 degrees.
        /// </summary>
        private void UpdatePlane(float dt, float releaseTime)
        {
            if (!_plane) return;

            float le = Mathf.Max(0f, _t - releaseTime);
            Vector3 pos = _start + _dir * (Speed * _t) + Vector3.up * (0.6f * le * le);

            Vector3 lateral = Vector3.Cross(Vector3.up, _dir);
            pos += lateral * (0.35f * le * le);

            Vector3 vel = _dir * Speed + Vector3.up * (1.2f * le) + lateral * (0.7f * le);
            float bank = Mathf.Clamp(le * 8f, 0f, 30f);

            _plane.transform.position = pos;
            _plane.transform.rotation = Quaternion.LookRotation(vel.normalized, Vector3.up)
                                        * Quaternion.Euler(0f, 0f, -bank);

            // 1800 degrees per second is five turns per second around each prop's local Z axis.
            if (_props != null)
                foreach (Transform prop in _props)
                    if (prop)
                        prop.Rotate(0f, 0f, 1800f * dt, Space.Self);

            if (_strobeMat)
            {
                // The strobe is lit for the first 0.1 s of every 1.2 s.
                bool on = (_t % 1.2f) < 0.1f;
                Visuals.SetGlow(_strobeMat, Color.black, on ? Color.white * 12f : Color.black);
            }
        }

        /// <summary>
        /// Tears down every visual and the explosion at once; setting _detonated stops a later
        /// Update from creating a new explosion, so Update then returns false.
        /// </summary>
        public void Destroy()
        {
            Visuals.DestroyWithMaterials(_plane);
            Visuals.DestroyWithMaterials(_bomb);
            Visuals.DestroyWithMaterials(_beacon);
            Visuals.DestroyWithMaterials(_laser);

            _plane = _bomb = _beacon = _laser = null;

            _explosion?.Destroy();
            _explosion = null;

            _detonated = true;
        }

        /// <summary>
        /// Marks the target with a red glowing beam and ground disc, a point light 1.5 m up, and a
        /// one-shot beep; Update pulses _beaconMat and detonation deletes the whole object.
        /// </summary>
        private void BuildBeacon()
        {
            _beacon = new GameObject("NukeStrike_Beacon");
            _beacon.transform.position = _target;
            _beaconMat = Visuals.Glow(new Color(1f, 0.05f, 0.02f), 4f);

            Visuals.Prim(PrimitiveType.Cylinder, "beam", _beacon.transform,
                         new Vector3(0f, 30f, 0f), new Vector3(0.25f, 30f, 0.25f), _beaconMat, null, false);
            Visuals.Prim(PrimitiveType.Cylinder, "puck", _beacon.transform,
                         new Vector3(0f, 0.05f, 0f), new Vector3(1.2f, 0.05f, 1.2f), _beaconMat, null, false);

            var lightObj = new GameObject("light");
            lightObj.transform.SetParent(_beacon.transform, false);
            lightObj.transform.localPosition = Vector3.up * 1.5f;
            var light = lightObj.AddComponent<Light>();
            light.type      = LightType.Point;
            light.color     = Color.red;
            light.range     = 12f;
            light.intensity = 3f;

            Synth.Source(_beacon, Synth.Beep, 0.8f, 3f, 200f, false, 0f).Play();
        }

        /// <summary>
        /// Draws a thin beam from the aim origin to the target: the object sits at the midpoint and
        /// its Y axis is turned onto the from-to direction. The Y size passed is half the distance,
        /// matching Unity's two-unit-tall cylinder primitive. Origins closer than 0.5 m draw
        /// nothing and leave _laser null.
        /// </summary>
        private void BuildLaser(Vector3 from)
        {
            Vector3 to = _target;
            float dist = Vector3.Distance(from, to);
            if (dist < 0.5f) return;

            _laser = new GameObject("NukeStrike_Laser");
            _laser.transform.position = (from + to) * 0.5f;
            _laser.transform.rotation = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);

            Material mat = Visuals.Glow(new Color(1f, 0.10f, 0.05f), 5f);
            Visuals.Prim(PrimitiveType.Cylinder, "laser", _laser.transform, Vector3.zero,
                         new Vector3(0.02f, dist * 0.5f, 0.02f), mat, null, false);
        }

        /// <summary>
        /// Assembles the bomber facing _dir with the bomb hung beneath it, and keeps the propeller
        /// pivots and strobe material that UpdatePlane animates.
        /// </summary>
        private void BuildPlane()
        {
            _plane = new GameObject("NukeStrike_Bomber");
            _plane.transform.position = _start;
            _plane.transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);
            Transform t = _plane.transform;

            Material hull  = Visuals.Lit(new Color(0.62f, 0.64f, 0.66f), 0.7f, 0.8f);
            Material dark  = Visuals.Lit(new Color(0.18f, 0.19f, 0.20f), 0.5f, 0.5f);
            Material canopy = Visuals.Lit(new Color(0.05f, 0.08f, 0.12f), 0.95f, 0.2f);
            Material accent = Visuals.Lit(new Color(0.70f, 0.10f, 0.08f), 0.4f, 0.2f);
            Material blade = Visuals.Lit(new Color(0.08f, 0.08f, 0.08f), 0.3f, 0.3f);
            Material navR  = Visuals.Glow(Color.red, 6f);
            Material navG  = Visuals.Glow(Color.green, 6f);
            _strobeMat = Visuals.Glow(Color.white, 0f);

            // Turns Y-aligned capsules and cylinders to lie along Z, the flight direction.
            var sideways = Quaternion.Euler(90f, 0f, 0f);

            Visuals.Prim(PrimitiveType.Capsule, "fuselage", t, Vector3.zero,
                         new Vector3(3.2f, 15f, 3.2f), hull, sideways, true);
            Visuals.Prim(PrimitiveType.Sphere, "cockpit", t, new Vector3(0f, 0.9f, 11.5f),
                         new Vector3(2.4f, 1.6f, 4.0f), canopy, null, true);
            Visuals.Prim(PrimitiveType.Cylinder, "stripe", t, new Vector3(0f, 0f, -9f),
                         new Vector3(3.3f, 0.5f, 3.3f), accent, sideways, true);

            Visuals.Prim(PrimitiveType.Cube, "wingL", t, new Vector3(-10.5f, 0.2f, 1f),
                         new Vector3(18f, 0.5f, 5f), hull, Quaternion.Euler(0f, 8f, 2f), true);
            Visuals.Prim(PrimitiveType.Cube, "wingR", t, new Vector3(10.5f, 0.2f, 1f),
                         new Vector3(18f, 0.5f, 5f), hull, Quaternion.Euler(0f, -8f, -2f), true);
            Visuals.Prim(PrimitiveType.Cube, "stabL", t, new Vector3(-3.8f, 0.6f, -13.5f),
                         new Vector3(6.5f, 0.3f, 2.6f), hull, Quaternion.Euler(0f, 10f, 0f), true);
            Visuals.Prim(PrimitiveType.Cube, "stabR", t, new Vector3(3.8f, 0.6f, -13.5f),
                         new Vector3(6.5f, 0.3f, 2.6f), hull, Quaternion.Euler(0f, -10f, 0f), true);
            Visuals.Prim(PrimitiveType.Cube, "fin", t, new Vector3(0f, 3.6f, -13.8f),
                         new Vector3(0.35f, 6f, 3.6f), hull, Quaternion.Euler(-15f, 0f, 0f), true);
            Visuals.Prim(PrimitiveType.Cube, "finStripe", t, new Vector3(0f, 5.8f, -14.4f),
                         new Vector3(0.4f, 1.2f, 2.8f), accent, Quaternion.Euler(-15f, 0f, 0f), true);

            _props = new Transform[4];
            float[] px = { -12f, -5.5f, 5.5f, 12f };
            for (int i = 0; i < 4; i++)
            {
                // Outer engines sit further back along the swept wing: z = 3.2 - 0.14 * |x| gives
                // about 2.43 at x = 5.5 and 1.52 at x = 12.
                float engineScale = 3.2f - Mathf.Abs(px[i]) * 0.140f;
                Visuals.Prim(PrimitiveType.Cylinder, "engine" + i, t,
                             new Vector3(px[i], -0.2f, engineScale),
                             new Vector3(1.4f, 2.2f, 1.4f), dark, sideways, true);
                // Each propeller hangs off its own pivot 2.4 m ahead of its engine, so UpdatePlane
                // can spin it about local Z without moving the engine.
                var pivot = new GameObject("prop" + i).transform;
                pivot.SetParent(t, false);
                pivot.localPosition = new Vector3(px[i], -0.2f, engineScale + 2.4f);
                Visuals.Prim(PrimitiveType.Cube, "blade1", pivot, Vector3.zero,
                             new Vector3(0.35f, 4.2f, 0.12f), blade, null, false);
                Visuals.Prim(PrimitiveType.Cube, "blade2", pivot, Vector3.zero,
                             new Vector3(4.2f, 0.35f, 0.12f), blade, null, false);
                Visuals.Prim(PrimitiveType.Sphere, "spinner", pivot, Vector3.zero,
                             new Vector3(0.7f, 0.7f, 0.9f), dark, null, false);
                _props[i] = pivot;
            }

            Visuals.Prim(PrimitiveType.Sphere, "navL", t, new Vector3(-19.4f, 0.4f, 0f), Vector3.one * 0.5f, navR, null, false);
            Visuals.Prim(PrimitiveType.Sphere, "navR", t, new Vector3( 19.4f, 0.4f, 0f), Vector3.one * 0.5f, navG, null, false);
            Visuals.Prim(PrimitiveType.Sphere, "strobe", t, new Vector3(0f, 1.8f, -2f), Vector3.one * 0.45f, _strobeMat, null, false);

            // The bomb rides as a child 2.1 m below the fuselage until release detaches it.
            _bomb = BuildBomb();
            _bomb.transform.SetParent(t, false);
            _bomb.transform.localPosition = new Vector3(0f, -2.1f, 0f);
            _bomb.transform.localRotation = Quaternion.identity;

            // Looped engine hum with full Doppler, audible out to 2500 m.
            Synth.Source(_plane, Synth.Engine, 1.0f, 40f, 2500f, true, 1f).Play();
        }

        /// <summary>
        /// Builds the bomb model with its long axis along local Z, so LookRotation on its velocity
        /// points the nose along its path.
        /// </summary>
        private static GameObject BuildBomb()
        {
            var b = new GameObject("NukeStrike_Bomb");
            Transform t = b.transform;

            Material olive  = Visuals.Lit(new Color(0.28f, 0.31f, 0.20f), 0.35f, 0.4f);
            Material stripe = Visuals.Lit(new Color(0.95f, 0.75f, 0.05f), 0.3f, 0.1f);
            Material dark   = Visuals.Lit(new Color(0.12f, 0.12f, 0.12f), 0.4f, 0.5f);

            var sideways = Quaternion.Euler(90f, 0f, 0f);

            Visuals.Prim(PrimitiveType.Capsule, "casing", t, Vector3.zero,
                         new Vector3(1.1f, 1.7f, 1.1f), olive, sideways, true);
            Visuals.Prim(PrimitiveType.Cylinder, "band1", t, new Vector3(0f, 0f, 0.6f),
                         new Vector3(1.13f, 0.08f, 1.13f), stripe, sideways, true);
            Visuals.Prim(PrimitiveType.Cylinder, "band2", t, new Vector3(0f, 0f, 0.3f),
                         new Vector3(1.13f, 0.08f, 1.13f), stripe, sideways, true);
            Visuals.Prim(PrimitiveType.Cylinder, "tail", t, new Vector3(0f, 0f, -1.7f),
                         new Vector3(0.55f, 0.5f, 0.55f), dark, sideways, true);

            Visuals.Prim(PrimitiveType.Cube, "finH", t, new Vector3(0f, 0f, -2f),
                         new Vector3(1.5f, 0.05f, 0.7f), dark, null, true);
            Visuals.Prim(PrimitiveType.Cube, "finV", t, new Vector3(0f, 0f, -2f),
                         new Vector3(0.05f, 1.5f, 0.7f), dark, null, true);

            return b;
        }
    }
}
