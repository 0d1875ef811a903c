/*
 * Routes playback commands to one of two players, music and radio, through a table of delegate
 * bundles so that each command is written once for both. Two selections are kept: _cur, the player
 * that keys act on, and _def, the player saved by SetCurrent and returned to by GoCurrent. Before
 * most commands Heal moves _cur to a player that has something loaded. NotePlaying makes a player
 * that starts sounding the operated one and pauses the other. Handle dispatches incoming command
 * objects, starting playback when they carry a url and otherwise forwarding them to the operated
 * player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace VelnoNex.Win;

public static class PlayerFocus
{
    public const string Music = "music", Radio = "radio";

    /// <summary>
    /// The defaults are no-ops returning false or 0, with volume 1, so an entry that leaves a
    /// member unset can still be called.
    /// </summary>
    private sealed class P
    {
        public string Key = "", Name = "";
        public Func<bool> HasTrack = () => false, IsPlaying = () => false, Resume = () => false, Toggle = () => false;
        public Action Pause = () => { }; public Action<JsonElement> Handle = _ => { }; public Action Stop = () => { };
        public Action<double> SeekDelta = _ => { }, SeekTo = _ => { }, SetVol = _ => { };
        public Func<double> Pos = () => 0, Len = () => 0, Vol = () => 1;
    }

    /// <summary>
    /// Radio has no absolute seek, so SeekTo moves by the difference from the current position (at
    /// 90 s, SeekTo(0) becomes Seek(-90)); its length is always 0, and its volume comes from text
    /// such as "75%" parsed to 0.75, falling back to 1.0.
    /// </summary>
    private static readonly List<P> _list = new()
    {
        new P{ Key = Music, Name = "音乐", HasTrack = () => MusicPlayer.HasTrack, IsPlaying = () => MusicPlayer.IsPlaying,
               Resume = () => MusicPlayer.Resume(), Toggle = () => MusicPlayer.TogglePlay(),
               Pause = () => { if (MusicPlayer.IsPlaying) MusicPlayer.TogglePlay(); },
               Handle = a => MusicPlayer.Handle(a), Stop = () => MusicPlayer.Stop(),
               SeekDelta = d => MusicPlayer.Seek(d), SeekTo = s => MusicPlayer.SeekTo(s), SetVol = v => MusicPlayer.SetVolume(v),
               Pos = () => MusicPlayer.PositionSeconds, Len = () => MusicPlayer.LengthSeconds, Vol = () => MusicPlayer.Volume },
        new P{ Key = Radio, Name = "广播电台", HasTrack = () => RadioPlayer.HasStation, IsPlaying = () => RadioPlayer.IsPlaying,
               Resume = () => RadioPlayer.Resume(), Toggle = () => RadioPlayer.TogglePlay(),
               Pause = () => { if (RadioPlayer.IsPlaying) RadioPlayer.TogglePlay(); },
               Handle = a => RadioPlayer.Handle(a), Stop = () => RadioPlayer.Stop(),
               SeekDelta = d => RadioPlayer.Seek(d), SeekTo = s => RadioPlayer.Seek(s - RadioPlayer.PositionSeconds), SetVol = v => RadioPlayer.SetVolume(v),
               Pos = () => RadioPlayer.PositionSeconds, Len = () => 0,
               Vol = () => { try { return double.Parse(RadioPlayer.VolumeText.Replace("%", "")) / 100.0; } catch { return 1.0; } } },
    };

    private static string _cur = Music;   // 正在操作的播放器
    private static string _def = Music;   // 当前播放器

    /// <summary>
    /// Unknown keys, including "" or any other value stored in _cur, resolve to the first entry,
    /// music.
    /// </summary>
    private static P ByKey(string who) { foreach (var x in _list) if (x.Key == who) return x; return _list[0]; }

    public static string Current => _cur;
    public static string CurrentName => ByKey(_cur).Name;
    public static string DefaultName => ByKey(_def).Name;

    /// <summary>
    /// Returns the string property "who" of a JSON object, or "" when the text is blank or
    /// unparsable or has no string "who".
    /// </summary>
    public static string WhoFrom(string argsJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(argsJson)) return "";
            using var doc = JsonDocument.Parse(argsJson);
            if (doc.RootElement.TryGetProperty("who", out var w) && w.ValueKind == JsonValueKind.String) return w.GetString() ?? "";
        }
        catch { }
        return "";
    }

    // 有没有任何一个播放器在放
    public static bool HasAny
    {
        // Stops at the first entry whose HasTrack is true; an exception from a player makes the
        // whole answer false.
        get { try { foreach (var x in _list) if (x.HasTrack()) return true; } catch { } return false; }
    }
    private static bool HasCurrent { get { try { return ByKey(_cur).HasTrack(); } catch { return false; } } }

    // 音乐 or 电台真的开始放了 ⇒ 它就是正在操作的播放器；另一个暂停。
    public static void NotePlaying(string who)
    {
        try
        {
            // who is stored as given; an unrecognised key later resolves to music through ByKey.
            _cur = who;
            Ducking.Start();
            // Pause toggles only a player that reports playing, so an idle player is left as it
            // is.
            foreach (var x in _list)
                if (x.Key != who) x.Pause();
        }
        catch { }
    }

    // 当前播放器没有东西可放时自动换到另一个有东西的 —— 否则连续切换键会变成连续静默，那就不是操作而是惩罚
    private static string Heal()
    {
        // Switches only when the operated player has nothing; the first entry with a track wins,
        // and if neither has one _cur stays.
        try { if (!HasCurrent) foreach (var x in _list) if (x.HasTrack()) { _cur = x.Key; break; } } catch { }
        return _cur;
    }

    // 控制当前播放器
    public static void StopCurrent()      { Heal(); try { ByKey(_cur).Stop(); } catch { } }
    public static void RestartCurrent()   { Heal(); try { ByKey(_cur).SeekTo(0); } catch { } }
    public static void SeekCurrent(double delta) { Heal(); try { ByKey(_cur).SeekDelta(delta); } catch { } }
    public static void VolumeDelta(double delta)
    {
        Heal();
        // Clamped to 0–1: at 0.95, +0.1 gives 1.0 and announces 100%.
        try { var p = ByKey(_cur); var v = Math.Max(0, Math.Min(1, p.Vol() + delta)); p.SetVol(v); MainWindow.Announce("音量 " + (int)Math.Round(v * 100) + "%"); }
        catch { }
    }
    // 直接设置音量 —— 合法范围 0 到 1，负数忽略
    public static void VolumeSet(double v)
    {
        if (v < 0) return;
        Heal();
        // Values above 1 are capped, so 1.5 sets and announces 100%.
        try { var cl = Math.Min(1, v); ByKey(_cur).SetVol(cl); MainWindow.Announce("音量 " + (int)Math.Round(cl * 100) + "%"); }
        catch { }
    }

    /// <summary>
    /// -1 means not muted; otherwise it holds the volume saved when muting. One saved value serves
    /// both players, so unmuting restores it on whichever player is operated at that time.
    /// </summary>
    private static double _muteKeep = -1;
    // 静音/取消静音（记住原音量，再按一次恢复）
    public static void ToggleMute()
    {
        Heal();
        try
        {
            var p = ByKey(_cur);
            // A saved volume of 0 restores to 0.5 instead, so unmuting does not stay silent.
            if (_muteKeep < 0) { _muteKeep = p.Vol(); p.SetVol(0); MainWindow.Announce("已静音"); }
            else { p.SetVol(_muteKeep > 0 ? _muteKeep : 0.5); _muteKeep = -1; MainWindow.Announce("已取消静音"); }
        }
        catch { }
    }
    public static string StatusText()
    {
        try
        {
            Heal();
            var p = ByKey(_cur);
            if (!p.HasTrack()) return "现在没在放东西（当前播放器：" + p.Name + "）";
            string title = p.Key == Music ? MusicPlayer.LastTitle : RadioPlayer.CurrentName;
            string s = "正在放：" + title + "（" + p.Name + "）";
            try
            {
                int pos = (int)p.Pos(), len = (int)p.Len();
                // The position's seconds are zero-padded (125 becomes 2 分 05 秒) but the total's
                // are not (185 becomes 3 分 5 秒), and the total is left out when the length is 0,
                // as it always is for radio.
                int mi = pos / 60, si = pos % 60;
                s += "，位置 " + mi + " 分 " + (si < 10 ? "0" + si : si.ToString()) + " 秒";
                if (len > 0) s += " / 总长 " + (len / 60) + " 分 " + (len % 60) + " 秒";
            }
            catch { /* 拿不到时长就只报位置 */ }
            return s;
        }
        catch { return "读不出播放状态"; }
    }
    // 空格：暂停/继续当前播放器
    public static bool TogglePlay() { Heal(); try { return ByKey(_cur).Toggle(); } catch { return false; } }

    // 带 leave_stop=true 的指令：之后要连音乐电台一起停掉
    public static bool LeaveStop { get; private set; }
    public static void StopIfLeaveStop()
    {
        try
        {
            if (!LeaveStop) return;
            // The flag is cleared before stopping, so one leave_stop command stops both players
            // once.
            LeaveStop = false;
            ByKey(Music).Stop();
            ByKey(Radio).Stop();
        }
        catch { }
    }

    // 音乐/广播的指令统一归到这里：带 url = 开始放（engine=bass 先交给音乐引擎，否则交给电台）；
    // 不带 url = 控制当前播放器
    public static void Handle(JsonElement a)
    {
        try
        {
            if (a.ValueKind != JsonValueKind.Object) return;
            // Every object command sets or resets the flag, so only the most recent command
            // decides whether a later StopIfLeaveStop stops anything.
            try { LeaveStop = a.TryGetProperty("leave_stop", out var ls) && UiKit.Truthy(ls); } catch { LeaveStop = false; }
            if (a.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String && (u.GetString() ?? "").Length > 0)
            {
                // engine=bass：由本机音乐引擎播放，失败再交给电台
                string engine = "";
                try { if (a.TryGetProperty("engine", out var en) && en.ValueKind == JsonValueKind.String) engine = (en.GetString() ?? "").Trim().ToLowerInvariant(); } catch { }
                if (engine == "bass")
                {
                    string url = u.GetString() ?? "";
                    string name = "";
                    try { if (a.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String) name = nm.GetString() ?? ""; } catch { }
                    bool loop = false;
                    try { if (a.TryGetProperty("loop", out var lp)) loop = UiKit.Truthy(lp); } catch { }
                    // Stays -1 unless the command carries a numeric volume.
                    double volume = -1;
                    try { if (a.TryGetProperty("volume", out var vol) && vol.ValueKind == JsonValueKind.Number) volume = vol.GetDouble(); } catch { }
                    // A false return or an exception falls through to the radio, which receives
                    // the same command object.
                    try { if (MusicPlayer.Play(url, name, 0, loop, volume, "")) return; } catch { }
                }
                // Any url command without engine=bass goes to the radio, whichever player is being
                // operated.
                ByKey(Radio).Handle(a);
            }
            else { Heal(); ByKey(_cur).Handle(a); }
        }
        catch { }
    }
    // 切换正在操作的播放器
    public static void SwitchTo(string who)
    {
        // An empty who keeps the operated player; an unknown one falls back to music.
        var p = ByKey(string.IsNullOrEmpty(who) ? _cur : who);
        _cur = p.Key;
        // If the player is idle and cannot resume locally, the server is asked; that task is not
        // awaited.
        try { if (!p.IsPlaying() && !p.Resume()) AskServerResume(p.Key); } catch { }
        MainWindow.Announce(p.Name);
    }

    // 本机无法继续时请服务器恢复播放
    private static async System.Threading.Tasks.Task AskServerResume(string who)
    {
        // The radio uses radio_key and any other key uses music_key.
        try { await ApiClient.Call(who == Radio ? "radio_key" : "music_key",
                        new { game = SessionState.GameName, action = "resume" }, 15, true); }
        catch { }
    }

    // 把正在操作的播放器设为当前播放器
    public static void SetCurrent()
    {
        // Heal runs first, so if the operated player has nothing loaded, the other player may be
        // saved instead.
        Heal(); _def = _cur;
        MainWindow.Announce("已把" + ByKey(_def).Name + "播放器设为当前播放器");
    }
    // 回到当前播放器（并继续放）
    public static void GoCurrent()
    {
        var p = ByKey(_def); _cur = p.Key;
        string msg = "当前播放器：" + p.Name;
        // The suffix is added only when the player was idle and a local resume succeeded; no
        // server request is made here.
        try { if (!p.IsPlaying() && p.Resume()) msg += "，继续"; } catch { }
        MainWindow.Announce(msg);
    }

    // ——切换流程自检：三种切换指令哪一个会串台一目了然。
    public static string SelfTest()
    {
        var sb = new StringBuilder();
        // The test resets both selections and runs the real switch methods, so it may resume
        // players, contact the server and announce, and it leaves _cur and _def as it ends.
        _cur = Music; _def = Music;
        sb.Append("切换流程自检：起点 正在操作=音乐 / 当前播放器=音乐；");
        SwitchTo(Radio);   sb.Append(" ALT+3 → 正在操作=" + CurrentName + "；");
        SetCurrent();      sb.Append(" ALT+Z → 当前播放器=" + DefaultName + "；");
        SwitchTo(Music);   sb.Append(" ALT+2 → 正在操作=" + CurrentName + "；");
        GoCurrent();       sb.Append(" ALT+1 → 正在操作=" + CurrentName + "（应当是广播电台）");
        // Because SetCurrent calls Heal, a radio with nothing loaded while music has a track makes
        // it save music, and this check then reports a wrong result.
        sb.Append(CurrentName == "广播电台" ? "；结果正确" : "；★结果不对");
        sb.Append("；播放器表：" + _list.Count + " 个（" + string.Join("、", _list.ConvertAll(x => x.Name)) + "）");
        return sb.ToString();
    }
}
