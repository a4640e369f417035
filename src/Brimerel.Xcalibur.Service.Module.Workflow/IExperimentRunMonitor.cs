/*
 * Contract for publishing experiment events as an observable stream, and for recording a job's
 * injection status or raw file name. TestHost subscribes to ExperimentEvents to collect every
 * event.
 */
using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    public interface IExperimentRunMonitor
    {
        IObservable<ExperimentEventArgsBase> ExperimentEvents { get; }

        void RaiseEvent(ExperimentEventArgsBase args);

        void UpdateInjectionStatus(string jobId, Guid injectionId, int index, InjectionStatus status, IDictionary<string, object> data = null);

        void UpdateInjectionFileName(string jobId, Guid injectionId, int index, string fileName);
    }
}
