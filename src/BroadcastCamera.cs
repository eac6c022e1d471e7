/*
 * Marks the broadcast camera pose in a scene and finds it at runtime. FindBest first searches the
 * map root held by MapLoader for a BroadcastCamera, or else an object named YayinKamerasi. Failing
 * that, it takes any BroadcastCamera in the open scenes that is not runtime-spawned, and it
 * activates whatever it returns. DestroyStrays removes the runtime-spawned markers, and the gizmo
 * methods draw a sphere and frustum at the marker.
 */
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Sahnede elle konan yayın kamerası noktası. Editörde bir kez yerleştirip
/// sahneye bırakın; yönetici (ve spectator) kamerası bu noktayı kullanır.
/// </summary>
public class BroadcastCamera : MonoBehaviour
{
    [Tooltip("Gizmo görüş açısı.")]
    [Range(30f, 90f)]
    public float gizmoFov = 55f;

    /// <summary>Yedek/geçici kamera için; bu işaretliyken FindBest aday sayılmaz.</summary>
    [HideInInspector] public bool runtimeSpawned = false;

    public static Transform FindBest()
    {
        var loader = FindFirstObjectByType<MapLoader>();
        if (loader != null && loader.LoadedRoot != null)
        {
            var marker = FindInRoot(loader.LoadedRoot);
            if (marker != null)
            {
                marker.gameObject.SetActive(true);
                return marker;
            }
        }

        // The fallback returns the first eligible marker in unsorted order, so with several
        // markers the choice is not fixed.
        foreach (var br in FindObjectsByType<BroadcastCamera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (br == null || br.runtimeSpawned)
                continue;
            br.gameObject.SetActive(true);
            return br.transform;
        }

        return null;
    }

    private static Transform FindInRoot(GameObject root)
    {
        // Inactive children count too.
        var br = root.GetComponentInChildren<BroadcastCamera>(true);
        if (br != null)
            return br.transform;
        return FindNamed(root.transform, "YayinKamerasi");
    }

    private static Transform FindNamed(Transform root, string name)
    {
        if (root.name == name)
            return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindNamed(root.GetChild(i), name);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>Eski runtime yedek kameralarını kaldırır.</summary>
    public static void DestroyStrays()
    {
        foreach (var br in FindObjectsByType<BroadcastCamera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (br != null && br.runtimeSpawned)
                Destroy(br.gameObject);
        }
    }

    void OnDrawGizmos()
    {
        DrawFrust(new Color(0.20f, 0.75f, 1.00f, 0.90f));
    }

    void OnDrawGizmosSelected()
    {
        DrawFrust(new Color(1f, 0.85f, 0.2f, 1f));
    }

    private void DrawFrust(Color color)
    {
        Gizmos.color = color;
        Gizmos.DrawSphere(transform.position, 0.25f);
        // The matrix puts the frustum at the marker's pose; the frustum spans 0.4 to 25 units at a
        // 16:9 aspect.
        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
        Gizmos.DrawFrustum(Vector3.zero, gizmoFov, 25f, 0.4f, 16f / 9f);
    }
}
