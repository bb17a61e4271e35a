using UnityEngine;
using UnityEngine.SceneManagement;

namespace CaddiesBattle
{
    public class MainMenu : MonoBehaviour
    {
        [Tooltip("Nom de la scène à charger avec le bouton Jouer.")]
        public string gameScene = "Lobby";

        [Tooltip("Titre à faire respirer. Facultatif.")]
        public RectTransform title;
        public float titlePulse = 0.03f;
        public float titleTilt = 2f;

        // Animation du titre : lui donner vie pendant que le menu attend.
        private void Update()
        {
            // Without a title assigned the animation does nothing.
            if (title == null) return;
            // Unscaled time keeps the title moving even if the game is paused with a time scale of
            // zero.
            float t = Time.unscaledTime;
            // With titlePulse 0.03 the scale swings between 0.97 and 1.03, about one cycle every
            // 3.1 seconds.
            title.localScale = Vector3.one * (1f + Mathf.Sin(t * 2f) * titlePulse);
            title.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.3f) * titleTilt);
        }

        /// <summary>Attachez cette méthode au bouton Jouer du menu.</summary>
        public void Play()
        {
            SceneManager.LoadScene(gameScene);
        }

        /// <summary>Attachez cette méthode au bouton Quitter du menu.</summary>
        public void Quit()
        {
            Application.Quit();
        }
    }
}
