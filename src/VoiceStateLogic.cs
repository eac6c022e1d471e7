/// <summary>
/// Blocks transmission when publishing is barred or muted; otherwise open mic or held push-to-talk
/// transmits.
/// </summary>
public static class VoiceStateLogic
{
    public static bool ComputeShouldTransmit(bool canPublish, bool userMuted, VoiceMicMode mode, bool pushToTalkHeld)
    {
        if (!canPublish || userMuted) return false;
        return mode == VoiceMicMode.OpenMic || pushToTalkHeld;
    }
}
