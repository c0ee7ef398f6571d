using System;

// Synthesizes all audio procedurally (no bundle).
namespace NukeStrike
{
    public static class SynthCore
    {
        public const int Rate = 44100;

        private sealed class Rng
        {
            private Random _r;
            public Rng(int seed) { _r = new Random(seed); }
            public float N() { return (float)(_r.NextDouble() * 2.0 - 1.0); }
            public float U() { return (float)_r.NextDouble(); }
        }
        /// <summary>
        /// One-pole low-pass whose only state is the struct itself. Each filter variable must serve
        /// a single signal path, and any copy carries its own independent state.
        /// </summary>
        private struct Lp
        {
            private float _s;
            public float Run(float x, float hz)
            {
                // One-pole smoothing coefficient. At 90 Hz, 2π·90/44100 ≈ 0.0128 gives a ≈ 0.0127,
                // so each sample moves about 1.3% of the way toward the input.
                float a = 1.0f - (float)Math.Exp(-2.0 * Math.PI * hz / Rate);
                _s += a * (x - _s);
                return _s;
            }
        }
        /// <summary>
        /// High-pass made as the input minus its own low-pass, so it removes exactly what the
        /// paired one-pole would pass.
        /// </summary>
        private struct Hp
        {
            private Lp _lp;
            public float Run(float x, float hz) { return x - _lp.Run(x, hz); }
        }
        private static float Exp(float x) { return (float)Math.Exp(x); }
        /// <summary>
        /// Shapes, normalizes and fades the buffer in place and returns the same array. Dividing by
        /// tanh(drive) keeps a full-scale input at full scale.
        /// </summary>
        private static float[] Finish(float[] d, float drive, bool loop = false)
        {
            float den = (float)Math.Tanh(drive);
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Tanh(d[i] * drive) / den;
            // The floor keeps an all-silent buffer from dividing by zero.
            float peak = 0.0001f;
            foreach (float s in d) peak = Math.Max(peak, Math.Abs(s));
            float g = 0.95f / peak;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
            // 50 ms is 2205 samples. A shorter buffer fades over its whole length.
            int fade = loop ? 0 : Math.Min(d.Length, (int)(0.05f * Rate));   // a loop's end runs into its start
            // Linear fade toward the end, so the last sample is multiplied by zero.
            for (int i = 0; i < fade; i++)
                d[d.Length - 1 - i] *= (float)i / fade;
            return d;
        }

        // Shock-wave passes of the default boom
        private static readonly float[] ShockAt = { 0f, 0.20f };
        /// <summary>
        /// Must have the same length as ShockAt, because the loop indexes both with the same k.
        /// </summary>
        private static readonly float[] ShockGain = { 1.0f, 0.9f };
        private const float NWaveDur = 0.20f;


