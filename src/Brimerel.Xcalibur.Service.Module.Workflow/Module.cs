/*
 * Wires the workflow module into two containers. The constructor registers WorkflowCore and the
 * step types with Microsoft's IServiceCollection, and makes sure the shared WorkflowData folder
 * exists. Load then registers the Autofac services, with job executors and generic actions keyed
 * by name. A named delegate, "disposable-factory", turns a job-type string into an owned executor
 * and builds a fresh owned workflow controller for each call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Autofac;
using Autofac.Features.OwnedInstances;
using Microsoft.Extensions.DependencyInjection;
using Brimerel.Xcalibur.Common.Models.Action;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using Brimerel.Xcalibur.Service.Module.Workflow.Executor;
using Brimerel.Xcalibur.Service.Workflow;
using Brimerel.Xcalibur.Service.Workflow.Generic.Actions;
using WorkflowCore.Interface;

using IWorkflowController = Brimerel.Xcalibur.Service.Contracts.Workflow.IWorkflowController;
using IRunController = Brimerel.Xcalibur.Service.Contracts.IRunController;

namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        public Module(IServiceCollection services)
        {
            // The services are configured here, at construction, not in Load, so the collection is
            // filled before Autofac runs Load.
            ConfigureServices(services);
        }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // The context c is valid only while this registration is being resolved, so a
            // long-lived IComponentContext is resolved from it and captured by the returned
            // delegate.
            builder.Register<Func<string, Owned<IJobExecutor>>>(c =>
            {
                var ctx = c.Resolve<IComponentContext>();
                return jobType =>
                    {
                        // Each call to the delegate creates a new owned controller and passes it
                        // to the executor together with a controller factory. Disposing the
                        // returned Owned executor disposes its lifetime scope.
                        var workflowController = ctx.Resolve<Owned<IWorkflowController>>();
                        var workflowControllerFactory = ctx.Resolve<Func<string, Owned<IWorkflowController>>>();
                        // The jobType must match a name registered below ("CommonAcquireXItem" or
                        // "StandardItem"), otherwise ResolveNamed throws.
                        return ctx.ResolveNamed<Owned<IJobExecutor>>(jobType, new TypedParameter(typeof(Owned<IWorkflowController>), workflowController), new TypedParameter(typeof(Func<string, Owned<IWorkflowController>>), workflowControllerFactory));
                    };
            }).Named<Func<string, Owned<IJobExecutor>>>("disposable-factory");

            // Also exposed as IStartable, so Autofac starts the host when the container is built.
            builder.RegisterType<WorkflowRunHost>().As<IWorkflowRunHost, IStartable>().SingleInstance();
            // This has no lifetime modifier, so each resolve creates a new controller, unlike the
            // single-instance factory registered next to it.
            builder.RegisterType<WorkflowRunController>().As<IWorkflowRunController>();
            builder.RegisterType<WorkflowRunControllerFactory>().As<IWorkflowRunControllerFactory>().SingleInstance();
            // Both executors are also registered unnamed as IJobExecutor. A plain resolve of
            // IJobExecutor gets the last one registered, StandardWorkflowExecutor.
            builder.RegisterType<CommonWorkflowExecutor>().As<IJobExecutor>().Named<IJobExecutor>("CommonAcquireXItem");
            builder.RegisterType<StandardWorkflowExecutor>().As<IJobExecutor>().Named<IJobExecutor>("StandardItem");
            builder.RegisterType<EventNotifier>().As<IEventNotifier>().SingleInstance();
            builder.RegisterType<RunController>().As<IRunController>().SingleInstance();
            builder.RegisterType<ExperimentRunMonitor>().As<IExperimentRunMonitor>().SingleInstance();
            builder.RegisterType<ObservableHandlerRegistry>().As<IObservableHandlerRegistry>().SingleInstance();

            // The generic actions are keyed the same way, so a caller picks one by its string
            // name.
            builder.RegisterType<Action1>().As<ActionBase>().Named<ActionBase>("GenericAction1");
            builder.RegisterType<Action2>().As<ActionBase>().Named<ActionBase>("GenericAction2");
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Configure WorkflowCore
            services.AddWorkflow();

            // CommonApplicationData is the machine-wide data folder, so the path is shared by all
            // users rather than being per user.
            string baseLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var brimerelXcaliburPath = Path.Combine(baseLocalAppData, "Brimerel", "Xcalibur", "WorkflowData");
            bool exists = Directory.Exists(brimerelXcaliburPath);
            if (!exists)
            {
                // Create the folder
                Directory.CreateDirectory(brimerelXcaliburPath);
            }

            ConfigCommonWorkflowSteps(services);
            ConfigStandardWorkflowSteps(services);
        }

        /// <summary>
        /// The common and standard step classes share names, so they are fully qualified. Each
        /// registration is transient, which gives every resolve of a step a new instance.
        /// </summary>
        private void ConfigCommonWorkflowSteps(IServiceCollection services)
        {
            services.AddTransient<Service.Workflow.Common.Steps.EndExperiment>();
            services.AddTransient<Service.Workflow.Common.Steps.PreAcquisition>();
            services.AddTransient<Service.Workflow.Common.Steps.DoAcquisition>();
            services.AddTransient<Service.Workflow.Common.Steps.PostAcquisition>();
            services.AddTransient<Service.Workflow.Common.Steps.StartExperiment>();
            services.AddTransient<Service.Workflow.Common.Steps.RunInjection>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitInjectionResume>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitSampleAcquire>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitSampleComplete>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitWorkflowResume>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitStartupShutdownBegin>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitStartupShutdownEnd>();
            services.AddTransient<Service.Workflow.Common.Steps.WaitStartupShutdownResume>();
        }

        private void ConfigStandardWorkflowSteps(IServiceCollection services)
        {
            services.AddTransient<Service.Workflow.Standard.Steps.StartExperiment>();
            services.AddTransient<Service.Workflow.Standard.Steps.RunInjection>();
            services.AddTransient<Service.Workflow.Standard.Steps.PreAcquisition>();
            services.AddTransient<Service.Workflow.Standard.Steps.DoAcquisition>();
            services.AddTransient<Service.Workflow.Standard.Steps.WaitSampleAcquire>();
            services.AddTransient<Service.Workflow.Standard.Steps.WaitSampleComplete>();
            services.AddTransient<Service.Workflow.Standard.Steps.EndExperiment>();
        }
    }
}
