/*
 * Submits experiments to the job process engine and the acquisition controller, and routes
 * acquisition events back to the active workflow run. A plain submission becomes one work item. An
 * AcquireX submission is split into one child experiment per injection group, placed between
 * optional startup and shutdown method experiments that go straight to acquisition. Ids added to
 * the acquisition group mapping during such a submission are gathered in a shared list, which the
 * finally block of SubmitMultipleGroups removes and clears. Pause, resume, stop and delete calls
 * act on the host's current controller only when the job id matches, and acquisition events are
 * dispatched by event name to the trigger, job cancellation, controller disposal, error reporting
 * or the run host.
 */
namespace Brimerel.Xcalibur.Service.Module.Workflow;

using Autofac;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.Workflow;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.DataAccess;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Shared;
using Brimerel.Xcalibur.Service.Contracts.Workflow;

internal class RunController : IRunController
{
    private readonly IAcquisitionController _acquisitionController;
    private readonly IJobProcessEngine _jobProcessEngine;
    private readonly IExperimentAccess _experimentAccess;
    private readonly IWorkflowRunHost _runHost;
    private readonly ILogger _logger;
    /// <summary>
    /// Can be replaced through SetPreSubmitProcessForUnitTest; builds the startup, shutdown and
    /// per-group child experiments.
    /// </summary>
    private IPreSubmitProcess _preSubmitProcess;
    /// <summary>
    /// Stays null unless the job engine implements ISupportTriggerSource, which is why it is raised
    /// with the null-conditional operator.
    /// </summary>
    private ITriggerSource _triggerSource;
    /// <summary>
    /// Holds the ids added to the acquisition group mapping during one AcquireX submission, both
    /// child job ids and the generated startup and shutdown ids; SubmitMultipleGroups removes them
    /// from the mapping and clears the list whether it returns or throws.
    /// </summary>
    private List<string> _listOfIds = new List<string>();

    public RunController(
        IAcquisitionController acquisitionController,
        IJobProcessEngine jobProcessEngine,
        IExperimentAccess experimentAccess,
        IWorkflowRunHost runHost,
        ILoggerFactory loggerFactory)
    {
        this._acquisitionController = acquisitionController;
        // Acquisition events and errors drive cancellation, controller disposal and event posting;
        // the completion callback only writes to the console.
        this._acquisitionController.EventStream.Subscribe(this.OnAcquisitionEvent, this.OnAcquisitionError, () => Console.WriteLine("No more acquisition events"));
        
        this._jobProcessEngine = jobProcessEngine;
        // The engine gets the same trigger source instance, so each SequenceStart event from
        // acquisition raises it with that job's id.
        if (this._jobProcessEngine is ISupportTriggerSource triggerSource)
        {
            this._triggerSource = new TriggerSource();
            triggerSource.SetTriggerSource(this._triggerSource);
        }

        // Removing a job item also deletes its stored experiment, and a delete request raised by
        // acquisition is handled by DeleteExperiment below.
        this._jobProcessEngine.JobItemCollectionChanged += this.JobProcessEngineOnJobItemCollectionChanged;
        this._acquisitionController.DeleteExperiment += this.DeleteExperiment;
        this._experimentAccess = experimentAccess;
        
        this._runHost = runHost;
        // The logger category is the namespace name, not the class name.
        this._logger = loggerFactory.CreateLogger(typeof(RunController).Namespace);

        this._preSubmitProcess = new PreSubmitProcess(this._logger);
    }

