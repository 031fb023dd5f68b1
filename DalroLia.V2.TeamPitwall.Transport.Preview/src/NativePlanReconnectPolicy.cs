/*
 * Reruns a session with growing back-off while it fails with network-style errors. DelaySeconds
 * maps a failure count to 2, 5, 10 or 30 seconds, Transient picks which exceptions are retried,
 * and Run reports each outage through offline before awaiting the injected delay. A completed
 * session ends the loop; any other error, or cancellation of the token, propagates.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public static class NativePlanReconnectPolicy
    {
        public static int DelaySeconds(int failures)
        {
            // Zero or negative counts also give 2 seconds.
            if (failures <= 1) return 2;
            switch (failures)
            {
                case 2: return 5;
                case 3: return 10;
                default: return 30;
            }
        }

        public static bool Transient(Exception failure)
        {
            // Run rethrows once its own token is cancelled, so only other cancellations are
            // retried.
            return failure is IOException || failure is WebSocketException ||
                failure is WebException || failure is TimeoutException ||
                failure is OperationCanceledException;
        }

        public static async Task Run(Func<Task> session, Action<Exception, int> offline,
            Func<int, CancellationToken, Task> delay, CancellationToken cancellation)
        {
            // Failures accumulate across attempts and are never reset; the third failure in a row,
            // for example, gives 10 seconds.
            int failures = 0;
            int retry = 0;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                retry = 0;
                try
                {
                    await session().ConfigureAwait(false);
                    return;
                }
                catch (Exception failure)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!Transient(failure)) throw;
                    // The cap of 4 pins the delay at the 30-second case.
                    failures = Math.Min(4, failures + 1);
                    retry = DelaySeconds(failures);
                    offline(failure, retry);
                }
                await delay(retry, cancellation).ConfigureAwait(false);
            }
        }
    }
}
