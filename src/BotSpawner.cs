/*
 * Clones a caddie count times on a circle around this object, each facing the centre, and turns
 * every clone into a recoloured, slower bot. The source is the assigned caddie, else the first
 * player-controlled one; with neither, Start only logs a warning.
 */
using UnityEngine;

namespace CaddiesBattle
{
    /// Crée trois bots en reprenant l'apparence et les réglages du joueur.
    public class BotSpawner : MonoBehaviour
    {
        public int count = 3;

        [Tooltip("Rayon du cercle de départ (m).")]
        public float radius = 8f;

        [Tooltip("Vitesse maximale des bots par rapport au joueur. En dessous de 1, on peut leur échapper.")]
        public float speedFactor = 0.9f;

        [Tooltip("Caddie à cloner. Laisser vide pour prendre celui du joueur.")]
        public CaddieController source;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private void Start()
        {
            if (source == null)
                source = CaddieController.All.Find(c => c.playerControlled);

            if (source == null)
            {
                Debug.LogWarning("[Caddies Battle] BotSpawner : aucun caddie de joueur à cloner.", this);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Angles are evenly spaced from +Z: with count 3 they are 0°, 120° and 240°.
                float a = i * Mathf.PI * 2f / count;
                Vector3 offset = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius;
                Vector3 pos = transform.position + offset;
                Quaternion rot = Quaternion.LookRotation(transform.position - pos, Vector3.up);

                CaddieController bot = Instantiate(source, pos, rot);
                bot.name = "Bot" + (i + 1);
                bot.playerControlled = false;
                // The clone copies the source's speed, so the default 0.9 leaves bots at 90% of
                // it.
                bot.maxSpeed *= speedFactor;
                bot.gameObject.AddComponent<CaddieBot>();

                // Hues sit mid-slice so no two match: count 3 gives 1/6, 1/2 and 5/6.
                Tint(bot.transform, Color.HSVToRGB((i + 0.5f) / count, 0.55f, 1f));
            }
        }

        private static void Tint(Transform bot, Color color)
        {
            // Une seule couleur par bot, sur toutes ses pièces.
            var block = new MaterialPropertyBlock();
            // A property block changes _BaseColor per renderer without duplicating the shared
            // materials.
            block.SetColor(BaseColor, color);

            foreach (var renderer in bot.GetComponentsInChildren<Renderer>())
                renderer.SetPropertyBlock(block);
        }
    }
}
