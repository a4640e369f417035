/*
 * Settable implementation of IExperiment. Settings and Injections start as empty objects, so a new
 * experiment, or one deserialized from JSON that lacks those fields, has non-null values.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public class Experiment : IExperiment
    {
        public string JobId { get; set; }

        public string ExperimentName { get; set; }

        public string StorageFolder { get; set; }

        public string ExperimentPath { get; set; }

        public bool IsChild { get; set; }

        public AcquisitionSettings Settings { get; set; } = new AcquisitionSettings();

        public IList<Injection> Injections { get; set; } = new List<Injection>();
    }
}
