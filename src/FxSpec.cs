using System;
using System.Collections.Generic;

namespace NukeStrike;

/// <summary>
/// Cloud data only: sizes, speeds and radii scale with r, and every curve takes seconds of cloud
/// time.
/// </summary>
internal static class FxSpec
{
    const float Pi = 3.14f;
    /// <summary>
    /// Vertical squash of cap-riding layers, applied through shape scale or else through transform
    /// scale.
    /// </summary>
    public const float CapFlatten = 0.75f;

    /// <summary>Height of the head's centre above the detonation: eases up from half the radius
    /// toward 4.6x the radius (tau 7 s). The cap fireball rides the head, so flames follow the
    /// visible top.</summary>
    public static float CapY(float r, float t) =>
        r * (0.5f + 4.1f * (1f - Exp(-t / 7f)));

    /// <summary>Scale of the head as it forms: 0.3 at t=0 (the detonation flash covers the small
    /// beginning), easing to full size (tau 5 s).</summary>
    public static float CapScale(float t) =>
        0.3f + 0.7f * (1f - Exp(-t / 5f));

    /// <summary>Horizontal radius of the dust tower at time t: starts at half the radius
    /// and eases out toward 4.2x the radius.</summary>
    public static float SurgeR(float r, float t) =>
        r * (0.5f + 3.7f * (1f - Exp(-t / 4f)));

    /// <summary>
    /// Called with negative arguments for easing. CapY at 7 s is r*(0.5 + 4.1*0.632), about 3.09r.
    /// CapScale at 5 s is about 0.74, and SurgeR at 4 s is about 2.84r.
    /// </summary>
    static float Exp(float x) => (float)Math.Exp(x);

    /// <summary>
    /// Cooling weight: 1 at t=0, about 0.37 at t=tau, and about 0.05 at 3*tau.
    /// </summary>
    static float Heat(float t, float tau) => (float)Math.Exp(-t / tau);

    /// <summary>Linear RGB colour array {r,g,b}.</summary>
    static float[] Rgb(float r, float g, float b) => new[] { r, g, b };

    /// <summary>
    /// Blends componentwise, giving a at k=0 and b at k=1. The result has a's length, so b must be
    /// at least as long.
    /// </summary>
    static float[] Lerp(float[] a, float[] b, float k)
    {
        var c = new float[a.Length];
        for (int i = 0; i < a.Length; i++) c[i] = a[i] + (b[i] - a[i]) * k;
        return c;
    }

