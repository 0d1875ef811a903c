/*
 * Lists the stored accounts and acts on the chosen one. The list is rebuilt on load and whenever
 * the page becomes visible, so it follows the session store after logins, switches and removals:
 * the current user first, then one switch entry per other stored account, then add and logout.
 * Executing an entry updates the session store and SessionState together with presence notices,
 * then opens home, or the login page when adding an account or when none remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelnoNex.Win;

public partial class AccountPage : Page
{
    public sealed class Entry
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }

    private readonly List<Entry> _items = new();

    public AccountPage()
    {
        InitializeComponent();
        Loaded += (_, __) => BuildList();
        IsVisibleChanged += (_, __) => { if ((bool)IsVisible) BuildList(); };
    }

    private void BuildList()
    {
        var items = new List<Entry>();
        // The current user entry has an empty Kind, so pressing Enter on it runs none of
        // ExecuteAsync's branches.
        if (SessionStore.CurrentUser.Length > 0)
            items.Add(new Entry { Name = SessionStore.CurrentUser });

        // The account name is carried in Kind after the "switch_" prefix; ExecuteAsync strips the
        // prefix to get it back.
        foreach (var acc in SessionStore.ListAccounts())
            if (acc != SessionStore.CurrentUser)
                items.Add(new Entry { Name = "切换账号，" + acc, Kind = "switch_" + acc });

        items.Add(new Entry { Name = "添加账号", Kind = "add" });
        items.Add(new Entry { Name = "退出当前账号", Kind = "logout" });

        _items.Clear();
        _items.AddRange(items);
        AccountList.ApplyRows(items);
        if (_items.Count > 0)
        {
            AccountList.SelectedIndex = 0;
            FocusFirstItem();
        }
    }

    private void FocusFirstItem()
    {
        if (_items.Count == 0) return;
        try { AccountList.UpdateLayout(); } catch { }

        // Same deferred focus as AboutPage: up to 20 checks 30 ms apart for the first container,
        // leaving focus unchanged if none appears.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            for (var i = 0; i < 20; i++)
            {
                if (AccountList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item)
                {
                    item.Focus();
                    return;
                }
                System.Threading.Thread.Sleep(30);
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            // Swallow: Tab must not move focus out of the list.
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Return)
        {
            // ExecuteAsync is started without awaiting, so the key event returns while its awaited
            // steps continue.
            if (AccountList.SelectedItem is Entry it) { e.Handled = true; _ = ExecuteAsync(it); }
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            Nav.GoBack();
        }
    }

    private async System.Threading.Tasks.Task ExecuteAsync(Entry it)
    {
        if (it.Kind == "add")
        {
            Nav.Go("login");
            return;
        }
        if (it.Kind == "logout")
        {
            if (System.Windows.MessageBox.Show($"退出账号 {SessionState.ForumUser}？", "确认退出",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
            // Runs before the stored session is removed and before SessionState is changed.
            await PremiumPresence.NotifyOfflineAsync(false);
            SessionStore.Remove(SessionState.ForumUser);
            // The first remaining stored account, if any, becomes current; its token and user name
            // are loaded into SessionState, and the profile is refreshed only when the token is
            // non-empty.
            var next = SessionStore.ListAccounts().FirstOrDefault();
            if (next != null)
            {
                SessionStore.SwitchTo(next);
                var (nt, nu) = SessionStore.Load();
                SessionState.ForumToken = nt; SessionState.ForumUser = nu; SessionState.GameName = nu;
                await PremiumPresence.MarkOnlineAsync();
                if (nt.Length > 0) await ForumClient.RefreshProfileAsync();
                Nav.GoHome();
            }
            else
            {
                // With no account left, the token, user, admin flag and game name are all reset
                // before returning to login.
                SessionState.ForumToken = ""; SessionState.ForumUser = ""; SessionState.IsAdmin = false; SessionState.GameName = "";
                Nav.GoLogin();
            }
        }
        else if (it.Kind.StartsWith("switch_"))
        {
            await PremiumPresence.NotifyOfflineAsync(false);
            // For Kind "switch_acc2" the substring after the seven-character prefix gives "acc2".
            SessionStore.SwitchTo(it.Kind.Substring("switch_".Length));
            var (tok, usr) = SessionStore.Load();
            SessionState.ForumToken = tok; SessionState.ForumUser = usr; SessionState.GameName = usr;
            await PremiumPresence.MarkOnlineAsync();
            await ForumClient.RefreshProfileAsync();
            Nav.GoHome();
        }
    }
}
