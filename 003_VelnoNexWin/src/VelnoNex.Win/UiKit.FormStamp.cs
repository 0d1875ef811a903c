using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelnoNex.Win;

public static partial class UiKit
{
    // ---------------- 表单控件的上下文 / 地址 ----------------

    /// <summary>盖在表单控件 Tag 上的上下文：提交时靠它找回动作、参数、视图和 Tab 序；上屏（UiPage.Add）时再记下格子的作用域。</summary>
    internal sealed record FormStamp(string Act, string Prm, string View, int Tab) { public string Scope { get; init; } = ""; }

    /// <summary>
    /// Overwrites whatever Tag the element had.
    /// </summary>
    public static void StampCtx(FrameworkElement el, string act, string prm, string view, int tab) => el.Tag = new FormStamp(act, prm, view, tab);

    /// <summary>按 StampCtx 盖的上下文拼地址，控件当前的值记在 value 下；Tag 上没有上下文返回空串。</summary>
    public static string StampUrl(object? tag, string value) => tag is FormStamp s ? OnChangeUrl(s.Act, "value", value, s.Prm, s.View, s.Tab, s.Prm) : "";

    /// <summary>控件值变了要走的地址：有 act 就是「act?参数 JSON」（参数里登记 key=值），没有 act 就是 view；都没有返回空串。
    /// prm2 是这一格的参数，没给时退回 prm。</summary>
    public static string OnChangeUrl(string act, string key, string value, string prm, string view, int tab, string prm2)
    {
        // prm2 wins over prm when non-empty. With act "save" the result is "save?" followed by the
        // merged JSON. Without act the view is returned as the address.
        if (act.Length > 0) return act + "?" + UiPage.Merge(prm2.Length > 0 ? prm2 : prm, key, value);
        return view;
    }

    /// <summary>值变了立刻照地址执行（结果念出来）。</summary>
    public static void OnChange(string act, string key, string value, string prm, string view, int tab, string prm2) =>
        UiPage.Run(OnChangeUrl(act, key, value, prm, view, tab, prm2), value, MainWindow.Announce);

    /// <summary>拼进 JSON 字符串里的文字转义（不带两边引号）。</summary>
    public static string Esc(string s) => JsonEncodedText.Encode(s).ToString();

    // 料里的 download 段交给下载器（进度 + 校验 + 收尾）
    static void Download(JsonElement d, Action<string> say) => _ = UpdateDownloader.Download(d, say);

    /// <summary>媒体条上的一个按钮：文字 + 读屏提示，点了执行 act。</summary>
    static UIElement? MediaBtn(string text, string hint, Action act)
    {
        var b = new Button { Content = text };
        Sk(b, "media_button");
        // The screen reader name is the hint, not the visible text.
        AutomationProperties.SetName(b, hint);
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>行按钮没带动作：照行里的 local_app 找本机程序并打开，名字用 local_app_name，没有就用行标题（找不到由 @open_local_app 报出来）。</summary>
    public static void NavigateLocalAppButton(JsonElement r, string fallbackName)
    {
        string name = Str(r, "local_app_name");
        // A missing local_app passes a default JsonElement to Find.
        RunLocal("@open_local_app", JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["path"] = InstalledAppLocator.Find(r.TryGetProperty("local_app", out var la) ? la : default),
            ["name"] = name.Length > 0 ? name : fallbackName,
        }));
    }
}
