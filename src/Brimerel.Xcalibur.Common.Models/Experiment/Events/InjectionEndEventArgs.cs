/*
 * Event data for the end of an injection, with a dictionary of extra values.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class InjectionEndEventArgs : InjectionEventArgsBase
    {
        public InjectionEndEventArgs(string jobId, Guid injectionId, int index, IDictionary<string, object> data)
            : base(jobId, injectionId, index)
        {
            Data = data;
        }

        /// <summary>
        /// The passed dictionary is kept by reference, so later changes to it show here.
        /// </summary>
        public IDictionary<string, object> Data { get; }
    }
}
