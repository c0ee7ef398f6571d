using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// Smoke-dome + fire-flame textures: DOMED OBJECTS — several round spheres piled up and merged, then
// noise-broken and lit per pixel into one dense mound. ALPHA = density, RGB = baked shading.
namespace NukeStrike
{
    internal static class TextureGen
    {
        /// <summary>
        /// Every texture is Size×Size RGBA floats, 4 per texel, row-major with texel index
        /// py·Size+px.
        /// </summary>
        public const int Size = 256;   // dense, clean domes/flames
        public const int Variants = 4;

        private static Task<float[][]> _smoke, _flame;
        /// <summary>
        /// The first call starts both generators on the thread pool, where they run in parallel.
        /// Later calls return at once.
        /// </summary>
        public static void Prewarm() // async, on load; only consumers pay for it
        {
            if (_smoke != null) return;
            _smoke = Task.Run(() => All(Smoke));
            _flame = Task.Run(() => All(Flame));
        }
        /// <summary>
        /// Result blocks until the whole smoke set is built. The mask keeps any index, including a
        /// negative one, within the four variants.
        /// </summary>
        public static float[] SmokeTex(int v) { Prewarm(); return _smoke.Result[v & 3]; }
        public static float[] FlameTex(int v) { Prewarm(); return _flame.Result[v & 3]; }
        private static float[][] All(Func<int, float[]> make)
        {
            var a = new float[Variants][];
            for (int v = 0; v < Variants; v++) a[v] = make(v);
            return a;
        }

