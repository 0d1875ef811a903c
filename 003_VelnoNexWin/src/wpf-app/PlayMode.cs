/*
 * Decides what plays after a track ends, or when next/previous is pressed, over a local queue of
 * track indices. The caller registers the queue with SetQueue, passing a play callback and
 * optionally a prepare callback. Note records the index actually playing, and OnEnded and
 * Next/Prev move the position and call back with the new index. All state is static and shared,
 * including the shuffle order and its cursor, and the chosen mode is persisted as its key in a
 * text file. Without a local queue, next/previous are sent to the server instead.
 */
using System;
using System.Collections.Generic;

namespace VelnoNex.Win;

// 播放模式（6 种）：单曲播放 / 单曲循环 / 顺序播放 / 顺序循环 / 随机播放 / 随机循环。
//
// 一首歌自然放完之后由这里决定下一首。只管本机队列：
// 队列由 SetQueue 设定，换了队列就重置位置；手动换歌也重新编排
public static class PlayMode
{
    /// <summary>
    /// Keys and Names are parallel arrays that _idx indexes together; the key, not the display
    /// name, is what gets saved and matched by Load and Set.
    /// </summary>
    public static readonly string[] Keys = { "single", "single_loop", "order", "order_loop", "shuffle", "shuffle_loop" };
    public static readonly string[] Names = { "单曲播放", "单曲循环", "顺序播放", "顺序循环", "随机播放", "随机循环" };

    private static int _idx;                                    // 播放模式
    private static int _cur = -1;                               // 当前曲目下标（-1 = 还没放过）
    private static int _count;                                  // 队列长度
    private static readonly List<int> _order = new();           // 随机模式的抽取顺序
    /// <summary>
    /// Position inside _order of the track now playing; -1 when no shuffle order is active.
    /// </summary>
    private static int _orderPos = -1;
    private static string _key = "";                            // 队列标识
    private static Func<int, System.Threading.Tasks.Task> _play;
    private static Func<int, System.Threading.Tasks.Task<string>> _prepare;

    public static string Name => Names[_idx];
    public static string Key => Keys[_idx];
    private static string FilePath => System.IO.Path.Combine(AppPaths.DataDir(), "playmode.txt");

