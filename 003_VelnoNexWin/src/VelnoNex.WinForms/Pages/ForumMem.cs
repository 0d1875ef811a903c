/*
 * Remembers a page and item index for each forum post id, keeping one copy in memory and one in
 * FocusStore. Reads check memory first and fill it from FocusStore on a miss.
 */
using System.Collections.Generic;

namespace VelnoNex.Win
{
    public static class ForumMem
    {
        private static string Key(int pid) => $"forum:{pid}";

        public static void RememberPos(int pid, int page, int index)
        {
            if (pid <= 0) return;
            // Out-of-range values are clamped before storing; for example, page 0 and index -3 are
            // stored as (1, 0).
            int p = page < 1 ? 1 : page, i = index < 0 ? 0 : index;
            _posByPost[pid] = (p, i);
            FocusStore.Set(Key(pid), p, i);
        }

        public static (int page, int index) GetPos(int pid)
        {
            // Ids of zero or below are never stored and always read as page 1, index 0.
            if (pid <= 0) return (1, 0);
            if (_posByPost.TryGetValue(pid, out var mem)) return mem;
            if (FocusStore.TryGet(Key(pid), out int pg, out int ix))
            {
                _posByPost[pid] = (pg, ix);
                return (pg, ix);
            }
            return (1, 0);
        }

        private static readonly Dictionary<int, (int page, int index)> _posByPost = new();
        /// <summary>
        /// The hub page resets this to -1 before entering the forum.
        /// </summary>
        public static int ListSelectedPostId = -1;
    }
}
