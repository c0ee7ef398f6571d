using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace NukeStrike
{
    /// <summary>
    /// One nuclear blast. The visible part is a particle cloud, or glowing puffs (fireball, cap, stem, ground surge)
    /// with a flash and a ground ring when the particles are unavailable. A light and the boom go with it either way.
    /// A shockwave expands from the centre, hurting the player and NPCs and pushing bodies it reaches.
    /// </summary>
    internal class Explosion
    {
        private const float Lifetime = 70f;
        private readonly float _r;
        private float _t;
        private readonly GameObject _root;
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly Light _light;
        /// <summary>One cloud: particles. Null where the bundle or its shaders did not come through.</summary>
        private readonly FxCloud _fx;
        private readonly GameObject _ring;
        private readonly Material _ringMat;
        private readonly GameObject _flash;
        private readonly Material _flashMat;
        private const float SoundSpeed = 343f;
        private readonly Vector3 _pos;
        private readonly float _shockSpeed;
        private readonly float _shockMax;
        private float _shockRadius;
        private bool _playerHit;
        private bool _rumbled;
        private readonly float _playerDist;
        private readonly bool _push;
        private readonly bool _kill;
        private readonly bool _affectWorld;
        /// <summary>When set, player rigs in reach take the blast as well, stepped along with the shock radius.</summary>
        private readonly PlayerWave _playerWave;
        /// <summary>The caller was the target themselves: the blast must not also wind their own rig here
        /// (it is applied by the player wave, so damage aimed at oneself does not double up).</summary>
        private readonly bool _skipOwnHurt;
        /// <summary>Push the caller's OWN body too.</summary>
        private readonly bool _pushMe;
        /// <summary>Rigidbodies the wave has already handled, and AI brains already damaged, by instance.</summary>
        private readonly HashSet<int> _pushed = new HashSet<int>();
        private readonly HashSet<int> _damaged = new HashSet<int>();
        /// <summary>Bodies whose Fusion ownership was requested when the wave reached them, with the time of the request.
        /// They are handled once ownership arrives or the wait runs out, and at the latest when the wave is done.</summary>
        private readonly List<(Rigidbody rb, float asked)> _waiting = new List<(Rigidbody, float)>();
        /// <summary>How long a requested body waits for ownership before it is handled anyway.</summary>
        private const float OwnershipWait = 0.6f;
        private int _seenColliders;
        private int _bodies;
        private int _pushedCount;
        private int _npcsKilled;
        private int _npcsHurt;
        private int _ownershipRequests;
        /// <summary>Bodies seen but left alone because they belong to another player's rig.</summary>
        private int _otherPlayers;
        private int _playerBodiesPushed;
        /// <summary>One line in the log once the wave has passed.</summary>
        private bool _reported;

        public Explosion(Vector3 pos, float r, int seed, int sound, bool push, bool kill, bool visuals = true, bool affectWorld = true, bool hurtOthers = false, bool skipOwnHurt = false, bool pushMe = true)
        {
            _pos = pos;
            _r = r;
            _push = push;
            _kill = kill;
            _pushMe = pushMe;
            _affectWorld = affectWorld;
            _skipOwnHurt = skipOwnHurt;
            if (hurtOthers) _playerWave = new PlayerWave(pos, r, "nuke");
            // The shock's reach is nine blast radii. Its speed is 2.2 radii per second, but never
            // below 25 m/s. For r = 10 that gives a reach of 90 m at 25 m/s, so the shock arrives
            // in 3.6 s. For r = 20 it gives 180 m at 44 m/s, about 4.1 s.
            _shockMax = r * 9f;
            _shockSpeed = Mathf.Max(25f, r * 2.2f);
            // Without a head, a far placeholder distance is used. The boom then hits its 3 s delay
            // cap and its 0.45 loudness floor.
            _playerDist = Player.Head != null ? Vector3.Distance(Player.Head.position, pos) : 9999f;
            _root = new GameObject("NukeStrike_Explosion");
            _root.transform.position = pos;
            var rng = new System.Random(seed);
            // This return also skips the light and the boom. Update copes with the null light,
            // flash, ring and cloud.
            if (!visuals) return; // no visuals requested: only the shockwave runs
            if (ParticleFx.Init())
            {
                try
                {
                    // The cloud's seed comes from the blast seed, so the same seed always gives
                    // the same cloud.
                    _fx = new FxCloud(_root.transform, r, _shockSpeed, _shockMax, seed ^ 0x5F3759DF);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[NukeStrike] Particle explosion failed, using simple explosion: " + ex);
                    _fx = null;
                }
            }
            // Logging is wrapped so that a failure while describing the shaders cannot abort the
            // constructor.
            try { MelonLogger.Msg("[NukeStrike] [debug] blast shaders: " + (_fx != null ? _fx.DescribeShaders() : "simple explosion (no particles)")); } catch { }
            if (_fx == null)
            {
                // ---- fireball (lava burst): bright core lifting, spreading, going out ----
                const int fire = 16;
                for (int i = 0; i < fire; i++)
                {
                    var dir = RandomInSphere(ref rng);
                    float size = Range(0.55f, 0.85f, ref rng);
                    // Every puff draws from the one seeded generator in a fixed order, so the same
                    // seed gives the same layout.
                    Add(Kind.Fireball, dir, size, heat: Range(2.5f, 4.5f, ref rng), delay: Range(0f, 0.08f, ref rng), 0f, rng);
                }
                // ---- cap: ring of blobs at the stem top, tilting outward, rolling ----
                const int capBlobs = 10;
                for (int i = 0; i < capBlobs; i++)
                {
                    float a = i / (float)capBlobs * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(a), Range(-0.2f, 0.2f, ref rng), Mathf.Sin(a));
                    Add(Kind.Cap, dir, size: Range(0.6f, 0.8f, ref rng), heat: Range(2f, 3.5f, ref rng),
                        delay: Range(0.2f, 0.6f, ref rng), 0f, rng);
                }
                // ---- stem: column growing upward, leaning, cooling at the top ----
                const int stemParts = 12;
                for (int i = 0; i < stemParts; i++)
                {
                    var lean = new Vector3(Range(-0.25f, 0.25f, ref rng), 0f, Range(-0.25f, 0.25f, ref rng));
                    // Stem parts sit at segment centres. With 12 parts that runs from 0.042 up to
                    // 0.958.
                    float h01 = (i + 0.5f) / stemParts;
                    Add(Kind.Stem, lean, size: Range(0.3f, 0.45f, ref rng), heat: Range(1.5f, 3f, ref rng),
                        delay: 0f, h01, rng);
                }
                // ---- surge: ground shockwave plume: dark, rolling outward, going out ----
                const int surge = 18;
                for (int i = 0; i < surge; i++)
                {
                    float a = i / (float)surge * Mathf.PI * 2f + Range(-0.1f, 0.1f, ref rng);
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Add(Kind.Surge, dir, size: Range(0.35f, 0.55f, ref rng), heat: Range(0.6f, 1.2f, ref rng),
                        delay: Range(0.3f, 0.8f, ref rng), 0f, rng);
                }
                _flashMat = Visuals.Glow(Color.white, 40f);
                // The flash starts at zero scale; Update grows it.
                _flash = Visuals.Prim(PrimitiveType.Sphere, "flash", _root.transform, Vector3.zero, Vector3.zero, _flashMat);
                _ringMat = Visuals.Glow(new Color(1f, 0.95f, 0.85f), 3f);
                _ring = Visuals.Prim(PrimitiveType.Cylinder, "shockring", _root.transform, Vector3.up * 0.3f, Vector3.zero, _ringMat);
            }
            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(_root.transform, false);
            lightGo.transform.localPosition = Vector3.up * r;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = r * 12f;
            _light.color = new Color(1f, 0.85f, 0.6f);
            // The light starts dark; Update drives its intensity.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            // Sound arrives at distance / 343 seconds, capped at 3 s. At 500 m it lands after 1.46
            // s; at 2000 m it hits the cap.
            float delay = Mathf.Min(_playerDist / SoundSpeed, 3f);
            // Loudness falls with distance measured in units of 60 radii. For r = 10 and d = 300,
            // 1.15 - 0.5 gives 0.65. Anything within 9r plays at full volume.
            float loud = Mathf.Clamp(1.15f - _playerDist / (r * 60f), 0.45f, 1f);
            var clip = Synth.BoomFor(sound);
            Synth.PlayBig(clip, pos, loud, delay, 0.3f);
            Synth.Source(_root, clip, 0.6f, Mathf.Max(40f, r * 4f), 8000f, false).PlayDelayed(delay);
        }

        /// <summary>True while it is alive; false once it has expired (the caller destroys it).</summary>
        public bool Update(float dt)
        {
            // _root is never reassigned, so this is only true once Unity has destroyed it.
            if (_root == null) return false;
            _t += dt;
            float t = _t;
            float r = _r;
            // cap height, plume and ground spread grow fast at first, then settle towards their size;
            // the burst spreads faster along the ground than up.
            float cap = r * (0.4f + 5.2f * (1f - Mathf.Exp(-t / 9f)));
            float plume = r * (0.9f + 1.4f * (1f - Mathf.Exp(-t / 7f)));
            float spread = r * (0.6f + 4.5f * (1f - Mathf.Exp(-t / 3.5f)));
            // Everything fades out over the last 10 s of life. At t = 65 the fade is 0.5.
            float fade = t > 60f ? Mathf.Clamp01((Lifetime - t) / 10f) : 1f;

            // The particle cloud follows the shock radius.
            _fx?.Update(dt, Mathf.Min(t * _shockSpeed, _shockMax));

            // The simple puffs: each grows into its place in the column while its glow cools from hot to dark.
            foreach (var p in _puffs)
            {
                if (p.T == null) continue;
                float age = t - p.Delay;
                if (age < 0f) { p.T.localScale = Vector3.zero; continue; }

                Vector3 pos;
                float size;
                switch (p.Kind)
                {
                    case Kind.Fireball:
                        float expand = 1f - Mathf.Exp(-age / 0.25f);
                        Vector3 fOut = p.Offset * (r * 0.55f * expand);
                        // plume / r runs from 0.9 towards 2.3. That widens the fireball sideways
                        // by up to 1.7 times, while its height stays the same.
                        fOut.x *= 1f + (plume / r - 0.9f) * 0.5f;
                        fOut.z *= 1f + (plume / r - 0.9f) * 0.5f;
                        // The Max keeps the fireball at least at its own lift height while the cap
                        // is still low.
                        pos = new Vector3(0f, Mathf.Max(cap, r * 0.6f * expand), 0f) + fOut;
                        size = r * p.Size * (0.3f + 0.9f * expand);
                        break;
                    case Kind.Cap:
                        float growth = 1f - Mathf.Exp(-age / 1.5f);
                        float roll = t * 0.15f;
                        Vector3 rolled = Quaternion.Euler(0f, roll * Mathf.Rad2Deg, 0f) * p.Offset;
                        pos = new Vector3(rolled.x * plume * growth, cap + rolled.y * r * 0.6f - r * 0.15f * growth,
                            rolled.z * plume * growth);
                        size = r * p.Size * (0.4f + 0.8f * growth);
                        break;
                    case Kind.Stem:
                        float target = p.Height01 * (cap - r * 0.5f);
                        // A stem part shows only once the cap has risen past it, so the column
                        // builds from the bottom up. The part at Height01 0.5 first appears when
                        // the cap passes 1.3r. It reaches full size at 1.8r.
                        float lag = Mathf.Clamp01((cap - r * 0.8f) / (r * 0.5f) - p.Height01 * 2f);
                        float taper = 1f - 0.35f * p.Height01;
                        pos = new Vector3(p.Offset.x * r, target, p.Offset.z * r);
                        size = r * p.Size * taper * lag * (1f + 0.3f * Mathf.Min(t / 15f, 1f));
                        break;
                    default: // Kind.Surge: ground burst spreading outward
                        float spreadP = Mathf.Clamp01(age / 0.5f);
                        pos = p.Offset * spread + Vector3.up * (r * 0.15f);
                        // The surge keeps its size until t = 12 and is gone by t = 42.
                        size = r * p.Size * spreadP * (0.7f + 0.6f * Mathf.Min(t / 8f, 1f)) * Mathf.Clamp01(1.4f - t / 30f);
                        break;
                }

                p.T.localPosition = pos;
                float sc = Mathf.Max(0f, size * fade);
                // Puffs are flattened slightly in height.
                p.T.localScale = new Vector3(sc, sc * 0.85f, sc);
                p.T.Rotate(0f, p.Spin * dt, 0f, Space.Self);

                // Heat is a time constant in seconds. h is 1 when a puff appears, and it falls to
                // about 0.37 after Heat seconds.
                float h = Mathf.Exp(-age / p.Heat);
                var dark = p.Kind == Kind.Surge ? new Color(0.32f, 0.27f, 0.22f) : new Color(0.22f, 0.19f, 0.17f);
                var albedo = Color.Lerp(dark, new Color(0.6f, 0.3f, 0.1f), h);
                var emit = HeatColor(h) * (h * h * 14f);
                Visuals.SetGlow(p.M, albedo, emit);
            }

            // broad flash, its own fast decay
            if (_flash != null)
            {
                float flt = Mathf.Clamp01(1f - t / 0.35f);
                // The flash reaches full size in 0.06 s and is gone at 0.35 s. The extra factor
                // zeroes its scale after that.
                float fs = r * 1.3f * Mathf.Clamp01(t / 0.06f) * (flt > 0 ? 1f : 0f);
                _flash.transform.localPosition = Vector3.up * (r * 0.5f);
                _flash.transform.localScale = Vector3.one * fs;
                Visuals.SetGlow(_flashMat, Color.white, Color.white * (40f * flt));
            }

            // thin hot ring racing along the ground with the shock, thinning as it nears its end
            if (_ring != null)
            {
                float ring = Mathf.Min(t * _shockSpeed, _shockMax);
                // g runs from 1 at the centre to 0 at full reach. The ring is hidden once it gets
                // there.
                float g = 1f - ring / _shockMax;
                _ring.transform.localScale = new Vector3(ring * 2f, 0.15f * g, ring * 2f);
                if (g <= 0.001f) _ring.SetActive(false);
            }

            if (_light != null)
            {
                // The light ramps up over 0.05 s, then decays with a 1.8 s time constant. A dim
                // glow with a 12 s constant remains after that.
                float flash = t < 0.05f ? t / 0.05f : Mathf.Exp(-(t - 0.05f) / 1.8f);
                _light.intensity = 60f * flash + 3f * Mathf.Exp(-t / 12f);
                _light.color = Color.Lerp(new Color(1f, 0.45f, 0.15f), new Color(1f, 0.95f, 0.85f), flash);
                // The light rides at the height of the cap.
                _light.transform.localPosition = Vector3.up * (_fx != null ? FxSpec.CapY(r, t) : cap);
            }
            Shockwave(dt);

            if (t >= Lifetime) { Destroy(); return false; }
            return true;
        }

        /// <summary>Dark red, through orange and yellow, to white as the heat rises.</summary>
        private static Color HeatColor(float h)
        {
            if (h > 0.8f) return Color.Lerp(new Color(1f, 0.85f, 0.4f), Color.white, (h - 0.8f) / 0.2f);
            if (h > 0.45f) return Color.Lerp(new Color(1f, 0.45f, 0.08f), new Color(1f, 0.85f, 0.4f), (h - 0.45f) / 0.35f);
            return Color.Lerp(new Color(0.4f, 0.05f, 0f), new Color(1f, 0.45f, 0.08f), h / 0.45f);
        }

        /// <summary>
        /// Grows the shock one tick. It hits the local player once, rumbles once, steps the player
        /// wave, and handles world bodies inside the new radius.
        /// </summary>
        private void Shockwave(float dt)
        {
            // Once the shock has reached full size, this returns at once. The waiting list and the
            // report are finished in the tick that gets there.
            if (_shockRadius >= _shockMax) return;
            _shockRadius = Mathf.Min(_shockRadius + _shockSpeed * dt, _shockMax);
            // NPCs caught by the wave: dead within this radius, hurt out to 3.5 blast radii.
            float killR = _r * 1.6f;
            float hurtR = _r * 3.5f;
            if (!_playerHit && Player.Head != null)
            {
                float d = Vector3.Distance(Player.Head.position, _pos);
                if (d <= _shockRadius)
                {
                    _playerHit = true;
                    HitPlayer(d, killR, hurtR);
                    // The shock reaches their ears as a blast sound, quieter far away.
                    float near = Mathf.Clamp01(1.15f - d / _shockMax);
                    if (near > 0.05f) Synth.PlayBig(Synth.Blast, _pos, 0.35f + 0.65f * near, 0f, 0.5f);
                }
            }
            // This uses the distance measured when the blast was built, with 1 m of slack. It
            // fires only once.
            if (!_rumbled && _playerDist <= _shockRadius + 1f)
            {
                _rumbled = true;
                float near = Mathf.Clamp01(1.2f - _playerDist / _shockMax);
                Haptics.Pulse(Player.LeftController, 1.2f, near);
                Haptics.Pulse(Player.RightController, 1.2f, near);
            }

            // Player rigs in reach: the same wave, stepped with the same radius.
            if (_playerWave != null) { try { _playerWave.Step(_shockRadius); } catch { } }

            // The player hit and the rumble above still run when pushing and killing are both off.
            if (!_push && !_kill && !_pushMe) return;
            // First finish bodies whose ownership was requested earlier: once it has arrived, or the wait has run out.
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                var (rb, asked) = _waiting[i];
                if (rb == null) { _waiting.RemoveAt(i); continue; }
                // A waiting body is handled once ownership has arrived, or 0.6 s after the
                // request, whichever comes first.
                if (Net.ShouldAffect(rb) || _t - asked > OwnershipWait)
                {
                    _waiting.RemoveAt(i);
                    Affect(rb, killR, hurtR, _push);
                }
            }
            // The query covers all layers and skips triggers. It re-collects everything inside the
            // radius each tick, so the checks below must skip bodies already seen.
            var hits = Physics.OverlapSphere(_pos, _shockRadius, ~0, QueryTriggerInteraction.Ignore);
            // This keeps the largest count from a single tick, not a running total.
            if (hits.Length > _seenColliders) _seenColliders = hits.Length;
            foreach (var col in hits)
            {
                if (col == null) continue;
                Rigidbody rb = col.attachedRigidbody;
                // The mod's own bombs are never affected.
                if (rb == null || rb.name.StartsWith("NukeStrikeBomb") || rb.name.StartsWith("NukeStrikeFallingBomb")) continue;
                // Each rigidbody is handled at most once per blast.
                if (!_pushed.Add(rb.GetInstanceID())) continue;
                _bodies++;
                // A player rig: another player's body is left alone; the caller's own body is shoved if asked.
                RigManager rig = null;
                // If the lookup throws, the body is treated as an ordinary world body.
                try { rig = rb.GetComponentInParent<RigManager>(); }
                catch
                {
                }
                if (rig != null)
                {
                    // Other players' bodies are only counted here.
                    if (rig != BoneLib.Player.RigManager)
                        _otherPlayers++;
                    else if (_pushMe)
                    {
                        // The caller's own body is always shoved when pushMe is set, even with
                        // object pushing off.
                        Affect(rb, killR, hurtR, true);
                        _playerBodiesPushed++;
                    }
                }
                // Anything else (an NPC, a prop): in a lobby, a body that needs Fusion ownership first is asked for
                // and handled later; the rest is handled now.
                else if ((_push || _kill) && _affectWorld)
                {
                    // The body is added to the waiting list only when a Fusion ownership request
                    // was actually made.
                    if (Net.InLobby && Net.TakeOwnershipIfNeeded(rb))
                    {
                        _waiting.Add((rb, _t));
                        _ownershipRequests++;
                    }
                    else
                    {
                        Affect(rb, killR, hurtR, _push);
                    }
                }
            }
            // The wave is done after this tick: handle whatever is still waiting for ownership and report.
            if (_shockRadius >= _shockMax && !_reported)
            {
                // Bodies still waiting for ownership are handled anyway.
                foreach (var (rb, _) in _waiting)
                    if (rb != null) Affect(rb, killR, hurtR, _push);
                _waiting.Clear();
                _reported = true;
                MelonLogger.Msg($"[NukeStrike] shockwave done (push objects {(_push ? "on" : "off")}, push me {(_pushMe ? "on" : "off")}, kill NPCs {(_kill ? "on" : "off")}, {(_affectWorld ? "props/NPCs: mine" : "props/NPCs: caller's")}, radius {_shockMax:0} m): {_seenColliders} colliders, {_bodies} rigidbodies, {_pushedCount} pushed ({_playerBodiesPushed} of them my body), {_npcsKilled} NPCs killed, {_npcsHurt} NPCs hurt, {_ownershipRequests} needed Fusion ownership, {_otherPlayers} other players' bodies skipped");
            }
        }

        /// <summary>The blast's effect on one body the wave reached: hurt (or kill) it if it carries a brain and it stands
        /// inside the hurt radius, and shove it if asked. Everything else is skipped before it is called.</summary>
        private void Affect(Rigidbody rb, float killR, float hurtR, bool push)
        {
            // Distance is taken from the body's centre of mass, not from the collider that was
            // hit.
            Vector3 off = rb.worldCenterOfMass - _pos;
            float d = off.magnitude;

            if (_kill)
            {
                AIBrain brain = FindBrain(rb);
                // A brain is judged once, by the first of its bodies the wave reaches. Its later
                // bodies add no further damage.
                if (brain != null && _damaged.Add(brain.GetInstanceID()) && d < hurtR)
                {
                    bool killedDirect = false;
                    if (d < killR)
                    {
                        try { if (!brain.isDead && brain.puppetMaster != null) { brain.puppetMaster.Kill(); killedDirect = true; } }
                        catch { }
                    }
                    // Damage falls linearly from 10000 at the kill radius to 0 at the hurt radius.
                    // For r = 10 (16 m and 35 m), d = 25.5 gives 5000.
                    try { brain.DealDamage(d < killR ? 10000f : 10000f * (1f - (d - killR) / (hurtR - killR))); }
                    catch { }
                    // Anything inside the kill radius counts as killed, even when
                    // puppetMaster.Kill threw.
                    if (killedDirect || d < killR) _npcsKilled++; else _npcsHurt++;
                }
            }

            // Kinematic bodies are still damaged above, but never shoved.
            if (!push || rb == null || rb.isKinematic) return;

            // At half the reach, near is 0.25, giving a shove of 11.25 m/s.
            float near = Mathf.Clamp01(1f - d / _shockMax);
            near *= near; // decline harder than linear
            // The push direction is tilted upward. A body sitting almost on the centre is thrown
            // straight up.
            Vector3 dir = (off.sqrMagnitude > 0.01f ? off.normalized : Vector3.up) + Vector3.up * 0.35f;
            // VelocityChange ignores mass, so light and heavy bodies get the same kick.
            rb.AddForce(dir.normalized * (45f * near), ForceMode.VelocityChange);
            rb.AddTorque(UnityEngine.Random.insideUnitSphere * (6f * near), ForceMode.VelocityChange);
            _pushedCount++;
        }

        /// <summary>The AI brain behind a body the wave touched: in a parent of the rigidbody, or under the entity of
        /// its MarrowBody.</summary>
        private static AIBrain FindBrain(Rigidbody rb)
        {
            try
            {
                AIBrain brain = rb.GetComponentInParent<AIBrain>();
                if (brain != null) return brain;
                MarrowBody body = rb.GetComponent<MarrowBody>();
                MarrowEntity entity = body != null ? body.Entity : null;
                return entity != null ? entity.GetComponentInChildren<AIBrain>() : null;
            }
            catch
            {
                // If the search throws, the body is treated as having no brain.
                return null;
            }
        }

        /// <summary>
        /// Damages the local player if the hurt preference is on and the player stands within the
        /// hurt radius.
        /// </summary>
        private void HitPlayer(float d, float killR, float hurtR)
        {
            if (!NukeStrikeMod.PrefHurtPlayer.Value || d > hurtR) return;
            // The caller was the target and is already hurt by the player wave; do not apply the damage twice.
            if (_skipOwnHurt) return;
            try
            {
                RigManager rm = BoneLib.Player.RigManager;
                if (rm == null || rm.health == null) return;
                var ph = rm.health.TryCast<Player_Health>();
                if (ph == null) return;
                // Inside the kill radius the player takes 1000. Past it, damage falls from full
                // max health at the kill radius down to 0.5 at the hurt radius.
                float dmg = d < killR ? 1000f : Mathf.Lerp(ph.max_Health, 0.5f, (d - killR) / (hurtR - killR));
                ph.TAKEDAMAGE(dmg);
            }
            catch
            {
            }
        }

        public void Destroy()
        {
            // Materials made at runtime are not freed with the GameObject, so each one is
            // destroyed here.
            _fx?.Destroy();
            foreach (var p in _puffs)
                if (p.M != null) UnityEngine.Object.Destroy(p.M);
            _puffs.Clear();
            if (_flashMat != null) UnityEngine.Object.Destroy(_flashMat);
            if (_ringMat != null) UnityEngine.Object.Destroy(_ringMat);
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private void Add(Kind k, Vector3 off, float size, float heat, float delay, float h01, System.Random rng)
        {
            // Each puff gets its own material so that it can cool on its own schedule.
            var mat = Visuals.Glow(Color.white, 10f);
            var go = Visuals.Prim(PrimitiveType.Sphere, k.ToString(), _root.transform, Vector3.zero, Vector3.zero, mat,
                UnityEngine.Quaternion.Euler(Range(0f, 360f, ref rng), Range(0f, 360f, ref rng), Range(0f, 360f, ref rng)));
            _puffs.Add(new Puff
            {
                T = go.transform,
                M = mat ?? go.GetComponent<MeshRenderer>().material,
                Kind = k,
                Offset = off,
                Size = size,
                Heat = heat,
                Delay = delay,
                Height01 = h01,
                Spin = Range(-20f, 20f, ref rng),
            });
        }

        private enum Kind { Fireball, Stem, Surge, Cap }

        /// <summary>
        /// A point inside the unit sphere (rejection sampled), kept away from the very centre.
        /// </summary>
        private static Vector3 RandomInSphere(ref System.Random rng)
        {
            Vector3 v;
            do { v = new Vector3(Range(-1f, 1f, ref rng), Range(-1f, 1f, ref rng), Range(-1f, 1f, ref rng)); }
            while (v.sqrMagnitude > 1f || v.sqrMagnitude < 0.05f);
            return v;
        }

        private static float Range(float a, float b, ref System.Random rng) => a + (float)rng.NextDouble() * (b - a);

        private class Puff
        {
            public Transform T;
            public Material M;
            public Kind Kind;
            public Vector3 Offset;
            public float Size, Heat, Delay, Height01, Spin;
        }
    }
}