    public static void Load()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return;
            // Unknown or empty file content leaves the mode unchanged, which at startup is index
            // 0, single.
            int i = Array.IndexOf(Keys, System.IO.File.ReadAllText(FilePath).Trim());
            if (i >= 0) _idx = i;
        }
        catch { }
    }
    private static void Save() { try { System.IO.File.WriteAllText(FilePath, Keys[_idx]); } catch { } }

    public static string Cycle()
    {
        _idx = (_idx + 1) % Keys.Length;
        Save();
        return "播放模式：" + Names[_idx];
    }

    // ——编排——
    public static void SetQueue(string key, int count, Func<int, System.Threading.Tasks.Task> play, Func<int, System.Threading.Tasks.Task<string>> prepare = null)
    {
        // The same key and length keep _cur and the shuffle order, but the callbacks are still
        // replaced by the new ones.
        bool same = key == _key && count == _count;
        _key = key; _count = count; _play = play; _prepare = prepare;
        if (same) return;                                       // 同一队列重复设定时不重置当前位置
        _cur = -1; _order.Clear(); _orderPos = -1;
    }
    // 清空本机队列：之后 "下一首/上一首" 交给服务器
    public static void ClearQueue()
    {
        _key = ""; _count = 0; _play = null; _prepare = null;
        _cur = -1; _order.Clear(); _orderPos = -1;
    }
    // 登记正在放的曲目：不在随机顺序上就放弃该顺序；重置跳过计数并预取下一首
    public static void Note(int pos)
    {
        // A track chosen outside the shuffle order, such as one picked by hand, drops the order,
        // so the next Advance builds a fresh one that leaves this track out.
        if (_orderPos >= 0 && _orderPos < _order.Count && _order[_orderPos] != pos) { _order.Clear(); _orderPos = -1; }
        _cur = pos;
        _tipsSkips = 0;
        PrepareNext();
    }
    // 预先准备队列里的下一首
    private static async void PrepareNext()
    {
        // Prefetch only looks forward: on the last track (_cur + 1 == _count) nothing is prepared,
        // even in the loop modes.
        try { if (_prepare != null && _count > 0 && _cur >= 0 && _cur + 1 < _count) await _prepare(_cur + 1); }
        catch { }
    }

    private static int _tipsSkips;
    // 跳过一首：连续跳过超过 3 次后不再跳（Note 时重新计数）
    public static void SkipTips() { try { if (++_tipsSkips <= 3) Next(); } catch { } }

    // 把播放模式设为指定的一个（键，不认识保持不变）
    public static string Set(string key)
    {
        try
        {
            // Matching trims and lower-cases, so " Order_Loop " selects order_loop; null is
            // treated as empty and changes nothing.
            int i = Array.IndexOf(Keys, (key ?? "").Trim().ToLowerInvariant());
            if (i >= 0) { _idx = i; Save(); }
        }
        catch { }
        return "播放模式：" + Name;
    }

    // 手动切歌（下一首/上一首键）：不看模式，总是换一首；到头了按「顺序/循环、随机」回绕
    public static void Next() => Step(+1);
    public static void Prev() => Step(-1);
    private static void Step(int d)
    {
        try
        {
            if (_count <= 0 || _play == null) { AskServerStep(d); return; }   // 没有本机队列 —— 交给服务器
            // Before anything has played (_cur = -1), Next starts at index 0, while Prev computes
            // -1 and so lands on the first or last track by the rule below.
            int nxt = (_cur < 0 ? (d > 0 ? -1 : 0) : _cur) + d;
            // Non-loop modes clamp at the ends and loop modes wrap: with 4 tracks at index 3, Next
            // gives 3 again in order but 0 in order_loop.
            if (nxt < 0) nxt = (Keys[_idx] == "order" || Keys[_idx] == "single" || Keys[_idx] == "shuffle") ? 0 : _count - 1;
            if (nxt >= _count) nxt = (Keys[_idx] == "order" || Keys[_idx] == "single" || Keys[_idx] == "shuffle") ? _count - 1 : 0;
            // A manual move discards any shuffle order; the play callback's task is not awaited.
            _cur = nxt; _order.Clear(); _orderPos = -1;
            _play(_cur);
        }
        catch { }
    }
    // 本机没有队列时，下一首/上一首交给服务器编排
    private static async void AskServerStep(int d)
    {
        // Runs as async void, so Step returns before the request finishes; failures are swallowed.
        try { await ApiClient.Call("music_key",
                        new { game = SessionState.GameName, action = d > 0 ? "next" : "prev" }, 12, true); }
        catch { }
    }

    // 一首放完了 —— 可能在其他线程上调用；
    // 换歌整个挪到主线程
    public static void OnEnded()
    {
        try
        {
            var app = System.Windows.Application.Current;
            // Advance changes shared state and calls the play callback, so it is queued on the WPF
            // dispatcher; with no Application it runs on the calling thread.
            if (app != null) app.Dispatcher.BeginInvoke(new Action(() => { try { Advance(); } catch { } }));
            else Advance();
        }
        catch { }
    }

    // ——功能自检：六种模式各放一轮队列（下标从 0 起）。
    //   单曲播放：0 然后停 / 单曲循环：0,0,0… / 顺序播放：0,1,2 然后停 / 顺序循环：0,1,2,0,1… /
    //   随机播放：0 然后其余各一次然后停 / 随机循环：0 然后反复
    public static string SelfTest()
    {
        var sb = new System.Text.StringBuilder();
        int saved = _idx;
        for (int m = 0; m < Keys.Length; m++)
        {
            _idx = m;
            var played = new List<int>();
            // Each mode gets its own key so that SetQueue resets the position; the callback only
            // records the indices it is given.
            SetQueue("selftest-" + m, 4, pos => { played.Add(pos); return System.Threading.Tasks.Task.CompletedTask; });
            _cur = 0; played.Add(0);                              // 队列开始从 0 播
            // Six ends on a 4-track queue are enough to show stopping, wrapping and one full
            // shuffle round.
            for (int i = 0; i < 6; i++) Advance();                // 六首放完之后的动作
            sb.AppendLine("  " + Names[m] + "：" + string.Join("→", played.ConvertAll(x => (x + 1).ToString())));
        }
        {   // 手动：上一首/下一首不受播放模式影响（顺序循环从第 2 首起，回绕到首尾）
            _idx = 3;
            var played = new List<int>();
            SetQueue("selftest-next", 4, pos => { played.Add(pos); return System.Threading.Tasks.Task.CompletedTask; });
            _cur = 1; played.Add(1);                               // 放非首尾的第 2 首
            Next(); played.Add(_cur); Next(); played.Add(_cur);    // 下一首两次：第 3 首 → 末尾的第 4 首
            Prev(); played.Add(_cur);                              // 再按一次上一首：回到第 3 首
            sb.AppendLine("  手动切歌（顺序循环，从第 2 首起）：" + string.Join("→", played.ConvertAll(x => (x + 1).ToString())));
        }
        _idx = saved;
        // The test overwrites the live queue, so afterwards the local queue is empty and
        // next/previous go to the server until SetQueue is called again.
        ClearQueue();
        return sb.ToString();
    }

    private static void Advance()
    {
        // With no queue, or nothing noted yet (_cur = -1), there is nothing to continue from.
        if (_count <= 0 || _play == null || _cur < 0) return;
        switch (Keys[_idx])
        {
            case "single": break;                                            // 单曲播放：这一首放完就停
            case "single_loop": _play(_cur); break;                          // 单曲循环：这一首重放
            case "order":                                                    // 顺序播放：下一首；最后一首放完就停
                if (_cur + 1 < _count) { _cur++; _play(_cur); }
                break;
            case "order_loop": _cur = (_cur + 1) % _count; _play(_cur); break; // 顺序循环：末尾回到第 1 首
            case "shuffle": case "shuffle_loop":
                bool loop = Keys[_idx] == "shuffle_loop";
                // A new order is needed when none exists yet or when the cursor already sits on
                // its last entry.
                if (_order.Count == 0 || _orderPos + 1 >= _order.Count)
                {
                    // The used-up order is kept, so later ends keep stopping until Step, a
                    // resetting SetQueue or a mismatching Note clears it.
                    if (_order.Count > 0 && !loop) break;                    // 随机播放：抽完了就停
                    _order.Clear();
                    // Example: 4 tracks with _cur = 1 give [0, 2, 3] before shuffling, so the
                    // track that just ended is not picked again straight away.
                    for (int i = 0; i < _count; i++) if (i != _cur) _order.Add(i);  // 其余曲目，随机顺序各出现一次
                    var rng = new Random();
                    // Fisher–Yates shuffle: each slot from the end swaps with a random slot at or
                    // before it.
                    for (int i = _order.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (_order[i], _order[j]) = (_order[j], _order[i]); }
                    _orderPos = 0;
                    // With a one-track queue the order is empty, so nothing plays in either
                    // shuffle mode.
                    if (_order.Count == 0) break;
                }
                else _orderPos++;
                _cur = _order[_orderPos];
                _play(_cur);
                break;
        }
    }
}
