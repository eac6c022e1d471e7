// Stand-in for Unity's core module (UnityEngine.Camera, Gizmos) and the Cinemachine package
// (com.unity.cinemachine: Unity.Cinemachine): written from this project's callers, not Unity's
// code. State holders only: no view is rendered, Gizmos draw nothing and no Cinemachine rig moves
// a camera.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {


        /// <summary>The first enabled Camera on an active GameObject tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Engine.FindAll<Camera>(false))
                {
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
    }
}

namespace Unity.Cinemachine
{
    using UnityEngine;

    public class CinemachineCamera : MonoBehaviour
    {
        [SerializeField] private Transform m_Follow;
        [SerializeField] private Transform m_LookAt;

        public Transform Follow { get => m_Follow; set => m_Follow = value; }
        public Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
    }

    public class CinemachineFollow : MonoBehaviour
    {
        public Vector3 FollowOffset = new Vector3(0f, 0f, -10f);
    }

    public class CinemachineRotationComposer : MonoBehaviour
    {
    }

    public class CinemachineBrain : MonoBehaviour
    {
    }
}
