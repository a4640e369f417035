/*
 * Read-only view of an experiment, though Injections is a mutable list whose contents holders can
 * still change.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public interface IExperiment
    {
        string JobId { get; }

        string ExperimentName { get; }

        string StorageFolder { get; }

        string ExperimentPath { get; }

        bool IsChild { get; }

        AcquisitionSettings Settings { get; }

        IList<Injection> Injections { get; }
    }
}
