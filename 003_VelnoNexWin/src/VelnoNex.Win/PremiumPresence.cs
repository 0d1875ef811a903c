using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>
/// Server-side premium presence. Reports online and offline state to the server; when going
/// offline and the server returned no audio, a premium member hears the offline cue locally.
/// </summary>
public static class PremiumPresence
{
    private const string OfflineChannel = "premium_offline";

    public static async Task MarkOnlineAsync()
    {
        if (!CanNotify()) return;
        try { await ApiClient.Call("client_online"); } catch { }
    }

    public static async Task NotifyOfflineAsync(bool waitForAudio)
    {
        if (!CanNotify()) return;
        // Read before the server call because IsPremiumMember is cleared below, whatever the call
        // returns.
        bool wasPremium = SessionState.IsPremiumMember;
        bool played = false;
        try
        {
            JsonElement data = await ApiClient.Call("client_offline");
            played = data.TryGetProperty("audio", out JsonElement audio) && audio.ValueKind == JsonValueKind.Object;
        }
        catch { }

        // A failed or throwing call counts as no server audio, so a premium member still hears the
        // cue locally.
        if (!played && wasPremium) played = PlayOfflineLocal();

        SessionState.IsPremiumMember = false;
        // Waits only when a cue actually played, whether from the server or locally.
        if (played && waitForAudio) await Task.Delay(1050);
    }

    private static bool PlayOfflineLocal()
        => AudioBus.Play("eff_premium_offline.ogg", "voice/sfx", 0.8f, false, OfflineChannel, null);

    private static bool CanNotify()
        => !string.IsNullOrWhiteSpace(SessionState.GameName) &&
           SessionState.GameName != "游客";
}
