/*
 * Drives a CaddieController each physics step through SetInput. It idles while flipped,
 * periodically picks a random other caddie from CaddieController.All and aims at that caddie's
 * predicted position, or at its spawn point when there is none. Being stuck triggers a short
 * reverse, missing ground ahead sends it home slowly, and otherwise it drives flat out, drifting
 * on sharp turns.
 */
using UnityEngine;

namespace CaddiesBattle
{
    /// Fait rouler un caddie vers une cible tirée au hasard (joueur ou autre bot),
    /// en anticipant sa vitesse pour intercepter.
    [RequireComponent(typeof(CaddieController))]
    public class CaddieBot : MonoBehaviour
    {
        [Tooltip("Durée pendant laquelle le bot garde la même cible (s).")]
        public float retargetInterval = 5f;

        [Tooltip("Angle vers la cible à partir duquel le bot braque à fond (°).")]
        public float fullSteerAngle = 40f;

        [Tooltip("Angle vers la cible à partir duquel le bot dérape (°).")]
        public float driftAngle = 60f;

        [Tooltip("Temps d'anticipation de la position de la cible (s).")]
        public float leadTime = 0.3f;

        private CaddieController controller;
        private CaddieController target;
        private Rigidbody targetBody;
        private Vector3 home;

        /// <summary>
        /// Starts at zero, so the first FixedUpdate picks a target.
        /// </summary>
        private float retargetTimer;
        private float stuckTimer;
        private float reverseTimer;

        private void Awake() => controller = GetComponent<CaddieController>();

        private void Start() => home = transform.position;

        private void FixedUpdate()
        {
            if (controller.IsFlipped)
            {
                controller.SetInput(Vector2.zero, false, false);
                return;
            }

            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f || target == null || !target.isActiveAndEnabled)
                PickTarget();

            // Example: target at (10, 0, 0) moving at (0, 0, 5) m/s, leadTime 0.3, gives aim (10,
            // 0, 1.5).
            Vector3 aim = target != null
                ? target.transform.position + targetBody.linearVelocity * leadTime
                : home;

            float steer = SteerToward(aim, out float angle);

            // Coincé (mur ou un autre caddie) : on recule un peu.
            stuckTimer = Mathf.Abs(controller.ForwardSpeed) < 0.5f ? stuckTimer + Time.fixedDeltaTime : 0f;
            // Below 0.5 m/s for over 1.2 s, the bot reverses for 1 s; the stuck timer keeps
            // counting meanwhile.
            if (stuckTimer > 1.2f) { stuckTimer = 0f; reverseTimer = 1f; }

            if (reverseTimer > 0f)
            {
                reverseTimer -= Time.fixedDeltaTime;
                controller.SetInput(new Vector2(-steer, -1f), false, false);
                return;
            }

            // Vide devant : on repart vers le centre plutôt que de tomber.
            if (VoidAhead())
            {
                steer = SteerToward(home, out _);
                // Above 3 m/s it brakes with no throttle, otherwise it creeps at half throttle.
                bool brake = controller.ForwardSpeed > 3f;
                controller.SetInput(new Vector2(steer, brake ? 0f : 0.5f), brake, false);
                return;
            }

            // Drift only when the target is over 60° off-axis and the caddie exceeds 6 m/s.
            bool drift = Mathf.Abs(angle) > driftAngle && controller.ForwardSpeed > 6f;
            controller.SetInput(new Vector2(steer, 1f), false, drift);
        }

        /// Braquage (entre -1 et 1) pour pointer vers `point`.
        private float SteerToward(Vector3 point, out float angle)
        {
            Vector3 local = transform.InverseTransformPoint(point);
            // Angle is 0° straight ahead and positive to the right; with fullSteerAngle 40, 20°
            // gives steer 0.5 and anything past 40° saturates.
            angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            return Mathf.Clamp(angle / fullSteerAngle, -1f, 1f);
        }

        private bool VoidAhead()
        {
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // The probe starts 1 m up and 2 m ahead plus half the forward speed, so 10 m/s looks 7
            // m ahead; reversing counts as zero speed.
            Vector3 from = transform.position + Vector3.up + forward * (2f + Mathf.Max(controller.ForwardSpeed, 0f) * 0.5f);
            return !Physics.Raycast(from, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
        }

        private void PickTarget()
        {
            // Default hold varies between 3.5 and 6.5 s.
            retargetTimer = retargetInterval * Random.Range(0.7f, 1.3f);
            target = null;

            // L'un des autres caddies, s'il y en a au moins un.
            int others = CaddieController.All.Count - 1;
            if (others <= 0)
                return;

            // pick indexes the other caddies only: with four in All, pick 1 takes the second one
            // that is not this caddie.
            int pick = Random.Range(0, others);
            foreach (CaddieController caddie in CaddieController.All)
            {
                if (caddie == controller)
                    continue;
                if (pick-- == 0)
                {
                    target = caddie;
                    targetBody = caddie.GetComponent<Rigidbody>();
                    break;
                }
            }
        }
    }
}
