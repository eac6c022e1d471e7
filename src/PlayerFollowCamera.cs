using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Lokal oyuncu takibi. Sahnede bir CinemachineCamera varsa onu kullanır;
/// yoksa runtime'da basit bir takip kamerası kurar ve hedefi Follow'a set eder.
/// </summary>
public static class PlayerFollowCamera
{
    public static void BindLocalPlayer(Transform target)
    {
        if (target == null)
            return;

        // Inactive cameras are not searched, so a disabled scene camera leads to a new one being
        // created.
        var cinemachineCam = Object.FindFirstObjectByType<CinemachineCamera>();

        if (cinemachineCam == null)
        {
            // Bir kamera objesi yoksa runtime'da basit bir tane kuruyoruz.
            var camGo = new GameObject("PlayerFollowCamera");
            cinemachineCam = camGo.AddComponent<CinemachineCamera>();
            var follow = camGo.AddComponent<CinemachineFollow>();
            // Sits 3.5 units above and 8 behind the target; the rotation composer keeps it aimed
            // at the player.
            follow.FollowOffset = new Vector3(0f, 3.5f, -8f);
            camGo.AddComponent<CinemachineRotationComposer>();
        }

        cinemachineCam.Follow = target;
        cinemachineCam.LookAt = target;
        Debug.Log($"PlayerFollowCamera: local oyuncu bağlandı {target.name}");
    }
}
