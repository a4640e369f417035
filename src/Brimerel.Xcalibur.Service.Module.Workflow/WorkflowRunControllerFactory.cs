/*
 * Builds a run controller for each job, choosing its type from the workflow name and passing it
 * the services injected here. The standard workflow gets a StdWorkflowRunController2 built from a
 * smaller set of services. Every other name gets a WorkflowRunController, which also takes the
 * WorkflowCore host, persistence provider, audit manager, action queue manager and global data.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow
{
    using Brimerel.Xcalibur.Service.Contracts;
    using Brimerel.Xcalibur.Service.Contracts.Acquisition;
    using Brimerel.Xcalibur.Service.Contracts.Auditing;
    using Brimerel.Xcalibur.Service.Contracts.DataAccess;
    using Brimerel.Xcalibur.Service.Contracts.DataProcess;
    using Brimerel.Xcalibur.Service.Contracts.Workflow;
    using Microsoft.Extensions.Logging;
    using WorkflowCore.Interface;
    using Brimerel.Xcalibur.Common.Models;

    internal class WorkflowRunControllerFactory : IWorkflowRunControllerFactory
    {
        private readonly IWorkflowHost _host;

        private readonly IPersistenceProvider _persistenceProvider;

        private readonly IExperimentAccess _experimentAccess;

        private readonly IExperimentRunMonitor _runMonitor;

        private readonly IAcquisitionController _acquisitionController;

        /// <summary>
        /// Only WorkflowRunController receives the audit manager.
        /// </summary>
        private readonly ISimpleAuditManager _auditManager;

        private readonly IEventNotifier _notifier;

        private readonly ILogger _logger;

        private readonly IObservableHandlerRegistry _eventHandlerRegistry;

        private readonly IActionQueueManager _actionQueueManager;

        /// <summary>
        /// Only WorkflowRunController receives GlobalData.
        /// </summary>
        private GlobalData GlobalData { get; }

        public WorkflowRunControllerFactory(
            IWorkflowHost host, 
            IPersistenceProvider persistenceProvider,
            IExperimentAccess experimentAccess, 
            IExperimentRunMonitor runMonitor, 
            IAcquisitionController acquisitionController,
            IEventNotifier notifier,
            ILoggerFactory loggerFactory, 
            ISimpleAuditManager auditManager,
            IObservableHandlerRegistry eventHandlerRegistry,
            IActionQueueManager actionQueueManager,
            GlobalData globalData)
        {
            _host = host;
            // A single logger, with WorkflowRunController as its category, is shared by both
            // controller types.
            _logger = loggerFactory.CreateLogger<WorkflowRunController>();
            _auditManager = auditManager;

            _persistenceProvider = persistenceProvider;
            _runMonitor = runMonitor;
            _experimentAccess = experimentAccess;
            _notifier = notifier;
            _acquisitionController = acquisitionController;
            _eventHandlerRegistry = eventHandlerRegistry;
            _actionQueueManager = actionQueueManager;
            this.GlobalData = globalData;
        }

        /// <summary>
        /// Each call returns a new controller. The match on "StandardWorkflow" is exact and
        /// case-sensitive, so null or any other value falls through to WorkflowRunController.
        /// </summary>
        public IWorkflowRunController Create(string jobId, string type)
        {
            if(type == "StandardWorkflow")
                return new StdWorkflowRunController2(jobId, _experimentAccess, _runMonitor, _acquisitionController, _notifier, _logger, _eventHandlerRegistry);
            else
                return new WorkflowRunController(jobId, _host, _persistenceProvider, _experimentAccess, _runMonitor, _acquisitionController, _notifier, _logger, _auditManager, _actionQueueManager, GlobalData);
        }
    }
}
