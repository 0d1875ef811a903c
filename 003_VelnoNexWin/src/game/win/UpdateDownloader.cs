/*
 * Downloads an update package described by a JSON "download" object into a local file while an
 * overlay shows a bar and a percentage line, then optionally checks a SHA-256 digest and runs a
 * finishing step. Apply either passes that object to Download or hands the data to
 * UiKit.ApplyOpen. Download resolves the URL and destination, builds the overlay, and streams the
 * body in 64 KB chunks into ProgressState. ProgressState updates the bar and text, and raises an
 * automation value event and a spoken message at each new 10% step. After success, the patch and
 * exit options install and then shut the app down; otherwise the overlay closes, done_act runs and
 * the file may be opened.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VelnoNex.Win;

/// <summary>
/// 把更新包下载到本地（进度 + 可选 SHA-256 校验），完成后做收尾动作。
///   done_act           下载成功后执行的动作，支持 {file}
///   exit_when_done     完成后启动安装程序并自动关闭应用
///   apply_patch + patch_id + target_version   下载/校验成功后一次性安装补丁
/// </summary>
internal static class UpdateDownloader
{
    /// <summary>检查返回的 download 段 → 下载（进度盒）→ 完成收尾。</summary>
    public static async Task Apply(JsonElement data, Action<string>? say = null)
    {
        // Only an object with an object-valued "download" property starts a download; any other
        // shape, including a string "download", goes to UiKit.ApplyOpen.
        if (data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("download", out var d) && d.ValueKind == JsonValueKind.Object)
            await Download(d, say);
        else
            UiKit.ApplyOpen(data, say);
    }

    public static async Task Download(JsonElement d, Action<string>? say = null)
    {
        var url0 = Str(d, "url");
        // A missing or non-string url returns before any overlay is shown.
        if (url0.Length == 0) return;
        var url = url0.StartsWith("http://") || url0.StartsWith("https://")
            ? url0
            : ApiClient.GameBase.TrimEnd('/') + (url0.StartsWith("/") ? url0 : "/" + url0);

        var to = Str(d, "to");
        // Destination precedence is apply_patch, then managed_update, then the given "to", then
        // the user's Downloads folder.
        if (Truthy(Get(d, "apply_patch")))
        {
            var pid = Str(d, "patch_id");
            if (pid.Length == 0) pid = DateTime.Now.ToString("yyyyMMddHHmmss");
            to = PatchInstaller.PackagePath(pid);
        }
        else if (Truthy(Get(d, "managed_update")))
        {
            var update = Path.Combine(AppPaths.UpdateDir(), "auto");
            Directory.CreateDirectory(update);
            // GetFileName drops any directory part of managed_name, so the file stays inside the
            // update/auto folder.
            var name = Path.GetFileName(Str(d, "managed_name"));
            if (name.Length == 0) name = "win_setup.exe";
            to = Path.Combine(update, name);
        }
        else if (to.Length == 0)
        {
            var name = Str(d, "file_name");
            var path = url.Split('?', '#')[0];
            if (name.Length == 0) name = path[(path.LastIndexOf('/') + 1)..];
            if (name.Length == 0) name = "update.bin";
            to = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%\\Downloads"), name);
        }
        // Expansion runs for every branch, so a server-given "to" may contain %VAR% references.
        to = Environment.ExpandEnvironmentVariables(to);

        var title = Str(d, "title");
        if (title.Length == 0) title = "正在下载更新";
        var say2 = say ?? MainWindow.Announce;
        // Starts at "1%" because ProgressState never shows less than 1.
        var pct = new TextBlock { Text = "1%" };
        UiKit.Sk(pct, "download_pct");

        var bar = new ProgressBar { Minimum = 0, Maximum = 100 };
        UiKit.Sk(bar, "download_bar");
        MakeContinuousProgressBar(bar);
        AutomationProperties.SetName(bar, "下载进度");
        AutomationProperties.SetHelpText(bar, title);
        // Live announcements of the text are off; spoken progress comes only through say2 in 10%
        // steps.
        AutomationProperties.SetLiveSetting(pct, AutomationLiveSetting.Off);

        var body = new StackPanel();
        UiKit.Sk(body, "download_body");
        var head = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        UiKit.Sk(head, "download_title");
        bar.Margin = new Thickness(0, 14, 0, 10);
        pct.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(head);
        body.Children.Add(bar);
        body.Children.Add(pct);

        var panel = new Border { Child = body };
        UiKit.Sk(panel, "download");
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.Margin = new Thickness(24);
        MainWindow.ShowOverlay(panel, false);

        var progress = new ProgressState(bar, pct, say2);
        // Shows 1% with no total before the response headers arrive.
        progress.Begin(0);
        say2(title);

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // ResponseHeadersRead lets the body be read as a stream chunk by chunk instead of
            // buffered whole.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? -1;
            var expected = Math.Max(0, Num(d, "size", 0));
            // A missing Content-Length (-1) falls back to a positive "size" field; if neither
            // exists, progress stays at 1% until Finish.
            if (total <= 0 && expected > 0) total = expected;
            progress.Begin(total);

            var dir = Path.GetDirectoryName(to);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = File.Create(to))
            {
                var buf = new byte[64 * 1024];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n);
                    got += n;
                    // Called for every chunk, but ProgressState.Apply returns early unless the
                    // whole percent changes.
                    progress.Update(got, total);
                }
            }

            // Forces 100% even when the total was unknown.
            progress.Finish();

            // The expected digest is trimmed and lowercased to match the lowercase hex produced
            // below.
            var sha = Str(d, "sha256").Trim().ToLowerInvariant();
            if (sha.Length > 0)
            {
                // The error is kept and rethrown after the read stream is disposed, so it reaches
                // the outer catch and is shown as a download failure.
                Exception? hashError = null;
                await using (var f = File.OpenRead(to))
                {
                    try
                    {
                        var digest = await SHA256.HashDataAsync(f);
                        if (Convert.ToHexString(digest).ToLowerInvariant() != sha)
                        {
                            try { File.Delete(to); } catch { }
                            throw new InvalidDataException("更新包校验失败");
                        }
                    }
                    catch (Exception ex)
                    {
                        hashError = ex;
                    }
                }
                if (hashError is not null) throw hashError;
            }

            // Patch mode hands the package to PatchInstaller, then ends the process through
            // Shutdown with Environment.Exit as a second attempt; nothing after this runs.
            if (Truthy(Get(d, "apply_patch")))
            {
                pct.Text = "下载完成，请不要操作，正在准备安装…";
                await Task.Delay(120);
                await MainWindow.AnnounceAsync("下载完成，请不要操作，正在准备安装。");
                PatchInstaller.PrepareAndLaunch(to, Str(d, "patch_id"), Str(d, "target_version"));
                await Task.Delay(500);
                try { System.Windows.Application.Current?.Shutdown(); } catch { }
                try { Environment.Exit(0); } catch { }
                return;
            }

            // Same exit sequence as the patch path, but the downloaded file is launched as an
            // installer after the app exits.
            if (Truthy(Get(d, "exit_when_done")))
            {
                pct.Text = "下载完成，请不要操作，正在准备安装…";
                await Task.Delay(120);
                await MainWindow.AnnounceAsync("下载完成，请不要操作，正在准备安装。");
                UiKit.LaunchInstallerAfterExit(to);
                await Task.Delay(500);
                try { System.Windows.Application.Current?.Shutdown(); } catch { }
                try { Environment.Exit(0); } catch { }
                return;
            }

            pct.Text = "下载完成";
            await MainWindow.AnnounceAsync("下载完成");
            UiKit.CloseOverlay();

            var act = Str(d, "done_act");
            if (act.Length > 0)
            {
                try
                {
                    // Builds the JSON argument by hand, doubling backslashes only: C:\a\x.exe
                    // becomes {"file":"C:\\a\\x.exe"}.
                    var arg = "{\"file\":\"" + to.Replace("\\", "\\\\") + "\"}";
                    await UiKit.RunAct(act, arg, say2);
                }
                catch { }
            }
            if (Truthy(Get(d, "open_when_done"))) UiKit.OpenUrl(to);
        }
        catch (Exception ex)
        {
            // Any failure, including a status error or digest mismatch, is shown in the percent
            // line and spoken; the overlay is not closed here.
            pct.Text = "下载失败：" + ex.Message;
            say2("下载失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Holds the last shown percent and the highest 10% steps already signalled, so each step is
    /// reported once.
    /// </summary>
    private sealed class ProgressState
    {
        private readonly ProgressBar _bar;
        private readonly TextBlock _text;
        private readonly Action<string> _say;
        private int _value;
        /// <summary>
        /// Highest tens bucket for which an automation value event was raised.
        /// </summary>
        private int _notifiedBucket;
        /// <summary>
        /// Highest tens bucket already spoken through _say.
        /// </summary>
        private int _announcedBucket;
        private long _received;
        private long _total;

        public ProgressState(ProgressBar bar, TextBlock text, Action<string> say)
        {
            _bar = bar;
            _text = text;
            _say = say;
        }

        public void Begin(long total)
        {
            _total = total;
            Apply(1);
        }

        public void Update(long received, long total)
        {
            _received = received;
            // A non-positive total keeps the one given to Begin.
            if (total > 0) _total = total;
            Apply(ComputeProgress(received, _total));
        }

        public void Finish() => Apply(100);

        private void Apply(int value)
        {
            // Values are clamped to 1..100 and a repeat of the current value does nothing.
            value = Math.Clamp(value, 1, 100);
            var old = _value;
            if (value == old) return;
            _value = value;
            _bar.Value = value;
            // E.g. 524288 of 1048576 bytes gives "50%（512 KB / 1024 KB）"; with no total only the
            // received KB appear.
            _text.Text = value + "%（" + (_received / 1024) + " KB" +
                         (_total > 0 ? " / " + (_total / 1024) + " KB）" : "）");

            // The event fires only when the tens digit rises, e.g. 9→10 or 99→100, never twice in
            // one bucket.
            var notifyBucket = value / 10;
            if (notifyBucket > _notifiedBucket)
            {
                _notifiedBucket = notifyBucket;
                try
                {
                    var peer = UIElementAutomationPeer.FromElement(_bar) ??
                               UIElementAutomationPeer.CreatePeerForElement(_bar);
                    peer?.RaisePropertyChangedEvent(
                        RangeValuePatternIdentifiers.ValueProperty,
                        (double)old,
                        (double)value);
                }
                catch { }
            }

            var announceBucket = value / 10;
            // 100% is not spoken here because completion is announced separately; a jump from 18%
            // to 35% speaks only "已下载 30%".
            if (value < 100 && announceBucket > _announcedBucket)
            {
                _announcedBucket = announceBucket;
                _say("已下载 " + announceBucket * 10 + "%");
            }
        }
    }

    private static int ComputeProgress(long received, long total)
    {
        // Unknown total gives 1 rather than 0, matching the 1..100 range used by Apply.
        if (total <= 0) return 1;
        // E.g. 333 of 1000 bytes gives 33; a body larger than the expected total is clamped to
        // 100.
        return Math.Clamp((int)Math.Floor(received * 100.0 / total), 1, 100);
    }

    private static void MakeContinuousProgressBar(ProgressBar bar)
    {
        // A plain template whose PART_Track and PART_Indicator parts let ProgressBar size the
        // indicator from its value; colours come from the CardBorder and Accent resources.
        var root = new FrameworkElementFactory(typeof(Grid));
        var track = new FrameworkElementFactory(typeof(Border), "PART_Track");
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        track.SetResourceReference(Border.BackgroundProperty, "CardBorder");

        var indicator = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        indicator.SetResourceReference(Border.BackgroundProperty, "Accent");

        root.AppendChild(track);
        root.AppendChild(indicator);
        bar.Template = new ControlTemplate(typeof(ProgressBar)) { VisualTree = root };
        bar.IsIndeterminate = false;
    }

    /// <summary>
    /// A missing key yields a default element with Undefined kind, which Truthy treats as false.
    /// </summary>
    private static JsonElement Get(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;

    private static string Str(JsonElement e, string key)
    {
        // Non-string values such as numbers or null read as an empty string.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) &&
            v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Strings count as true only when exactly "1", "true", "True" or "yes"; "TRUE" or "on" are
    /// false.
    /// </summary>
    private static bool Truthy(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.GetDouble() != 0,
        JsonValueKind.String => v.GetString() is "1" or "true" or "True" or "yes",
        _ => false
    };

    /// <summary>
    /// Fractions are truncated; a missing or non-number value, such as "size" sent as a string,
    /// gives dft.
    /// </summary>
    private static int Num(JsonElement e, string key, int dft) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) &&
        v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : dft;
}