        public static float[] NukeBoom(float seconds = 12f)
        {
            // The 12 s default is 529200 samples. The length truncates toward zero.
            int n = (int)(seconds * Rate);
            var d = new float[n];
            var waves = new float[n];
            // The fixed seed makes the sound repeatable. Every sample draws from rng in a fixed
            // order, so adding or reordering a draw changes every later sample.
            var rng = new Rng(77);
            var tbp = default(Lp); var tbp2 = default(Lp); var tbp3 = default(Lp);
            var subLp = default(Lp); var subLp2 = default(Lp); var thLp = default(Lp); var rg = default(Lp);
            var lpW = default(Lp); var lpS = default(Lp); var lpS2 = default(Lp); var lpOut = default(Lp);
            var hpT = default(Hp); var hpW = default(Hp); var hpN = default(Hp);
            var hpOut = default(Hp); var hpOut2 = default(Hp); var hpS = default(Hp); var dcS = default(Hp);
            float winds = 0f;
            float gustB = 0f, crackleEnv = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = rng.N();
                // Leaky integrator. The per-sample decay of 0.9985 keeps the random walk bounded,
                // and the 28 Hz high-pass below removes its slow drift.
                winds = (winds + w * 0.020f) * 0.9985f;           // sustained blast wind
                float near = hpN.Run(winds, 28f) * 4.0f;

                // N-wave head + damped shock-wave passes (vibration/roar)
                float wave = t < NWaveDur ? (1f - 2f * t / NWaveDur) * 2.2f : 0f;
                for (int k = 0; k < ShockAt.Length; k++)
                {
                    float dt = t - ShockAt[k];
                    if (dt < 0f) continue;
                    float g = ShockGain[k];
                    float fd = 42f + 60f * Exp(-dt / 0.06f);     // fall 102 -> 42, low
                    wave += g * (float)Math.Sin(2 * Math.PI * fd * dt) * Exp(-dt / 0.15f) * 1.4f;
                    wave += g * w * Exp(-dt / 0.025f) * 1.5f;   // wavefront noise
                }
                waves[i] = dcS.Run(hpS.Run(lpS2.Run(lpS.Run(wave, 2500f), 2500f), 32f), 32f);   // ROAR only — no mid-freq sizzle
                // rumble / thunder, asymmetric with a LONG lingering tail
                float agc = t < 0.6f ? (t / 0.6f) * (t / 0.6f) : 1f;   // quadratic head-ease, no early sink
                // The noise band opens at 1300 Hz and closes toward 200 Hz with a 1 s time
                // constant.
                float rOpen = 200f + 1100f * Exp(-t / 1.0f);
                float rb = hpT.Run(tbp3.Run(tbp2.Run(tbp.Run(w, rOpen), rOpen), rOpen), 40f) * 1.4f;
                gustB = rg.Run(rng.N(), 6f);
                float rEnv = agc * (0.85f * Exp(-t / 2.4f) + 0.25f * Exp(-t / 6.0f));
                rb *= rEnv * (1f + 2.5f * gustB) * 7.0f;   // bigger, asymmetric gust (deeper undulation)

                // cracks / bumps layered on top
                if (rng.U() < 0.0008f * Exp(-t / 3.5f))
                    crackleEnv = 0.5f + rng.U();
                // At t = 0 a crackle starts with probability 0.0008 per sample, about 35 per
                // second, thinning with a 3.5 s constant. The factor 0.9965 per sample halves its
                // level in about 198 samples (4.5 ms).
                crackleEnv *= 0.9965f;
                float crackle = hpW.Run(lpW.Run(w, 1600f), 250f) * crackleEnv;

                // sub-pulse thunder — the heavy bass boom
                float sub = subLp2.Run(subLp.Run(near, 90f), 90f) * 1.8f * agc
                                       * (0.7f * Exp(-t / 3.5f) + 0.3f * Exp(-t / 8f));
                float thunder = thLp.Run(near + w * 0.08f, 320f) * 1.6f * agc
                                      * Exp(-t / 5.5f) * (0.6f + 0.8f * Math.Abs(gustB) * 3f);

                // Two cascaded 32 Hz high-passes remove DC and sub-audio drift before the 4 kHz
                // low-pass.
                d[i] = lpOut.Run(hpOut2.Run(hpOut.Run(rb + crackle * 0.35f + sub + thunder, 32f), 32f), 4000f);
            }
            // Saturate and Normalize work in place on the arrays Echoes returns.
            float[] ev = Saturate(Echoes(d), 1.4f);   // earth/ground echoes on the ground boom
            float[] fx = Normalize(Echoes(waves));    // shock wave gets its own echo bed
            // Both beds peak at 1 here, so the sum can reach 1.9. Finish rescales it to 0.95.
            for (int i = 0; i < n; i++) ev[i] = ev[i] * 0.9f + fx[i];
            return Finish(ev, 1.0f);
        }