        // ---------------------------------------------------------------
        // Noise: deterministic per-seed hash + smooth value noise + fbm
        // ---------------------------------------------------------------
        private static float Hash(int x, int y, int seed)
        {
            // unchecked lets the products wrap instead of throwing under overflow checking.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * int.MaxValue);
                h = (h ^ (h >> 13)) * 1274126177u;
                // Keeps 24 bits and scales them to the range 0 to 1.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }
        private static float Smooth(float t) { return t * t * (3f - 2f * t); }
        private static float ValueNoise(float x, float y, int seed)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed);
            float c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            float u = Smooth(xf), v = Smooth(yf);
            // Bilinear blend of the four corner hashes, eased by Smooth so the slope stays
            // continuous across cells.
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }
        /// <summary>
        /// The sum is divided by the total weight, so the result stays between 0 and 1. Each octave
        /// uses its own seed, offset by 17.
        /// </summary>
        private static float Fbm(float x, float y, int seed, int oct = 5)
        {
            float s = 0f, amp = 0.5f, tot = 0f;
            for (int i = 0; i < oct; i++)
            {
                s += amp * ValueNoise(x, y, seed + i * 17);
                tot += amp;
                // The 2.03 ratio keeps the lattices of successive octaves from lining up exactly.
                x *= 2.03f; y *= 2.03f;
                amp *= 0.5f;
            }
            return s / tot;
        }
        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        /// <summary>
        /// a must be less than b, since equal values divide by zero.
        /// </summary>
        private static float SmoothStep(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // ---------------------------------------------------------------
        // Domed objects: a cloud of round spheres piled up and merged by
        // taking the highest surface; the surface is broken with noise,
        // then lit per texel from the heightfield normal
        // ---------------------------------------------------------------
        private struct Bump { public float X, Y, R, Z; }

        // The widest bump is the base circle; smaller billows pile onto it.
        private static List<Bump> Cluster(int seed)
        {
            // Coordinates are in the [-1,1] texture square. The seeded Random makes each variant's
            // layout repeatable.
            var rng = new Random(seed);
            float Rnd(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            // the base circle — widest, low in the pile
            var bumps = new List<Bump> {
                new Bump { X = Rnd(-0.05f, 0.05f), Y = Rnd(-0.08f, 0.02f), R = Rnd(0.38f, 0.44f), Z = 0.08f } };

            // smaller round billows piled in the middle/upper area
            int billows = 9 + rng.Next(4);
            for (int i = 0; i < billows; i++)
            {
                float an = Rnd(0f, 6.2832f);
                float dist = Rnd(0.22f, 0.52f);
                float r = Rnd(0.16f, 0.29f);
                float cx = (float)Math.Cos(an) * dist;
                float cy = (float)Math.Sin(an) * dist * 0.9f + 0.04f;
                float len = (float)Math.Sqrt(cx * cx + cy * cy);
                float lim = 0.9f - r;
                // Pulls a billow inward so its disc stays within radius 0.9 of the centre.
                if (len > lim) { cx *= lim / len; cy *= lim / len; }
                bumps.Add(new Bump { X = cx, Y = cy, R = r, Z = Rnd(-0.12f, 0.03f) });
            }

            // secondary detail bumps on each billow — small/medium/large mounds piled on the surface
            var all = new List<Bump>(bumps);
            foreach (var p in bumps)
            {
                int kids = 5 + rng.Next(4);
                for (int k = 0; k < kids; k++)
                {
                    float ka = Rnd(0f, 6.2832f);
                    float kd = p.R * Rnd(0.4f, 0.85f);
                    float kr = p.R * Rnd(0.26f, 0.46f); // big enough to protrude as visible mounds
                    float kx = p.X + (float)Math.Cos(ka) * kd;
                    float ky = p.Y + (float)Math.Sin(ka) * kd;
                    // Children reaching past radius 0.96 are dropped, which keeps the pile inside
                    // the texture.
                    if (Math.Sqrt(kx * kx + ky * ky) + kr > 0.96f) continue;
                    // Height of the parent sphere above the child's position. The child is sunk by
                    // 0.6 of its own radius so it reads as a mound on the parent.
                    float hh = (float)Math.Sqrt(Math.Max(0f, p.R * p.R - kd * kd));
                    all.Add(new Bump { X = kx, Y = ky, R = kr, Z = p.Z + hh - kr * 0.6f }); // rises onto the billow
                }
            }
            return all;
        }

        // Per-pixel union of ball surfaces: H = heightfield top, E = heightfield edge (for per-edge noise)
        private static void Billows(int seed, float[] h, float[] edge)
        {
            var bumps = Cluster(seed);
            int s = Size;
            for (int py = 0; py < s; py++)
            {
                for (int px = 0; px < s; px++)
                {
                    float x = (px + 0.5f) / s * 2f - 1f;
                    float y = (py + 0.5f) / s * 2f - 1f;
                    // gentle radius warp so the silhouette isn't a clean circle, but round enough for a natural cloud
                    float rw = 1f + 0.45f * (Fbm(x * 4f + 11f, y * 4f, seed + 70, 3) - 0.5f);
                    // -1 marks a texel no sphere covers. With these bump heights, every covering
                    // surface comes out higher.
                    float top = -1f, edg = -1f;
                    foreach (var b in bumps)
                    {
                        float bR = b.R * rw;
                        float dx = x - b.X, dy = y - b.Y;
                        float d2 = dx * dx + dy * dy;
                        float rr = bR * bR;
                        float ed = bR - (float)Math.Sqrt(d2); // distance inside the 2D silhouette
                        // edge keeps the largest signed distance inside any disc, positive inside
                        // the silhouette and negative outside.
                        if (ed > edg) edg = ed;
                        if (d2 < rr)
                        {
                            float z = b.Z + (float)Math.Sqrt(rr - d2);
                            if (z > top) top = z;
                        }
                    }
                    // noise breaks the surface without destroying the volume
                    float n = Fbm(x * 10f, y * 10f, seed + 50, 4) - 0.5f;
                    int i = py * s + px;
                    h[i] = top > -1f ? top + n * 0.025f : -0.30f; // kept well below the ~0.0 gate: no floor slab through the base
                    edge[i] = edg + n * 0.02f;
                }
            }
        }

        // Separable box blur (smooths the heightfield without losing the horizontal base)
        private static float[] BoxBlur(float[] src, int rad)
        {
            // Windows shrink at the borders and average only in-range texels, so edges aren't
            // pulled toward zero. Input must be Size×Size, and a radius of 14 reads 29 texels per
            // pass.
            int s = Size;
            var t = new float[src.Length];
            var o = new float[src.Length];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float sum = 0f; int n = 0;
                    for (int k = -rad; k <= rad; k++)
                    {
                        int xx = x + k;
                        if (xx < 0 || xx >= s) continue;
                        sum += src[y * s + xx]; n++;
                    }
                    t[y * s + x] = sum / n;
                }
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float sum = 0f; int n = 0;
                    for (int k = -rad; k <= rad; k++)
                    {
                        int yy = y + k;
                        if (yy < 0 || yy >= s) continue;
                        sum += t[yy * s + x]; n++;
                    }
                    o[y * s + x] = sum / n;
                }
            return o;
        }

