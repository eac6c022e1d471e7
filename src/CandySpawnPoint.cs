using UnityEngine;

/// <summary>
/// Şeker spawn noktası işaretçisi.
/// </summary>
public class CandySpawnPoint : MonoBehaviour
{
    /// <summary>
    /// Draws a marker only; the point has no runtime behaviour of its own.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, 0.25f);
    }
}