    /// <summary>
    /// Stem particles move at about 0.5r per second and live (CapY - 0.6r)/(0.5r) s, so they end
    /// near 0.5r below the head centre; at 7 s that is about 4.98 s of life. Capfire's tint alpha
    /// stays 1 until about 3.7 s and then fades. Embers' size floors apply while r is below about
    /// 8.3.
    /// </summary>
    public static List<FxLayer> Build(float r)
    {
        var layers = new List<FxLayer>();

        // Surge colours: hot at first, cooling to dim smoke over time (heat tau 2.5s).
        float[] SurgeColors(float t)
        {
            // cool and hot must have equal length. Heat makes the colours fully hot at t=0 and 37%
            // hot at 2.5 s.
            var cool = new float[] { 0, .42f, .40f, .39f, 1, .60f, .55f, .52f, .50f, 1,  1, .68f, .65f, .62f, 1 };
            var hot  = new float[] { 0, .60f, .42f, .32f, 1, .60f, .78f, .55f, .40f, 1,  1, .90f, .66f, .48f, 1 };
            return Lerp(cool, hot, Heat(t, 2.5f));
        }

        // Flash: brilliant white billboard, large around the developing mushroom and short-lived.
        layers.Add(new FxLayer
        {
            Name = "flash", Mat = FxMat.Glow, Queue = 3010, MaxEach = 8,
            LifeMin = 0.25f, LifeMax = 0.45f, SizeMin = r * 5.0f, SizeMax = r * 7.0f,
            OverLife = new[] { 0f, 1, 1, 1, 1, 1, 1, .8f, .6f, 0 },   // smooth ramp at start (no pop)
            Shape = FxShape.Sphere, Radius = _ => 0.01f, Height = _ => r * 0.5f,
            BurstAt = 0f, Burst = 4});

        // Fireball: noisy, spinning flame puffs so it creases and never reads as one object.
        layers.Add(new FxLayer
        {
            Name = "fireball", Mat = FxMat.Flame, Queue = 3010, Systems = 2,
            MaxEach = 140, LifeMin = 1.2f, LifeMax = 2.6f,
            SizeMin = r * 0.7f, SizeMax = r * 1.4f,
            SpeedMin = r * 0.12f, SpeedMax = r * 0.45f,
            RotMin = -Pi, RotMax = Pi, Spin = 1f, Gravity = -0.04f,
            SizeCurve = new[] { 0f, .5f, .3f, 1, 1, 1.35f },
            OverLife = new[] {  0f,1,1,.95f,1,.15f,
                                1, .8f,.35f,1, .45f,1, .38f,.06f,.85f,
                                .75f, .55f,.1f,.02f,0.4f,
                                1, .2f,.03f,.01f, 0 },
            Noise = r * 0.25f, NoiseFreq = 0.4f,
            Shape = FxShape.Sphere, Radius = _ => r * 0.35f, Height = _ => r * 0.5f,
            BurstAt = 0f, Burst = 170,
            // Short bloom of emission.
            Rate = t => t < 1.2f ? 40f : 0f });

        // Core: flame that rides the cap, its tint fading with heat.
        layers.Add(new FxLayer
        {
            Name = "core", Mat = FxMat.Flame, Queue = 2980, Systems = 2, VariantOffset = 2,
            MaxEach = 100, RidesCap = true, LifeMin = 1.2f, LifeMax = 2.4f,
            SizeMin = r * 0.5f, SizeMax = r * 0.9f,
            SpeedMin = r * 0.05f, SpeedMax = r * 0.2f,
            RotMin = -Pi, RotMax = Pi, Spin = 0.8f,
            OverLife = new[] {   0f,1,.8f,.45f,0, .20f, 1,.65f,.25f,1,   .7f,1,   .45f,.12f,.7f,  1,
                                .60f,.2f,.05f,0, },
            Tint = t => { float h = Heat(t, 9f); float hot = .12f + .88f * h; float a = 4f*hot;
                           // The grey level is 4 at t=0 and about 1.78 at 9 s, tending toward
                           // 0.48.
                           return Rgb(a, a, a); },
            Noise = r * 0.12f, Shape = FxShape.Sphere, Radius = _ => r * 1.15f,
            BurstAt = 0.3f, Burst = 50,
            Rate = t => t < 25f ? 55f * Heat(t, 8f) : 0f });

        // Cap glow riding the mushroom head
        layers.Add(new FxLayer
        {
            Name = "capfire", Mat = FxMat.Smoke, Queue = 3001, Systems = 2,
            MaxEach = 60, RidesCap = true, LifeMin = 3f, LifeMax = 6f,
            SizeMin = r * 0.6f, SizeMax = r * 1.15f,
            SpeedMin = r * 0.01f, SpeedMax = r * 0.04f, Spin = 0.1f,
            SizeCurve = new[] { 0f, .7f, .4f, 1, 1, 1.1f },
            OverLife = new[] {  0f, 1, 1, 1, 0, .15f,
                                1, 1, 1, 1, .7f, 1, 1, 1, 1,
                                1f, 1, 1, 1, 0f },
            StartColors = _ => new[] { 0, 1,.8f,.4f, 1,.5f,1,.6f,.2f, 1,1,.95f,.42f,.12f, 1 },
            Tint = t => { float h = Heat(t, 14f); return new[] { 2.6f, 2.1f, 1.5f, Math.Min(1f, 1.3f*h) }; },
            Noise = r * 0.06f, Shape = FxShape.Sphere, Thickness = 0.25f,
            Radius = _ => r * 1.5f, BurstAt = 0.3f, Burst = 80,
            Rate = t => t < 30f ? 24f * Heat(t, 12f) : 0f });

        // Cap: long-lived smoke body riding the head, its tint cooling from hot to near-white.
        layers.Add(new FxLayer
        {
            Name = "cap", Mat = FxMat.Smoke, Systems = 4, MaxEach = 85, RidesCap = true,
            LifeMin = 26f, LifeMax = 36f, SizeMin = r * 0.9f, SizeMax = r * 1.45f,
            SpeedMin = r * 0.01f, SpeedMax = r * 0.03f, Spin = 0.05f,
            SizeCurve = new[] { 0f, .75f, .25f, 1f, 1f, 1.15f },
            OverLife = new[] {  0f, 1,  1,   1,  0f, .03f,
                                1, 1,  1,   1,  .85f, .92f,.92f,.92f, 1,  1f, .9f,.9f,.9f, 0f },
            StartColors = _ => new[] { 0, .25f, .21f, .18f, 1, .6f,.35f,.29f,.24f, 1, 1,.46f,.38f,.30f, 1 },
            Tint = t => Lerp(Rgb(2f, 1.3f, .90f), Rgb(1.2f, 1.12f, 1.06f), 1 - Heat(t, 20f)),
            Noise = r * 0.05f, Shape = FxShape.Sphere, Thickness = 0.35f,
            Radius = _ => r * 1.5f, BurstAt = 0.35f, Burst = 210,
            Rate = t => t < 30 ? 18f * Heat(t, 10f) : 0f });

        // Stem: a narrow upward cone whose particles die with the column below the cap.
        layers.Add(new FxLayer
        {
            Name = "stem", Mat = FxMat.Smoke, Systems = 2, VariantOffset = 1, MaxEach = 70,
            LifeMin = 6f, LifeMax = 9f,
            MaxLife = t => Math.Max(0.5f, (CapY(r, t) - r * 0.6f) /(r * 0.5f)), // die with the column
            SizeMin = r * 0.45f, SizeMax = r * 0.7f,
            SpeedMin = r * 0.45f, SpeedMax = r * 0.55f,
            SizeCurve = new[] { 0f, .7f, .3f, 1f, 1f, 1.25f },
            OverLife = new[] {  0f, 1,  1, 1,  0f, .08f,   // slow birth
                                1,  1,  1,  1,  .8f, 1, 1,1,1, 1,1,1,1, 0f },
            StartColors = _ => new[] { 0, .25f, .22f, .20f, 1, 1, .38f, .33f, .29f, 1 },
            // Bright body now; later the column only cools down slightly.
            Tint = t => Lerp(Rgb(1.4f, .90f, .6f), Rgb(1f, 1, 1), 1 - Heat(t, 6f)),
            Noise = r * 0.04f, Shape = FxShape.ConeUp, ConeAngle = 2f,
            Radius = _ => r * 0.20f, Height = _ => r * 0.1f,
            // emits from 1 s to 35 s
            Rate = t => t > 1f && t < 35f ? 14f : 0f });

        // Surge's rate drops from 60 to 50 at 6 s and then decays with tau 4 s: about 18/s at 10 s
        // and 0.43/s just before the 25 s cutoff.
        var colFull = new[]{0,1,1,1,0f,.04f,1,1,1,1,.85f,1,1,1,1,1,1,1,1,0f};

        // Surge: a wide, long-lived dust tower whose radius eases out with time.
        layers.Add(new FxLayer
        {
            Name="surge", Mat=FxMat.Smoke, Systems=2, MaxEach=230,
            LifeMin=24f, LifeMax=34f,
            SizeMin=r*1.35f, SizeMax=r*2.1f, SpeedMin=r*0.02f,SpeedMax=r*0.09f,
            SizeCurve=new[]{0f,.55f,.2f,1f,1f,1.2f},
            OverLife=colFull, StartColors=SurgeColors,
            Noise=r*0.06f,
            Shape=FxShape.ConeUp, ConeAngle=35f, Thickness=0f,
            Radius=t=>SurgeR(r,t), Height=_=>r*0.35f,
            BurstAt=0.3f, Burst=80,
            // Steady for 6 s, then decays until 25 s.
            Rate = t => t < 6f ? 60f : t < 25f ? 50f * (float)Math.Exp(-(t - 6f)/ 4f) : 0f });

        // Embers: small glowing sparks thrown out of a hemisphere, stretched along their
        // velocity, with no rotation.
        layers.Add(new FxLayer
        {
            Name = "embers", Mat = FxMat.Glow, Queue = 3010, MaxEach = 300,
            Stretch=true, LengthScale=3.75f,
            LifeMin=1.5f, LifeMax=4.5f,
            SizeMin=Math.Max(0.1f,r*0.012f), SizeMax=Math.Max(0.24f,r*0.032f),
            SpeedMin=r*1f, SpeedMax=r*3f,
            Gravity=1f, RotMin=0, RotMax=0,
            OverLife=new[]{0f,1,.9f,.5f,1,.5f,1,.4f,.05f,1,1,.5f,.05f,0f,0f},
            Shape=FxShape.HemisphereUp, Radius=_=>r*0.3f,Height=_=>0f,
            BurstAt=0f,Burst=220});

        return layers;
    }
}