        // ---------------------------------------------------------------
        // Smoke DOME — Lambert-lit per texel (heightfield normal, light upper-left), darkened rim;
        // alpha comes from the EDGE field so the base stays flat across
        // ---------------------------------------------------------------
        public static float[] Smoke(int variant)
        {
            int sz = Size;
            int seed = 100 + variant * 31;
            var h = new float[sz * sz];
            var edge = new float[sz * sz];
            Billows(seed, h, edge);
            // warped noise for the surface and the alpha breakup
            var tnoise = new float[sz * sz];
            for (int py = 0; py < sz; py++)
                for (int px = 0; px < sz; px++)
                {
                    float nx = (px + 0.5f) / sz * 2f - 1f;
                    float ny = (py + 0.5f) / sz * 2f - 1f;
                    float w = Fbm(nx * 6f + 3.1f, ny * 6f, seed + 80, 3) - 0.5f;
                    tnoise[py * sz + px] = Fbm(nx * 18f + w * 3f, ny * 18f - w * 3f, seed + 90, 4);
                    h[py * sz + px] += (tnoise[py * sz + px] - 0.5f) * 0.06f; // bumpier top surface
                }
            // g5 and f14 are blurred twice for a smoother falloff, while g1 keeps fine detail.
            float[] g5 = BoxBlur(BoxBlur(h, 5), 5), g1 = BoxBlur(h, 1), f14 = BoxBlur(BoxBlur(h, 14), 14);
            float lx = -0.3f, ly = 0.85f, lz = 0.45f; // light upper-left, slightly toward viewer
            float lm = (float)Math.Sqrt(lx * lx + ly * ly + lz * lz); lx /= lm; ly /= lm; lz /= lm;
            // Texel width in the [-1,1] space, used for the central-difference slope.
            float stp = 2f / sz;
            Func<float[], int, int, float, float> light = (fld, xx, yy, strength) =>
            {
                // Central differences with clamped neighbours. The normal (-gx,-gy,1)/il is dotted
                // with the light, and negative results clamp to zero.
                float gx = (fld[yy * sz + Math.Min(xx + 1, sz - 1)] - fld[yy * sz + Math.Max(xx - 1, 0)]) / (2f * stp) * strength;
                float gy = (fld[Math.Min(yy + 1, sz - 1) * sz + xx] - fld[Math.Max(yy - 1, 0) * sz + xx]) / (2f * stp) * strength;
                float il = (float)Math.Sqrt(gx * gx + gy * gy + 1f);
                return Math.Max(0f, (-gx * lx - gy * ly + lz) / il);
            };
            var tex = new float[sz * sz * 4];
            for (int py = 0; py < sz; py++)
                for (int px = 0; px < sz; px++)
                {
                    int i = py * sz + px;
                    // Maps the 0..1 Lambert term to about 0.26..1 so shadowed faces keep some
                    // light.
                    float lit = (light(g1, px, py, 0.8f) + 0.35f) / 1.35f;   // fine surface detail lighting
                    // broad, low-contrast lighting of the big smoothed mass
                    float crest = (light(f14, px, py, 2.5f) + 0.25f) / 1.25f;
                    // Positive where the blurred height exceeds the local height, which happens at
                    // drops toward the edge.
                    float rim = Clamp01((g5[i] - h[i]) * 7f);               // feathered rim — no hard silhouette
                    float nxc = (px + 0.5f) / sz * 2f - 1f, nyc = (py + 0.5f) / sz * 2f - 1f;
                    float den = 0.85f + 0.3f * Fbm(nxc * 16f, nyc * 16f, seed + 7, 3);  // soft, gentle per-texel density variation
                    float e = Clamp01((0.08f + 0.9f * lit * (0.3f + 0.7f * crest)) * (1f - 0.8f * rim) * den);
                    // Alpha rises from zero at the noise-broken silhouette to full within 0.03 of
                    // edge distance.
                    float a = SmoothStep(0f, 0.03f, edge[i] + (tnoise[i] - 0.5f) * 0.09f)
                              * (0.82f + 0.18f * SmoothStep(0.3f, 0.6f, tnoise[i]));  // near-uniform density across the whole dome
                    tex[i * 4] = e; tex[i * 4 + 1] = e; tex[i * 4 + 2] = e; tex[i * 4 + 3] = a;
                }
            return tex;
        }

