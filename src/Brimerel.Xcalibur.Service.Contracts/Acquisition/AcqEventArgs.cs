/*
 * Acquisition event naming the job and the event by string, with the instrument's original event
 * object, which is null by default.
 */
using System;

namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public class AcqEventArgs : EventArgs
    {
        public AcqEventArgs(string jobId, string eventName, object originalEventArgs = null)
        {
            JobId = jobId;
            EventName = eventName;
            OriginalEventArgs = originalEventArgs;
        }

        public string JobId { get; }

        public string EventName { get; }

        public object OriginalEventArgs { get; }
    }
}
