// Stand-in for Unity's physics, kept plain: written from this project's callers, not Unity's code.
// The ground under a point is the highest axis-aligned BoxCollider top below it; an enabled
// trigger SphereCollider touching a CharacterController sends OnTriggerEnter once per entry.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        internal bool Live => m_Enabled && !_destroyed && gameObject.activeInHierarchy && !gameObject._isAsset;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
    }

    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float stepOffset = 0.3f;

        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        /// <summary>
        /// Moves by the motion; a move that ends at or under the ground below the feet stops on it.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            Vector3 end = start + motion;
            float foot = center.y - height * 0.5f;
            CollisionFlags flags = CollisionFlags.None;
            isGrounded = false;
            // Only the ground under the feet is checked here. Walls, ceilings and every collider
            // other than a box top are passed through, so Sides and Above are never returned.
            // Unity's Move, by contrast, collides with any collider in the way.
            if (Physics.GroundBelow(new Vector3(end.x, start.y + foot + stepOffset, end.z), out float top) && end.y + foot <= top)
            {
                end.y = top - foot;
                isGrounded = true;
                flags = CollisionFlags.Below;
            }
            transform.position = end;
            velocity = Time.deltaTime > 0f ? (end - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> s_touching = new HashSet<(int, int)>();

        /// <summary>The highest top of a solid BoxCollider whose footprint holds the point and which lies below it.</summary>
        internal static bool GroundBelow(Vector3 point, out float top)
        {
            bool found = false;
            top = float.NegativeInfinity;
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.Live || box.isTrigger) continue;
                Bounds(box, out Vector3 min, out Vector3 max);
                if (point.x < min.x || point.x > max.x || point.z < min.z || point.z > max.z) continue;
                if (max.y > point.y + 0.001f || max.y <= top) continue;
                top = max.y;
                found = true;
            }
            return found;
        }

        private static void Bounds(BoxCollider box, out Vector3 min, out Vector3 max)
        {
            // Rotation is ignored: the box is taken as axis-aligned in world space. In Unity, a
            // BoxCollider turns with its transform.
            Vector3 c = box.transform.TransformPoint(box.center);
            Vector3 s = box.transform.lossyScale;
            Vector3 half = new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z)) * 0.5f;
            min = c - half;
            max = c + half;
        }

        internal static void StepTriggers()
        {
            var now = new HashSet<(int, int)>();
            var entered = new List<(SphereCollider, CharacterController)>();
            CharacterController[] controllers = Object.FindObjectsByType<CharacterController>(FindObjectsSortMode.None);
            foreach (SphereCollider sphere in Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None))
            {
                if (!sphere.Live || !sphere.isTrigger) continue;
                Vector3 s = sphere.transform.lossyScale;
                float r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                Vector3 c = sphere.transform.TransformPoint(sphere.center);
                foreach (CharacterController cc in controllers)
                {
                    if (!cc.Live) continue;
                    Vector3 mid = cc.transform.TransformPoint(cc.center);
                    float half = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
                    float y = Mathf.Clamp(c.y, mid.y - half, mid.y + half);
                    Vector3 nearest = new Vector3(mid.x, y, mid.z);
                    if ((c - nearest).sqrMagnitude > (r + cc.radius) * (r + cc.radius)) continue;
                    var key = (sphere.GetInstanceID(), cc.GetInstanceID());
                    now.Add(key);
                    if (!s_touching.Contains(key)) entered.Add((sphere, cc));
                }
            }
            // Only new contacts are reported here; staying in contact or leaving sends nothing.
            // Unity also sends OnTriggerStay and OnTriggerExit.
            s_touching.Clear();
            s_touching.UnionWith(now);
            foreach (var (sphere, cc) in entered)
            {
                SendTrigger(sphere.gameObject, cc);
                SendTrigger(cc.gameObject, sphere);
            }
        }

        private static void SendTrigger(GameObject go, Collider other)
        {
            if (go == null || other == null) return;
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            {
                // Disabled behaviours get nothing here, whereas Unity also sends trigger messages
                // to disabled MonoBehaviours.
                if (b.isActiveAndEnabled) Engine.Send(b, "OnTriggerEnter", other);
            }
        }

        internal static void Reset() => s_touching.Clear();
    }
}
