/*
 * A page that lists member rows for the current game, fetched from the API. It reloads when it
 * first loads and every time it becomes visible. Enter runs the selected row's action, Backspace
 * navigates back, and Tab is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace VelnoNex.Win;
public partial class MemberPage : System.Windows.Controls.Page { private bool _loading;
  /// <summary>
  /// Loaded and a visibility change can both fire on first show. The _loading flag drops the second
  /// call while the first is still running.
  /// </summary>
  public MemberPage(){InitializeComponent(); Loaded += async (_,_)=>await LoadAsync(); IsVisibleChanged += (_,__)=>{if(IsVisible)LoadAsync();};}
  /// <summary>
  /// The new rows are built in a separate list, so _items is only replaced once the fetch has
  /// finished.
  /// </summary>
  async System.Threading.Tasks.Task LoadAsync(){if(_loading)return;_loading=true;try{var target=new List<Item>();try{
var rows=UiKit.RowsLoose(await ApiClient.Call("member_rows",new{game=SessionState.GameName},15,true));
// An API failure becomes a single row with no Act, so pressing Enter on it does nothing.
foreach(var row in rows)target.Add(new Item{Name=row.Text,Act=row.Act,Params=row.Params});}catch(ApiException ex){target.Add(new Item{Name="查询失败："+ex.Message});}
// An empty result shows a placeholder row instead of an empty list.
if(target.Count==0)target.Add(new Item{Name="暂时查不到会员信息"});
// finally clears the flag even if ApplyRows or focusing throws, so later loads are not blocked.
_items.Clear();_items.AddRange(target);MemberList.ApplyRows(target);if(_items.Count>0){MemberList.SelectedIndex=0;FocusIndex(0);}}finally{_loading=false;}}
  /// <summary>
  /// Enter acts only when the selected item has a non-empty Act.
  /// </summary>
  void OnPreviewKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Tab){e.Handled=true;return;}if(e.Key==Key.Enter){e.Handled=true;if(MemberList.SelectedItem is Item sel&&sel.Act.Length>0)UiKit.GoOrRun(sel.Act,sel.Params,_=>{});return;}if(e.Key==Key.Back){e.Handled=true;Nav.GoBack();}}
        void FocusIndex(int index){if(index<0||index>=_items.Count)return;try{MemberList.SelectedIndex=index;}catch{}try{MemberList.UpdateLayout();}catch{}
            // The item container may not exist yet. This retries up to 20 times with 30 ms sleeps,
            // at most about 600 ms, which blocks the UI thread while it waits.
            Dispatcher.BeginInvoke(new Action(()=>{for(int i=0;i<20;i++){if(MemberList.ItemContainerGenerator.ContainerFromIndex(index) is System.Windows.Controls.ListBoxItem item){item.Focus();return;}System.Threading.Thread.Sleep(30);}}),System.Windows.Threading.DispatcherPriority.ApplicationIdle);}
  readonly List<Item> _items=new();
  public sealed class Item{public string Name{get;set;}="";public string Act{get;set;}="";public string Params{get;set;}="";public override string ToString()=>Name;}
  /// <summary>
  /// IntOr returns def when the property is missing or is not a JSON number.
  /// </summary>
  static int IntOr(JsonElement el, string p, int def=0){if(!el.TryGetProperty(p,out var v)||v.ValueKind!=JsonValueKind.Number)return def;return v.GetInt32();}
}
