/*
 * Builds an Autofac container in three steps. First it fills a ServiceCollection with logging and
 * with whatever the workflow Module constructor adds. Then it copies that collection into the
 * builder and registers the module. Last it registers this example's own implementations and the
 * caller's GlobalData. Autofac treats the last registration of a service as its default, so
 * registrations made after RegisterModule take precedence over any the module makes for the same
 * interface.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Example
{
    // Does the Xcalibur service's part: builds the container that loads the workflow module, with stand-ins
    // for the service's own parts and for the instrument
    public static class ServiceHost
    {
        public static IContainer Build(TimeSpan injectionStepTime, Action<ILoggingBuilder> configureLogging, GlobalData globalData)
        {
            var services = new ServiceCollection();
            services.AddLogging(configureLogging);
            // The module gets the collection before Populate, so anything its constructor adds to
            // services is copied into the builder.
            var module = new Module.Workflow.Module(services);

            var builder = new ContainerBuilder();
            builder.Populate(services);
            builder.RegisterModule(module);

            builder.RegisterInstance(new SimulatedInstrument(injectionStepTime)).As<IAcquisitionController>();
            // JobProcessEngine takes the factory registered under the name "disposable-factory";
            // resolving it fails if no registration has that name.
            builder.Register(c => new JobProcessEngine(
                    c.ResolveNamed<Func<string, Owned<IJobExecutor>>>("disposable-factory"), c.Resolve<ILoggerFactory>()))
                .As<IJobProcessEngine>().SingleInstance();
            // These are single instances: every resolve in the container shares one in-memory
            // experiment store, audit manager, queue manager and global logger.
            builder.RegisterType<InMemoryExperimentAccess>().As<IExperimentAccess>().SingleInstance();
            builder.RegisterType<LogAuditManager>().As<ISimpleAuditManager>().SingleInstance();
            builder.RegisterType<ActionQueueManager>().As<IActionQueueManager>().SingleInstance();
            builder.RegisterType<GlobalLogger>().As<IGlobalLogger>().SingleInstance();
            // No lifetime is given, so Autofac creates a new WorkflowController on each resolve.
            builder.RegisterType<WorkflowController>().As<IWorkflowController>();
            // The caller's own GlobalData object is registered, so later changes to it are seen by
            // every consumer.
            builder.RegisterInstance(globalData);
            return builder.Build();
        }
    }
}
