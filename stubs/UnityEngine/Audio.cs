// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, filters, AudioSettings, UnityEngine.Audio mixer groups):
// settings are kept and playback is tracked on the DSP clock; no sound is made.
using System;
using System.Diagnostics;

namespace UnityEngine {
  public enum AudioRolloffMode { Logarithmic, Linear, Custom }
  public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
  public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

  public static class AudioSettings {
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
    public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
    /// <summary>
    /// In this stub this is wall-clock seconds since the class first ran; Unity's dspTime advances
    /// with the samples the audio system has processed.
    /// </summary>
    public static double dspTime => clock.Elapsed.TotalSeconds;
    internal static void Changed(bool deviceWasChanged) => OnAudioConfigurationChanged?.Invoke(deviceWasChanged);
  }

  public sealed class AudioClip : Object {
    public int samples { get; private set; }
    public int frequency { get; private set; } = 44100;
    public int channels { get; private set; } = 1;
    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public AudioClipLoadType loadType;
    public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
      new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
    public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
  }

  public class AudioBehaviour : Behaviour { }

  public class AudioListener : AudioBehaviour {
    public static float volume = 1f;
    public static bool pause;
  }

  public class AudioLowPassFilter : Behaviour {
    public float cutoffFrequency = 5000f;
  }

  public class AudioSource : AudioBehaviour {
    bool playing;
    double start, oneShotsEnd;
    int startSample;
    public AudioClip clip;
    public Audio.AudioMixerGroup outputAudioMixerGroup;
    public float volume = 1f, pitch = 1f, spatialBlend, panStereo, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
    public bool loop, playOnAwake = true, mute, bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerVolume;
    public int priority = 128;
    public AudioRolloffMode rolloffMode;

    double Now => AudioSettings.dspTime;
    /// <summary>
    /// The playback position is elapsed time times the current pitch, so a pitch change also
    /// rescales time already played, and a negative pitch plays forward; Unity advances at each
    /// moment's pitch and plays backwards when pitch is negative.
    /// </summary>
    double Rate => clip != null ? clip.frequency * (double)Mathf.Max(1e-4f, Mathf.Abs(pitch)) : 0;
    bool ClipPlaying {
      get {
        if (!playing || clip == null || clip.samples <= 0) return false;
        double now = Now; if (now < start) return true;
        return loop || startSample + (now - start) * Rate < clip.samples;
      }
    }
    public bool isPlaying => isActiveAndEnabled && (ClipPlaying || Now < oneShotsEnd);
    public int timeSamples {
      get {
        if (clip == null || clip.samples <= 0) return 0;
        if (!playing) return startSample;
        long at = startSample + (long)(Math.Max(0, Now - start) * Rate);
        return loop ? (int)(at % clip.samples) : (int)Math.Min(at, clip.samples);
      }
      set { int v = Math.Max(0, value); if (playing) { start = Now; } startSample = v; }
    }
    public float time {
      get => clip != null && clip.frequency > 0 ? (float)timeSamples / clip.frequency : 0f;
      set => timeSamples = clip != null ? (int)(value * clip.frequency) : 0;
    }
    void Awake() { if (playOnAwake && clip != null) Play(); }
    /// <summary>Starts from the position set while stopped (timeSamples/time), or restarts a playing clip.</summary>
    public void Play() => PlayScheduled(Now);
    public void PlayScheduled(double time) { if (playing) startSample = 0; playing = true; start = time; }
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale) {
      if (clip == null || clip.frequency <= 0) return;
      oneShotsEnd = Math.Max(oneShotsEnd, Now + clip.samples / (clip.frequency * (double)Mathf.Max(1e-4f, Mathf.Abs(pitch))));
    }
    public void Stop() { playing = false; startSample = 0; oneShotsEnd = 0; }
    public void Pause() { if (playing) { startSample = timeSamples; playing = false; } }
  }
}

namespace UnityEngine.Audio {
  public class AudioMixerGroup : Object { }
}
