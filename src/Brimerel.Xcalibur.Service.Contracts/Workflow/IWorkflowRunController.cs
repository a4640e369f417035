/*
 * Contract for one running workflow job. It is started with a work item and its context, and it
 * tracks the job's experiment and WorkflowRunStatus. Stop, Pause and Resume have matching GetCan
 * checks. Injection work is addressed by Guid or by position. The Requested events let the
 * controller ask listeners to pause, resume or stop an injection or the whole workflow. It is
 * IDisposable, so its owner must dispose it.
 */
using System;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Common.Models.WorkItem;

namespace Brimerel.Xcalibur.Service.Contracts.Workflow
{
    public interface IWorkflowRunController : IDisposable
    {
        event EventHandler<EventArgs> PauseInjectionRequested;

        event EventHandler<EventArgs> ResumeInjectionRequested;

        event EventHandler<EventArgs> StopInjectionRequested;

        event EventHandler<EventArgs> StopWorkflowRequested;

        event EventHandler<string> NotificationFired;

        string JobId { get; }

        string WorkflowId { get; }

        IExperiment Experiment { get; }

        WorkflowRunStatus Status { get; }

        WorkflowTiming InjectionErrorTiming { get; set; }

        bool IsStartingUp { get; set; }

        bool IsShuttingDown { get; set; }

        bool InjectionStopRequested { get; set; }

        bool IsOverlapError { get; set; }

        bool? IsAcquiringDuringOverlapError { get; set; }

        bool WorkflowTerminationRequested { get; set; }

        bool NeedUpdateFileName { get; }

        void SetNeedUpdateFileName();

        /// <summary>
        /// The context is passed apart from the work item, which keeps only a JSON string of its
        /// context.
        /// </summary>
        void Start(WorkflowWorkItemBase workItem, WorkflowContextBase context);

        void Stop();

        void Resume();

        void Pause();

        bool GetCanStop();

        bool GetCanResume();

        bool GetCanPause();

        void Complete();

        /// <summary>
        /// Error and ErrorPostProcessing take the same arguments, with detailMessage optional;
        /// source gives the WorkflowTiming where the error arose.
        /// </summary>
        void Error(Guid injectionId, WorkflowTiming source, string message, string detailMessage = null);

        void ErrorPostProcessing(Guid injectionId, WorkflowTiming source, string message, string detailMessage = null);

        /// <summary>
        /// Takes an InjectionStatus, Canceled by default, and returns an int.
        /// </summary>
        int Terminate(InjectionStatus voidStatus = InjectionStatus.Canceled);

        bool CheckIsInjectionInActiveState();

        void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool forcedUpdate);

        /// <summary>
        /// Addresses the injection by position, such as a CurrentInjection value, and forcedUpdate
        /// defaults to false, unlike the Guid overload where it must be given.
        /// </summary>
        void UpdateInjectionStatus(int currentInjection, InjectionStatus status, bool forcedUpdate = false);

        void UpdateInjectionFileName(int currentInjection, string fileName);

        void SkipTo(Guid injectionId);

        void CompleteStopped();

        void StartAcquisition();

        /// <summary>
        /// Receives the experiment context with its injection count and current position.
        /// </summary>
        void DoAcquisitionPrep(ExperimentWorkflowContextBase data);
    }
}
