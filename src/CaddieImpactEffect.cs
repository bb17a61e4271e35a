using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Ajoute à un caddie des petits nuages de poussière quand il heurte un mur, une borne ou un autre caddie.
    /// Le système de particules est créé depuis ce script : rien à câbler dans la scène.
    /// </summary>
    public class CaddieImpactEffect : MonoBehaviour
    {
        [Tooltip("Vitesse de choc à partir de laquelle un nuage apparaît (m/s).")]
        public float minImpactSpeed = 2f;
        [Tooltip("Vitesse de choc qui donne le plus gros nuage (m/s).")]
        public float maxImpactSpeed = 10f;
        public int minPuffs = 4;
        public int maxPuffs = 14;
        public float puffSize = 0.45f;
        public Color color = Color.white;
        [Tooltip("Matériau des bouffées. Laisser vide pour un rond blanc flou généré automatiquement.")]
        public Material material;

        private ParticleSystem particles;
        private static Material puffMaterial;
        private float lastImpactTime;

        private void Awake()
        {
            particles = CreateParticles();
        }

        public void SetColor(Color newColor)
        {
            color = newColor;
            ParticleSystem.MainModule main = particles.main;
            main.startColor = newColor;
        }

        private void OnCollisionEnter(Collision collision)
        {
            float speed = collision.relativeVelocity.magnitude;
            // Un caddie qui glisse le long d'un mur le heurte à répétition : on ne crache pas un nuage par image.
            if (speed < minImpactSpeed || Time.time - lastImpactTime < 0.1f) return;
            lastImpactTime = Time.time;

            ContactPoint contact = collision.GetContact(0);
            // Example with the defaults: a 6 m/s hit gives an intensity of 0.5 and rounds to 9
            // puffs.
            float intensity = Mathf.InverseLerp(minImpactSpeed, maxImpactSpeed, speed);
            particles.Emit(new ParticleSystem.EmitParams
            {
                position = contact.point,
                applyShapeToPosition = true
            }, Mathf.RoundToInt(Mathf.Lerp(minPuffs, maxPuffs, intensity)));
        }

        /// <summary>
        /// Installe le système de particules sur un enfant du caddie. Si le caddie a déjà le sien (posé dans l'éditeur), on le garde.
        /// </summary>
        private ParticleSystem CreateParticles()
        {
            // The lookup by name is what lets an existing child system be kept; renaming it makes
            // the script add a second one.
            Transform existing = transform.Find("NuageImpact");
            if (existing != null)
            {
                return existing.GetComponent<ParticleSystem>();
            }

            var holder = new GameObject("NuageImpact");
            holder.transform.SetParent(transform, false);

            var ps = holder.AddComponent<ParticleSystem>();
            // Emission is off and playOnAwake is false: the system only shows what Emit sends on
            // impact.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // Le nuage reste à l'endroit du choc quand le caddie repart : en coordonnées locales, il le suivrait.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(puffSize * 0.6f, puffSize * 1.3f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = color;
            // A slightly negative gravity makes the dust rise slowly.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            main.maxParticles = 200;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;

            ParticleSystem.LimitVelocityOverLifetimeModule slow = ps.limitVelocityOverLifetime;
            slow.enabled = true;
            // Puffs are braked toward 0.3 m/s so they burst out and then hang in the air.
            slow.limit = new ParticleSystem.MinMaxCurve(0.3f);
            slow.dampen = 0.15f;

            // Le nuage gonfle très vite puis se résorbe un peu : c'est ce qui le fait "souffler".
            ParticleSystem.SizeOverLifetimeModule grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f),
                new Keyframe(0.25f, 1f),
                new Keyframe(1f, 0.6f)));

            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.8f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            fade.color = gradient;

            ParticleSystemRenderer rendering = holder.GetComponent<ParticleSystemRenderer>();
            rendering.sharedMaterial = material != null ? material : CreatePuffMaterial();
            rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            return ps;
        }

        /// <summary>
        /// Rond blanc flou dessiné une seule fois, mis en cache pour tous les caddies.
        /// </summary>
        public static Material CreatePuffMaterial()
        {
            // The static field shares one texture and one material among all carts; they are built
            // only on the first call.
            if (puffMaterial != null) return puffMaterial;

            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            // Distance is normalised so 1 reaches the edge midpoints; alpha stays full up to 0.75
            // and fades to 0 from there to the edge, and the corners are transparent.
            float centre = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre)) / centre;
                    float alpha = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.75f, 1f, distance));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();

            puffMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = tex
            };
            return puffMaterial;
        }
    }
}
