/*
 * Editor marker for a player spawn position, drawn as a cyan wire sphere.
 */
using UnityEngine;

/// <summary>
/// Oyuncu spawn noktası işaretçisi.
/// </summary>
public class PlayerSpawnPoint : MonoBehaviour
{
    [Tooltip("0-3. Boş bırakılırsa sahnedeki sıraya bakılır.")]
    public int index = 0;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, 0.4f);
    }
}