    [ExcludeFromCodeCoverage]
    private void JobProcessEngineOnJobItemCollectionChanged(object sender, JobItemCollectionChangedEventArgs jobItemCollectionChangedEventArgs)
    {
        // Only removals are handled; any other change operation leaves the experiment store
        // untouched.
        if (jobItemCollectionChangedEventArgs.Operation == ChangeOperation.Remove)
        {
            this._experimentAccess.DeleteExperiment(jobItemCollectionChangedEventArgs.JobItem.Id);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Overload with no groupName intended for solo or SingleWorkbookSequence submissions.
    /// </remarks>
    public JobItemHeader[] SubmitExperiment(string workflow, IExperiment experiment)
    {
        // AcquireX submissions may be split by group and wrapped with startup and shutdown
        // experiments; anything else is one job with an empty group name, so it never enters the
        // group mapping.
        if (experiment.Settings.IsAcquireXSubmission)
        {
            return this.SubmitMultipleGroups(workflow, experiment);
        }
        else
        {
            // Single experiment won't call BeginSequence to Instrument Engine. We can cancel it.
            var header = this.SubmitOneExperiment(workflow, experiment);
            return new[] { header };
        }
    }

    /// <summary>
    /// Returns the distinct group ids of the injections, with null and empty ids dropped; for
    /// example GroupIds "A", "A", "", "B" give ["A", "B"].
    /// </summary>
    internal string[] GetExperimentGroups(IExperiment experiment)
        => experiment.Injections.Select(i => i.GroupId).Distinct().Where(s => string.IsNullOrEmpty(s) == false).ToArray();

    internal void SetPreSubmitProcessForUnitTest(IPreSubmitProcess preSubmitProcess) =>
        this._preSubmitProcess = preSubmitProcess;

    /// <summary>
    /// The submission order depends on Priority. Without it: startup, then the children in order,
    /// then shutdown. With it: acquisition is paused and startup is pre-checked, then shutdown, the
    /// children last to first, and startup at the end. Child and shutdown failures are collected
    /// and thrown together, while a startup failure throws at once.
    /// </summary>
    private JobItemHeader[] SubmitMultipleGroups(string workflow, IExperiment experiment)
    {
        var acquisitionSettings = experiment.Settings;
        var priority = acquisitionSettings.Priority;
        var pausedByPreCheck = false;
        // If MSS configured, grouped separate after selecting instruments. So no need to tick the box.
        var isMsSimulatorConfigured = this._acquisitionController.IsMsSimulatorConfigured();
        var listFailures = new List<XcsGroupSubmitFailureException.GroupSubmitFailure>();

        try
        {
            // Paired with EndAcquireXExperimentSubmission in the finally block.
            _acquisitionController.StartAcquireXExperimentSubmission();
            var startupMethodExperiment = _preSubmitProcess.CreateStartupMethodExperiment(
                acquisitionSettings,
                experiment);
            var shutdownMethodExperiment = _preSubmitProcess.CreateShutdownMethodExperiment(
                acquisitionSettings,
                experiment);
            // No need to submit Startup Method and Shutdown Method again with child experiment.
            acquisitionSettings.StartupInstrumentMethod = acquisitionSettings.ShutdownInstrumentMethod = string.Empty;
            var children = CreateChildExperiments(experiment, isMsSimulatorConfigured);
            if (priority)
            {
                // True only if this call itself paused acquisition; the finally block resumes only
                // in that case.
                pausedByPreCheck = CallPauseMethod(); // change the state machine to "Paused" to stop picking other jobs
                // Throws XcsGroupSubmitFailureException if the startup method cannot be submitted,
                // before the shutdown experiment or any child is submitted.
                PreCheckStartupMethod(startupMethodExperiment, listFailures); // pre-check startup method; will raise 
                SubmitShutdownMethodExperiment(shutdownMethodExperiment, listFailures);
                children.Reverse(); // submit in reversed order - e.g. 1,2,3,4,..., 9, 10 --> 10, 9, ..., 2, 1
            }
            else
            {
                SubmitStartupMethodExperiment(startupMethodExperiment, listFailures);
            }

            // A failed child is recorded in listFailures, and the remaining children are still
            // submitted.
            var submittedJobs = SubmitChildExperiments(workflow, children, listFailures);
            if (priority)
            {
                SubmitStartupMethodExperiment(startupMethodExperiment, listFailures);
            }
            else
            {
                // Submit the shutdown method experiment
                SubmitShutdownMethodExperiment(shutdownMethodExperiment, listFailures);
            }

            // Reached only when no startup failure has thrown. The exception carries every
            // collected child and shutdown failure, and jobs that were already submitted stay
            // submitted.
            if (listFailures.Count != 0)
            {
                throw new XcsGroupSubmitFailureException(listFailures);
            }

            return submittedJobs.ToArray();
        }
        finally
        {
            // Runs on success and on any exception, so the group mappings made by this submission
            // never outlive it.
            this._acquisitionController.RemoveGroupInfoMapping(this._listOfIds);
            this._listOfIds.Clear();
            _acquisitionController.EndAcquireXExperimentSubmission();

            // Undo only the pause taken by CallPauseMethod, never a pause that was already in
            // effect.
            if (priority && pausedByPreCheck)
            {
                _acquisitionController.Resume(false);
            }
        }
    }
    
    public JobItemHeader SubmitOneExperiment(string workflow, IExperiment experiment, string groupName = "")
    {
        // All injections will have Pre-Acquisition Synchronous flag and Post-Acquisition Synchronous falg as true
        // Here, the Pre flag will control the Mobile Phase and the Post flag will control the manual step. 
        
        // If MSR/Runmode , set post action(manual-step) as synchronous - false 
        // If MSD/Discovery, set post action(manual-step) as synchronous - true
        foreach (var injection in experiment.Injections)
        {
            // The flag is the negation of a case-insensitive match of the run-mode value against
            // "true"; any other value, including null, sets it to true.
            injection.IsPostActionSynchronous = !(string.Equals(DataDirectoryFinder.GetIsInjectionRunModeAsync(), "true", StringComparison.OrdinalIgnoreCase));
        }
        
        WorkflowWorkItemBase workItem;
        // Only "CommonWorkflow" builds a CommonWorkItem; "StandardWorkflow" and every other name
        // build a StandardWorkItem, always with version 1.
        switch (workflow)
        {
            case "CommonWorkflow":
                workItem = CreateCommonWorkItem(workflow, 1, experiment);
                break;
            case "StandardWorkflow":
                workItem = CreateStandardWorkItem(workflow, 1, experiment);
                break;
            default:
                workItem = CreateStandardWorkItem(workflow, 1, experiment);
                break;
        }

        if (workItem == null)
        {
            throw new Exception("Invalid workflow {workflow}");
        }

        //Experiment(.JSON) file is created here.
        JobItem item = _jobProcessEngine.Submit(workItem);
        // Stored under the job id so that GetExperimentByJobId and HandleSampleDelete can find it;
        // the engine's Remove notification deletes it again.
        _experimentAccess.AddExperiment(item.Id, experiment);
        // An empty or whitespace-only group name marks a non-child submission.
        // SubmitChildExperiments always passes a "Group ..." label, so its children are always
        // mapped.
        var isChildExperiment = groupName.Trim().Length != 0;
        if (isChildExperiment)
        {
            _listOfIds.Add(item.Id);
            _acquisitionController.AddGroupInfoMapping(item.Id, (groupName, experiment));
        }

        // If acquisition rejects the experiment, the job created above is cancelled and the
        // acquisition error text is thrown. For a child, SubmitChildExperiments catches that
        // exception as a group failure.
        if (!_acquisitionController.Submit(item.Id, experiment, out string errorMsg))
        {
            _ = _jobProcessEngine.Cancel(item.Id);
            throw new Exception(errorMsg);
        }

        return item;
    }

    /// <summary>
    /// Acts only when jobId matches the current controller's job; otherwise it logs the mismatch
    /// and returns false.
    /// </summary>
    public bool ResumeExperiment(string jobId)
    {
        if (this._runHost.Controller?.JobId == jobId)
        {
            this._runHost.Controller?.Resume();
            return true;
        }
        else
        {
            this._logger.LogWarning("Job Id mismtach : Current JobId = " + this._runHost.Controller?.JobId + ", Received JobId = " + jobId);
            return false;
        }
    }

    public bool PauseExperiment(string jobId)
    {
        if (this._runHost.Controller?.JobId == jobId)
        {
            this._runHost.Controller?.Pause();
            return true;
        }
        else
        {
            // Unlike ResumeExperiment, a mismatch is logged only when a controller exists.
            if (this._runHost.Controller != null)
            {
                this._logger.LogWarning("Job Id mismtach : Current JobId = " + this._runHost.Controller.JobId + ", Received JobId = " + jobId);                
            }
            return false;
        }
    }

    public bool StopExperiment(string jobId)
    {
        if (this._runHost.Controller?.JobId == jobId)
        {
            this._runHost.Controller?.Stop();
            return true;
        }
        else
        {
            if (this._runHost.Controller != null)
            {
                this._logger.LogWarning("Job Id mismtach : Current JobId = " + this._runHost.Controller.JobId + ", Received JobId = " + jobId);                
            }
            return false;
        }
    }

    // Delete All Pending Injections
    public bool DeleteExperiment(string jobId)
    {
        try
        {
            // For the running job, every pending injection is deleted; for any other job, its
            // pending experiment is removed. The job is cancelled only when that acquisition step
            // returns true, and the result of Cancel becomes the return value.
            if (this._runHost.Controller?.JobId == jobId)
            {
                if (_acquisitionController.DeleteAllPendingInjections())
                {
                    this._logger?.LogInformation("RunController.DeleteExperiment: DeleteAllPendingInjections");
                    return _jobProcessEngine.Cancel(jobId);
                }
                return false;
            }
            else
            {
                if (_acquisitionController.DeletePendingExperiment(jobId))
                {
                    this._logger?.LogInformation("RunController.DeleteExperiment: DeletePendingSequence");
                    return _jobProcessEngine.Cancel(jobId);
                }
                return false;
            }
        }
        catch (Exception ex) 
        { 
            // Logged and rethrown, so callers, including the acquisition DeleteExperiment event,
            // still see the failure.
            this._logger?.LogError("RunController.DeleteExperiment: Exception: " + ex.Message);
            throw;
        }
    }

    // Get current status
    public ExperimentRunStatusEventArgs GetCurrentRunStatus()
    {
        // Null when no run is active; otherwise a snapshot of the job id, status and stop, resume
        // and pause flags.
        if (this._runHost.Controller == null)
        {
            return null;
        }

        return new ExperimentRunStatusEventArgs(this._runHost.Controller.JobId, this._runHost.Controller.Status, this._runHost.Controller.GetCanStop(), this._runHost.Controller.GetCanResume(), this._runHost.Controller.GetCanPause());
    }

    // Get experiments for which are queued
    public IExperiment[] GetCurrentExperiments()
    {
        // Always a one-element array, whose element is null when no controller is active.
        return new IExperiment[] { this._runHost.Controller?.Experiment };
    }

    // Get current jobs
    public JobItemHeader[] GetCurrentJobs()
    {
        return this._jobProcessEngine.CurrentJobs.ToArray();
    }

    // Get experiment by job ID
    public IExperiment GetExperimentByJobId(string jobId)
    {
        return this._experimentAccess.GetExperiment(jobId);
    }

    /// <summary>
    /// The experiment is split only when it has more than one group; with zero or one group, the
    /// experiment itself is the only child. For example, groups ["A", "B"] give two children built
    /// by the pre-submit process.
    /// </summary>
    private List<IExperiment> CreateChildExperiments(IExperiment experiment, bool isMsSimulatorConfigured)
    {
        var children = new List<IExperiment>();
        var groups = GetExperimentGroups(experiment);
        if (groups.Length > 1)
        {
            foreach (var group in groups)
            {
                children.Add(_preSubmitProcess.CreateChildExperiment(experiment, group, isMsSimulatorConfigured));
            }
        }
        else
        {
            children.Add(experiment);
        }

        return children;
    }

    private List<JobItemHeader> SubmitChildExperiments(string workflow, List<IExperiment> children,
        List<XcsGroupSubmitFailureException.GroupSubmitFailure> listFailures)
    {
        var submittedJobs = new List<JobItemHeader>();
        for (int i = 0, n = children.Count; i < n; i++)
        {
            // Group id cannot be used after Sort
            var groupIdentifier = $"Group {children[i].Injections.First().GroupId}";
            try
            {
                submittedJobs.Add(SubmitOneExperiment(workflow, children[i], groupIdentifier));
            }
            catch (Exception ex)
            {
                // The failure is recorded under the group label, and the loop goes on with the
                // next child.
                this._logger.LogError(ex, ex.Message);
                listFailures.Add(new XcsGroupSubmitFailureException.GroupSubmitFailure()
                {
                    Identifier = groupIdentifier,
                    ErrorMessage = ex.Message
                });
            }
        }

        return submittedJobs;
    }

    /// <summary>
    /// Pre-checks the Startup Method experiment. <br />
    /// Startup method experiment is submitted only once first, and we should stop if failed.
    /// </summary>
    /// <param name="startupMethodExperiment">Startup method experiment</param>
    /// <param name="listFailures">List of XcsGroupSubmitFailureException.GroupSubmitFailure</param>
    /// <exception cref="XcsGroupSubmitFailureException">Thrown while precheck has been failed.</exception>
    private void PreCheckStartupMethod(IExperiment startupMethodExperiment,
        List<XcsGroupSubmitFailureException.GroupSubmitFailure> listFailures)
    {
        // When there is no startup method experiment, nothing is submitted or removed.
        if (startupMethodExperiment != null)
        {
            var guid = SubmitStartupMethodExperiment(startupMethodExperiment, listFailures);
            // The startup experiment is submitted only to test it and is then removed from
            // acquisition; SubmitMultipleGroups submits it again after the children. If the submit
            // fails, SubmitStartupMethodExperiment throws first and this removal never runs.
            _acquisitionController.RemoveSequence(new Guid(guid));
        }
    }

    private bool CallPauseMethod()
    {
        // Priority always works. But can be suppressed when Submit Continuously.
        // So we need to control the pause state ourselves.
        var state = _acquisitionController.GetRunStateInformation();
        var sequenceInfo = state.SequenceInfo;
        // If the running sequence belongs to an AcquireX submission, no pause is taken and false
        // is returned.
        if (sequenceInfo?.OtherSequenceData is not null
            && state.SequenceInfo.OtherSequenceData.IsAcquireXSubmission)
        {
            return false;
        }

        // An acquisition that is already paused also yields false, so the caller will not resume a
        // pause it did not make; otherwise the result of Pause is returned.
        return state.IsPaused ? false : _acquisitionController.Pause();
    }

    private string SubmitStartupMethodExperiment(IExperiment startupMethodExperiment,
        List<XcsGroupSubmitFailureException.GroupSubmitFailure> listFailures)
    {
        // Stays empty when there is no startup experiment; callers convert the id to a Guid only
        // when one was submitted.
        var startupMethodExperimentId = string.Empty;
        if (startupMethodExperiment != null)
        {
            // This experiment is not submitted by submit experiment, so manually create a guid
            startupMethodExperimentId = Guid.NewGuid().ToString();
            // Tracked in _listOfIds so that the group mapping added next is removed when the
            // submission ends.
            _listOfIds.Add(startupMethodExperimentId);
            _acquisitionController.AddGroupInfoMapping(startupMethodExperimentId, ("Start Up Method", startupMethodExperiment));
            this._logger?.LogInformation("RunController.SubmitStartupMethodExperiment: Startup Method Experiment ID: " + startupMethodExperimentId);
            if (!_acquisitionController.Submit(startupMethodExperimentId, startupMethodExperiment, out var errorMessage))
            {
                this._logger.LogError(errorMessage);
                listFailures.Add(new XcsGroupSubmitFailureException.GroupSubmitFailure()
                {
                    Identifier = "Start Up Method",
                    ErrorMessage = errorMessage
                });
                // Unlike a shutdown failure, a startup failure ends the whole submission at once,
                // carrying any failures collected so far.
                throw new XcsGroupSubmitFailureException(listFailures);
            }
        }

        return startupMethodExperimentId;
    }

    private void SubmitShutdownMethodExperiment(IExperiment shutdownMethodExperiment,
        List<XcsGroupSubmitFailureException.GroupSubmitFailure> listFailures)
    {
        if (shutdownMethodExperiment != null)
        {
            var shutdownMethodExperimentId = Guid.NewGuid().ToString();
            _listOfIds.Add(shutdownMethodExperimentId);
            _acquisitionController.AddGroupInfoMapping(shutdownMethodExperimentId, ("Shut Down Method", shutdownMethodExperiment));
            this._logger?.LogInformation("RunController.SubmitShutdownMethodExperiment: Shutdown Method Experiment ID " + shutdownMethodExperimentId);
            // A failed shutdown submission is only recorded; SubmitMultipleGroups throws it
            // together with the other failures once everything else has been submitted.
            if (!_acquisitionController.Submit(shutdownMethodExperimentId, shutdownMethodExperiment, out var errorMessage))
            {
                this._logger.LogError(errorMessage);
                listFailures.Add(new XcsGroupSubmitFailureException.GroupSubmitFailure()
                {
                    Identifier = "Shut Down Method",
                    ErrorMessage = errorMessage
                });
            }
        }
    }

    private void OnAcquisitionEvent(AcqEventArgs args)
    {
        Console.WriteLine("RunController.OnAcquisitionEvent: JobID - " + args.JobId + " : Event - " + args.EventName);

        // Two independent checks on the event name run here. The first raises the trigger or
        // handles a sample deletion; the second cancels, disposes, reports errors or posts. So
        // SequenceStart and SampleDeleted also reach the final else and are posted to the run
        // host.
        if (args.EventName == "SequenceStart")
        {
            // Raise trigger for SequenceStarted
            this._triggerSource?.RaiseTrigger(args.JobId);
        }
        else if (args.EventName == "SampleDeleted")
        {
            // Only injection-level event arguments carry the injection id needed to mark the
            // sample deleted.
            if (args is AcqInjectionEventArgs sampleArgs)
            {
                HandleSampleDelete(args.JobId, sampleArgs.InjectionId);
            }
        }

        if (args.EventName == "SequenceDeleted")
        {
            // Acquisition has dropped the sequence, so the matching job is cancelled and the
            // result is discarded.
            _ = this._jobProcessEngine.Cancel(args.JobId);
        }
        else if (args.EventName == "SequenceComplete")
        {
            // Sequence completed; remove the current job controller
            if (this._runHost.Controller != null)
            {
                // Only the controller of the completed job is disposed. A completion for another
                // job changes nothing here and is not posted.
                if (this._runHost.Controller.JobId == args.JobId)
                {
                    _runHost.Controller.Dispose();
                }
            }
        }
        else if (args.EventName == "SampleError")
        {
            // Retrieve error message from event
            if (args is AcqInjectionEventArgs errArgs)
            {
                // The reported timing follows the controller's phase: startup maps to PreSequence,
                // shutdown to PostSequence, and anything else to InjectionCompleted. Without a
                // controller the error is only logged as UnexpectedError, and a SampleError with
                // non-injection arguments is neither reported nor posted.
                WorkflowTiming timing;
                if (this._runHost.Controller != null)
                {
                    if (_runHost.Controller.IsStartingUp)
                    {
                        timing = WorkflowTiming.PreSequence;
                    }
                    else if (_runHost.Controller.IsShuttingDown)
                    {
                        timing = WorkflowTiming.PostSequence;
                    }
                    else
                    {
                        timing = WorkflowTiming.InjectionCompleted;
                    }
                    _runHost.Controller.Error(errArgs.InjectionId, timing, errArgs.ErrorMessage);
                }
                else
                {
                    timing = WorkflowTiming.UnexpectedError;
                    this._logger.LogError($"Error occurs while no workflow is active : {timing}");
                }
            }
        }
        else
        {
            // Raise event
            this._runHost.PostEvent(args.JobId, args.EventName, args.OriginalEventArgs);
        }
    }
    /// <summary>
    /// Marks the injection Deleted in the stored experiment only when a run is active and the event
    /// belongs to a different job. Events for the active job, or events with no active run, change
    /// nothing here.
    /// </summary>
    void HandleSampleDelete(string jobId, Guid injectionId)
    {
        if (this._runHost.Controller != null)
        {
            // In InjDelete, runController is null because there is no pending seuqnece
            // Hence, we will update the Status from here. 
            if (this._runHost.Controller.JobId != jobId)
            {
                var experiment = GetExperimentByJobId(jobId);

                if (experiment != null)
                {
                    var injection = experiment.Injections.FirstOrDefault(i => i.Id == injectionId);

                    if (injection != null)
                    {
                        injection.Status = InjectionStatus.Deleted;
                    }
                }
            }
        }
    }

    private void OnAcquisitionError(Exception ex)
    {
        // Cancels the job only for an exception that is both a fatal XcsException and an
        // XcsJobException; every other error is ignored.
        if (ex is XcsException { Severity: Severity.Fatal } && ex is XcsJobException jobException)
        {
            _ = this._jobProcessEngine.Cancel(jobException.JobId);
        }
    }

    /// <summary>
    /// A whitespace-only method name counts as absent; for example, a StartupInstrumentMethod of "
    /// " gives HasStartupMethod false.
    /// </summary>
    private WorkflowWorkItemBase CreateStandardWorkItem(string workflow, int version, IExperiment experiment)
    {
        return new StandardWorkItem(workflow, version, new StandardContext
        {
            JobId = experiment.JobId,
            InjectionCount = experiment.Injections.Count,
            HasStartupMethod = !string.IsNullOrWhiteSpace(experiment.Settings.StartupInstrumentMethod),
            HasShutdownMethod = !string.IsNullOrWhiteSpace(experiment.Settings.ShutdownInstrumentMethod)
        });
    }

    /// <summary>
    /// Uses the same context values as the standard work item, but in the CommonWorkItem and
    /// CommonContext types.
    /// </summary>
    private WorkflowWorkItemBase CreateCommonWorkItem(string workflow, int version, IExperiment experiment)
    {
        return new CommonWorkItem(workflow, version, new CommonContext
        {
            JobId = experiment.JobId,
            InjectionCount = experiment.Injections.Count,
            HasStartupMethod = !string.IsNullOrWhiteSpace(experiment.Settings.StartupInstrumentMethod),
            HasShutdownMethod = !string.IsNullOrWhiteSpace(experiment.Settings.ShutdownInstrumentMethod)
        });
    }

    #region Nested Type: TriggerSource

    /// <summary>
    /// Raised from OnAcquisitionEvent on SequenceStart, with the job id as data; with no
    /// subscribers, raising it does nothing.
    /// </summary>
    private class TriggerSource : ITriggerSource
    {
        public event EventHandler<object> Triggered;

        public void RaiseTrigger(object data)
        {
            this.Triggered?.Invoke(this, data);
        }
    }

    #endregion
}