        // ---------------------------------------------------------------
        // Distant earth "thunder" echoes — layered at diminishing levels and increasingly
        // low-passed, so the boom sounds like it travels away through the terrain.
        private static float[] Echoes(float[] dry)
        {
            int n = dry.Length;
            // Output starts as a copy of the dry signal. Every tap reads only dry, so echoes don't
            // stack on earlier echoes.
            var o = (float[])dry.Clone();

            float[] d = { 0.55f, 0.9f, 1.5f, 2.3f, 3.4f };
            float[] g = { 0.45f, 0.35f, 0.28f, 0.20f, 0.14f };
            for (int k = 0; k < d.Length; k++)
            {
                // The first tap starts at sample 24255 (0.55 s). A tap past the end of the buffer
                // adds nothing.
                int s = (int)(d[k] * Rate);
                // Each tap gets its own filter state. The cutoff drops 120 Hz per tap, from 900 Hz
                // to 420 Hz.
                var l = default(Lp);
                for (int i = s; i < n; i++)
                    o[i] += l.Run(dry[i - s], 900f - k * 120f) * g[k];
            }
            return o;
        }
        /// <summary>
        /// Modifies d in place and returns it normalized to a peak of 1.
        /// </summary>
        private static float[] Saturate(float[] d, float drive)
        {
            float den = (float)Math.Tanh(drive);
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Tanh(d[i] * drive) / den;
            return Normalize(d);
        }
        /// <summary>
        /// Scales in place so the largest magnitude is 1. The 0.0001 floor keeps silence from
        /// dividing by zero.
        /// </summary>
        private static float[] Normalize(float[] d)
        {
            float peak = 0.0001f;
            foreach (float s in d) peak = Math.Max(peak, Math.Abs(s));
            for (int i = 0; i < d.Length; i++) d[i] /= peak;
            return d;
        }

