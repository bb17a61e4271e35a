using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CaddiesBattle
{
    /// <summary>
    /// Retour au salon avec Échap depuis n'importe quel écran : en pleine recherche de partie,
    /// en attente, ou au milieu d'une manche. Présent partout grâce à DontDestroyOnLoad.
    /// </summary>
    public class ReturnToLobby : MonoBehaviour
    {
        public const string LobbyScene = "Lobby";
        public const string TitleScene = "MainMenu";

        /// <summary>
        /// Runs after the first scene loads; unlike MusicPlayer, nothing here stops a second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            GameObject guard = new GameObject("ReturnToLobby");
            guard.AddComponent<ReturnToLobby>();
            DontDestroyOnLoad(guard);
        }

        private void Update()
        {
            // Keyboard.current is null when no keyboard is connected.
            if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame)
                return;

            string scene = SceneManager.GetActiveScene().name;
            // On the title or lobby screen Escape does nothing.
            if (scene == LobbyScene || scene == TitleScene)
                return;

            // Le salon doit exister : les tests de scène allègent le build sans le lobby.
            if (!Application.CanStreamedLevelBeLoaded(LobbyScene))
                return;

            // The session is left without waiting for it to finish before the lobby starts
            // loading.
            NetSession.Leave();
            SceneLoader.Load(LobbyScene);
        }
    }
}
