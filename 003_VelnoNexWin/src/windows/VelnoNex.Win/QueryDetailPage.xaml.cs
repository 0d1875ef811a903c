/*
 * Shows the readable text of one page, fetched by a "query_page" call, and offers sharing and a
 * browser fallback. Loading the page installs ViewJumpTo as UiKit.ViewJump and then runs
 * LoadAsync, and unloading clears that hook again. LoadAsync fills _menu and _hasText;
 * ShowShareMenu and the Ctrl+O branch of OnPreviewKeyDown read them later. Sharing asks the
 * backend, through "share_prefill", for a title, content and board. It then jumps to a new-thread
 * page with those values in its query string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win
{
    public partial class QueryDetailPage : Page
    {
        private readonly string _url;
        private readonly string _title;
        /// <summary>
        /// Stays false until a load decides otherwise, so Ctrl+O does nothing before the text
        /// arrives.
        /// </summary>
        private bool _hasText;
        /// <summary>
        /// A default JsonElement has ValueKind Undefined, so until a load returns an object menu,
        /// ShowShareMenu uses its built-in list.
        /// </summary>
        private System.Text.Json.JsonElement _menu; // 后端给的 0/9 菜单（无菜单则 ValueKind != Object）

        /// <summary>
        /// Empty url and title make the page use the default heading, and OpenInBrowser will refuse
        /// the empty address.
        /// </summary>
        public QueryDetailPage() : this("", "") { }
        public QueryDetailPage(string url, string title)
        {
            InitializeComponent();
            _url = url ?? "";
            _title = title ?? "";
            Title = _title.Length > 0 ? _title : "详情";
            TitleText.Text = _title.Length > 0 ? _title : "详情";

            // 右键查看分享菜单
            PreviewMouseRightButtonUp += (s, e) => { e.Handled = true; ShowShareMenu(); };

            // The jump hook is set again on every load, so UiKit.ViewJump reaches whichever detail
            // page loaded last.
            Loaded += async (s, e) =>
            {
                UiKit.ViewJump = ViewJumpTo;
                await LoadAsync();
            };
            Unloaded += (s, e) => UiKit.ViewJump = null;
        }

        /// <summary>
        /// Only the two share keys start a share; any other jump value just puts focus back on the
        /// body text.
        /// </summary>
        private void ViewJumpTo(string v)
        {
            // share_zdf / share_cl 动作：直接分享到对应论坛
            if (v == "share_zdf" || v == "share_cl") { _ = ShareAsync(v); return; }
            BodyBox.Focus();
        }

        /// <summary>
        /// A menu sent by the backend takes precedence, and its reported text goes to MsgText. With
        /// the default menu, choosing "cancel" reaches ShareAsync, which ignores it because it
        /// lacks the "share_" prefix.
        /// </summary>
        private void ShowShareMenu()
        {
            if (_menu.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                UiKit.Menu(_menu, t => MsgText.Text = t);
                return;
            }
            // 无后端菜单时用默认的分享菜单
            BottomMenuControl.Show(_title.Length > 0 ? _title : Title, new[] {
                ("share_zdf", "分享到争渡论坛"),
                ("share_cl", "分享到冲浪社区"),
                ("cancel", "取消"),
            }, key => _ = ShareAsync(key),
               onClosed: () => BodyBox.Focus());
        }

        private async System.Threading.Tasks.Task ShareAsync(string key)
        {
            if (!key.StartsWith("share_")) return;
            // For example, "share_zdf" gives target "zdf" and page "zdf_newthread". "share_cl"
            // gives "cl", and any target other than "zdf" goes to "forum_newthread".
            string target = key.Substring("share_".Length);
            try
            {
                MsgText.Text = "正在准备分享内容…";
                var body = await ApiClient.Call("share_prefill", new { url = _url, title = _title, target }, silent: true);
                // A missing or non-string field becomes an empty string, so every value passed to
                // EscapeDataString below is non-null.
                string stitle = body.TryGetProperty("title", out var a1) && a1.ValueKind == System.Text.Json.JsonValueKind.String ? a1.GetString() ?? "" : "";
                string scontent = body.TryGetProperty("content", out var a2) && a2.ValueKind == System.Text.Json.JsonValueKind.String ? a2.GetString() ?? "" : "";
                string sboard = body.TryGetProperty("board", out var a3) && a3.ValueKind == System.Text.Json.JsonValueKind.String ? a3.GetString() ?? "" : "";
                // 跳到“直接在本站发帖”页（预填标题/正文/板块，可改正）
                string page = target == "zdf" ? "zdf_newthread" : "forum_newthread";
                // Each value is escaped, so an '&' or '=' inside the content cannot split the
                // query string into extra parameters.
                Nav.GoForce(page + "?title=" + Uri.EscapeDataString(stitle)
                    + "&content=" + Uri.EscapeDataString(scontent)
                    + "&board=" + Uri.EscapeDataString(sboard));
            }
            catch (ApiException apiEx) { MsgText.Text = apiEx.Message.Length > 0 ? apiEx.Message : "分享失败"; }
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            MsgText.Text = "正在读取正文…";
            try
            {
                var d = await ApiClient.Call("query_page", new { url = _url, title = _title });
                if (d.TryGetProperty("menu", out var mm) && mm.ValueKind == System.Text.Json.JsonValueKind.Object)
                    _menu = mm.Clone();
                var txt = d.TryGetProperty("text", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String ? (t.GetString() ?? "") : "";
                // 旧的“打不开/加载失败/维护/无权限”仍兜底；后端优先发 has_text
                _hasText = !(txt.StartsWith("打不开这个页面") || txt.Length < 80);
                // A boolean has_text overrides the guess above; a has_text of any other JSON kind
                // is ignored.
                if (d.TryGetProperty("has_text", out var ht))
                {
                    if (ht.ValueKind == System.Text.Json.JsonValueKind.True
                        || ht.ValueKind == System.Text.Json.JsonValueKind.False)
                        _hasText = ht.GetBoolean();
                }
                // Empty text shows a placeholder in the body, while the status line below still
                // uses the raw text.
                BodyBox.Text = txt.Length > 0 ? txt : "这个页面没有可读的正文";
                if (_hasText)
                    MsgText.Text = "共 " + txt.Length + " 字 · 上下键翻阅 · 退格返回";
                else
                    MsgText.Text = txt + " · 按 Ctrl+O 用浏览器打开 · 退格返回";
                BodyBox.Focus();
                // The caret is reset to the start so that reading begins at the top after every
                // load or refresh.
                BodyBox.CaretIndex = 0;
            }
            catch (ApiException apiEx)
            {
                // On failure the body is emptied, but _menu and _hasText keep whatever an earlier
                // load set.
                BodyBox.Text = "";
                MsgText.Text = apiEx.Message.Length > 0 ? apiEx.Message : "读取失败";
            }
        }

        private void OpenInBrowser()
        {
            // The prefix test accepts both http and https addresses and rejects empty ones.
            if (!_url.StartsWith("http"))
            {
                MsgText.Text = "这条没有可打开的地址";
                return;
            }
            try
            {
                // 调系统默认浏览器打开原始地址
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url) { UseShellExecute = true });
                MsgText.Text = "已用浏览器打开：" + _url;
            }
            catch (Exception ex)
            {
                MsgText.Text = "打不开浏览器：" + ex.Message;
            }
        }

        /// <summary>
        /// The local actions are re-registered on every key press, before UiKit.TryHotkey runs, so
        /// hotkeys configured under "querydetail" can call into this page.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            UiKit.RegisterLocal("refresh", _x => _ = LoadAsync());
            UiKit.RegisterLocal("menu", _x => ShowShareMenu());
            UiKit.RegisterLocal("top", _x => BodyBox.CaretIndex = 0);
            UiKit.RegisterLocal("open_browser", _x => OpenInBrowser());

            // When a configured hotkey claims the key, none of the built-in keys below run.
            if (UiKit.TryHotkey("querydetail", e))
                return;

            // 退格/Esc：返回上一级
            if (e.Key == Key.Back || e.Key == Key.Escape)
            {
                e.Handled = true;
                Nav.GoBack();
                return;
            }
            // Tab：焦点留在文字框（防止 Tab 焦点滑进隐藏的导航按钮）
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                BodyBox.Focus();
                return;
            }

            // Ctrl+O：用系统浏览器打开原始地址
            // 仅在没有可读文本（["has_text"]==false 或 打不开这个页面 检测通过）时生效
            if (!_hasText
                && (e.Key == Key.O || e.SystemKey == Key.O)
                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // SystemKey is checked as well, so the O is still seen when WPF reports it as a
                // system key, as it does with Alt held.
                e.Handled = true;
                OpenInBrowser();
                return;
            }

            // 应用键或 Shift+F10：菜单
            if (e.Key == Key.Apps || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
            {
                // Same menu as a right-click.
                e.Handled = true;
                ShowShareMenu();
                return;
            }

            // F5 刷新
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                // The reload is started and not awaited, so the key handler returns at once.
                _ = LoadAsync();
                return;
            }

            // Ctrl+Home：滚到顶端
            if (e.Key == Key.Home && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                BodyBox.CaretIndex = 0;
                // Besides moving the caret, the view itself is scrolled back to the top.
                BodyBox.ScrollToHome();
                return;
            }
        }
    }
}
