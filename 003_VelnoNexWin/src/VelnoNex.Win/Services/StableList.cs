/*
 * Reconciles an ObservableCollection with a new list by string key, keeping existing item
 * instances so bound views update in place instead of being rebuilt. Items whose keys are gone are
 * removed. Matching items get update(current, incoming) and are moved to their source position.
 * Unmatched source items are inserted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VelnoNex.Win
{
    public static class StableList
    {
        public static void Apply<T>(
            ObservableCollection<T> target,
            IReadOnlyList<T> source,
            Func<T, string> keyOf,
            Action<T, T>? update)
        {
            if (target == null || source == null || keyOf == null) return;
            var existing = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var item in target)
            {
                string key = keyOf(item);
                if (!string.IsNullOrEmpty(key)) existing[key] = item;
            }
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in source)
            {
                string key = keyOf(item);
                if (!string.IsNullOrEmpty(key)) wanted.Add(key);
            }
            // Target items with an empty key are always removed here, because wanted never holds
            // one.
            for (int i = target.Count - 1; i >= 0; i--)
                if (!wanted.Contains(keyOf(target[i]))) target.RemoveAt(i);
            // Example: with target A,B,C and source C,A, B is removed, then C moves from index 1
            // to 0, giving C,A.
            for (int wanted_i = 0; wanted_i < source.Count; wanted_i++)
            {
                T item = source[wanted_i];
                string key = keyOf(item);
                if (!string.IsNullOrEmpty(key) && existing.TryGetValue(key, out T? current))
                {
                    update?.Invoke(current!, item);
                    int currentIndex = target.IndexOf(current!);
                    if (currentIndex >= 0 && currentIndex != wanted_i)
                        target.Move(currentIndex, wanted_i);
                }
                else
                {
                    target.Insert(Math.Min(wanted_i, target.Count), item);
                }
            }
            while (target.Count > source.Count) target.RemoveAt(target.Count - 1);
        }
    }
}
