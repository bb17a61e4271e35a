/*
 * Holds the product settings asset and resolves which scene the lobby's Play button should open.
 */
using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Réglages du produit, visibles et modifiables dans l'Inspecteur.
    /// Une seule instance, dans Assets/Resources/ConfigJeu.asset : le serveur local et le
    /// binaire dédié pourront la charger pareil, sans réécrire les scènes.
    /// </summary>
    public class GameConfig : ScriptableObject
    {
        public const string ResourceName = "ConfigJeu";

        [Tooltip("Scène lancée par le bouton Jouer du lobby.")]
        public string arenaScene;

        /// <summary>
        /// Uses the configured scene only when the asset loads, the name is non-empty and the scene
        /// can be loaded; in any other case it returns the fallback.
        /// </summary>
        public static string ArenaSceneOr(string fallback)
        {
            var cfg = Resources.Load<GameConfig>(ResourceName);
            return cfg != null && !string.IsNullOrEmpty(cfg.arenaScene)
                && Application.CanStreamedLevelBeLoaded(cfg.arenaScene)
                ? cfg.arenaScene
                : fallback;
        }
    }
}
