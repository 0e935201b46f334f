using System.Data.SqlClient;

namespace CatalogBase
{
    /// <summary>
    /// Hook for keeping the database connection awake during an operation.
    /// Starting it currently does nothing.
    /// </summary>
    public static class CBConnectionPool
    {
        static System.Threading.CancellationTokenSource _cts;
        static readonly object _lock = new object();

        public static void Start()
        {
           // No-op: connection keep-alive is disabled.
        }

        public static void Stop()
        {
            lock (_lock)
            {
                // Stop may run when no source exists; the null check makes it a no-op then, and
                // repeated calls do nothing.
                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                    // Cleared under the lock so a later Stop never cancels or disposes the same
                    // source twice.
                    _cts = null;
                }
            }
        }
    }
}
