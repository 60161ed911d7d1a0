/*
 * Keeps one persistent music player alive across scene loads. It plays playlists through two
 * AudioSources that swap roles: each new track is scheduled on the DSP clock on the idle source
 * while the other fades out. Scenes call Play with a playlist. Update compares the requested
 * playlist with the applied one, asks a per-playlist MusicSequence for tracks, and schedules the
 * next track shortly before the current one ends. Fade progress, voice levels and play history all
 * advance only inside Update, and an audio configuration change drops both voices so the requested
 * playlist restarts.
 */
using System;
using System.Collections.Generic;
using Quantum;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace RaccoonHeist {
	// Sample-accurate two-voice crossfades; scenes provide data, this provides continuity.
	[DisallowMultipleComponent]
	public sealed class HeistMusicPlayer : MonoBehaviour {
		public AudioSource SourceA;
		public AudioSource SourceB;
		public const string VolumeKey = "Heist.Music.Volume";
		/// <summary>
		/// Two slots, one per AudioSource; current and outgoing index into it, with -1 meaning no
		/// voice holds that role.
		/// </summary>
		private HeistMusicPlayer.Voice[] voices;
		private int current = -1, outgoing = -1;
		/// <summary>
		/// One sequence per playlist, kept for the player's lifetime, so returning to a playlist
		/// continues its shuffled bag instead of starting over.
		/// </summary>
		private readonly Dictionary<HeistMusicPlaylist, MusicSequence> sequences = new Dictionary<HeistMusicPlaylist, MusicSequence>();
		private readonly System.Random random = new System.Random();
		/// <summary>
		/// requested is what the latest Play asked for, and applied is what Update last acted on;
		/// any difference between them starts a change of music.
		/// </summary>
		private HeistMusicPlaylist requested, applied;
		/// <summary>
		/// fadeStart and fadeEnd are DSP-clock seconds; retryAt limits new attempts to one every
		/// 0.5 s while nothing is playing.
		/// </summary>
		private double fadeStart, fadeEnd, retryAt;
		private bool fading, hasRequest;
		private float volume;
		private static HeistMusicPlayer instance;

		public HeistMusicPlaylist CurrentPlaylist => applied;
		public AudioClip CurrentTrack => current >= 0 ? voices[current].Track?.Clip : null;
		/// <summary>
		/// The setter stores the clamped value in PlayerPrefs at once; it reaches disk on pause or
		/// quit.
		/// </summary>
		public float Volume { get => volume; set { volume = Mathf.Clamp01(value); PlayerPrefs.SetFloat(VolumeKey, volume); } }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetInstance() => instance = null;
		// At most one player may exist, even when several music scenes
		// race during scene loading.
		internal static HeistMusicPlayer Acquire(HeistMusicPlayer prefab) {
			if (instance != null) {
				return instance;
			}
			return Instantiate(prefab);
		}

		private sealed class Voice {
			public AudioSource Source;
			public HeistMusicPlaylist Playlist;
			public HeistMusicPlaylist.Track Track;
			public double Start, End;
			public float Level;
			public bool Recorded;
		}

		private void OnEnable() {
			// A second copy removes itself, leaving the existing player and its music untouched.
			if (instance != null && instance != this) {
				enabled = false;
				Destroy(gameObject);
				return;
			}
			if (SourceA == null || SourceB == null || SourceA == SourceB) {
				Debug.LogError("Music Player needs two different AudioSources.", this);
				enabled = false;
				return;
			}
			instance = this;
			// DontDestroyOnLoad only applies to root objects, so the player is detached from any
			// parent first.
			transform.SetParent(null);
			DontDestroyOnLoad(gameObject);
			current = outgoing = -1;
			applied = null;
			fading = false;
			retryAt = 0;
			voices = new[] { new Voice { Source = SourceA }, new Voice { Source = SourceB } };
			foreach (Voice voice in voices) {
				AudioSource source = voice.Source;
				source.Stop();
				source.clip = null;
				source.volume = 0;
				source.playOnAwake = source.loop = false;
				// The music is the game's non-diegetic soundtrack, not a sound in the world.
				source.spatialBlend = 0;
				source.dopplerLevel = 0;
				source.pitch = 1;
				// Priority 0 is Unity's highest, making music sources the last to be dropped when
				// too many sources play.
				source.priority = 0;
				source.bypassReverbZones = true;
				source.ignoreListenerVolume = false;
			}
			volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 0.8f));
			// Keep the shared volume model honest even when a game starts
			// in this scene instead of the pause-menu/title path.
			AudioListener.volume = Mathf.Clamp01(PlayerPrefs.GetFloat("Heist.Volume", 1f));
			AudioSettings.OnAudioConfigurationChanged += AudioConfigurationChanged;
		}

		public void Play(HeistMusicPlaylist playlist) {
			requested = playlist;
			hasRequest = true;
			// Clearing retryAt lets the next Update act on this request without waiting out a
			// pending retry.
			retryAt = 0;
		}
		private HeistMusicPlaylist.Track Next(HeistMusicPlaylist playlist) {
			if (playlist == null) {
				return null;
			}
			if (!sequences.TryGetValue(playlist, out MusicSequence sequence)) {
				sequences.Add(playlist, sequence = new MusicSequence(playlist, random));
			}
			return sequence.Next();
		}
		private void Update() {
			// Nothing plays until some scene has called Play at least once.
			if (voices == null || !hasRequest) {
				return;
			}
			double now = AudioSettings.dspTime;
			// A finished fade stops the outgoing source and frees its slot for the next
			// BeginTrack.
			if (fading && now >= fadeEnd) {
				if (outgoing >= 0) {
					StopVoice(outgoing);
				}
				outgoing = -1;
				fading = false;
			}
			if (!fading) {
				// A new request, or a retry while silent, picks a first track; the retry covers a
				// playlist that yielded nothing last time or a reset after an audio configuration
				// change.
				if (requested != applied || (current < 0 && now >= retryAt)) {
					HeistMusicPlaylist.Track first = Next(requested);
					// With a null request, the old playlist's crossfade length times the fade-out;
					// 2.5 s is used when neither playlist exists.
					float duration = requested != null ? requested.CrossfadeSeconds : applied != null ? applied.CrossfadeSeconds : 2.5f;
					applied = requested;
					retryAt = now + 0.5;
					if (first != null) {
						// The 0.15 s lead keeps the scheduled start ahead of the DSP clock when
						// PlayScheduled runs.
						BeginTrack(first, applied, now + 0.15, duration);
					} else if (current >= 0) {
						FadeToSilence(now, duration);
					}
				} else if (current >= 0) {
					Voice voice = voices[current];
					// Example: CrossfadeSeconds 2.5 with a 4 s clip gives min(2.5, 1.8) = 1.8 s,
					// so the next track is due 1.8 s before this one ends and is scheduled once
					// now is within 0.75 s of that point.
					float duration = Mathf.Min(Mathf.Max(0, applied.CrossfadeSeconds), voice.Track.Clip.length * 0.45f);
					double end = voice.End - duration;
					if (now >= end - 0.75) {
						HeistMusicPlaylist.Track next = Next(applied);
						if (next != null) {
							BeginTrack(next, applied, Math.Max(now + 0.02, end), duration);
						} else {
							FadeToSilence(now, duration);
						}
					}
				}
			}
			// Before a scheduled start the phase clamps to 0; the 0.001 floor avoids dividing by
			// zero for zero-length fades.
			float phase = fading ? Mathf.Clamp01((float)((now - fadeStart) / Math.Max(0.001, fadeEnd - fadeStart))) : 1;
			for (int slot = 0; slot < voices.Length; slot++) {
				Voice voice = voices[slot];
				if (voice.Track == null) {
					continue;
				}
				// History is written only once the track is due, so a scheduled track that is
				// replaced first is never recorded.
				if (!voice.Recorded && now >= voice.Start) {
					PlayerPrefs.SetString(voice.Playlist.HistoryKey, voice.Track.Clip.name);
					voice.Recorded = true;
				}
				float target = Mathf.Clamp01(voice.Playlist.Volume) * Mathf.Clamp01(voice.Track.Volume) * volume;
				// Levels move toward their target at 2 units per unscaled second, so a volume
				// change settles within 0.5 s even when timeScale is 0.
				voice.Level = Mathf.MoveTowards(voice.Level, target, Time.unscaledDeltaTime * 2f);
				// Equal-power curves: sin² + cos² = 1, so at phase 0.5 both voices sit near 0.707
				// and the combined power stays level; a voice in neither role is muted.
				float blend = slot == current ? fading ? Mathf.Sin(phase * Mathf.PI * 0.5f) : 1 : slot == outgoing ? Mathf.Cos(phase * Mathf.PI * 0.5f) : 0;
				voice.Source.volume = voice.Level * blend;
			}
		}
		private void BeginTrack(HeistMusicPlaylist.Track track, HeistMusicPlaylist playlist, double start, float duration) {
			// Uses the slot that is not current, slot 0 when nothing plays; BeginTrack is only
			// reached while no fade runs, so that slot is idle.
			int slot = current == 0 ? 1 : 0;
			StopVoice(slot);
			Voice voice = voices[slot];
			voice.Playlist = playlist;
			voice.Track = track;
			voice.Start = start;
			// End comes from samples over frequency rather than the float length, keeping the next
			// schedule aligned to the clip's exact sample count.
			voice.End = start + track.Clip.samples / (double)track.Clip.frequency;
			// Level starts at its target so the incoming voice follows only the crossfade curve
			// instead of also ramping up from zero.
			voice.Level = Mathf.Clamp01(playlist.Volume) * Mathf.Clamp01(track.Volume) * volume;
			voice.Source.clip = track.Clip;
			voice.Source.outputAudioMixerGroup = playlist.Output;
			voice.Source.volume = 0;
			// Start loading the clip's audio data before scheduling playback.
			if (track.Clip.loadState == AudioDataLoadState.Unloaded) {
				track.Clip.LoadAudioData();
			}
			voice.Source.PlayScheduled(start);
			outgoing = current;
			current = slot;
			duration = Mathf.Clamp(duration, 0, track.Clip.length * 0.45f);
			if (outgoing >= 0) {
				// The fade cannot outlast the outgoing clip: if that clip ends 1 s after start, a
				// 2.5 s fade shrinks to 1 s.
				duration = Mathf.Min(duration, Mathf.Max(0, (float)(voices[outgoing].End - start)));
			}
			fadeStart = start;
			fadeEnd = start + duration;
			fading = true;
		}
		private void FadeToSilence(double now, float duration) {
			// The current voice becomes outgoing with nothing replacing it; its slot is stopped
			// when the fade ends.
			outgoing = current;
			current = -1;
			fadeStart = now;
			fadeEnd = now + Mathf.Max(0, duration);
			fading = true;
		}
		private void StopVoice(int slot) {
			Voice voice = voices[slot];
			voice.Source.Stop();
			voice.Source.clip = null;
			voice.Source.volume = 0;
			voice.Track = null;
			voice.Playlist = null;
			voice.Recorded = false;
		}
		/// <summary>
		/// Both voices are dropped and applied is cleared, so the next Update treats the requested
		/// playlist as new and starts it again.
		/// </summary>
		private void AudioConfigurationChanged(bool deviceChanged) {
			if (voices == null) {
				return;
			}
			StopVoice(0);
			StopVoice(1);
			current = outgoing = -1;
			applied = null;
			fading = false;
			retryAt = 0;
		}
		private void OnApplicationPause(bool paused) {
			if (paused) {
				PlayerPrefs.Save();
			}
		}
		private void OnApplicationQuit() => PlayerPrefs.Save();
		private void OnDisable() {
			AudioSettings.OnAudioConfigurationChanged -= AudioConfigurationChanged;
			if (voices != null) {
				StopVoice(0);
				StopVoice(1);
				voices = null;
			}
			if (instance == this) {
				instance = null;
			}
		}
	}
}
