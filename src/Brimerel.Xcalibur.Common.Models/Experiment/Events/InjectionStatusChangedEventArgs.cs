/*
 * Event data for an injection's new InjectionStatus, together with an extra data dictionary.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class InjectionStatusChangedEventArgs : InjectionEventArgsBase
    {
        public InjectionStatusChangedEventArgs(string jobId, Guid injectionId, int index, InjectionStatus status, IDictionary<string, object> data)
            : base(jobId, injectionId, index)
        {
            Status = status;
            Data = data;
        }

        public InjectionStatus Status { get; }

        /// <summary>
        /// Stored by reference as passed in.
        /// </summary>
        public IDictionary<string, object> Data { get; }
    }
}
