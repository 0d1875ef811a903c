/*
 * Lists the forum entry points from the server menu and opens the one chosen with Enter. KeepAlive
 * reuses this instance, so _returnIndex survives navigation. Each Loaded event reloads the list
 * and puts focus back on the row last opened. Two routes are checked before navigating: the
 * community route needs a stored forum token, and the zdf route asks the server for login status
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;

namespace VelnoNex.Win
{
    /// <summary>
    /// 论坛首页：列出论坛入口，回车进入。
    /// </summary>
    public partial class ForumHubPage : Page
    {
        private readonly List<Item> _items = new();
        private int _returnIndex = -1;

        public ForumHubPage()
        {
            InitializeComponent();
            KeepAlive = true;
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // The rows are collected in a separate list and applied only when complete. Rows
            // without text or a route are dropped.
            var target = new List<Item>();
            try
            {
                foreach (var r in UiKit.RowsLoose(await ApiClient.Call("menu", new { which = "forum" })))
                    if (r.Text.Length > 0 && r.Act.Length > 0)
                        target.Add(new Item { Name = r.Text, Route = r.Act });
            }
            catch (ApiException ex) { target.Add(new Item { Name = "连接服务器失败：" + ex.Message }); }

            // The fallback row has an empty Route.
            if (target.Count == 0)
                target.Add(new Item { Name = "论坛正在接入中，稍后再来" });

            _items.Clear();
            _items.AddRange(target);
            HubList.ApplyRows(target, "default");
            if (_items.Count > 0)
            {
                // The remembered row is reused only if it is still in range; otherwise focus goes
                // to row 0. Resetting it to -1 makes the next load start at the top unless Enter
                // sets it again.
                int fo = (_returnIndex >= 0 && _returnIndex < _items.Count) ? _returnIndex : 0;
                _returnIndex = -1;
                HubList.SelectedIndex = fo;
                FocusIndex(fo);
            }
        }

        private static string Str(JsonElement el, string p) =>
            el.TryGetProperty(p, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Tab is swallowed so that focus stays in the list.
            if (e.Key == System.Windows.Input.Key.Tab) { e.Handled = true; return; }
            if (e.Key == System.Windows.Input.Key.Return && HubList.SelectedItem is Item it)
            {
                e.Handled = true;
                // Remembered so that the list can refocus this row when the page is loaded again.
                _returnIndex = HubList.SelectedIndex;
                if (it.Route == "forum")
                {
                    ForumMem.ListSelectedPostId = -1;
                    EnterCommunity();
                    return;
                }
                if (it.Route == "zdf")
                {
                    ZdfMem.ListSelectedTid = 0;
                    // Fire-and-forget; EnterZdf catches its own errors.
                    _ = EnterZdf();
                    return;
                }
                Nav.Go(it.Route);
                return;
            }
            if (e.Key == System.Windows.Input.Key.Back) { e.Handled = true; Nav.GoBack(); }
        }

        private void EnterCommunity()
        {
            // Without a forum token the user is sent to the forum login page instead.
            if (string.IsNullOrWhiteSpace(SessionState.ForumToken))
            {
                Nav.Go("forum_login");
                return;
            }
            Nav.Go("forum");
        }

        private async Task EnterZdf()
        {
            try
            {
                var st = await ApiClient.Call("zd_status", new { user = SessionState.GameName });
                // Only a JSON true in logged_in opens zdf directly. Any failure of the call goes
                // to its login page.
                bool li = st.TryGetProperty("logged_in", out var l) && l.ValueKind == JsonValueKind.True;
                Nav.Go(li ? "zdf" : "zdf_login");
            }
            catch { Nav.Go("zdf_login"); }
        }

        private void FocusIndex(int index) => ListFocus.Item(HubList, index);

        public sealed class Item
        {
            public string Name { get; set; } = "";
            public string Route { get; set; } = "";
            public override string ToString() => Name;
        }
    }
}
