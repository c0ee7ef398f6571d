// Stand-in for Unity's audio (UnityEngine): nothing is heard. A clip keeps its samples and length; a
// source records what it plays and when.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples + i < _data.Length; i++) _data[offsetSamples + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;

        // when the clip starts (time of the game), NaN until played
        public float startsAt { get; private set; } = float.NaN;
        public bool isPlaying => !float.IsNaN(startsAt) && Time.time >= startsAt && (loop || Time.time < startsAt + (clip ? clip.length : 0f));

        /// <summary>
        /// Play and PlayDelayed only note when the clip starts and make no sound, unlike Unity,
        /// which plays it; isPlaying is then worked out from Time.time and the clip's length.
        /// </summary>
        public void Play() { startsAt = Time.time; }
        public void PlayDelayed(float delay) { startsAt = Time.time + delay; }
    }
}
