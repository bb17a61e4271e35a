using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CaddiesBattle
{
    /// <summary>
    /// Physique et pilotage du caddie.
    ///
    /// Quatre roues à suspension sondent le sol et portent le caddie. Le moteur et le frein agissent dans le plan du sol, une
    /// force d'adhérence appliquée juste sous le centre de masse annule la glisse latérale, et le volant fait tourner le caddie
    /// autour de son axe vertical. Pendant un dérapage, l'adhérence baisse et le caddie tourne plus vite.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class CaddieController : MonoBehaviour
    {
        /// <summary>Tous les caddies actifs du niveau.</summary>
        public static readonly List<CaddieController> All = new List<CaddieController>();

        [Header("Pilotage")]
        [Tooltip("Coché : piloté au clavier ou à la manette. Décoché : piloté par un autre script (bot) via SetInput.")]
        public bool playerControlled = true;

        [Tooltip("Coché : le caddie reste freiné sur place (compte à rebours, fin de manche).")]
        public bool inputLocked;

        /// <summary>Décoché, le caddie n'est plus ni piloté ni soumis aux rebonds.</summary>
        [System.NonSerialized]
        public bool simulated = true;

        [Header("Vitesse")]
        [Tooltip("Vitesse maximale en marche avant (m/s).")]
        public float maxSpeed = 12f;
        [Tooltip("Vitesse maximale en marche arrière (m/s).")]
        public float maxReverseSpeed = 3f;
        [Tooltip("Accélération (m/s²).")]
        public float acceleration = 7f;
        [Tooltip("Décélération au freinage (m/s²).")]
        public float brakeDeceleration = 10f;
        [Tooltip("Ralentissement naturel quand on relâche l'accélérateur (1/s). Plus bas = plus d'inertie.")]
        public float rollingDrag = 0.6f;

        [Header("Direction")]
        [Tooltip("Vitesse de rotation à basse vitesse (°/s).")]
        public float turnRateLowSpeed = 200f;
        [Tooltip("Vitesse de rotation à vitesse maximale (°/s). 135°/s à 12 m/s ≈ 5 m de rayon.")]
        public float turnRateHighSpeed = 135f;
        [Tooltip("Vitesse à partir de laquelle la direction est pleinement efficace (m/s).")]
        public float fullSteerSpeed = 2f;
        [Tooltip("Rapidité avec laquelle le caddie atteint la rotation demandée (1/s).")]
        public float steerResponse = 10f;

        [Header("Adhérence")]
        [Tooltip("Rapidité avec laquelle la glisse latérale est annulée (1/s).")]
        public float grip = 8f;
        [Tooltip("Accélération latérale maximale que les roues peuvent encaisser (m/s²). Au-delà, le caddie glisse.")]
        public float maxGripAcceleration = 25f;
        [Tooltip("Hauteur sous le centre de masse où s'applique l'adhérence (m). Plus haut = le caddie penche et se renverse plus facilement.")]
        public float rollLeverage = 0.05f;

        [Header("Dérapage")]
        [Tooltip("Adhérence pendant le dérapage (1/s).")]
        public float driftGrip = 2.5f;
        [Tooltip("Multiplicateur de rotation pendant le dérapage.")]
        public float driftTurnMultiplier = 1.4f;

        [Header("Suspension")]
        [Tooltip("Points d'ancrage des quatre roues. Laisser vide pour les générer depuis le BoxCollider.")]
        public Transform[] wheelPoints;
        public float wheelRadius = 0.1f;
        public float suspensionRestLength = 0.25f;
        public float springStrength = 4000f;
        public float springDamper = 400f;
        public LayerMask groundMask = ~0;

        [Header("Rebond")]
        [Tooltip("Part de la vitesse du choc renvoyée en arrière. 0 = aucun rebond, 1 = repart aussi vite qu'il est arrivé.")]
        public float bounciness = 0.6f;
        [Tooltip("Petit saut vers le haut pendant le rebond, en part de la vitesse du choc.")]
        public float bounceLift = 0.15f;
        [Tooltip("Vitesse de choc en dessous de laquelle il n'y a pas de rebond (m/s).")]
        public float minBounceSpeed = 2f;
        [Tooltip("Vitesse de choc au-delà de laquelle le rebond n'augmente plus (m/s).")]
        public float maxBounceSpeed = 12f;

        [Header("Stabilité et récupération")]
        public Vector3 centerOfMass = new Vector3(0f, 0.45f, 0f);
        [Tooltip("Temps passé renversé avant la remise sur roues automatique (s).")]
        public float autoRecoverDelay = 1.5f;
        [Tooltip("Hauteur sous laquelle le caddie est considéré comme tombé et réapparaît à son point de départ.")]
        public float fallHeight = -15f;

        private Rigidbody rb;
        private InputAction moveAction;
        private InputAction brakeAction;
        private InputAction driftAction;
        private InputAction recoverAction;
        private Vector3 groundNormal = Vector3.up;
        private float flippedTimer;

        /// <summary>Commande venue d'un autre script (bot). Entre -1 et 1.</summary>
        private Vector2 externalMove;
        private bool externalBrake;
        private bool externalDrift;

        private Vector3 spawnPosition;
        private Quaternion spawnRotation;

        /// <summary>Vitesse dans l'axe du caddie. Positive en marche avant.</summary>
        public float ForwardSpeed { get; private set; }

        /// <summary>Nombre de roues qui touchent le terrain.</summary>
        public int GroundedWheels { get; private set; }

        /// <summary>Vrai si au moins deux roues touchent le terrain. En dessous, le caddie a décollé.</summary>
        public bool IsGrounded => GroundedWheels >= 2;

        /// <summary>Vrai quand on glisse volontairement : touche de dérapage tenue en roulant, au sol.</summary>
        public bool IsDrifting { get; private set; }

        /// <summary>Vrai si le caddie est couché sur le flanc ou à l'envers.</summary>
        public bool IsFlipped { get; private set; }

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            rb.centerOfMass = centerOfMass;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            if (wheelPoints == null || wheelPoints.Length == 0)
            {
                wheelPoints = CreateWheelPoints();
            }

            moveAction = new InputAction("Move", InputActionType.Value);
            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");
            moveAction.AddBinding("<Gamepad>/leftStick");

            brakeAction = new InputAction("Brake", InputActionType.Button);
            brakeAction.AddBinding("<Keyboard>/space");
            brakeAction.AddBinding("<Gamepad>/buttonSouth");

            driftAction = new InputAction("Drift", InputActionType.Button);
            driftAction.AddBinding("<Keyboard>/leftShift");
            driftAction.AddBinding("<Gamepad>/rightShoulder");

            recoverAction = new InputAction("Recover", InputActionType.Button);
            recoverAction.AddBinding("<Keyboard>/r");
            recoverAction.AddBinding("<Gamepad>/buttonNorth");
        }

        private void Start()
        {
            // Read in Start, after Awake on every object, so the spawn point is where the cart
            // stands when the level begins.
            spawnPosition = rb.position;
            spawnRotation = rb.rotation;

            if (playerControlled) Cosmetics.ApplyEquipped(transform);
        }

        private void OnEnable()
        {
            All.Add(this);
            moveAction.Enable();
            brakeAction.Enable();
            driftAction.Enable();
            recoverAction.Enable();
        }

        private void OnDisable()
        {
            // The static list only holds enabled carts.
            All.Remove(this);
            moveAction.Disable();
            brakeAction.Disable();
            driftAction.Disable();
            recoverAction.Disable();
        }

        private void OnDestroy()
        {
            moveAction.Dispose();
            brakeAction.Dispose();
            driftAction.Dispose();
            recoverAction.Dispose();
        }

        private void Update()
        {
            // Read in Update because WasPressedThisFrame follows display frames and would miss
            // presses if it were read in FixedUpdate.
            if (simulated && playerControlled && recoverAction.WasPressedThisFrame())
            {
                Recover();
            }
        }

        private void FixedUpdate()
        {
            if (!simulated)
            {
                return;
            }

            Vector2 input = playerControlled ? moveAction.ReadValue<Vector2>() : externalMove;
            // Clamping the magnitude keeps a diagonal on the keyboard from pushing beyond a full
            // stick.
            input = Vector2.ClampMagnitude(input, 1f);
            bool braking = playerControlled ? brakeAction.IsPressed() : externalBrake;
            bool drifting = playerControlled ? driftAction.IsPressed() : externalDrift;

            // The lock wins over any player or bot input, so the cart stays braked even if
            // SetInput keeps being called.
            if (inputLocked)
            {
                input = Vector2.zero;
                braking = true;
                drifting = false;
            }

            // The suspension runs first because it sets groundNormal and GroundedWheels, which the
            // drive, grip and steering read in this same step.
            ApplySuspension();

            // Le pilotage se fait dans le plan du sol.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, groundNormal).normalized;
            // Cross(normal, forward) points to the cart's right in Unity's left-handed frame, and
            // it is already unit length because both inputs are unit and at right angles.
            Vector3 right = Vector3.Cross(groundNormal, forward);

            ForwardSpeed = Vector3.Dot(rb.linearVelocity, forward);
            // Drifting needs more than fullSteerSpeed, so holding the key while nearly stopped
            // never lowers grip.
            IsDrifting = IsGrounded && drifting && Mathf.Abs(ForwardSpeed) > fullSteerSpeed;

            if (IsGrounded)
            {
                // Moins il y a de roues au sol, moins le caddie accroche.
                float traction = (float)GroundedWheels / wheelPoints.Length;
                ApplyDrive(input.y, braking, forward, traction);
                ApplyGrip(right, traction);
                ApplySteering(input.x);
            }

            UpdateFlipRecovery();

            // Checked after the forces so a cart that has fallen is put back before the next step;
            // Respawn clears its speed.
            if (rb.position.y < fallHeight)
            {
                Respawn();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!simulated) return;

            // Les contacts venus du dessous (sol, rampes) ne font pas rebondir.
            Vector3 normal = collision.GetContact(0).normal;
            // Normals steeper than about 45° from vertical count as walls; 0.7 is near cos 45°.
            if (normal.y > 0.7f) return;

            float speed = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));
            if (speed < minBounceSpeed) return;

            // Example with the defaults: a 20 m/s hit is capped to 12 and, against a wall, throws
            // the cart back at 12 × 0.6 = 7.2 m/s and up at 12 × 0.15 = 1.8 m/s.
            speed = Mathf.Min(speed, maxBounceSpeed);

            // Un objet plus léger que le caddie le fait moins rebondir ; un décor sans rigidbody compte plein pot.
            float massRatio = collision.rigidbody == null ? 1f : Mathf.Clamp01(collision.rigidbody.mass / rb.mass);

            // The horizontal part of the normal is used, so a tilted contact never bounces the
            // cart down; a contact whose normal is straight down gives a zero vector and only the
            // lift remains.
            Vector3 rebound = (Vector3.ProjectOnPlane(normal, Vector3.up).normalized * bounciness + Vector3.up * bounceLift) * (speed * massRatio);
            rb.AddForce(rebound, ForceMode.VelocityChange);
        }

        /// <summary>Commande le caddie depuis un autre script. Doit être appelé avant FixedUpdate.</summary>
        public void SetInput(Vector2 move, bool brake, bool drift)
        {
            externalMove = move;
            externalBrake = brake;
            externalDrift = drift;
        }

        /// <summary>Remet le caddie à son point de départ, à l'arrêt.</summary>
        public void Respawn()
        {
            rb.position = spawnPosition;
            rb.rotation = spawnRotation;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            flippedTimer = 0f;
        }

        /// <summary>
        /// Chaque roue sonde le terrain vers le bas depuis son point d'ancrage. La longueur totale que ces tirs peuvent parcourir
        /// est wheelRadius + suspensionRestLength. Quand un tir touche le sol, la force p = ((X - D) * k) - (v * d) repousse le caddie
        /// pour que la roue revienne à sa hauteur libre, où elle ne pousse plus.
        /// </summary>
        private void ApplySuspension()
        {
            // A ray only hits within wheelRadius + suspensionRestLength, so compression runs from
            // 0 at the tip to maxLength when the anchor sits on the ground; with the defaults,
            // 0.35 m, a 0.1 m compression gives 400 N before damping.
            float maxLength = suspensionRestLength + wheelRadius;
            Vector3 up = transform.up;
            Vector3 normalSum = Vector3.zero;
            GroundedWheels = 0;

            foreach (Transform wheel in wheelPoints)
            {
                if (!Physics.Raycast(wheel.position, -up, out RaycastHit hit, maxLength, groundMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // On ignore le corps du caddie lui-même et les surfaces trop pentues pour porter une roue.
                if (hit.rigidbody == rb || Vector3.Dot(hit.normal, Vector3.up) < 0.3f)
                {
                    continue;
                }

                float compression = maxLength - hit.distance;
                // Positive when the anchor moves up along the cart's axis, so the damper subtracts
                // force while the cart rises and adds it while it sinks.
                float closingSpeed = Vector3.Dot(rb.GetPointVelocity(wheel.position), up);
                float force = (compression * springStrength) - (closingSpeed * springDamper);

                // The spring only pushes: a negative result would glue the wheel to the ground as
                // the cart lifts off.
                if (force > 0f)
                {
                    rb.AddForceAtPosition(up * force, wheel.position);
                }

                normalSum += hit.normal;
                GroundedWheels++;
            }

            // The normals are summed unweighted, so on a crest the plane is the average of the
            // slopes seen; with no wheel down the plane falls back to world up.
            groundNormal = GroundedWheels > 0 ? normalSum.normalized : Vector3.up;
        }

        private void ApplyDrive(float throttle, bool braking, Vector3 forward, float traction)
        {
            Vector3 accel = Vector3.zero;

            // Le freinage s'oppose à la vitesse, sans jamais la faire changer de sens.
            if (braking || (throttle < -0.1f && ForwardSpeed > 0.5f))
            {
                Vector3 planeVelocity = Vector3.ProjectOnPlane(rb.linearVelocity, groundNormal);
                float speed = planeVelocity.magnitude;
                if (speed > 0.01f)
                {
                    // Braking is capped at speed / fixedDeltaTime so one step can at most stop the
                    // cart: with 0.3 m/s and a step of 0.02 s the cap is 15 m/s², above the 10
                    // m/s² braking, so full braking applies.
                    accel = -(planeVelocity / speed) * Mathf.Min(brakeDeceleration, speed / Time.fixedDeltaTime);
                }
            }
            else if (throttle > 0.1f)
            {
                // Past maxSpeed the engine simply stops pushing; nothing slows the cart back down
                // except the other forces.
                if (ForwardSpeed < maxSpeed)
                {
                    accel = forward * (acceleration * throttle);
                }
            }
            else if (throttle < -0.1f)
            {
                if (ForwardSpeed > -maxReverseSpeed)
                {
                    accel = forward * (acceleration * throttle);
                }
            }
            else
            {
                // Coasting removes rollingDrag of the forward speed each second: at 10 m/s and
                // 0.6, that is 6 m/s².
                accel = -forward * (ForwardSpeed * rollingDrag);
            }

            rb.AddForce(accel * traction, ForceMode.Acceleration);
        }

        private void ApplyGrip(Vector3 right, float traction)
        {
            float lateralSpeed = Vector3.Dot(rb.linearVelocity, right);
            float gripValue = IsDrifting ? driftGrip : grip;
            // L'accélération latérale que les roues peuvent fournir est bornée : au-delà, le caddie glisse.
            float accel = Mathf.Clamp(-lateralSpeed * gripValue, -maxGripAcceleration, maxGripAcceleration);

            // La force est appliquée juste au-dessous du centre de masse. En virage, ce couple incline le caddie ;
            // poussé trop fort, il le fait basculer et le caddie se renverse.
            Vector3 applicationPoint = rb.worldCenterOfMass - transform.up * rollLeverage;
            // Multiplied by the mass because ForceMode.Force is used at a point, so the same
            // lateral acceleration is reached whatever the cart weighs.
            rb.AddForceAtPosition(right * (accel * traction * rb.mass), applicationPoint, ForceMode.Force);
        }

        private void ApplySteering(float steer)
        {
            float speedRatio = Mathf.Clamp01(Mathf.Abs(ForwardSpeed) / maxSpeed);
            // Example: at 6 m/s out of 12 the rate lies halfway, 167.5°/s, converted to rad/s to
            // match angularVelocity.
            float turnRate = Mathf.Lerp(turnRateLowSpeed, turnRateHighSpeed, speedRatio) * Mathf.Deg2Rad;

            if (IsDrifting)
            {
                turnRate *= driftTurnMultiplier;
            }

            // En dessous de quelques m/s, la direction perd de son effet : pas de pirouette sur place. En marche arrière, elle s'inverse.
            float authority = Mathf.Clamp01(Mathf.Abs(ForwardSpeed) / fullSteerSpeed);
            // The dead zone of 0.1 m/s keeps the direction from flickering around zero speed.
            float direction = ForwardSpeed < -0.1f ? -1f : 1f;

            float target = steer * turnRate * authority * direction;
            float current = Vector3.Dot(rb.angularVelocity, transform.up);
            // Acts as a damped servo on the yaw rate; with steer 0 it also cancels any spin about
            // the cart's up axis.
            rb.AddTorque(transform.up * ((target - current) * steerResponse), ForceMode.Acceleration);
        }

        private void UpdateFlipRecovery()
        {
            // Below 0.4 the cart's up leans more than about 66° from vertical.
            IsFlipped = Vector3.Dot(transform.up, Vector3.up) < 0.4f;
            flippedTimer = IsFlipped ? flippedTimer + Time.fixedDeltaTime : 0f;

            // The timer resets on any step where the cart is upright, so only a continuous flip of
            // autoRecoverDelay triggers a recovery.
            if (flippedTimer >= autoRecoverDelay)
            {
                Recover();
            }
        }

        /// <summary>Remet le caddie sur ses roues sans changer son cap, un peu au-dessus de sa position, à l'arrêt.</summary>
        public void Recover()
        {
            Vector3 heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (heading.sqrMagnitude < 0.01f)
            {
                // Le nez regarde presque à la verticale : c'est l'axe haut du caddie qui donne le cap.
                heading = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            }

            // Lifted by 0.5 m so the righted cart does not start inside the ground it was lying
            // on.
            rb.position += Vector3.up * 0.5f;
            rb.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            flippedTimer = 0f;
        }

        /// <summary>
        /// Génère les quatre points de roue aux coins du bas du BoxCollider, ou d'une boîte par défaut s'il n'y en a pas.
        /// </summary>
        private Transform[] CreateWheelPoints()
        {
            // Default box used when the object has no BoxCollider.
            Vector3 center = new Vector3(0f, 0.55f, 0f);
            Vector3 size = new Vector3(0.6f, 0.5f, 1f);

            if (TryGetComponent(out BoxCollider box))
            {
                center = box.center;
                size = box.size;
            }

            // The corners are pulled in by 0.02 m sideways and 0.08 m along the length so the rays
            // start inside the box outline.
            float halfWidth = size.x * 0.5f - 0.02f;
            // The anchors sit on the bottom face of the box, so the rays start at the underside of
            // the cart.
            float wheelY = center.y - size.y * 0.5f;
            float halfForward = size.z * 0.5f - 0.08f;

            Vector3[] offsets =
            {
                new Vector3(-halfWidth, wheelY, halfForward),
                new Vector3(halfWidth, wheelY, halfForward),
                new Vector3(-halfWidth, wheelY, -halfForward),
                new Vector3(halfWidth, wheelY, -halfForward)
            };

            var result = new Transform[offsets.Length];
            for (int i = 0; i < offsets.Length; i++)
            {
                var point = new GameObject("Roue" + i).transform;
                point.SetParent(transform, false);
                point.localPosition = offsets[i];
                result[i] = point;
            }

            return result;
        }

        private void OnDrawGizmosSelected()
        {
            if (wheelPoints == null)
            {
                return;
            }

            Gizmos.color = Color.yellow;
            foreach (Transform wheel in wheelPoints)
            {
                if (wheel == null)
                {
                    continue;
                }
                Gizmos.DrawLine(wheel.position, wheel.position - transform.up * (suspensionRestLength + wheelRadius));
            }
        }
    }
}
