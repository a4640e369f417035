/*
 * Keeps, for each name, one event stream and a growing list of handlers that take an event and
 * workflow controller data. The first registration for a name fixes its stream. Later
 * registrations under that name only append their handler.
 */
using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    public class ObservableHandlerRegistry : IObservableHandlerRegistry
    {
        /// <summary>
        /// The whole dictionary is exposed, so readers can enumerate each stream with its handlers.
        /// </summary>
        public IDictionary<string, Tuple<IObservable<EventArgs>, IList<Action<EventArgs, IWorkflowControllerData>>>> Registry { get; }

        public ObservableHandlerRegistry()
        {
            Registry = new Dictionary<string, Tuple<IObservable<EventArgs>, IList<Action<EventArgs, IWorkflowControllerData>>>>();
        }

        public void Register(string name, IObservable<EventArgs> stream, Action<EventArgs, IWorkflowControllerData> handler)
        {
            // Names are matched with the dictionary's default string comparison, which is
            // case-sensitive.
            if (!Registry.ContainsKey(name))
            {
                var handlers = new List<Action<EventArgs, IWorkflowControllerData>>();
                handlers.Add(handler);

                Registry[name] = new Tuple<IObservable<EventArgs>, IList<Action<EventArgs, IWorkflowControllerData>>>(stream, handlers);
            }
            else
            {
                // Add the handler to the existing registry item
                var currentRegistryItem = Registry[name];
                // The stream argument is ignored here, and the handler list keeps duplicates if
                // the same handler is registered twice.
                var handlers = currentRegistryItem.Item2;
                handlers.Add(handler);
            }
        }
    }
}
