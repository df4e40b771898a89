/*
 * Runs the Search server in server mode on the main thread while a background thread waits for
 * Unix signals: SIGHUP reinitializes the server and waiting resumes, and SIGINT or SIGTERM stops
 * it.
 */
using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using TrackIt.Core.Search.DTSearchImpl;

namespace TrackIt.Search.Service
{
    /// <summary>
    /// The Search service program: starts the Search server and serves until Ctrl+C or SIGTERM; SIGHUP reinitializes it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            SearchServer server = new SearchServer();
            server.EnableServerMode = true;

            Thread signalThread = new Thread(() =>
            {
                UnixSignal[] signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGHUP) };
                while (UnixSignal.WaitAny(signals) == 2)
                {
                    // Without the reset SIGHUP stays signalled and WaitAny would return 2 at once,
                    // reinitializing in a loop.
                    signals[2].Reset();
                    server.Reinitialize(null);
                }
                server.Stop();
            });
            signalThread.IsBackground = true;
            signalThread.Start();

            try
            {
                server.Start();
            }
            catch (ThreadAbortException)
            {
                // Cancels the abort so Main still returns 0.
                Thread.ResetAbort();
            }
            return 0;
        }
    }
}
