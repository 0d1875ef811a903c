using System.Text.Json.Serialization;

namespace VelnoNex.Win;

/// <summary>应用自身</summary>
public static class AppInfo
{
    /// <summary>当前版本，取自程序集</summary>
    public static string Version { get; }
        = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
}
