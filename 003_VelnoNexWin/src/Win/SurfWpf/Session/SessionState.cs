namespace VelnoNex.Win;

public static class SessionState
{
    public static bool IsAdmin { get; set; }
    public static bool IsPremiumMember { get; set; }
    public static string GameName { get; set; } = "游客";
    public static string ForumToken { get; set; } = "";
    public static string ForumUser { get; set; } = "";
    public static string Gender { get; set; } = "male";
}
