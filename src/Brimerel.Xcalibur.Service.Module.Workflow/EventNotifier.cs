/*
 * Turns a cancellation token and named events into .NET events. Each SetCancellationToken call
 * replaces the earlier registration, so a cancel raises CancelRequested once. RaiseEvent hands the
 * name to EventRaised subscribers.
 */
using System;
using System.Threading;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    internal class EventNotifier : IEventNotifier
    {
        private CancellationTokenRegistration _cancellationRegistration;

        public event EventHandler CancelRequested;

        public event EventHandler<string> EventRaised;

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            // On the first call this disposes a default registration, which does nothing.
            _cancellationRegistration.Dispose();
            _cancellationRegistration = cancellationToken.Register(() => CancelRequested?.Invoke(this, EventArgs.Empty));
        }

        public void RaiseEvent(string eventName)
        {
            EventRaised?.Invoke(this, eventName);
        }
    }
}
