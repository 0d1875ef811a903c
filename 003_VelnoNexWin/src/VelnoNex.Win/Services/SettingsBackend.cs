using System.Text.Json;

namespace VelnoNex.Win;

/// <summary>设置后端：一项设置改了，就把 {key: 值} 交服务端 settings_set 保存，回话念出来。</summary>
public static class SettingsBackend
{
    /// <summary>
    /// Sends a one-key object per change; the reply is spoken through Announce.
    /// </summary>
    public static void SetValue(string key, string value) =>
        _ = UiKit.RunAct("settings_set", JsonSerializer.Serialize(new Dictionary<string, string> { [key] = value }), MainWindow.Announce);
}
