namespace CaddiesBattle
{
    /// <summary>
    /// Résumé de la récompense gagnée en fin de partie.
    /// </summary>
    public class MatchReward
    {
        /// <summary>
        /// Amounts earned in the match, not running totals.
        /// </summary>
        public int coins;
        public int xp;
        public int levelsGained;
        public string note;
    }
}
