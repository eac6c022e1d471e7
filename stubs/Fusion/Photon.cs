// Stands in for the Photon Realtime settings and authentication types Fusion exposes: written
// from this project's callers, not Photon's code. There is no Photon cloud behind them.
namespace Fusion.Photon.Realtime
{
    public sealed class FusionAppSettings
    {
        public string FixedRegion;

        public void CopyTo(FusionAppSettings target)
        {
            if (target != null) target.FixedRegion = FixedRegion;
        }
    }

    public sealed class PhotonAppSettings
    {
        public static PhotonAppSettings Global { get; } = new PhotonAppSettings();

        public FusionAppSettings AppSettings = new FusionAppSettings();
    }
}

namespace Photon.Realtime
{
    public class AuthenticationValues
    {
        public AuthenticationValues(string userId) { UserId = userId; }

        public string UserId { get; set; }
    }
}
