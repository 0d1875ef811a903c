using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelnoNex.Win;

/// <summary>API 调用：/api/call</summary>
public static class ApiClient
{
    public static bool IsLocal => false;
    public static string LocalBuildLabel => "";
    public static string GameBase { get; } = "https://game.example";
    public static string LastMsg { get; private set; } = "";
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan }; // 超时改按 action 逐次传

    // quiet/silent：不播报回包里的话；statusUpdates：记 LastMsg；requireAuth：没登录直接失败；
    // retry/allowBusyRetry：连不上/服务器忙时重试；playSound：没 sound_auto 也播回包音效；long_：长超时；timeoutSec 同 timeoutSeconds
    public static async Task<JsonElement> Call(string action, object? prms = null, int timeoutSeconds = 15, bool applySideEffects = true,
        bool quiet = false, bool silent = false, bool statusUpdates = true, bool requireAuth = false, bool retry = true, bool allowBusyRetry = true,
        bool playSound = false, bool long_ = false, int? timeoutSec = null)
    {
        if (requireAuth && (string.IsNullOrEmpty(SessionState.GameName) || SessionState.GameName == "游客"))
            throw new ApiException("请先登录");
        JsonObject bodyP;
        try
        {
            // prms is round-tripped through JSON so that any object, anonymous type or dictionary
            // becomes an editable JsonObject. If prms serializes to something that is not an
            // object, or fails to serialize, it is replaced by an empty object.
            bodyP = JsonNode.Parse(JsonSerializer.Serialize(prms ?? new Dictionary<string, object?>()))
                    as JsonObject ?? new JsonObject();
        }
        catch { bodyP = new JsonObject(); }

        // 总是自动带当前用户的游戏名（避免不同操作器用了错的名字）
        try
        {
            var curName = bodyP["name"];
            // name is filled in only when it is missing or empty, and never with the guest name. A
            // name supplied by the caller is kept.
            if (curName == null || string.IsNullOrEmpty(curName.ToString()))
            {
                if (!string.IsNullOrEmpty(SessionState.GameName) && SessionState.GameName != "游客")
                    bodyP["name"] = SessionState.GameName;
            }
            // 账号相关操作自动带 token（避免服务端把登录状态当成 guest）
            if (!bodyP.ContainsKey("token") && !string.IsNullOrEmpty(SessionState.ForumToken))
                bodyP["token"] = SessionState.ForumToken;
            // Each default below is added only if the caller did not set that key, so explicit
            // params always win.
            if (!bodyP.ContainsKey("ver")) bodyP["ver"] = AppInfo.Version;
            if (!bodyP.ContainsKey("patch_id")) bodyP["patch_id"] = PatchCompletion.LatestAppliedId();
            // 每次请求都带 OS 和本机名
            if (!bodyP.ContainsKey("os")) bodyP["os"] = "Windows " + Environment.OSVersion.Version;
            if (!bodyP.ContainsKey("model")) bodyP["model"] = Environment.MachineName;
            if (!bodyP.ContainsKey("devname")) bodyP["devname"] = Environment.MachineName;
        }
        catch { }
        // The wire body is always {"action": ..., "params": {...}}.
        var bodyStale = JsonSerializer.Serialize(new Dictionary<string, object?> { ["action"] = action, ["params"] = bodyP });
        var content = new StringContent(bodyStale, System.Text.Encoding.UTF8, "application/json");

        // The timeout has a floor: 5 seconds, or 60 when long_ is set. timeoutSec replaces
        // timeoutSeconds but cannot go below the floor. For example, the default gives 15,
        // timeoutSeconds 2 gives 5, and long_ with 30 gives 60.
        HttpResponseMessage? res = null; int secs = Math.Max(long_ ? 60 : 5, timeoutSec ?? timeoutSeconds);
        // One token covers every attempt and the retry delays, so secs is the total budget for the
        // call, not a per-attempt limit.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(secs)))
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    res = await Http.PostAsync(GameBase + "/api/call", content, cts.Token);
                    res.EnsureSuccessStatusCode(); break;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw new ApiException("等了 " + secs + " 秒服务器还没回，请重试", true);
                }
                catch (Exception e)
                {
                    // 服务器回了错误状态码算「忙」，其余算连不上
                    if (attempt < 2 && (e is HttpRequestException { StatusCode: not null } ? allowBusyRetry : retry)) { try { await Task.Delay(1200, cts.Token); } catch { } if (!cts.IsCancellationRequested) continue; }
                    var er = e.Message;
                    if (er.Contains("不知道这样的主机") || er.Contains("No such host") || er.Contains("Name or service not known"))
                        er = "域名解析不了（DNS 抽风）。等几秒再试；还不行就把电脑的 DNS 换成 223.5.5.5";
                    throw new ApiException("无法连接服务器：" + er, true);
                }
            }
        }
        // res is non-null here because the loop only exits through break after a successful
        // status.
        using var doc = JsonDocument.Parse(await res!.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        // Success needs code == 0 and a data property. Anything else becomes ApiException with Net
        // = false, so callers can tell a server refusal from a network failure. A non-numeric code
        // throws from GetInt32 instead.
        if (root.TryGetProperty("code", out var c) && c.GetInt32() == 0 &&
            root.TryGetProperty("data", out var data))
        {
            // LastMsg is reset to "" when msg is absent, so an earlier message does not linger.
            if (statusUpdates) LastMsg = root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";

            if (applySideEffects)
            {
                // Page actions and quiet/silent calls pass suppressVoice, which blocks both "say"
                // and voice playback.
                var pageTts = quiet || silent || UsesPageTts(action);
                var disp = System.Windows.Application.Current?.Dispatcher;
                // Side effects touch WPF objects, so they run on the UI thread. Invoke blocks, so
                // they finish before Call returns.
                if (disp != null && !disp.CheckAccess())
                    disp.Invoke(() => ApplySideEffects(data, pageTts, playSound));
                else
                    ApplySideEffects(data, pageTts, playSound);
            }

            // Clone is required because doc is disposed when the method exits, and data would
            // otherwise point into a freed document.
            return data.Clone();
        }

        throw new ApiException(root.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
            ? msg.GetString() ?? "请求失败"
            : "请求失败", net: false);
    }

    public static bool UsesPageTts(string action)
    {
        // The prefix match is ordinal, so it is case-sensitive.
        return action.StartsWith("farm_", StringComparison.Ordinal)
            || action.StartsWith("ranch_", StringComparison.Ordinal)
            || action.StartsWith("pond_", StringComparison.Ordinal)
            || action.StartsWith("activity_", StringComparison.Ordinal);
    }

    public static string PageTtsText(string action, JsonElement data, string fallback)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }

        // tts is returned only when it is a non-blank string. Anything else yields fallback.
        if (data.TryGetProperty("tts", out var tts)
            && tts.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(tts.GetString()))
        {
            return tts.GetString()!;
        }

        return fallback;
    }

    // sfx + voice 一起播：音效立刻，人声等音效响完再读（不叠拍）。
    private static void PlaySfxVoice(JsonElement data, bool suppressVoice)
    {
        // Returns "" for a non-object element, a missing key, or a non-string value.
        static string S(JsonElement e, string k)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var p)
               ? (p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "") : "";
        try
        {
            var vpack = S(data, "voice_pack");
            var singleVoice = suppressVoice ? "" : S(data, "voice");
            var voiceSeq = new List<string>();
            // voice_seq entries can be plain strings, objects with "key", or objects with an
            // integer "number" that is expanded through Sound.NumberKeys. "key" wins over
            // "number". Other entries are skipped.
            if (!suppressVoice && data.TryGetProperty("voice_seq", out var vq) && vq.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in vq.EnumerateArray())
                {
                    if (e.ValueKind == JsonValueKind.String)
                    {
                        var key = e.GetString() ?? "";
                        if (key.Length > 0) voiceSeq.Add(key);
                    }
                    else if (e.ValueKind == JsonValueKind.Object)
                    {
                        var key = S(e, "key");
                        if (key.Length > 0)
                        {
                            voiceSeq.Add(key);
                            continue;
                        }
                        if (e.TryGetProperty("number", out var num) && num.ValueKind == JsonValueKind.Number && num.TryGetInt64(out var n))
                        {
                            voiceSeq.AddRange(Sound.NumberKeys(n));
                        }
                    }
                }
            }

            // v1.3.0.16：优先播放完整 SFX key 清单，实现连续复合命令音效；旧 sfx 作为兜底。
            var sfxKeys = new List<string>();
            // A non-empty sfx array takes precedence, and the method returns at the end of that
            // branch. An array holding no usable strings falls to the path below, where S reads it
            // as "".
            if (data.TryGetProperty("sfx", out var sfxKeysEl) && sfxKeysEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in sfxKeysEl.EnumerateArray())
                {
                    if (e.ValueKind == JsonValueKind.String)
                    {
                        var key = e.GetString() ?? "";
                        if (key.Length > 0) sfxKeys.Add(key);
                    }
                }
            }

            if (sfxKeys.Count > 0)
            {
                var total = Sound.PlaySfxKeys(sfxKeys);
                // The voice waits total ms so it starts after the effects end. When total is 0,
                // the voice plays at once. The timer stops on its first tick, so it fires only
                // once.
                if (!suppressVoice && (voiceSeq.Count > 0 || singleVoice.Length > 0) && total > 0)
                {
                    var t2 = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(total)
                    };
                    t2.Tick += (_, _) =>
                    {
                        t2.Stop();
                        try
                        {
                            // voice_seq is preferred over a single voice. A sequence with no pack
                            // uses "system".
                            if (voiceSeq.Count > 0) Sound.PlaySequence(voiceSeq, vpack.Length > 0 ? vpack : "system");
                            else if (singleVoice.Length > 0) PlayVoice(singleVoice, vpack);
                        }
                        catch { }
                    };
                    t2.Start();
                }
                else
                {
                    if (!suppressVoice)
                    {
                        if (voiceSeq.Count > 0)
                        {
                            Sound.PlaySequence(voiceSeq, vpack.Length > 0 ? vpack : "system");
                        }
                        else if (singleVoice.Length > 0)
                        {
                            PlayVoice(singleVoice, vpack);
                        }
                    }
                }
                return;
            }

            var sfx = S(data, "sfx");
            // Returns when there is no effect and no voice allowed to play.
            if (sfx.Length == 0 && (suppressVoice || (voiceSeq.Count == 0 && singleVoice.Length == 0))) return;
            if (sfx.Length > 0)
            {
                int total = Sound.PlaySfxMs(sfx);
                if (!suppressVoice && (voiceSeq.Count > 0 || singleVoice.Length > 0) && total > 0)
                {
                    var t = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(total)
                    };
                    t.Tick += (_, _) =>
                    {
                        t.Stop();
                        try
                        {
                            if (voiceSeq.Count > 0) Sound.PlaySequence(voiceSeq, vpack.Length > 0 ? vpack : "system");
                            else if (singleVoice.Length > 0) PlayVoice(singleVoice, vpack);
                        }
                        catch { }
                    };
                    t.Start();
                }
                else
                {
                    if (!suppressVoice)
                    {
                        if (voiceSeq.Count > 0)
                        {
                            Sound.PlaySequence(voiceSeq, vpack.Length > 0 ? vpack : "system");
                        }
                        else if (singleVoice.Length > 0)
                        {
                            PlayVoice(singleVoice, vpack);
                        }
                    }
                }
            }
            else
            {
                if (!suppressVoice)
                {
                    if (voiceSeq.Count > 0)
                    {
                        Sound.PlaySequence(voiceSeq, vpack.Length > 0 ? vpack : "system");
                    }
                    else if (singleVoice.Length > 0)
                    {
                        PlayVoice(singleVoice, vpack);
                    }
                }
            }
        }
        catch { }
    }

    private static void PlayVoice(string key, string pack)
    {
        if (key.Length == 0) return;
        // With a pack, the key is played as a one-item sequence. Without one, it goes through
        // PlayPlayer.
        if (pack.Length > 0) Sound.PlaySequence(new[] { key }, pack);
        else Sound.PlayPlayer(key);
    }

    private static void ApplySideEffects(JsonElement data, bool suppressVoice, bool playSound = false)
    {
        // Unlike the S in PlaySfxVoice, this version also returns numbers as their raw JSON text.
        static string S(JsonElement e, string k)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var p)
               ? (p.ValueKind == JsonValueKind.String ? p.GetString() ?? ""
                  : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : "") : "";
        try
        {
            // ⚠️ 声音必须最先应用——因为下面「UI 文本」那段会抛异常(「界面中文不全」的根因);
            // 放它后面，异常一出声音就永远不会执行,出现「全部声音播放不出来」。这两个特征是同一个 bug。
            try { if (data.TryGetProperty("sound", out var snd) && snd.ValueKind == JsonValueKind.Object) { SoundSettings.Apply(snd); if (!SoundSettings.BackgroundEnabled) AudioBus.Stop(); } } catch { }                 // 声音设置（背景音乐开关/音量）
            try { if (data.TryGetProperty("premium_member", out var pm)) SessionState.IsPremiumMember = UiKit.Truthy(pm); } catch { }                                   // 论坛帖主会员身份
            try { NativeDialog.Apply(data, MainWindow.Announce); } catch { }                                            // 本机原生弹窗（不改直连门户页面）
            try { var say = UiKit.Str(data, "say"); if (!suppressVoice && say.Length > 0) MainWindow.Announce(say); } catch { }                                          // 说话（本机 TTS + 界面显示台）
            try { if (data.TryGetProperty("render_items", out var ri) && UiKit.Truthy(ri)) UiKit.RenderItemsInPlace(data); } catch { }                                   // 行内更新（不连屏、焦点不丢）
            if (data.TryGetProperty("audio", out var au) && au.ValueKind == JsonValueKind.Object)   // 声音：播音乐
            {
                // An audio block whose channel is scene_audio (any case) goes to SceneAudio. All
                // others go to AudioBus.
                if (string.Equals(UiKit.Str(au, "channel"), "scene_audio", StringComparison.OrdinalIgnoreCase)) SceneAudio.Handle(au);
                else AudioBus.Handle(au);
            }
            if (data.TryGetProperty("scene_audio", out var sa) && sa.ValueKind == JsonValueKind.Object) SceneAudio.Handle(sa);
            try
            {
                if (data.TryGetProperty("audio_events", out var sae) && sae.ValueKind == JsonValueKind.Array)
                {
                    foreach (var one in sae.EnumerateArray())
                    {
                        if (one.ValueKind == JsonValueKind.Object && one.TryGetProperty("audio", out var oneAudio) && oneAudio.ValueKind == JsonValueKind.Object)
                            AudioBus.Handle(oneAudio);
                    }
                }
                if (data.TryGetProperty("audio_event_cursor", out var cursor) && cursor.ValueKind == JsonValueKind.Number)
                    Notifier.SetAudioEventCursor(cursor.GetInt32());
            }
            catch { }
            if (data.TryGetProperty("timer", out var tm) && tm.ValueKind == JsonValueKind.Object) UiKit.ApplyTimer(tm);             // 倒计时单个数字
            if (data.TryGetProperty("script_play", out var mus) && mus.ValueKind == JsonValueKind.Object)                            // 在混合器通道播放音乐（不占音效厅外部）
            {
                try
                {
                    var sid = S(mus, "src"); var title = S(mus, "title");
                    var song = new ScriptSources.Song { Id = S(mus, "id"), Title = title, Artist = S(mus, "artist"),
                        Raw = mus.TryGetProperty("raw", out var rw2) && rw2.ValueKind == JsonValueKind.String ? rw2.GetString() ?? "" : "" };
                    // Resolving and playing runs off the UI thread. Sources are synced first when
                    // none are loaded, and failures are swallowed.
                    if (sid.Length > 0) Task.Run(() => { try { if (ScriptSources.Count == 0) ScriptSources.Sync(); var u = ScriptSources.Resolve(sid, song, "320k"); if (u != null) ScriptSources.Play(u, title); } catch { } });
                }
                catch { }
            }
            if (data.TryGetProperty("radio", out var radio) && radio.ValueKind == JsonValueKind.Object) PlayerFocus.Handle(radio);  // 电台操作器
            // && binds tighter than ||, so playSound alone is enough to play effects, with or
            // without sound_auto.
            if (playSound || data.TryGetProperty("sound_auto", out var sa2) && UiKit.Truthy(sa2)) PlaySfxVoice(data, suppressVoice);                // 声效层：录什么服务器就播什么
            // Skin / AssetPack / Theme / Notice / Hotkeys 活化；非法数据必须跳过，不能清空当前状态。
            UiKit.ApplyUiTexts(data);
            AssetPack.StartOnce();
            ThemeManager.ApplyFromServer(data);
            ThemeManager.StartOnce();
            UiKit.UpdateNoticeOnce();
            UiKit.ApplyHotkeys(data);
            AudioCfg.Apply(data);                    // 调试音频
            UiKit.ApplyGestures(data);               // 窗口大小/置顶/最小化到托盘/提示音

            UiKit.ApplyTopBar(data, MainWindow.Announce);
            if (UiKit.ApplyUiStyle(data)) { UiRow.RefreshCurrent(); }   // 布局/战网 全部活化
            UiKit.PullIconsOnce();
            UiKit.ApplyOverlay(data);                // 透明置顶角标
            // 2.5：页面协议可内嵌到 /api/call 返回值（真正账号按钮园区用的低延迟通道）
            if (data.TryGetProperty("ui_page", out var up) && up.ValueKind == JsonValueKind.Object)
                UiKit.ShowPage(up);
        }
        catch { }
    }

    public static Task<JsonElement> Call(string action)
        => Call(action, null);
}

public class ApiException : Exception
{
    /// <summary>
    /// True for timeouts and connection failures. False when the server answered but refused.
    /// </summary>
    public bool Net { get; }
    public ApiException(string message, bool net = false) : base(message) => Net = net;
}
