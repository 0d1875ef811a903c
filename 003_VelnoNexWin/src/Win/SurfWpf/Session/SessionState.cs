/*
 * Holds process-wide session flags and profile fields as static properties. Setting GameName also
 * passes the new value to Logs.SetUserName.
 */
namespace VelnoNex.Win;

public static class SessionState
{
    public static bool IsAdmin { get; set; }
    public static bool IsPremiumMember { get; set; }
    public static string GameName { get => _gameName; set { _gameName = value; Logs.SetUserName(value); } }   // 日志上报带上用户名
    private static string _gameName = "游客";
    public static string ForumToken { get; set; } = "";
    public static string ForumUser { get; set; } = "";
    public static string Gender { get; set; } = "male";
}
