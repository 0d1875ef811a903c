/*
 * Restyles every ListBox under a window from the skin's list_row settings. DecorateLists reads the
 * geometry and brush names, folds them into a signature string and hands each ListBox found in the
 * visual tree to Apply. Apply replaces the item container template with a rounded row box, an
 * optional selection rail and triggers for selection and keyboard focus. It then attaches an icon
 * column through ApplyIconTemplate and row animations through HookRowAnim. Per-ListBox attached
 * properties record the signatures already applied and the hooks already attached, so repeated
 * calls after a skin refresh rebuild a list only when its settings changed. Exceptions are
 * swallowed throughout, so a failure leaves the list as it was.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace VelnoNex.Win;

/// <summary>
/// 列表行装饰：把 skin 的 [list_row] 段画到视觉树上（圆角/边框/选中态/焦点环/行间距），
/// 用附加属性记录是否已挂，设 ItemContainerStyle。
/// </summary>
public static class UiRow
{
    /// <summary>
    /// Marks a ListBox whose Loaded handler has already been attached, so the handler is added only
    /// once.
    /// </summary>
    private static readonly DependencyProperty WatchedProperty =
        DependencyProperty.RegisterAttached("Watched", typeof(bool), typeof(UiRow), new PropertyMetadata(false));
    /// <summary>
    /// Holds the signature last applied to a ListBox; Apply compares against it to skip lists that
    /// are already up to date.
    /// </summary>
    private static readonly DependencyProperty SigProperty =
        DependencyProperty.RegisterAttached("Sig", typeof(string), typeof(UiRow), new PropertyMetadata(""));

    /// <summary>显式配置了就用配置值，否则退到主题笔刷名。</summary>
    private static string Pick(string explicitValue, string themeBrushName)
    {
        // An empty configured value means the theme brush name is used instead, e.g. an empty
        // row_bg gives "CardAlt".
        if (explicitValue.Length <= 0) return themeBrushName;
        return explicitValue;
    }

    /// <summary>给窗口里所有 ListBox 挂上装饰；签名未变的 ListBox 跳过。</summary>
    public static void DecorateLists(DependencyObject root)
    {
        try
        {
            if (root is null) return;
            // With decoration switched off, lists keep their default look and no hooks are
            // attached.
            if (!UiKit.DecorOn()) return;   // 装饰关了 = 不装饰、原样显示
            var radius = UiKit.Style("list_row", "radius");
            var bw = UiKit.Style("list_row", "border_width");
            var railW = UiKit.Style("list_row", "rail_width");
            var gap = UiKit.Style("list_row", "row_gap");
            var inset = UiKit.Style("list_row", "row_inset");
            var fw = UiKit.Style("list_row", "focus_width");
            string rowBg = Pick(UiKit.StyleStr("list_row", "row_bg"), "CardAlt");
            string rowBd = Pick(UiKit.StyleStr("list_row", "row_border"), "DividerColor");
            string selBg = Pick(UiKit.StyleStr("list_row", "selected_bg"), "SelectedBg");
            string selBd = Pick(UiKit.StyleStr("list_row", "selected_border"), "SelectedBorder");
            string ring = Pick(UiKit.StyleStr("list_row", "focus_ring"), "FocusRing");

            // 一行都没配 → 跳过装饰，保持原样
            if (radius <= 0 && bw <= 0 && railW <= 0 && gap <= 0 && inset <= 0 && fw <= 0
                && rowBg.Length == 0 && rowBd.Length == 0 && selBg.Length == 0 && selBd.Length == 0 && ring.Length == 0) return;

            // 签名 = 主题相关几何 + 笔刷名 + 图标生成号 + 图标尺寸
            var sig = string.Join("|",
                radius, bw, railW, gap, inset,
                fw,
                rowBg, rowBd, selBg, selBd, ring,
                UiIcons.Generation, UiKit.Style("list_row", "icon_size"));

            // Brush names are resolved once per call and shared by every list; a name UiKit cannot
            // resolve reaches Apply as null, and Apply falls back or skips the matching trigger.
            foreach (ListBox lb in FindAll<ListBox>(root))
                Apply(lb, sig, radius, bw, railW, gap, inset, fw,
                    UiKit.BrushNamed(rowBg), UiKit.BrushNamed(rowBd),
                    UiKit.BrushNamed(selBg), UiKit.BrushNamed(selBd), UiKit.BrushNamed(ring));
        }
        catch { }
    }

    private static void Apply(ListBox lb, string sig,
        double radius, double bw, double railW, double gap, double inset,
        double fw,
        Brush rowBg, Brush rowBd,
        Brush selBg, Brush selBd, Brush ring)
    {
        try
        {
            if (lb is null) return;
            // The Loaded hook is attached whether or not the signature matches, so a list that is
            // still outside the visual tree is decorated again once it loads.
            if (!(lb.GetValue(WatchedProperty) is bool w && w))
            {
                lb.SetValue(WatchedProperty, true);
                lb.Loaded += (s, e) => DecorateLists(lb);  // 控件没进视觉树时刷不到，Loaded 后补刷
            }
            // Equal signature means the current template was built from the same settings, so
            // nothing is rebuilt.
            if ((lb.GetValue(SigProperty) as string) == sig) return;
            lb.SetValue(SigProperty, sig);

            var none = UiKit.BrushNamed("Transparent") ?? new SolidColorBrush();
            var tpl = new ControlTemplate(typeof(ListBoxItem));
            var root = new FrameworkElementFactory(typeof(Grid));
            // Half the gap goes above and half below each row: with row_gap 8, each row box gets a
            // 4-pixel top and bottom margin, giving 8 pixels between neighbouring rows.
            double rowPad = gap / 2;

            // 左边"竖条"列：选中时亮起的指示竖条
            if (railW > 0)
            {
                var c0 = new FrameworkElementFactory(typeof(ColumnDefinition));
                c0.SetValue(ColumnDefinition.WidthProperty, new GridLength(railW));
                var c1 = new FrameworkElementFactory(typeof(ColumnDefinition));
                c1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
                root.AppendChild(c0); root.AppendChild(c1);
                var rail = new FrameworkElementFactory(typeof(Border));
                rail.Name = "Rail";
                rail.SetValue(Grid.ColumnProperty, 0);
                rail.SetValue(FrameworkElement.WidthProperty, railW);
                rail.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                rail.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
                // The rail uses the focus ring brush, then the selected border brush, then
                // transparent; it starts hidden and only the selection trigger shows it.
                rail.SetValue(Border.BackgroundProperty, (Brush?)(ring is null ? selBd : ring) ?? none);
                rail.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
                root.AppendChild(rail);
            }

            // 行盒:圆角+边框;有竖条时放第 1 列
            var pad = rowPad;
            var rb = new FrameworkElementFactory(typeof(Border));
            rb.Name = "RowBox";
            rb.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            rb.SetValue(Border.BorderThicknessProperty, new Thickness(bw));
            rb.SetValue(Border.BackgroundProperty, (Brush?)rowBg ?? none);
            rb.SetValue(Border.BorderBrushProperty, (Brush?)rowBd ?? none);
            rb.SetValue(FrameworkElement.MarginProperty, new Thickness(inset, pad, inset, pad));
            // Padding is bound to the ListBoxItem's own Padding, so item padding still reaches the
            // content inside the new template.
            rb.SetValue(Border.PaddingProperty, new Binding("Padding")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.Name = "RowContent";
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            rb.AppendChild(cp);
            // Without a rail the grid has no column definitions, so the row box fills the single
            // cell.
            if (railW > 0) rb.SetValue(Grid.ColumnProperty, 1);
            root.AppendChild(rb);

            tpl.VisualTree = root;

            if (selBg is not null) AddTrigger(tpl, ListBoxItem.IsSelectedProperty, true, Border.BackgroundProperty, selBg, "RowBox");
            var rowFgName = UiKit.StyleStr("list_row", "selected_fg");
            // The selected foreground comes from selected_fg, or TextFg when that is empty, and is
            // set on the content presenter so text inside the row inherits it.
            if (UiKit.BrushNamed(rowFgName.Length > 0 ? rowFgName : "TextFg") is { } selFg)
            {
                var trFg = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                trFg.Setters.Add(new Setter(TextElement.ForegroundProperty, selFg, "RowContent"));
                tpl.Triggers.Add(trFg);
            }
            if (selBd is not null) AddTrigger(tpl, ListBoxItem.IsSelectedProperty, true, Border.BorderBrushProperty, selBd, "RowBox");
            if (railW > 0)
                AddTrigger(tpl, ListBoxItem.IsSelectedProperty, true, UIElement.VisibilityProperty, Visibility.Visible, "Rail");
            // Added after the selection triggers, so when a row is selected and focused the later
            // focus trigger's border brush and thickness take precedence.
            if (ring is not null && fw > 0)
            {
                var t = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
                t.Setters.Add(new Setter(Border.BorderBrushProperty, ring, "RowBox"));
                t.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(fw), "RowBox"));
                tpl.Triggers.Add(t);
            }

            // 原有的 ItemContainerStyle 作 BasedOn，免得直接替换时丢掉它里面的触发器
            var st = new Style(typeof(ListBoxItem));
            // BasedOn keeps setters and triggers from the list's existing container style, with
            // only the template overridden.
            if (lb.ItemContainerStyle is not null) st.BasedOn = lb.ItemContainerStyle;
            st.Setters.Add(new Setter(Control.TemplateProperty, tpl));
            lb.ItemContainerStyle = st;
            HookIconRetry(lb);
            ApplyIconTemplate(lb);
            HookRowAnim(lb);
        }
        catch { }
    }
    private static readonly DependencyProperty IconSigProperty =
        DependencyProperty.RegisterAttached("IconSig", typeof(string), typeof(UiRow), new PropertyMetadata(""));
    private static readonly DependencyProperty IconWatchProperty =
        DependencyProperty.RegisterAttached("IconWatch", typeof(bool), typeof(UiRow), new PropertyMetadata(false));

    /// <summary>列表数据晚于装饰到达时：监听 Items 变化和容器生成，重试套图标模板。</summary>
    private static void HookIconRetry(ListBox lb)
    {
        try
        {
            // Returns when the flag is already true, so the collection and generator handlers are
            // attached once per list.
            if (lb is null || lb.GetValue(IconWatchProperty) is not bool w || w) return;
            lb.SetValue(IconWatchProperty, true);
            if (lb.Items is System.Collections.Specialized.INotifyCollectionChanged c)
                c.CollectionChanged += (s2, e2) => ApplyIconTemplate(lb);
            lb.ItemContainerGenerator.StatusChanged += (s2, e2) => ApplyIconTemplate(lb);
        }
        catch { }
    }

    /// <summary>在行内文本前面加一个图标列（Path，数据绑定到项的 Icon）。
    /// 主题没配图标尺寸或没有图标时不挂；签名未变、或列表已有自己的 ItemTemplate 时跳过。</summary>
    private static void ApplyIconTemplate(ListBox lb)
    {
        try
        {
            // An empty list is skipped because the first item is needed to decide how its text is
            // bound.
            if (lb is null || lb.Items.Count == 0) return;
            var size = UiKit.Style("list_row", "icon_size");
            if (size <= 0) return;
            if (UiIcons.Generation <= 0) return;   // 主题没定义任何图标 → 不挂图标列
            var gap = UiKit.Style("list_row", "icon_gap");
            var fg = UiKit.StyleStr("list_row", "icon_color");
            // 签名 = 图标尺寸 + 间距 + 颜色 + 图标生成号
            var sig = $"{size}|{gap}|{fg}|{UiIcons.Generation}";
            if ((lb.GetValue(IconSigProperty) as string) == sig) return;
            // No stored icon signature plus an existing ItemTemplate means the template came from
            // elsewhere, so it is left untouched.
            if (((lb.GetValue(IconSigProperty) as string) ?? "").Length == 0 && lb.ItemTemplate is not null) return;

            var first = lb.Items[0];
            if (first is null) return;
            var dmpStr = lb.DisplayMemberPath ?? "";
            // Text binds to the DisplayMemberPath property when one is set, e.g. "Title",
            // otherwise to the item itself through its ToString.
            var textPath = dmpStr.Length > 0 ? dmpStr : ".";
            // A DisplayMemberPath that is not a direct property of the first item leaves the list
            // unchanged.
            if (dmpStr.Length > 0 && first.GetType().GetProperty(dmpStr) is null) return;
            var firstText = first.ToString() ?? "";
            // If ToString yields nothing or just the type name, the item has no useful text of its
            // own, so the template is not applied.
            if (firstText.Length == 0 || firstText == first.GetType().FullName || firstText == first.GetType().Name) return;

            var tmpl = new DataTemplate();
            var grid = new FrameworkElementFactory(typeof(Grid));
            var c0 = new FrameworkElementFactory(typeof(ColumnDefinition));
            c0.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            var c1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            c1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            grid.AppendChild(c0); grid.AppendChild(c1);

            var icon = new FrameworkElementFactory(typeof(Path));
            icon.SetValue(Grid.ColumnProperty, 0);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(FrameworkElement.WidthProperty, (double)size);
            icon.SetValue(FrameworkElement.HeightProperty, (double)size);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, gap, 0));
            icon.SetValue(Shape.StretchProperty, Stretch.Uniform);
            icon.SetValue(Shape.FillProperty, UiKit.BrushNamed(fg.Length > 0 ? fg : "IconFg"));
            // Each item must expose an Icon property; UiIcons.Converter turns its value into the
            // Path geometry.
            icon.SetBinding(Path.DataProperty, new Binding("Icon") { Converter = UiIcons.Converter });
            grid.AppendChild(icon);

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(Grid.ColumnProperty, 1);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
            grid.AppendChild(text);

            tmpl.VisualTree = grid;
            // WPF does not allow DisplayMemberPath and ItemTemplate together, so the path is
            // cleared; the text binding built above already carries it.
            lb.DisplayMemberPath = null;
            lb.ItemTemplate = tmpl;
            lb.SetValue(IconSigProperty, sig);
            HookIconRetry(lb);
        }
        catch { }
    }

    private static readonly DependencyProperty EnteredProperty =
        DependencyProperty.RegisterAttached("Entered", typeof(bool), typeof(UiRow), new PropertyMetadata(false));

    /// <summary>启用行级入场/获焦动效（时长 list_enter_ms / focus_ms），两项都为 0 时不挂。</summary>
    private static void HookRowAnim(ListBox lb)
    {
        try
        {
            var enterMs = UiKit.AnimMs("list_enter_ms");
            var focusMs = UiKit.AnimMs("focus_ms");
            // Durations come from the skin; with both at zero, no generator handler is attached.
            if (enterMs <= 0 && focusMs <= 0) return;
            lb.ItemContainerGenerator.StatusChanged += (s, e) =>
            {
                try
                {
                    // Containers exist only once generation finishes, so earlier status changes
                    // are ignored.
                    if (lb.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) return;
                    for (var i = 0; i < lb.Items.Count; i++)
                    {
                        if (lb.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem c) continue;
                        if (focusMs > 0) HookRowFocus(c, focusMs);
                        if (enterMs <= 0) continue;
                        // The Entered flag keeps each container's entrance animation to one run,
                        // even though this handler fires on every regeneration.
                        if ((bool)(c.GetValue(EnteredProperty) ?? false)) continue;
                        c.SetValue(EnteredProperty, true);
                        EnterRow(c, enterMs);
                    }
                }
                catch { }
            };
        }
        catch { }
    }

    /// <summary>
    /// Fades the row in from transparent while sliding it up 6 pixels into place over the given
    /// duration.
    /// </summary>
    private static void EnterRow(FrameworkElement el, double ms)
    {
        try
        {
            var tr = new TranslateTransform(0, 6);
            var tg = new TransformGroup(); tg.Children.Add(tr);
            el.RenderTransform = tg;
            el.Opacity = 0;
            var d = TimeSpan.FromMilliseconds(ms);
            el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, d));
            tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, d));
        }
        catch { }
    }

    /// <summary>获得键盘焦点时的一次轻呼吸（透明度 0.86 → 1）。</summary>
    private static void HookRowFocus(FrameworkElement el, double ms)
    {
        el.GotKeyboardFocus += (s, e) =>
        {
            try
            {
                // Opacity below 1 means the entrance fade is still running, and starting a second
                // opacity animation would replace it.
                if (el.Opacity < 1.0) return;   // 还在入场动画里，不叠加
                el.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0.86, 1.0, TimeSpan.FromMilliseconds(ms)));
            }
            catch { }
        };
    }

    /// <summary>手动触发一次装饰（皮肤刷新后调）。</summary>
    public static void RefreshCurrent()
    {
        try
        {
            // Only the main window's tree is decorated; other open windows are not visited here.
            var win = Application.Current?.MainWindow;
            if (win is not null) DecorateLists(win);
        }
        catch { }
    }

    /// <summary>
    /// Adds a template trigger that sets one property on the named template part while the given
    /// property has the given value.
    /// </summary>
    private static void AddTrigger(ControlTemplate ct, DependencyProperty prop, object value,
        DependencyProperty target, object tv, string targetName)
    {
        var t = new Trigger { Property = prop, Value = value };
        t.Setters.Add(new Setter(target, tv, targetName));
        ct.Triggers.Add(t);
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree below root, root excluded; ListBoxes nested inside
    /// other ListBoxes are returned as well.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T t) yield return t;
            foreach (var f in FindAll<T>(c)) yield return f;
        }
    }
}
