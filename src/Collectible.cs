/*
 * A networked pickup that, only on the state-authority peer, gives one candy to a touching player
 * and despawns itself.
 */
using Fusion;
using UnityEngine;

/// <summary>
/// Toplanabilir şeker: oyuncu değdiğinde bir şeker ekler ve despawn olur.
/// </summary>
public class Collectible : NetworkBehaviour
{
    private bool _taken;

    private void OnTriggerEnter(Collider other)
    {
        if (!HasStateAuthority)
            return;

        if (_taken)
            return;

        if (Object == null || !Object.IsValid)
            return;

        // The collider may sit on a child of the player object.
        var player = other.GetComponent<PlayerMinigame>();
        if (player == null)
            player = other.GetComponentInParent<PlayerMinigame>();
        if (player == null)
            return;

        if (player.MovementLocked)
            return;

        if (GameManager.Instance != null && !GameManager.Instance.AllowsPlayerMove)
            return;

        if (!player.TryAddCandy())
            return;

        // _taken stops later triggers from adding more candy; if TryAddCandy returns false, the
        // pickup stays.
        _taken = true;
        Runner.Despawn(Object);
    }
}
