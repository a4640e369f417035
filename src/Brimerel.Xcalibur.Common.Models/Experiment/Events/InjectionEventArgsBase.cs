/*
 * Base for injection events, adding the injection's Guid and its integer Index to the job id;
 * derived events pass all three through this constructor.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public abstract class InjectionEventArgsBase : ExperimentEventArgsBase
    {
        protected InjectionEventArgsBase(string jobId, Guid injectionId, int index)
            : base(jobId)
        {
            InjectionId = injectionId;
            Index = index;
        }

        public Guid InjectionId { get; }

        public int Index { get; }
    }
}