        // ---------------------------------------------------------------
        // Blast-wind roar/rumble (explosion wind rush). ~5s.
        // ---------------------------------------------------------------
        public static float[] BlastWind(float seconds = 5f)
        {
            int n = (int)(seconds * Rate);
            var d = new float[n];
            var rng = new Rng(91);
            var rn = default(Lp); var lp = default(Lp); var lp2 = default(Lp); var bpf = default(Lp);
            var lpT = default(Lp); var lpT2 = default(Lp); var lpC = default(Lp);
            var hp = default(Hp); var hpc = default(Hp);
            double p1 = 0, p2 = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = rng.N();
                // Ramps the thump in over 3 ms (132 samples).
                float attack = t < 0.003f ? t / 0.003f : 1f;
                // dual detonation-wave rumble thumps (fall 110→35)
                float f1 = 35f + 75f * Exp(-t / 0.06f);
                // The second thump falls from 48 Hz toward 28 Hz with a 0.2 s constant.
                float f2 = 28f + 20f * Exp(-t / 0.2f);
                // Phases accumulate in double so the falling pitch stays continuous.
                p1 += 2 * Math.PI * f1 / Rate; p2 += 2 * Math.PI * f2 / Rate;
                float thump = ((float)Math.Sin(p1) * 2.6f * Exp(-t / 0.3f)
                               + (float)Math.Sin(p2) * 1.6f * Exp(-t / 0.7f)
                               + lpT2.Run(lpT.Run(w, 600f), 600f) * 3f * Exp(-t / 0.15f)) * attack;
                // deep BOOM passing through/near the body — swept low band + gust, fades slowly
                float gust = rn.Run(rng.N(), 3f) * 4f;
                // The boom band sweeps from 900 Hz down toward 250 Hz.
                float gs = 250f + 650f * Exp(-t / 1.0f);
                float boom = hp.Run(bpf.Run(lp2.Run(lp.Run(w, gs), gs), gs), 50f)
                             * (t < 0.06f ? t / 0.06f : 1f) * Exp(-t / 1.6f) * (1.2f + gust) * 2.6f;
                // light far distant crack layered on (brief)
                float crack = hpc.Run(lpC.Run(w, 2200f), 500f) * (rng.U() < 0.02f ? 1f : 0.1f) * Exp(-t / 0.9f) * 0.35f;
                d[i] = thump + boom + crack;
            }
            return Finish(d, 1.8f);
        }

        // ---------------------------------------------------------------
        // Rocket combustion hum: decaying harmonics + low-passed noise
        // hiss, gated at 9 Hz.  Seamless 2s loop.
        // ---------------------------------------------------------------
        public static float[] Engine()
        {
            // 88200 samples, exactly two seconds at Rate.
            int n = Rate * 2;
            var d = new float[n];
            var rng = new Rng(5);
            var hiss = default(Lp);
            // 124 cycles in 2 s, and harmonic k gives 124·k, so the tone meets its start at the
            // wrap.
            double baseW = 2.0 * Math.PI * 62.0; // whole cycles over the loop
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                float tone = 0f;
                for (int k = 1; k <= 8; k++)   // harmonics, decaying
                    tone += (float)(Math.Sin(baseW * k * t) / k);
                // The 9 Hz gate completes 18 cycles in 2 s, so it also lines up at the loop point.
                float gate = (float)(0.75 + 0.25 * Math.Sin(2 * Math.PI * 9 * t));
                d[i] = (tone * 0.5f + hiss.Run(rng.N(), 900f) * 0.6f) * gate;
            }
            // loop: true skips the end fade, which would otherwise put a dip at the wrap.
            return Finish(d, 1.0f, loop: true);
        }

        // ---------------------------------------------------------------
        // Rocket SINE whistle: a swept tone (warbling sine with a quiet
        // octave and a little noise) that falls in pitch as the rocket
        // arcs.  Soft envelope (no click at either end).
        // ---------------------------------------------------------------
        public static float[] Whistle(float seconds = 5.2f)
        {
            int n = (int)(seconds * Rate);
            var d = new float[n];
            var rng = new Rng(9);
            var bp = default(Lp);
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate, p = t / seconds;
                // Falls linearly from 1500 Hz at the start to 550 Hz at the end, with a ±12 Hz
                // warble at 30 rad/s.
                double hz = 1500.0 - 950.0 * p + 12.0 * Math.Sin(t * 30.0);
                // Phase is accumulated rather than computed from t, so the changing pitch stays
                // continuous.
                ph += 2 * Math.PI * hz / Rate;
                // Level climbs quadratically from 0.15 to 1 over the whole length, after a 0.3 s
                // fade-in. Finish supplies the fade-out.
                float env = (0.15f + 0.85f * p * p) * (t < 0.3f ? t / 0.3f : 1f);
                d[i] = ((float)Math.Sin(ph) + 0.25f * (float)Math.Sin(ph * 2.0)
                        + bp.Run(rng.N(), 3000f) * 0.25f) * env;
            }
            return Finish(d, 1.0f);
        }

        // ---------------------------------------------------------------
        // Two-part "beep-beep".  ~0.5s.
        // ---------------------------------------------------------------
        public static float[] Beep()
        {
            // 22050 samples.
            int n = (int)(0.5f * Rate);
            var buf = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // 1200 Hz from 0 to 0.2 s, silence until 0.25 s, 1600 Hz until 0.45 s, then
                // silence. The 50 ms Finish fade falls only on that trailing silence.
                bool on = t < 0.2f || (t > 0.25f && t < 0.45f);
                double f = t < 0.2f ? 1200.0 : 1600.0;
                buf[i] = on ? (float)Math.Sin(2 * Math.PI * f * t) * 0.6f : 0f;
            }
            return Finish(buf, 1.0f);
        }

        // =================================================================
        // EXPLOSION PRESETS — one parameterised engine, procedural (no
        // samples). Each preset = a distinct mix of the same layers: crack +
        // low thump + downward noise/roar sweep + crackle + sub pulse +
        // thunder noise, with its own echo spread and saturation.
        // =================================================================
        public struct BoomStyle
        {
            public float Seconds;       // total length
            public float Crack;         // sharp onset transient
            public float Thump;         // low body/sub thump
            public float Roar;          // downward noise sweep
            public float RoarStartHz, RoarEndHz, RoarSweep, RoarDecay;
            public float Crackle;       // high crackle that persists then fades
            public float Sub;           // sub pulse level
            public float SubHz;         // sub pulse filter frequency
            public float Thunder;       // mid-frequency rumble noise
            public float ThunderDecay;
            public float Echo;          // overall echo level
            public float EchoSpread;    // echo delay/spread multiplier
            public float Drive;         // saturation
            public int Seed;
        }

        // Display labels, in the order of the style index passed to Boom.
        public static readonly string[] StyleNames = { "Sonic Boom", "Cinematic", "Deep Rumble", "Sharp Blast", "Distant Thunder", "Earthquake" };

        // 0 = Sonic Boom, 1 = Cinematic, 2 = Deep Rumble, 3 = Sharp Blast, 4 = Distant Thunder, 5 = Earthquake.
        public static float[] Boom(int style)
        {
            // Styles 1 to 5 map to presets 0 to 4. A style of 6 or more falls to Preset's default
            // (Cinematic), and zero or a negative style plays the 12 s boom.
            if (style > 0) return NukeBoom(Preset(style - 1));
            // Sonic Boom = the original 12s NukeBoom, not a preset.
            return NukeBoom(12f);
        }

        /// <summary>
        /// Preset indices are one less than Boom's style index. Any unlisted index yields
        /// Cinematic.
        /// </summary>
        public static BoomStyle Preset(int i)
        {
            switch (i)
            {
                case 1: // Deep Rumble — low sub pulse, long mid thunder
                    return new BoomStyle { Seconds=14f, Crack=0.5f, Thump=1.6f, Roar=5f, RoarStartHz=1200f, RoarEndHz=180f, RoarSweep=1.8f, RoarDecay=3.2f, Crackle=0.4f, Sub=2.4f, SubHz=80f, Thunder=2.2f, ThunderDecay=7f, Echo=0.8f, EchoSpread=1.3f, Drive=2.0f, Seed=11 };
                case 2: // Sharp Blast — strong crack, short roar, tight echo
                    return new BoomStyle { Seconds=8f,  Crack=2.2f, Thump=1.6f, Roar=8f, RoarStartHz=5000f, RoarEndHz=450f, RoarSweep=0.6f, RoarDecay=1.3f, Crackle=1.4f, Sub=1f, SubHz=100f, Thunder=1f, ThunderDecay=3f, Echo=0.6f, EchoSpread=0.7f, Drive=2.4f, Seed=23 };
                case 3: // Distant Thunder — soft crack, heavy and widely spread echo
                    return new BoomStyle { Seconds=15f,  Crack=0.25f, Thump=1.2f, Roar=5f, RoarStartHz=1000f, RoarEndHz=180f, RoarSweep=1.5f, RoarDecay=2.5f, Crackle=0.2f, Sub=1.8f, SubHz=85f, Thunder=3.0f, ThunderDecay=8f, Echo=1.4f, EchoSpread=2.0f, Drive=1.6f, Seed=37 };
                case 4: // Earthquake — long, heavy thump and sub, strong saturation
                    return new BoomStyle { Seconds=16f, Crack=1.2f, Thump=2.0f, Roar=7f, RoarStartHz=2500f, RoarEndHz=260f, RoarSweep=3.0f, RoarDecay=5.5f, Crackle=1.6f, Sub=2.2f, SubHz=90f, Thunder=2.4f, ThunderDecay=9f, Echo=0.9f, EchoSpread=1.2f, Drive=2.6f, Seed=41 };
                default:// 0 — Cinematic
                    return new BoomStyle { Seconds=12f, Crack=1.3f, Thump=1.2f, Roar=7f, RoarStartHz=2950f, RoarEndHz=350f, RoarSweep=1.4f, RoarDecay=2.4f, Crackle=0.7f, Sub=1.4f, SubHz=90f, Thunder=1.6f, ThunderDecay=5.5f, Echo=1.0f, EchoSpread=1.0f, Drive=1.8f, Seed=77 };
            }
        }

        /// <summary>
        /// RoarSweep and RoarDecay divide t, so both must be positive. Zero would give NaN on the
        /// first sample.
        /// </summary>
        public static float[] NukeBoom(BoomStyle st)
        {
            int n = (int)(st.Seconds * Rate);
            var d = new float[n];
            var rng = new Rng(st.Seed);
            var tbp = default(Lp); var tbp2 = default(Lp); var subLp = default(Lp); var subLp2 = default(Lp);
            var thLp = default(Lp); var rg = default(Lp); var lpW = default(Lp); var lpT = default(Lp);
            var hpT = default(Hp); var hpE = default(Hp); var hpW = default(Hp); var hpN = default(Hp);
            var dcS = default(Hp); var dcS2 = default(Hp);
            float winds = 0f, gustB = 0f, crackleEnv = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float w = rng.N();
                winds = (winds + w * 0.020f) * 0.9985f;
                float near = hpN.Run(winds, 28f) * 4.0f;

                // 2 ms linear attack (88 samples), then a 70 ms decay on the crack.
                float env = t < 0.002f ? t / 0.002f : 1f;
                float crackFast = env * Exp(-t / 0.07f);
                float sharp = hpE.Run(lpT.Run(w, 7000f), 120f) * crackFast * st.Crack;

                // low shock-wave thump
                float f2 = 55f + 70f * Exp(-t / 0.08f);
                // The thump starts near 125 Hz and settles toward 55 Hz with an 80 ms constant,
                // ramped in over 4 ms.
                float thump = (float)Math.Sin(2 * Math.PI * f2 * t) * Exp(-t / 0.35f)
                              * (t < 0.004f ? t / 0.004f : 1f) * st.Thump;

                // downward noise / roar sweep
                float rOpen = st.RoarEndHz + (st.RoarStartHz - st.RoarEndHz) * Exp(-t / st.RoarSweep);
                float rb = hpT.Run(tbp2.Run(tbp.Run(w, rOpen), rOpen), 40f);
                gustB = rg.Run(rng.N(), 6f);
                // A 40 ms ramp times two decays. The slower decay lasts 2.5 × RoarDecay and gives
                // the roar its tail.
                float agc = (t < 0.04f ? t / 0.04f : 1f) * (0.85f * Exp(-t / st.RoarDecay) + 0.25f * Exp(-t / (st.RoarDecay * 2.5f)));
                rb *= agc * (1f + 2.5f * gustB) * st.Roar;

                // cracks
                if (rng.U() < 0.0016f * Exp(-t / 3.5f)) crackleEnv = 0.5f + rng.U();
                // Twice the default boom's trigger rate, about 70 crackles per second at the
                // start.
                crackleEnv *= 0.9965f;
                float crackle = hpW.Run(lpW.Run(w, 3500f), 400f) * crackleEnv * st.Crackle;

                // sub pulse
                float sub = subLp2.Run(subLp.Run(near, st.SubHz), st.SubHz) * st.Sub
                              * (t < 0.05f ? t / 0.05f : 1f) * (0.7f * Exp(-t / 3.5f) + 0.3f * Exp(-t / 8f));

                // mid thunder rumble
                float thunder = thLp.Run(near + w * 0.08f, 320f) * st.Thunder
                             * (1f - Exp(-t / 0.6f)) * Exp(-t / st.ThunderDecay) * (0.6f + 0.8f * Math.Abs(gustB) * 3f);

                // Two 32 Hz high-passes remove DC from the summed layers.
                d[i] = dcS2.Run(dcS.Run(sharp + thump + rb + crackle + sub + thunder, 32f), 32f);
            }
            // Echo taps read the dry d, so no echo feeds a later echo.
            float[] ev = (float[])d.Clone();
            // multi-tap earth/ground echo scaled by style
            float[] delays = { 0.31f, 0.74f, 1.35f, 2.2f, 3.4f };
            float[] gains = { 0.45f, 0.35f, 0.28f, 0.20f, 0.14f };
            for (int k = 0; k < delays.Length; k++)
            {
                // Tap delays scale with EchoSpread. At 2.0 the last tap lands at 6.8 s, which is
                // sample 299880. Taps starting at or past the end are skipped.
                int s = (int)(delays[k] * st.EchoSpread * Rate);
                if (s >= n) continue;
                var l = default(Lp);
                for (int j = s; j < n; j++)
                    ev[j] += l.Run(d[j - s], 900f - k * 120f) * gains[k] * st.Echo;
            }
            return Finish(ev, st.Drive);
        }
    }
}
