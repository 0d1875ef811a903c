/*
 * Sends the client_startup_ready API call once both the login and update-ready flags have been
 * raised, in either order. Each Mark method triggers a check only on its first call, and the
 * _requested flag lets just one caller start the background send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelnoNex.Win
{
    public static class StartupGate
    {
        private static int _loggedIn, _updateReady, _requested;

        public static void MarkLoggedIn()
        {
            if (Interlocked.Exchange(ref _loggedIn, 1) == 0) TryStart();
        }

        public static void MarkUpdateReady()
        {
            if (Interlocked.Exchange(ref _updateReady, 1) == 0) TryStart();
        }

        private static void TryStart()
        {
            if (Volatile.Read(ref _loggedIn) != 1 || Volatile.Read(ref _updateReady) != 1) return;
            if (Interlocked.Exchange(ref _requested, 1) == 1) return;

            // Makes up to three tries, waiting 600 ms before the first and 3000 ms before each
            // retry. After the third failure _requested is cleared so a later TryStart can send
            // again, and the error is logged.
            _ = Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        await Task.Delay(attempt == 0 ? 600 : 3000);
                        await ApiClient.Call("client_startup_ready");
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (attempt == 2)
                        {
                            Interlocked.Exchange(ref _requested, 0);
                            try { Logs.W("startup", "启动内容检查失败：" + ex.Message); } catch { }
                        }
                    }
                }
            });
        }
    }
}
