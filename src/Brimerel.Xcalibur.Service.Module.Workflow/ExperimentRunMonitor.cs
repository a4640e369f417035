/*
 * Collects experiment events in one Rx subject and exposes them as a stream that callers can only
 * observe. Callers either pass in a ready-made event or have an injection status or file-name
 * event built from the given fields. Module registers it as a single instance, so every subscriber
 * sees the same stream.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    internal class ExperimentRunMonitor : IExperimentRunMonitor
    {
        /// <summary>
        /// A plain Subject does not replay, so an event reaches only the observers subscribed when
        /// it is raised.
        /// </summary>
        private readonly Subject<ExperimentEventArgsBase> _subject = new Subject<ExperimentEventArgsBase>();

        public IObservable<ExperimentEventArgsBase> ExperimentEvents
        {
            // AsObservable hides the subject, so consumers cannot cast the stream back and push
            // events into it.
            get { return _subject.AsObservable(); }
        }
        public void RaiseEvent(ExperimentEventArgsBase args)
        {
            _subject.OnNext(args);
        }

        public void UpdateInjectionStatus(string jobId, Guid injectionId, int index, InjectionStatus status, IDictionary<string, object> data = null)
        {
            _subject.OnNext(new InjectionStatusChangedEventArgs(jobId, injectionId, index, status, data));
        }

        public void UpdateInjectionFileName(string jobId, Guid injectionId, int index, string fileName)
        {
            _subject.OnNext(new InjectionFileNameChangedEventArgs(jobId, injectionId, index, fileName));
        }
    }
}