        // ---------------------------------------------------------------
        // Fire flame puffs — the same domes, brightness from height and noise,
        // warm tint baked (white-hot core → orange edges); alpha from the edge field.
        // ---------------------------------------------------------------
        public static float[] Flame(int variant)
        {
            int sz = Size;
            int seed = 300 + variant * 37;
            var h = new float[sz * sz];
            var edge = new float[sz * sz];
            Billows(seed, h, edge);
            float[] g = BoxBlur(BoxBlur(h, 5), 5);
            var tex = new float[sz * sz * 4];
            for (int py = 0; py < sz; py++)
                for (int px = 0; px < sz; px++)
                {
                    int i = py * sz + px;
                    var fx0 = (px + 0.5f) / sz * 2f - 1f;
                    var fy0 = (py + 0.5f) / sz * 2f - 1f;
                    // A height of 0.5 or more counts as fully hot.
                    float hot = Clamp01(h[i] / 0.5f);                       // height → whiteness (drives the hot core)
                    float rim = Clamp01((g[i] - h[i]) * 6f);                // feathered rim
                    float n = Fbm(fx0 * 5f + 2f, fy0 * 5f, seed + 9, 5);  // irregular flame shape
                    var heat = SmoothStep(0.3f, 0.75f, n);
                    var val = Clamp01((0.12f + 0.95f * heat) * (0.45f + 0.55f * hot) * (1f - 0.6f * rim));
                    // Scaling by value fades dark flame regions as well as the silhouette.
                    var a = SmoothStep(0f, 0.06f, edge[i]) * Clamp01(val * 1.3f);
                    // Red, green and blue are 1, 0.92 and 0.80 of the value.
                    tex[i * 4] = val; tex[i * 4 + 1] = val * 0.92f; tex[i * 4 + 2] = val * 0.80f; tex[i * 4 + 3] = a;
                }
            return tex;
        }

        // Soft additive glow texture
        public static float[] Glow(int size)
        {
            var tex = new float[size * size * 4];
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    float u = (px + 0.5f) / size * 2f - 1f;
                    float v = (py + 0.5f) / size * 2f - 1f;
                    float r2 = u * u + v * v;
                    // Gaussian falloff times a cutoff between radius 0.85 and 1, so everything
                    // outside the inscribed circle, corners included, is exactly zero. The
                    // Gaussian alone would still be about 0.0067 at radius 1.
                    float a = (float)Math.Exp(-r2 * 5f) * (1f - SmoothStep(0.85f, 1f, (float)Math.Sqrt(r2)));
                    int i = (py * size + px) * 4;
                    tex[i] = tex[i + 1] = tex[i + 2] = 1f; tex[i + 3] = a;
                }
            return tex;
        }
    }
}
