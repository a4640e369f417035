/*
 * Base class for one-time disposal: subclasses override Dispose(bool) for cleanup, and others can
 * subscribe to Disposed.
 */
using System;
using System.Threading;

namespace Brimerel.Xcalibur.Common.Models
{
    public abstract class DisposableObject : IDisposable
    {
        private int _disposed;

        public event EventHandler Disposed;

        public void Dispose()
        {
            // Exchange sets the flag and returns the old value atomically, so of repeated or
            // concurrent calls only the first cleans up and raises Disposed.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            Dispose(true);
            GC.SuppressFinalize(this);
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
