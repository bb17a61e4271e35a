using UnityEngine;

namespace CaddiesBattle
{
    // Fait tourner l'objet pour previsualiser les cosmetiques.
    public class Turntable : MonoBehaviour
    {
        [Tooltip("Vitesse de rotation (°/s).")]
        public float speed = 25f;

        void Update()
        {
            // Unscaled time keeps the preview turning when Time.timeScale is zero.
            transform.Rotate(0f, speed * Time.unscaledDeltaTime, 0f, Space.World);
        }
    }
}
