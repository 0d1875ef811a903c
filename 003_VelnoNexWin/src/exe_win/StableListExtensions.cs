/*
 * Keeps an ItemsControl bound to one long-lived ObservableCollection per control and cache key,
 * and updates that collection in place from a fresh row list instead of replacing ItemsSource.
 * Each row gets a text key built by reflection over its string properties, and duplicate keys get
 * numbered suffixes. StableList.Apply receives that key function together with Copy, which writes
 * a new row's public properties onto a kept object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace VelnoNex.Win
{
    public static class StableListExtensions
    {
        /// <summary>
        /// Stores are weakly tied to each control, so the per-key collections live only as long as
        /// the control does.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemsControl, Dictionary<string, object>> Stores = new();

        public static void ApplyRows<T>(this ItemsControl ctl, IReadOnlyList<T> rows, string cacheKey = "default")
        {
            if (ctl == null || rows == null) return;

            if (!Stores.TryGetValue(ctl, out var dict))
            {
                dict = new Dictionary<string, object>(StringComparer.Ordinal);
                Stores.Add(ctl, dict);
            }

            string ck = string.IsNullOrEmpty(cacheKey) ? "default" : cacheKey;
            ObservableCollection<T> store;
            // An entry created for another element type is replaced by a fresh empty collection.
            if (!dict.TryGetValue(ck, out var existing) || existing is not ObservableCollection<T>)
            {
                store = new ObservableCollection<T>();
                dict[ck] = store;
            }
            else
            {
                store = (ObservableCollection<T>)existing;
            }
            // Assigned only when it is a different object, so repeat calls leave the binding
            // alone.
            if (!ReferenceEquals(ctl.ItemsSource, store))
            {
                ctl.ItemsSource = store;
            }

            // 以"稳定 key 列表"做 diff；重复 key 会被赋唯一后缀，
            // 确保同名条目不会被错误地复用/删改
            var keyMap = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            // Both passes share keyMap but count duplicates separately, so the nth duplicate in
            // the store and the nth in rows get the same key: two rows named Home become Name:Home
            // and Name:Home#1 on each side.
            AssignKeys(store);
            AssignKeys(rows);

            StableList.Apply(store, rows,
                o => o != null && keyMap.TryGetValue(o, out var mk) ? mk : KeyOf(o),
                (o, s) => Copy(o, s));

            void AssignKeys(IEnumerable<T> seq)
            {
                var cnt = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var o in seq)
                {
                    if (o == null) continue;
                    string k = KeyOf(o);
                    cnt.TryGetValue(k, out int n);
                    cnt[k] = n + 1;
                    keyMap[o] = n == 0 ? k : k + "#" + n;
                }
            }
        }

        /// <summary>
        /// Checked in this order, and the first public readable string property with a non-empty
        /// value gives the key; an object whose Id is "7" and that has no Key yields Id:7.
        /// </summary>
        private static readonly string[] KeyProps = { "Key", "Id", "ID", "Route", "Action", "Text", "Name", "Title", "Label" };

        private static string KeyOf(object o)
        {
            if (o == null) return "";
            if (o is string s) return "s:" + s;
            var t = o.GetType();
            foreach (var name in KeyProps)
            {
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.PropertyType == typeof(string) && p.CanRead)
                {
                    if (p.GetValue(o) is string v && !string.IsNullOrEmpty(v)) return name + ":" + v;
                }
            }
            // With no usable property the key falls back to ToString text behind a t: prefix.
            return "t:" + (o?.ToString());
        }

        private static void Copy(object oldObj, object src)
        {
            if (oldObj == null || src == null) return;
            foreach (var p in src.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!p.CanRead || !p.CanWrite) continue;
                if (p.GetIndexParameters().Length > 0) continue;
                var name = p.Name;
                // Selection and focus flags on the kept object are left as they are.
                if (name == "IsSelected" || name == "IsKeyboardFocusWithin") continue;
                try { p.SetValue(oldObj, p.GetValue(src)); } catch { /* 只复制能赋值的属性 */ }
            }
        }
    }
}
