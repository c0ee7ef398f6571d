/*
 * Plain data describing one cloud layer and the material and shape kinds it may choose: values
 * used once at setup, plus time functions that FxCloud evaluates each frame or on colour refresh.
 */
using System;

namespace NukeStrike
{
    internal enum FxMat { Smoke, Glow, Flame }
    internal enum FxShape { Sphere, HemisphereUp, ConeUp, Ring }

    // One particle layer of the cloud: fixed start values plus curves over time.
    internal class FxLayer
    {
        public string Name;
        public FxMat Mat;
        public int VariantOffset;
        public bool RidesCap;
        public bool Stretch;
        public float LifeMin;
        public float LifeMax;
        /// <summary>
        /// Caps start lifetimes over time; FxCloud keeps the cap at 0.3 s or more.
        /// </summary>
        public Func<float, float> MaxLife;
        public float SizeMin;
        public float SizeMax;
        public float SpeedMin;
        public float SpeedMax;
        public float Spin;
        public float Gravity;
        public float[] SizeCurve;
        public float[] OverLife;
        /// <summary>
        /// Called only on colour-refresh frames, like Tint.
        /// </summary>
        public Func<float, float[]> StartColors;
        /// <summary>
        /// A non-null Tint makes FxCloud copy the material.
        /// </summary>
        public Func<float, float[]> Tint;
        public float Noise;
        public FxShape Shape;
        public float ConeAngle;
        public Func<float, float> Radius;
        public Func<float, float> Height;
        public int Burst;
        public Func<float, float> Rate;
        /// <summary>
        /// When this differs from the material's own queue, FxCloud copies the material.
        /// </summary>
        public int Queue = 3000;
        /// <summary>
        /// Rate and Burst are divided among this many systems.
        /// </summary>
        public int Systems = 1;
        public int MaxEach = 100;
        public float LengthScale = 1.5f;
        public float RotMin = -0.3f;
        public float RotMax = 0.3f;
        public float NoiseFreq = 0.3f;
        public float Thickness = 1f;     // 0 = from the surface, 1 = volume
        public float BurstAt = -1f;      // < 0 = no burst
    }
}
