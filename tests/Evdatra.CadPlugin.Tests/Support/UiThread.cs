/*
 * Queues test bodies onto one background STA thread that the static constructor starts on first
 * use. That thread runs the bodies one at a time in the order Run adds them. Run waits on an event
 * of its own and rethrows the body's exception on the caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Evdatra.CadPlugin.Tests.Support
{
    /// <summary>
    /// One long-lived STA thread for every WinForms test body (Mono's WinForms wants a single UI
    /// thread). Run blocks until the body ends and rethrows what it threw.
    /// </summary>
    public static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in Work.GetConsumingEnumerable())
                {
                    action();
                }
            })
            { IsBackground = true, Name = "add-in UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body, int timeoutSeconds = 300)
        {
            ExceptionDispatchInfo failure = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    // Capture keeps the original stack trace for the rethrow below.
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            });
            // On timeout the body still runs on the UI thread, and any later body waits behind it.
            if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException("The UI thread body did not end in " + timeoutSeconds + " s.");
            }

            failure?.Throw();
        }
    }
}
