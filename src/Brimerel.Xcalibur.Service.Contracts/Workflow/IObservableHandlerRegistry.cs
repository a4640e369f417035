/*
 * Registry maps a name to an observable stream and its handler list; each handler gets the event
 * args and the workflow controller data.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IObservableHandlerRegistry
    {
        IDictionary<string, Tuple<IObservable<EventArgs>, IList<Action<EventArgs, IWorkflowControllerData>>>> Registry { get; }

        void Register(string name, IObservable<EventArgs> stream, Action<EventArgs, IWorkflowControllerData> handler);
    }
}
