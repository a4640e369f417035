/*
 * Runs a standard workflow by driving the acquisition controller directly for stop, pause and
 * resume. Each of these runs under AcquisitionAccessLock, updates Status and raises the matching
 * injection event. Stop records whether it came during the last injection. That flag later sets
 * the resume argument passed to the base dispose and decides whether a skipped status is written
 * to the last injection.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Brimerel.Xcalibur.Service.Contracts.Workflow;
using WorkflowCore.Interface;

namespace Brimerel.Xcalibur.Service.Module.Workflow;

[ExcludeFromCodeCoverage]
internal class StdWorkflowRunController : WorkflowRunController
{
    private bool _calledStopAtLast = false;

    internal StdWorkflowRunController(string jobId,
        IWorkflowHost host,
        IPersistenceProvider persistenceProvider,
        IExperimentAccess experimentAccess,
        IExperimentRunMonitor runMonitor,
        IAcquisitionController acquisitionController,
        IEventNotifier notifier,
        ILogger logger,
        ISimpleAuditManager auditManager,
        IActionQueueManager actionQueueManager,
        GlobalData globalData) : base(jobId,
        host,
        persistenceProvider,
        experimentAccess,
        runMonitor,
        acquisitionController,
        notifier,
        logger,
        auditManager,
        actionQueueManager,
        globalData)
    {
    }

    public override void Stop()
    {
        lock (this.AcquisitionAccessLock)
        {
            this.Status = WorkflowRunStatus.Stopping;

            // Captured before StopRun, so the later dispose and skipped-status handling know
            // whether the stop hit the last injection.
            _calledStopAtLast = IsRunningLastInjection();

            this.AcquisitionController.StopRun();
            this.Status = WorkflowRunStatus.Paused;

            OnStopInjection(EventArgs.Empty);
        }
    }

    public override void Resume()
    {
        lock (this.AcquisitionAccessLock)
        {
            // Resumes only an acquisition that is actually paused; otherwise nothing changes.
            if (this.AcquisitionController.IsPaused())
            {
                this.AcquisitionController.Resume(false);
                this.Status = WorkflowRunStatus.Running;

                OnResumeInjection(EventArgs.Empty);
            }
        }
    }

    public override void Pause()
    {
        lock (this.AcquisitionAccessLock)
        {
            if (!this.AcquisitionController.IsPaused())
            {
                this.AcquisitionController.Pause();
                this.Status = WorkflowRunStatus.Paused;

                OnPauseInjection(EventArgs.Empty);
            }
            else
            {
                // Pause on an already paused run toggles it back to running; the same thread can
                // enter the lock again because C# locks are re-entrant.
                Resume();
            }
        }
    }

    public override bool GetCanStop()
        => true;

    public override bool GetCanResume()
        => true;

    public override bool GetCanPause()
        => true;

    protected override void DefaultDispose(bool resume)
    {
        // The passed resume value is ignored; the base resumes only when Stop was not called
        // during the last injection.
        base.DefaultDispose(!_calledStopAtLast);
    }

    protected override void UpdateInjectionStatusHelper(int currentInjection, Injection injection,
        InjectionStatus status, bool forcedUpdate)
    {
        // The base always runs with forcedUpdate false, whatever the caller passed.
        base.UpdateInjectionStatusHelper(currentInjection, injection, status, false);

        if (status == InjectionStatus.Skipped)
        {
            if (Status == WorkflowRunStatus.Creating)
            {
                return;
            }
            else if (Status == WorkflowRunStatus.Paused)
            {
                // While paused, a skip is written only to the last injection, and only if Stop was
                // not called there. For example, with 5 injections, index 4 is marked Skipped when
                // _calledStopAtLast is false, while indices 0 to 3 keep their status.
                if (currentInjection == Experiment.Injections.Count - 1 && !_calledStopAtLast)
                {
                    injection.Status = status;
                }
                return;
            }
        }
        injection.Status = status;
    }
}
