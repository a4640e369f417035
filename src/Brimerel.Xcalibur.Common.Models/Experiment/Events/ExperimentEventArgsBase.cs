/*
 * Base for experiment events, so each one carries the job id it belongs to.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public abstract class ExperimentEventArgsBase : EventArgs
    {
        protected ExperimentEventArgsBase(string jobId)
        {
            JobId = jobId;
        }

        public string JobId { get; }
    }
}
