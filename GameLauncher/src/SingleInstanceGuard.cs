/*
 * Keeps one launcher per session by holding a named mutex, and lets a second launch ask the
 * running one to come forward through a named auto-reset event. TryAcquire either gets the mutex,
 * optionally waiting for a restarting predecessor, and builds a guard that starts a background
 * waiter thread, or it returns false so the caller can use RequestActivateExisting instead. The
 * waiter raises Activated each time the event is signalled. Dispose stops it by cancelling, joins
 * the thread, then releases the mutex and closes the handles.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GameLauncher
{
    public sealed class SingleInstanceGuard : IDisposable
    {
        public const string RestartSwitch = "--restart";
        /// <summary>
        /// Bounds how long a launch carrying the restart switch waits for the previous instance to
        /// release the mutex.
        /// </summary>
        public static readonly TimeSpan RestartWaitTimeout = TimeSpan.FromSeconds(15);

        internal const string DefaultMutexName = @"Local\QuanoFenLauncher.SingleInstance";
        internal const string DefaultActivateEventName = @"Local\QuanoFenLauncher.Activate";

        private readonly Mutex mutex;
        private readonly EventWaitHandle activateEvent;
        private readonly Thread waiter;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Volatile because Dispose sets it on one thread while the waiter thread reads it.
        /// </summary>
        private volatile bool disposed;

        public event Action? Activated;

        private SingleInstanceGuard(Mutex mutex, EventWaitHandle activateEvent)
        {
            this.mutex = mutex;
            this.activateEvent = activateEvent;

            waiter = new Thread(WaitForActivation)
            {
                IsBackground = true,
                Name = "LauncherSingleInstance"
            };
            // The thread starts as soon as the guard exists; as a background thread it does not
            // keep the process alive.
            waiter.Start();
        }

        public static bool HasRestartSwitch(IReadOnlyList<string> args)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Count; i++)
            {
                if (string.Equals(args[i], RestartSwitch, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static bool TryAcquire(bool waitForPrevious, out SingleInstanceGuard? guard)
        {
            return TryAcquire(waitForPrevious, RestartWaitTimeout, DefaultMutexName, DefaultActivateEventName, out guard);
        }

        public static bool TryAcquire(
            bool waitForPrevious,
            TimeSpan waitTimeout,
            string mutexName,
            string activateEventName,
            out SingleInstanceGuard? guard)
        {
            if (string.IsNullOrWhiteSpace(mutexName))
                throw new ArgumentException("Mutex name is required.", nameof(mutexName));
            if (string.IsNullOrWhiteSpace(activateEventName))
                throw new ArgumentException("Activate event name is required.", nameof(activateEventName));

            var mutex = new Mutex(initiallyOwned: false, name: mutexName);
            // TimeSpan.Zero makes WaitOne a non-blocking test, so a normal launch fails at once
            // while a restart waits up to the timeout.
            var wait = waitForPrevious ? waitTimeout : TimeSpan.Zero;
            bool acquired;

            try
            {
                acquired = mutex.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // A crashed previous launcher can leave its process mutex abandoned. The OS grants this
                // waiter ownership, so treat that as normal acquisition.
                acquired = true;
            }

            // On failure the mutex handle is disposed here, because no guard will own it.
            if (!acquired)
            {
                mutex.Dispose();
                guard = null;
                return false;
            }

            // The event is created or opened by name, so this guard and RequestActivateExisting in
            // another process share one kernel event. Auto-reset means each Set wakes the waiter
            // once.
            var activationEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: activateEventName);

            guard = new SingleInstanceGuard(mutex, activationEvent);
            return true;
        }

        public static void RequestActivateExisting()
        {
            RequestActivateExisting(DefaultActivateEventName);
        }

        public static void RequestActivateExisting(string activateEventName)
        {
            using var activationEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: activateEventName);

            // Opens or creates the event, signals it and closes the handle; the running guard's
            // waiter then raises Activated.
            activationEvent.Set();
        }

        public void Dispose()
        {
            // Repeat calls return early, so the handles are disposed only once.
            if (disposed) return;
            disposed = true;
            cancellation.Cancel();
            // The join is bounded to one second so Dispose cannot hang on the waiter.
            waiter.Join(TimeSpan.FromSeconds(1));

            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, for example when Dispose runs on a different thread than TryAcquire
                // did. That exception is ignored so the handles below are still disposed.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            mutex.Dispose();
            activateEvent.Dispose();
            cancellation.Dispose();
        }

        private void WaitForActivation()
        {
            try
            {
                // Index 0 is the cancellation handle, so WaitAny returning 0 means Dispose was
                // called.
                var handles = new WaitHandle[] { cancellation.Token.WaitHandle, activateEvent };
                while (!disposed && !cancellation.IsCancellationRequested)
                {
                    int result = WaitHandle.WaitAny(handles);
                    if (result == 0 || disposed) return;
                    // Activated is raised on this background thread, not on the thread that
                    // subscribed.
                    Activated?.Invoke();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
