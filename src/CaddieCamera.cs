using UnityEngine;

namespace CaddiesBattle
{
    /// Caméra de poursuite qui suit le caddie sans reprendre ses oscillations.
    ///
    /// Elle regarde le sol, pas l'axe de l'objet : quand le caddie penche, la caméra
    /// reste à l'horizontale au lieu de basculer avec lui.
    public class CaddieCamera : MonoBehaviour
    {
        public Transform target;

        [Header("Cadrage")]
        public float distance = 5f;
        public float height = 2.2f;

        [Tooltip("Hauteur du point visé au-dessus du caddie (m).")]
        public float lookHeight = 1f;

        [Header("Lissage")]
        [Tooltip("Temps mis par la caméra pour se replacer derrière le caddie (s).")]
        public float yawSmoothTime = 0.25f;

        public float positionSmoothTime = 0.08f;

        [Header("Obstacles")]
        public float collisionRadius = 0.3f;
        public LayerMask obstacleMask = ~0;

        private float yaw;
        private float yawVelocity;
        private Vector3 positionVelocity;
        private readonly RaycastHit[] hits = new RaycastHit[8];

        private void Start()
        {
            if (target != null)
                yaw = target.eulerAngles.y;
        }

        private void LateUpdate()
        {
            if (target == null)
                return;

            // Axe avant du caddie, aplati sur le sol : le roulis et le tangage
            // du chargement ne se retrouvent pas dans l'angle de la caméra.
            Vector3 forward = Vector3.ProjectOnPlane(target.forward, Vector3.up);
            // The yaw is frozen while the trolley is on its side or pointing straight up, where
            // the flattened forward axis is meaningless.
            if (target.up.y > 0.4f && forward.sqrMagnitude > 0.01f)
            {
                float wantedYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                yaw = Mathf.SmoothDampAngle(yaw, wantedYaw, ref yawVelocity, yawSmoothTime);
            }

            Vector3 look = target.position + Vector3.up * lookHeight;
            // The offset is rotated by yaw only, so pitch and roll never tilt the camera.
            Vector3 wanted = target.position + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, height, -distance);

            // Un mur entre la caméra et le caddie : on la rapproche.
            wanted = AvoidObstacles(look, wanted);

            transform.position = Vector3.SmoothDamp(transform.position, wanted, ref positionVelocity, positionSmoothTime);
            transform.rotation = Quaternion.LookRotation(look - transform.position, Vector3.up);
        }

        private Vector3 AvoidObstacles(Vector3 from, Vector3 to)
        {
            Vector3 dir = to - from;
            float len = dir.magnitude;
            // If the camera target ever equals the look point, len is zero and this division gives
            // NaN.
            dir /= len;

            // Only the first 8 hits are kept; any beyond that are ignored.
            int n = Physics.SphereCastNonAlloc(from, collisionRadius, dir, hits, len, obstacleMask, QueryTriggerInteraction.Ignore);
            float d = len;

            for (int i = 0; i < n; i++)
            {
                // Moving bodies such as other trolleys are ignored so they do not yank the camera
                // in. A hit at distance 0 means the cast started inside a collider.
                if (hits[i].rigidbody != null || hits[i].distance <= 0f)
                    continue;
                d = Mathf.Min(d, hits[i].distance);
            }

            return from + dir * d;
        }
    }
}
