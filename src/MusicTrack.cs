/*
 * Identifies which background music plays: menu, matchmaking or match.
 */
namespace CaddiesBattle
{
    public enum MusicTrack { Menu, Matchmaking, Game }
}
