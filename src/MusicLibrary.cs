using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Les musiques du jeu, posées dans Resources pour que le lecteur les retrouve partout.
    /// </summary>
    public class MusicLibrary : ScriptableObject
    {
        /// <summary>
        /// Must match the asset name inside a Resources folder, or the player finds no library.
        /// </summary>
        public const string ResourceName = "Musiques";

        public AudioClip menu;
        public AudioClip matchmaking;
        public AudioClip game;

        /// <summary>
        /// Any unknown track, including Menu, gives the menu clip.
        /// </summary>
        public AudioClip Get(MusicTrack track)
        {
            switch (track)
            {
                case MusicTrack.Matchmaking: return matchmaking;
                case MusicTrack.Game: return game;
                default: return menu;
            }
        }
    }
}
