/*
 * Checks the update_info reply for a patch and hands it to UpdateDownloader on the UI thread.
 * PatchOf accepts a reply only when its download object has a truthy apply_patch. The startup
 * check logs the result and returns false on every path. The manual check reports each outcome
 * through say.
 */
using System.Text.Json;
using System.Windows;

namespace VelnoNex.Win;

/// <summary>
/// 查补丁：和查更新问的是同一个 update_info（带着 updaterApplied = 已装的补丁 id），
/// 回答里的 download 段标了 apply_patch 就是补丁，原样交给 UpdateDownloader 下载、校验、安装。
/// </summary>
internal static class PatchUpdater
{
    /// <summary>启动时查一次：有补丁就交给下载器（接手后程序自己退出，不会回到这里）；没有补丁、查不到或没装上都返回 false，照常放行启动。</summary>
    public static async Task<bool> CheckAndApplyAsync()
    {
        try
        {
            var d = PatchOf(await UiKit.FetchUpdateInfoAsync());
            UiKit.UpdateCheckLog("补丁检查：" + (d is null ? "没有补丁" : "有补丁 " + UiKit.Str(d.Value, "patch_id")));
            if (d is null) return false;
            // Falling through to false lets startup continue whenever the download does not end
            // the process.
            await Install(d.Value, null);
            return false;
        }
        catch (Exception ex)
        {
            UiKit.UpdateCheckLog("补丁检查出错：" + ex.Message);
            return false;
        }
    }

    /// <summary>玩家自己点的检查：结果一定回一句。</summary>
    public static async Task CheckManualAsync(Action<string> say)
    {
        say("正在检查补丁，请稍等");
        try
        {
            var d = PatchOf(await UiKit.FetchUpdateInfoAsync());
            UiKit.UpdateCheckLog("手动检查补丁：" + (d is null ? "没有补丁" : "有补丁 " + UiKit.Str(d.Value, "patch_id")));
            if (d is null) { say("没有新的补丁"); return; }
            await Install(d.Value, say);
        }
        catch (Exception ex)
        {
            UiKit.UpdateCheckLog("手动检查补丁出错：" + ex.Message);
            say("检查补丁失败：" + ex.Message);
        }
    }

    static JsonElement? PatchOf(JsonElement info) =>
        info.ValueKind == JsonValueKind.Object && info.TryGetProperty("download", out var d) && d.ValueKind == JsonValueKind.Object
        && d.TryGetProperty("apply_patch", out var ap) && UiKit.Truthy(ap) ? d : null;

    // 下载器要建进度盒，得在界面线程上跑（启动检查是在后台线程里调进来的）
    static async Task Install(JsonElement d, Action<string>? say)
    {
        var app = Application.Current;
        // Without a running Application there is no dispatcher to run on, so the patch is skipped
        // without a message.
        if (app is null) return;
        // InvokeAsync yields a task wrapping the downloader's task: the outer await reaches the UI
        // thread, and the inner one waits for the download itself.
        await await app.Dispatcher.InvokeAsync(() => UpdateDownloader.Download(d, say));
    }
}
