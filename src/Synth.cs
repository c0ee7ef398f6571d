/*
 * Produces the mod's sounds from sample arrays generated by SynthCore, turning each into an
 * AudioClip the first time it is asked for and caching it in a static field. Callers either attach
 * a 3D AudioSource to a moving object with Source, or fire a one-off clip through PlayBig, which
 * builds a throwaway emitter and schedules its destruction. Both scale volume by the volume
 * preference.
 */
using UnityEngine;

namespace NukeStrike
{
    internal static class Synth
    {
        /// <summary>
        /// One cached boom clip per style named in SynthCore.StyleNames.
        /// </summary>
        private static readonly AudioClip[] _booms = new AudioClip[SynthCore.StyleNames.Length];
        private static AudioClip _blast, _engine, _whistle, _beep;

        public static AudioClip Boom      => BoomFor(NukeStrikeMod.PrefSound.Value);

        public static AudioClip BoomFor(int style)
        {
            // Out-of-range styles clamp to the first or last entry, so -3 uses style 0.
            int s = Mathf.Clamp(style, 0, _booms.Length - 1);
            if (_booms[s] == null)
                _booms[s] = Make("nuke_boom_" + s, SynthCore.Boom(s));
            return _booms[s];
        }
        public static AudioClip Blast     => _blast   != null ? _blast   : (_blast   = Make("nuke_blastwind", SynthCore.BlastWind(5.0f)));
        public static AudioClip Engine    => _engine  != null ? _engine  : (_engine  = Make("nuke_engine",    SynthCore.Engine()));
        public static AudioClip Whistle   => _whistle != null ? _whistle : (_whistle = Make("nuke_whistle",   SynthCore.Whistle(5.2f)));
        public static AudioClip Beep      => _beep    != null ? _beep    : (_beep    = Make("nuke_beep",      SynthCore.Beep()));

        /// <summary>
        /// Touches every clip property so all are generated up front; only the boom style currently
        /// selected in preferences is built here.
        /// </summary>
        public static void Warm()
        {
            _ = Boom;
            _ = Blast;
            _ = Engine;
            _ = Whistle;
            _ = Beep;
        }

        static AudioClip Make(string name, float[] data)
        {
            // Mono, at SynthCore.Rate, one sample frame per array element, not streamed; the
            // managed array is wrapped for the IL2CPP SetData call.
            var clip = AudioClip.Create(name, data.Length, 1, SynthCore.Rate, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(data), 0);
            // Keeps the cached clip from being unloaded as unused while only the static field
            // references it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        public static AudioSource Source(GameObject host, AudioClip clip, float volume,
                                         float minDist, float maxDist, bool loop,
                                         float doppler = 1f)
        {
            var s = host.AddComponent<AudioSource>();
            s.clip          = clip;
            s.volume        = volume * NukeStrikeMod.PrefVolume.Value;
            s.loop          = loop;
            s.spatialBlend  = 1f;
            s.minDistance   = minDist;
            s.maxDistance   = maxDist;
            s.rolloffMode   = AudioRolloffMode.Logarithmic;
            s.dopplerLevel  = doppler;
            s.playOnAwake   = false;
            s.priority      = 0;
            return s;
        }

        public static void PlayBig(AudioClip clip, Vector3 from, float volume, float delay,
                                   float spatial = 0.25f)
        {
            var go = new GameObject("NukeStrike_Sound_" + clip.name) { transform = { position = from } };
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = Mathf.Clamp01(volume * NukeStrikeMod.PrefVolume.Value);
            s.spatialBlend = spatial;
            // With linear rolloff and a 100 km minimum distance the clip plays at full volume at
            // any practical range; the low default spatial blend leaves it mostly 2D.
            s.minDistance  = 100000f;
            s.maxDistance  = 100001f;
            s.rolloffMode  = AudioRolloffMode.Linear;
            s.dopplerLevel = 0f;
            s.priority     = 0;
            s.playOnAwake  = false;
            s.PlayDelayed(Mathf.Max(0f, delay));
            // The emitter is destroyed half a second after the delayed clip has finished.
            Object.Destroy(go, delay + clip.length + 0.5f);
        }
    }
}
