/*
 * Defines a playlist asset holding tracks plus volume, crossfade, shuffle and output settings, and
 * a MusicSequence that deals its tracks one at a time. The sequence fills a bag with each distinct
 * valid clip, shuffles the bag when asked, and hands tracks out until it runs dry, then refills
 * it. The last played clip name is read from PlayerPrefs under the playlist's history key, so the
 * first shuffled run after a restart can avoid repeating it.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace RaccoonHeist {
	// Reusable, local-only music policy. Tracks are assets; play history is not.
	[CreateAssetMenu(menuName = "Raccoon Heist/Audio/Music Playlist", fileName = "MusicPlaylist")]
	public sealed class HeistMusicPlaylist : ScriptableObject {
		[Serializable] public sealed class Track {
			public AudioClip Clip;
			[Range(0, 1)] public float Volume = 1;
			public bool Enabled = true;
		}
		[SerializeField, HideInInspector] private string identity;
		/// <summary>
		/// Falls back to the asset name when no identity is stored.
		/// </summary>
		internal string HistoryKey => "Heist.Music.Last." + (string.IsNullOrEmpty(identity) ? name : identity);
		[Tooltip("Overall level, multiplied by each track's volume and the player's Music setting.")]
		[Range(0, 1)] public float Volume = 0.6f;
		[Min(0)] public float CrossfadeSeconds = 2.5f;
		public bool Shuffle = true;
		public AudioMixerGroup Output;
		public Track[] Tracks = Array.Empty<Track>();
	}

	internal sealed class MusicSequence {
		private readonly HeistMusicPlaylist playlist;
		private readonly System.Random random;
		private readonly System.Collections.Generic.List<HeistMusicPlaylist.Track> bag = new System.Collections.Generic.List<HeistMusicPlaylist.Track>();
		private readonly System.Collections.Generic.HashSet<AudioClip> unique = new System.Collections.Generic.HashSet<AudioClip>();
		private int cursor;
		private AudioClip last;
		private string lastName;

		public MusicSequence(HeistMusicPlaylist playlist, System.Random random) {
			this.playlist = playlist;
			this.random = random;
			lastName = PlayerPrefs.GetString(playlist.HistoryKey, "");
		}
		private static bool Valid(HeistMusicPlaylist.Track track) => track != null && track.Enabled && track.Clip != null && track.Clip.length > 0.1f
			&& track.Clip.loadState != AudioDataLoadState.Failed;
		/// <summary>
		/// Compares the clip itself once one has been dealt; before that, only the name saved by an
		/// earlier session is known.
		/// </summary>
		private bool MatchesLast(AudioClip clip) => last != null ? clip == last : clip.name == lastName;
		public HeistMusicPlaylist.Track Next() {
			// Pass 0 drains the current bag; when the bag is empty it is refilled and pass 1 deals
			// from the fresh bag, so a null result means no valid track exists.
			for (int pass = 0; pass < 2; pass++) {
				while (cursor < bag.Count) {
					HeistMusicPlaylist.Track track = bag[cursor++];
					// Validity is checked again on draw because a track may have been disabled or
					// failed to load since the bag was filled.
					if (!Valid(track)) {
						continue;
					}
					last = track.Clip;
					lastName = last.name;
					return track;
				}
				bag.Clear();
				unique.Clear();
				cursor = 0;
				foreach (HeistMusicPlaylist.Track track in playlist.Tracks ?? Array.Empty<HeistMusicPlaylist.Track>()) {
					// A clip listed more than once keeps only its first entry, with that entry's
					// volume.
					if (Valid(track) && unique.Add(track.Clip)) {
						bag.Add(track);
					}
				}
				if (!playlist.Shuffle) {
					continue;
				}
				// Fisher-Yates shuffle over the whole bag.
				for (int index = bag.Count - 1; index > 0; index--) {
					int other = random.Next(index + 1);
					(bag[index], bag[other]) = (bag[other], bag[index]);
				}
				// For two+ unique tracks, start the next run away from the previous
				// one. A same-track replay is deliberately allowed at a one-song set.
				if (bag.Count > 1 && MatchesLast(bag[0].Clip)) {
					// Example: shuffled [A, C, B] with A last played becomes [C, A, B]; if no
					// other entry differs from the last clip, the order stays.
					for (int other = 1; other < bag.Count; other++) {
						if (!MatchesLast(bag[other].Clip)) {
							(bag[0], bag[other]) = (bag[other], bag[0]);
							break;
						}
					}
				}
			}
			return null;
		}
	}
}
