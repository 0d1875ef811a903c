using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelnoNex.Win;

public static partial class UiPage
{
    // ---- 控件地址（UiKit.OnChangeUrl / StampUrl 拼的「act?参数」或 view）----

    /// <summary>地址是视图就跳过去（页内 ViewJump 优先）；是「act?参数」或空串返回 false。</summary>
    static bool Go(string url, Action<string> say)
    {
        // "?{" marks an act carrying params, so such addresses and empty ones are never shown as
        // views.
        if (url.Length == 0 || url.Contains("?{")) return false;
        UiHost.Show(url);
        return true;
    }

    /// <summary>执行控件地址：「act?参数」交给 GoOrRun（本机 @act、路由、后端动作都认），视图照 Go 跳。</summary>
    internal static void Run(string url, string value, Action<string> say)
    {
        // "pay?{\"id\":1}" gives act "pay" and params "{\"id\":1}". q+1 keeps the opening brace.
        int q = url.IndexOf("?{", StringComparison.Ordinal);
        if (q < 0) Go(url, say);
        else UiKit.GoOrRun(url[..q], url[(q + 1)..], say);
    }

    /// <summary>按控件上盖的上下文排 Tab 序。</summary>
    static void Wire(FrameworkElement el)
    {
        // A negative Tab leaves the default tab order.
        if (el is Control c && el.Tag is UiKit.FormStamp s && s.Tab >= 0) c.TabIndex = s.Tab;
    }

    /// <summary>控件事件把动作和参数 JSON 交出去，结果念出来。</summary>
    static void Emit(string act, string json) => UiKit.GoOrRun(act, json, MainWindow.Announce);

    /// <summary>鼠标点了可点的块：有 view 且页面接视图就跳，否则执行 act。</summary>
    static void FireClick(MouseButtonEventArgs e, string act, string view, string prm)
    {
        // The click is marked handled even when there is neither a view nor an act.
        e.Handled = true;
        if (view.Length > 0 && UiKit.ViewJump != null) UiKit.ViewJump(view);
        else if (act.Length > 0) UiKit.GoOrRun(act, prm, MainWindow.Announce);
    }

    static void LogUi(string text) => Dbg.Log("ui", text);

    // ---- 列表 ----

    /// <summary>加载时定一次默认选中：还没选就选第一行（不抢焦点）。</summary>
    static void SelectFirstListItem(ListBox lb)
    {
        // This only fills an empty selection and never moves focus.
        if (lb.Items.Count > 0 && lb.SelectedIndex < 0) lb.SelectedIndex = 0;
    }

    /// <summary>回车/空格/双击一行：执行这一行的 act，没有就跳它的 view。</summary>
    static void ActivateListRow(ListBox lb)
    {
        // Only ListBoxItems tagged with a JsonElement row can be activated.
        if (lb.SelectedItem is not ListBoxItem { Tag: JsonElement r }) return;
        string act = UiKit.Str(r, "act"), view = UiKit.Str(r, "view");
        // Params are passed only when they are a JSON object. Otherwise an empty string is passed.
        string prm = r.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "";
        if (act.Length > 0) UiHost.Act(act, prm); else if (view.Length > 0) UiHost.Show(view);
    }

    /// <summary>焦点在行按钮上按上/下：等列表先处理这个键，焦点若还停在按钮上，就移到上一行/下一行。</summary>
    static void MoveActionKey(Button action, bool down)
    {
        // Input priority lets the ListBox handle the current key first.
        action.Dispatcher.BeginInvoke(() =>
        {
            if (!action.IsKeyboardFocused) return;
            var item = FindVisualParent<ListBoxItem>(action);
            if (item == null || ItemsControl.ItemsControlFromItemContainer(item) is not ListBox lb) return;
            ListFocus.Item(lb, lb.ItemContainerGenerator.IndexFromContainer(item) + (down ? 1 : -1));
        }, DispatcherPriority.Input);
    }
}
