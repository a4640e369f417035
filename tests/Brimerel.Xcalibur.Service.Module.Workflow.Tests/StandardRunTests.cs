using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Autofac;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Workflow.Tests
{
    public sealed class StandardRunTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        private string SubmitAndWaitForFirstInjection(int injectionCount, out Common.Models.Experiment.Experiment experiment)
        {
            var submitted = experiment = _host.NewExperiment(injectionCount);
            var jobId = _host.Submit("StandardWorkflow", experiment);
            TestHost.WaitUntil(() => submitted.Injections[0].Status == InjectionStatus.Running);
            return jobId;
        }

        [Fact]
        public void StandardWorkflow_FollowsTheInstrumentToSequenceComplete_AndFreesTheQueue()
        {
            var experiment = _host.NewExperiment(2);

            var jobId = _host.Submit("StandardWorkflow", experiment);

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Complete, InjectionStatus.Complete }, _host.Statuses(experiment));
            Assert.Equal(new[] { "Sample0.raw", "Sample1.raw" }.Select(n => System.IO.Path.Combine(_host.Folder, n)),
                _host.EventsOf<InjectionFileNameChangedEventArgs>(jobId).Select(e => e.FileName));
            Assert.Equal(new[] { 0, 1 }, _host.EventsOf<InjectionEndEventArgs>(jobId).Select(e => e.Index));
            Assert.Single(_host.EventsOf<ExperimentStartEventArgs>(jobId));
            Assert.Null(_host.RunController.GetExperimentByJobId(jobId));
            Assert.Null(_host.RunController.GetCurrentRunStatus());
        }

        [Fact]
        public void Queries_AnswerTheRunningJob()
        {
            var queued = _host.NewExperiment(1);
            var jobId = SubmitAndWaitForFirstInjection(2, out var experiment);
            var queuedJobId = _host.Submit("StandardWorkflow", queued);

            var status = _host.RunController.GetCurrentRunStatus();
            Assert.Equal((jobId, WorkflowRunStatus.Started), (status.JobId, status.Status));
            Assert.Same(experiment, _host.RunController.GetCurrentExperiments().Single());
            Assert.Equal(new[] { jobId, queuedJobId }, _host.RunController.GetCurrentJobs().Select(j => j.Id));
            Assert.Same(queued, _host.RunController.GetExperimentByJobId(queuedJobId));
        }

        [Fact]
        public void PauseResumeStop_ActOnTheRunningJobOnly()
        {
            var jobId = SubmitAndWaitForFirstInjection(3, out var experiment);

            Assert.False(_host.RunController.PauseExperiment("other"));
            Assert.False(_host.RunController.ResumeExperiment("other"));
            Assert.False(_host.RunController.StopExperiment("other"));
            Assert.True(_host.RunController.PauseExperiment(jobId));
            Assert.True(_host.Instrument.IsPaused());
            TestHost.WaitUntil(() => experiment.Injections[0].Status == InjectionStatus.Complete);
            Assert.Equal(WorkflowRunStatus.Paused, _host.RunController.GetCurrentRunStatus().Status);
            Assert.Equal(InjectionStatus.Pending, experiment.Injections[1].Status);

            Assert.True(_host.RunController.ResumeExperiment(jobId));
            TestHost.WaitUntil(() => experiment.Injections[1].Status == InjectionStatus.Running);
            Assert.True(_host.RunController.StopExperiment(jobId));

            TestHost.WaitUntil(() => experiment.Injections[1].Status == InjectionStatus.Aborted);
            Assert.Equal(WorkflowRunStatus.Stopped, _host.RunController.GetCurrentRunStatus().Status);
            Assert.True(_host.RunController.ResumeExperiment(jobId));
            _host.WaitUntilEnded(jobId);
            Assert.Equal(InjectionStatus.Complete, experiment.Injections[2].Status);
        }

        [Fact]
        public void DeleteExperiment_Running_DeletesItsPendingInjectionsAndCancelsTheJob()
        {
            var jobId = SubmitAndWaitForFirstInjection(3, out var experiment);

            Assert.True(_host.RunController.DeleteExperiment(jobId));

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Cutout, InjectionStatus.Cutout }, _host.Statuses(experiment).Skip(1));
            Assert.Null(_host.RunController.GetExperimentByJobId(jobId));
        }

        [Fact]
        public void DeleteExperiment_AsTheRunStarts_EndsTheJobWithoutAFailure()
        {
            var experiment = _host.NewExperiment(2);
            using var deleteAtStart = _host.Container.Resolve<IExperimentRunMonitor>().ExperimentEvents
                .OfType<ExperimentStartEventArgs>().Subscribe(e => _host.RunController.DeleteExperiment(e.JobId));

            var jobId = _host.Submit("StandardWorkflow", experiment);

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Cutout, InjectionStatus.Cutout }, _host.Statuses(experiment));
            Assert.DoesNotContain(_host.Logs, l => l.Contains("failed"));
        }

        [Fact]
        public void DeleteExperiment_QueuedOrFromTheInstrument_RemovesTheJobAndItsExperiment()
        {
            var runningJobId = SubmitAndWaitForFirstInjection(2, out _);
            var queued = _host.NewExperiment(1);
            var queuedJobId = _host.Submit("StandardWorkflow", queued);
            var deletedAtInstrumentJobId = _host.Submit("StandardWorkflow", _host.NewExperiment(1));

            Assert.True(_host.RunController.DeleteExperiment(queuedJobId));
            Assert.True(_host.Instrument.DeleteAtInstrument(deletedAtInstrumentJobId));
            Assert.False(_host.RunController.DeleteExperiment("other"));

            Assert.Equal(InjectionStatus.Deleted, queued.Injections.Single().Status);
            Assert.Equal(new[] { runningJobId }, _host.RunController.GetCurrentJobs().Select(j => j.Id));
            Assert.Null(_host.RunController.GetExperimentByJobId(queuedJobId));
            Assert.Null(_host.RunController.GetExperimentByJobId(deletedAtInstrumentJobId));
        }

        [Fact]
        public void RegisteredHandlers_AreCalledWithTheControllersData()
        {
            var registry = _host.Container.Resolve<IObservableHandlerRegistry>();
            var stream = new Subject<EventArgs>();
            var calls = new ConcurrentQueue<string>();
            registry.Register("outside", stream, (e, data) => calls.Enqueue("first " + data.JobId));
            registry.Register("outside", stream, (e, data) => calls.Enqueue("second " + data.JobId));
            var jobId = SubmitAndWaitForFirstInjection(1, out _);

            stream.OnNext(EventArgs.Empty);

            Assert.Equal(new[] { "first " + jobId, "second " + jobId }, calls);
        }
    }
}
