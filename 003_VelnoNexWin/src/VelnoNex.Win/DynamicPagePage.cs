/*
 * Displays a whole page described by the server. When the page loads, it calls the action given at
 * construction with its key, takes the spec out of the reply, and renders it into a scrolling
 * stack panel. The reply's ui_page object is used when present, otherwise the reply itself is the
 * spec. A failure is shown as focusable text and announced instead of the content. Escape, or
 * Backspace outside a text box, navigates back.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

/// <summary>服务端声明的整页：按 key 调用动作（dynamic_page 走 ui_page，ui_action 走路由给的 action），
/// 把返回的 ui_page 规格用 UiPage 画出来。退格（不在输入框里时）或 Esc 返回。</summary>
public class DynamicPagePage : Page, IFocusablePage
{
    private readonly string _key;
    private readonly string _action;
    /// <summary>
    /// Cleared at the start of every load, so a reload replaces the content rather than appending
    /// to it.
    /// </summary>
    private readonly StackPanel _body = new();

    /// <summary>
    /// The one-argument form uses the ui_page action.
    /// </summary>
    public DynamicPagePage(string key) : this(key, "ui_page") { }

    public DynamicPagePage(string key, string action)
    {
        _key = key;
        _action = action;
        // 滚动容器本身不可聚焦，焦点落到里面真正的控件上
        Content = new ScrollViewer
        {
            Content = _body,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        PreviewKeyDown += OnPreviewKeyDown;
        // A load runs each time the Loaded event fires.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _body.Children.Clear();
        try
        {
            // 规格由本页自己画，不让 ApiClient 的副作用再把 ui_page 弹成浮层。
            var data = await ApiClient.Call(_action, new { key = _key }, 15, false);
            // A reply of {"ui_page": {...}} renders the inner object; a reply without an object
            // under ui_page is rendered as it stands.
            var spec = data.TryGetProperty("ui_page", out var page) && page.ValueKind == JsonValueKind.Object ? page : data;
            var title = UiKit.Str(spec, "title");
            // An empty title leaves the page's current Title unchanged.
            if (title.Length > 0) Title = title;
            _body.Children.Add(UiPage.Build(spec, MainWindow.Announce));
            // 只有文字没有可操作控件的页：和 UiKit.ShowPage 一样挂一个看不见的列表，让读屏能逐条读到。
            UiKit.BuildHiddenFocusList(_body, spec);
        }
        catch (Exception ex)
        {
            _body.Children.Add(new TextBlock { Text = "加载失败：" + ex.Message, TextWrapping = TextWrapping.Wrap, Focusable = true });
            MainWindow.Announce("加载失败：" + ex.Message);
        }
        // Runs after both success and failure, so focus ends up inside the page either way, for
        // example on the error text.
        FocusInitial();
    }

    public void FocusInitial() => Nav.EnsureFocusInsidePage();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape && e.Key != Key.Back) return;
        // Backspace inside a text box is left alone so it still deletes characters.
        if (e.Key == Key.Back && UiKit.InTextBox()) return;
        e.Handled = true;
        Nav.GoBack();
    }
}
