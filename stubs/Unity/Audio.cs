// Plain stand-in for Unity's audio (UnityEngine, UnityEngine.Audio), not the real thing: nothing
// is played; clips hold their samples and sources follow the DSP clock.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float[] Data { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        /// <summary>A non-streamed clip is filled at once through the reader, in chunks, as Unity does.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            AudioClip clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };
            // The stream flag is ignored: a streamed clip is also read in full at creation, where
            // Unity calls the reader while the clip plays.
            for (int at = 0; at < clip.Data.Length && pcmreadercallback != null; at += 4096)
            {
                float[] chunk = new float[Math.Min(4096, clip.Data.Length - at)];
                pcmreadercallback(chunk);
                Array.Copy(chunk, 0, clip.Data, at, chunk.Length);
            }
            return clip;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        /// <summary>
        /// Follows the simulated clock smoothly, where Unity's DSP time advances in steps of whole
        /// mixer buffers.
        /// </summary>
        public static double dspTime => Engine.Clock;
        /// <summary>
        /// Fixed at 48000 Hz, and below at 1024 samples by 4 buffers, where Unity reports the
        /// output device's own settings.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
        /// <summary>Host-side: the audio device changed.</summary>
        public static void ChangeConfiguration(bool deviceWasChanged) => OnAudioConfigurationChanged?.Invoke(deviceWasChanged);
    }

    public sealed class AudioSource : Behaviour
    {
        double _start = double.NaN;
        float _offset;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>Host-side: the DSP time the current play was scheduled for (NaN when stopped).</summary>
        public double ScheduledStart => _start;
        double Elapsed => double.IsNaN(_start) ? 0 : (AudioSettings.dspTime - _start) * pitch + _offset;
        public bool isPlaying => clip && !double.IsNaN(_start) && (loop || Elapsed < clip.length);
        public float time
        {
            get { if (!isPlaying || Elapsed < 0) return 0f; double t = Elapsed; return (float)(loop ? t % clip.length : t); }
            set { _offset = value; if (!double.IsNaN(_start)) _start = AudioSettings.dspTime; }
        }
        public int timeSamples => clip ? (int)(time * clip.frequency) : 0;
        public void Play() { _offset = 0; _start = AudioSettings.dspTime; }
        public void PlayScheduled(double time) { _offset = 0; _start = time; }
        public void SetScheduledStartTime(double time) { if (!double.IsNaN(_start)) _start = time; }
        public void Stop() { _start = double.NaN; _offset = 0; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
