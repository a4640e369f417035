/*
 * Event data marking an injection's start, with only job id, injection id and index.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public class InjectionStartEventArgs : InjectionEventArgsBase
    {
        public InjectionStartEventArgs(string jobId, Guid injectionId, int index)
            : base(jobId, injectionId, index)
        {
        }
    }
}
