/*
 * Carries named events and cancel requests for a workflow, taking the cancellation token to watch.
 */
using System;
using System.Threading;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IEventNotifier
    {
        event EventHandler CancelRequested;

        event EventHandler<string> EventRaised;

        void SetCancellationToken(CancellationToken cancellationToken);

        void RaiseEvent(string eventName);
    }
}
