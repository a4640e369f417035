/*
 * Builds the example service's Autofac container for one test, with a new temporary folder. The
 * host acts as its own logger provider and logger, so every log line of every category ends up
 * formatted in Logs. From construction on, it collects each experiment event the run monitor
 * publishes into Events, which EventsOf filters by job. WaitUntil and WaitUntilEnded poll from the
 * test thread every 50 ms until a deadline. Dispose ends the subscription, then disposes the
 * container, and deletes the folder last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Example;
using Brimerel.Xcalibur.Stubs;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Workflow.Tests
{
    // The module in the example's container, with what a test needs to watch a run
    public sealed class TestHost : IDisposable, ILoggerProvider, ILogger
    {
        public static readonly TimeSpan InjectionStepTime = TimeSpan.FromMilliseconds(300);

        private readonly IDisposable _subscription;

        static TestHost()
        {
            // Each running job holds a pool thread, and so does a test that waits for it: on a machine of two
            // cores the pool would otherwise be too small for the workflow's own tasks
            ThreadPool.SetMinThreads(16, 16);
        }

        public TestHost(GlobalData globalData = null)
        {
            // CreateTempSubdirectory gives each host a new, uniquely named folder under the system
            // temp path, so tests do not share experiment files.
            Folder = Directory.CreateTempSubdirectory("xcalibur-tests").FullName;
            Container = ServiceHost.Build(InjectionStepTime, logging => logging.AddProvider(this), globalData ?? new GlobalData());
            RunController = Container.Resolve<IRunController>();
            // The cast throws unless the container registers SimulatedInstrument as the
            // acquisition controller.
            Instrument = (SimulatedInstrument)Container.Resolve<IAcquisitionController>();
            RunHost = Container.Resolve<IWorkflowRunHost>();
            // Subscribing here, before any test code runs, means events from the first submission
            // are already collected.
            _subscription = Container.Resolve<IExperimentRunMonitor>().ExperimentEvents.Subscribe(Events.Enqueue);
        }

        public IContainer Container { get; }

        public IRunController RunController { get; }

        public SimulatedInstrument Instrument { get; }

        public IWorkflowRunHost RunHost { get; }

        public string Folder { get; }

        public ConcurrentQueue<ExperimentEventArgsBase> Events { get; } = new ConcurrentQueue<ExperimentEventArgsBase>();

        public ConcurrentQueue<string> Logs { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Injection i is named Sample{i} and takes methods[i], or null when fewer methods are
        /// given. For example, NewExperiment(2, "m.meth") gives Sample0 with m.meth and Sample1
        /// with none.
        /// </summary>
        public Experiment NewExperiment(int injectionCount, params string[] methods)
        {
            var experiment = new Experiment { ExperimentName = "Test", StorageFolder = Folder, ExperimentPath = Folder };
            for (var i = 0; i < injectionCount; i++)
            {
                experiment.Injections.Add(new Injection
                {
                    Type = "Unknown",
                    RawFileNameWithExtension = $"Sample{i}.raw",
                    RawFileNameWithoutExtension = $"Sample{i}",
                    PathToRawFileDirectory = Folder,
                    FullPathToInstrumentMethodFilenameWithExtension = methods.ElementAtOrDefault(i)
                });
            }

            return experiment;
        }

        /// <summary>
        /// Single throws unless the submission yields exactly one job, so the AcquireX tests call
        /// RunController.SubmitExperiment directly.
        /// </summary>
        public string Submit(string workflow, IExperiment experiment)
        {
            return RunController.SubmitExperiment(workflow, experiment).Single().Id;
        }

        public IEnumerable<T> EventsOf<T>(string jobId) where T : ExperimentEventArgsBase
        {
            // Enumerating the ConcurrentQueue takes a snapshot, so each call sees the events up to
            // that moment and later calls see more.
            return Events.OfType<T>().Where(e => e.JobId == jobId);
        }

        public InjectionStatus[] Statuses(IExperiment experiment)
        {
            return experiment.Injections.Select(i => i.Status).ToArray();
        }

        /// <summary>
        /// Blocks the calling thread and checks the condition before each 50 ms sleep. Once the
        /// deadline passes with the condition still false, the Assert fails the test.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the run");
                Thread.Sleep(50);
            }
        }

        public void WaitUntilEnded(string jobId)
        {
            // Requires both an ExperimentEnd event and the job's absence from the current jobs, so
            // the wait does not depend on which happens first.
            WaitUntil(() => EventsOf<ExperimentEndEventArgs>(jobId).Any() && RunController.GetCurrentJobs().All(j => j.Id != jobId));
        }

        public void Dispose()
        {
            _subscription.Dispose();
            Container.Dispose();
            // The recursive delete removes everything the test's runs left in the folder.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Every category gets this same instance, every level is enabled and scopes are not kept.
        /// Logs therefore holds each message as its formatter renders it.
        /// </summary>
        ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

        IDisposable ILogger.BeginScope<TState>(TState state) => null;

        bool ILogger.IsEnabled(LogLevel logLevel) => true;

        void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Logs.Enqueue(formatter(state, exception));
        }
    }
}
