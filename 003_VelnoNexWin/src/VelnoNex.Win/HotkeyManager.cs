/*
 * Builds one caption and one recording box for each system-level shortcut row. When a box is
 * confirmed, the row's action name and the recorded combo are serialised to JSON and passed to the
 * spec's act through UiKit.GoOrRun. If the spec has no act, confirmations are ignored.
 */
using System.Text.Json;
using System.Windows.Controls;

namespace VelnoNex.Win;

/// <summary>快捷键管理：把快捷键表里的系统级条目逐条列成「名字 + 录制框」；确定后把 {act, combo} 交给规格里的 act 保存。</summary>
internal sealed class HotkeyManager : StackPanel
{
    public HotkeyManager(JsonElement spec, Action<string> say)
    {
        string act = UiKit.Str(spec, "act");
        foreach (var row in UiKit.SysRows())
        {
            var caption = new TextBlock { Text = row.Act };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextFg");
            Children.Add(caption);
            var hb = new HotkeyBox(row.Combo, row.Act);
            // hb.Value is read when confirmation happens, so the most recent recording is what
            // gets sent.
            hb.Confirmed += () => { if (act.Length > 0) UiKit.GoOrRun(act, JsonSerializer.Serialize(new { act = row.Act, combo = hb.Value }), say); };
            Children.Add(hb);
        }
    }
}
