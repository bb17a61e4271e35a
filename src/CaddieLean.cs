using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Fait vaciller le saucisson du caddie vers l'intérieur des virages et vers l'arrière sous l'accélération.
    ///
    /// À chaque pas physique, le script lit l'accélération du caddie dans son repère et en déduit une inclinaison cible.
    /// Un petit ressort amorti fait suivre cette cible au corps à l'affichage. Quand la vitesse change brutalement (un choc),
    /// le corps reçoit une secousse directe au lieu de suivre l'accélération mesurée.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class CaddieLean : MonoBehaviour
    {
        [Tooltip("Le saucisson. Laisser vide pour le chercher parmi les enfants.")]
        public Transform body;

        [Header("Amplitude")]
        [Tooltip("Degrés d'inclinaison avant/arrière par m/s² d'accélération.")]
        public float pitchPerAcceleration = 1.5f;
        [Tooltip("Degrés d'inclinaison latérale par m/s² en virage.")]
        public float rollPerAcceleration = 0.8f;
        public float maxAngle = 25f;

        [Header("Ressort")]
        [Tooltip("Raideur : plus haut = le saucisson suit plus vite.")]
        public float stiffness = 120f;
        [Tooltip("Amortissement : plus bas = il vacille plus longtemps.")]
        public float damping = 10f;

        [Header("Chocs")]
        [Tooltip("Changement de vitesse en une image physique à partir duquel on considère qu'il y a eu un choc (m/s).")]
        public float impactThreshold = 1.5f;
        [Tooltip("Secousse donnée au saucisson par m/s perdu dans le choc (°/s).")]
        public float impactKick = 60f;

        private Rigidbody rb;
        private Quaternion restRotation;
        private Vector3 lastVelocity;
        private Vector2 target;
        private Vector2 lean;
        private Vector2 leanVelocity;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            if (body == null) body = FindBody();
            if (body == null)
            {
                Debug.LogWarning("[Caddies Battle] CaddieLean : saucisson introuvable, glissez-le dans le champ Body.", this);
                enabled = false;
                return;
            }
            // Orientation de repos du corps par rapport au caddie.
            restRotation = Quaternion.Inverse(transform.rotation) * body.rotation;
        }

        private void FixedUpdate()
        {
            // This is the change of velocity over one physics step, in the cart's local frame,
            // before it is divided by the step.
            Vector3 accel = transform.InverseTransformDirection(rb.linearVelocity - lastVelocity);
            lastVelocity = rb.linearVelocity;

            // Compared before dividing by the time step, so the threshold is a raw change in m/s
            // per step, as its tooltip says.
            if (accel.magnitude > impactThreshold)
            {
                // Choc : on secoue le saucisson tout de suite au lieu de suivre l'accélération.
                leanVelocity += new Vector2(accel.x, -accel.z) * impactKick;
                return;
            }

            accel /= Time.fixedDeltaTime;
            // Braking (negative z) tips the body forward and accelerating tips it back; example: 4
            // m/s² of lateral acceleration gives 3.2° of roll.
            target = Vector2.ClampMagnitude(new Vector2(-accel.x * rollPerAcceleration, -accel.z * pitchPerAcceleration), maxAngle);
        }

        private void LateUpdate()
        {
            // Le ressort avance à la cadence d'affichage, avec un pas borné pour rester stable quand une image traîne.
            float delta = Mathf.Min(Time.deltaTime, 0.033f);
            leanVelocity += ((target - lean) * stiffness - leanVelocity * damping) * delta;
            // The lean may overshoot the target up to 1.5 × maxAngle, so a kick stays visible
            // without turning the body over.
            lean = Vector2.ClampMagnitude(lean + leanVelocity * delta, maxAngle * 1.5f);
            // lean.y drives pitch about x and lean.x drives roll about z, applied between the
            // cart's rotation and the body's rest pose.
            body.rotation = transform.rotation * Quaternion.Euler(lean.y, 0f, lean.x) * restRotation;
        }

        private Transform FindBody()
        {
            foreach (Transform child in GetComponentsInChildren<Transform>())
            {
                string name = child.name.ToLowerInvariant();
                // The first child, depth first, whose name contains one of these words is taken.
                if (child != transform && (name.Contains("saucisson") || name.Contains("character"))) return child;
            }
            return null;
        }
    }
}
