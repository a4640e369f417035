/*
 * Tests of submitting experiments through a TestHost's run controller. xUnit builds a new instance
 * of the class for each test and disposes it afterwards, so each test gets its own host. The tests
 * check the queued job and its work item, the stored experiment, and the SequenceStart events the
 * simulated instrument sends. They also check each injection's post-action mode, how a refusal and
 * AcquireX group failures reach the caller, and the order in which AcquireX jobs run ahead of an
 * already queued job.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Autofac;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Workflow.Tests
{
    public sealed class SubmitTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();

        public void Dispose()
        {
            _host.Dispose();
        }

        /// <summary>
        /// Starts the workflow directly on the WorkflowCore host, with no job behind it. The test
        /// passes once the persistence store reports the workflow Complete; WaitUntil fails it
        /// after 20 seconds.
        /// </summary>
        [Fact]
        public void Start_TheContainerStartsTheWorkflowHostWithTheModulesWorkflows()
        {
            var workflowHost = _host.Container.Resolve<IWorkflowHost>();

            var workflowId = workflowHost.StartWorkflow("CommonWorkflow", 1, new CommonContext()).Result;

            TestHost.WaitUntil(() => workflowHost.PersistenceStore.GetWorkflowInstance(workflowId).Result.Status == WorkflowStatus.Complete);
        }

        [Theory]
        [InlineData("CommonWorkflow", typeof(CommonWorkItem))]
        [InlineData("StandardWorkflow", typeof(StandardWorkItem))]
        [InlineData("OtherWorkflow", typeof(StandardWorkItem))]
        public void SubmitExperiment_QueuesAJobOfTheWorkflowStoresTheExperimentAndSendsItsSequence(string workflow, Type workItemType)
        {
            // The instrument's stream is replayed and connected before submitting. A SequenceStart
            // sent before the final assertion is then kept for FirstAsync rather than missed.
            var sequenceStarts = _host.Instrument.EventStream.Where(e => e.EventName == "SequenceStart").Select(e => e.JobId).Replay();
            sequenceStarts.Connect();
            var experiment = _host.NewExperiment(2);

            var jobId = _host.Submit(workflow, experiment);

            // Single fails unless exactly one job was queued. CurrentJobs yields headers, so the
            // cast throws if the engine hands out anything other than a JobItem.
            var job = (JobItem)_host.Container.Resolve<IJobProcessEngine>().CurrentJobs.Single();
            Assert.Equal(jobId, job.Id);
            Assert.IsType(workItemType, job.WorkItem);
            Assert.Equal((workflow, 1), (job.WorkItem.Workflow, job.WorkItem.Version));
            Assert.Same(experiment, _host.RunController.GetExperimentByJobId(jobId));
            // Without the run-mode file written in the next test, every injection is expected to
            // run its post actions synchronously.
            Assert.All(experiment.Injections, i => Assert.True(i.IsPostActionSynchronous));
            Assert.Equal(jobId, sequenceStarts.FirstAsync().Wait());
        }

        [Fact]
        public void SubmitOneExperiment_RunModeSettingMakesPostActionsAsynchronous()
        {
            // The run-mode file is written to the shared Xcalibur data folder, not the host's temp
            // folder. It is deleted in finally so that later tests keep synchronous post actions.
            var setting = Path.Combine(DataDirectoryFinder.XcaliburDataFolder, DataDirectoryFinder.InjectionRunModeAsyncFileName);
            File.WriteAllText(setting, "True");
            try
            {
                var experiment = _host.NewExperiment(1);

                _host.RunController.SubmitOneExperiment("StandardWorkflow", experiment);

                Assert.False(experiment.Injections.Single().IsPostActionSynchronous);
            }
            finally
            {
                File.Delete(setting);
            }
        }

        [Fact]
        public void SubmitOneExperiment_InstrumentRefusal_CancelsTheJobAndThrowsItsMessage()
        {
            // Removed ids are taken from the engine's event because the refused job leaves the
            // queue and its id never reaches the test.
            var removed = new System.Collections.Generic.List<string>();
            _host.Container.Resolve<IJobProcessEngine>().JobItemCollectionChanged += (s, e) =>
            {
                if (e.Operation == ChangeOperation.Remove) removed.Add(e.JobItem.Id);
            };

            // The experiment has no injections. The expected message names the experiment "Test",
            // which NewExperiment sets, and it must come back as a plain Exception.
            var error = Assert.Throws<Exception>(() => _host.RunController.SubmitOneExperiment("StandardWorkflow", _host.NewExperiment(0)));

            Assert.Equal("Sequence Test has no injections", error.Message);
            Assert.Empty(_host.RunController.GetCurrentJobs());
            // Single also checks that exactly one job was removed, and that job's experiment must
            // no longer be found.
            Assert.Null(_host.RunController.GetExperimentByJobId(removed.Single()));
        }

        /// <summary>
        /// Builds an AcquireX experiment with groups A and B, each with one ID injection, all
        /// pointing at a method file written to the host folder. A non-null shutdownMethod replaces
        /// only the shutdown method, so a missing file makes just that one fail.
        /// </summary>
        private AcqXExperiment NewAcqXExperiment(string shutdownMethod)
        {
            var method = Path.Combine(_host.Folder, "method.meth");
            File.WriteAllText(method, "method");
            var experiment = new AcqXExperiment
            {
                ExperimentName = "AcqX",
                StorageFolder = _host.Folder,
                Settings = new AcquisitionSettings
                {
                    IsAcquireXSubmission = true,
                    Priority = true,
                    StartupInstrumentMethod = method,
                    ShutdownInstrumentMethod = shutdownMethod ?? method
                }
            };
            foreach (var group in new[] { "A", "B" })
            {
                experiment.GroupParametersDictionary[group] = new GroupParameters { FullScanMethod = method, MsnTemplateMethod = method };
                experiment.Injections.Add(new Injection
                {
                    GroupId = group, Type = "ID", RawFileNameWithExtension = group + ".raw", FullPathToInstrumentMethodFilenameWithExtension = method
                });
            }

            return experiment;
        }

        [Fact]
        public void SubmitExperiment_AcquireX_RunsMethodsAndEachGroupToTheEndAheadOfTheQueueInOrder()
        {
            var sequences = _host.Instrument.EventStream.Where(e => e.EventName == "SequenceStart").Select(e => e.JobId).Replay();
            sequences.Connect();
            // The instrument is paused first, so the queued job and the AcquireX jobs are all
            // submitted before any sequence starts.
            _host.Instrument.Pause();
            var queuedJob = _host.Submit("CommonWorkflow", _host.NewExperiment(1));

            var jobs = _host.RunController.SubmitExperiment("CommonWorkflow", NewAcqXExperiment(null)).Select(j => j.Id).ToList();

            var children = jobs.Select(_host.RunController.GetExperimentByJobId).ToList();
            // Submitted in reverse, each ahead of the queue, so the groups run in their order
            Assert.Equal(new[] { "B", "A" }, children.Select(c => c.Injections.Single().GroupId));
            Assert.All(children, c => Assert.Equal(Path.Combine(_host.Folder, "AcqX", c.Injections[0].GroupId), c.ExperimentPath));
            Assert.True(_host.Instrument.IsPaused()); // paused by the user, not by the submission
            _host.Instrument.Resume(false);
            // Waits for five SequenceStart events and gives up after 60 seconds.
            var order = sequences.Take(5).ToList().Timeout(TimeSpan.FromSeconds(60)).Wait();
            // Worked order: jobs is [B, A], so positions 1 and 2 must be A then B. Positions 0 and
            // 3 must belong to none of these jobs, and the earlier queued job must come last, at
            // position 4.
            Assert.Equal(jobs.AsEnumerable().Reverse(), order.Skip(1).Take(2));
            Assert.DoesNotContain(order[0], jobs.Append(queuedJob));
            Assert.DoesNotContain(order[3], jobs.Append(queuedJob));
            Assert.Equal(queuedJob, order[4]);
            // Each group's job runs to its end, though the next one starts as soon as the instrument ends the last
            jobs.ForEach(_host.WaitUntilEnded);
            Assert.All(children.SelectMany(c => c.Injections), i => Assert.Equal(InjectionStatus.Completed, i.Status));
            Assert.All(jobs, j => Assert.Single(_host.EventsOf<ExperimentEndEventArgs>(j)));
            _host.WaitUntilEnded(queuedJob);
            // The current jobs are empty only once the earlier queued job has also ended.
            Assert.Empty(_host.RunController.GetCurrentJobs());
        }

        [Fact]
        public void SubmitExperiment_AcquireX_GathersFailuresIntoOneException()
        {
            // A missing shutdown method makes the submission throw one exception that carries that
            // method's failure. Even so, the test expects both group jobs to remain current.
            var error = Assert.Throws<XcsGroupSubmitFailureException>(
                () => _host.RunController.SubmitExperiment("CommonWorkflow", NewAcqXExperiment("missing.meth")));

            Assert.Contains("Shut Down Method: Instrument method missing.meth not found", error.Message);
            Assert.Equal(2, _host.RunController.GetCurrentJobs().Length);
        }
    }
}
