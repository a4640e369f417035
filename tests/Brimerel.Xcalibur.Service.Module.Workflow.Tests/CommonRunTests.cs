using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Workflow.Tests
{
    public sealed class CommonRunTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        // Does the action and returns once the instrument acquires the injection
        private void AcquireAfter(Experiment experiment, int acquiringInjection, Action action)
        {
            var acquiring = _host.Instrument.EventStream.FirstAsync(e => e.EventName == "SampleAcquire" &&
                ((AcqInjectionEventArgs)e).InjectionId == experiment.Injections[acquiringInjection].Id).Replay();
            using var connection = acquiring.Connect();
            action();
            acquiring.Timeout(TimeSpan.FromSeconds(20)).Wait();
        }

        // Submits the experiment and returns once the instrument acquires the injection
        private string Run(Experiment experiment, int acquiringInjection)
        {
            string jobId = null;
            AcquireAfter(experiment, acquiringInjection, () => jobId = _host.Submit("CommonWorkflow", experiment));
            return jobId;
        }

        private string[] RawFileNames(string jobId)
        {
            return _host.EventsOf<InjectionFileNameChangedEventArgs>(jobId).Select(e => Path.GetFileName(e.FileName)).ToArray();
        }

        [Fact]
        public void CommonWorkflow_RunsStartupEveryInjectionAndShutdown_AndEnds()
        {
            var method = Path.Combine(_host.Folder, "method.meth");
            File.WriteAllText(method, "method");
            var experiment = _host.NewExperiment(2, method, method);
            experiment.Settings.StartupInstrumentMethod = experiment.Settings.ShutdownInstrumentMethod = method;

            var jobId = _host.Submit("CommonWorkflow", experiment);

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Completed, InjectionStatus.Completed }, _host.Statuses(experiment));
            Assert.Equal(new[] { 0, 1 }, _host.EventsOf<InjectionStartEventArgs>(jobId).Select(e => e.Index));
            Assert.Empty(_host.EventsOf<InjectionErrorEventArgs>(jobId));
            Assert.Null(_host.RunHost.Controller);
        }

        [Fact]
        public void StopThenResume_ReinjectsTheStoppedInjection()
        {
            var experiment = _host.NewExperiment(2);
            var jobId = Run(experiment, 0);

            Assert.True(_host.RunController.StopExperiment(jobId));

            TestHost.WaitUntil(() => _host.RunController.GetCurrentRunStatus().Status == WorkflowRunStatus.Stopped);
            Assert.Equal(new[] { InjectionStatus.Stopped, InjectionStatus.Pending }, _host.Statuses(experiment));
            Assert.True(_host.RunController.GetCurrentRunStatus().CanResume);
            Assert.True(_host.RunController.ResumeExperiment(jobId));
            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Completed, InjectionStatus.Completed }, _host.Statuses(experiment));
            Assert.Equal(new[] { "Sample0_2.raw" }, RawFileNames(jobId));
        }

        [Fact]
        public void SampleError_StopsTheRunWithTheError_AndResumeReinjects()
        {
            var method = Path.Combine(_host.Folder, "missing.meth");
            var experiment = _host.NewExperiment(3, null, method);
            var jobId = _host.Submit("CommonWorkflow", experiment);

            TestHost.WaitUntil(() => _host.EventsOf<InjectionErrorEventArgs>(jobId).Any());

            var error = _host.EventsOf<InjectionErrorEventArgs>(jobId).Single();
            Assert.Equal((1, WorkflowTiming.InjectionCompleted), (error.Index, error.Source));
            Assert.Equal($"Instrument method {method} not found", error.Message);
            Assert.Contains(_host.Logs, l => l.Contains("[XcalService.Workflow]") && l.Contains(error.Message));
            Assert.Equal(WorkflowRunStatus.Error, _host.RunController.GetCurrentRunStatus().Status);
            File.WriteAllText(method, "method");
            Assert.True(_host.RunController.ResumeExperiment(jobId));
            _host.WaitUntilEnded(jobId);
            Assert.Equal(Enumerable.Repeat(InjectionStatus.Completed, 3), _host.Statuses(experiment));
        }

        [Fact]
        public void SampleError_WithContinueOnError_RetriesTheInjectionWithoutAResume()
        {
            var method = Path.Combine(_host.Folder, "missing.meth");
            var experiment = _host.NewExperiment(1, method);
            experiment.Settings.ContinueOnError = true;
            var jobId = _host.Submit("CommonWorkflow", experiment);

            TestHost.WaitUntil(() => _host.EventsOf<InjectionErrorEventArgs>(jobId).Count() > 1);
            File.WriteAllText(method, "method");

            _host.WaitUntilEnded(jobId);
            Assert.Equal(InjectionStatus.Completed, experiment.Injections.Single().Status);
        }

        [Fact]
        public void StartupMethodError_StopsBeforeTheFirstInjection_AndResumeGoesOn()
        {
            var method = Path.Combine(_host.Folder, "startup.meth");
            File.WriteAllText(method, "method");
            var experiment = _host.NewExperiment(1);
            experiment.Settings.StartupInstrumentMethod = method;
            var jobId = _host.Submit("CommonWorkflow", experiment);
            File.Delete(method);

            TestHost.WaitUntil(() => _host.EventsOf<InjectionErrorEventArgs>(jobId).Any());

            Assert.Equal(WorkflowTiming.PreSequence, _host.EventsOf<InjectionErrorEventArgs>(jobId).Single().Source);
            Assert.True(_host.RunController.GetCurrentRunStatus().CanResume);
            Assert.Equal(InjectionStatus.Pending, experiment.Injections.Single().Status);
            Assert.True(_host.RunController.ResumeExperiment(jobId));
            _host.WaitUntilEnded(jobId);
            Assert.Equal(InjectionStatus.Completed, experiment.Injections.Single().Status);
        }

        [Fact]
        public void ErrorPostProcessing_ThenResume_ReinjectsFromTheFailedInjection()
        {
            // A skipped injection lies between the failed and the current one: it was never prepared
            var experiment = _host.NewExperiment(4);
            var jobId = Run(experiment, 0);
            AcquireAfter(experiment, 2, () => _host.RunHost.Controller.SkipTo(experiment.Injections[2].Id));

            _host.RunHost.Controller.ErrorPostProcessing(experiment.Injections[0].Id, WorkflowTiming.InjectionCompleted, "Processing failed");

            Assert.Equal(InjectionStatus.PostProcessingFailed, experiment.Injections[0].Status);
            TestHost.WaitUntil(() => _host.RunController.GetCurrentRunStatus().Status == WorkflowRunStatus.Stopped);
            Assert.True(_host.RunController.ResumeExperiment(jobId));
            _host.WaitUntilEnded(jobId);
            Assert.Equal(Enumerable.Repeat(InjectionStatus.Completed, 4), _host.Statuses(experiment));
            Assert.Equal(new[] { "Sample0_2.raw", "Sample1.raw", "Sample2_2.raw" }, RawFileNames(jobId));
        }

        [Fact]
        public void DeleteExperiment_Running_CancelsTheRestOfItsInjections()
        {
            var experiment = _host.NewExperiment(3);
            var jobId = Run(experiment, 0);

            Assert.True(_host.RunController.DeleteExperiment(jobId));

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Completed, InjectionStatus.Canceled, InjectionStatus.Canceled }, _host.Statuses(experiment));
            Assert.Equal(1, _host.EventsOf<ExperimentAbortedEventArgs>(jobId).Single().Index);
        }

        [Fact]
        public void SkipTo_SkipsTheInjectionsBetween()
        {
            var experiment = _host.NewExperiment(4);
            var jobId = Run(experiment, 0);

            _host.RunHost.Controller.SkipTo(experiment.Injections[3].Id);

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Completed, InjectionStatus.Skipped, InjectionStatus.Skipped, InjectionStatus.Completed },
                _host.Statuses(experiment));
            Assert.Equal(3, _host.EventsOf<ExperimentInjectionSkippedEventArgs>(jobId).Single().Index);
        }

        [Fact]
        public void Terminate_FinishesTheCurrentInjectionAndEnds()
        {
            var experiment = _host.NewExperiment(3);
            var jobId = Run(experiment, 0);

            Assert.Equal(1, _host.RunHost.Controller.Terminate());

            _host.WaitUntilEnded(jobId);
            Assert.Equal(new[] { InjectionStatus.Completed, InjectionStatus.Canceled, InjectionStatus.Canceled }, _host.Statuses(experiment));
        }

        [Fact]
        public void AcquireXExperiment_LocksItsFolderWhileItRuns()
        {
            var experiment = new AcqXExperiment { ExperimentName = "AcqX", StorageFolder = _host.Folder, ExperimentPath = _host.Folder };
            experiment.Injections.Add(new Injection { RawFileNameWithExtension = "AcqX.raw", PathToRawFileDirectory = _host.Folder });
            var lockFile = Path.Combine(_host.Folder, "lock.txt");

            var jobId = Run(experiment, 0);

            Assert.True(File.Exists(lockFile));
            _host.WaitUntilEnded(jobId);
            Assert.False(File.Exists(lockFile));
        }
    }
}
