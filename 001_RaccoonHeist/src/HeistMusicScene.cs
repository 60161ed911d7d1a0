/*
 * Asks the shared music player to play this scene's playlist when the scene starts, creating the
 * player from the prefab only if none exists yet.
 */
using UnityEngine;

namespace RaccoonHeist {
	// Required by scenes that choose music: creates or reuses the one persistent player.
	[DisallowMultipleComponent]
	public sealed class HeistMusicScene : MonoBehaviour {
		public HeistMusicPlayer PlayerPrefab;
		public HeistMusicPlaylist Playlist;
		private HeistMusicPlayer player;

		public float Volume {
			// Without a player, reads the saved setting with the player's same 0.8 default.
			get => player != null ? player.Volume : Mathf.Clamp01(PlayerPrefs.GetFloat(HeistMusicPlayer.VolumeKey, 0.8f));
			set {
				PlayerPrefs.SetFloat(HeistMusicPlayer.VolumeKey, Mathf.Clamp01(value));
				if (player != null) player.Volume = value;
			}
		}

		private void Start() {
			if (PlayerPrefab == null) {
				Debug.LogError("Music scene needs its persistent Music Player prefab.", this);
				return;
			}
			player = HeistMusicPlayer.Acquire(PlayerPrefab);
			// A null Playlist makes the player fade its current music to silence.
			player.Play(Playlist);
		}
	}
}
